using System.Diagnostics;
using PelriTo.Server.Services;

namespace PelriToServer;

internal static class Program
{
    [STAThread]
    internal static int Main()
    {
        PelriToDebugSlowUi.WaitIfRequested();
        Stopwatch startup = Stopwatch.StartNew();
        AppPaths paths = new();
        Directory.CreateDirectory(paths.ActiveStorageRootPath);
        PelriToFileLogger logger = new(paths.LogPath);

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        PelriToMainForm form;
        try
        {
            form = new PelriToMainForm(paths, logger);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Line}", PelriToUiStartupLog.ConstructorFailed(PelriToUiStartupLog.ExceptionTypeName(ex)));
            return 1;
        }

        form.Shown += (_, _) => logger.LogInformation("{Line}", PelriToUiStartupLog.Ready(startup.ElapsedMilliseconds));
        Application.Run(form);
        return 0;
    }
}
