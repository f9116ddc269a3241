/*
 * Two independent pieces that turn rows into Apache Arrow record batches. SasXportArrowStream
 * pulls XPORT rows from a lazily created row cursor into a batch builder, one batch per call, and
 * reports throttled progress. When the rows run out, a read fails or the stream is disposed, it
 * disposes the cursor and releases the reader lease. SpssArrowBatchBuilder holds one typed buffer
 * per projected SPSS column, plus a companion missing-value column when the plan asks for one. It
 * converts or transcodes each appended row and assembles the columns into a RecordBatch ordered by
 * the schema's field indexes.
 */
using System.Buffers;
using System.Diagnostics;
using System.Text;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch;

/// <summary>Incrementally converts XPORT records to Apache Arrow.</summary>
internal sealed class SasXportArrowStream : IArrowArrayStream
{
    /// <summary>
    /// Stopwatch ticks in a tenth of a second, clamped to at least 1 so that a low-resolution clock
    /// still gives a positive throttle interval.
    /// </summary>
    private static readonly long ProgressTimestampInterval = Math.Max(1, Stopwatch.Frequency / 10);

    private readonly Internal.SasXportDataset _dataset;
    private readonly int _memberIndex;
    private readonly ArrowProjectionPlan _projection;
    private readonly SasXportReadOptions _options;
    private readonly IProgress<SasXportProgress>? _progress;
    /// <summary>
    /// Set to null the first time it is invoked, so the lease is released at most once across
    /// Finish, Abort and cleanup.
    /// </summary>
    private Action? releaseReaderLease;

    private Internal.SasXportRowCursor? cursor;
    private long rowsProcessed;
    private long lastProgressTimestamp;
    /// <summary>
    /// These flags are ints rather than bools so they can be used with Interlocked.Exchange and
    /// CompareExchange. Each flag is 0 while clear and 1 once set.
    /// </summary>
    private int readInProgress;
    private int started;
    private int ended;
    private int disposed;

    /// <summary>Creates an incremental XPORT Arrow stream.</summary>
    public SasXportArrowStream(Internal.SasXportDataset dataset, int memberIndex, ArrowProjectionPlan projection,
                               SasXportReadOptions options, IProgress<SasXportProgress>? progress, Action releaseReaderLease)
    {
        _dataset = dataset ?? throw new ArgumentNullException(nameof(dataset));
        _memberIndex = memberIndex;
        _projection = projection ?? throw new ArgumentNullException(nameof(projection));
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _progress = progress;
        this.releaseReaderLease = releaseReaderLease ?? throw new ArgumentNullException(nameof(releaseReaderLease));
    }

    /// <inheritdoc />
    public Schema Schema => _projection.Schema;

    private Internal.InternalXportMember Member => _dataset.Library.Members[_memberIndex];

    private long TotalRows => _dataset.Description.Members[_memberIndex].DataFrame.LogicalRowCount;

    /// <summary>
    /// Checked multiplication makes an overflowing row count times row width throw rather than
    /// wrap.
    /// </summary>
    private long TotalBytes => checked(TotalRows * Member.RowWidth);

    /// <summary>
    /// Ceiling division into 80-byte records, for example 3 rows of width 30 give 90 bytes and (90
    /// + 79) / 80 = 2 records.
    /// </summary>
    private long TotalRecords => (TotalBytes + 79) / 80;

