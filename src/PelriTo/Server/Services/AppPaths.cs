/*
 * Derives every PelriTo file and folder path from a single storage root, and reads the port and
 * the MoSl database path from the "PelriTo" section of the JSON config, falling back to defaults.
 * Path properties only combine strings and touch no disk. The two Resolve methods read and parse
 * the config file on every call.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelriTo.Server.Services;

/// <summary>Where PelriTo keeps its own data: one storage root under LocalApplicationData.</summary>
public sealed class AppPaths
{
    /// <summary>
    /// Used when PelriTo.Port is missing, not an integer, or outside 1 to 65535.
    /// </summary>
    internal const int DefaultPort = 5180;

    public AppPaths()
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelriTo"))
    {
    }

    public AppPaths(string rootPath)
    {
        // GetFullPath turns a relative root into an absolute one against the current directory at
        // construction, so later directory changes don't move the root.
        ActiveStorageRootPath = Path.GetFullPath(rootPath);
    }

    public string ActiveStorageRootPath { get; }

    public string ConfigPath => Path.Combine(ActiveStorageRootPath, "PelriTo_config.json");

    public string LogPath => Path.Combine(ActiveStorageRootPath, "PelriTo.log");

    public string PreferencesPath => Path.Combine(ActiveStorageRootPath, "PelriTo_preferences.json");

    public string PelriToDbPath => Path.Combine(ActiveStorageRootPath, "PelriTo.db");

    public string MemoryPath => Path.Combine(ActiveStorageRootPath, "memory");

    public string MemoryReadmePath => Path.Combine(MemoryPath, "README.md");

    /// <summary>The context lives in the one storage root.</summary>
    public string ContextRootPath => ActiveStorageRootPath;

    public string SystemDocsPath => Path.Combine(ActiveStorageRootPath, "systemDocs");

    public string WeeklyDigestPath => Path.Combine(ActiveStorageRootPath, "weeklyDigest");

    /// <summary>
    /// A new record on each access; BackupWorkRootPath nests under it as work/backup inside the
    /// root.
    /// </summary>
    public StorageLayoutPaths StorageLayout => new(Path.Combine(ActiveStorageRootPath, "work"));

    public string BackupWorkRootPath => Path.Combine(StorageLayout.WorkRootPath, "backup");

    /// <summary>The local service port: <c>PelriTo.Port</c> in the config when set, else <see cref="DefaultPort"/>.</summary>
    internal int ResolvePort()
        => ReadConfigValue("Port") is JsonValue value && value.TryGetValue(out int port) && port is > 0 and < 65536
            ? port
            : DefaultPort;

    /// <summary>SelvaVel's MoSl.db: <c>PelriTo.MoSlDbPath</c> in the config when set, else SelvaVel's data folder.</summary>
    public string ResolveMoSlDbPath()
        => ReadConfigValue("MoSlDbPath") is JsonValue value && value.TryGetValue(out string? path) && !string.IsNullOrWhiteSpace(path)
            ? path
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SelvaVel", "MoSl.db");

    /// <summary>
    /// Returns PelriTo.&lt;name&gt; from the config, or null when the file is missing or
    /// unreadable, isn't valid JSON, its root isn't an object, or either key is absent. This parse
    /// takes no comments or trailing commas, so a config with those also gives null here.
    /// </summary>
    private JsonNode? ReadConfigValue(string name)
    {
        try
        {
            // Indexing into a PelriTo value that is not an object throws
            // InvalidOperationException, which is why that exception is in the filter below.
            return (JsonNode.Parse(File.ReadAllText(ConfigPath)) as JsonObject)?["PelriTo"]?[name];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }
}

public sealed record StorageLayoutPaths(string WorkRootPath);
