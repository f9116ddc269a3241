/*
 * Encodes Arrow record batches as SPSS system (.sav/.zsav) or portable (.por) output, either to a
 * path or to a caller's stream. Each public entry point goes through AutomaticAsync, which decides
 * whether missing-value conversion needs a separate preparation step, then hands off to PathAsync
 * (write a hidden temporary file, then rename it) or StreamAsync. Both build an SpssWritePlan and
 * call RunAsync. RunAsync runs an optional inference pass that measures character widths, spooling
 * streamed input to Arrow IPC so it can be read again. It then fixes the row geometry and runs the
 * writing pass. The binary writer patches row counts into the header after the data is written, so
 * it always works on a seekable stream, staging output in a temporary when the destination cannot
 * seek.
 */
using System.Buffers;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;
using System.Diagnostics;

namespace Renbetra.Sasquatch;

/// <summary>Writes a schema-complete logical Arrow batch as .SAV, .ZSAV or .POR.</summary>
/// <remarks>Reads and infers every source batch before emitting any output bytes.</remarks>
public static class SpssWriter
{
    /// <summary>Writes an SPSS file to disk, encoding from the destination's start.</summary>
    public static ValueTask<SpssWriteResult> WriteAsync(string path, DataFrameDescription metadata, RecordBatch batch, SpssWriterOptions options = null, IProgress<SpssProgress> progress = null, CancellationToken cancellationToken = default) { ArgumentNullException.ThrowIfNull(batch); return AutomaticAsync(path, null, metadata, batch, null, options ?? new(), progress, cancellationToken); }
    /// <summary>Writes an SPSS file from an Arrow stream of record batches.</summary>
    public static ValueTask<SpssWriteResult> WriteAsync(string path, DataFrameDescription metadata, IArrowArrayStream batches, SpssWriterOptions options = null, IProgress<SpssProgress> progress = null, CancellationToken cancellationToken = default) { ArgumentNullException.ThrowIfNull(batches); return AutomaticAsync(path, null, metadata, null, batches, options ?? new(), progress, cancellationToken); }
    /// <summary>Writes an SPSS file to a writable stream, staging it when the stream cannot seek.</summary>
    public static ValueTask<SpssWriteResult> WriteAsync(Stream destination, DataFrameDescription metadata, RecordBatch batch, SpssWriterOptions options = null, IProgress<SpssProgress> progress = null, CancellationToken cancellationToken = default) { ArgumentNullException.ThrowIfNull(batch); return AutomaticAsync(null, destination, metadata, batch, null, options ?? new(), progress, cancellationToken); }
    /// <summary>Writes an SPSS stream from an Arrow replay stream.</summary>
    public static ValueTask<SpssWriteResult> WriteAsync(Stream destination, DataFrameDescription metadata, IArrowArrayStream batches, SpssWriterOptions options = null, IProgress<SpssProgress> progress = null, CancellationToken cancellationToken = default) { ArgumentNullException.ThrowIfNull(batches); return AutomaticAsync(null, destination, metadata, null, batches, options ?? new(), progress, cancellationToken); }

    /// <summary>
    /// Validates the path and builds the plan and budget before any file exists, so a bad schema or
    /// option fails without creating anything on disk.
    /// </summary>
    static async ValueTask<SpssWriteResult> PathAsync(string path, DataFrameDescription metadata, RecordBatch single, IArrowArrayStream batches, SpssWriterOptions options, IProgress<SpssProgress> progress, CancellationToken token)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        token.ThrowIfCancellationRequested();
        SpssWritePlan plan = new(metadata, single?.Schema ?? batches.Schema, options, token);
        SpssWriteBudget budget = new(options.Limits.MaximumTemporaryBytes, options.SharedBudget);
        // Building the temporary name from the full path keeps it in the target's own directory.
        // For example, /data/out.sav becomes /data/.out.sav.<32 hex digits>.tmp, so the final
        // File.Move stays within one directory.
        string target = Path.GetFullPath(path);
        string temporary = Path.Combine(Path.GetDirectoryName(target), "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        bool published = false;
        try
        {
            SpssWriteResult result;
            // CreateNew throws if the temporary name already exists, and FileShare.None keeps
            // other openers out while the file is half written. A FileStream can seek, so RunAsync
            // never stages here.
            FileStreamOptions optionsFlags = new() { Mode = FileMode.CreateNew, Access = FileAccess.ReadWrite, Share = FileShare.None, BufferSize = 65536, Options = FileOptions.Asynchronous };
            // The using block closes the temporary file before the move below; renaming a file
            // that is still open could fail or publish unflushed bytes.
            using (SpssBudgetedStream output = new(new FileStream(temporary, optionsFlags), budget)) result = await RunAsync(output, plan, single, batches, budget, progress, token).ConfigureAwait(false);
            // A cancellation that arrives after encoding but before the rename still discards the
            // output instead of replacing the target.
            token.ThrowIfCancellationRequested();
            // Replaces any existing target, so a partial or failed write never reaches the final
            // name.
            File.Move(temporary, target, overwrite: true);
            // Set only after a successful move, so the finally block deletes the temporary on
            // every failure or cancellation path and leaves it alone once renamed.
            published = true;
            return result;
        }
        finally { if (!published) File.Delete(temporary); }
    }

