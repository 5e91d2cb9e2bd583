namespace PelriTo.Server.Models;

/// <summary>
/// Individual work item within a stage digest.
/// </summary>
public sealed record DigestWorkItem(
    string Feature,
    string? Description = null,
    IReadOnlyList<string>? Changes = null,
    IReadOnlyList<string>? FilesCreated = null,
    IReadOnlyList<string>? FilesModified = null,
    string? Status = null);

/// <summary>
/// Key decision recorded in a stage digest.
/// </summary>
public sealed record DigestDecision(string Decision, string Rationale);

/// <summary>
/// Research finding recorded in a stage digest.
/// </summary>
public sealed record DigestFinding(string Type, string Text, string? Confidence = null);
