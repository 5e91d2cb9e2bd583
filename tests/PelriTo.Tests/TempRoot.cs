using PelriTo.Server.Services;

namespace PelriTo.Tests;

/// <summary>A throwaway data root for one test.</summary>
internal sealed class TempRoot : IDisposable
{
    internal TempRoot()
    {
        Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "pelrito-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path);
        Paths = new AppPaths(System.IO.Path.Combine(Path, "data"));
        Directory.CreateDirectory(Paths.ActiveStorageRootPath);
    }

    internal string Path { get; }

    internal AppPaths Paths { get; }

    public void Dispose()
    {
        try
        {
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