    /// <summary>
    /// Stream variant: the destination stays owned by the caller and is never disposed here. The
    /// writability check runs before any plan or budget work.
    /// </summary>
    static async ValueTask<SpssWriteResult> StreamAsync(Stream destination, DataFrameDescription metadata, RecordBatch single, IArrowArrayStream batches, SpssWriterOptions options, IProgress<SpssProgress> progress, CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new ArgumentException("SPSS output must be writable.", nameof(destination));
        token.ThrowIfCancellationRequested();
        SpssWritePlan plan = new(metadata, single?.Schema ?? batches.Schema, options, token);
        SpssWriteBudget budget = new(options.Limits.MaximumTemporaryBytes, options.SharedBudget);
        return await RunAsync(destination, plan, single, batches, budget, progress, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs the whole encode against one destination and returns the result with its diagnostics
    /// and column-name mappings. The two temporaries are disposed in reverse order of creation by
    /// the nested finally blocks.
    /// </summary>
    static async ValueTask<SpssWriteResult> RunAsync(Stream destination, SpssWritePlan plan, RecordBatch single, IArrowArrayStream input, SpssWriteBudget budget, IProgress<SpssProgress> progress, CancellationToken token)
    {
        // A spool is needed only when inference must read the data twice and the data comes from a
        // stream; a single RecordBatch stays in memory and can simply be read again.
        SpssWriteTemporary spool = plan.NeedsInference && input is not null ? new(plan.Options.Limits.TemporaryDirectory, budget) : null;
        try
        {
            // Both writers rewind and truncate their output, and the binary writer seeks back to
            // patch counts. A non-seekable destination therefore gets a seekable temporary that is
            // copied out at the end.
            SpssWriteTemporary staging = destination.CanSeek ? null : new(plan.Options.Limits.TemporaryDirectory, budget);
            try
            {
                using SpssWriteScratch scratch = new(plan.Options.Limits.MaximumWorkingBytes);
                // Inference must finish before FinishGeometry, because the character widths it
                // accepts decide column offsets and RowWidth. ReserveOutput then sizes the working
                // buffers from that final geometry.
                if (plan.NeedsInference) await InferAsync(plan, single, input, spool?.Stream, scratch, progress, token).ConfigureAwait(false);
                plan.FinishGeometry();
                scratch.ReserveOutput(plan.OutputWorkingBytes);
                using ArrowStreamReader replay = spool is null ? null : new(spool.Stream, leaveOpen: true);
                // The writers target the staging stream when there is one; otherwise they target
                // the destination directly.
                Stream output = staging?.Stream ?? destination;
                // With inference the writing phase is pass 2 of 2, otherwise pass 1 of 1.
                // InferAsync reports itself as pass 1 of 2.
                WriteProgress reporter = new(progress, SpssProgressPhase.Writing, plan.NeedsInference ? 2 : 1, plan.NeedsInference ? 2 : 1, plan.Metadata.LogicalRowCount);
                // Replay supersedes the original stream because that stream was already drained
                // during inference. For a single batch both are null, and the writers fall back to
                // `single`.
                long rows = plan.IsPortable
                    ? await WritePortableAsync(output, plan, single, replay ?? input, scratch, reporter, token).ConfigureAwait(false)
                    : await WriteAsync(output, plan, single, replay ?? input, budget, scratch, reporter, token).ConfigureAwait(false);
                // The byte count is taken from the stream the writers used, before any staging
                // copy, so it is the encoded file's length either way.
                long bytes = output.Length;
                // The staged bytes are copied to the destination from position 0 only after
                // encoding has fully succeeded, so a failed encode writes nothing to a
                // non-seekable destination.
                if (staging is not null) { staging.Stream.Position = 0; await staging.Stream.CopyToAsync(destination, token).ConfigureAwait(false); }
                await destination.FlushAsync(token).ConfigureAwait(false);
                // NullStrings is counted during the writing pass, so this diagnostic can only be
                // built after both writers have returned.
                foreach (SpssWriteColumnPlan column in plan.Columns) if (column.NullStrings != 0) plan.Diagnostics.Add(new("NullStringWrittenAsBlank",
                    "Null values in '" + column.Field.Name + "' were written as blanks; missing definitions were not changed.", null, column.NullStrings));
                plan.AddPortableDiagnostics();
                // Diagnostics are reported only after the output is flushed. Cancellation between
                // reports stops the loop before the result is returned.
                foreach (SpssDiagnostic diagnostic in plan.Diagnostics) { token.ThrowIfCancellationRequested(); plan.Options.Diagnostics?.Report(diagnostic); }
                token.ThrowIfCancellationRequested();
                reporter.Complete(rows, bytes);
                token.ThrowIfCancellationRequested();
                // When no conversion plan was supplied, Conversion is an empty SPSS report with
                // its final flag set to true instead of null.
                return new(plan.Options.Format, plan.Compression, rows, Array.AsReadOnly(plan.Diagnostics.ToArray())) { ColumnNames = Array.AsReadOnly(plan.Columns.Select(column => new SpssColumnNameMapping(column.Metadata.SourceIndex, column.PrimaryIndex, column.Field.Name, column.ShortName)).ToArray()), Conversion = plan.Options.ConversionPlan?.Report ?? new MissingValueConversionReport(WriterMissingTarget.Spss, Array.Empty<MissingValueColumnReport>(), Array.Empty<MissingValueConversionIssue>(), true) };
            }
            finally { staging?.Dispose(); }
        }
        finally { spool?.Dispose(); }
    }

    /// <summary>
    /// First pass: validates every batch, feeds each character value's byte length to its column,
    /// and copies streamed batches into the spool as Arrow IPC for the writing pass.
    /// </summary>
    static async ValueTask InferAsync(SpssWritePlan plan, RecordBatch single, IArrowArrayStream input, Stream spool, SpssWriteScratch scratch, IProgress<SpssProgress> progress, CancellationToken token)
    {
        // Reported as pass 1 of 2 in the PreparingWrite phase, matching the pass numbers RunAsync
        // gives the writing phase.
        WriteProgress reporter = new(progress, SpssProgressPhase.PreparingWrite, 1, 2, plan.Metadata.LogicalRowCount);
        reporter.Start();
        token.ThrowIfCancellationRequested();
        // Change counting on the portable encoding is off while values are only being measured. It
        // is turned back on below once the pass completes.
        if (plan.Encoding is SpssPorEncoding por) por.CountChanges = false;
        // The IPC writer exists only when RunAsync created a spool, that is, for streamed input.
        // leaveOpen keeps the spool alive for the replay reader.
        ArrowStreamWriter ipc = spool is null ? null : new(spool, plan.Schema, leaveOpen: true);
        try
        {
            if (ipc is not null) await ipc.WriteStartAsync(token).ConfigureAwait(false);
            long rows = 0;
            bool singleUsed = false;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                // With a single batch the first iteration returns it and every later one returns
                // null, because singleUsed is set after the first read. A stream is read until it
                // returns null.
                RecordBatch batch = input is null ? (singleUsed ? null : single) : await input.ReadNextRecordBatchAsync(token).ConfigureAwait(false);
                singleUsed = true;
                if (batch is null) break;
                try
                {
                    plan.ValidateBatch(batch);
                    InferBatch(plan, batch, scratch, token);
                    if (ipc is not null) await ipc.WriteRecordBatchAsync(batch, token).ConfigureAwait(false);
                    // Checked addition turns a row-count overflow into an exception rather than a
                    // negative total.
                    rows = checked(rows + batch.Length);
                    reporter.Intermediate(rows, spool?.Length ?? 0);
                }
                finally { if (input is not null) batch.Dispose(); }
            }
            // Ending the IPC stream and rewinding to 0 lets RunAsync's ArrowStreamReader replay
            // the spool from its first message.
            if (ipc is not null)
            {
                await ipc.WriteEndAsync(token).ConfigureAwait(false);
                await spool.FlushAsync(token).ConfigureAwait(false);
                spool.Position = 0;
            }
            token.ThrowIfCancellationRequested();
            if (plan.Encoding is SpssPorEncoding commitPor) commitPor.CountChanges = true;
            reporter.Complete(rows, spool?.Length ?? 0);
            token.ThrowIfCancellationRequested();
        }
        finally { ipc?.Dispose(); }
    }

    /// <summary>
    /// Only character columns are visited; numeric slots have a fixed 8-byte width and need no
    /// inference.
    /// </summary>
    static void InferBatch(SpssWritePlan plan, RecordBatch batch, SpssWriteScratch scratch, CancellationToken token)
    {
        foreach (SpssWriteColumnPlan column in plan.Columns) if (column.IsCharacter)
        {
            SpssWriteValues values = new(plan, column, batch);
            // The (row & 1023) == 0 test checks cancellation at rows 0, 1024, 2048 and so on,
            // keeping the check off the per-value path.
            for (int row = 0; row < batch.Length; row++) { if ((row&1023)==0) token.ThrowIfCancellationRequested(); ReadOnlySpan<byte> bytes = values.Character(row, scratch, out _); column.AcceptWidth(bytes.Length); }
        }
    }

    /// <summary>
    /// Binary writing pass. The dictionary is built in memory first, and its extended-count
    /// position is recorded, because the row total is known only after the last batch.
    /// </summary>
    static async ValueTask<long> WriteAsync(Stream output, SpssWritePlan plan, RecordBatch single, IArrowArrayStream input, SpssWriteBudget budget, SpssWriteScratch scratch, WriteProgress reporter, CancellationToken token)
    {
        using MemoryStream dictionary = SpssWriteDictionary.Build(plan, out long extendedCountOffset, token);
        reporter.Start();
        token.ThrowIfCancellationRequested();
        // Rewinding and truncating clears anything already in a reused seekable destination before
        // the dictionary bytes go in at offset 0.
        output.Position = 0;
        output.SetLength(0);
        await dictionary.CopyToAsync(output, token).ConfigureAwait(false);
        using SpssWriteData data = new(output, plan, budget);
        await data.StartAsync(token).ConfigureAwait(false);
        // About 64 KiB of rows go in each chunk. With RowWidth 40 that is 65536 / 40 = 1638 rows
        // in a 65520-byte buffer. A row wider than 65536 gives 0, clamped to 1, and RowWidth 0
        // also yields 1.
        int rowsPerBuffer = plan.RowWidth == 0 ? 1 : Math.Max(1, checked(65536 / plan.RowWidth));
        // The pool may return a larger array; only the first count * RowWidth bytes are filled and
        // written for each chunk.
        byte[] rowsBuffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, checked(rowsPerBuffer * plan.RowWidth)));
        long rows = 0;
        bool singleUsed = false;
        try
        {
            while (true)
            {
                token.ThrowIfCancellationRequested();
                RecordBatch batch = input is null ? (singleUsed ? null : single) : await input.ReadNextRecordBatchAsync(token).ConfigureAwait(false);
                singleUsed = true;
                if (batch is null) break;
                try
                {
                    plan.ValidateBatch(batch);
                    // Bindings are rebuilt for every batch, because each SpssWriteValues is bound
                    // to one batch's arrays.
                    SpssWriteValues[] bindings = new SpssWriteValues[plan.Columns.Length];
                    for (int i=0;i<bindings.Length;i++) bindings[i] = new(plan, plan.Columns[i], batch);
                    // `start` advances by whole chunks; the last chunk of a batch holds the
                    // remainder. For example, 4000 rows at 1638 rows per chunk give 1638, 1638 and
                    // 724.
                    for (int start=0; start<batch.Length; )
                    {
                            token.ThrowIfCancellationRequested();
                            int count = Math.Min(rowsPerBuffer, batch.Length - start), bytes = checked(count*plan.RowWidth);
                            FillRows(plan, bindings, start, count, rowsBuffer, scratch, token);
                            await data.WriteRowsAsync(rowsBuffer.AsMemory(0, bytes), token).ConfigureAwait(false);
                            rows = checked(rows + count);
                            start += count;
                            reporter.Intermediate(rows, output.Position);
                    }
                }
                finally { if (input is not null) batch.Dispose(); }
            }
            // The data section is completed before the counts are patched, so the stream's final
            // length and position are settled first.
            await data.CompleteAsync(token).ConfigureAwait(false);
            // Both counts are encoded together into 12 bytes. The first 4 go into the 32-bit
            // case-count field at offset 80 of the .sav header, the other 8 at the offset recorded
            // while the dictionary was built.
            byte[] counts = new byte[12];
            SpssWriteDictionary.EncodeCounts(counts.AsSpan(0,4), counts.AsSpan(4), rows);
            long end = output.Position;
            output.Position = 80;
            await output.WriteAsync(counts.AsMemory(0,4), token).ConfigureAwait(false);
            output.Position = extendedCountOffset;
            await output.WriteAsync(counts.AsMemory(4), token).ConfigureAwait(false);
            // Returning to the end keeps the position, and so the Length RunAsync reads, at the
            // true end of the file.
            output.Position = end;
            await output.FlushAsync(token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            return rows;
        }
        finally { ArrayPool<byte>.Shared.Return(rowsBuffer); }
    }

