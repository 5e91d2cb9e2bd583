/*
 * Builds a DashboardSnapshot from the health state, the port, stored events and raw activity
 * timestamps. Build gives both channels the same state, an endpoint URL, and the first timeline
 * item of their source. Usage then makes three slices per channel from Ranges: histogram bars by
 * counting timestamps into equal buckets through BucketIndex, and activity totals from that
 * channel's stored aggregates.
 */
using PelriTo.Server.Models;

namespace PelriTo.Server.Services;

/// <summary>Turns the stored activity and the health into what the Diagnostics page shows. Bars are labelled by their end.</summary>
internal static class DashboardSnapshotBuilder
{
    internal const string HttpChannel = "HTTP";
    internal const string McpChannel = "MCP";
    internal const int TimelineLength = 100;

    /// <summary>
    /// Order must stay Hour, Day, Week, because Usage passes slices[0], [1] and [2] to
    /// DashboardChannelUsage in that order. Span over Buckets gives 300, 3600 and 86400 seconds per
    /// bar.
    /// </summary>
    private static readonly RangeSpec[] Ranges =
    [
        new(DashboardTimeRange.Hour, "Last Hour", "in the last hour", 3600, 12, "HH:mm"),
        new(DashboardTimeRange.Day, "Last Day", "in the last 24 hours", 86400, 24, "HH:00"),
        new(DashboardTimeRange.Week, "Last Week", "in the last 7 days", 7 * 86400, 7, "ddd")
    ];

    internal static DashboardSnapshot Build(
        string state,
        int port,
        DashboardEventData events,
        IReadOnlyList<(string Channel, long Timestamp)> times,
        long nowUnix)
    {
        IReadOnlyList<DashboardTimelineItem> timeline = events.Recent.Events;
        // LastActivity is the first timeline item with that channel as its source, or null when
        // there is none.
        return new DashboardSnapshot(
            new DashboardChannelStatus(state, $"http://127.0.0.1:{port}/", timeline.FirstOrDefault(item => item.Source == HttpChannel)),
            new DashboardChannelStatus(state, $"http://127.0.0.1:{port}/mcp", timeline.FirstOrDefault(item => item.Source == McpChannel)),
            Usage(HttpChannel, events, times, nowUnix),
            Usage(McpChannel, events, times, nowUnix),
            timeline);
    }

    /// <summary>
    /// The bucket of <paramref name="timestamp"/> among <paramref name="count"/> equal buckets over
    /// (now - span, now]; -1 outside the range.
    /// </summary>
    internal static int BucketIndex(long timestamp, long nowUnix, long span, int count)
    {
        long start = nowUnix - span;
        if (timestamp <= start || timestamp > nowUnix)
        {
            return -1;
        }

        // Buckets are closed at their end. With now 3600, span 3600 and 12 buckets, start is 0:
        // timestamps 1 to 300 give 0, 301 gives 1, and 3600 gives 11. The -1 keeps a timestamp
        // exactly on a boundary in the earlier bucket.
        return (int)((timestamp - start - 1) * count / span);
    }

    private static DashboardChannelUsage Usage(
        string channel,
        DashboardEventData events,
        IReadOnlyList<(string Channel, long Timestamp)> times,
        long nowUnix)
    {
        DashboardUsageSlice[] slices = Ranges.Select(range =>
        {
            int[] counts = new int[range.Buckets];
            foreach ((string rowChannel, long timestamp) in times)
            {
                // Rows of the other channel get -1 and are skipped like out-of-range ones.
                int index = rowChannel == channel ? BucketIndex(timestamp, nowUnix, range.Span, range.Buckets) : -1;
                if (index >= 0)
                {
                    counts[index]++;
                }
            }

            long bucketSeconds = range.Span / range.Buckets;
            // Bar i ends at now - span + (i + 1) × bucketSeconds, so the last bar of each range is
            // labelled with now itself, formatted in local time.
            HistogramItem[] histogram = counts.Select((count, index) => new HistogramItem(
                DateTimeOffset.FromUnixTimeSeconds(nowUnix - range.Span + (index + 1) * bucketSeconds).ToLocalTime().ToString(range.LabelFormat),
                count)).ToArray();
            // The slice's count is summed from this channel's aggregates for the range, separately
            // from the bucketed timestamps behind the bars.
            int activity = events.Aggregates.Where(aggregate => aggregate.EventType == channel).Sum(aggregate => range.Range switch
            {
                DashboardTimeRange.Hour => aggregate.HourCount,
                DashboardTimeRange.Day => aggregate.DayCount,
                _ => aggregate.WeekCount
            });
            return new DashboardUsageSlice(range.CountLabel, range.TooltipLabel, activity, histogram);
        }).ToArray();
        return new DashboardChannelUsage(slices[0], slices[1], slices[2]);
    }

    private sealed record RangeSpec(
        DashboardTimeRange Range,
        string CountLabel,
        string TooltipLabel,
        long Span,
        int Buckets,
        string LabelFormat);
}
