/*
 * Builds a support zip. CreateSnapshotAsync probes MoSl.db and PelriTo.db and gathers paths,
 * versions and deployment facts into one snapshot. ExportAsync writes that snapshot as indented
 * JSON beside the last log lines, after every configured token in those lines has been replaced by
 * a marker. Only denied access to the config is absorbed while redacting; other failures propagate
 * to the caller.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services;

/// <summary>
/// The support report: a zip with the diagnostics snapshot as JSON and the end of the app's log.
/// It holds no file contents and no token; tokens found in the log are redacted.
/// </summary>
internal static class SupportReport
{
    /// <summary>
    /// How many of the log's final lines go into the report.
    /// </summary>
    internal const int LogTailLines = 300;
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>Writes the report in <paramref name="destinationFolder"/> (else the data root) and returns its path.</summary>
    internal static async Task<string> ExportAsync(
        AppPaths paths,
        PelriToRepository repository,
        MoSlDatabase moSl,
        int port,
        string? destinationFolder)
    {
        DiagnosticsSnapshot snapshot = await CreateSnapshotAsync(paths, repository, moSl, port);
        // A null, empty or whitespace destination falls back to the active storage root.
        string folder = string.IsNullOrWhiteSpace(destinationFolder) ? paths.ActiveStorageRootPath : destinationFolder!;
        Directory.CreateDirectory(folder);
        // The file name carries the sanitized machine name and the local time to the second.
        // CreateNew throws an IOException if a report with that name already exists, as two
        // exports in the same second would produce.
        string archivePath = Path.Combine(
            folder,
            $"PelriTo_SupportReport_{BackupExportService.SanitizeMachineToken(Environment.MachineName)}_{DateTime.Now:yyyy-MM-dd_HHmmss}.zip");
        using FileStream stream = new(archivePath, FileMode.CreateNew, FileAccess.ReadWrite);
        using ZipArchive archive = new(stream, ZipArchiveMode.Create);
        // Both entries are written before the archive and the stream are disposed at method exit,
        // which completes the zip.
        WriteEntry(archive, "diagnostics.json", JsonSerializer.Serialize(snapshot, JsonOptions));
        WriteEntry(archive, "log-tail.txt", RedactedLogTail(paths));
        return archivePath;
    }

    internal static async Task<DiagnosticsSnapshot> CreateSnapshotAsync(
        AppPaths paths,
        PelriToRepository repository,
        MoSlDatabase moSl,
        int port)
    {
        // Status comes from PelriToHealth.StatusFor, so the report and the dashboard health agree
        // for the same probe results.
        MoSlState moSlState = await moSl.ProbeAsync();
        bool writable = repository.CheckWritable();
        Assembly app = typeof(SupportReport).Assembly;
        Assembly sqlite = typeof(SqliteConnection).Assembly;
        string basePath = AppDomain.CurrentDomain.BaseDirectory;
        // Version falls back from the informational version to the assembly version, then to an
        // empty string. IsSingleFileDeployment relies on Assembly.Location being empty for code
        // bundled into a single file.
        return new DiagnosticsSnapshot(
            Status: PelriToHealth.StatusFor(moSlState, writable),
            MoSlDbReadable: moSlState == MoSlState.Readable,
            MoSlDbState: MoSlDatabase.ToWireName(moSlState),
            MoSlDbPath: moSl.Path,
            PelriToDbPath: paths.PelriToDbPath,
            ConfigPath: paths.ConfigPath,
            LogPath: paths.LogPath,
            SystemDocsPath: paths.SystemDocsPath,
            MemoryPath: paths.MemoryPath,
            StoragePaths: StoragePaths(paths, moSl.Path),
            PelriToDbWritable: writable,
            Port: port,
            Version: app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                ?? app.GetName().Version?.ToString() ?? "",
            ProductFolder: Path.GetFileName(paths.ActiveStorageRootPath),
            AppBasePath: basePath,
            ProcessPath: Environment.ProcessPath ?? "",
            AssemblyConfiguration: app.GetCustomAttribute<AssemblyConfigurationAttribute>()?.Configuration ?? "",
            IsSingleFileDeployment: string.IsNullOrEmpty(app.Location),
            IsInstalledUnderProgramFiles: IsUnder(basePath, Environment.SpecialFolder.ProgramFiles)
                || IsUnder(basePath, Environment.SpecialFolder.ProgramFilesX86),
            SqliteProviderAssemblyVersion: sqlite.GetName().Version?.ToString() ?? "",
            SqliteProviderInformationalVersion: sqlite.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "",
            SqliteNativeVersion: NativeSqliteVersion(),
            IndexedExtensions: Array.Empty<IndexedExtension>(),
            RoutineTelemetry: repository.Telemetry.Status);
    }

    /// <summary>This version keeps one storage root: no conflict, no legacy root, the stable root is the active one.</summary>
    private static ContextPathsSnapshot StoragePaths(AppPaths paths, string moSlDbPath) => new(
        ContextRootPath: paths.ContextRootPath,
        SystemDocsPath: paths.SystemDocsPath,
        MemoryPath: paths.MemoryPath,
        MemoryReadmePath: paths.MemoryReadmePath,
        ActiveStorageRootPath: paths.ActiveStorageRootPath,
        StableStorageRootPath: paths.ActiveStorageRootPath,
        SelvaVelUserDataPath: Path.GetDirectoryName(moSlDbPath) ?? "",
        StorageResolution: "single_root",
        StorageConflict: false,
        StorageConflictReason: "",
        StorageWarningReason: "",
        StableRootMarkerPath: "",
        StableRootMarkerStatus: "not_used",
        LegacyStorageRoot: new LegacyStorageRootInfo("", "", "", false),
        Ownership:
        [
            new PelriToStoragePathOwnership("PelriTo.db", paths.PelriToDbPath, "PelriTo"),
            new PelriToStoragePathOwnership("config", paths.ConfigPath, "PelriTo"),
            new PelriToStoragePathOwnership("memory", paths.MemoryPath, "PelriTo"),
            new PelriToStoragePathOwnership("weeklyDigest", paths.WeeklyDigestPath, "PelriTo"),
            new PelriToStoragePathOwnership("MoSl.db", moSlDbPath, "SelvaVel")
        ],
        SystemDocuments: Array.Empty<ContextDocumentInfo>());

    private static string RedactedLogTail(AppPaths paths)
    {
        // A missing log gives an empty log-tail entry rather than an error.
        if (!File.Exists(paths.LogPath))
        {
            return "";
        }

        // The whole file is read, reversed, cut to the last LogTailLines lines and reversed back,
        // so line order is kept; a 40-line log comes through whole. Joining the lines drops the
        // final line break.
        string tail = string.Join(Environment.NewLine, File.ReadAllLines(paths.LogPath).Reverse().Take(LogTailLines).Reverse());
        try
        {
            // Each token is replaced wherever it appears as a literal substring.
            foreach (PelriToTokenUse row in PelriToAccessSettings.Load(paths.ConfigPath).TokenRows())
            {
                tail = tail.Replace(row.Token, "[token]");
            }
        }
        catch (UnauthorizedAccessException)
        {
            // No readable config: no token to redact against.
        }

        return tail;
    }

    /// <summary>
    /// An in-memory database asks the loaded native library for its version without touching any
    /// file.
    /// </summary>
    private static string NativeSqliteVersion()
    {
        using SqliteConnection connection = new("Data Source=:memory:");
        connection.Open();
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT sqlite_version();";
        return command.ExecuteScalar() as string ?? "";
    }

    private static bool IsUnder(string path, Environment.SpecialFolder folder)
    {
        // A folder the platform does not define comes back empty and counts as not containing the
        // path.
        string root = Environment.GetFolderPath(folder);
        return root.Length > 0 && FileHelpers.IsPathAllowed(path, [root]);
    }

    private static void WriteEntry(ZipArchive archive, string name, string text)
    {
        using StreamWriter writer = new(archive.CreateEntry(name).Open(), new UTF8Encoding(false));
        // Entries are written as UTF-8 without a byte order mark.
        writer.Write(text);
    }
}
