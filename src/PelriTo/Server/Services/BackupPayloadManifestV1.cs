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
    private const int MaxEntries = 100000;
    internal const string ProductName = "PelriTo";
    internal const string DatabaseArchivePath = "databases/PelriTo.db";
    internal const string ConfigArchivePath = "config/PelriTo_config.json";
    internal const string MemoryPrefix = "memory/";
    internal const string WeeklyDigestPrefix = "weeklyDigest/";

    public static bool IsAllowedArchivePath(string path)
        => IsSafeRelativePath(path)
           && (path is DatabaseArchivePath or ConfigArchivePath
               || path.StartsWith(MemoryPrefix, StringComparison.Ordinal)
               || path.StartsWith(WeeklyDigestPrefix, StringComparison.Ordinal));

    public static bool IsSafeRelativePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path)
            || Path.IsPathRooted(path)
            || path.Contains('\\')
            || path.Contains('\0'))
        {
            return false;
        }

        string[] parts = path.Split('/');
        foreach (string part in parts)
        {
            if (part.Length == 0 || part is "." or "..")
                return false;
            if (part.EndsWith(' ') || part.EndsWith('.'))
                return false;
            if (part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                return false;
            if (IsReservedWindowsName(part))
                return false;
        }

        return true;
    }

    private static readonly string[] RequiredPaths =
    [
        DatabaseArchivePath,
        ConfigArchivePath,
    ];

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
