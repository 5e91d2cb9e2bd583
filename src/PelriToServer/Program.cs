/*
 * Starts the application. It prepares storage and logging, settles any pending backup restore,
 * loads preferences, opens the repository and starts a local HTTP service. It then runs the main
 * form, either as a window or behind a tray icon. When the message loop ends it stops the service
 * and runs the restore handoff. It returns 1 only when the main form cannot be built.
 */
using System.Diagnostics;
using PelriTo.Server;
using PelriTo.Server.Services;

namespace PelriToServer;

internal static class Program
{
    internal const string TrayArgument = "--tray";

    [STAThread]
    internal static int Main(string[] args)
    {
        PelriToDebugSlowUi.WaitIfRequested();
        Stopwatch startup = Stopwatch.StartNew();
        AppPaths paths = new();
        // The storage root must exist before the logger and the repository open files beneath it.
        Directory.CreateDirectory(paths.ActiveStorageRootPath);
        PelriToFileLogger logger = new(paths.LogPath);
        // The restore is settled before preferences are read, and its status decides whether
        // TryCompleteAfterValidatedRestore completes setup.
        string? restoreStatus = BackupRestoreService.SettleAfterRestart(paths, logger);
        PelriToPreferences preferences = ContextSetupState.TryCompleteAfterValidatedRestore(
            paths.PreferencesPath,
            PelriToPreferencesFile.Load(paths.PreferencesPath),
            restoreStatus);
        // This is checked before Initialize, which can create the database, so the start gate can
        // tell a first run from an existing database.
        bool databaseExisted = File.Exists(paths.PelriToDbPath);
        PelriToRepository repository = new(paths);
        repository.Initialize();
        // The window is wanted unless "--tray" appears in any letter case.
        bool showWindow = ContextSetupGate.ShouldShowWindowAtStart(
            wantsWindow: !args.Contains(TrayArgument, StringComparer.OrdinalIgnoreCase),
            databaseExistedBeforeInitialize: databaseExisted,
            preferences);

        PelriToLocalService localService = new(paths, repository, logger);
        try
        {
            localService.StartAsync().GetAwaiter().GetResult();
            logger.LogInformation("Local service listening on http://127.0.0.1:{Port}/", localService.Port);
        }
        catch (Exception ex)
        {
            // A failed service start is only logged, so the UI still starts without the service.
            logger.LogError(ex, "PelriTo could not start its local service on port {Port}.", localService.Port);
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        PelriToMainForm form;
        try
        {
            form = new PelriToMainForm(paths, logger, localService, new MaintenanceOperationGate());
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "{Line}", PelriToUiStartupLog.ConstructorFailed(PelriToUiStartupLog.ExceptionTypeName(ex)));
            // The service started above is stopped before returning 1, so it does not keep running
            // after the form fails to build.
            localService.StopAsync().GetAwaiter().GetResult();
            return 1;
        }

        logger.LogInformation("{Line}", PelriToUiStartupLog.Ready(startup.ElapsedMilliseconds));
        if (showWindow)
        {
            Application.Run(form);
        }
        else
        {
            using NotifyIcon tray = CreateTrayIcon(form);
            // With no form, the loop runs until Application.Exit from the tray menu, and the using
            // then disposes the icon.
            Application.Run();
        }

        localService.StopAsync().GetAwaiter().GetResult();
        // The handoff runs only after the host has stopped, and it receives the form's Restore.
        BackupRestoreHandoff.RunAfterHostStoppedAsync(repository, form.Restore, logger).GetAwaiter().GetResult();
        return 0;
    }

    /// <summary>The tray start: double-click opens the window, closing it hides it again, Exit quits.</summary>
    private static NotifyIcon CreateTrayIcon(PelriToMainForm form)
    {
        ContextMenuStrip menu = new();
        menu.Items.Add("Exit", null, (_, _) => Application.Exit());
        NotifyIcon tray = new()
        {
            Icon = SystemIcons.Application,
            Text = "PelriTo",
            ContextMenuStrip = menu,
            Visible = true
        };
        tray.DoubleClick += (_, _) =>
        {
            form.Show();
            form.Activate();
        };
        // This handler is attached only in tray mode. It cancels and hides only user closes, so
        // the ApplicationExitCall raised by Exit still lets the form close.
        form.FormClosing += (_, e) =>
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                form.Hide();
            }
        };
        return tray;
    }
}
