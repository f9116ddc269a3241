/*
 * Opens a ZIP-based DTAS frameset, checks its directory, members and manifest, and copies each
 * frame's dataset into its own temporary file, which a per-frame StataReader then reads. OpenAsync
 * checks in a fixed order: the end-of-directory record, then member names and declared sizes, then
 * the parsed .frameinfo manifest. It rejects any member the manifest does not name before it
 * extracts frames in manifest order with length and CRC checks. After opening, every call goes
 * through the per-frame readers under one lock. The same lock guards the single active Arrow
 * stream and the disposed flag. Releasing readers, cache and temporary files waits until any
 * active stream has let go.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;
using ICSharpCode.SharpZipLib.Checksum;

namespace Renbetra.Sasquatch
{
    /// <summary>Name, DTA release, and dimensions of one frame in a frameset.</summary>
    public sealed record StataFrameInfo(string Name, int Release, long RowCount, int ColumnCount);

    /// <summary>Reads the frames of a DTAS frameset archive, one Arrow stream at a time.</summary>
    public sealed class StataFramesetReader : IDisposable, IAsyncDisposable
    {
        /// <summary>
        /// Keyed by frame name with ordinal comparison; each reader reads from one of the temporary
        /// files held in _temporary.
        /// </summary>
        private readonly Dictionary<string, StataReader> _readers;
        private readonly List<StataTemporaryFile> _temporary;
        private readonly StataFrameCache _cache;
        /// <summary>
        /// The one stream handed out by GetRecordBatchStream, or null when none is open; read and
        /// written only under _gate.
        /// </summary>
        private StataArrowStream? _active;
        private bool _disposed;
        /// <summary>
        /// Set to 1 through Interlocked.Exchange so that readers, cache and files are released
        /// once, even when Dispose and the stream's release callback both reach DisposeSources.
        /// </summary>
        private int _sourcesDisposed;
        private readonly object _gate = new();

        private StataFramesetReader(Dictionary<string, StataReader> readers, List<StataTemporaryFile> temporary,
            StataFrameCache cache)
        {
            _readers = readers;
            _temporary = temporary;
            _cache = cache;
            Frames = Array.AsReadOnly(readers.Select(item => new StataFrameInfo(item.Key,
                item.Value.Data.Release, item.Value.Data.RowCount, item.Value.Data.Columns.Length)).ToArray());
        }

        /// <summary>Frames in manifest order.</summary>
        public IReadOnlyList<StataFrameInfo> Frames { get; }

        public static async ValueTask<StataFramesetReader> OpenAsync(string path, StataFramesetOptions? options = null,
            IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            // All frame data is copied into temporary files before OpenAsync returns, so closing
            // this file stream on return leaves the reader usable.
            await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536,
                FileOptions.Asynchronous);
            return await OpenAsync(stream, options, progress, cancellationToken).ConfigureAwait(false);
        }

        public static async ValueTask<StataFramesetReader> OpenAsync(Stream seekableStream, StataFramesetOptions? options = null,
            IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(seekableStream);
            // Seeking is needed to read the end-of-directory record from the tail and then rewind
            // for ZipArchive.
            if (!seekableStream.CanRead || !seekableStream.CanSeek)
                throw new ArgumentException("DTAS input must be readable and seekable.", nameof(seekableStream));
            options ??= new StataFramesetOptions();
            ArgumentNullException.ThrowIfNull(options.ReaderOptions, "options.ReaderOptions");
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumFrames, "options.MaximumFrames");
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumManifestBytes, "options.MaximumManifestBytes");
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumExpandedBytes, "options.MaximumExpandedBytes");

            // Runs before ZipArchive parses the central directory, so an archive that is split
            // across disks or has too many entries is rejected before its entries are enumerated.
            await ValidateDirectoryAsync(seekableStream, options.MaximumFrames, cancellationToken).ConfigureAwait(false);
            // leaveOpen is true, so the caller keeps ownership of the stream; the UTF-8 encoding
            // throws on invalid entry names instead of substituting characters.
            using var archive = new ZipArchive(seekableStream, ZipArchiveMode.Read, true, new UTF8Encoding(false, true));

            var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
            long expandedTotal = 0;
            foreach (ZipArchiveEntry entry in archive.Entries)
            {
                // FullName differs from Name when the entry has a directory part, so only
                // root-level members pass; a failed TryAdd rejects a second entry with the same
                // name.
                if (entry.IsEncrypted || entry.FullName != entry.Name || entry.Name is "." or ".." ||
                    entry.Name.Contains('\\') || !entries.TryAdd(entry.Name, entry))
                    throw new InvalidDataException("DTAS contains encrypted, duplicate, or non-local member identities.");
                // Sums declared uncompressed lengths. ExtractAsync later requires each member to
                // expand to exactly its declared length, so this bound also holds for the bytes
                // actually written.
                expandedTotal = checked(expandedTotal + entry.Length);
                if (expandedTotal > options.MaximumExpandedBytes)
                    throw new InvalidDataException("DTAS expanded length exceeds MaximumExpandedBytes.");
            }

            // The declared length is checked before extraction so the in-memory copy stays within
            // MaximumManifestBytes.
            if (!entries.TryGetValue(".frameinfo", out ZipArchiveEntry? manifestEntry) ||
                manifestEntry.Length > options.MaximumManifestBytes)
                throw new InvalidDataException("DTAS needs one bounded .frameinfo manifest.");

            using var manifestBytes = new MemoryStream();
            await ExtractAsync(manifestEntry, manifestBytes, cancellationToken).ConfigureAwait(false);
            string manifest;
            try
            {
                // GetBuffer can be longer than the content, so only the first Length bytes are
                // decoded.
                manifest = new UTF8Encoding(false, true).GetString(manifestBytes.GetBuffer(), 0, (int)manifestBytes.Length);
            }
            catch (DecoderFallbackException ex)
            {
                throw new InvalidDataException("DTAS .frameinfo is not valid UTF-8.", ex);
            }

            (string Name, string Member, int Release)[] frames = ParseManifest(manifest, options.MaximumFrames);
            // Each archive member must be .frameinfo or the .dta or .hdr member of a declared
            // frame; for member m1 only m1.dta and m1.hdr are allowed, and any other name throws.
            var allowed = new HashSet<string>(StringComparer.Ordinal) { ".frameinfo" };
            foreach ((_, string member, _) in frames)
            {
                allowed.Add(member + ".dta");
                allowed.Add(member + ".hdr");
            }
            if (entries.Keys.Any(name => !allowed.Contains(name)))
                throw new InvalidDataException("DTAS contains a member absent from its manifest.");

            var readers = new Dictionary<string, StataReader>(StringComparer.Ordinal);
            var temporary = new List<StataTemporaryFile>(frames.Length);
            var cache = new StataFrameCache(options.ReaderOptions.MaximumCacheBytes);
            var reporter = new StataProgressReporter(progress, StataProgressPhase.ExtractingFrames, frames.Length);
            try
            {
                reporter.Start();
                foreach ((string name, string member, int release) in frames)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // A .dta member is required for every frame; the .hdr member is optional.
                    if (!entries.TryGetValue(member + ".dta", out ZipArchiveEntry? dataEntry))
                        throw new InvalidDataException("DTAS frame '" + name + "' has no dataset member.");
                    // The file is added to the list before extraction, so the catch block deletes
                    // it even if extraction or opening fails.
                    var file = new StataTemporaryFile(options.TemporaryDirectory);
                    temporary.Add(file);
                    await ExtractAsync(dataEntry, file.Stream, cancellationToken).ConfigureAwait(false);
                    // Flushes the written bytes before the reader is opened over the same stream.
                    await file.Stream.FlushAsync(cancellationToken).ConfigureAwait(false);
                    StataReader reader = await StataReader.OpenAsync(file.Stream, options.ReaderOptions, null,
                        cancellationToken).ConfigureAwait(false);
                    // The reader is added before the release check, so a reader whose release
                    // disagrees is still disposed by the catch block.
                    readers.Add(name, reader);
                    if (reader.Data.Release != release)
                        throw new InvalidDataException("Manifest release for '" + name + "' disagrees with its DTA bytes.");
                    if (entries.TryGetValue(member + ".hdr", out ZipArchiveEntry? headerEntry))
                        await ExtractAsync(headerEntry, Stream.Null, cancellationToken).ConfigureAwait(false);
                    reporter.Intermediate(readers.Count);
                }
                StataFramesetAliases.Configure(readers, cache);
                cancellationToken.ThrowIfCancellationRequested();
                reporter.Complete(frames.Length);
                cancellationToken.ThrowIfCancellationRequested();
                return new StataFramesetReader(readers, temporary, cache);
            }
            catch
            {
                // Any failure, including cancellation, releases everything created so far and
                // rethrows; on success, ownership passes to the new instance.
                cache.Dispose();
                foreach (StataReader reader in readers.Values) reader.Dispose();
                foreach (StataTemporaryFile file in temporary) file.Dispose();
                throw;
            }
        }

        public DataFrameDescription GetMetadata(string frame, StataValueMode mode = StataValueMode.SplitMissingTemporal)
        {
            // Reader throws if the frameset is disposed or the frame is unknown; the lock
            // serialises use of the shared readers and cache.
            lock (_gate) return Reader(frame).GetMetadata(mode);
        }

        public Schema GetArrowSchema(string frame, StataReadOptions? options = null)
        {
            lock (_gate) return Reader(frame).GetArrowSchema(options);
        }

        /// <summary>Opens the single Arrow stream allowed at a time for this reader.</summary>
        public IArrowArrayStream GetRecordBatchStream(string frame, StataReadOptions? options = null,
            IProgress<StataProgress>? progress = null)
        {
            lock (_gate)
            {
                // The frame is looked up before the active-stream check, so an unknown frame
                // reports ArgumentException even while another stream is open.
                StataReader reader = Reader(frame);
                if (_active != null)
                    throw new InvalidOperationException("Only one Arrow stream may be active per frameset reader.");
                var projection = new StataProjection(reader.Data, options ?? new StataReadOptions(), true);
                // ReleaseStream is passed as the stream's release callback; until it clears
                // _active, further calls throw.
                _active = new StataArrowStream(reader.Data, projection, progress, ReleaseStream);
                return _active;
            }
        }

        private StataReader Reader(string frame)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            ArgumentException.ThrowIfNullOrWhiteSpace(frame);
            if (!_readers.TryGetValue(frame, out StataReader? reader))
                throw new ArgumentException("Unknown frame '" + frame + "'.", nameof(frame));
            return reader;
        }

        /// <summary>
        /// Clears the active stream under the lock. If Dispose ran while the stream was open, the
        /// sources were left alive, so they are released here, outside the lock.
        /// </summary>
        private void ReleaseStream()
        {
            bool disposed;
            lock (_gate)
            {
                _active = null;
                disposed = _disposed;
            }
            if (disposed) DisposeSources();
        }

        public void Dispose()
        {
            StataArrowStream? active;
            lock (_gate)
            {
                // Second and later calls return at once.
                if (_disposed) return;
                _disposed = true;
                active = _active;
            }
            // With a stream still open, source release is left to ReleaseStream, which finds
            // _disposed set and calls DisposeSources.
            if (active != null)
            {
                active.Dispose();
                return;
            }
            DisposeSources();
        }

        public ValueTask DisposeAsync()
        {
            // Disposal does no asynchronous work, so the async form delegates and completes
            // synchronously.
            Dispose();
            return ValueTask.CompletedTask;
        }

        private void DisposeSources()
        {
            if (Interlocked.Exchange(ref _sourcesDisposed, 1) != 0) return;
            _cache.Dispose();
            foreach (StataReader reader in _readers.Values) reader.Dispose();
            foreach (StataTemporaryFile file in _temporary) file.Dispose();
        }

        /// <summary>
        /// Splits each line on whitespace and skips blank lines. Lines starting with "*!" are
        /// declarations: VERSION 1 may appear once, before any frame, and COMPLEVEL 0 to 9 at most
        /// once; the level value is not kept. Every other line must be "name member release"; for
        /// example "*! VERSION 1" followed by "sales m1 118" yields (sales, m1, 118). Names and
        /// members must each be unique. A member may not contain '/', '\\' or ':', and may not be
        /// "." or "..".
        /// </summary>
        private static (string Name, string Member, int Release)[] ParseManifest(string text, int maximumFrames)
        {
            var frames = new List<(string Name, string Member, int Release)>();
            var names = new HashSet<string>(StringComparer.Ordinal);
            var members = new HashSet<string>(StringComparer.Ordinal);
            bool versioned = false, compressionDeclared = false;
            using var reader = new StringReader(text);
            for (string? line; (line = reader.ReadLine()) != null;)
            {
                // A null separator array splits on any whitespace, and RemoveEmptyEntries
                // collapses runs of it.
                string[] fields = line.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0) continue;
                if (fields[0] == "*!")
                {
                    if (fields.Length == 3 && fields[1] == "VERSION" && fields[2] == "1" && !versioned && frames.Count == 0)
                    {
                        versioned = true;
                        continue;
                    }
                    if (fields.Length == 3 && fields[1] == "COMPLEVEL" && !compressionDeclared &&
                        int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int level) &&
                        level >= 0 && level <= 9)
                    {
                        compressionDeclared = true;
                        continue;
                    }
                    throw new NotSupportedException("DTAS manifest has an unsupported or duplicate declaration.");
                }
                // NumberStyles.None accepts digits only, so "-1" or "+118" are rejected. The
                // frame-count check comes after the other checks, so the line that would become
                // frame maximumFrames+1 throws.
                if (!versioned || fields.Length != 3 ||
                    !int.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out int release) ||
                    !names.Add(fields[0]) || !members.Add(fields[1]) || fields[1].IndexOfAny(['/', '\\', ':']) >= 0 ||
                    fields[1] is "." or ".." || frames.Count >= maximumFrames)
                    throw new InvalidDataException("Invalid DTAS frame declaration or frame budget exceeded.");
                frames.Add((fields[0], fields[1], release));
            }
            if (!versioned || frames.Count == 0)
                throw new InvalidDataException("DTAS manifest has no version or frames.");
            return frames.ToArray();
        }

        /// <summary>
        /// Copies a member through a pooled buffer while counting bytes and updating a CRC-32. It
        /// throws as soon as the output passes the declared Length, and at the end it requires the
        /// exact length and a CRC matching the ZIP directory.
        /// </summary>
        private static async ValueTask ExtractAsync(ZipArchiveEntry entry, Stream destination, CancellationToken token)
        {
            byte[] buffer = ArrayPool<byte>.Shared.Rent(65536);
            try
            {
                using Stream input = entry.Open();
                var checksum = new Crc32();
                long expanded = 0;
                int read;
                // Rent can return a larger array, so each read is capped at 65536 bytes.
                while ((read = await input.ReadAsync(buffer.AsMemory(0, 65536), token).ConfigureAwait(false)) != 0)
                {
                    expanded = checked(expanded + read);
                    if (expanded > entry.Length)
                        throw new InvalidDataException("DTAS member expands beyond its declared length.");
                    checksum.Update(new ArraySegment<byte>(buffer, 0, read));
                    await destination.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                }
                if (expanded != entry.Length || (uint)checksum.Value != entry.Crc32)
                    throw new InvalidDataException("DTAS member length or CRC checksum disagrees with its ZIP directory.");
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(buffer);
            }
        }

        /// <summary>Requires a single-disk end-of-directory record within the entry budget.</summary>
        private static async ValueTask ValidateDirectoryAsync(Stream stream, int maximumFrames, CancellationToken token)
        {
            // The end-of-directory record is 22 fixed bytes plus a comment of at most 65535 bytes,
            // so it lies within the last 65557 bytes; a shorter stream is read whole.
            int count = (int)Math.Min(stream.Length, 65557L);
            byte[] tail = new byte[count];
            stream.Position = stream.Length - count;
            await stream.ReadExactlyAsync(tail, token).ConfigureAwait(false);
            // Scans backward from the last offset where a 22-byte record fits. A candidate counts
            // only if it has the end-of-directory signature and its comment length makes it end
            // exactly at the stream end; with no comment, it must start 22 bytes from the end. A
            // stream shorter than 22 bytes never enters the loop and throws below.
            for (int offset = count - 22; offset >= 0; offset--)
            {
                ReadOnlySpan<byte> record = tail.AsSpan(offset);
                if (BinaryPrimitives.ReadUInt32LittleEndian(record) != 0x06054B50u ||
                    22 + BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(20)) != record.Length)
                    continue;
                // Offset 10 holds the total entry count and offset 8 the count on this disk; the
                // 32-bit value at offset 4 holds both disk numbers. The budget allows one .dta and
                // one .hdr per frame plus .frameinfo, so 10 frames allow 21 entries.
                int total = BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(10));
                if (BinaryPrimitives.ReadUInt32LittleEndian(record.Slice(4)) != 0u ||
                    BinaryPrimitives.ReadUInt16LittleEndian(record.Slice(8)) != total ||
                    total > checked(2L * maximumFrames + 1L))
                    throw new InvalidDataException("DTAS is multipart or exceeds the directory entry budget.");
                // Rewinds the stream before ZipArchive is constructed over it.
                stream.Position = 0;
                return;
            }
            throw new InvalidDataException("DTAS has no bounded ZIP end-of-directory record.");
        }
    }
}
