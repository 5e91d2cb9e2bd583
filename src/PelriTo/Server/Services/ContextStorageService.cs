/*
 * Declares the result types for loading context digests. These include startup counts, per-file
 * read outcomes, scanned records paired with their file path, and scan results that collect both
 * records and problems.
 */
using Microsoft.Extensions.Logging;
using PelriTo.Server.Models;
using PelriTo.Server.Options;
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Options;

namespace PelriTo.Server.Services;

public sealed record ContextDigestStartupResult(
    int RecordsLoaded,
    int ProblemsFound,
    int DuplicateIds,
    int ArchivedWeeks
);

/// <summary>
/// The factory methods fill exactly one of Record and Problem.
/// </summary>
internal sealed record DigestReadResult(
    ContextDigestRecord? Record,
    ContextDigestFileProblem? Problem
)
{
    public static DigestReadResult FromRecord(ContextDigestRecord record)
    {
        return new DigestReadResult(record, null);
    }

    public static DigestReadResult FromProblem(string filePath, string problem, string message, string? digestId = null)
    {
        return new DigestReadResult(null, new ContextDigestFileProblem(filePath, problem, message, digestId));
    }
}

internal sealed record DigestScannedRecord(
    ContextDigestRecord Record,
    string FilePath
);

internal sealed record DigestScanResult(
    IReadOnlyList<DigestScannedRecord> Records,
    IReadOnlyList<ContextDigestFileProblem> Problems
);

/// <summary>
/// Items that fit within a character budget, with the number of characters used and the counts of
/// omitted and skipped items.
/// </summary>
internal sealed record BudgetedList<T>(
    IReadOnlyList<T> Items,
    int ReturnedChars,
    int OmittedCount,
    int SkippedCount = 0
);
