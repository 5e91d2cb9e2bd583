/*
 * Gives each of four destinations a display label and holds them in a fixed order in a read-only
 * list built once.
 */
using System.Collections.Generic;

internal sealed record PelriToDestinationDefinition(PelriToDestination Destination, string Label);

internal static class PelriToDestinationCatalog
{
    /// <summary>
    /// All callers share one array, and its entry order is the order they enumerate.
    /// </summary>
    public static IReadOnlyList<PelriToDestinationDefinition> All { get; } = new[]
    {
        new PelriToDestinationDefinition(PelriToDestination.Home, "Home"),
        new PelriToDestinationDefinition(PelriToDestination.ExploreContext, "Explore"),
        new PelriToDestinationDefinition(PelriToDestination.StatusDiagnostics, "Diagnostics"),
        new PelriToDestinationDefinition(PelriToDestination.SettingsMaintenance, "Settings")
    };
}
