/*
 * Immutable record tying a named storage path to an ownership value, all held as strings.
 */
namespace PelriTo.Server.Services;

public sealed record PelriToStoragePathOwnership(
    string Name,
    string Path,
    string Ownership);
