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

    internal PelriToMainForm(AppPaths paths, ILogger logger)
    {
        _paths = paths;
        _logger = logger;
        int port = paths.ResolvePort();
        _mcpUrl = $"http://127.0.0.1:{port}/mcp";

        Text = "PelriTo";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(1100, 740);
        MinimumSize = new Size(860, 600);

        _statusPage = new PelriToStatusPage(() => { }, () => CopyText(_mcpUrl), showOpenWebUi: false);
        _settingsPage = new PelriToSettingsPage(() => { }, () => { }, () => { }, _mcpUrl);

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
    }

    internal PelriToMainShell Shell { get; }

    private void CopyText(string text)
    {
        try
        {
            Clipboard.SetText(text);
        }
        catch (Exception ex) when (ex is System.Runtime.InteropServices.ExternalException or ThreadStateException)
        {
            _logger.LogWarning(ex, "PelriTo could not copy to the clipboard.");
        }
    }
}
