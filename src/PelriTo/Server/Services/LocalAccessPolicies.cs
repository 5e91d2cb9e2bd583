using System.Runtime.InteropServices;
using Microsoft.AspNetCore.Http;

namespace PelriTo.Server.Services;

internal static class FileHelpers
{
    /// <summary>True when <paramref name="path"/> is one of the roots or inside one, by full path.</summary>
    internal static bool IsPathAllowed(string path, IEnumerable<string> roots)
    {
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
        if (!exists || Path.DirectorySeparatorChar != '/')
        {
            return full;
        }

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

    [DllImport("libc", EntryPoint = "realpath", SetLastError = true)]
    private static extern IntPtr RealPath(string path, IntPtr resolved);

    [DllImport("libc", EntryPoint = "free")]
    private static extern void Free(IntPtr pointer);
}

internal static class LocalAuthenticationPolicy
{
    /// <summary>True for <c>/mcp</c> and <c>/mcp/…</c>.</summary>
    internal static bool IsMcpTransportPath(PathString path) => path.StartsWithSegments("/mcp");
}
