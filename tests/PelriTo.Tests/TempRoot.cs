/*
 * Gives each test its own data root under the system temp folder, with paths, an initialized
 * repository and a logger over it. It builds the main form and the local service over that root
 * with the same arguments the program uses. Dispose deletes the folder.
 */
using PelriTo.Server;
using PelriTo.Server.Services;
using PelriToServer;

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
        Repository = new PelriToRepository(Paths);
        Repository.Initialize();
    }

    internal string Path { get; }

    internal AppPaths Paths { get; }

    internal PelriToRepository Repository { get; }

    /// <summary>
    /// Each access builds a new logger over the same log file.
    /// </summary>
    internal PelriToFileLogger Logger => new(Paths.LogPath);

    /// <summary>The main form as the program builds it, over this root.</summary>
    internal PelriToMainForm CreateForm() => new(Paths, Logger, CreateLocalService(), new MaintenanceOperationGate());

    internal PelriToLocalService CreateLocalService() => new(Paths, Repository, Logger);

    public void Dispose()
    {
        try
        {
            // An IOException during cleanup is swallowed so leftover files do not fail the test.
            Directory.Delete(Path, recursive: true);
        }
        catch (IOException)
        {
        }
    }
}
