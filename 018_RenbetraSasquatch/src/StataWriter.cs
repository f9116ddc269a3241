/*
 * Writes Arrow record batches as a native little-endian Stata DTA 118 or 119 file. Every public
 * overload funnels into AutomaticAsync, which decides whether missing-value conversion needs a
 * preparation pass. With no such pass it goes straight to PathAsync or StreamAsync; otherwise it
 * discovers a plan from the single batch, or captures the whole stream and replays it. PathAsync
 * writes to a temporary sibling file and moves it over the target only on success, while
 * WritePlannedAsync stages output when the destination cannot seek. The core WriteAsync emits the
 * header, the fixed-width rows, the strL region and the labels, then seeks back to patch the row
 * count and the 14-entry offset map.
 */
using System.Buffers;
using System.Buffers.Binary;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// Writes an Arrow Table as a native little-endian Stata DTA 118 or DTA 119 file.
/// </summary>
public static class StataWriter
{
    /// <summary>
    /// Writes an Arrow Table to a Stata DTA 118 or DTA 119 file.
    /// </summary>
    public static ValueTask<StataWriteResult> WriteAsync(string path, DataFrameDescription metadata, RecordBatch batch, StataWriterOptions? options = null, IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checked here because AutomaticAsync takes its schema from whichever of the batch or the
        // stream is non-null, and would otherwise dereference a null stream.
        ArgumentNullException.ThrowIfNull(batch);
        // A non-null path with a null destination makes AutomaticAsync finish through PathAsync;
        // when options are omitted, a default StataWriterOptions is used.
        return AutomaticAsync(path, null, metadata, batch, null, options ?? new StataWriterOptions(), progress, cancellationToken);
    }
    /// <inheritdoc cref="WriteAsync(string,DataFrameDescription,RecordBatch,StataWriterOptions?,IProgress{StataProgress},CancellationToken)"/>
    public static ValueTask<StataWriteResult> WriteAsync(string path, DataFrameDescription metadata, IArrowArrayStream batches, StataWriterOptions? options = null, IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batches);
        return AutomaticAsync(path, null, metadata, null, batches, options ?? new StataWriterOptions(), progress, cancellationToken);
    }
    /// <inheritdoc cref="WriteAsync(string,DataFrameDescription,RecordBatch,StataWriterOptions?,IProgress{StataProgress},CancellationToken)"/>
    public static ValueTask<StataWriteResult> WriteAsync(Stream destination, DataFrameDescription metadata, RecordBatch batch, StataWriterOptions? options = null, IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batch);
        // A null path routes AutomaticAsync to StreamAsync on the caller's stream, which the
        // caller keeps ownership of.
        return AutomaticAsync(null, destination, metadata, batch, null, options ?? new StataWriterOptions(), progress, cancellationToken);
    }
    /// <inheritdoc cref="WriteAsync(string,DataFrameDescription,RecordBatch,StataWriterOptions?,IProgress{StataProgress},CancellationToken)"/>
    public static ValueTask<StataWriteResult> WriteAsync(Stream destination, DataFrameDescription metadata, IArrowArrayStream batches, StataWriterOptions? options = null, IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(batches);
        return AutomaticAsync(null, destination, metadata, null, batches, options ?? new StataWriterOptions(), progress, cancellationToken);
    }

    /// <summary>
    /// Output goes to a temporary file in the target's directory and replaces the target only once
    /// writing has fully succeeded; any failure or cancellation before the move deletes the
    /// temporary file and leaves an existing target untouched.
    /// </summary>
    private static async ValueTask<StataWriteResult> PathAsync(string path, DataFrameDescription metadata, RecordBatch? batch, IArrowArrayStream? batches, StataWriterOptions options, IProgress<StataProgress>? progress, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string target = Path.GetFullPath(path);
        // For a target of /data/out.dta this yields /data/.out.dta.<32 hex digits>.tmp; the GUID
        // avoids collisions, and FileMode.CreateNew makes the open fail rather than reuse an
        // existing file.
        string temporary = Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        bool published = false;
        try
        {
            StataWriteResult result;
            // The temporary output counts against the caller's shared budget when one is given,
            // else against a fresh budget built from the limits, and the same budget is handed on
            // to the plan for its own staging files.
            WriterTemporaryBudget budget = options.SharedBudget ?? new WriterTemporaryBudget(options.Limits);
            using (WriterBudgetedStream output = new(
                new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite,
                    FileShare.None, 65536, FileOptions.Asynchronous),
                budget, options.Limits.MaximumTemporaryBytes))
            {
                // The using block closes the temporary file before File.Move, so the move never
                // races an open handle.
                result = await StreamAsync(output, metadata, batch, batches, options, progress, token, budget).ConfigureAwait(false);
            }
            // A cancellation that arrives after the bytes are written but before publishing still
            // discards the result instead of replacing the target.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, target, true);
            published = true;
            return result;
        }
        finally
        {
            // Runs for every exit path without a successful move; File.Delete does not throw when
            // the file was never created.
            if (!published) File.Delete(temporary);
        }
    }
    /// <summary>
    /// Builds the write plan from the metadata and input schema. When the caller supplied no
    /// numeric promotions, it first measures the actual value ranges of columns flagged for
    /// inference and rebuilds the plan from them.
    /// </summary>
    private static async ValueTask<StataWriteResult> StreamAsync(Stream output, DataFrameDescription metadata, RecordBatch? batch, IArrowArrayStream? batches, StataWriterOptions options, IProgress<StataProgress>? progress, CancellationToken token, WriterTemporaryBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(output);
        if (!output.CanWrite) throw new ArgumentException("Stata output must be writable.", nameof(output));
        token.ThrowIfCancellationRequested();
        StataWritePlan plan = new(metadata, batch?.Schema ?? batches!.Schema, options, budget);
        // The scan runs only when NumericPromotions is null and at least one column asks for range
        // inference; otherwise the plan is written as built.
        if (options.NumericPromotions == null && plan.Columns.Any(column => column.InferNumericRange))
        {
            // The scan is told the total field count and the primary Arrow indexes of the
            // candidate columns only.
            int[] candidates = plan.Columns.Where(column => column.InferNumericRange).Select(column => column.PrimaryIndex).ToArray();
            StataNumericRangeScan scan = new(plan.Schema.FieldsList.Count, candidates);
            // A stream can be read only once, so it is captured into a PreparedWriterInput while
            // scan.Observe sees every batch, and the captured copy is then replayed for the actual
            // write.
            if (batch == null)
            {
                using PreparedWriterInput captured = await WriterInputPreparation.CaptureAsync(
                    metadata, null, batches!, options.Limits,
                    WriterPreparationProgressAdapters.ForStata(progress), token,
                    plan.Budget, scan.Observe).ConfigureAwait(false);
                using IArrowArrayStream replay = captured.OpenReplay();
                // The plan can only be adjusted after the capture has observed every row, which is
                // why Apply follows the capture rather than running per batch.
                plan = scan.Apply(plan);
                return await WritePlannedAsync(output, plan, null, replay, progress, token).ConfigureAwait(false);
            }
            // The single batch is checked against the plan before scanning, so a mismatched schema
            // fails before any range is recorded.
            ValidateBatch(plan, batch);
            scan.Observe(batch, token);
            plan = scan.Apply(plan);
        }
        return await WritePlannedAsync(output, plan, batch, batches, progress, token).ConfigureAwait(false);
    }

    /// <summary>
    /// WriteAsync seeks back to patch the row count and offset map, so a non-seekable destination
    /// is written through a seekable temporary file that is then copied across.
    /// </summary>
    private static async ValueTask<StataWriteResult> WritePlannedAsync(
        Stream output, StataWritePlan plan, RecordBatch? batch,
        IArrowArrayStream? batches, IProgress<StataProgress>? progress,
        CancellationToken token)
    {
        if (output.CanSeek) return await WriteAsync(output, plan, batch, batches, progress, token).ConfigureAwait(false);
        WriterTemporaryFile staged = new(plan.Options.Limits.TemporaryDirectory, plan.Budget,
            plan.Options.Limits.MaximumTemporaryBytes);
        try
        {
            // completeProgress is false so that completion is not reported until the staged bytes
            // have actually reached the destination.
            StataWriteResult result = await WriteAsync(staged.Stream, plan, batch, batches, progress, token, false).ConfigureAwait(false);
            // Rewinds to the start so the entire staged file, header included, is copied.
            staged.Stream.Position = 0;
            await staged.Stream.CopyToAsync(output, token).ConfigureAwait(false);
            await output.FlushAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // Completion is reported here instead of inside WriteAsync, after the copy and flush
            // have succeeded.
            progress?.Report(new StataProgress(StataProgressPhase.Writing, result.RowCount, plan.Metadata.LogicalRowCount));
            token.ThrowIfCancellationRequested();
            return result;
        }
        finally { staged.Dispose(); }
    }
    /// <summary>
    /// Requires a seekable, writable stream, which it truncates and rewrites from position 0. Rows
    /// are packed into a pooled buffer and flushed in chunks, while strL payloads go to a separate
    /// temporary file because their region follows all rows. Once everything is written, the row
    /// count and section offsets are patched in place.
    /// </summary>
    private static async ValueTask<StataWriteResult> WriteAsync(Stream output, StataWritePlan plan, RecordBatch? single, IArrowArrayStream? input, IProgress<StataProgress>? progress, CancellationToken token, bool completeProgress = true)
    {
        StataProgressReporter reporter = new(progress, StataProgressPhase.Writing, plan.Metadata.LogicalRowCount);
        reporter.Start();
        token.ThrowIfCancellationRequested();
        // Holds the 14 section offsets; Header fills the leading entries, and entries 10 to 13 are
        // set below as the strL, label, closing-tag and end positions become known.
        ulong[] map = new ulong[14];
        // Besides the header bytes, Header returns the offsets of the row-count field and the map
        // placeholder, which are rewritten once the final row count and positions are known.
        MemoryStream header = StataWriteMetadata.Header(plan, map, out long rowCountOffset, out long mapOffset);
        try
        {
            using MemoryStream labels = StataWriteMetadata.Labels(plan);
            using WriterTemporaryFile strings = new(plan.Options.Limits.TemporaryDirectory, plan.Budget,
                plan.Options.Limits.MaximumTemporaryBytes);
            // Truncating ensures that a reused stream carries no stale bytes past the new end.
            output.Position = 0;
            output.SetLength(0);
            await header.CopyToAsync(output, token).ConfigureAwait(false);
            // Packs about 64 KiB of rows per write: a RowWidth of 100 gives 655 rows (65,500
            // bytes), a RowWidth above 65,536 gives 1, and a zero width (no columns) also gives 1.
            int rowsPerBuffer = plan.RowWidth == 0 ? 1 : Math.Max(1, 65536 / plan.RowWidth);
            // Holds the 20-byte GSO header: "GSO" (3 bytes), variable (4), observation (8), type
            // (1) and length (4). It is reused at the end as scratch space for the 8-byte row
            // count.
            byte[] stringHeader = new byte[20];
            long rows = 0;
            int buffered = 0;
            bool singleUsed = false;
            // The checked multiply throws on overflow, and Max(1, …) keeps a zero-width plan
            // renting a valid array; the pool may return more bytes than asked, so only buffered *
            // RowWidth bytes are ever written.
            byte[] rowBuffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, checked(rowsPerBuffer * plan.RowWidth)));
            try
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    // Without a stream, the single batch is yielded once and null thereafter,
                    // which ends the loop after one pass.
                    RecordBatch? batch = input != null
                        ? await input.ReadNextRecordBatchAsync(token).ConfigureAwait(false)
                        : singleUsed ? null : single;
                    singleUsed = true;
                    if (batch == null) break;
                    // Batches read from the stream are disposed after use, while a single batch
                    // stays owned by the caller.
                    try
                    {
                    token.ThrowIfCancellationRequested();
                    ValidateBatch(plan, batch);
                    StataWriteValues[] values = new StataWriteValues[plan.Columns.Length];
                    for (int c = 0; c < values.Length; c++) values[c] = new(plan.Columns[c], batch, plan.Mode);
                    // With no columns there is nothing to write per row, but the rows still count
                    // toward the patched row count and the metadata check.
                    if (values.Length == 0)
                    {
                        rows = checked(rows + batch.Length);
                        if (reporter.Enabled) reporter.Intermediate(rows);
                        continue;
                    }
                    for (int row = 0; row < batch.Length; row++)
                    {
                        int rowOffset = buffered * plan.RowWidth;
                        // Clearing matters because the pooled buffer holds old data: it leaves
                        // fixed strings zero-padded (width 10 holding "abc" gives 3 bytes then 7
                        // zeros) and leaves empty strL references as all zeros.
                        Array.Clear(rowBuffer, rowOffset, plan.RowWidth);
                        for (int c = 0; c < values.Length; c++)
                        {
                            StataWriteColumnPlan column = plan.Columns[c];
                            StataWriteValues value = values[c];
                            int target = rowOffset + column.Offset;
                            switch (column.Storage)
                            {
                                case StataStorageType.String or StataStorageType.StrL:
                                    ReadOnlyMemory<byte> bytes = value.Bytes(row);
                                    if (bytes.Length > plan.Options.MaximumValueBytes)
                                        throw new InvalidDataException("String exceeds MaximumValueBytes.");
                                    bool binary = column.Field.DataType.TypeId == ArrowTypeId.Binary;
                                    // Validate the complete UTF-8 sequence, not every byte.
                                    if (!binary)
                                    {
                                        StataWritePlan.Utf8.GetCharCount(bytes.Span);
                                        if (bytes.Span.Contains((byte)0))
                                            throw new ArgumentException("Stata text cannot contain an embedded NUL; use Binary input.");
                                    }
                                    // A fixed str column stores its bytes inline; this check also
                                    // rejects a NUL inside Binary data, which strL columns accept.
                                    if (column.Storage == StataStorageType.String)
                                    {
                                        if (bytes.Length > column.Width || bytes.Span.Contains((byte)0))
                                            throw new InvalidDataException("Value exceeds fixed-string width or contains an embedded NUL.");
                                        bytes.Span.CopyTo(rowBuffer.AsSpan(target, column.Width));
                                    }
                                    // Shared Stata NULL occupies v=0,o=0 and writes no payload.
                                    else if (bytes.Length != 0 || binary)
                                    {
                                        // The check is >= because the terminator adds a byte, so
                                        // text of exactly MaximumValueBytes would be stored as
                                        // MaximumValueBytes + 1.
                                        if (!binary && bytes.Length >= plan.Options.MaximumValueBytes)
                                            throw new InvalidDataException("Text strL including its terminator exceeds MaximumValueBytes.");
                                       // Release 118 keeps the variable number in 2 bytes and
                                       // leaves 6 bytes for the observation, so the cap is 2^48-1.
                                       // Release 119 uses 3 and 5 bytes, so the cap is 2^40-1. The
                                       // observation written is rows + 1, so rows must stay below
                                       // the cap.
                                       ulong maximum = plan.Release == 118 ? 281474976710655UL : 1099511627775UL;
                                        if ((ulong)rows >= maximum)
                                            throw new NotSupportedException("Observation index exceeds this release's strL reference range.");
                                        // The variable number takes 2 bytes in release 118 and 3
                                        // in release 119, with the observation filling the rest of
                                        // the 8 bytes.
                                        int variableWidth = plan.Release == 118 ? 2 : 3;
                                        // Both numbers are 1-based: the variable is the plan
                                        // column position c + 1 and the observation is rows + 1.
                                        // For example, the third column on the first row in 118
                                        // gives 03 00 then 01 00 00 00 00 00.
                                        WriteReference(rowBuffer.AsSpan(target, 8), checked((uint)(c + 1)), checked((ulong)(rows + 1)), variableWidth);
                                        "GSO"u8.CopyTo(stringHeader);
                                        BinaryPrimitives.WriteUInt32LittleEndian(stringHeader.AsSpan(3), checked((uint)(c + 1)));
                                        BinaryPrimitives.WriteUInt64LittleEndian(stringHeader.AsSpan(7), checked((ulong)(rows + 1)));
                                        // 129 marks binary payloads and 130 marks text payloads
                                        // stored with a trailing NUL.
                                        stringHeader[15] = binary ? (byte)129 : (byte)130;
                                        // The length counts the terminator for text, so "abc" is
                                        // recorded as 4, while a binary payload records its exact
                                        // byte count.
                                        BinaryPrimitives.WriteUInt32LittleEndian(stringHeader.AsSpan(16), checked((uint)(bytes.Length + (binary ? 0 : 1))));
                                        // The header and payload go to the strL temporary file in
                                        // row order, and the whole file is copied after </data>.
                                        await strings.Stream.WriteAsync(stringHeader, token).ConfigureAwait(false);
                                        await strings.Stream.WriteAsync(bytes, token).ConfigureAwait(false);
                                        if (!binary)
                                        {
                                            // Byte 0 is reused as a lone zero terminator; the next
                                            // strL copies "GSO" back over it before the header is
                                            // written again.
                                            stringHeader[0] = 0;
                                            await strings.Stream.WriteAsync(stringHeader.AsMemory(0, 1), token).ConfigureAwait(false);
                                        }
                                    }
                                    break;
                                default:
                                    value.Numeric(row, rowBuffer.AsSpan(target, column.Width));
                                    break;
                            }
                        }
                        rows = checked(rows + 1);
                        // A full buffer is written in one call and filling restarts at offset 0.
                        if (++buffered == rowsPerBuffer)
                        {
                            await output.WriteAsync(rowBuffer.AsMemory(0, buffered * plan.RowWidth), token).ConfigureAwait(false);
                            buffered = 0;
                        }
                        // Every 1024 rows (when the low ten bits are zero), cancellation is
                        // checked and progress is reported.
                        if ((rows & 1023) == 0)
                        {
                            token.ThrowIfCancellationRequested();
                            if (reporter.Enabled) reporter.Intermediate(rows);
                        }
                    }
                    }
                    finally { if (input != null) batch.Dispose(); }
                }
                // A declared row count must match the rows actually read across all batches;
                // otherwise the file is rejected before the header is patched.
                if (plan.Metadata.HasKnownRowCount && rows != plan.Metadata.LogicalRowCount)
                    throw new ArgumentException($"Arrow input contains {rows} rows; metadata declares {plan.Metadata.LogicalRowCount}.");
                // Flushes the last partial buffer, for example 300 rows when rowsPerBuffer is 655.
                if (buffered != 0) await output.WriteAsync(rowBuffer.AsMemory(0, buffered * plan.RowWidth), token).ConfigureAwait(false);
            }
            finally { ArrayPool<byte>.Shared.Return(rowBuffer); }
            // Close the row region before emitting the strL region.
            await output.WriteAsync("</data>"u8.ToArray(), token).ConfigureAwait(false);
            // map[10] is the start of <strls>, captured after </data> is written and before the
            // tag.
            map[10] = (ulong)output.Position;
            await output.WriteAsync("<strls>"u8.ToArray(), token).ConfigureAwait(false);
            // The strL file was written sequentially, so it must be rewound before its contents
            // are copied out.
            strings.Stream.Position = 0;
            await strings.Stream.CopyToAsync(output, token).ConfigureAwait(false);
            await output.WriteAsync("</strls>"u8.ToArray(), token).ConfigureAwait(false);
            // map[11] is where the label section begins, map[12] is where </stata_dta> begins, and
            // map[13] is the end of the file.
            map[11] = (ulong)output.Position;
            await labels.CopyToAsync(output, token).ConfigureAwait(false);
            map[12] = (ulong)output.Position;
            await output.WriteAsync("</stata_dta>"u8.ToArray(), token).ConfigureAwait(false);
            map[13] = (ulong)output.Position;
            long end = output.Position;
            // Seeks back to overwrite the placeholder row count with the real 8-byte little-endian
            // count.
            output.Position = rowCountOffset;
            BinaryPrimitives.WriteInt64LittleEndian(stringHeader, rows);
            await output.WriteAsync(stringHeader.AsMemory(0, 8), token).ConfigureAwait(false);
            // Overwrites the map placeholder with all 14 offsets, 8 bytes each in little-endian
            // order.
            output.Position = mapOffset;
            byte[] mapBytes = new byte[14 * 8];
            for (int i = 0; i < map.Length; i++) BinaryPrimitives.WriteUInt64LittleEndian(mapBytes.AsSpan(i * 8), map[i]);
            await output.WriteAsync(mapBytes, token).ConfigureAwait(false);
            // Restores the position to the end of the file, so a caller's stream is left
            // positioned after the written data.
            output.Position = end;
            await output.FlushAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            if (completeProgress) reporter.Complete(rows);
            token.ThrowIfCancellationRequested();
            // Diagnostics are copied into a read-only array; without a conversion plan, the result
            // carries a default Stata report with empty lists.
            return new(plan.Release, rows, Array.AsReadOnly(plan.Diagnostics.ToArray())) { Conversion = plan.Options.ConversionPlan?.Report ?? new(WriterMissingTarget.Stata, [], [], true) };
        }
        finally { header.Dispose(); }
    }
    /// <summary>
    /// Every batch must match the plan schema exactly: the same column count, a schema whose field
    /// list agrees with its column count, equal schema metadata, and field-by-field type and
    /// nullability.
    /// </summary>
    private static void ValidateBatch(StataWritePlan plan, RecordBatch batch)
    {
        if (batch.ColumnCount != plan.Schema.FieldsList.Count
               || batch.Schema.FieldsList.Count != batch.ColumnCount
                || !WriterSchemaValidation.SameMetadata(plan.Schema.Metadata,
                    batch.Schema.Metadata))
            throw new ArgumentException("Arrow batch schema changes within the input stream.");
        for (int c = 0; c < batch.ColumnCount; c++)
        {
            Field expected = plan.Schema.GetFieldByIndex(c), actual = batch.Schema.GetFieldByIndex(c);
            // Every type and nullability contract must match exactly.
            if (!WriterSchemaValidation.SameField(expected, actual))
                throw new ArgumentException("Arrow batch fields change within the input stream.");
        }
    }
    // Stata strL references are little-endian numbers with V in the first
    // variableWidth bytes and O in the rest of the eight-byte field.
    private static void WriteReference(Span<byte> bytes, uint variable, ulong row, int variableWidth)
    {
        // Byte i of the variable takes bits 8i to 8i+7, and the remaining bytes take the row the
        // same way, so wider values lose their high bits.
        for (int i = 0; i < variableWidth; i++) bytes[i] = (byte)(variable >> (8 * i));
        for (int i = variableWidth; i < 8; i++) bytes[i] = (byte)(row >> (8 * (i - variableWidth)));
    }
    /// <summary>Builds a reusable disposition before opening a path destination.</summary>
    public static ValueTask<PreparedWriterPlan> PrepareAsync(PreparedWriterInput input, StataWriterOptions? options = null, IProgress<WriterPreparationProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        // Validates against the Stata target, which the automatic path skips because it writes
        // immediately after preparing.
        return WriterPlanPreparation.PrepareAsync(input, WriterMissingTarget.Stata, options ?? new StataWriterOptions(), progress, cancellationToken, validateTarget: true);
    }
    /// <summary>Replays rows already captured by <see cref="PrepareAsync"/>.</summary>
    public static async ValueTask<StataWriteResult> WriteAsync(string path, PreparedWriterInput input, PreparedWriterPlan plan, IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        // Rejects a plan that does not belong to this input or target before any file is created.
        plan.Validate(input, WriterMissingTarget.Stata);
        // The timestamp is captured from the input metadata, so the replayed write uses the
        // prepared options as they stand at this point.
        StataWriterOptions options = ((StataWriterOptions)plan.Options).CaptureTimestamp(input.Metadata);
        IArrowArrayStream replay = input.OpenReplay();
        // The replay stream is disposed only after PathAsync finishes reading it, whether that
        // write succeeds or fails.
        try { return await PathAsync(path, input.Metadata, null, replay, options, progress, cancellationToken).ConfigureAwait(false); }
        finally { replay?.Dispose(); }
    }
    /// <summary>Replays rows already captured by <see cref="PrepareAsync"/>.</summary>
    public static async ValueTask<StataWriteResult> WriteAsync(Stream destination, PreparedWriterInput input, PreparedWriterPlan plan, IProgress<StataProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(plan);
        plan.Validate(input, WriterMissingTarget.Stata);
        StataWriterOptions options = ((StataWriterOptions)plan.Options).CaptureTimestamp(input.Metadata);
        IArrowArrayStream replay = input.OpenReplay();
        try { return await StreamAsync(destination, input.Metadata, null, replay, options, progress, cancellationToken).ConfigureAwait(false); }
        finally { replay?.Dispose(); }
    }
    /// <summary>
    /// Chooses the cheapest route. If no conversion is needed, or a conversion plan was given, it
    /// writes directly. If the metadata alone settles the conversion, it writes with those declared
    /// options. A single batch is scanned in place, since it can be read twice, and a stream is
    /// captured and replayed.
    /// </summary>
    private static async ValueTask<StataWriteResult> AutomaticAsync(
        string? path, Stream? destination, DataFrameDescription metadata,
        RecordBatch? single, IArrowArrayStream? batches,
        StataWriterOptions options, IProgress<StataProgress>? progress,
        CancellationToken token)
    {
        // Options are rebuilt on a snapshot of the limits before anything else reads them.
        options = options.WithResources(options.Limits.Snapshot());
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(options.MissingValueConversion);
        options = options.CaptureTimestamp(metadata);

        Schema inputSchema = single?.Schema ?? batches!.Schema;
        IReadOnlyDictionary<int, int> columns = WriterPlanPreparation
            .ResolveStrictMissingColumns(metadata, inputSchema,
                options.MissingValueConversion,
                options.MissingValueConversion.MissingColumns);
        // The resolver hands back the same dictionary when nothing changes, so options are rebuilt
        // only when the resolved column pairs differ.
        if (!ReferenceEquals(columns, options.MissingValueConversion.MissingColumns))
            options = WithMissingColumns(options, columns);
        // A fully declared disposition needs no conversion: one pass is the
        // only automatic stream-reading pass.
        if (options.ConversionPlan != null || !WriterPlanPreparation.NeedsConversion(
            metadata, inputSchema, WriterMissingTarget.Stata,
            options.MissingValueConversion,
            options.MissingValueConversion.MissingColumns))
        {
            return path != null
                ? await PathAsync(path, metadata, single, batches, options, progress, token).ConfigureAwait(false)
                : await StreamAsync(destination!, metadata, single, batches, options, progress, token).ConfigureAwait(false);
        }
        // Checked before preparation starts, so an unwritable stream fails without consuming the
        // input.
        if (destination != null && !destination.CanWrite)
            throw new ArgumentException("The destination must be writable.", nameof(destination));
        WriterTemporaryBudget automaticBudget = new(options.Limits);
        // A null result means the conversion cannot be settled from metadata and the schema, so
        // the data itself must be examined.
        StataWriterOptions? declared = (StataWriterOptions?)WriterPlanPreparation
            .TryPrepareDeclared(metadata, inputSchema, WriterMissingTarget.Stata,
                options, automaticBudget, token);
        if (declared != null)
        {
            return path != null
                ? await PathAsync(path, metadata, single, batches, declared, progress, token).ConfigureAwait(false)
                : await StreamAsync(destination!, metadata, single, batches, declared, progress, token).ConfigureAwait(false);
        }

        IProgress<WriterPreparationProgress>? preparation = WriterPreparationProgressAdapters.ForStata(progress);
        if (single != null)
        {
            // DTA's numeric types are fixed; signal columns without declared
            // ranges promote so their true domains survive the narrow numerics.
            StataNumericRangeScan? numericRanges = StataNumericRangeScan.ForDiscovery(
                metadata, inputSchema, options);
            (WriterMissingPlan missing, int[] primitiveColumns) = await WriterPlanPreparation
                .DiscoverAsync(metadata, inputSchema, single, null,
                    WriterMissingTarget.Stata, options, automaticBudget,
                    preparation, options.Limits.MaximumRowBytes, token,
                    collectRepresentationIssues: false, numericRanges: numericRanges)
                .ConfigureAwait(false);
            // Discovery reports whether every missing value can be represented, and throws with
            // its report when any cannot.
            if (!missing.CanWrite) throw new MissingValueConversionException(missing.Report);
            StataWriterOptions prepared = (StataWriterOptions)WriterPreparedOptions
                .Create(metadata, inputSchema, options,
                    missing, primitiveColumns, automaticBudget);
            // Promotions found by the range scan during discovery are attached to the prepared
            // options.
            if (numericRanges != null)
                prepared = prepared.WithNumericPromotions(numericRanges.Promote);
            return path != null
                ? await PathAsync(path, metadata, single, null, prepared, progress, token).ConfigureAwait(false)
                : await StreamAsync(destination!, metadata, single, null, prepared, progress, token).ConfigureAwait(false);
        }

        using PreparedWriterInput input = await WriterInputPreparation.PrepareAsync(
            metadata, batches!, options.Limits,
            preparation, token).ConfigureAwait(false);
        // The stream is captured first, and the plan is built from that capture; the public replay
        // overloads then write it, reading the capture a second time.
        PreparedWriterPlan plan = await WriterPlanPreparation.PrepareAsync(input,
            WriterMissingTarget.Stata, options,
            preparation, token, validateTarget: false).ConfigureAwait(false);
        return path != null
            ? await WriteAsync(path, input, plan, progress, token).ConfigureAwait(false)
            : await WriteAsync(destination!, input, plan, progress, token).ConfigureAwait(false);
    }
    /// <summary>
    /// Copies the listed option properties and replaces only the missing-column pairs; any property
    /// not listed takes the default of a new StataWriterOptions, and the timestamp state is copied
    /// from the source.
    /// </summary>
    private static StataWriterOptions WithMissingColumns(StataWriterOptions source, IReadOnlyDictionary<int, int> pairs) =>
        new StataWriterOptions()
        {
            InputMode = source.InputMode,
            Release = source.Release,
            Definition = source.Definition,
            ConversionPlan = source.ConversionPlan,
            SharedBudget = source.SharedBudget,
            MaximumValueBytes = source.MaximumValueBytes,
            BusinessCalendars = source.BusinessCalendars,
            LeapSeconds = source.LeapSeconds,
            TimestampClock = source.TimestampClock,
            Resources = source.Limits,
            MissingValueConversion = source.MissingValueConversion.WithMissingColumns(pairs)
        }.WithTimestampState(source);
}
