/*
 * Captures Arrow input, either one batch or a stream, into a temporary Arrow IPC file counted
 * against a byte budget, then hands that file to a PreparedWriterInput for later replay. Without
 * dictionary fields, the file holds one continuous IPC stream. With dictionary fields, it holds an
 * empty header stream followed by one complete stream per batch, and the offset where those frames
 * begin is kept. The temporary file passes to PreparedWriterInput only once capture succeeds;
 * otherwise it is disposed. Replays are leased one at a time, and disposing a Replay releases the
 * lease and completes any deferred disposal.
 */
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;
using System.Diagnostics;

namespace Renbetra.Sasquatch;

/// <summary>
/// Observable preparation or streaming-conversion progress. Values are cumulative.
/// </summary>
public readonly record struct WriterPreparationProgress(WriterPreparationPhase Phase, long CompletedRows, long TotalRows, long TemporaryBytes, bool IsCompleted = false);

public static class WriterInputPreparation
{
    public static ValueTask<PreparedWriterInput> PrepareAsync(DataFrameDescription metadata, RecordBatch batch, WriterResourceOptions? options = null, IProgress<WriterPreparationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        return CaptureAsync(metadata, batch, null, options ?? new(), progress, cancellationToken);
    }
    public static ValueTask<PreparedWriterInput> PrepareAsync(DataFrameDescription metadata, IArrowArrayStream batches, WriterResourceOptions? options = null, IProgress<WriterPreparationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batches);
        return CaptureAsync(metadata, null, batches, options ?? new(), progress, cancellationToken);
    }

    internal static async ValueTask<PreparedWriterInput> CaptureAsync(DataFrameDescription metadata, RecordBatch? single, IArrowArrayStream? input, WriterResourceOptions options, IProgress<WriterPreparationProgress>? progress, CancellationToken token, WriterTemporaryBudget? sharedBudget = null, Action<RecordBatch, CancellationToken>? observe = null)
    {
        ArgumentNullException.ThrowIfNull(metadata); options = options.Snapshot();
        // All three limits must be strictly positive, or ArgumentOutOfRangeException is thrown.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumMetadataBytes); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumRowBytes); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumTemporaryBytes);
        token.ThrowIfCancellationRequested();
        // Exactly one of single and input is non-null when called from the public overloads, which
        // makes the null-forgiving access safe on that path.
        var schema = WriterArrowBinding.DistinctDictionaryFields(single?.Schema ?? input!.Schema);
        WriterSchemaValidation.ValidateMetadata(schema, options.MaximumMetadataBytes);
        var budget = sharedBudget ?? new WriterTemporaryBudget(options);
        // transferred stays false until the PreparedWriterInput exists, so the finally block
        // disposes the file on any failure or cancellation.
        var temporary = new WriterTemporaryFile(options.TemporaryDirectory, budget); bool transferred = false;
        try
        {
            var reporter = new WriterPreparationReporter(progress, WriterPreparationPhase.CapturingInput, metadata.LogicalRowCount); reporter.Start();
            token.ThrowIfCancellationRequested();
            // A null dictionaryFrames selects the plain single-stream layout. A value holds the
            // file position where the per-batch frames start.
            long rows = 0; long? dictionaryFrames = null;
            using (var ipc = new ArrowStreamWriter(temporary.Stream, schema, leaveOpen: true)) {
                await ipc.WriteStartAsync(token).ConfigureAwait(false);
                // The header stream is ended at once, so the file opens with a complete
                // schema-only stream, and its end position becomes the replay start.
                if (schema.FieldsList.Any(field => WriterArrowBinding.HasDictionary(field.DataType))) { await ipc.WriteEndAsync(token).ConfigureAwait(false); dictionaryFrames = temporary.Stream.Position; }
                bool used = false;
                while (true) {
                    // For a single batch, the first pass yields it and the second yields null,
                    // which ends the loop.
                    token.ThrowIfCancellationRequested(); RecordBatch? batch = input is not null ? await input.ReadNextRecordBatchAsync(token).ConfigureAwait(false) : used ? null : single; used = true; if (batch is null) break;
                    try {
                        WriterSchemaValidation.ValidateBatch(schema, batch, options.MaximumRowBytes, token); observe?.Invoke(batch, token);
                        if (dictionaryFrames is not null) {
                            // Each batch becomes its own self-contained stream with start, bound
                            // batch and end, so that batch's dictionaries travel with it.
                            using var frame = new ArrowStreamWriter(temporary.Stream, schema, leaveOpen: true);
                            await frame.WriteStartAsync(token).ConfigureAwait(false);
                            using var bound = WriterArrowBinding.Bind(batch, schema, token);
                            await frame.WriteRecordBatchAsync(bound, token).ConfigureAwait(false);
                            await frame.WriteEndAsync(token).ConfigureAwait(false);
                        } else await ipc.WriteRecordBatchAsync(batch, token).ConfigureAwait(false);
                        rows = checked(rows + batch.Length); reporter.Intermediate(rows, budget.Used);
                    } finally { if (input is not null) batch.Dispose(); }
                }
                // The dictionary layout already closed its header stream, so only the plain layout
                // needs an end marker.
                if (dictionaryFrames is null) await ipc.WriteEndAsync(token).ConfigureAwait(false);
            }
            await temporary.Stream.FlushAsync(token).ConfigureAwait(false); token.ThrowIfCancellationRequested(); reporter.Complete(rows, budget.Used); token.ThrowIfCancellationRequested();
            // Reading the schema back from the file makes the stored schema, not the input schema,
            // the one exposed as PreparedWriterInput.Schema.
            temporary.Stream.Position = 0; using var reader = new ArrowStreamReader(temporary.Stream, leaveOpen: true); var captured = reader.Schema; token.ThrowIfCancellationRequested();
            var prepared = new PreparedWriterInput(metadata, captured, rows, temporary, budget, options, dictionaryFrames); transferred = true; return prepared;
        }
        finally { if (!transferred) temporary.Dispose(); }
    }
}

