/*
 * Builds the main window, creates the backup export and restore services, and maps four
 * destinations to pages. Settings page events are wired to handlers that write the access config,
 * the autostart entry or the preferences, then reload the page from what was stored. A five-second
 * timer refreshes Diagnostics only while that page is shown and the form is visible, and an hourly
 * timer gives the daily automatic backup a chance to run. A confirmed restore exits the
 * application so the program can apply Restore after the local service stops.
 */
using PelriTo.Server;
using PelriTo.Server.Services;
using PelriTo.Server.Tray;

namespace PelriToServer;

/// <summary>The main window: the shell with its four pages, joined to the program's services.</summary>
internal sealed class PelriToMainForm : Form
{
    private readonly AppPaths _paths;
    private readonly ILogger _logger;
    private readonly string _mcpUrl;
    private readonly PelriToStatusPage _statusPage;
    private readonly PelriToSettingsPage _settingsPage;
    private readonly IPelriToStartupStore _startupStore;
    private readonly BackupExportService _backupExport;
    private readonly System.Windows.Forms.Timer _autoBackupTimer;
    private readonly System.Windows.Forms.Timer _diagnosticsTimer;
    private readonly PelriToLocalService _localService;
    /// <summary>
    /// Keeps diagnostics refreshes from overlapping. It is set and cleared on the UI thread, where
    /// the timer ticks and page events arrive.
    /// </summary>
    private bool _refreshingDiagnostics;
    /// <summary>
    /// Replaced only after a preferences save succeeds, so it tracks the stored file.
    /// </summary>
    private PelriToPreferences _preferences;

    internal PelriToMainForm(
        AppPaths paths,
        PelriToFileLogger logger,
        PelriToLocalService localService,
        MaintenanceOperationGate maintenanceGate)
    {
        _paths = paths;
        _logger = logger;
        _localService = localService;
        _backupExport = new BackupExportService(
            paths, localService.Repository, logger.CreateLogger<BackupExportService>(), maintenanceGate);
        _startupStore = PelriToAutostart.CreateProductStore();
        _preferences = PelriToPreferencesFile.Load(paths.PreferencesPath);
        // The loopback address of the local service's MCP endpoint, shown and copied from the
        // status and settings pages.
        _mcpUrl = $"http://127.0.0.1:{localService.Port}/mcp";

        Text = "PelriTo";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 740);
        MinimumSize = new Size(860, 600);

        // The first callback does nothing; the second copies the MCP address to the clipboard.
        _statusPage = new PelriToStatusPage(() => { }, () => CopyText(_mcpUrl), showOpenWebUi: false);
        Restore = new BackupRestoreService(paths, maintenanceGate, logger);
        _settingsPage = new PelriToSettingsPage(BackupContext, RestoreBackup, ExportSupportReport, _mcpUrl);

        Shell = new PelriToMainShell(new Dictionary<PelriToDestination, UserControl>
        {
            [PelriToDestination.Home] = new PelriToPlaceholderPage(
                "Home", "PelriTo gives your AI tools read access to files in your SelvaVel index."),
            [PelriToDestination.ExploreContext] = new PelriToPlaceholderPage(
                "Explore", "Browse the context PelriTo keeps for your AI tools."),
            [PelriToDestination.StatusDiagnostics] = _statusPage,
            [PelriToDestination.SettingsMaintenance] = _settingsPage
        });
        Controls.Add(Shell);

