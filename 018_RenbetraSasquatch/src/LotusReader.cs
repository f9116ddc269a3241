/*
 * Opens a Lotus workbook from a main source plus optional companion sources into one dataset. It
 * then serves workbook and sheet metadata, projected Arrow schemas, per-sheet record-batch
 * streams, sparse cell streams and bounded raw payload reads. Streams and payload reads share a
 * single lease guarded by _gate: Acquire takes it, and Release, which streams receive as a
 * callback, returns it. Dispose marks the reader disposed and disposes any active stream. The
 * dataset itself is disposed only once no lease is outstanding, either right away or at the last
 * Release.
 */
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>Reads Lotus worksheets as Arrow streams.</summary>
public sealed class LotusReader : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Owns the opened sources once opening succeeds. It is disposed exactly once, through
    /// ReleaseSource.
    /// </summary>
    private readonly LotusDataset _dataset;
    /// <summary>
    /// Guards _leased, _stream, _released and the disposed transition.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// The active stream, kept so Dispose can dispose it. Release clears it.
    /// </summary>
    private LotusArrowStream? _stream;
    /// <summary>
    /// _released makes dataset disposal happen once, even if Dispose and Release both reach
    /// ReleaseSource.
    /// </summary>
    private bool _leased, _disposed, _released;
    private LotusReader(LotusDataset dataset) => _dataset = dataset;
    /// <summary>Opens a Lotus workbook from a file path.</summary>
    public static ValueTask<LotusReader> OpenAsync(string path, LotusReaderOptions? options = null, IProgress<LotusProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return OpenAsync(new SasFileDataSource(path), options, progress, cancellationToken);
    }
    /// <summary>Opens a Lotus workbook from a caller-owned random-access stream.</summary>
    public static ValueTask<LotusReader> OpenAsync(Stream seekableStream, LotusReaderOptions? options = null, IProgress<LotusProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        return OpenAsync(new SasStreamDataSource(seekableStream), options, progress, cancellationToken);
    }
    /// <summary>
    /// Shared open path. It reads the main source, then each companion, then finishes the dataset,
    /// disposing whatever was created if any step fails or is cancelled.
    /// </summary>
    private static async ValueTask<LotusReader> OpenAsync(ISasDataSource source, LotusReaderOptions? options, IProgress<LotusProgress>? progress, CancellationToken token)
    {
        LotusDataset? dataset = null;
        // Set just before the source goes to the dataset. After that, failure cleanup disposes the
        // dataset rather than the source directly.
        var handedOff = false;
        try
        {
            token.ThrowIfCancellationRequested();
            // The caller's progress is attached only for the open phase and cleared before the
            // reader is returned.
            dataset = new(options ?? new()) { Progress = progress };
            progress?.Report(new(LotusProgressPhase.ReadingMetadata, 0, -1));
            handedOff = true;
            await dataset.OpenSourceAsync(source, false, token).ConfigureAwait(false);
            if (dataset.Options.Companions is { } companions)
                foreach (LotusCompanionInput input in companions)
                {
                    // A companion with both a path and a stream, or neither, throws here. The
                    // catch then disposes the dataset.
                    if ((input.Path is null) == (input.SeekableStream is null)) throw new ArgumentException("A Lotus companion requires exactly one path or seekable stream.");
                    ISasDataSource companion = input.Path is null ? new SasStreamDataSource(input.SeekableStream!) : new SasFileDataSource(input.Path);
                    // Companions are opened with the flag set to true, unlike the main source.
                    await dataset.OpenSourceAsync(companion, true, token).ConfigureAwait(false);
                }
            // Called only after every source is opened.
            await dataset.FinishAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The final report gives the scanned byte count as both the completed and the total
            // value.
            progress?.Report(new(LotusProgressPhase.ReadingMetadata, dataset.ScannedBytes, dataset.ScannedBytes));
            dataset.Progress = null;
            // A cancellation seen this late still disposes the fully built dataset through the
            // catch.
            token.ThrowIfCancellationRequested();
            return new LotusReader(dataset);
        }
        catch { dataset?.Dispose(); if (!handedOff) source.Dispose(); throw; }
    }
    /// <summary>Returns workbook metadata.</summary>
    public LotusWorkbookDescription GetMetadata() { ThrowIfDisposed(); return _dataset.Description; }
    /// <summary>Returns metadata for a worksheet by zero-based ordinal.</summary>
    public DataFrameDescription GetMetadata(int sheetIndex) => Sheet(sheetIndex).Metadata;
    /// <summary>Returns the projected Arrow schema for one worksheet.</summary>
    public Apache.Arrow.Schema GetArrowSchema(int sheetIndex, LotusReadOptions? options = null) => LotusProjection.Table(Sheet(sheetIndex), options ?? new()).Schema;
    /// <summary>Returns the projected Arrow schema for the only worksheet.</summary>
    public Apache.Arrow.Schema GetArrowSchema(LotusReadOptions? options = null) => GetArrowSchema(OnlySheet(), options);
    /// <summary>Returns the sparse cell schema.</summary>
    public Apache.Arrow.Schema GetCellArrowSchema() { ThrowIfDisposed(); return LotusProjection.CellSchema; }
    /// <summary>Streams a worksheet as Arrow record batches.</summary>
    public IArrowArrayStream GetRecordBatchStream(int sheetIndex, LotusReadOptions? options = null, IProgress<LotusProgress>? progress = null) => CreateStream(sheetIndex, LotusProjection.Table(Sheet(sheetIndex), options ?? new()), progress);
    /// <summary>Streams the only worksheet.</summary>
    public IArrowArrayStream GetRecordBatchStream(LotusReadOptions? options = null, IProgress<LotusProgress>? progress = null) => GetRecordBatchStream(OnlySheet(), options, progress);
    /// <summary>Streams sparse cells for one worksheet or for all worksheets.</summary>
    public IArrowArrayStream GetCellRecordBatchStream(int? sheetIndex = null, LotusReadOptions? options = null, IProgress<LotusProgress>? progress = null)
    {
        ThrowIfDisposed();
        // Called only to validate the index; the sheet is discarded. A null index means all
        // sheets.
        if (sheetIndex is { } index) Sheet(index);
        options ??= new();
        // Column selection is rejected because the sparse schema is fixed.
        if (options.Selection.Names is not null || options.Selection.Indices is not null) throw new ArgumentException("Sparse cell streams have a fixed evidence schema; projection applies to worksheet tables.");
        // A sheet of -1 asks for cells from every worksheet.
        return CreateStream(sheetIndex ?? -1, LotusProjection.Sparse(options), progress);
    }
    /// <summary>
    /// Takes the lease under the lock and records the new stream, passing Release so the stream can
    /// return the lease. If construction throws, the lease is returned immediately.
    /// </summary>
    private LotusArrowStream CreateStream(int sheet, LotusProjection projection, IProgress<LotusProgress>? progress)
    { lock (_gate) { Acquire(); try { return _stream = new LotusArrowStream(_dataset, sheet, projection, progress, Release); } catch { Release(); throw; } } }
    /// <summary>Reads a bounds-checked range of a payload into the destination.</summary>
    public async ValueTask<int> ReadPayloadAsync(LotusPayloadReference payload, Memory<byte> destination, long payloadOffset = 0, CancellationToken cancellationToken = default)
    {
        // Only the lease is taken under the lock. The read runs outside it, so Dispose can proceed
        // meanwhile, and the finally block returns the lease and may then dispose the dataset.
        lock (_gate) Acquire();
        try
        {
            // A payloadOffset equal to the payload length is allowed and reads 0 bytes.
            if (payload.StreamIndex < 0 || payload.StreamIndex >= _dataset.Sources.Count || payloadOffset < 0 || payloadOffset > payload.Length || payload.Length < 0) throw new ArgumentOutOfRangeException(nameof(payload));
            LotusLogicalSource source = _dataset.Sources[payload.StreamIndex];
            // The length is compared against source.Length minus Offset, which avoids overflow
            // from adding Offset and Length.
            if (payload.Offset < 0 || payload.Offset > source.Length || payload.Length > source.Length - payload.Offset) throw new ArgumentOutOfRangeException(nameof(payload));
            // Example: a payload length of 100, payloadOffset 40 and a 1024-byte destination give
            // 60. The int cast is bounded by destination.Length.
            int count = (int)Math.Min(destination.Length, payload.Length - payloadOffset);
            await source.ReadAsync(payload.Offset + payloadOffset, destination[..count], cancellationToken).ConfigureAwait(false);
            // If Dispose ran during the read, this throws instead of returning the count, and the
            // lease is still released.
            ThrowIfDisposed(); return count;
        }
        finally { Release(); }
    }
    /// <summary>
    /// Callers hold _gate. A second concurrent stream or payload read fails here.
    /// </summary>
    private void Acquire() { ThrowIfDisposed(); if (_leased) throw new InvalidOperationException("Only one Lotus Arrow stream or raw-payload operation may be active at a time."); _leased = true; }
    /// <summary>
    /// Clears the lease and the stream, then disposes the dataset if Dispose was already called.
    /// </summary>
    private void Release() { lock (_gate) { _leased = false; _stream = null; ReleaseSource(); } }
    /// <summary>
    /// Callers hold _gate. Runs only after disposal, with no lease held, and at most once.
    /// </summary>
    private void ReleaseSource() { if (_disposed && !_leased && !_released) { _released = true; _dataset.Dispose(); } }
    private LotusSheet Sheet(int index) { ThrowIfDisposed(); if (index < 0 || index >= _dataset.Sheets.Count) throw new ArgumentOutOfRangeException(nameof(index)); return _dataset.Sheets[index]; }
    /// <summary>
    /// Index 0 is returned only when there is exactly one sheet. Zero or several sheets throw.
    /// </summary>
    private int OnlySheet() { ThrowIfDisposed(); if (_dataset.Sheets.Count != 1) throw new InvalidOperationException("Select a Lotus worksheet explicitly; companions/provisional files may have no decodable worksheets."); return 0; }
    /// <summary>
    /// Read with Volatile because many callers check it without taking _gate.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed), this);
    /// <summary>Disposes the reader and any active stream; the source is released once no operation is active.</summary>
    public void Dispose()
    {
        // Repeated calls return early. If a lease is still held, the dataset waits for the final
        // Release.
        lock (_gate) { if (_disposed) return; _disposed = true; _stream?.Dispose(); ReleaseSource(); }
    }
    /// <summary>Disposes the reader synchronously.</summary>
    public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
}