    /// <inheritdoc />
    public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Claims the single read slot, and a second caller arriving before the first finishes gets
        // an exception instead of sharing the cursor.
        if (Interlocked.CompareExchange(ref readInProgress, 1, 0) != 0)
        {
            throw new InvalidOperationException("Concurrent reads from one XPORT Arrow stream are not supported.");
        }
        // Dispose skips cleanup while readInProgress is set, so if disposal happened between the
        // first check and taking the slot, this path releases the slot and performs the cleanup
        // itself.
        if (Volatile.Read(ref disposed) != 0)
        {
            Volatile.Write(ref readInProgress, 0);
            CleanupResources();
            ThrowIfDisposed();
        }
        if (Volatile.Read(ref ended) != 0)
        {
            Volatile.Write(ref readInProgress, 0);
            // After the last batch or an aborted read, every further call returns null without
            // touching the cursor.
            return ValueTask.FromResult<RecordBatch?>(null);
        }
        return ReadNextAsync(cancellationToken);
    }

    /// <inheritdoc />
    public void Dispose()
    {
        // If a read is running, cleanup is deferred to that read's finally block, so the cursor is
        // never disposed under an active MoveNextAsync.
        if (Interlocked.Exchange(ref disposed, 1) == 0 && Volatile.Read(ref readInProgress) == 0)
        {
            CleanupResources();
        }
    }

    private async ValueTask<RecordBatch?> ReadNextAsync(CancellationToken cancellationToken)
    {
        try
        {
            ReportStart();
            var rowCursor = EnsureCursor();
            ThrowIfDisposed();
            // The builder is disposed on every exit; Build hands its arrays to the returned batch,
            // which the caller then owns.
            using var arrow = new SasXportArrowBatchBuilder(_projection, _dataset.Library.TextEncoding, GetNextBatchCapacity(rowCursor), null);
            while (arrow.Length < _options.BatchSize)
            {
                var hasRow = await rowCursor.MoveNextAsync(cancellationToken).ConfigureAwait(false);
                ThrowIfDisposed();
                if (!hasRow)
                {
                    // An empty final batch is reported as null, so a member whose row count
                    // divides evenly by BatchSize ends with a null rather than a zero-length
                    // batch.
                    var batch = arrow.Length == 0 ? null : arrow.Build();
                    try
                    {
                        Finish();
                        return batch;
                    }
                    catch
                    {
                        // If the final progress callback or disposal check throws, the batch
                        // already built is released here, because the caller will never receive
                        // it.
                        batch?.Dispose();
                        throw;
                    }
                }
                arrow.AppendRow(rowCursor.Current.Span);
                rowsProcessed++;
                // Check the reporting throttle only every 1024 rows to limit callback overhead.
                if (_progress is not null && (rowsProcessed & 1023) == 0)
                {
                    MaybeReportIntermediate(rowCursor);
                    ThrowIfDisposed();
                }
            }
            ThrowIfDisposed();
            return arrow.Build();
        }
        catch
        {
            // Any failure, including cancellation or disposal mid-read, ends the stream
            // permanently and releases the lease.
            Abort();
            throw;
        }
        finally
        {
            Volatile.Write(ref readInProgress, 0);
            // Completes cleanup that Dispose deferred while this read held the slot.
            if (Volatile.Read(ref disposed) != 0)
            {
                CleanupResources();
            }
        }
    }

    private Internal.SasXportRowCursor EnsureCursor()
    {
        if (cursor is not null)
        {
            return cursor;
        }
        var member = Member;
        // The cursor is created on the first read only, so constructing the stream does not start
        // reading the member.
        return cursor = new Internal.SasXportRowCursor(_dataset.Library, member, TotalRows);
    }

    private void ReportStart()
    {
        // The Exchange makes the start report happen once even when reads run back to back.
        if (_progress is null || Interlocked.Exchange(ref started, 1) != 0)
        {
            return;
        }
        // Seeding the timestamp here makes the first intermediate report wait a full interval
        // after the start report.
        lastProgressTimestamp = Stopwatch.GetTimestamp();
        // Report projected member totals once reading actually begins.
        _progress.Report(new SasXportProgress(SasXportProgressPhase.ReadingRecordBatches, 1, 1, _memberIndex,
            _dataset.Library.Members.Length, 0, TotalRecords, 0, TotalRows, 0, TotalBytes));
    }

    private void MaybeReportIntermediate(Internal.SasXportRowCursor rows)
    {
        var now = Stopwatch.GetTimestamp();
        // Called every 1024 rows, but a report is emitted only if at least
        // ProgressTimestampInterval ticks have passed since the last one.
        if (now - lastProgressTimestamp < ProgressTimestampInterval)
        {
            return;
        }
        lastProgressTimestamp = now;
        // Each processed count is clamped with Math.Min so an intermediate report never exceeds
        // the totals announced at start.
        _progress!.Report(new SasXportProgress(SasXportProgressPhase.ReadingRecordBatches, 1, 1, _memberIndex,
            _dataset.Library.Members.Length, Math.Min(rows.RecordsProcessed, TotalRecords), TotalRecords,
            Math.Min(rowsProcessed, TotalRows), TotalRows, Math.Min(rows.BytesProcessed, TotalBytes), TotalBytes));
    }

    private void Finish()
    {
        ThrowIfDisposed();
        // Only the first call does the work, and later calls return without reporting or releasing
        // again.
        if (Interlocked.Exchange(ref ended, 1) != 0)
        {
            return;
        }
        Interlocked.Exchange(ref cursor, null)?.Dispose();
        if (_progress is not null)
        {
            _progress.Report(new SasXportProgress(SasXportProgressPhase.ReadingRecordBatches, 1, 1, _memberIndex,
                _dataset.Library.Members.Length, TotalRecords, TotalRecords, TotalRows, TotalRows, TotalBytes, TotalBytes));
            // The progress callback can dispose the stream, so disposal is checked again before
            // the lease is released.
            ThrowIfDisposed();
        }
        ReleaseReaderLease();
    }

    private void Abort()
    {
        // Unlike Finish, no final progress is reported, and the disposal check is skipped so the
        // lease is released even while disposing.
        Interlocked.Exchange(ref ended, 1);
        Interlocked.Exchange(ref cursor, null)?.Dispose();
        ReleaseReaderLease();
    }

    private int GetNextBatchCapacity(Internal.SasXportRowCursor rows)
    {
        // The final batch only needs to be as large as the rows remaining in the member.
        var remaining = Math.Max(0L, TotalRows - rows.RowsProcessed);
        // For example, with BatchSize 1000, 2500 rows in total and 2000 already read, the capacity
        // is 500. When nothing remains, the capacity is clamped up to 1.
        return checked((int)Math.Max(1, Math.Min(_options.BatchSize, remaining)));
    }

    private void ReleaseReaderLease()
    {
        // Exactly one thread can consume the lifetime releaser.
        Interlocked.Exchange(ref releaseReaderLease, null)?.Invoke();
    }

    private void CleanupResources()
    {
        // Idempotent: the Exchange calls mean repeated cleanup disposes the cursor and releases
        // the lease only once.
        Interlocked.Exchange(ref cursor, null)?.Dispose();
        ReleaseReaderLease();
    }

    private void ThrowIfDisposed()
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
    }
}

