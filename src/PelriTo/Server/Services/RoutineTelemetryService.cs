/*
 * Holds the diagnostics records and a service that takes timeline rows without blocking the caller
 * and stores them in the background. TryPost puts a row on a bounded channel, or counts why it
 * could not. The one loop started by the constructor empties the channel in batches through the
 * supplied write delegate. DrainAsync closes intake and waits, for at most a timeout, for the rows
 * already queued. Status reads all counters into one snapshot.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Channels;
using PelriTo.Server.Models;
using Microsoft.Data.Sqlite;

namespace PelriTo.Server.Services;

public sealed record DiagnosticsSnapshot(
    string Status,
    bool MoSlDbReadable,
    string MoSlDbState,
    string MoSlDbPath,
    string PelriToDbPath,
    string ConfigPath,
    string LogPath,
    string SystemDocsPath,
    string MemoryPath,
    ContextPathsSnapshot StoragePaths,
    bool PelriToDbWritable,
    int Port,
    string Version,
    string ProductFolder,
    string AppBasePath,
    string ProcessPath,
    string AssemblyConfiguration,
    bool IsSingleFileDeployment,
    bool IsInstalledUnderProgramFiles,
    string SqliteProviderAssemblyVersion,
    string SqliteProviderInformationalVersion,
    string SqliteNativeVersion,
    IReadOnlyList<IndexedExtension> IndexedExtensions,
    RoutineTelemetryStatus RoutineTelemetry);

/// <summary>
/// Accepted counts rows that entered the channel. Written and Failed grow by whole batches as the
/// loop finishes each one.
/// </summary>
public sealed record RoutineTelemetryStatus(
    long Accepted,
    long Written,
    long Failed,
    long DroppedWhenFull,
    long RejectedAfterShutdown,
    bool Accepting,
    bool WriterStopped,
    bool DrainTimedOut);

public sealed record RoutineTelemetryDrainResult(bool Completed, RoutineTelemetryStatus Status);

/// <summary>
/// Routine activity writes off the request path: requests post rows to a bounded channel without waiting,
/// one background writer stores them in batches. A full channel drops the row and counts it.
/// </summary>
public sealed class RoutineTelemetryService
{
    internal const int DefaultCapacity = 4096;

    private readonly Channel<DashboardTimelineItem> _channel;
    private readonly Action<IReadOnlyList<DashboardTimelineItem>> _write;
    private readonly Task _writer;
    private long _accepted;
    private long _written;
    private long _failed;
    private long _droppedWhenFull;
    private long _rejectedAfterShutdown;
    private volatile bool _accepting = true;
    private volatile bool _drainTimedOut;

    internal RoutineTelemetryService(Action<IReadOnlyList<DashboardTimelineItem>> write, int capacity = DefaultCapacity)
    {
        _write = write;
        // In Wait mode a full channel makes TryWrite return false and keeps the queued rows, so
        // TryPost decides what the drop is counted as.
        _channel = Channel.CreateBounded<DashboardTimelineItem>(new BoundedChannelOptions(capacity)
        {
            FullMode = BoundedChannelFullMode.Wait,
            SingleReader = true
        });
        // The loop starts here, so rows posted right after construction are already being
        // consumed.
        _writer = Task.Run(WriteLoopAsync);
    }

    public RoutineTelemetryStatus Status => new(
        Interlocked.Read(ref _accepted),
        Interlocked.Read(ref _written),
        Interlocked.Read(ref _failed),
        Interlocked.Read(ref _droppedWhenFull),
        Interlocked.Read(ref _rejectedAfterShutdown),
        _accepting,
        _writer.IsCompleted,
        _drainTimedOut);

    /// <summary>Queues a row without waiting; false when it was dropped.</summary>
    internal bool TryPost(DashboardTimelineItem item)
    {
        if (!_accepting)
        {
            Interlocked.Increment(ref _rejectedAfterShutdown);
            return false;
        }

        // TryWrite also fails once DrainAsync has completed the writer. Reading _accepting again
        // tells a full channel apart from a shutdown that happened during this call.
        if (!_channel.Writer.TryWrite(item))
        {
            if (_accepting)
            {
                Interlocked.Increment(ref _droppedWhenFull);
            }
            else
            {
                Interlocked.Increment(ref _rejectedAfterShutdown);
            }

            return false;
        }

        Interlocked.Increment(ref _accepted);
        return true;
    }

    /// <summary>Stops accepting and waits for the queued rows to be written.</summary>
    internal async Task<RoutineTelemetryDrainResult> DrainAsync(TimeSpan timeout)
    {
        // The flag is cleared before the channel is completed, so later posts count as rejected
        // rather than dropped. Completing the channel lets the loop finish the queued rows and
        // then exit.
        _accepting = false;
        _channel.Writer.TryComplete();
        // A timeout does not stop the loop. It keeps writing in the background, and the returned
        // Status then shows WriterStopped as false.
        bool completed = await Task.WhenAny(_writer, Task.Delay(timeout)) == _writer;
        _drainTimedOut = !completed;
        return new RoutineTelemetryDrainResult(completed, Status);
    }

    private async Task WriteLoopAsync()
    {
        ChannelReader<DashboardTimelineItem> reader = _channel.Reader;
        List<DashboardTimelineItem> batch = new();
        // This returns false only after the channel is completed and empty, which ends the loop.
        while (await reader.WaitToReadAsync())
        {
            batch.Clear();
            // The cap is 256 rows per write. For example, 600 queued rows with no new arrivals are
            // written as 256, 256 and 88.
            while (batch.Count < 256 && reader.TryRead(out DashboardTimelineItem? item))
            {
                batch.Add(item);
            }

            try
            {
                // The same list is cleared and refilled on the next pass, so the delegate must not
                // keep a reference to it.
                _write(batch);
                Interlocked.Add(ref _written, batch.Count);
            }
            catch (Exception)
            {
                // A throwing write counts its whole batch as failed. Those rows are not retried,
                // and the loop goes on with the next batch.
                Interlocked.Add(ref _failed, batch.Count);
            }
        }
    }
}
