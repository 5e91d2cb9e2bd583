/*
 * Immutable records that bundle a recent-events query result with per-type-and-key aggregate
 * counts and two totals, for dashboard consumers.
 */
using PelriTo.Server.Models;

namespace PelriTo.Server.Services;

internal sealed record DashboardEventData(
    EventQueryResponse Recent,
    IReadOnlyList<DashboardEventAggregate> Aggregates,
    int ConnectionOpenCount,
    int QueryCount);

internal sealed record DashboardEventAggregate(
    string EventType,
    string EventKey,
    int HourCount,
    int DayCount,
    int WeekCount);
