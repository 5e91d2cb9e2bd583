/*
 * Tests the settings page and the stores behind it. These include the access card that picks a
 * shared folder and a whole-index token, token regeneration and history, the backup destination,
 * the startup entry in the registry, and the setup gate that decides whether the window opens at
 * start. UI tests open the settings destination through ShowSettings and click buttons found by
 * text among visible descendant controls. The folder picker is replaced by a delegate on the form,
 * so no dialog appears. Other tests drive the settings and preferences files directly.
 */
using Microsoft.Win32;
using PelriTo.Server.Services;
using PelriTo.Server.Tray;
using PelriToServer;

namespace PelriTo.Tests;

public sealed class SettingsTests
{
    [Fact]
    public void FolderAndWholeIndexSavesTheConfigAndShowsTheAddresses()
    {
        using TempRoot root = new();
        string folder = Directory.CreateDirectory(Path.Combine(root.Path, "shared")).FullName;
        using PelriToMainForm form = ShowSettings(root);
        PelriToAccessCard card = SettingsPage(form).AccessCard;

        card.PerformModeClick(PelriToAccessUiMode.FolderAndWholeIndex);
        // Choosing a mode alone writes nothing; the config is saved only once a folder has been
        // picked.
        Assert.False(File.Exists(root.Paths.ConfigPath));
        // Replacing ChooseFolder makes Browse take the prepared folder without showing a dialog.
        form.ChooseFolder = _ => folder;
        FindButton(card, PelriToAccessCard.BrowseButtonText).PerformClick();

        PelriToAccessSettings saved = PelriToAccessSettings.Load(root.Paths.ConfigPath);
        Assert.Equal(folder, saved.FolderPath);
        Assert.True(saved.WholeIndexEnabled);
        // The token address appends the saved whole-index token to the endpoint on the default
        // port, while RightAddressText shows the endpoint with no token.
        Assert.Equal($"http://127.0.0.1:{AppPaths.DefaultPort}/mcp/{saved.WholeIndexToken}", card.TokenAddressText);
        Assert.Equal($"http://127.0.0.1:{AppPaths.DefaultPort}/mcp", card.RightAddressText);
    }

    [Fact]
    public void RegenerateMovesTheOldTokenToAPreviousRow()
    {
        using TempRoot root = new();
        PelriToAccessSettings.Save(root.Paths.ConfigPath, root.Path, wholeIndexEnabled: true);
        string oldToken = PelriToAccessSettings.Load(root.Paths.ConfigPath).WholeIndexToken;
        using PelriToMainForm form = ShowSettings(root);
        PelriToAccessCard card = SettingsPage(form).AccessCard;

        FindButton(card, PelriToAccessCard.RegenerateButtonText).PerformClick();

        PelriToAccessSettings saved = PelriToAccessSettings.Load(root.Paths.ConfigPath);
        Assert.NotEqual(oldToken, saved.WholeIndexToken);
        // After one regeneration the history holds two rows: the new token as Current and the
        // replaced one as Previous.
        Assert.Equal(new[] { "Current", "Previous" }, saved.TokenUseLines().Select(line => line.Role));
        Assert.Contains("Previous", card.TokenTableFlatText);
        Assert.EndsWith(saved.WholeIndexToken, card.TokenAddressText);
    }

    [Fact]
    public void BackupDestinationSurvivesAReload()
    {
        using TempRoot root = new();
        using (PelriToMainForm form = ShowSettings(root))
        {
            // Leaving this using block disposes the form, so the reload below can only get the
            // destination back from the preferences file.
            form.ChooseFolder = _ => root.Path;
            FindButton(SettingsPage(form).BackupDestinationCard, "Browse").PerformClick();
        }

        using PelriToMainForm reloaded = root.CreateForm();
        Assert.Equal(root.Path, SettingsPage(reloaded).BackupDestinationCard.PathText);
        Assert.Equal(root.Path, PelriToPreferencesFile.Load(root.Paths.PreferencesPath).BackupDestinationPath);
    }

