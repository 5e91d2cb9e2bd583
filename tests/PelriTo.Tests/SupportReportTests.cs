/*
 * Checks the support report that the main form writes: a zip in the active storage root holding
 * the log tail and a diagnostics snapshot. The setup points the config at a database path that
 * does not exist and plants the whole-index token in the log. The test then verifies that no entry
 * contains the token and that the snapshot reports the missing database, the storage paths and the
 * runtime details.
 */
using System.IO.Compression;
using System.Text.Json;
using PelriTo.Server.Services;
using PelriToServer;

namespace PelriTo.Tests;

public sealed class SupportReportTests
{
    [Fact]
    public async Task TheReportHoldsTheDiagnosticsAndNoToken()
    {
        using TempRoot root = new();
        // Forward slashes keep the path valid inside the hand-written JSON string without
        // escaping.
        string moSlPath = Path.Combine(root.Path, "SelvaVel", "MoSl.db").Replace("\\", "/");
        File.WriteAllText(root.Paths.ConfigPath, $"{{\"PelriTo\":{{\"MoSlDbPath\":\"{moSlPath}\"}}}}");
        // TrySave runs after the config is written, and the assert on MoSlDbPath below shows it
        // keeps the database path while adding the access settings.
        Assert.True(PelriToAccessUi.TrySave(root.Paths.ConfigPath, PelriToAccessUiMode.FolderAndWholeIndex, root.Path));
        string token = PelriToAccessSettings.Load(root.Paths.ConfigPath).WholeIndexToken;
        File.AppendAllText(root.Paths.LogPath, "a line that once named http://127.0.0.1:5180/mcp/" + token + Environment.NewLine);
        using PelriToMainForm form = root.CreateForm();

        // The form installs the Windows Forms context, which no loop pumps here.
        string archivePath = await form.WriteSupportReportAsync().ConfigureAwait(false);

        Assert.Equal(root.Paths.ActiveStorageRootPath, Path.GetDirectoryName(archivePath));
        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        Dictionary<string, string> entries = archive.Entries.ToDictionary(
            entry => entry.FullName, entry => new StreamReader(entry.Open()).ReadToEnd());
        Assert.All(entries.Values, text => Assert.DoesNotContain(token, text));
        // The token is masked rather than the line dropped: the log line survives with a [token]
        // marker in its place.
        Assert.Contains("[token]", entries["log-tail.txt"]);
        using JsonDocument json = JsonDocument.Parse(entries["diagnostics.json"]);
        JsonElement snapshot = json.RootElement;
        // Both the overall status and the database state read missing because the configured
        // database file was never created.
        Assert.Equal("missing", snapshot.GetProperty("Status").GetString());
        Assert.Equal("missing", snapshot.GetProperty("MoSlDbState").GetString());
        Assert.Equal(moSlPath, snapshot.GetProperty("MoSlDbPath").GetString());
        Assert.Equal(root.Paths.PelriToDbPath, snapshot.GetProperty("PelriToDbPath").GetString());
        Assert.True(snapshot.GetProperty("PelriToDbWritable").GetBoolean());
        Assert.Equal(root.Paths.ActiveStorageRootPath, snapshot.GetProperty("StoragePaths").GetProperty("StableStorageRootPath").GetString());
        Assert.True(snapshot.GetProperty("RoutineTelemetry").GetProperty("Accepting").GetBoolean());
        Assert.StartsWith("3.", snapshot.GetProperty("SqliteNativeVersion").GetString());
    }
}
