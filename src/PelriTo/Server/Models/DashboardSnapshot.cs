/*
 * Immutable records carried from the snapshot builder to the dashboard: status and usage for the
 * HTTP and MCP channels, each usage holding one slice per time range with its count, labels and
 * histogram bars, plus the recent timeline.
 */
namespace PelriTo.Server.Models;

public enum DashboardTimeRange
{
    Hour,
    Day,
    Week
}

public sealed record HistogramItem(string Label, int Count);

/// <summary>One activity row; <see cref="Timestamp"/> is in Unix seconds.</summary>
public sealed record DashboardTimelineItem(long Timestamp, string Source, string Title, string? Detail);

public sealed record DashboardChannelStatus(string State, string Endpoint, DashboardTimelineItem? LastActivity);

public sealed record DashboardUsageSlice(
    string CountLabel,
    string TooltipLabel,
    int ActivityCount,
    IReadOnlyList<HistogramItem> Histogram);

public sealed record DashboardChannelUsage(DashboardUsageSlice Hour, DashboardUsageSlice Day, DashboardUsageSlice Week)
{
    /// <summary>
    /// Any value other than Hour or Week, including undefined enum values, falls back to Day.
    /// </summary>
    public DashboardUsageSlice GetRange(DashboardTimeRange range) => range switch
    {
        DashboardTimeRange.Hour => Hour,
        DashboardTimeRange.Week => Week,
        _ => Day
    };
}

public sealed record DashboardSnapshot(
    DashboardChannelStatus HttpStatus,
    DashboardChannelStatus McpStatus,
    DashboardChannelUsage HttpUsage,
    DashboardChannelUsage McpUsage,
    IReadOnlyList<DashboardTimelineItem> Timeline);
