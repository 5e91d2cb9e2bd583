namespace PelriTo.Server.Services;

/// <summary>
/// Debug-only switch for a slow UI start.
/// </summary>
internal static class PelriToDebugSlowUi
{
    internal const string Argument = "--debug-slow-ui";

    internal static readonly TimeSpan Delay = TimeSpan.FromSeconds(15);

    internal static void WaitIfRequested()
    {
        // Any argument matches regardless of case, including the program path in position zero.
        if (Environment.GetCommandLineArgs().Contains(Argument, StringComparer.OrdinalIgnoreCase))
        {
            // This blocks the calling thread for the whole 15 seconds.
            Thread.Sleep(Delay);
        }
    }
}
