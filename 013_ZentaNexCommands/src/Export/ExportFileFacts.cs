using System.Security.Cryptography;

namespace ZentaNex.Commands.Export;

/// <summary>
/// What the data file on disk says about itself, as opposed to what the instrument and the operator say about
/// the data. One description, computed once and shared, keeps the export formats from disagreeing about a
/// dataset.
/// </summary>
public sealed record DataFileFacts(string? FileName, long? Size, string? Sha256)
{
    /// <summary>When the file was hashed.</summary>
    public DateTimeOffset? HashedAt { get; init; }
}

/// <summary>
/// Describes a data file once, so the same description and checksum are reachable by every export format.
/// </summary>
public sealed class ExportFileFactsCache
{
    /// <summary>
    /// Injected so HashedAt can be fixed in tests; defaults to the system clock.
    /// </summary>
    private readonly TimeProvider clock;
    private readonly Lock gate = new();

    // A provided description is keyed by structural record, because that is what every export reaches its
    // files through.
    private readonly Dictionary<Guid, DataFileFacts> provided = new();

    /// <summary>
    /// Only one file's digest is remembered; hashing a different file replaces it.
    /// </summary>
    private (string Path, long Size, DateTime ModifiedUtc)? hashed;
    private string? sha256;
    private DateTimeOffset hashedAt;

    public ExportFileFactsCache(TimeProvider? timeProvider = null) => clock = timeProvider ?? TimeProvider.System;

    /// <summary>
    /// Pins a description under a structural record, which is then reported in place of one read from disk.
    /// </summary>
    public void Provide(Guid frameId, DataFileFacts facts)
    {
        lock (gate)
        {
            // A later Provide for the same record replaces the earlier description.
            provided[frameId] = facts;
        }
    }

    /// <summary>
    /// Describes the data file a structural record sits on. A provided description wins, with the record's name
    /// and size filling its gaps; otherwise the name falls back to the path, and the size and digest come from
    /// the file when it exists.
    /// </summary>
    public DataFileFacts Describe(string? dataFilePath, StructuralRecord structural)
    {
        DataFileFacts? manifest;
        lock (gate)
        {
            // Only the dictionary read is locked; the record returned is immutable, so it is used
            // outside the lock.
            provided.TryGetValue(structural.FrameId, out manifest);
        }

        if (manifest is not null)
        {
            // A provided description is never checked against the disk, and its digest is kept as
            // given, even when null.
            return manifest with
            {
                FileName = manifest.FileName ?? structural.FileName,
                Size = manifest.Size ?? structural.FileSize,
            };
        }

        // The record's name outranks the file name from the path.
        var fileName = structural.FileName ?? (dataFilePath is null ? null : Path.GetFileName(dataFilePath));
        long? size = structural.FileSize;
        string? digest = null;
        DateTimeOffset? at = null;

        if (!string.IsNullOrWhiteSpace(dataFilePath) && File.Exists(dataFilePath))
        {
            var info = new FileInfo(dataFilePath);
            // The on-disk length overrides the record's size once the file exists.
            size = info.Length;
            (digest, at) = Hash(info);
        }

        return new DataFileFacts(fileName, size, digest) { HashedAt = at };
    }

    /// <summary>
    /// Hashes a data file, reusing the last digest while the same file is asked for again unchanged.
    /// </summary>
    private (string Sha256, DateTimeOffset HashedAt) Hash(FileInfo info)
    {
        // Path, length and write time together stand for "unchanged"; a rewrite that keeps all
        // three reuses a stale digest.
        var key = (info.FullName, info.Length, info.LastWriteTimeUtc);
        lock (gate)
        {
            if (hashed == key && sha256 is not null)
            {
                return (sha256, hashedAt);
            }
        }

        // Hashing runs outside the lock so a long read does not block Provide or Describe; two
        // callers may then hash the same file at once, and the last to finish wins.
        using var stream = File.OpenRead(info.FullName);
        var digest = Convert.ToHexStringLower(SHA256.HashData(stream));
        var at = clock.GetUtcNow();

        lock (gate)
        {
            hashed = key;
            sha256 = digest;
            hashedAt = at;
        }

        return (digest, at);
    }
}

/// <summary>
/// Describes a data file without threading a cache to the caller, for repositories that reach a file once and
/// are not invoked per format the way an export is.
/// </summary>
public static class ExportFileFacts
{
    /// <summary>
    /// A fresh cache each call means nothing is reused between calls.
    /// </summary>
    public static DataFileFacts Describe(string? dataFilePath, StructuralRecord structural) =>
        new ExportFileFactsCache().Describe(dataFilePath, structural);
}