    /// <summary>
    /// Fills `count` fixed-width rows into the buffer, starting at batch row `start`, using each
    /// column's Offset and segment layout from the plan.
    /// </summary>
    static void FillRows(SpssWritePlan plan, SpssWriteValues[] bindings, int start, int count, byte[] output, SpssWriteScratch scratch, CancellationToken token)
    {
        int total = checked(count * plan.RowWidth);
        // Pre-filling with spaces gives blank padding to every character byte left unwritten;
        // numeric slots are overwritten in full.
        Span<byte> span = output.AsSpan(0, total); span.Fill((byte)' ');
        for (int row=0; row<count; row++)
        {
            if ((row&1023)==0) token.ThrowIfCancellationRequested();
            // Example: with RowWidth 24, row 2 of the chunk begins at byte 48, and each column
            // writes at 48 plus its Offset.
            int base0 = checked(row * plan.RowWidth);
            for (int column=0;column<bindings.Length;column++)
            {
                // On very wide rows, cancellation is also checked every 4096 columns, not only
                // once every 1024 rows.
                if (column!=0 && (column&4095)==0) token.ThrowIfCancellationRequested();
                SpssWriteColumnPlan target = plan.Columns[column];
                if (!target.IsCharacter) bindings[column].Numeric(start+row, span.Slice(base0+target.Offset, 8));
                else
                {
                    // A value longer than the column's Width aborts the write instead of being
                    // truncated; in practice this catches data that did not go through inference.
                    ReadOnlySpan<byte> bytes = bindings[column].Character(start+row, scratch, out bool nullString); if (bytes.Length>target.Width) throw new ArgumentException("'" + target.Field.Name + "' exceeds its declared SPSS width.");
                    if (nullString) target.NullStrings = checked(target.NullStrings+1);
                    // The value is poured into the segments in order, and each takes at most its
                    // own width. For example, 10 bytes across segments of widths 8 and 8 put 8
                    // bytes in the first and 2 in the second, and the remaining 6 stay spaces.
                    foreach (SpssWriteSegment segment in target.Segments) { int copy=Math.Min(bytes.Length,segment.Width); bytes[..copy].CopyTo(span.Slice(base0+segment.Offset,copy)); bytes=bytes[copy..]; }
                }
            }
        }
    }

