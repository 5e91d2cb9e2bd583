using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Data.Sqlite;
using PelriTo.Server;
using PelriTo.Server.Models;
using PelriTo.Server.Services;

namespace PelriTo.Tests;

public sealed class LocalServiceTests
{
    [Fact]
    public async Task RequestsPassTheGateAreRecordedAndShowInTheSnapshot()
    {
        using TempRoot root = new();
        int port = FreePort();
        // Forward slashes keep the path valid inside the hand-written JSON, where backslashes
        // would need escaping.
        string moSlPath = Path.Combine(root.Path, "SelvaVel", "MoSl.db").Replace("\\", "/");
        // The MoSl file is never created, so health reports "missing".
        File.WriteAllText(root.Paths.ConfigPath, $"{{\"PelriTo\":{{\"Port\":{port},\"MoSlDbPath\":\"{moSlPath}\"}}}}");
        // This mode generates the whole-index token used below.
        Assert.True(PelriToAccessUi.TrySave(root.Paths.ConfigPath, PelriToAccessUiMode.FolderAndWholeIndex, root.Path));
        string token = PelriToAccessSettings.Load(root.Paths.ConfigPath).WholeIndexToken;
        PelriToLocalService service = root.CreateLocalService();
        await service.StartAsync();
        try
        {
            using HttpClient client = new() { BaseAddress = new Uri($"http://127.0.0.1:{port}/") };
            HttpResponseMessage health = await client.GetAsync("health");
            Assert.Equal(HttpStatusCode.OK, health.StatusCode);
            // Health answers 200 even when MoSl is missing; the body names the state.
            Assert.Contains("\"status\":\"missing\"", await health.Content.ReadAsStringAsync());
            // A wrong token stops at the gate with 401. The right one passes and gets 404 for a
            // GET.
            Assert.Equal(HttpStatusCode.Unauthorized, (await client.GetAsync("mcp/WRONGTOKEN")).StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("mcp/" + token)).StatusCode);
        }
        finally
        {
            await service.StopAsync();
        }

