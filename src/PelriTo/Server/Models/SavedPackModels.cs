namespace PelriTo.Server.Models;

/// <summary>
/// A saved pack.
/// </summary>
public sealed record SavedPackEntry(
    long Id,
    long CreatedAt,
    string Title,
    string TopicKey,
    string SummaryText,
    string QueryText);

/// <summary>
/// Envelope holding a list of saved packs.
/// </summary>
public sealed record SavedPackListResponse(IReadOnlyList<SavedPackEntry> Entries);