        _settingsPage.AccessSelectionChanged += SaveAccessSelection;
        _settingsPage.BrowseAccessFolderRequested += BrowseAccessFolder;
        // Regenerating always saves, while plain selection changes save only when the card reports
        // that it can commit.
        _settingsPage.RegenerateAccessTokenRequested += () => SaveAccess(regenerateToken: true);
        _settingsPage.CopyAccessTextRequested += CopyText;
        _settingsPage.StartWithWindowsChosen += ChooseStartWithWindows;
        _settingsPage.BrowseBackupDestinationRequested += BrowseBackupDestination;
        _diagnosticsTimer = new System.Windows.Forms.Timer { Interval = 5000 };
        _diagnosticsTimer.Tick += (_, _) =>
        {
            // Ticks are skipped while the form is hidden, so no snapshot is built for a page
            // nobody can see.
            if (Visible)
            {
                _ = RefreshDiagnosticsAsync();
            }
        };
        // Opening Settings reloads it from disk. The timer runs only on the Status page, which
        // also refreshes at once rather than waiting up to five seconds.
        Shell.PageShown += destination =>
        {
            if (destination == PelriToDestination.SettingsMaintenance)
            {
                ApplySettings();
            }

            _diagnosticsTimer.Enabled = destination == PelriToDestination.StatusDiagnostics;
            if (_diagnosticsTimer.Enabled)
            {
                _ = RefreshDiagnosticsAsync();
            }
        };
        ApplySettings();
        // The timer runs from construction until the first PageShown event sets it for the page
        // being shown.
        _diagnosticsTimer.Start();
        _ = RefreshDiagnosticsAsync();

