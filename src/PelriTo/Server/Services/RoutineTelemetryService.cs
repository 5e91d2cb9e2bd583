using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using PelriTo.Server.Models;
using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services;

public sealed record DiagnosticsSnapshot(
    string Status,
    bool MoSlDbReadable,
    string MoSlDbState,
    string MoSlDbPath,
    string PelriToDbPath,
    string ConfigPath,
    string LogPath,
    string SystemDocsPath,
    string MemoryPath,
    ContextPathsSnapshot StoragePaths,
    bool PelriToDbWritable,
    int Port,
    string Version,
    string ProductFolder,
    string AppBasePath,
    string ProcessPath,
    string AssemblyConfiguration,
    bool IsSingleFileDeployment,
    bool IsInstalledUnderProgramFiles,
    string SqliteProviderAssemblyVersion,
    string SqliteProviderInformationalVersion,
    string SqliteNativeVersion,
    IReadOnlyList<IndexedExtension> IndexedExtensions,
    RoutineTelemetryStatus RoutineTelemetry);

public sealed record RoutineTelemetryStatus(
    long Accepted,
    long Written,
    long Failed,
    long DroppedWhenFull,
    long RejectedAfterShutdown,
    bool Accepting,
    bool WriterStopped,
    bool DrainTimedOut);

public sealed record RoutineTelemetryDrainResult(bool Completed, RoutineTelemetryStatus Status);
