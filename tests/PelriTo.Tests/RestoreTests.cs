/*
 * Tests the restore path of the backup service. An exported container is prepared, applied after
 * shutdown and settled at the next start, which reads a marker file and reports a status. The
 * tests cover a full round trip, a file that is not a zip, a failure while restored items are
 * promoted, refusal while a backup holds the shared maintenance gate, and how the restart command
 * is built.
 */
using System.IO.Compression;
using Microsoft.Data.Sqlite;
using PelriTo.Server.Models;
using PelriTo.Server.Services;

namespace PelriTo.Tests;

public sealed class RestoreTests
{
    [Fact]
    public async Task RestoreBringsBackTheBackedUpContextAndSettlesAtRestart()
    {
        using TempRoot root = new();
        string memoryFile = Path.Combine(root.Paths.MemoryPath, "notes.json");
        BackupTests.WriteFile(memoryFile, "{\"note\":\"old\"}");
        root.Repository.InsertActivity([new DashboardTimelineItem(100, "HTTP", "GET /health", "200")]);
        string backup = Path.Combine(root.Path, "context.mcbackup");
        MaintenanceOperationGate gate = new();
        // The export captures the old note and only the activity row at time 100, so anything
        // written after it must vanish on restore.
        await BackupTests.CreateService(root, gate).ExportAsync(backup);

        File.WriteAllText(memoryFile, "{\"note\":\"new\"}");
        BackupTests.WriteFile(Path.Combine(root.Paths.MemoryPath, "added.json"), "{}");
        root.Repository.InsertActivity([new DashboardTimelineItem(200, "MCP", "GET /mcp", "404")]);
        BackupRestoreService restore = new(root.Paths, gate, root.Logger);
        await restore.PrepareAsync(backup);
        // Pooled connections can keep the database file open; clearing them lets the apply step
        // replace the file.
        SqliteConnection.ClearAllPools();
        BackupRestoreApplyResult applied = await restore.ApplyPreparedAfterShutdownAsync();

        // Apply leaves validation for the restart; settling then reports the validated status, and
        // the later asserts show the marker removed and the gate released.
        Assert.True(applied.RestartValidationPending);
        Assert.Equal(ContextSetupGate.RestartValidatedStatus, BackupRestoreService.SettleAfterRestart(root.Paths, root.Logger));
        Assert.Equal("{\"note\":\"old\"}", File.ReadAllText(memoryFile));
        Assert.False(File.Exists(Path.Combine(root.Paths.MemoryPath, "added.json")));
        // Only the backed-up row at time 100 remains; the row at 200 was added after the export.
        Assert.Equal(new long[] { 100 }, root.Repository.QueryActivityTimes(0).Select(row => row.Timestamp));
        Assert.False(File.Exists(BackupRestoreService.MarkerPath(root.Paths)));
        Assert.False(gate.IsActive);
    }

    [Fact]
    public async Task AnInvalidContainerIsRefusedWithItsCode()
    {
        using TempRoot root = new();
        string notABackup = Path.Combine(root.Path, "bad.mcbackup");
        File.WriteAllText(notABackup, "not a zip");
        MaintenanceOperationGate gate = new();
        BackupRestoreService restore = new(root.Paths, gate, root.Logger);

        // The refusal carries a code, and it leaves neither a prepared restore nor a held gate
        // behind.
        BackupContainerException refused = await Assert.ThrowsAsync<BackupContainerException>(() => restore.PrepareAsync(notABackup));

        Assert.Equal("invalid_container", refused.Code);
        Assert.False(restore.HasPreparedRestore);
        Assert.False(gate.IsActive);
    }

    [Fact]
    public async Task AFailureMidPromotionIsRolledBack()
    {
        using TempRoot root = new();
        string memoryFile = Path.Combine(root.Paths.MemoryPath, "notes.json");
        BackupTests.WriteFile(memoryFile, "{\"note\":\"old\"}");
        string backup = Path.Combine(root.Path, "context.mcbackup");
        await BackupTests.CreateService(root).ExportAsync(backup);
        File.WriteAllText(memoryFile, "{\"note\":\"live\"}");
        BackupRestoreService restore = new(root.Paths, new MaintenanceOperationGate(), root.Logger);
        await restore.PrepareAsync(backup);
        // The hook runs before each item is promoted; throwing on the memory item makes the
        // failure happen after promotion has begun.
        restore.BeforePromotingItem = name =>
        {
            if (name == "memory")
            {
                throw new IOException("disk full");
            }
        };

        BackupRestoreApplyException failed = await Assert.ThrowsAsync<BackupRestoreApplyException>(
            () => restore.ApplyPreparedAfterShutdownAsync());

        Assert.True(failed.PromotionStarted);
        Assert.True(failed.RollbackCompleted);
        // Rollback brings back the live note written after the export, not the backed-up one, and
        // the database file is still there.
        Assert.Equal("{\"note\":\"live\"}", File.ReadAllText(memoryFile));
        Assert.True(File.Exists(root.Paths.PelriToDbPath));
        // After a completed rollback, settling at restart reports no status.
        Assert.Null(BackupRestoreService.SettleAfterRestart(root.Paths, root.Logger));

        // A marker whose content cannot be read is reported at settle time as a failed rollback.
        BackupTests.WriteFile(BackupRestoreService.MarkerPath(root.Paths), "not json");
        Assert.Equal(BackupRestoreService.RollbackFailedStatus, BackupRestoreService.SettleAfterRestart(root.Paths, root.Logger));
    }

    [Fact]
    public async Task RestoreIsRefusedWhileABackupRuns()
    {
        using TempRoot root = new();
        string backup = Path.Combine(root.Path, "context.mcbackup");
        MaintenanceOperationGate gate = new();
        await BackupTests.CreateService(root, gate).ExportAsync(backup);

        // While the gate is held for a running backup, preparing a restore throws.
        using (gate.Enter(MaintenanceOperationKind.Backup, MaintenanceOperationPhase.Running))
        {
            await Assert.ThrowsAsync<MaintenanceOperationInProgressException>(
                () => new BackupRestoreService(root.Paths, gate, root.Logger).PrepareAsync(backup));
        }
    }

    [Fact]
    public void RestartUnderMonoPassesPelriToExeFirst()
    {
        // The given host path is launched with the program's own assembly path, quoted, as its
        // only argument; the second assert shows that a path to the program's exe gets no
        // arguments.
        var startInfo = PelriToSingleInstance.CreateRestoreRestartStartInfo("/usr/bin/mono-sgen");

        Assert.Equal("/usr/bin/mono-sgen", startInfo.FileName);
        Assert.Equal("\"" + typeof(PelriToSingleInstance).Assembly.Location + "\"", startInfo.Arguments);
        Assert.Equal("", PelriToSingleInstance.CreateRestoreRestartStartInfo(@"C:\Program Files\PelriTo\PelriTo.exe").Arguments);
    }
}
