/*
 * Writes Arrow record batches, optionally with logical metadata, as an Arrow IPC file to a path or
 * to a writable stream. Every public overload checks its arguments and forwards to one private
 * dispatcher. The dispatcher fixes resource limits and a temporary budget, exports and validates
 * the schema, and then either hands a stream callback to the path helper or writes straight to the
 * given stream. When the schema has dictionary fields and the input is not a single batch, the
 * stream stage first passes over the data to collect dictionaries. It then serializes from a
 * replay of captured or prepared input. Non-seekable destinations are written through a temporary
 * file and copied afterwards.
 */
using System.Linq;
using System.Threading.Tasks;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Compression;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>Writes neutral metadata and one or many Arrow batches as Feather V2 / Arrow IPC File.</summary>
public static class FeatherWriter
{
    /// <summary>Writes one batch to a path.</summary>
    /// <param name="path">The destination path.</param>
    /// <param name="batch">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        string path, RecordBatch batch, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Each forwarding call sets exactly one of batch, stream and prepared. The dispatcher
        // takes the original schema from whichever one is non-null.
        ArgumentNullException.ThrowIfNull(path); ArgumentNullException.ThrowIfNull(batch);
        return WriteAsync(path, (Stream?)null, (DataFrameDescription?)null, batch, null, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes neutral metadata and one batch to a path.</summary>
    /// <param name="path">The destination path.</param>
    /// <param name="metadata">Logical metadata.</param>
    /// <param name="batch">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        string path, DataFrameDescription metadata, RecordBatch batch, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Overloads that take metadata reject a null description. The plain overloads forward null
        // metadata instead.
        ArgumentNullException.ThrowIfNull(path); ArgumentNullException.ThrowIfNull(batch); ArgumentNullException.ThrowIfNull(metadata);
        return WriteAsync(path, (Stream?)null, metadata, batch, null, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes one replayable batch stream to a path.</summary>
    /// <param name="path">The destination path.</param>
    /// <param name="batches">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        string path, IArrowArrayStream batches, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path); ArgumentNullException.ThrowIfNull(batches);
        return WriteAsync(path, (Stream?)null, (DataFrameDescription?)null, null, batches, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes neutral metadata and one replayable batch stream to a path.</summary>
    /// <param name="path">The destination path.</param>
    /// <param name="metadata">Logical metadata.</param>
    /// <param name="batches">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        string path, DataFrameDescription metadata, IArrowArrayStream batches, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path); ArgumentNullException.ThrowIfNull(batches); ArgumentNullException.ThrowIfNull(metadata);
        return WriteAsync(path, (Stream?)null, metadata, null, batches, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes prepared metadata and replayable input to a path.</summary>
    /// <param name="path">The destination path.</param>
    /// <param name="input">The accounted, restartable data input.</param>
    /// <param name="options">Optional Feather destination policy.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        string path,
        PreparedWriterInput input,
        FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(input);
        // Prepared input supplies its own metadata, schema, row count and temporary budget. The
        // dispatcher reuses these instead of building fresh limits.
        return WriteAsync(path, destination: null, input.Metadata, batch: null, stream: null,
            prepared: input, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes one batch to stream.</summary>
    /// <param name="destination">Destination.</param>
    /// <param name="batch">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        Stream destination, RecordBatch batch, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // Stream overloads pass a null path, so the dispatcher writes into the caller's stream
        // rather than going through the path helper. The stream is checked for writability and is
        // not disposed here.
        ArgumentNullException.ThrowIfNull(destination); ArgumentNullException.ThrowIfNull(batch);
        return WriteAsync(null, destination, null, batch, null, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes neutral metadata and one batch to stream.</summary>
    /// <param name="destination">Destination.</param>
    /// <param name="metadata">Logical metadata.</param>
    /// <param name="batch">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        Stream destination, DataFrameDescription metadata, RecordBatch batch, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination); ArgumentNullException.ThrowIfNull(batch); ArgumentNullException.ThrowIfNull(metadata);
        return WriteAsync(null, destination, metadata, batch, null, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes one replayable batch stream to stream.</summary>
    /// <param name="destination">Destination.</param>
    /// <param name="batches">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        Stream destination, IArrowArrayStream batches, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination); ArgumentNullException.ThrowIfNull(batches);
        return WriteAsync(null, destination, null, null, batches, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes neutral metadata and one replayable stream to stream.</summary>
    /// <param name="destination">Destination.</param>
    /// <param name="metadata">Logical metadata.</param>
    /// <param name="batches">Schema-compatible Arrow data.</param>
    /// <param name="options">Optional Feather options.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        Stream destination, DataFrameDescription metadata, IArrowArrayStream batches, FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination); ArgumentNullException.ThrowIfNull(batches); ArgumentNullException.ThrowIfNull(metadata);
        return WriteAsync(null, destination, metadata, null, batches, null, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>Writes prepared metadata and replayable input to stream.</summary>
    /// <param name="destination">Destination stream.</param>
    /// <param name="input">The accounted, restartable data input.</param>
    /// <param name="options">Optional Feather destination policy.</param>
    /// <param name="progress">Optional progress sink.</param>
    /// <param name="cancellationToken">Cancellation.</param>
    /// <returns>The written data-row count.</returns>
    public static ValueTask<InterchangeWriteResult> WriteAsync(
        Stream destination,
        PreparedWriterInput input,
        FeatherWriterOptions? options = null,
        IProgress<InterchangeProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(destination);
        ArgumentNullException.ThrowIfNull(input);
        return WriteAsync(path: null, destination, input.Metadata, batch: null, stream: null,
            input, options ?? new FeatherWriterOptions(), progress, cancellationToken);
    }

    /// <summary>
    /// Expects exactly one of path and destination, and exactly one of batch, stream and prepared.
    /// Every public overload guarantees this and substitutes default options for null.
    /// </summary>
    private static ValueTask<InterchangeWriteResult> WriteAsync(
        string? path, Stream? destination, DataFrameDescription? metadata,
        RecordBatch? batch, IArrowArrayStream? stream, PreparedWriterInput? prepared, FeatherWriterOptions options,
        IProgress<InterchangeProgress>? progress, System.Threading.CancellationToken token)
    {
        // Cancellation is checked before any validation, so a call that is already cancelled does
        // no work.
        token.ThrowIfCancellationRequested();
        // Enum.IsDefined rejects FeatherCompression values cast from out-of-range integers before
        // any output is opened.
        if (!Enum.IsDefined(options.Compression)) throw new ArgumentOutOfRangeException(nameof(options.Compression));
        if (destination is not null && !destination.CanWrite) throw new ArgumentException("Feather destination must be writable.", nameof(destination));
        // Without prepared input, limits come from a snapshot of the options' resources or the
        // defaults. With prepared input, ForPrepared combines the options with it, and the
        // prepared budget is reused so temporary use is charged to that same budget.
        var limits = prepared is null ? (options.Resources ?? WriterResourceOptions.Default).Snapshot() : WriterResourceOptions.ForPrepared(options.Resources, prepared);
        var budget = prepared?.Budget ?? new WriterTemporaryBudget(limits);
        // This is the caller's own schema. It is kept alongside the exported schema because each
        // batch is later validated against it, while the file itself is written with the exported
        // schema.
        var original = batch?.Schema ?? stream?.Schema ?? prepared!.Schema;
        // Metadata size is checked both before and after export. Adding the description and
        // rebuilding dictionary fields can push an acceptable schema over MaximumMetadataBytes.
        WriterSchemaValidation.ValidateMetadata(original, limits.MaximumMetadataBytes);
        var schema = WriterArrowBinding.DistinctDictionaryFields(FeatherDescriptions.Export(original, metadata));
        WriterSchemaValidation.ValidateMetadata(schema, limits.MaximumMetadataBytes);
        FeatherDescriptions.ValidateExport(schema);

        // For a path, the stream stage runs as a callback inside the path helper, which also
        // receives the overwrite flag, the limits and the budget.
        if (path is not null)
            return InterchangeOutput.WritePathAsync(path, options.Overwrite,
                output => WriteStreamAsync(output, original, schema, metadata, batch, stream, prepared, options, limits, budget, progress, token),
                token, limits, budget);
        return WriteStreamAsync(destination!, original, schema, metadata, batch, stream, prepared, options, limits, budget, progress, token);
    }

    private static async ValueTask<InterchangeWriteResult> WriteStreamAsync(
        Stream output, Schema original, Schema schema, DataFrameDescription? metadata,
        RecordBatch? batch, IArrowArrayStream? stream, PreparedWriterInput? prepared, FeatherWriterOptions options,
        WriterResourceOptions limits, WriterTemporaryBudget budget,
        IProgress<InterchangeProgress>? progress, System.Threading.CancellationToken token)
    {
        var reporter = new FeatherProgressReporter(null, FeatherProgressPhase.ReadingRows, progress);
        // The row total falls back in order: the single batch length, the prepared row count, then
        // the metadata's logical count. It is -1 when none is known, for example a bare batch
        // stream with no metadata.
        long total = batch?.Length ?? prepared?.RowCount ?? metadata?.LogicalRowCount ?? -1L;
        reporter.Start(total);
        token.ThrowIfCancellationRequested();
        // A single batch is bound without a dictionary pass. Only stream or prepared input whose
        // exported schema has a dictionary type collects dictionaries first.
        bool needsDictionaries = batch is null && schema.FieldsList.Any(field => WriterArrowBinding.HasDictionary(field.DataType));
        using var dictionaries = needsDictionaries ? new FeatherDictionaries(schema, limits) : null;
        // Holds the replayable copy of a one-shot stream; the finally block disposes it even when
        // serialization throws.
        PreparedWriterInput? captured = null;
        try
        {
            if (dictionaries is not null)
            {
                if (prepared is null)
                {
                    // A one-shot stream is captured into replayable prepared input, so it can be
                    // read a second time for serialization. Each batch is validated and fed to the
                    // dictionary collector as it arrives. Null metadata is replaced by an empty
                    // description with zero rows.
                    captured = await WriterInputPreparation.CaptureAsync(
                        metadata ?? DataFrameDescription.Create(null, null, 0L, Array.Empty<DataFrameColumnDescription>()),
                        null, stream, limits, null, token, budget,
                        (item, ct) =>
                        {
                            FeatherArrayValidation.ValidateInput(item, ct);
                            dictionaries.Observe(item, schema, ct);
                        }).ConfigureAwait(false);
                }
                else
                {
                    // Prepared input is already replayable, so one replay is spent only on
                    // observing dictionaries. Each observed batch is disposed straight after.
                    using var replay = prepared.OpenReplay();
                    while (await replay.ReadNextRecordBatchAsync(token).ConfigureAwait(false) is { } observed)
                    {
                        using (observed)
                        {
                            FeatherArrayValidation.ValidateInput(observed, token);
                            dictionaries.Observe(observed, schema, token);
                        }
                    }
                }
                // Dictionaries are finished after the whole observation pass and before any batch
                // is remapped during serialization.
                dictionaries.Finish(token);
            }

            // Serialization reads from a fresh replay of the captured or prepared input. When
            // neither exists, the caller's stream is read directly in its single pass.
            using var replayed = (captured ?? prepared)?.OpenReplay();
            // The target is repositioned and truncated below, which needs a seekable stream. For a
            // non-seekable destination, a temporary file with a 65536-byte buffer is created in
            // the limits' directory, charged to the budget, and copied out at the end.
            using var temporary = output.CanSeek ? null : new WriterTemporaryFile(limits.TemporaryDirectory, budget, null, 65536);
            var target = temporary?.Stream ?? output;
            // On a seekable destination the file starts at position 0 and any earlier content is
            // truncated, not appended to.
            target.Position = 0;
            target.SetLength(0);
            long rows = await SerializeAsync(target, original, schema, batch, replayed ?? stream, dictionaries,
                options.Compression, limits, reporter, total, token).ConfigureAwait(false);
            await target.FlushAsync(token).ConfigureAwait(false);
            if (temporary is not null)
            {
                target.Position = 0;
                // The copy buffer is capped by MaximumWorkingBytes. For example, a 16384-byte
                // limit gives a 16384-byte buffer instead of 65536.
                await target.CopyToAsync(output, Math.Min(65536, limits.MaximumWorkingBytes), token).ConfigureAwait(false);
                await output.FlushAsync(token).ConfigureAwait(false);
            }
            // Cancellation is checked on both sides of completion reporting. A cancel before it
            // suppresses the completion report, and a cancel after it still prevents a result from
            // being returned.
            token.ThrowIfCancellationRequested();
            reporter.Complete(rows);
            token.ThrowIfCancellationRequested();
            // Returns the serialized row count with an empty diagnostics list.
            return new InterchangeWriteResult(rows, Array.Empty<InterchangeDiagnostic>());
        }
        finally { captured?.Dispose(); }
    }

    /// <summary>
    /// Streams batches into an Arrow IPC file and returns the row count. The single batch is used
    /// only when stream is null. Each streamed batch is disposed after writing, while the single
    /// batch stays owned by the caller.
    /// </summary>
    private static async ValueTask<long> SerializeAsync(
        Stream output, Schema original, Schema schema, RecordBatch? single,
        IArrowArrayStream? stream, FeatherDictionaries? dictionaries,
        FeatherCompression compression, WriterResourceOptions limits,
        FeatherProgressReporter progress, long total, System.Threading.CancellationToken token)
    {
        // Lz4Frame and Zstandard map to Arrow codecs. Any other defined value leaves
        // CompressionCodec null, so buffers are written uncompressed.
        var ipc = new IpcOptions
        {
            CompressionCodec = compression switch
            {
                FeatherCompression.Lz4Frame => CompressionCodecType.Lz4Frame,
                FeatherCompression.Zstandard => CompressionCodecType.Zstd,
                _ => null
            },
            CompressionCodecFactory = new CompressionCodecFactory()
        };
        // leaveOpen keeps the target open, because the caller still flushes it and may copy it
        // after serialization.
        using var writer = new ArrowFileWriter(output, schema, leaveOpen: true, ipc);
        await writer.WriteStartAsync(token).ConfigureAwait(false);
        long rows = 0;
        int written = 0;
        // The footer size estimate starts from the schema's metadata bytes and grows by 64 for
        // each batch written.
        long metadataBytes = WriterSchemaValidation.GetMetadataBytes(schema);
        while (true)
        {
            token.ThrowIfCancellationRequested();
            // With no stream, the single batch is returned only on the first pass; written is 1
            // afterwards, so the next pass gets null and leaves the loop.
            RecordBatch? batch = stream is null ? (written == 0 ? single : null)
                : await stream.ReadNextRecordBatchAsync(token).ConfigureAwait(false);
            if (batch is null) break;
            try
            {
                // Each batch is checked against the original schema and MaximumRowBytes before it
                // is bound to the exported schema.
                FeatherArrayValidation.ValidateInput(batch, token);
                WriterSchemaValidation.ValidateBatch(original, batch, limits.MaximumRowBytes, token);
                long batchBytes = 0;
                // Buffer sizes are summed with checked arithmetic, so an overflowing byte count
                // throws instead of wrapping. The total is then tested against the working-memory
                // limit.
                foreach (var array in batch.Arrays) checked { batchBytes += FeatherDictionaries.BufferBytes(array.Data); }
                limits.RequireWorking(batchBytes);
                written = checked(written + 1);
                // Example: with 1000 schema metadata bytes and a 2000-byte limit, 15 batches fit
                // because 1000 + 15*64 = 1960. The 16th gives 2024 and throws.
                if (checked(metadataBytes + written * 64L) > limits.MaximumMetadataBytes)
                    throw new InvalidDataException("Feather footer index exceeds MaximumMetadataBytes.");
                // Binding maps the batch onto the exported schema. When dictionaries were
                // collected, Remap is passed as the per-field callback; otherwise no remap is
                // applied.
                using var reboundBatch = WriterArrowBinding.Bind(batch, schema, token,
                    dictionaries is null ? null : new Func<Field, ArrayData, System.Threading.CancellationToken, ArrayData>(dictionaries.Remap));
                await writer.WriteRecordBatchAsync(reboundBatch, token).ConfigureAwait(false);
                // The row count grows by the input batch length after a successful write, checked
                // against overflow.
                rows = checked(rows + batch.Length);
                progress.Intermediate(rows, total);
            }
            finally { if (stream is not null) batch.Dispose(); }
        }
        // When no batch was written, a separate ArrowStreamWriter writes its start to the same
        // output, left open, before the file writer writes its end.
        if (written == 0)
        {
            using var header = new ArrowStreamWriter(output, schema, leaveOpen: true);
            await header.WriteStartAsync(token).ConfigureAwait(false);
        }
        // WriteEndAsync writes the footer and closing magic that make the output readable as an
        // Arrow file.
        await writer.WriteEndAsync(token).ConfigureAwait(false);
        return rows;
    }
}