    [Fact]
    public void RegistryStartupStoreWritesAndRemovesTheRunValue()
    {
        // A random subkey under the current user keeps each run apart, and the finally block
        // deletes the whole tree.
        string baseKey = @"Software\PelriToTests\" + Guid.NewGuid().ToString("N");
        PelriToRegistryStartupStore store = new(Registry.CurrentUser, baseKey + @"\Settings", baseKey + @"\Run");
        try
        {
            Assert.False(store.IsEnabled());
            store.Apply(true, "/opt/PelriTo/PelriTo.exe");
            Assert.True(store.IsEnabled());
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(baseKey + @"\Run")!)
            {
                // The run value quotes the executable path and adds the tray flag after it.
                Assert.Equal("\"/opt/PelriTo/PelriTo.exe\" --tray", run.GetValue(PelriToAutostart.RunValueName));
            }

            store.Apply(false, "/opt/PelriTo/PelriTo.exe");
            Assert.False(store.IsEnabled());
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(baseKey + @"\Run")!)
            {
                Assert.Null(run.GetValue(PelriToAutostart.RunValueName));
            }
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(baseKey, throwOnMissingSubKey: false);
        }
    }

    [Fact]
    public void AccessSettingsRefuseARelativeFolder()
    {
        using TempRoot root = new();
        // Both saves refuse a relative path, the direct one by throwing and the UI one by
        // returning false, and neither creates the config file.
        Assert.Throws<ArgumentException>(() => PelriToAccessSettings.Save(root.Paths.ConfigPath, "relative/folder", true));
        Assert.False(PelriToAccessUi.TrySave(root.Paths.ConfigPath, PelriToAccessUiMode.Folder, "relative/folder"));
        Assert.False(File.Exists(root.Paths.ConfigPath));
    }

    [Fact]
    public void TokenHistoryKeepsSixRows()
    {
        using TempRoot root = new();
        // Eight regenerations make more tokens than the history keeps; it stops at six rows with
        // the current token first.
        for (int i = 0; i < 8; i++)
        {
            PelriToAccessSettings.Save(root.Paths.ConfigPath, root.Path, true, regenerateToken: true);
        }

        PelriToAccessSettings saved = PelriToAccessSettings.Load(root.Paths.ConfigPath);
        Assert.Equal(6, saved.TokenRows().Count);
        Assert.Equal(saved.WholeIndexToken, saved.TokenRows()[0].Token);
    }

    [Fact]
    public void OnlyAKnownTokenIsCounted()
    {
        using TempRoot root = new();
        PelriToAccessSettings.Save(root.Paths.ConfigPath, root.Path, true);
        string token = PelriToAccessSettings.Load(root.Paths.ConfigPath).WholeIndexToken;

        // The unknown token is not counted, and the known token presented twice gives a count of 2
        // and a last-use value.
        PelriToAccessSettings.LoadAndNotePresented(root.Paths.ConfigPath, "not-a-token");
        PelriToAccessSettings.LoadAndNotePresented(root.Paths.ConfigPath, token);
        PelriToAccessSettings.LoadAndNotePresented(root.Paths.ConfigPath, token);

        PelriToTokenUseLine line = PelriToAccessSettings.Load(root.Paths.ConfigPath).TokenUseLines().Single();
        Assert.Equal(2, line.RequestCount);
        Assert.NotEqual("", line.LastUse);
    }

    /// <summary>
    /// Columns are wantsWindow, databaseExisted, complete, pending, accessPending and expected. An
    /// explicit request opens the window. A missing database opens it unless setup is marked
    /// complete, even with access pending. With an existing database, a pending flag or pending
    /// access opens it, and nothing pending keeps it closed.
    /// </summary>
    [Theory]
    [InlineData(true, true, false, false, false, true)]
    [InlineData(false, false, false, false, false, true)]
    [InlineData(false, true, false, false, false, false)]
    [InlineData(false, true, false, true, false, true)]
    [InlineData(false, true, false, false, true, true)]
    [InlineData(false, false, true, false, true, false)]
    public void SetupGateDecidesWhetherTheWindowOpens(
        bool wantsWindow, bool databaseExisted, bool complete, bool pending, bool accessPending, bool expected)
    {
        PelriToPreferences preferences = new(null, complete, pending, accessPending);
        Assert.Equal(expected, ContextSetupGate.ShouldShowWindowAtStart(wantsWindow, databaseExisted, preferences));
    }

    /// <summary>
    /// The form is shown before navigating because a control only reports Visible as true once its
    /// parents are shown, and FindButton matches only visible buttons.
    /// </summary>
    internal static PelriToMainForm ShowSettings(TempRoot root)
    {
        PelriToMainForm form = root.CreateForm();
        form.Show();
        form.Shell.ActivateNavigationForTest(PelriToDestination.SettingsMaintenance);
        return form;
    }

    internal static PelriToSettingsPage SettingsPage(PelriToMainForm form)
        => (PelriToSettingsPage)form.Shell.GetPage(PelriToDestination.SettingsMaintenance);

    /// <summary>
    /// Takes the first visible button whose text matches exactly, in depth-first order; First
    /// throws if none matches.
    /// </summary>
    internal static Button FindButton(Control root, string text)
        => Descendants(root).OfType<Button>().First(button => button.Text == text && button.Visible);

    /// <summary>
    /// Yields each child before its own descendants, recursively, giving a depth-first pre-order
    /// walk.
    /// </summary>
    private static IEnumerable<Control> Descendants(Control root)
        => root.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
}
