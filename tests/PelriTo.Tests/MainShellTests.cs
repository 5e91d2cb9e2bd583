/*
 * Tests the main window's shell, which switches the visible page through the navigation rail and
 * runs a per-destination initializer. The first test builds the full form over a temporary root;
 * the second builds a bare shell from plain controls and a counting initializer.
 */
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
        // Only the selected page stays visible, so the status page shown at start is hidden once
        // settings is chosen.
        Assert.False(shell.GetPage(PelriToDestination.StatusDiagnostics).Visible);
    }

    [Fact]
    public async Task APageIsInitializedOnceAndAgainOnlyAfterAFailure()
    {
        int calls = 0;
        using PelriToMainShell shell = new(
            PelriToDestinationCatalog.All.ToDictionary(item => item.Destination, _ => new UserControl()),
            (_, _) => ++calls == 1 ? Task.FromException(new IOException("first")) : Task.CompletedTask);

        await Assert.ThrowsAsync<IOException>(() => shell.EnsurePageInitializedAsync(PelriToDestination.SettingsMaintenance));
        await shell.EnsurePageInitializedAsync(PelriToDestination.SettingsMaintenance);
        await shell.EnsurePageInitializedAsync(PelriToDestination.SettingsMaintenance);

        // The failed first attempt plus one successful retry make two; the third request runs
        // nothing because the page already succeeded.
        Assert.Equal(2, calls);
    }
}
