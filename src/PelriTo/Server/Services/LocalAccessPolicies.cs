/*
 * Path checks for local access. FileHelpers tests whether a path is a root or lies under one by
 * comparing normalized full paths as text. LocalReadAccessPolicy resolves links and junctions
 * through the OS, with GetFinalPathNameByHandleW on Windows and realpath elsewhere.
 * LocalAuthenticationPolicy picks out MCP transport paths.
 */
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;
using Microsoft.AspNetCore.Http;

namespace PelriTo.Server.Services;

internal static class FileHelpers
{
    /// <summary>True when <paramref name="path"/> is one of the roots or inside one, by full path.</summary>
    internal static bool IsPathAllowed(string path, IEnumerable<string> roots)
    {
        // Trailing separators are trimmed so C:\Data\ and C:\Data compare equal, and the separator
        // appended below keeps C:\DataX from counting as inside C:\Data. The check is textual and
        // case-insensitive and does not follow links.
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        foreach (string root in roots)
        {
            string rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
            if (string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase)
                || full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

internal static class LocalReadAccessPolicy
{
    /// <summary>The full path with symbolic links and junctions resolved.</summary>
    internal static string ResolveReparsePath(string path, bool isDirectory)
    {
        string full = Path.GetFullPath(path);
        bool exists = isDirectory ? Directory.Exists(full) : File.Exists(full);
        // A missing path comes back only normalized, with no link resolution.
        if (!exists)
        {
            return full;
        }

        // A backslash separator selects the Windows API; otherwise libc realpath is used.
        if (Path.DirectorySeparatorChar != '/')
        {
            return FinalPath(full, isDirectory);
        }

        // Passing null makes realpath allocate the result, which must be released with free, hence
        // the finally below.
        IntPtr resolved = RealPath(full, IntPtr.Zero);
        if (resolved == IntPtr.Zero)
        {
            throw new IOException("the path could not be resolved");
        }

        try
        {
            return Marshal.PtrToStringAnsi(resolved)!;
        }
        finally
        {
            Free(resolved);
        }
    }

    private static string FinalPath(string full, bool isDirectory)
    {
        // Lets CreateFile open a directory handle. Access 0 only queries the object, and full
        // sharing keeps the open from blocking other users of the file.
        const uint BackupSemantics = 0x02000000;
        using SafeFileHandle handle = CreateFile(full, 0, FileShare.ReadWrite | FileShare.Delete, IntPtr.Zero, FileMode.Open, isDirectory ? BackupSemantics : 0, IntPtr.Zero);
        StringBuilder buffer = new(1024);
        int length = handle.IsInvalid ? 0 : GetFinalPathNameByHandle(handle, buffer, buffer.Capacity, 0);
        // Zero means failure, as does an invalid handle; a return at or above the capacity means
        // the buffer was too small.
        if (length == 0 || length >= buffer.Capacity)
        {
            throw new IOException("the path could not be resolved");
        }

        string final = buffer.ToString();
        // Flags 0 give a path with the \\?\ prefix, which is stripped: \\?\C:\x becomes C:\x and
        // \\?\UNC\srv\share becomes \\srv\share.
        return final.StartsWith(@"\\?\UNC\", StringComparison.Ordinal) ? @"\\" + final.Substring(8)
            : final.StartsWith(@"\\?\", StringComparison.Ordinal) ? final.Substring(4) : final;
    }

    [DllImport("kernel32", EntryPoint = "CreateFileW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern SafeFileHandle CreateFile(string path, uint access, FileShare share, IntPtr security, FileMode mode, uint flags, IntPtr template);

    [DllImport("kernel32", EntryPoint = "GetFinalPathNameByHandleW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int GetFinalPathNameByHandle(SafeFileHandle handle, StringBuilder path, int length, uint flags);

    [DllImport("libc", EntryPoint = "realpath", SetLastError = true)]
    private static extern IntPtr RealPath(string path, IntPtr resolved);

    [DllImport("libc", EntryPoint = "free")]
    private static extern void Free(IntPtr pointer);
}

/// <summary>
/// StartsWithSegments matches whole segments ignoring case, so /MCP/x counts but /mcpx does not.
/// </summary>
internal static class LocalAuthenticationPolicy
{
    /// <summary>True for <c>/mcp</c> and <c>/mcp/…</c>.</summary>
    internal static bool IsMcpTransportPath(PathString path) => path.StartsWithSegments("/mcp");
}