/// <summary>
/// Captured writer input held in a temporary Arrow IPC store. Dictionary
/// input retains one framed batch per snapshot. Only one replay may be
/// active at a time.
/// </summary>
public sealed class PreparedWriterInput : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// _gate guards _leased and _disposed. _leased is true while a Replay is outstanding.
    /// </summary>
    private readonly WriterTemporaryFile _temporary; private readonly long? _dictionaryFrames; private bool _disposed, _leased; private readonly object _gate = new();
    internal PreparedWriterInput(DataFrameDescription metadata, Schema schema, long rowCount, WriterTemporaryFile temporary, WriterTemporaryBudget budget, WriterResourceOptions options, long? dictionaryFrames)
    { Metadata = metadata; Schema = schema; RowCount = rowCount; _temporary = temporary; _dictionaryFrames = dictionaryFrames; Budget = budget; Options = options.Snapshot(); }

    public DataFrameDescription Metadata { get; }
    public Schema Schema { get; }
    public long RowCount { get; }
    public long TemporaryBytes => Budget.Used;
    internal WriterTemporaryBudget Budget { get; }
    internal WriterResourceOptions Options { get; }
    public WriterResourceOptions Resources => Options;
    internal IArrowArrayStream OpenReplay()
    {
        lock (_gate) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (_leased) throw new InvalidOperationException("Prepared input permits one active planning or writing operation.");
            _leased = true;
            // If building the reader throws, the lease is cleared so a later OpenReplay can still
            // succeed.
            try { _temporary.Stream.Position = _dictionaryFrames ?? 0; var typed = _dictionaryFrames is null ? new ArrowStreamReader(_temporary.Stream, leaveOpen: true) : (IArrowArrayStream)new DictionaryFrames(_temporary.Stream, Schema); return new Replay(this, typed); }
            catch { _leased = false; throw; }
        }
    }
    /// <summary>
    /// When Dispose ran during a lease, the temporary file is disposed here instead.
    /// </summary>
    private void Release() { lock (_gate) { _leased = false; if (_disposed) _temporary.Dispose(); } }
    public void Dispose()
    {
        // Disposing while leased only marks the object. The file stays open until the active
        // Replay is disposed.
        lock (_gate) { if (_disposed) return; _disposed = true; if (!_leased) _temporary.Dispose(); }
    }
    public ValueTask DisposeAsync() { Dispose(); return ValueTask.CompletedTask; }
    /// <summary>
    /// Each read opens a fresh reader at the current position and expects exactly one batch before
    /// that frame's end. Reaching the stream's length ends the sequence.
    /// </summary>
    private sealed class DictionaryFrames(Stream source, Schema schema) : IArrowArrayStream
    {
        public Schema Schema => schema;
        public async ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default)
        {
            cancellationToken.ThrowIfCancellationRequested(); if (source.Position == source.Length) return null;
            using var frame = new ArrowStreamReader(source, leaveOpen: true);
            RecordBatch batch = await frame.ReadNextRecordBatchAsync(cancellationToken).ConfigureAwait(false) ?? throw new InvalidDataException("Missing dictionary snapshot batch.");
            try { using var extra = await frame.ReadNextRecordBatchAsync(cancellationToken).ConfigureAwait(false); if (extra is not null) throw new InvalidDataException("A dictionary snapshot frame contains extra batches."); return batch; }
            catch { batch.Dispose(); throw; }
        }
        public void Dispose() { }
    }
    /// <summary>
    /// Disposal is idempotent and always returns the lease, even if disposing the inner reader
    /// throws.
    /// </summary>
    private sealed class Replay(PreparedWriterInput owner, IArrowArrayStream reader) : IArrowArrayStream
    {
        public Schema Schema => owner.Schema;
        public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default) { ObjectDisposedException.ThrowIf(_disposed, this); return reader.ReadNextRecordBatchAsync(cancellationToken); }
        private bool _disposed;
        public void Dispose() { if (_disposed) return; _disposed = true; try { reader.Dispose(); } finally { owner.Release(); } }
    }
}

/// <summary>
/// Throttles progress reports and does nothing when progress is null.
/// </summary>
internal sealed class WriterPreparationReporter(IProgress<WriterPreparationProgress>? progress, WriterPreparationPhase phase, long totalRows)
{
    long _last;
    internal void Start() { if (progress is not null) { _last = Stopwatch.GetTimestamp(); progress.Report(new(phase, 0, totalRows, 0)); } }
    /// <summary>
    /// Intermediate reports are limited to one per tenth of a second, measured in Stopwatch ticks
    /// (Frequency / 10).
    /// </summary>
    internal void Intermediate(long rows, long bytes) { if (progress is null) return; long now = Stopwatch.GetTimestamp(); if (now - _last >= Stopwatch.Frequency / 10) { _last = now; progress.Report(new(phase, rows, totalRows, bytes)); } }
    /// <summary>
    /// Completion always reports, bypassing the throttle, and sets TotalRows to the rows actually
    /// captured, which may differ from the expected total given at Start.
    /// </summary>
    internal void Complete(long rows, long bytes) => progress?.Report(new(phase, rows, rows, bytes, true));
}
