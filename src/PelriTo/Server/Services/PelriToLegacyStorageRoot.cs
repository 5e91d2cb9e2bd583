/*
 * Immutable record pairing a product folder with its storage path set and a retained-source flag.
 */
namespace PelriTo.Server.Services;

public sealed record PelriToLegacyStorageRoot(
    string ProductFolder,
    PelriToStoragePathSet Paths,
    bool IsExpectedRetainedSource);