/// <summary>Accumulates SPSS rows into Arrow columns and builds record batches.</summary>
internal sealed class SpssArrowBatchBuilder : IDisposable
{
    /// <summary>
    /// The offset in microseconds from the Unix epoch to the fixed date, negative because that date
    /// is earlier. Ticks are 100 ns, hence the division by 10.
    /// </summary>
    private static readonly long EpochMicroseconds = (new DateTime(1582, 10, 14).Ticks - DateTime.UnixEpoch.Ticks) / 10;
    private readonly Internal.SpssDataset data;
    private readonly SpssProjection plan;
    private readonly Internal.SpssDiagnosticLog diagnostics;
    /// <summary>
    /// The column arrays start as empty arrays so that Dispose, which the constructor calls on
    /// failure, can iterate all of them even if construction stops partway.
    /// </summary>
    private readonly NumericColumn<double>[] doubles = Array.Empty<NumericColumn<double>>();
    private readonly NumericColumn<sbyte>[] int8s = Array.Empty<NumericColumn<sbyte>>();
    private readonly NumericColumn<short>[] int16s = Array.Empty<NumericColumn<short>>();
    private readonly NumericColumn<int>[] int32s = Array.Empty<NumericColumn<int>>();
    private readonly NumericColumn<long>[] int64s = Array.Empty<NumericColumn<long>>();
    private readonly NumericColumn<long>[] timestamps = Array.Empty<NumericColumn<long>>();
    private readonly NumericColumn<long>[] durations = Array.Empty<NumericColumn<long>>();
    private readonly CharacterColumn[] characters = Array.Empty<CharacterColumn>();
    /// <summary>
    /// Scratch buffers rented from the shared pools only when at least one text column exists, and
    /// reused for every transcoded value.
    /// </summary>
    private char[]? text;
    private byte[]? utf8;

