using System.Diagnostics;

namespace PelriTo.Server.Services;

internal static class PelriToSingleInstance
{
    /// <summary>
    /// Starts PelriTo again. Under Mono the process is the mono binary, so PelriTo.exe's path goes first among the arguments.
    /// </summary>
    internal static ProcessStartInfo CreateRestoreRestartStartInfo(string filename)
    {
        string exePath = typeof(PelriToSingleInstance).Assembly.Location;
        bool underMono = Path.GetFileNameWithoutExtension(filename).StartsWith("mono", StringComparison.OrdinalIgnoreCase);
        return new ProcessStartInfo(filename)
        {
            Arguments = underMono ? "\"" + exePath + "\"" : "",
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(exePath)!
        };
    }
}