        // Token counts and activity rows are written in the background, so they are drained before
        // being read.
        await root.Repository.DrainBackgroundWritesAsync();
        // Only the request with the known token is counted.
        Assert.Equal(1, PelriToAccessSettings.Load(root.Paths.ConfigPath).TokenUseLines()[0].RequestCount);
        DashboardSnapshot snapshot = await service.BuildSnapshotAsync();
        Assert.Equal(1, snapshot.HttpUsage.GetRange(DashboardTimeRange.Day).ActivityCount);
        // Both /mcp requests count as MCP activity, including the refused one. Only /health counts
        // as HTTP.
        Assert.Equal(2, snapshot.McpUsage.GetRange(DashboardTimeRange.Hour).ActivityCount);
        Assert.Equal(2, snapshot.McpUsage.GetRange(DashboardTimeRange.Week).Histogram.Sum(item => item.Count));
        // The timeline is newest first, and titles never include the token path.
        Assert.Equal(new[] { "GET /mcp", "GET /mcp", "GET /health" }, snapshot.Timeline.Select(item => item.Title));
        Assert.Equal(new[] { "404", "401", "200" }, snapshot.Timeline.Select(item => item.Detail));
        Assert.All(snapshot.Timeline, item => Assert.DoesNotContain(token, item.Title));
        Assert.Equal("GET /mcp", snapshot.McpStatus.LastActivity?.Title);
        Assert.Equal("stopped", snapshot.HttpStatus.State);
    }

    [Fact]
    public void HealthStatusNamesTheFailingPart()
    {
        Assert.Equal("ok", PelriToHealth.StatusFor(MoSlState.Readable, pelriToWritable: true));
        Assert.Equal(PelriToHealth.PelriToDbUnwritable, PelriToHealth.StatusFor(MoSlState.Readable, pelriToWritable: false));
        Assert.Equal("index_busy", PelriToHealth.StatusFor(MoSlState.IndexBusy, pelriToWritable: true));
        Assert.Equal("missing", PelriToHealth.StatusFor(MoSlState.Missing, pelriToWritable: true));
        Assert.Equal("locked", PelriToHealth.StatusFor(MoSlState.Locked, pelriToWritable: false));
    }

    [Fact]
    public void BucketsCoverTheRangeUpToNowAndNothingElse()
    {
        const long now = 1_800_000_000;
        // The range is (now-3600, now] split into 12 buckets of 300 s. now-3599 to now-3300 is
        // bucket 0, now-3299 starts bucket 1, now is bucket 11, and anything outside gives -1.
        Assert.Equal(-1, DashboardSnapshotBuilder.BucketIndex(now - 3600, now, 3600, 12));
        Assert.Equal(0, DashboardSnapshotBuilder.BucketIndex(now - 3599, now, 3600, 12));
        Assert.Equal(0, DashboardSnapshotBuilder.BucketIndex(now - 3300, now, 3600, 12));
        Assert.Equal(1, DashboardSnapshotBuilder.BucketIndex(now - 3299, now, 3600, 12));
        Assert.Equal(11, DashboardSnapshotBuilder.BucketIndex(now, now, 3600, 12));
        Assert.Equal(-1, DashboardSnapshotBuilder.BucketIndex(now + 1, now, 3600, 12));
    }

    [Fact]
    public async Task TelemetryDropsWhenFullAndDrainsTheRest()
    {
        using ManualResetEventSlim entered = new();
        using ManualResetEventSlim release = new();
        List<DashboardTimelineItem> written = new();
        // The writer blocks on release, so the first row stays taken while the queue fills.
        RoutineTelemetryService telemetry = new(rows =>
        {
            entered.Set();
            release.Wait();
            written.AddRange(rows);
        }, capacity: 1);
        DashboardTimelineItem row = new(1, "HTTP", "GET /health", "200");

        // The writer takes the first row. With capacity 1 the second row fills the queue, and the
        // next two are dropped.
        Assert.True(telemetry.TryPost(row));
        Assert.True(entered.Wait(TimeSpan.FromSeconds(5)));
        Assert.True(telemetry.TryPost(row));
        Assert.False(telemetry.TryPost(row));
        Assert.False(telemetry.TryPost(row));

        release.Set();
        RoutineTelemetryDrainResult drain = await telemetry.DrainAsync(TimeSpan.FromSeconds(5));

        // Draining writes the queued row, so two are written and two dropped. A later post is
        // counted as rejected after shutdown, not as dropped.
        Assert.True(drain.Completed);
        Assert.True(drain.Status.WriterStopped);
        Assert.Equal(2, written.Count);
        Assert.Equal(2, drain.Status.Written);
        Assert.Equal(2, drain.Status.DroppedWhenFull);
        Assert.False(telemetry.TryPost(row));
        Assert.Equal(1, telemetry.Status.RejectedAfterShutdown);
    }

    [Fact]
    public async Task MoSlProbeTellsMissingReadableAndUnreadable()
    {
        using TempRoot root = new();
        string valid = Path.Combine(root.Path, "MoSl.db");
        // Without pooling the file handle closes on dispose, so the probe below opens a released
        // file.
        using (SqliteConnection connection = new($"Data Source={valid};Pooling=False"))
        {
            connection.Open();
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "CREATE TABLE files (path TEXT);";
            command.ExecuteNonQuery();
        }

        string garbage = Path.Combine(root.Path, "garbage.db");
        // 4096 bytes of 'x' carry no SQLite header.
        File.WriteAllText(garbage, new string('x', 4096));

        Assert.Equal(MoSlState.Missing, await Probe(root, Path.Combine(root.Path, "none.db")));
        Assert.Equal(MoSlState.Readable, await Probe(root, valid));
        Assert.Equal(MoSlState.Unreadable, await Probe(root, garbage));
    }

    private static Task<MoSlState> Probe(TempRoot root, string path)
        => new MoSlDatabase(path, root.Logger, "Local\\PelriToTests-" + Guid.NewGuid().ToString("N")).ProbeAsync();

    private static int FreePort()
    {
        // Port 0 makes the OS pick a free port. The listener is stopped so that the service can
        // bind that port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
