/*
 * Moves first-launch setup flags through pending, access-pending and complete states on immutable
 * preference records. Each transition builds a copy with with-expressions, saves it through
 * PelriToPreferencesFile.TrySave, and returns the copy only if the save succeeded. Otherwise it
 * returns the input unchanged.
 */
namespace PelriTo.Server.Services;

/// <summary>
/// Small setup-state commits for first launch. Each helper returns the updated
/// preferences only when saving them succeeded.
/// </summary>
internal static class ContextSetupState
{
    internal static PelriToPreferences TryMarkComplete(
        string preferencesPath,
        PelriToPreferences preferences)
    {
        // Marking complete clears both pending flags, so ContextSetupGate then hides every setup
        // step.
        var updated = preferences with
        {
            ContextSetupComplete = true,
            ContextSetupPending = false,
            ContextAccessPending = false
        };

        var saved = PelriToPreferencesFile.TrySave(preferencesPath, updated);
        return saved ? updated : preferences;
    }

    internal static PelriToPreferences TryMarkPending(
        string preferencesPath,
        PelriToPreferences preferences)
    {
        // Nothing changes once any setup flag is set, so a later call cannot undo access-pending
        // or completion.
        if (preferences.ContextSetupComplete
            || preferences.ContextSetupPending
            || preferences.ContextAccessPending)
        {
            return preferences;
        }

        var updated = preferences with { ContextSetupPending = true };
        var saved = PelriToPreferencesFile.TrySave(preferencesPath, updated);
        return saved ? updated : preferences;
    }

    internal static PelriToPreferences TryMarkAccessPending(
        string preferencesPath,
        PelriToPreferences preferences)
    {
        // Access-pending replaces setup-pending, which makes ContextSetupGate show the access
        // step.
        if (preferences.ContextSetupComplete)
        {
            return preferences;
        }

        var updated = preferences with
        {
            ContextSetupPending = false,
            ContextAccessPending = true
        };

        var saved = PelriToPreferencesFile.TrySave(preferencesPath, updated);
        return saved ? updated : preferences;
    }

    /// <summary>
    /// After validated restore recovery and restart, continue setup at folder access.
    /// </summary>
    internal static PelriToPreferences TryCompleteAfterValidatedRestore(
        string preferencesPath,
        PelriToPreferences preferences,
        string? restoreRecoveryStatus)
    {
        // The step applies only while setup is pending and not yet complete.
        if (!preferences.ContextSetupPending || preferences.ContextSetupComplete)
        {
            return preferences;
        }

        // Only the two restart-validated statuses advance the state, and the comparison is
        // case-sensitive.
        if (!ContextSetupGate.IsValidatedRestoreRestart(restoreRecoveryStatus))
        {
            return preferences;
        }

        return TryMarkAccessPending(preferencesPath, preferences);
    }
}