    /// <summary>Gets the number of accepted rows.</summary>
    public int Length { get; private set; }
    /// <summary>Gets cumulative base-column bytes, for progress reporting only.</summary>
    public long Bytes { get; private set; }

    /// <summary>Initializes columnar builders and transcoding scratch buffers.</summary>
    public SpssArrowBatchBuilder(Internal.SpssDataset data, SpssProjection plan, int capacity, Internal.SpssDiagnosticLog diagnostics)
    {
        this.data = data;
        this.plan = plan;
        this.diagnostics = diagnostics;
        try
        {
            doubles = CreateNumeric<double>(plan.Doubles, capacity);
            int8s = CreateNumeric<sbyte>(plan.Int8s, capacity);
            int16s = CreateNumeric<short>(plan.Int16s, capacity);
            int32s = CreateNumeric<int>(plan.Int32s, capacity);
            int64s = CreateNumeric<long>(plan.Int64s, capacity);
            timestamps = CreateNumeric<long>(plan.Timestamps, capacity);
            durations = CreateNumeric<long>(plan.Durations, capacity);
            // Character columns are not disposable, so a failure after this point needs only the
            // numeric columns and the rented buffers released.
            characters = new CharacterColumn[plan.Characters.Length];
            var maxWidth = 0;
            for (var i = 0; i < characters.Length; i++)
            {
                var field = plan.Characters[i];
                characters[i] = new CharacterColumn(field, plan.Missing, capacity);
                if (characters[i].IsText)
                {
                    maxWidth = Math.Max(maxWidth, field.Column.Width);
                }
            }
            if (maxWidth != 0)
            {
                // Por text maps one byte to one char; other formats use the encoding's worst-case
                // char count for the widest text column, and the UTF-8 buffer is sized for those
                // chars.
                var chars = data.Format == SpssFileFormat.Por ? maxWidth : data.Encoding.GetMaxCharCount(maxWidth);
                text = ArrayPool<char>.Shared.Rent(chars);
                utf8 = ArrayPool<byte>.Shared.Rent(Encoding.UTF8.GetMaxByteCount(chars));
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    private NumericColumn<T>[] CreateNumeric<T>(SpssProjectedColumn[] fields, int capacity) where T : unmanaged
    {
        if (fields.Length == 0)
        {
            return Array.Empty<NumericColumn<T>>();
        }
        var result = new NumericColumn<T>[fields.Length];
        try
        {
            for (var i = 0; i < result.Length; i++)
            {
                // If one column fails to allocate, the columns already created are disposed before
                // rethrowing; slots never filled are still null and are skipped.
                result[i] = new NumericColumn<T>(fields[i], plan.Missing, capacity);
            }
            return result;
        }
        catch
        {
            foreach (var column in result)
            {
                column?.Dispose();
            }
            throw;
        }
    }

    /// <summary>Appends a row at the reader's current position.</summary>
    public void Append(Internal.SpssRowCursor cursor)
    {
        foreach (var column in doubles)
        {
            var value = cursor.Numbers[column.Field.SourceIndex];
            // Doubles need no conversion, so only missing handling applies.
            if (!column.AppendMissing(value)) column.Append(value.Value);
        }
        foreach (var column in int8s)
        {
            var value = cursor.Numbers[column.Field.SourceIndex];
            if (column.AppendMissing(value)) continue;
            // A checked double-to-integer cast truncates toward zero and then range-checks, so
            // 127.9 becomes 127 while 128.0 or NaN overflows. The overflow is rethrown as
            // InvalidDataException naming the column.
            try { column.Append(checked((sbyte)value.Value)); }
            catch (OverflowException ex) { throw ConversionError(column.Field, ex); }
        }
        foreach (var column in int16s)
        {
            var value = cursor.Numbers[column.Field.SourceIndex];
            if (column.AppendMissing(value)) continue;
            try { column.Append(checked((short)value.Value)); }
            catch (OverflowException ex) { throw ConversionError(column.Field, ex); }
        }
        foreach (var column in int32s)
        {
            var value = cursor.Numbers[column.Field.SourceIndex];
            if (column.AppendMissing(value)) continue;
            try { column.Append(checked((int)value.Value)); }
            catch (OverflowException ex) { throw ConversionError(column.Field, ex); }
        }
        foreach (var column in int64s)
        {
            var value = cursor.Numbers[column.Field.SourceIndex];
            if (column.AppendMissing(value)) continue;
            try { column.Append(checked((long)value.Value)); }
            catch (OverflowException ex) { throw ConversionError(column.Field, ex); }
        }
        foreach (var column in timestamps)
        {
            var value = cursor.Numbers[column.Field.SourceIndex];
            if (column.AppendMissing(value)) continue;
            // Timestamps are seconds rounded to microseconds and then shifted by
            // EpochMicroseconds, so 1.5 seconds adds 1,500,000 to the offset.
            try { column.Append(checked(Microseconds(value.Value) + EpochMicroseconds)); }
            catch (OverflowException ex) { throw ConversionError(column.Field, ex); }
        }
        foreach (var column in durations)
        {
            var value = cursor.Numbers[column.Field.SourceIndex];
            if (column.AppendMissing(value)) continue;
            // Durations use the same rounding but no epoch shift, and a value out of range for
            // long overflows.
            try { column.Append(Microseconds(value.Value)); }
            catch (OverflowException ex) { throw ConversionError(column.Field, ex); }
        }
        // Progress counts the numeric base record width once per row.
        Bytes += plan.NumericBytesPerRow;
        foreach (var column in characters)
        {
            var raw = cursor.Character(column.Field.SourceIndex);
            // Missing status is decided on the raw bytes, before trimming or transcoding.
            var missing = column.Field.Column.IsMissing(raw, data.Space);
            if (column.IsText)
            {
                // Non-Por text has trailing padding trimmed by SpssColumn.Trim; binary columns
                // keep their raw bytes untouched.
                if (data.Format != SpssFileFormat.Por) raw = Internal.SpssColumn.Trim(raw, data.Space);
                // The transcoded span aliases the shared utf8 buffer and is overwritten by the
                // next column's transcode, so it is appended immediately below.
                raw = Transcode(raw);
            }
            column.Append(raw, missing);
            // Adds the output byte length plus a fixed per-value amount, which is larger when
            // missing companion columns are built.
            Bytes += raw.Length + (plan.Missing ? 10 : 5);
        }
        Length++;
    }

    private static InvalidDataException ConversionError(SpssProjectedColumn field, OverflowException error)
    {
        return new InvalidDataException($"SPSS value cannot be represented by the Arrow type for '{field.Column.Name}'.", error);
    }

    /// <summary>
    /// Rounds to even at the midpoint, and the checked cast throws OverflowException for NaN or
    /// out-of-range values. Callers turn that into a conversion error.
    /// </summary>
    private static long Microseconds(double seconds) => checked((long)Math.Round(seconds * 1_000_000, MidpointRounding.ToEven));

    private ReadOnlySpan<byte> Transcode(ReadOnlySpan<byte> bytes)
    {
        if (bytes.IsEmpty)
        {
            // An empty input returns an empty span without touching the scratch buffers.
            return default;
        }
        int charCount;
        if (data.Format == SpssFileFormat.Por)
        {
            charCount = bytes.Length;
            for (var i = 0; i < charCount; i++)
            {
                // Each Por byte goes through the dataset's lookup table and then the Unicode
                // table, giving exactly one char per byte.
                text![i] = Internal.SpssPorCharacters.Unicode[data.PorLookup![bytes[i]]];
            }
        }
        else
        {
            // Decodes into the text buffer, which the constructor sized for the widest text
            // column.
            charCount = data.Encoding.GetChars(bytes, text!);
        }
        if (text.AsSpan(0, charCount).Contains('\uFFFD'))
        {
            // A diagnostic is added once for each decoded value that contains a replacement
            // character, not once per replacement character.
            diagnostics.Add("UnmappedText", "Text decoding produced a replacement character.");
        }
        var byteCount = Encoding.UTF8.GetBytes(text!.AsSpan(0, charCount), utf8!);
        return utf8.AsSpan(0, byteCount);
    }

    /// <summary>Creates all arrays and the record batch.</summary>
    public RecordBatch Build()
    {
        // Each column writes to its own FieldIndex, and when missing columns are requested its
        // companion goes to FieldIndex + 1. Every schema slot is expected to be filled.
        var arrays = new IArrowArray[plan.Schema.FieldsList.Count];
        try
        {
            BuildNumeric(doubles, arrays);
            BuildNumeric(int8s, arrays);
            BuildNumeric(int16s, arrays);
            BuildNumeric(int32s, arrays);
            BuildNumeric(int64s, arrays);
            BuildNumeric(timestamps, arrays);
            BuildNumeric(durations, arrays);
            foreach (var column in characters)
            {
                arrays[column.Field.FieldIndex] = column.Build();
                if (plan.Missing)
                {
                    arrays[column.Field.FieldIndex + 1] = column.BuildMissing();
                }
            }
            // The batch length is the accepted row count, which equals the length of every column
            // because each Append adds exactly one entry to each buffer.
            return new RecordBatch(plan.Schema, arrays, Length);
        }
        catch
        {
            // Arrays built before the failure are disposed; slots not yet filled are null and
            // skipped.
            foreach (var array in arrays)
            {
                array?.Dispose();
            }
            throw;
        }
    }

    private void BuildNumeric<T>(NumericColumn<T>[] columns, IArrowArray[] arrays) where T : unmanaged
    {
        foreach (var column in columns)
        {
            arrays[column.Field.FieldIndex] = column.Build();
            if (plan.Missing)
            {
                arrays[column.Field.FieldIndex + 1] = column.BuildMissing();
            }
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        foreach (var column in doubles) column.Dispose();
        foreach (var column in int8s) column.Dispose();
        foreach (var column in int16s) column.Dispose();
        foreach (var column in int32s) column.Dispose();
        foreach (var column in int64s) column.Dispose();
        foreach (var column in timestamps) column.Dispose();
        foreach (var column in durations) column.Dispose();
        // Exchange nulls the fields, so a repeated Dispose does not return a buffer to the pool
        // twice. The arrays are cleared on return so row text does not stay in pooled memory.
        var currentText = Interlocked.Exchange(ref text, null);
        if (currentText is not null) ArrayPool<char>.Shared.Return(currentText, clearArray: true);
        var currentUtf8 = Interlocked.Exchange(ref utf8, null);
        if (currentUtf8 is not null) ArrayPool<byte>.Shared.Return(currentUtf8, clearArray: true);
    }

    private sealed class NumericColumn<T> : IDisposable where T : unmanaged
    {
        public readonly SpssProjectedColumn Field;
        private readonly bool hasUserMissing;
        private readonly Internal.SpssNumericBuffer<T, MemoryPressureAllocationTracker> values;
        /// <summary>
        /// The companion buffer is always double regardless of T, so a user-missing value keeps its
        /// original number even when it would not fit the integer type.
        /// </summary>
        private readonly Internal.SpssNumericBuffer<double, MemoryPressureAllocationTracker>? missing;

        public NumericColumn(SpssProjectedColumn field, bool missing, int capacity)
        {
            Field = field;
            // Computed once, so values that are not system-missing skip the IsMissing check for
            // columns without user-missing definitions.
            hasUserMissing = field.Column.Missing.HasRange || field.Column.Missing.DiscreteValues.Count != 0;
            values = new Internal.SpssNumericBuffer<T, MemoryPressureAllocationTracker>(capacity, false, default);
            try
            {
                // If allocating the companion fails, the value buffer already created is disposed
                // before rethrowing.
                if (missing) this.missing = new Internal.SpssNumericBuffer<double, MemoryPressureAllocationTracker>(capacity, true, default);
            }
            catch
            {
                values.Dispose();
                throw;
            }
        }

        public bool AppendMissing(Internal.SpssNumber number)
        {
            // Returns false only for a present value that is not user-missing; the caller must
            // then append the converted value itself.
            if (!number.IsSystemMissing && (!hasUserMissing || !Field.Column.IsMissing(number.Value))) return false;
            // A missing value is stored as a null in the value column.
            values.AppendNull();
            if (missing is not null)
            {
                // System-missing stays null in the companion as well, while a user-missing value
                // records its raw number there.
                if (number.IsSystemMissing) missing.AppendNull();
                else missing.Append(number.Value);
            }
            return true;
        }

        public void Append(T value)
        {
            values.Append(value);
            // A null is appended to the companion so both buffers keep the same row count.
            missing?.AppendNull();
        }

        public IArrowArray Build() => values.Build(Field.Column.ArrowType);
        public IArrowArray BuildMissing() => missing!.Build(DoubleType.Default);

        public void Dispose()
        {
            values.Dispose();
            missing?.Dispose();
        }
    }

    private sealed class CharacterColumn
    {
        public readonly SpssProjectedColumn Field;
        public readonly bool IsText;
        private readonly StringArray.Builder? stringBuilder;
        private readonly StringArray.Builder? missingStringBuilder;
        private readonly BinaryArray.Builder? binaryBuilder;
        private readonly BinaryArray.Builder? missingBinaryBuilder;

        public CharacterColumn(SpssProjectedColumn field, bool missing, int capacity)
        {
            Field = field;
            // Schema mapping has already selected Utf8 vs Binary.
            IsText = field.Column.ArrowType.TypeId == ArrowTypeId.String;
            // Reserves rows times width value bytes, capped at 4 MiB, so 1000 rows of width 8
            // reserve 8000 bytes while 100000 rows of width 100 reserve 4,194,304.
            var bytes = (int)Math.Min(4L * 1024 * 1024, (long)capacity * field.Column.Width);
            if (IsText)
            {
                stringBuilder = new TextBuilder(capacity, bytes);
                // Companion builders reserve no value bytes up front and grow on demand.
                if (missing) missingStringBuilder = new TextBuilder(capacity, 0);
            }
            else
            {
                binaryBuilder = new BytesBuilder(capacity, bytes);
                if (missing) missingBinaryBuilder = new BytesBuilder(capacity, 0);
            }
        }

        public void Append(ReadOnlySpan<byte> bytes, bool missing)
        {
            if (IsText)
            {
                // A missing value becomes null in the main column, and its raw bytes go to the
                // companion if there is one. A present value is stored in the main column, and the
                // companion gets a null.
                if (missing)
                {
                    stringBuilder!.AppendNull();
                    missingStringBuilder?.Append(bytes);
                }
                else
                {
                    stringBuilder!.Append(bytes);
                    missingStringBuilder?.AppendNull();
                }
            }
            else if (missing)
            {
                binaryBuilder!.AppendNull();
                missingBinaryBuilder?.Append(bytes);
            }
            else
            {
                binaryBuilder!.Append(bytes);
                missingBinaryBuilder?.AppendNull();
            }
        }

        /// <summary>
        /// Text columns build a StringArray and others a BinaryArray, using the default Arrow
        /// allocator.
        /// </summary>
        public IArrowArray Build() => IsText ? stringBuilder!.Build(MemoryAllocator.Default.Value) : binaryBuilder!.Build(MemoryAllocator.Default.Value);
        public IArrowArray BuildMissing() => IsText ? missingStringBuilder!.Build(MemoryAllocator.Default.Value) : missingBinaryBuilder!.Build(MemoryAllocator.Default.Value);
    }

    // Pre-reserves row and value storage for one batch.
    private sealed class TextBuilder : Apache.Arrow.StringArray.Builder
    {
        public TextBuilder(int rows, int bytes)
        {
            base.Reserve(rows);
            ValueBuffer.Reserve(bytes);
        }
    }

    /// <summary>
    /// Same reservation as TextBuilder, but for binary columns.
    /// </summary>
    private sealed class BytesBuilder : Apache.Arrow.BinaryArray.Builder
    {
        public BytesBuilder(int rows, int bytes)
        {
            base.Reserve(rows);
            ValueBuffer.Reserve(bytes);
        }
    }
}