    /// <summary>
    /// Portable writing pass. The dictionary and then one variable-length text record per row go
    /// through SpssPorOutput, and counts are never patched afterwards.
    /// </summary>
    static async ValueTask<long> WritePortableAsync(Stream output, SpssWritePlan plan, RecordBatch single, IArrowArrayStream input, SpssWriteScratch scratch, WriteProgress reporter, CancellationToken token)
    {
        using MemoryStream dictionary = SpssPorWriteDictionary.Build(plan, token);
        using SpssPorOutput framed = new(output); byte[] rowBuffer=ArrayPool<byte>.Shared.Rent(Math.Max(1,plan.RowWidth));
        try
        {
            // Like the binary pass, it starts by rewinding and truncating, which is why RunAsync
            // stages non-seekable destinations for this format too.
            reporter.Start(); token.ThrowIfCancellationRequested(); output.Position=0; output.SetLength(0);
            // GetBuffer avoids copying the dictionary, but its array can be longer than the data,
            // so only Length bytes are passed on.
            await framed.WriteAsync(dictionary.GetBuffer().AsMemory(0,checked((int)dictionary.Length)),token).ConfigureAwait(false);
            long rows=0; bool used=false;
            while(true)
            {
                // The same one-shot logic as the other passes applies: a single batch is yielded
                // once, and a stream is read until it returns null.
                token.ThrowIfCancellationRequested(); RecordBatch batch=input is null?(used?null:single):await input.ReadNextRecordBatchAsync(token).ConfigureAwait(false); used=true; if(batch is null) break;
                try
                {
                    plan.ValidateBatch(batch); SpssWriteValues[] values=new SpssWriteValues[plan.Columns.Length]; for(int i=0;i<values.Length;i++) values[i]=new(plan,plan.Columns[i],batch);
                    for(int row=0; row<batch.Length; row++)
                    {
                        // Progress is offered every 1024 rows; WriteProgress still throttles the
                        // actual reports to about ten per second.
                        if((row&1023)==0) { token.ThrowIfCancellationRequested(); reporter.Intermediate(rows, output.Position); }
                        int length=PortableRow(plan,values,row,rowBuffer,scratch);
                        await framed.WriteAsync(rowBuffer.AsMemory(0,length),token).ConfigureAwait(false);
                        rows=checked(rows+1);
                    }
                }
                finally { if(input is not null) batch.Dispose(); }
            }
            await framed.CompleteAsync(token).ConfigureAwait(false); return rows;
        }
        finally { ArrayPool<byte>.Shared.Return(rowBuffer); }
    }

