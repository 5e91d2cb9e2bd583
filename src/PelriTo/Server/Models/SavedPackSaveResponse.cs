using System.Text.Json.Serialization;

namespace PelriTo.Server.Models;

/// <summary>
/// Response payload returned when a pack JSON is saved. Carries the row id
/// and creation time alongside an optional warning string.
/// </summary>
public sealed record SavedPackSaveResponse(
    [property: JsonPropertyName("id")] long Id,
    [property: JsonPropertyName("created_at")] long CreatedAt,
    [property: JsonPropertyName("warning")] string? Warning = null);
