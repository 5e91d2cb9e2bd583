/*
 * Reads and writes the access section of a JSON settings file and turns it into a per-request
 * access profile. PelriToAccessSettings loads the folder path, whole-index switch, current token
 * and a short token-use history under one static lock, and Save and the use counter rewrite the
 * file under that same lock. PelriToAccessPolicy.Select takes a request's context, loads settings
 * while counting any token carried in the address, checks that token against the current one,
 * stores a PelriToAccessProfile in HttpContext.Items and rewrites the path to /mcp. Later code
 * reads that profile through Current and asks it whether a path or working directory lies inside
 * the folder, where a null folder means the whole index.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;

namespace PelriTo.Server.Services;

/// <summary>
/// Immutable snapshot of the access section; a null TokenHistory reads as empty through TokenRows.
/// </summary>
internal sealed record PelriToAccessSettings(
    string? FolderPath = null,
    bool WholeIndexEnabled = false,
    string WholeIndexToken = "",
    IReadOnlyList<PelriToTokenUse>? TokenHistory = null)
{
    /// <summary>
    /// JSON property under the PelriTo section that holds the token rows, written by Save and by
    /// the use counter.
    /// </summary>
    internal const string TokenHistoryPropertyName = "WholeIndexTokenHistory";
    /// <summary>
    /// Cap on stored token rows: the current token plus up to five earlier ones.
    /// </summary>
    private const int MaxTokenRows = 6;
    /// <summary>
    /// One process-wide lock shared by Load, LoadAndNotePresented and Save, so every
    /// read-modify-write of the file in this process is serialized.
    /// </summary>
    private static readonly object Sync = new();

    internal IReadOnlyList<PelriToTokenUse> TokenRows() => TokenHistory ?? Array.Empty<PelriToTokenUse>();

    /// <summary>
    /// Parses leniently, with trailing commas, comments and any casing of property names; a root
    /// that is not a JSON object becomes a JsonException, which LoadCore turns into a read failure.
    /// </summary>
    private static JsonObject ReadDocument(string path)
    {
        var text = File.ReadAllText(path);
        return (JsonNode.Parse(text, new JsonNodeOptions { PropertyNameCaseInsensitive = true },
            new JsonDocumentOptions
            {
                AllowTrailingCommas = true,
                CommentHandling = JsonCommentHandling.Skip
            }) as JsonObject) ?? throw new JsonException();
    }

    internal static PelriToAccessSettings Load(string path)
    {
        lock (Sync) return LoadCore(path);
    }

    // Loading and counting a whole-index use is one critical section: the settings file must be
    // read-modify-written atomically or two in-flight MCP requests could lose a count. Not redacted:
    // this file already holds the token itself.
    internal static PelriToAccessSettings LoadAndNotePresented(string path, string? presentedToken)
    {
        lock (Sync)
        {
            var settings = LoadCore(path);
            if (!string.IsNullOrEmpty(presentedToken))
            {
                try { NotePresentedCore(path, settings, presentedToken); }
                // Counting must never turn a request away.
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
            }
            return settings;
        }
    }

    /// <summary>
    /// A missing file or a missing PelriTo section yields the defaults: no folder, whole index off,
    /// empty token. Any parse, type or path error, including a relative folder rejected by
    /// NormalizeFolder, becomes UnauthorizedAccessException instead of silently falling back.
    /// </summary>
    private static PelriToAccessSettings LoadCore(string path)
    {
        try
        {
            var root = ReadDocument(path);
            if (root["PelriTo"] is null) return new PelriToAccessSettings();
            var settings = root["PelriTo"] as JsonObject ?? throw new JsonException();
            var folder = settings["AccessFolderPath"]?.GetValue<string?>();
            var token = settings["WholeIndexToken"]?.GetValue<string>() ?? "";
            var history = Reconcile(token, ParseHistory(settings));
            // A configured folder is only normalized here, not checked for existence.
            if (string.IsNullOrWhiteSpace(folder)) return new PelriToAccessSettings(null, false, token, history);
            folder = NormalizeFolder(folder);
            return new PelriToAccessSettings(folder,
                settings["WholeIndexEnabled"]?.GetValue<bool>() ?? false,
                token, history);
        }
        catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
        {
            return new PelriToAccessSettings();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException)
        {
            throw new UnauthorizedAccessException("access settings could not be read");
        }
    }

    internal static string NormalizeFolder(string folder)
    {
        folder = folder.Trim();
        // Wildcards are refused because the result is used as a prefix for path checks, not as a
        // pattern.
        if (!Path.IsPathFullyQualified(folder) || folder.IndexOfAny(['*', '?']) >= 0)
            throw new ArgumentException("access folder must be an absolute directory");
        return Path.TrimEndingDirectorySeparator(Path.GetFullPath(folder));
    }

    internal static void Save(string path, string? folder, bool wholeIndexEnabled, bool regenerateToken = false)
    {
        lock (Sync)
        {
            var current = LoadCore(path);
            string? normalized = null;
            if (!string.IsNullOrWhiteSpace(folder)) normalized = NormalizeFolder(folder);
            // The whole index can only be switched on while a folder is set; clearing the folder
            // always saves it as off.
            var enabled = normalized is not null && wholeIndexEnabled;
            var token = current.WholeIndexToken;
            var rows = current.TokenRows().ToList();
            // A token is minted on request, or the first time the whole index is enabled with none
            // stored. The new row goes first and the list is cut back to six, so a seventh token
            // pushes out the oldest.
            if (regenerateToken || (enabled && token.Length == 0))
            {
                const string alphabet = "23456789BCDFGHJKLMNPQRSTVWXYZ-_";
                // Twelve characters, each drawn independently from the alphabet using the
                // cryptographic generator.
                token = new string(Enumerable.Range(0, 12)
                    .Select(_ => alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]).ToArray());
                rows.Insert(0, new PelriToTokenUse(token, DateTime.UtcNow, null));
                if (rows.Count > MaxTokenRows) rows.RemoveRange(MaxTokenRows, rows.Count - MaxTokenRows);
            }
            // Re-reads the raw document rather than rebuilding it, so properties outside the four
            // written keys are preserved.
            var root = File.Exists(path) ? ReadDocument(path) : new JsonObject();
            var pelriTo = root["PelriTo"] as JsonObject ?? new JsonObject();
            root["PelriTo"] = pelriTo;
            pelriTo["AccessFolderPath"] = normalized;
            pelriTo["WholeIndexEnabled"] = enabled;
            pelriTo["WholeIndexToken"] = token;
            pelriTo[TokenHistoryPropertyName] = ToJson(rows);
            // Atomic write-and-replace: the server loads this file concurrently, and a split-second partial
            // read must never come back as a disabled root.
            PelriToDurableFile.ReplaceText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    // History pairs with the current token by equality, so settings edited by hand cannot double a row:
    // current first, then the other rows in stored order, trimmed. A current token with no row gets a
    // fresh one, so settings without a history upgrade in place.
    private static IReadOnlyList<PelriToTokenUse> Reconcile(string token, List<PelriToTokenUse> parsed)
    {
        if (token.Length == 0) return Array.Empty<PelriToTokenUse>();
        PelriToTokenUse? match = null;
        var rest = new List<PelriToTokenUse>();
        foreach (var row in parsed)
        {
            if (row.Token.Length == 0) continue;
            if (string.Equals(row.Token, token, StringComparison.Ordinal)) match ??= row;
            else rest.Add(row);
        }
        // Trims to five others before inserting the current row, so the result never exceeds
        // MaxTokenRows.
        if (rest.Count > MaxTokenRows - 1) rest.RemoveRange(MaxTokenRows - 1, rest.Count - (MaxTokenRows - 1));
        var current = match ?? new PelriToTokenUse(token, null, null);
        rest.Insert(0, current);
        return rest;
    }

    private static List<PelriToTokenUse> ParseHistory(JsonObject settings)
    {
        // A missing history is empty; a history that is not an array of objects is treated as
        // corrupt and fails the whole load.
        var node = settings[TokenHistoryPropertyName];
        if (node is null) return new List<PelriToTokenUse>();
        if (node is not JsonArray array) throw new JsonException();
        var history = new List<PelriToTokenUse>();
        foreach (var item in array)
        {
            if (item is not JsonObject row) throw new JsonException();
            var historyToken = row["Token"]?.GetValue<string>() ?? "";
            if (historyToken.Length == 0) continue;
            // A missing count reads as zero and a negative one is clamped to zero; a non-integer
            // value throws and fails the load.
            var count = row["RequestCount"]?.GetValue<int>() ?? 0;
            if (count < 0) count = 0;
            history.Add(new PelriToTokenUse(historyToken, ReadUtc(row["ActivatedUtc"]), ReadUtc(row["LastUseUtc"]), count));
        }
        return history;
    }

    /// <summary>
    /// Empty or unparseable text becomes null rather than an error, but a non-string node throws
    /// from GetValue. Values without a UTC kind are converted with ToUniversalTime.
    /// </summary>
    private static DateTime? ReadUtc(JsonNode? node)
    {
        if (node is null) return null;
        var text = node.GetValue<string>();
        if (string.IsNullOrWhiteSpace(text)) return null;
        if (!DateTime.TryParse(text, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.RoundtripKind, out var parsed)) return null;
        return parsed.Kind == DateTimeKind.Utc ? parsed : parsed.ToUniversalTime();
    }

    /// <summary>
    /// Dates are stored in UTC but displayed as a local calendar day; a missing date shows as an
    /// empty string.
    /// </summary>
    private static string FormatDay(DateTime? utc) =>
        utc is { } value ? value.ToLocalTime().ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// Position decides the role: row 0 is always labelled current and every later row previous,
    /// which relies on Reconcile and Save keeping the current token first.
    /// </summary>
    internal IReadOnlyList<PelriToTokenUseLine> TokenUseLines()
    {
        var rows = TokenRows();
        var result = new PelriToTokenUseLine[rows.Count];
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            result[i] = new PelriToTokenUseLine(i == 0 ? PelriToTokenUseLine.CurrentRole : PelriToTokenUseLine.PreviousRole,
                FormatDay(row.ActivatedUtc), FormatDay(row.LastUseUtc), row.RequestCount);
        }
        return result;
    }

    // Caller holds Sync and passes the settings it just loaded (no second read), so the count cannot interleave
    // with another writer. Matching is constant-time, like the auth the count gates: an analytics file must not
    // become an oracle against the secret itself. A count that would overflow an int saturates rather than throwing.
    private static void NotePresentedCore(string path, PelriToAccessSettings settings, string presented)
    {
        var rows = settings.TokenRows().ToList();
        // Hashing both sides gives equal-length digests, so FixedTimeEquals compares the same
        // number of bytes whatever the token lengths are.
        var presentedHash = SHA256.HashData(Encoding.UTF8.GetBytes(presented));
        var index = -1;
        for (var i = 0; i < rows.Count; i++)
        {
            var candidateHash = SHA256.HashData(Encoding.UTF8.GetBytes(rows[i].Token));
            // The loop keeps going after a match so the time taken does not depend on which row
            // matched; the first match wins.
            if (index < 0 && CryptographicOperations.FixedTimeEquals(presentedHash, candidateHash)) index = i;
        }
        // Unknown tokens change nothing and cause no write.
        if (index < 0) return;
        var row = rows[index];
        var count = row.RequestCount == int.MaxValue ? int.MaxValue : row.RequestCount + 1;
        rows[index] = row with { LastUseUtc = DateTime.UtcNow, RequestCount = count };
        // Only the history key is replaced; the folder, switch and token are left as they are on
        // disk.
        var root = File.Exists(path) ? ReadDocument(path) : new JsonObject();
        var pelriTo = root["PelriTo"] as JsonObject ?? new JsonObject();
        root["PelriTo"] = pelriTo;
        pelriTo[TokenHistoryPropertyName] = ToJson(rows);
        PelriToDurableFile.ReplaceText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    private static JsonArray ToJson(IReadOnlyList<PelriToTokenUse> rows)
    {
        var array = new JsonArray();
        foreach (var row in rows)
        {
            var node = new JsonObject { ["Token"] = row.Token, ["RequestCount"] = row.RequestCount };
            // Dates are written as round-trip ISO 8601 in UTC, which ReadUtc parses back with
            // RoundtripKind.
            if (row.ActivatedUtc is { } activated) node["ActivatedUtc"] = activated.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            if (row.LastUseUtc is { } lastUse) node["LastUseUtc"] = lastUse.ToUniversalTime().ToString("o", System.Globalization.CultureInfo.InvariantCulture);
            array.Add(node);
        }
        return array;
    }
}

/// <summary>
/// A null FolderPath means the whole index; otherwise it is the normalized folder that access is
/// limited to.
/// </summary>
internal sealed record PelriToAccessProfile(string? FolderPath)
{
    internal string Name => FolderPath is null ? "Whole index" : "Folder";

    /// <summary>
    /// A blank working_dir falls back to the profile's folder. A given one must be absolute, and
    /// under a folder profile it must sit inside that folder; under the whole index any absolute
    /// folder is accepted.
    /// </summary>
    internal string? NarrowScope(string? workingDir)
    {
        if (string.IsNullOrWhiteSpace(workingDir)) return FolderPath;
        var folder = PelriToAccessSettings.NormalizeFolder(workingDir);
        if (FolderPath is not null && !FileHelpers.IsPathAllowed(folder, [FolderPath]))
            throw new UnauthorizedAccessException("working_dir is outside the access folder");
        return folder;
    }

    /// <summary>
    /// Runs a lexical prefix check first. A path that does not exist passes on that check alone,
    /// while an existing one is also compared after resolving reparse points on both the folder and
    /// the path, so a link inside the folder cannot point outside it. Any IO, permission or
    /// argument error denies access.
    /// </summary>
    internal bool Allows(string path)
    {
        if (FolderPath is null) return true;
        try
        {
            if (!FileHelpers.IsPathAllowed(Path.GetFullPath(path), [FolderPath])) return false;
            if (!File.Exists(path)) return true;
            var root = LocalReadAccessPolicy.ResolveReparsePath(FolderPath, true);
            var resolved = LocalReadAccessPolicy.ResolveReparsePath(Path.GetFullPath(path), false);
            return FileHelpers.IsPathAllowed(resolved, [root]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        { return false; }
    }
}

public sealed class PelriToAccessPolicy
{
    /// <summary>
    /// Private object used as the Items key so no other code can read or overwrite the stored
    /// profile.
    /// </summary>
    private static readonly object ProfileKey = new();
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly AppPaths _paths;

    public PelriToAccessPolicy(IHttpContextAccessor httpContextAccessor, AppPaths paths)
    {
        _httpContextAccessor = httpContextAccessor;
        _paths = paths;
    }

    /// <summary>
    /// Outside a request, or before Select has run, this loads the settings file again and returns
    /// a folder profile built from it.
    /// </summary>
    internal PelriToAccessProfile Current =>
        _httpContextAccessor.HttpContext?.Items[ProfileKey] as PelriToAccessProfile
        ?? new(PelriToAccessSettings.Load(_paths.ConfigPath).FolderPath);

    internal void Select(HttpContext context)
    {
        var path = context.Request.Path.Value ?? "";
        var isMcp = LocalAuthenticationPolicy.IsMcpTransportPath(context.Request.Path);
        // Any MCP transport path with text after "/mcp/" counts as a token address, and that
        // remaining text is the presented token.
        var isTokenAddress = isMcp && path.Length > "/mcp/".Length;
        var settings = PelriToAccessSettings.LoadAndNotePresented(
            _paths.ConfigPath, isTokenAddress ? path["/mcp/".Length..] : null);
        if (isTokenAddress)
        {
            var presented = path["/mcp/".Length..];
            // Acceptance needs a configured folder, the switch on, a non-empty token and equal
            // hashes. Previous tokens in the history are counted if presented but never accepted.
            var accepted = settings.FolderPath is not null
                // With the token off, no token address authorizes anything.
                && settings.WholeIndexEnabled
                && settings.WholeIndexToken.Length > 0
                && CryptographicOperations.FixedTimeEquals(
                    SHA256.HashData(Encoding.UTF8.GetBytes(presented)),
                    SHA256.HashData(Encoding.UTF8.GetBytes(settings.WholeIndexToken)));
            if (!accepted) throw new UnauthorizedAccessException("invalid Whole index address");
        }
        // A token address gets a whole-index profile; every other request gets the configured
        // folder.
        context.Items[ProfileKey] = new PelriToAccessProfile(isTokenAddress ? null : settings.FolderPath);
        // Collapses token addresses onto the plain endpoint, so routing sees only /mcp and the
        // token does not stay in the request path.
        if (isMcp) context.Request.Path = "/mcp";
    }

    // Never log the token address: the token grants whole-index access for as long as it is current.
    internal static string SafePath(PathString path) =>
        LocalAuthenticationPolicy.IsMcpTransportPath(path) ? "/mcp" : path.Value ?? "";
}