        // The interval is one hour, or 3,600,000 ms. Each tick, like the call at start-up, leaves
        // it to TryWriteDailyAutoBackupAsync, given the current local time, to decide whether a
        // backup is written.
        _autoBackupTimer = new System.Windows.Forms.Timer { Interval = (int)TimeSpan.FromHours(1).TotalMilliseconds };
        _autoBackupTimer.Tick += (_, _) => _ = RunDailyAutoBackupAsync();
        _autoBackupTimer.Start();
        _ = RunDailyAutoBackupAsync();
    }

    internal PelriToMainShell Shell { get; }

    /// <summary>The restore a user confirmed; the program applies it after the local service stops.</summary>
    internal BackupRestoreService Restore { get; }

    /// <summary>Asks for a folder; null when none was chosen.</summary>
    internal Func<string, string?> ChooseFolder { get; set; } = description =>
    {
        using FolderBrowserDialog dialog = new() { Description = description };
        // A cancelled or closed dialog gives null. The property is settable, so another chooser
        // can take this dialog's place.
        return dialog.ShowDialog() == DialogResult.OK ? dialog.SelectedPath : null;
    };

    private void ApplySettings()
    {
        ApplyAccessSettings();
        // The autostart state is read back from the store each time rather than cached.
        _settingsPage.ApplyStartWithWindows(_startupStore.IsEnabled());
        _settingsPage.ApplyBackupDestination(_preferences.BackupDestinationPath ?? "");
    }

    private void ApplyAccessSettings()
    {
        try
        {
            PelriToAccessSettings settings = PelriToAccessSettings.Load(_paths.ConfigPath);
            _settingsPage.AccessCard.ApplyState(
                PelriToAccessUi.ModeFrom(settings),
                settings.FolderPath ?? "",
                settings.WholeIndexToken,
                settings.TokenUseLines());
        }
        catch (UnauthorizedAccessException ex)
        {
            // Only denied access is caught; the card then keeps its previous state.
            _logger.LogWarning(ex, "PelriTo could not read the access settings.");
        }
    }

    private void SaveAccessSelection()
    {
        if (_settingsPage.AccessCard.CanCommit)
        {
            SaveAccess(regenerateToken: false);
        }
    }

    private void SaveAccess(bool regenerateToken)
    {
        PelriToAccessCard card = _settingsPage.AccessCard;
        try
        {
            PelriToAccessUi.TrySave(_paths.ConfigPath, card.SelectedMode, card.FolderText, regenerateToken);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "PelriTo could not save the access settings.");
            MessageBox.Show(this, "PelriTo could not save the access settings: " + ex.Message, "PelriTo");
        }

        // Runs after success and failure alike, so the card shows what the config file holds
        // afterwards.
        ApplyAccessSettings();
    }

    private void BrowseAccessFolder()
    {
        string? folder = ChooseFolder("Choose the folder PelriTo may read for AI.");
        if (folder is not null)
        {
            _settingsPage.AccessCard.ApplyFolder(folder);
        }
    }

    private void ChooseStartWithWindows(bool enabled)
    {
        // The store is read again after applying, so the checkbox shows the state that actually
        // took effect.
        _startupStore.Apply(enabled, typeof(PelriToMainForm).Assembly.Location);
        _settingsPage.ApplyStartWithWindows(_startupStore.IsEnabled());
    }

    private void BrowseBackupDestination()
    {
        string? folder = ChooseFolder("Choose where PelriTo saves backups.");
        if (folder is null)
        {
            return;
        }

        // A forbidden folder is rejected before anything is saved.
        if (_backupExport.IsForbiddenDestination(folder))
        {
            MessageBox.Show(this, "Choose a backup destination outside the PelriTo data and work folders.", "PelriTo");
            return;
        }

        PelriToPreferences updated = _preferences with { BackupDestinationPath = folder };
        // Preferences change only when the save succeeds. Either way the page then shows the
        // stored value, so a failed save reverts the display.
        if (PelriToPreferencesFile.TrySave(_paths.PreferencesPath, updated))
        {
            _preferences = updated;
        }

        _settingsPage.ApplyBackupDestination(_preferences.BackupDestinationPath ?? "");
    }

    private void CopyText(string text)
    {
        try
        {
            // Clipboard failures are logged and the copy is dropped.
            Clipboard.SetText(text);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ThreadStateException)
        {
            _logger.LogWarning(ex, "PelriTo could not copy to the clipboard.");
        }
    }

    /// <summary>
    /// Runs as an event handler, so every export failure is caught here; an async void method has
    /// no caller to pass it to.
    /// </summary>
    private async void BackupContext()
    {
        // A saved destination that no longer exists falls back to Documents as the dialog's
        // starting folder.
        string? saved = _preferences.BackupDestinationPath;
        using SaveFileDialog dialog = new()
        {
            InitialDirectory = !string.IsNullOrEmpty(saved) && Directory.Exists(saved)
                ? saved
                : Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            FileName = _backupExport.CreateBackupFileName(),
            Filter = "PelriTo backup (*.mcbackup)|*.mcbackup",
            DefaultExt = "mcbackup",
            OverwritePrompt = true
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        // The dialog has already asked before replacing a file.
        bool overwrite = File.Exists(dialog.FileName);
        // The busy state is set before the export and cleared in finally, whether the export
        // succeeds or throws.
        _settingsPage.SetBackupBusy(true);
        try
        {
            BackupExportResult result = await _backupExport.ExportAsync(dialog.FileName, overwrite);
            MessageBox.Show(
                this,
                $"Backup written to {result.DestinationPath}\n{result.ContainerBytes:N0} bytes, {result.PayloadFileCount} files.",
                "PelriTo");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Portable context backup failed.");
            MessageBox.Show(this, "PelriTo could not write the backup: " + ex.Message, "PelriTo");
        }
        finally
        {
            _settingsPage.SetBackupBusy(false);
        }
    }

    /// <summary>Builds the Diagnostics snapshot off the UI thread, then shows it.</summary>
    internal async Task RefreshDiagnosticsAsync()
    {
        // If a refresh is already in progress, this call returns at once without waiting for it.
        if (_refreshingDiagnostics)
        {
            return;
        }

        _refreshingDiagnostics = true;
        try
        {
            // The snapshot is built on the thread pool and the await resumes on the UI thread. The
            // IsDisposed check skips the update if the form closed in the meantime.
            PelriTo.Server.Models.DashboardSnapshot snapshot = await Task.Run(_localService.BuildSnapshotAsync);
            if (!IsDisposed)
            {
                _statusPage.ApplySnapshot(snapshot);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "PelriTo could not refresh the Diagnostics page.");
        }
        finally
        {
            _refreshingDiagnostics = false;
        }
    }

    private async void RestoreBackup()
    {
        using OpenFileDialog dialog = new()
        {
            Filter = "PelriTo backup (*.mcbackup)|*.mcbackup",
            InitialDirectory = _preferences.BackupDestinationPath ?? ""
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }

        _settingsPage.SetRestoreBusy(true);
        BackupRestorePreparationResult prepared;
        try
        {
            // A preparation failure clears the busy state itself, since no finally covers this
            // path.
            prepared = await Restore.PrepareAsync(dialog.FileName);
        }
        catch (Exception ex) when (ex is InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Restore could not be prepared.");
            MessageBox.Show(this, "PelriTo cannot restore this file: " + ex.Message, "PelriTo");
            _settingsPage.SetRestoreBusy(false);
            return;
        }

        // A creation time that parses is shown in local time; one that does not parse is shown as
        // stored.
        string created = DateTimeOffset.TryParse(prepared.CreatedAtUtc, out DateTimeOffset createdAt)
            ? createdAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm")
            : prepared.CreatedAtUtc;
        DialogResult answer = MessageBox.Show(
            this,
            $"Restore the backup made {created}?\n\nThis replaces this computer's context (activity, memory and weekly digests). "
                + "PelriTo restarts to finish the restore.",
            "PelriTo",
            MessageBoxButtons.YesNo);
        if (answer != DialogResult.Yes)
        {
            // Declining discards the prepared restore and clears the busy state.
            Restore.CancelPrepared();
            _settingsPage.SetRestoreBusy(false);
            return;
        }

        _logger.LogInformation("Restore confirmed; PelriTo restarts to apply it.");
        // The busy state stays set: the application exits, and the prepared Restore is applied
        // once the local service has stopped.
        Application.Exit();
    }

    /// <summary>The support report as the button writes it: in the backup destination, else the data root.</summary>
    internal Task<string> WriteSupportReportAsync()
        => Task.Run(() => SupportReport.ExportAsync(
            _paths, _localService.Repository, _localService.MoSl, _localService.Port, _preferences.BackupDestinationPath));

    /// <summary>
    /// The finally block clears the busy state before the catch's return completes and before the
    /// success path continues.
    /// </summary>
    private async void ExportSupportReport()
    {
        _settingsPage.SetSupportReportBusy(true);
        string archivePath;
        try
        {
            archivePath = await WriteSupportReportAsync();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Support report export failed.");
            MessageBox.Show(this, "PelriTo could not export the support report: " + ex.Message, "PelriTo");
            return;
        }
        finally
        {
            _settingsPage.SetSupportReportBusy(false);
        }

        _logger.LogInformation("Support report exported. Path={Path}", archivePath);
        string folder = Path.GetDirectoryName(archivePath)!;
        try
        {
            // Starts the process that NetCompat.DesktopOpen builds for the folder and disposes the
            // returned handle, which may be null.
            System.Diagnostics.Process.Start(NetCompat.DesktopOpen(folder))?.Dispose();
        }
        catch (System.ComponentModel.Win32Exception ex)
        {
            _logger.LogWarning(ex, "PelriTo could not reveal the support report's folder.");
            // If the folder cannot be shown, the path is given in a message instead.
            MessageBox.Show(this, "Support report saved: " + archivePath, "PelriTo");
        }
    }

    private async Task RunDailyAutoBackupAsync()
    {
        try
        {
            // Without a chosen destination an empty path is passed; outcomes other than Written
            // are not logged.
            DailyAutoBackupOutcome outcome = await _backupExport.TryWriteDailyAutoBackupAsync(
                _preferences.BackupDestinationPath ?? "",
                DateTime.Now);
            if (outcome == DailyAutoBackupOutcome.Written)
            {
                _logger.LogInformation("Daily automatic backup written.");
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Daily automatic backup failed.");
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing both timers stops their ticks once the form is disposed.
            _autoBackupTimer.Dispose();
            _diagnosticsTimer.Dispose();
        }

        base.Dispose(disposing);
    }
}
