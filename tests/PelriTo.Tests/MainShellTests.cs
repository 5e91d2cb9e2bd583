using PelriTo.Server.Tray;
using PelriToServer;

namespace PelriTo.Tests;

public sealed class MainShellTests
{
    [Fact]
    public void ClickingARailRowShowsItsPage()
    {
        using TempRoot root = new();
        using PelriToMainForm form = root.CreateForm();
        form.Show();
        PelriToMainShell shell = form.Shell;
        Assert.IsType<PelriToStatusPage>(shell.SelectedPage);

        shell.ActivateNavigationForTest(PelriToDestination.SettingsMaintenance);

        Assert.Equal(PelriToDestination.SettingsMaintenance, shell.SelectedDestination);
        Assert.IsType<PelriToSettingsPage>(shell.SelectedPage);
        Assert.True(shell.SelectedPage.Visible);
        Assert.False(shell.GetPage(PelriToDestination.StatusDiagnostics).Visible);
    }
}
