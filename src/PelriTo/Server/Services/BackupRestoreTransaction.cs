/*
 * Defines the data passed between stages of a backup restore: preparation and apply results, an
 * apply failure that records how far promotion and rollback got, a phase marker, and the prepared
 * state holding paths and a maintenance lease.
 */
namespace PelriTo.Server.Services;

public sealed record BackupRestorePreparationResult(
    string SourcePath,
    string CreatedAtUtc,
    int PayloadEntryCount,
    long PayloadBytes);

public sealed record BackupRestoreApplyResult(
    string Status,
    string TransactionId,
    bool RestartValidationPending);

/// <summary>
/// Keeps the underlying failure as the inner exception, with two flags fixed at construction that
/// describe how far the apply got.
/// </summary>
internal sealed class BackupRestoreApplyException : Exception
{
    public BackupRestoreApplyException(
        string message,
        Exception innerException,
        bool promotionStarted,
        bool rollbackCompleted)
        : base(message, innerException)
    {
        PromotionStarted = promotionStarted;
        RollbackCompleted = rollbackCompleted;
    }

    public bool PromotionStarted { get; }

    public bool RollbackCompleted { get; }
}

internal sealed record RestoreTransactionMarker(
    int FormatVersion,
    string TransactionId,
    string Phase,
    string CreatedAtUtc);

internal sealed record PreparedRestore(
    string TransactionId,
    string WorkRoot,
    string StagingRoot,
    string SafetyRoot,
    BackupRestorePreparationResult Result,
    MaintenanceOperationGate.Lease MaintenanceLease);
