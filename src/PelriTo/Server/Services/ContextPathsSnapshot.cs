/*
 * Holds one immutable set of resolved context and storage paths, together with the storage
 * resolution outcome, conflict and warning reasons, marker status, path ownership entries and
 * system document details.
 */
using System.Collections.Generic;

namespace PelriTo.Server.Services;

/// <summary>
/// Being a positional record it compares by member values, but the two list members compare by
/// reference unless their types override Equals, so equal contents in different lists give unequal
/// snapshots.
/// </summary>
public sealed record ContextPathsSnapshot(
    string ContextRootPath,
    string SystemDocsPath,
    string MemoryPath,
    string MemoryReadmePath,
    string ActiveStorageRootPath,
    string StableStorageRootPath,
    string SelvaVelUserDataPath,
    string StorageResolution,
    bool StorageConflict,
    string StorageConflictReason,
    string StorageWarningReason,
    string StableRootMarkerPath,
    string StableRootMarkerStatus,
    LegacyStorageRootInfo LegacyStorageRoot,
    IReadOnlyList<PelriToStoragePathOwnership> Ownership,
    IReadOnlyList<ContextDocumentInfo> SystemDocuments);