    /// <summary>
    /// Encodes one row as portable text into `output` and returns how many bytes it used. Fields
    /// are written back to back, with no fixed offsets.
    /// </summary>
    static int PortableRow(SpssWritePlan plan,SpssWriteValues[] values,int row,Span<byte> output,SpssWriteScratch scratch)
    {
        // Numeric values are first produced as 8 little-endian bytes, as in the binary format, and
        // then read back as a double for text formatting.
        Span<byte> numeric=stackalloc byte[8]; int offset=0;
        for(int column=0; column<values.Length; column++)
        {
            SpssWriteColumnPlan target=plan.Columns[column];
            if(target.IsCharacter)
            {
                // Widths are also accepted here, so the portable pass keeps updating column widths
                // from the values it actually writes.
                ReadOnlySpan<byte> value=values[column].Character(row,scratch,out bool nullString); target.AcceptWidth(value.Length);
                // Each string is preceded by its length. A null string in a width-5 column is
                // written as length 5 followed by five spaces; "abc" is written as length 3
                // followed by abc.
                int length=nullString?target.Width:value.Length; offset+=SpssPorWriteNumber.Integer((ulong)length,output[offset..]);
                if(nullString) output.Slice(offset,length).Fill((byte)' '); else value.CopyTo(output[offset..]); offset+=length;
                if(nullString) target.NullStrings=checked(target.NullStrings+1);
            }
            else
            {
                values[column].Numeric(row,numeric);
                double value=System.Buffers.Binary.BinaryPrimitives.ReadDoubleLittleEndian(numeric);
                // double.MinValue is SPSS's system-missing value, which the portable format writes
                // as "*.".
                if(value==double.MinValue) { output[offset++]=(byte)'*'; output[offset++]=(byte)'.'; }
                else offset+=SpssPorWriteNumber.Format(value,output[offset..]);
            }
        }
        return offset;
    }

