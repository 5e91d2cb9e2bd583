namespace PelriTo.Server.Services;

using System.Diagnostics;

using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Logging;

/// <summary>
/// One-instance restore handoff ordering: drain writes -> release pooled SQLite -> apply prepared restore ->
/// replacement spawn.
/// </summary>
internal static class BackupRestoreHandoff
{
    /// <summary>
    /// Runs only after the web host (and its writers) have stopped. When a restore is prepared, applies it
    /// (a fault is logged, not rethrown) and then starts a replacement process.
    /// </summary>
    internal static async Task RunAfterHostStoppedAsync(
        PelriToRepository repository,
        BackupRestoreService restore,
        ILogger logger,
        Func<bool>? tryStartReplacement = null,
        CancellationToken cancellationToken = default)
    {
        // Writes are drained even when no restore is pending.
        await repository.DrainBackgroundWritesAsync();

        if (!restore.HasPreparedRestore)
            return;

        // Release pooled SQLite connections/locks before moving the live library file on Windows.
        SqliteConnection.ClearAllPools();

        try
        {
            // Because the catch takes every exception, a cancellation is also logged rather than
            // rethrown.
            await restore.ApplyPreparedAfterShutdownAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            logger.LogWarning(
                ex,
                "PelriTo could not apply the prepared restore.");
        }

        // The replacement starts whether or not the restore was applied.
        bool started = (tryStartReplacement ?? TryStartReplacementProcess)();
        // A start failure is only logged; the method returns normally either way.
        if (!started)
            logger.LogWarning("PelriTo could not start a replacement process after restore.");
    }

    /// <summary>
    /// Returns false when the process path is blank or the start throws; the Process handle is
    /// disposed without waiting for the new process.
    /// </summary>
    internal static bool TryStartReplacementProcess()
    {
        try
        {
            string? filename = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(filename))
                return false;

            Process? process = Process.Start(PelriToSingleInstance.CreateRestoreRestartStartInfo(filename));
            using (process)
                return process is not null;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
