/*
 * Writes and checks PelriTo backup archives. CreateManifestBytes turns the payload list into an
 * indented JSON manifest holding each entry's path, size and SHA-256. WriteAsync puts that
 * manifest first in a new zip, then streams each payload item in from inline bytes or a source
 * file. ValidateAsync reopens such a zip, parses the manifest, and requires the non-manifest
 * entries and the manifest list to match one to one with equal sizes and hashes. It throws
 * BackupContainerException with a code on the first mismatch. Both file operations run on the
 * thread pool.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelriTo.Server.Services;

/// <summary>One payload file: its place in the archive and where its bytes come from.</summary>
internal sealed record BackupPayloadItem(
    string ArchivePath,
    string? SourceFilePath,
    byte[]? InlineBytes,
    long Size,
    string Sha256Hex);

public sealed record BackupExportResult(
    string DestinationPath,
    long ContainerBytes,
    int PayloadFileCount,
    string CreatedAtUtc);

/// <summary>The <c>.mcbackup</c> zip: a manifest entry plus each payload file at its archive path.</summary>
internal static class BackupContainer
{
    internal const string ManifestEntryName = "manifest.json";

    /// <summary>
    /// Size and Sha256Hex are written as given, not recomputed, so they must describe the bytes
    /// WriteAsync later stores; ValidateAsync checks the archive against exactly these values.
    /// </summary>
    internal static byte[] CreateManifestBytes(string createdAtUtc, IReadOnlyList<BackupPayloadItem> payload)
    {
        using MemoryStream buffer = new();
        // Disposing the writer at the end of this block flushes it before ToArray reads the
        // buffer; reading inside the block could return incomplete JSON.
        using (Utf8JsonWriter writer = new(buffer, new JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("product", BackupPayloadManifestV1.ProductName);
            writer.WriteNumber("formatVersion", BackupPayloadManifestV1.FormatVersion);
            writer.WriteString("createdAtUtc", createdAtUtc);
            // The total of all item sizes; items of 10, 20 and 5 bytes give 35.
            writer.WriteNumber("payloadBytes", payload.Sum(static item => item.Size));
            writer.WriteStartArray("entries");
            foreach (BackupPayloadItem item in payload)
            {
                writer.WriteStartObject();
                writer.WriteString("path", item.ArchivePath);
                writer.WriteNumber("size", item.Size);
                writer.WriteString("sha256", item.Sha256Hex);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        return buffer.ToArray();
    }

    internal static Task WriteAsync(
        string path,
        byte[] manifestBytes,
        IReadOnlyList<BackupPayloadItem> payload,
        CancellationToken cancellationToken)
    {
        // A token already cancelled keeps the work from starting; inside, cancellation is checked
        // before each payload entry. CreateNew makes the call fail if the destination file already
        // exists.
        return Task.Run(() =>
        {
            using FileStream stream = new(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
            using ZipArchive archive = new(stream, ZipArchiveMode.Create);
            // A zip in create mode allows only one open entry stream, so each stream is closed
            // before the next entry is created; this block and the per-item using serve that.
            using (Stream manifest = archive.CreateEntry(ManifestEntryName).Open())
            {
                manifest.Write(manifestBytes, 0, manifestBytes.Length);
            }

            foreach (BackupPayloadItem item in payload)
            {
                cancellationToken.ThrowIfCancellationRequested();
                using Stream target = archive.CreateEntry(item.ArchivePath, CompressionLevel.Optimal).Open();
                // Inline bytes take precedence; otherwise SourceFilePath must name a readable
                // file.
                if (item.InlineBytes is not null)
                {
                    target.Write(item.InlineBytes, 0, item.InlineBytes.Length);
                }
                else
                {
                    using FileStream source = File.OpenRead(item.SourceFilePath!);
                    source.CopyTo(target);
                }
            }
        }, cancellationToken);
    }

    /// <summary>Reads the manifest and checks every entry against it: listed, sized and hashed as it says.</summary>
    /// <exception cref="BackupContainerException">The file is no valid PelriTo backup.</exception>
    internal static Task<BackupPayloadManifestV1> ValidateAsync(string path, CancellationToken cancellationToken)
    {
        return Task.Run(() =>
        {
            ZipArchive archive;
            try
            {
                // Only InvalidDataException, a corrupt or non-zip file, becomes invalid_container;
                // other errors, such as a missing file, propagate unchanged.
                archive = ZipFile.OpenRead(path);
            }
            catch (InvalidDataException ex)
            {
                throw new BackupContainerException("invalid_container", "The file is not a PelriTo backup container.", ex);
            }

            using (archive)
            {
                // The manifest is found by its exact entry name; a zip without it fails with
                // missing_manifest.
                ZipArchiveEntry manifestEntry = archive.GetEntry(ManifestEntryName)
                    ?? throw new BackupContainerException("missing_manifest", "The backup has no payload manifest.");
                BackupPayloadManifestV1 manifest = BackupPayloadManifestV1.Parse(ReadAll(manifestEntry));
                // Keys compare ordinally and case-sensitively, so an entry whose name differs only
                // in case from a listed path counts as unlisted.
                Dictionary<string, BackupPayloadManifestEntry> listed = manifest.Entries.ToDictionary(
                    static entry => entry.Path, StringComparer.Ordinal);
                // Tracks the names already checked, so a zip holding the same name twice fails as
                // unlisted_entry.
                HashSet<string> seen = new(StringComparer.Ordinal);
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (entry.FullName == ManifestEntryName)
                    {
                        continue;
                    }

                    if (!listed.TryGetValue(entry.FullName, out BackupPayloadManifestEntry? expected) || !seen.Add(entry.FullName))
                    {
                        throw new BackupContainerException("unlisted_entry", $"The backup holds an entry its manifest does not list: {entry.FullName}");
                    }

                    // Length is the entry's uncompressed size; checking it first rejects a wrong
                    // entry without hashing it.
                    if (entry.Length != expected.Size)
                    {
                        throw new BackupContainerException("size_mismatch", $"A backup entry has the wrong size: {entry.FullName}");
                    }

                    using Stream content = entry.Open();
                    // ToHexString yields uppercase hex, hence the case-insensitive comparison with
                    // the manifest's value.
                    string hash = Convert.ToHexString(SHA256.HashData(content));
                    if (!string.Equals(hash, expected.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new BackupContainerException("hash_mismatch", $"A backup entry does not match its hash: {entry.FullName}");
                    }
                }

                // Every seen name is listed and unique, so equal counts mean every listed path was
                // present. A manifest of 3 paths and a zip holding 2 of them gives 2 ≠ 3 and
                // missing_entry.
                if (seen.Count != listed.Count)
                {
                    throw new BackupContainerException("missing_entry", "The backup lacks an entry its manifest lists.");
                }

                return manifest;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Buffers the whole entry in memory for the manifest parser.
    /// </summary>
    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using Stream stream = entry.Open();
        using MemoryStream buffer = new();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }
}
