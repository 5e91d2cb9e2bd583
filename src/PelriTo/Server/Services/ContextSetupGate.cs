namespace PelriTo.Server.Services;

/// <summary>
/// Pure decision logic for the first-launch Context Setup gate.
/// </summary>
internal static class ContextSetupGate
{
    internal const string RestartValidatedStatus = "restart_validated";
    internal const string RestartValidatedCleanupPendingStatus = "restart_validated_cleanup_pending";

    /// <summary>
    /// True while the Restore or Start Fresh step should be shown.
    /// </summary>
    internal static bool ShouldShowRestoreOrStartFresh(
        bool databaseExistedBeforeInitialize,
        bool setupComplete,
        bool setupPending)
    {
        // Completion wins over any pending flag left set.
        if (setupComplete)
        {
            return false;
        }

        // When the database did not exist before initialize, this step shows until setup is
        // complete.
        return setupPending || !databaseExistedBeforeInitialize;
    }

    /// <summary>
    /// True when the folder access step should be shown.
    /// </summary>
    internal static bool ShouldShowAccessStep(
        bool setupComplete,
        bool setupPending,
        bool accessPending)
    {
        // The access step comes after restore or start fresh. It stays hidden while that step is
        // pending, so only one step shows at a time.
        if (setupComplete || setupPending)
        {
            return false;
        }

        return accessPending;
    }

    /// <summary>
    /// True when the window should be shown at start, either because it was requested or
    /// because a setup step still needs to be shown.
    /// </summary>
    internal static bool ShouldShowWindowAtStart(
        bool wantsWindow,
        bool databaseExistedBeforeInitialize,
        PelriToPreferences preferences)
    {
        ArgumentNullException.ThrowIfNull(preferences);

        return wantsWindow
            || ShouldShowRestoreOrStartFresh(
                databaseExistedBeforeInitialize,
                preferences.ContextSetupComplete,
                preferences.ContextSetupPending)
            || ShouldShowAccessStep(
                preferences.ContextSetupComplete,
                preferences.ContextSetupPending,
                preferences.ContextAccessPending);
    }

    internal static bool IsValidatedRestoreRestart(string? restoreRecoveryStatus)
    {
        // Only an exact ordinal match counts. Null or a different casing is treated as not
        // validated.
        return string.Equals(restoreRecoveryStatus, RestartValidatedStatus, StringComparison.Ordinal)
               || string.Equals(
                   restoreRecoveryStatus,
                   RestartValidatedCleanupPendingStatus,
                   StringComparison.Ordinal);
    }
}
