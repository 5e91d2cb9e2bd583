/*
 * Builds the fixed monitor-log lines for UI startup outcomes, putting elapsed milliseconds in as
 * plain integers.
 */
namespace PelriTo.Server.Services;

/// <summary>Human-readable startup lines for the monitor log.</summary>
internal static class PelriToUiStartupLog
{
    internal static string Ready(long elapsedMs) => $"UI ready in {elapsedMs} ms";

    internal static string TimedOut(long elapsedMs) => $"UI startup timed out after {elapsedMs} ms";

    internal static string ConstructorFailed(string exceptionTypeName) =>
        $"UI constructor failed: {exceptionTypeName}";

    internal static string LateAdopted(long elapsedMs) =>
        $"late UI adopted after {elapsedMs} ms";

    internal static string ExceptionTypeName(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);
        // Only one level is unwrapped: an exception wrapping an InvalidOperationException yields
        // "InvalidOperationException", while one with no inner exception reports its own type
        // name.
        Exception inner = exception.InnerException ?? exception;
        return inner.GetType().Name;
    }
}
