/*
 * Defines the version-1 manifest of a .mcbackup container and the path rules shared by export and
 * read. On export, IsAllowedArchivePath filters which staged files receive entries. On read, Parse
 * rejects anything that does not fit the format: wrong product or version, entries with unsafe,
 * disallowed or duplicate paths, negative or overflowing sizes, hashes that are not 64 characters,
 * missing database or config entries, or a byte total that does not match. Every rejection is a
 * BackupContainerException with code invalid_manifest.
 */
using System.Text.Json;

namespace PelriTo.Server.Services;

/// <summary>
/// Product-owned manifest inside <c>.mcbackup</c>. Version 1 payload only (DB + memory + weekly digest + safe config).
/// </summary>
internal sealed record BackupPayloadManifestV1(
    string CreatedAtUtc,
    IReadOnlyList<BackupPayloadManifestEntry> Entries,
    long PayloadBytes)
{
    /// <summary>
    /// The limit is checked on the array length before any entry is read.
    /// </summary>
    private const int MaxEntries = 100000;
    internal const string ProductName = "PelriTo";
    internal const int FormatVersion = 1;
    internal const string DatabaseArchivePath = "databases/PelriTo.db";
    internal const string ConfigArchivePath = "config/PelriTo_config.json";
    internal const string MemoryPrefix = "memory/";
    internal const string WeeklyDigestPrefix = "weeklyDigest/";

    /// <summary>
    /// A path is allowed only if it is safe and is either one of the two fixed files or lies under
    /// the memory or weekly-digest prefix; the prefixes end with "/", so "memoryX/a" is rejected.
    /// </summary>
    public static bool IsAllowedArchivePath(string path)
        => IsSafeRelativePath(path)
           && (path is DatabaseArchivePath or ConfigArchivePath
               || path.StartsWith(MemoryPrefix, StringComparison.Ordinal)
               || path.StartsWith(WeeklyDigestPrefix, StringComparison.Ordinal));

    /// <summary>
    /// Accepts only relative paths with forward slashes and no NUL character, so a name cannot use
    /// backslashes to sidestep the per-segment checks below.
    /// </summary>
    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.Contains('\\')
            || path.Contains('\0'))
        {
            return false;
        }

        // Each segment is checked on its own: "memory//a", a trailing "/" and "memory/../x" all
        // fail because of an empty segment or a dot segment.
        string[] parts = path.Split('/');
        foreach (string part in parts)
        {
            if (part.Length == 0 || part is "." or "..")
                return false;
            // Segments ending in a space or dot, such as "notes.", fail because Windows strips
            // these when it creates files.
            if (part.EndsWith(' ') || part.EndsWith('.'))
                return false;
            if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            if (IsReservedWindowsName(part))
                return false;
        }

        return true;
    }

    /// <summary>Parses and checks a manifest: product, version, entries with allowed, unique paths, the required ones, and the byte total.</summary>
    /// <exception cref="BackupContainerException">Code <c>invalid_manifest</c>.</exception>
    internal static BackupPayloadManifestV1 Parse(byte[] json)
    {
        JsonDocument document;
        try
        {
            // Malformed JSON is reported with the same code as every other manifest failure.
            document = JsonDocument.Parse(json);
        }
        catch (JsonException)
        {
            throw InvalidManifest();
        }

        using (document)
        {
            JsonElement root = document.RootElement;
            // Product and version are checked before anything else is read; a formatVersion that
            // does not fit in Int32 also fails.
            if (root.ValueKind != JsonValueKind.Object
                || GetRequiredString(root, "product") != ProductName
                || GetRequiredInt32(root, "formatVersion") != FormatVersion)
            {
                throw InvalidManifest();
            }

            string createdAtUtc = GetRequiredString(root, "createdAtUtc");
            long payloadBytes = GetRequiredInt64(root, "payloadBytes");
            if (!root.TryGetProperty("entries", out JsonElement items)
                || items.ValueKind != JsonValueKind.Array
                || items.GetArrayLength() > MaxEntries)
            {
                throw InvalidManifest();
            }

            List<BackupPayloadManifestEntry> entries = new();
            // Case-insensitive, so "memory/A.json" and "memory/a.json" count as duplicates; they
            // would collide on a case-insensitive file system.
            HashSet<string> paths = new(StringComparer.OrdinalIgnoreCase);
            long total = 0;
            foreach (JsonElement item in items.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    throw InvalidManifest();

                string path = GetRequiredString(item, "path");
                long size = GetRequiredInt64(item, "size");
                string sha256 = GetRequiredString(item, "sha256");
                // The size check keeps the running total from overflowing: with total at
                // long.MaxValue minus 10, any size of 11 or more is rejected. Only the hash length
                // is checked, not its hex content.
                if (!IsAllowedArchivePath(path) || !paths.Add(path) || size < 0 || size > long.MaxValue - total || sha256.Length != 64)
                    throw InvalidManifest();

                total += size;
                entries.Add(new BackupPayloadManifestEntry(path, size, sha256));
            }

            // The entries must add up to payloadBytes exactly, and both required archive paths
            // must be present.
            if (RequiredPaths.Any(required => !paths.Contains(required)) || total != payloadBytes)
                throw InvalidManifest();

            return new BackupPayloadManifestV1(createdAtUtc, entries, payloadBytes);
        }
    }

    private static readonly string[] RequiredPaths =
    [
        DatabaseArchivePath,
        ConfigArchivePath,
    ];

    /// <summary>
    /// Missing, non-string, empty and whitespace-only values are all rejected.
    /// </summary>
    private static string GetRequiredString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement property)
            || property.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(property.GetString()))
        {
            throw InvalidManifest();
        }

        return property.GetString()!;
    }

    private static int GetRequiredInt32(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement property)
            || property.ValueKind != JsonValueKind.Number
            || !property.TryGetInt32(out int value))
        {
            throw InvalidManifest();
        }

        return value;
    }

    /// <summary>
    /// A fractional or out-of-range number fails TryGetInt64 and is rejected.
    /// </summary>
    private static long GetRequiredInt64(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement property)
            || property.ValueKind != JsonValueKind.Number
            || !property.TryGetInt64(out long value))
        {
            throw InvalidManifest();
        }

        return value;
    }

    private static BackupContainerException InvalidManifest()
        => new("invalid_manifest", "The backup payload manifest is malformed or unsupported.");

    private static bool IsReservedWindowsName(string part)
    {
        // Only the part before the first dot is compared, so "CON.json" and "lpt1.tar.gz" are both
        // reserved, while "CONSOLE.json" is not.
        string baseName = part.Split('.')[0];
        return baseName.Equals("CON", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("PRN", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("AUX", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("NUL", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM1", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM2", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM3", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM4", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM5", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM6", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM7", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM8", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("COM9", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT1", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT2", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT3", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT4", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT5", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT6", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT7", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT8", StringComparison.OrdinalIgnoreCase)
               || baseName.Equals("LPT9", StringComparison.OrdinalIgnoreCase);
    }
}

/// <summary>One payload file covered by the manifest hash list.</summary>
internal sealed record BackupPayloadManifestEntry(
    string Path,
    long Size,
    string Sha256);
