/*
 * Immutable marker record with a contract version, origin, legacy product folder, and an
 * initialization time kept as a string.
 */
namespace PelriTo.Server.Services;

public sealed record PelriToStorageRootMarker(
    int ContractVersion,
    string Origin,
    string InitializedAtUtc,
    string LegacySourceProductFolder);
