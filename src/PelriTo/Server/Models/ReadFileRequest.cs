namespace PelriTo.Server.Models;

/// <summary>
/// Request parameters for reading a file.
/// </summary>
public sealed record ReadFileRequest(
    string Path,
    int? StartLine = null,
    int? EndLine = null,
    int? Line = null,
    int? Before = null,
    int? After = null);
