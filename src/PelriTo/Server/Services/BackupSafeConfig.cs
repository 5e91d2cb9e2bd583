/*
 * Keeps backups out of PelriTo's own folders and strips machine-local settings from the config
 * before it is archived. BackupDestinationGuard answers by full-path containment through
 * FileHelpers. BackupSafeConfig returns the config as UTF-8 JSON bytes with the LocalOnlyNames
 * keys removed from the PelriTo section.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace PelriTo.Server.Services;

internal static class BackupDestinationGuard
{
    /// <summary>True when <paramref name="candidatePath"/> is inside the live data root or the work root.</summary>
    internal static bool IsForbidden(string candidatePath, string activeRoot, string workRoot)
        => FileHelpers.IsPathAllowed(candidatePath, [activeRoot, workRoot]);
}

/// <summary>The config as it goes into a backup: without this computer's secrets and paths.</summary>
internal static class BackupSafeConfig
{
    /// <summary>
    /// Matched case-insensitively, and only against keys of the PelriTo section; the same names in
    /// other sections stay.
    /// </summary>
    private static readonly string[] LocalOnlyNames =
    [
        "WholeIndexToken",
        PelriToAccessSettings.TokenHistoryPropertyName,
        "AccessFolderPath",
        "MoSlDbPath"
    ];

    internal static byte[] CreateFromFile(string configPath)
    {
        if (!File.Exists(configPath))
        {
            // A missing config gives an empty JSON object, so a backup still holds config bytes.
            return Encoding.UTF8.GetBytes("{}");
        }

        JsonObject root = JsonNode.Parse(
            File.ReadAllText(configPath),
            documentOptions: new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip })
            as JsonObject ?? throw new InvalidOperationException("The config is not a JSON object.");
        // Section names are compared ignoring case, so every spelling of PelriTo is scrubbed. The
        // inner key list is copied with ToArray because removing from a JsonObject while
        // enumerating it throws.
        foreach (KeyValuePair<string, JsonNode?> section in root.ToArray())
        {
            if (string.Equals(section.Key, "PelriTo", StringComparison.OrdinalIgnoreCase) && section.Value is JsonObject pelriTo)
            {
                foreach (string name in pelriTo.Select(static pair => pair.Key).ToArray())
                {
                    if (LocalOnlyNames.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        pelriTo.Remove(name);
                    }
                }
            }
        }

        // Comments from the original file are gone, since the text is rebuilt from the parsed
        // nodes.
        return Encoding.UTF8.GetBytes(root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }
}
