namespace PelriTo.Server.Models;

/// <summary>The recent activity rows a query returns, newest first.</summary>
public sealed record EventQueryResponse(IReadOnlyList<DashboardTimelineItem> Events);