    /// <summary>
    /// Runs missing-value conversion planning for the SPSS target ahead of time, with target
    /// validation on, and null options replaced by defaults. The plan is then passed to the
    /// prepared WriteAsync overloads.
    /// </summary>
    public static ValueTask<PreparedWriterPlan> PrepareAsync(
        PreparedWriterInput input, SpssWriterOptions options = null, IProgress<WriterPreparationProgress> progress = null,
        CancellationToken cancellationToken = default)
    => WriterPlanPreparation.PrepareAsync(
        input, WriterMissingTarget.Spss, options ?? new(), progress, cancellationToken, validateTarget: true);

    /// <summary>Writes a path from a prepared input and its complete plan.</summary>
    public static async ValueTask<SpssWriteResult> WriteAsync(
        string path, PreparedWriterInput input, PreparedWriterPlan plan,
        IProgress<SpssProgress> progress = null, CancellationToken cancellationToken = default)
    {
        // The plan is checked against this exact input and the SPSS target before the replay is
        // opened, so a plan made for another input or format fails early.
        ArgumentNullException.ThrowIfNull(plan);
        plan.Validate(input, WriterMissingTarget.Spss);
        using IArrowArrayStream replay = input.OpenReplay();
        // Prepared input always replays as a stream, never as a single batch, so an inference
        // pass, when needed, spools it again. The plan's options are cast to SpssWriterOptions.
        return await PathAsync(path, input.Metadata, null, replay, (SpssWriterOptions)plan.Options,
            progress, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>Writes a destination from a prepared input and complete plan.</summary>
    public static async ValueTask<SpssWriteResult> WriteAsync(
        Stream destination, PreparedWriterInput input, PreparedWriterPlan plan,
        IProgress<SpssProgress> progress = null, CancellationToken cancellationToken = default)
    {
        // Same checks as the path overload; the destination itself is validated later, in
        // StreamAsync.
        ArgumentNullException.ThrowIfNull(plan);
        plan.Validate(input, WriterMissingTarget.Spss);
        using IArrowArrayStream replay = input.OpenReplay();
        return await StreamAsync(destination, input.Metadata, null, replay, (SpssWriterOptions)plan.Options,
            progress, cancellationToken).ConfigureAwait(false);
    }
    /// <summary>
    /// Chooses between writing directly and preparing a missing-value conversion first. Direct
    /// writing happens when a conversion plan is already set, the input is native SPSS that needs
    /// no rewriting, or no conversion is needed.
    /// </summary>
    static async ValueTask<SpssWriteResult> AutomaticAsync(string path,Stream destination,DataFrameDescription metadata,RecordBatch single,IArrowArrayStream batches,SpssWriterOptions options,IProgress<SpssProgress> progress,CancellationToken token)
    {
        // The rest of the write works from a snapshot of the limits taken here, not from the
        // caller's live object.
        options=options.WithResources(options.Limits.Snapshot());
        ArgumentNullException.ThrowIfNull(metadata); ArgumentNullException.ThrowIfNull(options.MissingValueConversion);
        // Strict missing-column pairs are resolved against the actual schema. Options are rebuilt
        // only when the resolver returned a different dictionary object.
        Schema schema=single?.Schema??batches.Schema; var strict=WriterPlanPreparation.ResolveStrictMissingColumns(
            metadata,schema,options.MissingValueConversion,options.MissingValueConversion.MissingColumns);
        if(!ReferenceEquals(strict,options.MissingValueConversion.MissingColumns)) options=WithMissingColumns(options,strict);
        // The source encoding is taken from the first one present in the SPSS, Stata or SAS
        // metadata.
        string declared=metadata.Spss?.Encoding??metadata.Stata?.EncodingName??metadata.Sas?.DecodingEncoding;
        // For .sav/.zsav, Binary columns hold raw source bytes. If the declared source encoding
        // differs from TextEncoding, the write is refused rather than storing bytes under the
        // wrong encoding; portable output is exempt from this check.
        if(options.Format!=SpssFileFormat.Por && declared is not null
            && !declared.Equals(options.TextEncoding.WebName,StringComparison.OrdinalIgnoreCase)
            && schema.FieldsList.Any(field=>field.DataType.TypeId==Apache.Arrow.Types.ArrowTypeId.Binary))
            throw new ArgumentException("Binary input preserves source bytes; select the matching source encoding explicitly.");
        if(options.ConversionPlan is not null || IsNativeStreamingInput(metadata,schema,options)
            || !WriterPlanPreparation.NeedsConversion(metadata,schema,WriterMissingTarget.Spss,
                options.MissingValueConversion,options.MissingValueConversion.MissingColumns))
            return path is not null ? await PathAsync(path,metadata,single,batches,options,progress,token).ConfigureAwait(false)
                : await StreamAsync(destination,metadata,single,batches,options,progress,token).ConfigureAwait(false);
        // Writability is checked here because this path does preparation work before StreamAsync
        // would check it.
        if(destination is not null && !destination.CanWrite) throw new ArgumentException("The destination must be writable.",nameof(destination));
        // Progress is split into separate preparation and writing reporters. Capture is requested
        // only for streamed input, which is the only kind that gets prepared below.
        var (preparationProgress,writingProgress)=WriterPreparationProgressAdapters.ForSpss(progress,capture:batches is not null,validate:false);
        // A single batch is already in memory, so the conversion plan is found directly from it,
        // and the original batch is written with the converted options.
        if(single is not null)
        {
            WriterTemporaryBudget budget=new(options.Limits);
            var (plan,sourceColumns)=await WriterPlanPreparation.DiscoverAsync(metadata,schema,single,null,
                WriterMissingTarget.Spss,options,budget,preparationProgress,
                options.Limits.MaximumRowBytes,token).ConfigureAwait(false);
            // A plan that cannot be written throws with the full conversion report and produces no
            // output.
            if(!plan.CanWrite) throw new MissingValueConversionException(plan.Report);
            var converted=(SpssWriterOptions)WriterPreparedOptions.Create(metadata,schema,options,plan,
                sourceColumns,budget);
            return path is not null ? await PathAsync(path,metadata,single,null,converted,writingProgress,token).ConfigureAwait(false)
                : await StreamAsync(destination,metadata,single,null,converted,writingProgress,token).ConfigureAwait(false);
        }
        using PreparedWriterInput preparedInput = await WriterInputPreparation.PrepareAsync(
            metadata,batches,options.Limits,preparationProgress,token).ConfigureAwait(false);
        // Validation is skipped at this point; the prepared WriteAsync overloads below call
        // plan.Validate before replaying the input.
        PreparedWriterPlan preparedPlan=await WriterPlanPreparation.PrepareAsync(
            preparedInput,WriterMissingTarget.Spss,options,preparationProgress,token,
            validateTarget:false).ConfigureAwait(false);
        return path is not null ? await WriteAsync(path,preparedInput,preparedPlan,writingProgress,token).ConfigureAwait(false)
            : await WriteAsync(destination,preparedInput,preparedPlan,writingProgress,token).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns true only when SPSS-sourced metadata can be written as it stands: no code sets,
    /// explicit mappings, missing-column overrides or non-SPSS source format in the conversion
    /// options, and every column bound to SPSS metadata.
    /// </summary>
    static bool IsNativeStreamingInput(DataFrameDescription metadata,Schema schema,SpssWriterOptions options)
    {
        MissingValueConversionOptions conversion=options.MissingValueConversion;
        if(!DataFrameDescription.IsSpss(metadata.SourceFormat) || conversion.CompleteCodeSets is not null
            || conversion.ExplicitMappings is not null || (conversion.SourceFormat.HasValue
                && !DataFrameDescription.IsSpss(conversion.SourceFormat.GetValueOrDefault()))
            || conversion.MissingColumns is not null) return false;
        WriterMissingBinding[] bindings=WriterMissingBindings.Resolve(metadata,schema,conversion,conversion.MissingColumns);
        IReadOnlyList<SpssWriteColumn> columns=options.Definition?.Columns;
        // A column definition list that does not line up one-to-one with the bindings rules out
        // native streaming.
        if(columns is not null && columns.Count!=bindings.Length) return false;
        for(int position=0; position<bindings.Length; position++)
        {
            WriterMissingBinding binding=bindings[position]; SpssWriteColumn column=options.Definition?.Columns?[position];
            // A column whose definition sets its own MissingValues object, not the very one from
            // the SPSS metadata, needs conversion.
            if(binding.Metadata?.Spss is null || !DataFrameDescription.IsSpss(binding.SourceFormat)
                || column?.MissingValues is not null && !ReferenceEquals(column.MissingValues,binding.Metadata.Spss.MissingValues)) return false;
            // A companion column passes only if it has the primary's type (double for numeric
            // primaries) and is marked as that column's companion. Otherwise the input is not
            // native.
            if(binding.CompanionIndex>=0)
            {
                Field field=schema.GetFieldByIndex(binding.CompanionIndex);
                if(WriterSchemaValidation.SameType(binding.IsCharacter?binding.Field.DataType:Apache.Arrow.Types.DoubleType.Default,field.DataType,true)
                    && (field.Metadata?.ContainsKey("spss.missing_value_for")==true
                    || options.MissingValueConversion.MissingColumns?.GetValueOrDefault(binding.PrimaryIndex,-1)==binding.CompanionIndex)) continue;
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Copies the listed settings into a new options object and replaces only
    /// MissingValueConversion with the given primary-to-companion pairs.
    /// </summary>
    static SpssWriterOptions WithMissingColumns(SpssWriterOptions source, IReadOnlyDictionary<int,int> pairs) => new()
    { Format=source.Format, Compression=source.Compression, CompressionLevel=source.CompressionLevel,
        PorUnsupportedCharacters=source.PorUnsupportedCharacters, TextEncoding=source.TextEncoding,
        Definition=source.Definition, NativeMissingCodes=source.NativeMissingCodes, ConversionPlan=source.ConversionPlan,
        SharedBudget=source.SharedBudget, UnsupportedMetadata=source.UnsupportedMetadata,
        Diagnostics=source.Diagnostics, Resources=source.Limits,
        MissingValueConversion=source.MissingValueConversion.WithMissingColumns(pairs) };
    /// <summary>
    /// Reports progress for one pass. Intermediate updates are throttled by a Stopwatch timestamp
    /// so frequent calls do not flood the IProgress target.
    /// </summary>
    sealed class WriteProgress
    {
        /// <summary>
        /// _last holds the timestamp of the last report, and _totalRows the expected total from the
        /// metadata.
        /// </summary>
        IProgress<SpssProgress> _progress; SpssProgressPhase _phase; int _pass; int _passes; long _totalRows; long _last;

        public WriteProgress(
            IProgress<SpssProgress> reporter, SpssProgressPhase phase, int pass, int passes,
            long totalRows)
        {
            _progress = reporter;
            _phase = phase;
            _pass = pass;
            _passes = passes;
            _totalRows = totalRows;
        }

        /// <summary>
        /// Start sets the throttle clock, so the first intermediate report can come no earlier than
        /// 100 ms after it.
        /// </summary>
        internal void Start()
        {
            if (_progress is not null)
            {
                _last = Stopwatch.GetTimestamp();
                _progress.Report(new SpssProgress(_phase, _pass, _passes, 0, _totalRows, 0,
                    -1, false));
            }
        }

        internal void Intermediate(long rows, long bytes)
        {
            if (_progress is null) return;
            long now = Stopwatch.GetTimestamp();
            // Stopwatch.Frequency / 10 is 100 ms in ticks; with a 10,000,000 Hz frequency, at
            // least 1,000,000 ticks must pass between reports.
            if (now - _last >= Stopwatch.Frequency / 10)
            {
                _last = now;
                _progress.Report(new SpssProgress(_phase, _pass, _passes, rows, _totalRows, bytes,
                    -1, false));
            }
        }

        /// <summary>
        /// The final report uses the actual row count as the total, so a finished pass shows as
        /// complete even if LogicalRowCount was different.
        /// </summary>
        internal void Complete(long rows, long bytes) => _progress?.Report(
            new SpssProgress(_phase, _pass, _passes, rows, rows, bytes, bytes, true));
    }
}
