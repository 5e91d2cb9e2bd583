/*
 * Immutable records carrying a file search reply and the requests and reply for reading a file,
 * whole or around one line, with lines as FileWindowLine number and text pairs.
 */
using System.Collections.Generic;

namespace PelriTo.Server.Models;

/// <summary>
/// The last four parameters default to null, so a reply can leave them out.
/// </summary>
public sealed record FindFilesResponse(
    string Mode,
    string Query,
    string SearchMode,
    int TotalFilesMatched,
    bool FilesTruncated,
    string ScopeApplied,
    IReadOnlyList<object> Files,
    ContextWorkingSetResponse? WorkingSet = null,
    string? ModeApplied = null,
    string? Fallback = null,
    IReadOnlyList<string>? IgnoredWords = null);

public sealed record FullFileRequest(
    string Path,
    int? StartLine,
    int? EndLine);

/// <summary>
/// StartLine and EndLine are plain ints here but nullable in the request, so a reply always gives
/// concrete bounds.
/// </summary>
public sealed record FullFileResponse(
    string Path,
    int TotalLines,
    int StartLine,
    int EndLine,
    bool Truncated,
    IReadOnlyList<FileWindowLine> Lines);

public sealed record FileWindowRequest(
    string Path,
    int Line,
    int? Before,
    int? After);

public sealed record FileWindowLine(
    int N,
    string Text);
