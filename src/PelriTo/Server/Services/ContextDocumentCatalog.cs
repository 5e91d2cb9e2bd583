/*
 * Defines immutable records describing legacy storage roots and context documents; like all C#
 * records, each compares by value.
 */
namespace PelriTo.Server.Services;

public sealed record LegacyStorageRootInfo(string ProductFolder, string RootPath, string ContextRootPath, bool IsExpectedRetainedSource);

public sealed record ContextDocumentInfo(string Name, string Path, bool Exists, string ResourceUri, string MimeType);

/// <summary>
/// Internal, so it is visible only within this assembly, unlike the two public records above.
/// </summary>
internal sealed record ContextDocumentDefinition(string FileName, string ResourceUri, string MimeType);
