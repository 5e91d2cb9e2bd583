/*
 * Lists, reads and writes plain-text context files in three scopes: root files at the top level of
 * the context root, memory files anywhere under the memory folder, and optional system docs. Each
 * public method first calls EnsureContextFilesExist, and every path goes through
 * LocalReadAccessPolicy before any file is touched. Reads are capped at MaxTotalChars. Writes are
 * limited to memory files and are checked for size, extension and overwrite. Paths are returned
 * relative to their scope base, with forward slashes.
 */
using System.Text;
using PelriTo.Server.Models;
using PelriTo.Server.Options;
using Microsoft.Extensions.Options;

namespace PelriTo.Server.Services;

public sealed class ContextMemoryService
{
    /// <summary>
    /// Only these extensions appear in the inventory, so other files under a scope are skipped
    /// silently.
    /// </summary>
    private static readonly HashSet<string> ReadableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".html",
        ".md",
        ".txt"
    };

    /// <summary>
    /// This is a subset of ReadableExtensions, so an .html file can be listed and read but never
    /// written or marked writable.
    /// </summary>
    private static readonly HashSet<string> WritableExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".md",
        ".txt"
    };

    /// <summary>
    /// Memory files are written without a byte-order mark, so the first bytes on disk are the
    /// content itself.
    /// </summary>
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);
    /// <summary>
    /// These are the only scope names NormalizeScope accepts and GetBasePath maps to a folder.
    /// </summary>
    private const string ScopeMemory = "memory";
    private const string ScopeRoot = "root";
    private const string ScopeSystem = "sys";

    private readonly AppPaths _paths;
    private readonly PelriToOptions _options;
    private readonly LocalReadAccessPolicy _accessPolicy;

    public ContextMemoryService(
        AppPaths paths,
        IOptions<PelriToOptions> options,
        LocalReadAccessPolicy accessPolicy)
    {
        _paths = paths;
        _options = options.Value;
        _accessPolicy = accessPolicy;
    }

    public ContextFileInventoryResponse GetInventory(bool includeSystemDocs)
    {
        _paths.EnsureContextFilesExist();

        var files = new List<ContextFileEntry>();

        // Root is scanned only at the top level, so subfolders of the context root do not appear
        // under the root scope.
        AddFiles(files, ScopeRoot, _paths.ContextRootPath, SearchOption.TopDirectoryOnly, isWritable: false);
        AddFiles(files, ScopeMemory, _paths.MemoryPath, SearchOption.AllDirectories, isWritable: true);

        if (includeSystemDocs)
        {
            AddFiles(files, ScopeSystem, _paths.SystemDocsPath, SearchOption.AllDirectories, isWritable: false);
        }

        // Entries are sorted case-insensitively by scope and then by relative path, so "memory"
        // sorts before "root" and "root" before "sys", whatever order the folders were scanned in.
        files.Sort(static (left, right) =>
        {
            var scopeCompare = string.Compare(left.Scope, right.Scope, StringComparison.OrdinalIgnoreCase);

            return scopeCompare != 0
                ? scopeCompare
                : string.Compare(left.RelativePath, right.RelativePath, StringComparison.OrdinalIgnoreCase);
        });

        return new ContextFileInventoryResponse(
            _paths.ContextRootPath,
            _paths.SystemDocsPath,
            _paths.MemoryPath,
            files
        );
    }

    public ContextFileReadResponse ReadContextFile(string scope, string relativePath)
    {
        _paths.EnsureContextFilesExist();

        // The policy check runs on the raw scope, before NormalizeScope, and returns the full path
        // that is then read.
        var fullPath = _accessPolicy.AuthorizeContextRead(scope, relativePath);
        var normalizedScope = NormalizeScope(scope);
        var basePath = GetBasePath(normalizedScope);
        var info = new FileInfo(fullPath);
        var text = ReadTextWithFallback(fullPath);
        var truncated = false;
        // A non-positive MaxTotalChars still allows one character. With a 5000-character file and
        // a limit of 4000, the first 4000 characters are returned and truncated is set to true.
        var maxChars = Math.Max(1, _options.MaxTotalChars);

        if (text.Length > maxChars)
        {
            text = text[..maxChars];
            truncated = true;
        }

        // The size reported comes from the file on disk, so it stays the full byte length even
        // when the text was truncated.
        return new ContextFileReadResponse(
            normalizedScope,
            ToApiRelativePath(basePath, fullPath),
            fullPath,
            info.Length,
            ToUnixTimeSeconds(info.LastWriteTimeUtc),
            GetMimeType(fullPath),
            truncated,
            text
        );
    }

    public MemoryFileWriteResponse WriteMemoryFile(MemoryFileWriteRequest request)
    {
        if (request is null)
        {
            throw new InvalidOperationException("request is required");
        }

        _paths.EnsureContextFilesExist();

        var content = request.Content ?? string.Empty;
        // The limit is counted in UTF-8 bytes, not characters; "é" counts as 2, and null content
        // counts as 0.
        var byteCount = Encoding.UTF8.GetByteCount(content);

        if (byteCount > _options.MaxMemoryWriteBytes)
        {
            throw new InvalidOperationException($"content exceeds {_options.MaxMemoryWriteBytes} bytes");
        }

        // The size check runs before authorization, so oversized content is refused without
        // resolving the path.
        var fullPath = _accessPolicy.AuthorizeMemoryWrite(request.RelativePath);
        var extension = Path.GetExtension(fullPath);

        // The extension is taken from the authorized full path, not from the path in the request.
        if (!WritableExtensions.Contains(extension))
        {
            throw new InvalidOperationException("memory files must use .md or .txt");
        }

        var fileExists = File.Exists(fullPath);

        // An Overwrite value of null counts as false, so an existing file is replaced only when
        // the request sets it to true.
        if (fileExists && request.Overwrite != true)
        {
            throw new InvalidOperationException("memory file already exists; set overwrite=true to replace it");
        }

        var parentPath = Path.GetDirectoryName(fullPath);

        if (parentPath is not null)
        {
            // Missing parent folders are created, so a relative path such as "notes/a.md" works on
            // first use.
            Directory.CreateDirectory(parentPath);
        }

        File.WriteAllText(fullPath, content, Utf8NoBom);

        var info = new FileInfo(fullPath);

        return new MemoryFileWriteResponse(
            ToApiRelativePath(_paths.MemoryPath, fullPath),
            fullPath,
            info.Length,
            ToUnixTimeSeconds(info.LastWriteTimeUtc),
            Created: !fileExists
        );
    }

    private void AddFiles(
        ICollection<ContextFileEntry> files,
        string scope,
        string basePath,
        SearchOption searchOption,
        bool isWritable)
    {
        if (!Directory.Exists(basePath))
        {
            return;
        }

        // Reparse points such as symlinks and junctions are skipped, and unreadable folders are
        // ignored instead of failing the whole scan.
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = searchOption == SearchOption.AllDirectories,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.ReparsePoint
        };

        foreach (var path in Directory.EnumerateFiles(basePath, "*", enumerationOptions))
        {
            var extension = Path.GetExtension(path);

            if (!ReadableExtensions.Contains(extension))
            {
                continue;
            }

            // The policy can still reject a file found by the scan. The path it returns is used
            // for the entry.
            if (!_accessPolicy.TryAuthorizeContextInventoryFile(scope, basePath, path, out var fullPath))
            {
                continue;
            }

            var info = new FileInfo(fullPath);

            files.Add(new ContextFileEntry(
                scope,
                ToApiRelativePath(basePath, fullPath),
                fullPath,
                info.Length,
                ToUnixTimeSeconds(info.LastWriteTimeUtc),
                GetMimeType(fullPath),
                isWritable && WritableExtensions.Contains(extension)
            ));
        }
    }

    private string GetBasePath(string normalizedScope)
    {
        return normalizedScope switch
        {
            ScopeMemory => _paths.MemoryPath,
            ScopeRoot => _paths.ContextRootPath,
            ScopeSystem => _paths.SystemDocsPath,
            _ => throw new InvalidOperationException("unknown context-file scope")
        };
    }

    /// <summary>
    /// Input is trimmed and lowercased, so " Memory " becomes "memory". Blank input or any other
    /// name throws.
    /// </summary>
    private static string NormalizeScope(string scope)
    {
        if (string.IsNullOrWhiteSpace(scope))
        {
            throw new InvalidOperationException("scope is required");
        }

        var normalized = scope.Trim().ToLowerInvariant();

        if (normalized is not ScopeMemory and not ScopeRoot and not ScopeSystem)
        {
            throw new InvalidOperationException("scope must be memory, root, or sys");
        }

        return normalized;
    }

    private static string ToApiRelativePath(string basePath, string fullPath)
    {
        // The separators are converted, so "notes\a.md" becomes "notes/a.md" on every platform.
        return Path.GetRelativePath(basePath, fullPath).Replace('\\', '/');
    }

    private static string ReadTextWithFallback(string path)
    {
        // The lines from FileHelpers.ReadFileLines are joined with Environment.NewLine.
        return string.Join(Environment.NewLine, FileHelpers.ReadFileLines(path));
    }

    private static string GetMimeType(string path)
    {
        return Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html",
            ".md" => "text/markdown",
            ".txt" => "text/plain",
            _ => "application/octet-stream"
        };
    }

    private static long ToUnixTimeSeconds(DateTime utc)
    {
        // The input is a UTC DateTime, so the offset is zero and the result is seconds since the
        // Unix epoch.
        return new DateTimeOffset(utc).ToUnixTimeSeconds();
    }
}
