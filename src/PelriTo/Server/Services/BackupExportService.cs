/*
 * Produces a portable .mcbackup file by staging copies of the live data under a private work
 * folder, hashing each staged file, writing a container to a hidden partial file next to the
 * destination, re-validating that container, and only then renaming it into place. ExportAsync
 * checks the destination and holds the maintenance gate for the whole export; ExportExclusiveAsync
 * does the staging and promotion and cleans up in its finally block. TryWriteDailyAutoBackupAsync
 * wraps ExportAsync for the automatic path: it skips quietly whenever the folder, gate or existing
 * files say so, then prunes older automatic files for this machine. BackupTreeCopy feeds the
 * staging step and never follows symlinks or junctions.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelriTo.Server.Services;

/// <summary>
/// Builds portable PelriTo backup containers (<c>.mcbackup</c>) from the current instance.
/// The container holds a SQLite snapshot of the library database, memory JSON, weekly-digest JSON,
/// and a sanitized config snapshot. Exclusive maintenance serializes exports against other
/// maintenance operations.
/// </summary>
public sealed class BackupExportService
{
    private readonly AppPaths _paths;
    private readonly PelriToRepository _repository;
    private readonly ILogger<BackupExportService> _logger;
    private readonly MaintenanceOperationGate _maintenanceGate;

    public BackupExportService(
        AppPaths paths,
        PelriToRepository repository,
        ILogger<BackupExportService> logger,
        MaintenanceOperationGate maintenanceGate)
    {
        _paths = paths;
        _repository = repository;
        _logger = logger;
        _maintenanceGate = maintenanceGate;
    }

    /// <summary>Proposed default file name; the user may change it before saving.</summary>
    public string CreateBackupFileName()
        => FormatBackupFileName(Environment.MachineName, DateTime.Now);

    /// <summary>
    /// Replaces each character that is invalid in a file name with an underscore, after trimming;
    /// for example "  LAB/PC " becomes "LAB_PC". If nothing valid remains, as with "///", it
    /// returns "Unknown", the same result as null or blank input.
    /// </summary>
    internal static string SanitizeMachineToken(string machineName)
    {
        if (string.IsNullOrWhiteSpace(machineName))
            return "Unknown";

        char[] invalid = Path.GetInvalidFileNameChars();
        char[] chars = machineName.Trim().ToCharArray();
        bool anyUseful = false;
        for (int i = 0; i < chars.Length; i++)
        {
            if (Array.IndexOf(invalid, chars[i]) >= 0)
            {
                chars[i] = '_';
                continue;
            }
            anyUseful = true;
        }

        return anyUseful ? new string(chars) : "Unknown";
    }

    /// <summary>
    /// Manual name pattern: prefix, sanitized machine token, timestamp as yyyy-MM-dd_HHmmss, then
    /// the .mcbackup extension; a time of 09:05:03 contributes "090503".
    /// </summary>
    internal static string FormatBackupFileName(string machineName, DateTime timestamp)
        => $"PelriTo_Backup_{SanitizeMachineToken(machineName)}_{timestamp:yyyy-MM-dd_HHmmss}{DailyAutoBackup.FileExtension}";

    /// <summary>
    /// Automatic names take their leading part from DailyAutoBackup.Prefix, so they can be told
    /// apart from manual names when checking whether a backup is due and when pruning.
    /// </summary>
    internal static string FormatAutoBackupFileName(string machineName, DateTime timestamp)
        => $"{DailyAutoBackup.Prefix(SanitizeMachineToken(machineName))}{timestamp:yyyy-MM-dd_HHmmss}{DailyAutoBackup.FileExtension}";

    /// <summary>True if <paramref name="candidatePath"/> is inside live or restore-work storage.</summary>
    internal bool IsForbiddenDestination(string candidatePath)
        => BackupDestinationGuard.IsForbidden(
            candidatePath,
            _paths.ActiveStorageRootPath,
            _paths.StorageLayout.WorkRootPath);

    /// <summary>
    /// Automatic daily backup inside a confirmed manual folder. Writes at most once per local calendar day per machine.
    /// A failed export leaves no new file, so the next attempt writes again.
    /// </summary>
    internal async Task<DailyAutoBackupOutcome> TryWriteDailyAutoBackupAsync(
        string storedDestinationPath,
        DateTime now,
        CancellationToken cancellationToken = default)
    {
        // A blank or unresolvable stored folder is a skip, not an error, so callers can invoke
        // this without checking the setting first.
        if (string.IsNullOrWhiteSpace(storedDestinationPath))
            return DailyAutoBackupOutcome.Skipped;

        string folder;
        try
        {
            folder = Path.GetFullPath(storedDestinationPath.Trim());
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return DailyAutoBackupOutcome.Skipped;
        }

        // Checked on the resolved full path, so a relative setting cannot point into live or work
        // storage.
        if (IsForbiddenDestination(folder))
            return DailyAutoBackupOutcome.Skipped;

        // Another maintenance operation already runs; skip quietly and retry on a later attempt.
        if (_maintenanceGate.IsActive)
            return DailyAutoBackupOutcome.Skipped;

        // The same token is used to check whether a backup is due and to prune, so both see only
        // this machine's automatic files.
        string machineToken = SanitizeMachineToken(Environment.MachineName);
        string[] existing;
        try
        {
            // A folder that cannot be listed is logged and skipped rather than thrown, so an
            // unreachable folder does not break the caller.
            existing = ListMcbackupFileNames(folder);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PelriTo could not read automatic backups in the confirmed folder.");
            return DailyAutoBackupOutcome.Skipped;
        }

        if (!DailyAutoBackup.IsDue(existing, machineToken, now))
            return DailyAutoBackupOutcome.Skipped;

        // Overwrite is false, so if a file with this exact name already exists, ExportAsync throws
        // IOException and that exception propagates to the caller.
        string destinationPath = Path.Combine(folder, FormatAutoBackupFileName(Environment.MachineName, now));
        try
        {
            await ExportAsync(destinationPath, overwrite: false, cancellationToken);
        }
        catch (MaintenanceOperationInProgressException)
        {
            // When the export reports that another maintenance operation is in progress, the
            // attempt counts as a skip, like the earlier IsActive check; other export exceptions
            // propagate.
            return DailyAutoBackupOutcome.Skipped;
        }

        try
        {
            // Pruning runs only after a successful write, so a failed export never reduces the
            // number of existing automatic backups.
            PruneThisMachineAutoBackups(folder, machineToken);
        }
        catch (Exception ex)
        {
            // A retention failure does not revoke the new file.
            _logger.LogWarning(ex, "PelriTo could not prune older automatic backups.");
        }

        return DailyAutoBackupOutcome.Written;
    }

    /// <param name="destinationPath">Full path of the new <c>.mcbackup</c> file; occupied targets fail unless <paramref name="overwrite"/> is true.</param>
    /// <param name="cancellationToken">Abort during SQLite copy, file copy, or hash/archive work.</param>
    public async Task<BackupExportResult> ExportAsync(
        string destinationPath,
        bool overwrite = false,
        CancellationToken cancellationToken = default)
    {
        // Normalization comes first, so the extension, guard and existence checks below all work
        // on the absolute path.
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationPath);
        destinationPath = Path.GetFullPath(destinationPath);

        string? destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.Equals(Path.GetExtension(destinationPath), DailyAutoBackup.FileExtension, StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Portable backups must use the .mcbackup file extension.", nameof(destinationPath));

        // The guard runs before any directory is created, so a forbidden destination leaves
        // nothing behind.
        if (IsForbiddenDestination(destinationPath))
        {
            throw new InvalidOperationException(
                "Choose a backup destination outside the PelriTo data and work folders.");
        }

        string destinationParent = destinationDirectory ?? throw new ArgumentException("The backup destination has no parent directory.", nameof(destinationPath));
        Directory.CreateDirectory(destinationParent);

        // This is checked before the gate is entered; the final File.Move re-applies the overwrite
        // flag.
        if (File.Exists(destinationPath) && !overwrite)
            throw new IOException("The selected backup file already exists. Choose another name or confirm replacement.");

        // Last cancellation point before entering the maintenance gate.
        cancellationToken.ThrowIfCancellationRequested();

        using MaintenanceOperationGate.Lease maintenanceLease =
            _maintenanceGate.Enter(MaintenanceOperationKind.Backup, MaintenanceOperationPhase.Running);

        // Awaiting inside the using scope keeps the lease held until staging, validation,
        // promotion and cleanup have all finished.
        return await ExportExclusiveAsync(destinationPath, overwrite, cancellationToken);
    }

    /// <summary>Runs only under maintenance exclusion, after the destination policy refused forbidden roots.</summary>
    private async Task<BackupExportResult> ExportExclusiveAsync(
        string destinationPath,
        bool overwrite,
        CancellationToken cancellationToken)
    {
        // Each export stages under its own GUID-named subfolder, and DeleteWorkDirectory refuses
        // any path outside workBase.
        string workBase = _paths.BackupWorkRootPath;
        string workRoot = Path.Combine(workBase, Guid.NewGuid().ToString("N"));
        // The candidate sits in the destination's own folder under a dot-prefixed unique name, so
        // promotion is a rename within one directory and a half-written container never carries
        // the final name.
        string candidatePath = Path.Combine(
            Path.GetDirectoryName(destinationPath)!,
            $".{Path.GetFileName(destinationPath)}.{Guid.NewGuid():N}.partial");
        // These flags tell the finally block which artifacts still exist: the work tree until
        // workCleaned, and the candidate until promoted.
        bool promoted = false;
        bool workCleaned = false;
        Exception? operationFailure = null;

        try
        {
            Directory.CreateDirectory(workRoot);

            string databaseRoot = Path.Combine(workRoot, "databases");
            Directory.CreateDirectory(databaseRoot);
            string dbSnapshotPath = Path.Combine(databaseRoot, "PelriTo.db");

            // This check on the live database comes before the snapshot, so a missing library
            // gives a clear error instead of an empty archive.
            if (!File.Exists(_paths.PelriToDbPath))
                throw new InvalidOperationException("PelriTo.db does not exist, so a portable backup cannot be created.");

            await _repository.CreateBackupSnapshotAsync(dbSnapshotPath, cancellationToken);

            string memoryRoot = Path.Combine(workRoot, "memory");
            string digestRoot = Path.Combine(workRoot, "weeklyDigest");
            // Missing source trees copy nothing, and DescribeTreeAsync then adds no entries for
            // them.
            BackupTreeCopy.CopyDirectorySkippingReparsePoints(_paths.MemoryPath, memoryRoot);
            BackupTreeCopy.CopyDirectorySkippingReparsePoints(_paths.WeeklyDigestPath, digestRoot);

            byte[] safeConfigBytes = BackupSafeConfig.CreateFromFile(_paths.ConfigPath);
            string configWorkPath = Path.Combine(workRoot, "config", "PelriTo_config.json");
            Directory.CreateDirectory(Path.GetDirectoryName(configWorkPath)!);
            await File.WriteAllBytesAsync(configWorkPath, safeConfigBytes, cancellationToken);

            var payload = new List<BackupPayloadItem>();
            // The database and config entries are added explicitly because the manifest parser
            // rejects a container without either path.
            payload.Add(await DescribeFileAsync(BackupPayloadManifestV1.DatabaseArchivePath, dbSnapshotPath, cancellationToken));
            payload.Add(await DescribeFileAsync(BackupPayloadManifestV1.ConfigArchivePath, configWorkPath, cancellationToken));
            // The prefix loses its trailing slash because DescribeTreeAsync inserts the separator
            // itself.
            payload.AddRange(await DescribeTreeAsync(BackupPayloadManifestV1.MemoryPrefix.TrimEnd('/'), memoryRoot, cancellationToken));
            payload.AddRange(await DescribeTreeAsync(BackupPayloadManifestV1.WeeklyDigestPrefix.TrimEnd('/'), digestRoot, cancellationToken));

            // The round-trip "O" string is stored in the manifest and compared ordinally after
            // validation, which ties the validated file to this run.
            string createdAtUtc = DateTimeOffset.UtcNow.ToString("O");
            byte[] manifestBytes = BackupContainer.CreateManifestBytes(createdAtUtc, payload);
            await BackupContainer.WriteAsync(candidatePath, manifestBytes, payload, cancellationToken);

            // The staging folder is removed before validation, so ValidateAsync can only read the
            // data inside the candidate container.
            DeleteWorkDirectory(workRoot, workBase);
            workCleaned = true;

            BackupPayloadManifestV1 manifest = await BackupContainer.ValidateAsync(candidatePath, cancellationToken);
            // Extra validation beyond ValidateAsync: the entry count and timestamp must match what
            // this run wrote.
            if (manifest.Entries.Count != payload.Count
                || !string.Equals(manifest.CreatedAtUtc, createdAtUtc, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    "The completed backup did not match the independently validated payload.");
            }

            // Only this step creates or replaces the user-visible file; every earlier failure
            // leaves the destination untouched.
            File.Move(candidatePath, destinationPath, overwrite);
            promoted = true;
            long containerBytes = new FileInfo(destinationPath).Length;

            _logger.LogInformation(
                "Portable context backup exported. Destination={DestinationPath} ContainerBytes={ContainerBytes} PayloadEntries={PayloadEntries}",
                destinationPath,
                containerBytes,
                manifest.Entries.Count);

            return new BackupExportResult(
                DestinationPath: destinationPath,
                ContainerBytes: containerBytes,
                PayloadFileCount: manifest.Entries.Count,
                CreatedAtUtc: createdAtUtc);
        }
        catch (Exception ex)
        {
            // Records the failure so the finally block knows the original exception is already
            // propagating.
            operationFailure = ex;
            throw;
        }
        finally
        {
            Exception? cleanupFailure = null;

            // Staging is removed on every failure path that occurs before the normal deletion.
            if (!workCleaned && Directory.Exists(workRoot))
            {
                try
                {
                    DeleteWorkDirectory(workRoot, workBase);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Portable backup staging cleanup failed. WorkRoot={WorkRoot}", workRoot);
                    cleanupFailure = ex;
                }
            }

            // An unpromoted candidate is always deleted, so no .partial file survives a failed or
            // cancelled export.
            if (!promoted && File.Exists(candidatePath))
            {
                try
                {
                    File.Delete(candidatePath);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Portable backup candidate cleanup failed. CandidatePath={CandidatePath}", candidatePath);
                    cleanupFailure ??= ex;
                }
            }

            // When the export itself failed, cleanup errors are only logged, so the original
            // exception reaches the caller unchanged.
            if (cleanupFailure is not null && operationFailure is null)
            {
                throw new IOException(
                    "PelriTo could not clean all temporary backup material.",
                    cleanupFailure);
            }
        }
    }

    /// <summary>
    /// Hashes the whole file in one pass and takes the size from the same open stream. The
    /// uppercase hex from Convert.ToHexString is 64 characters, the length the manifest parser
    /// requires.
    /// </summary>
    private static async Task<BackupPayloadItem> DescribeFileAsync(
        string archivePath,
        string filePath,
        CancellationToken cancellationToken)
    {
        using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 128 * 1024,
            FileOptions.Asynchronous | FileOptions.SequentialScan);

        byte[] hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return new BackupPayloadItem(
            ArchivePath: archivePath,
            SourceFilePath: filePath,
            InlineBytes: null,
            Size: stream.Length,
            Sha256Hex: Convert.ToHexString(hash));
    }

    /// <summary>
    /// Walks the staged tree recursively, converts each relative path to forward slashes and
    /// prefixes it, so "sub\a.json" under memory becomes "memory/sub/a.json". A path that fails
    /// IsAllowedArchivePath, such as "memory/CON.json", gets no payload entry.
    /// </summary>
    private static async Task<List<BackupPayloadItem>> DescribeTreeAsync(
        string archivePrefix,
        string rootPath,
        CancellationToken cancellationToken)
    {
        var items = new List<BackupPayloadItem>();
        if (!Directory.Exists(rootPath))
            return items;

        foreach (string filePath in Directory.EnumerateFiles(rootPath, "*", SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            string rel = Path.GetRelativePath(rootPath, filePath).Replace('\\', '/');
            string archivePath = archivePrefix + "/" + rel;
            if (!BackupPayloadManifestV1.IsAllowedArchivePath(archivePath))
                continue;

            items.Add(await DescribeFileAsync(archivePath, filePath, cancellationToken));
        }

        return items;
    }

    /// <summary>Only direct <c>.mcbackup</c> names; no recursive guessing.</summary>
    private static string[] ListMcbackupFileNames(string folder)
    {
        // A missing folder yields an empty list rather than an exception.
        if (!Directory.Exists(folder))
            return Array.Empty<string>();

        string[] paths = Directory.GetFiles(folder, "*" + DailyAutoBackup.FileExtension);
        var names = new List<string>(paths.Length);
        for (int i = 0; i < paths.Length; i++)
        {
            string? name = Path.GetFileName(paths[i]);
            if (!string.IsNullOrWhiteSpace(name))
                names.Add(name);
        }

        return names.ToArray();
    }

    /// <summary>Removes only this machine's old auto backups after a successful write; manual backups untouched.</summary>
    private void PruneThisMachineAutoBackups(string folder, string machineToken)
    {
        // The folder is listed again after the write so that the new file is among the names
        // considered.
        string[] names = ListMcbackupFileNames(folder);
        // Each name that DailyAutoBackup.FilesToDelete returns for this token (called with 7) is
        // deleted on its own; a failed delete is logged and the loop moves on.
        foreach (string remove in DailyAutoBackup.FilesToDelete(names, machineToken, 7))
        {
            string fullPath = Path.Combine(folder, remove);
            try
            {
                File.Delete(fullPath);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "PelriTo could not delete an old automatic backup.");
            }
        }
    }

    private static void DeleteWorkDirectory(string workRoot, string workBase)
    {
        // The trailing separator stops a sibling such as "...\BackupWork2" from passing the prefix
        // test for "...\BackupWork". The comparison ignores case.
        string basePrefix = Path.GetFullPath(workBase).TrimEnd(
            Path.DirectorySeparatorChar,
            Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string targetPath = Path.GetFullPath(workRoot);
        if (!targetPath.StartsWith(basePrefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Refusing to delete a backup work path outside BackupWorkRootPath.");

        if (Directory.Exists(targetPath))
            Directory.Delete(targetPath, recursive: true);
    }
}

/// <summary>Byte copy helper that omits reparse points (symlink/junction) inside data trees.</summary>
internal static class BackupTreeCopy
{
    internal static void CopyDirectorySkippingReparsePoints(string sourcePath, string destinationPath)
    {
        // A missing or linked source root copies nothing and creates no destination folder.
        if (!Directory.Exists(sourcePath) || IsReparsePoint(sourcePath))
            return;

        Directory.CreateDirectory(destinationPath);

        foreach (string filePath in Directory.EnumerateFiles(sourcePath))
        {
            if (IsReparsePoint(filePath))
                continue;

            string name = Path.GetFileName(filePath);
            // Overwrite is false; the destination is a fresh staging folder, so a name that is
            // already there throws instead of being silently replaced.
            File.Copy(filePath, Path.Combine(destinationPath, name), overwrite: false);
        }

        foreach (string directoryPath in Directory.EnumerateDirectories(sourcePath))
        {
            if (IsReparsePoint(directoryPath))
                continue;

            string name = Path.GetFileName(directoryPath);
            CopyDirectorySkippingReparsePoints(directoryPath, Path.Combine(destinationPath, name));
        }
    }

    private static bool IsReparsePoint(string path)
    {
        try
        {
            FileAttributes attributes = File.GetAttributes(path);
            return attributes.HasFlag(FileAttributes.ReparsePoint);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Unknown traversal safety: skip rather than risk following a link.
            return true;
        }
    }
}

/// <summary>
/// Validated portable container read failure with a stable code that callers can map
/// without parsing exception text.
/// </summary>
internal sealed class BackupContainerException : InvalidOperationException
{
    /// <summary>
    /// Code carries a short identifier such as "invalid_manifest"; the message is human text.
    /// </summary>
    public BackupContainerException(string code, string message, Exception? innerException = null)
        : base(message, innerException)
    {
        Code = code;
    }

    public string Code { get; }
}
