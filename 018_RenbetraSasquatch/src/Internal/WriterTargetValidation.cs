/*
 * Checks, before anything is written, that a prepared snapshot can be represented in the chosen
 * SAS, SPSS or Stata target, and provides temporary files whose size is charged against a shared
 * byte budget. ValidateAsync builds the target plan, replays every record batch and pushes each
 * column's values through that format's encoder. The first failure in a column becomes one issue,
 * and that column is skipped in all later batches. WriterTemporaryBudget keeps a lock-guarded
 * running total. WriterBudgetedStream charges that total for every growth of its high-water mark
 * and releases the whole amount on dispose, and WriterTemporaryFile wraps a delete-on-close file
 * in such a stream.
 */
using System.Buffers;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal static class WriterTargetValidation
{
    /// <summary>
    /// Returns the incoming plan unchanged when it already cannot write or when validation adds no
    /// issue; otherwise it returns a rebuilt plan carrying the extra issues. A plan-construction
    /// failure is recorded with field -1 and returns before any batch is replayed.
    /// </summary>
    internal static async ValueTask<WriterMissingPlan> ValidateAsync(
        PreparedWriterInput input,
        object options,
        WriterMissingPlan missing,
        IProgress<WriterPreparationProgress>? progress,
        CancellationToken token)
    {
        if (!missing.CanWrite) return missing;
        // Copies the existing issues so new ones are appended after them; WithIssues compares the
        // counts to tell whether anything was added.
        var issues = new List<MissingValueConversionIssue>(missing.Report.Issues);
        object plan;
        try
        {
            // An ArgumentException here counts as a representation failure, so an unknown options
            // type or an over-budget snapshot becomes an issue rather than an exception.
            plan = CreatePlan(input, options, token);
        }
        catch (Exception exception) when (IsRepresentationFailure(exception))
        {
            issues.Add(new MissingValueConversionIssue(
                "TargetRepresentation", exception.Message, -1));
            return WithIssues(missing, issues);
        }
        var replay = input.OpenReplay();
        try
        {
            // Created for every target, not only SPSS, and disposed in its own finally after the
            // pooled buffers are returned.
            var spssScratch = new SpssWriteScratch(input.Options.MaximumWorkingBytes);
            try
            {
                // Holds the PrimaryIndex of every column already reported and lives across all
                // batches, so each column yields at most one issue.
                var failed = new HashSet<int>();
                byte[]? encoded = null;
                char[]? characters = null;
                byte[]? cell = null;
                // True when any schema field is String or Binary; the pooled text buffers below
                // are rented only in that case and only for a SAS plan.
                var spssHasString = input.Schema.FieldsList.Any(static field =>
                    field.DataType.TypeId is ArrowTypeId.String or ArrowTypeId.Binary);
                var reporter = new WriterPreparationReporter(
                    progress, WriterPreparationPhase.ValidatingTarget, input.RowCount);
                try
                {
                    // The SPSS plan's output working bytes are reserved in the scratch before any
                    // row is read, so an oversized plan fails before replay starts.
                    if (plan is SpssWritePlan preflight)
                        spssScratch.ReserveOutput(preflight.OutputWorkingBytes);
                    if (spssHasString && plan is SasWritePlan)
                    {
                        encoded = ArrayPool<byte>.Shared.Rent(32767);
                        characters = ArrayPool<char>.Shared.Rent(32767);
                        cell = ArrayPool<byte>.Shared.Rent(32767);
                    }
                    reporter.Start();
                    var rows = 0L;
                    while (true)
                    {
                        token.ThrowIfCancellationRequested();
                        // Each batch is disposed at the end of its iteration; a null batch marks
                        // the end of the replay.
                        using var batch = await replay.ReadNextRecordBatchAsync(token).ConfigureAwait(false);
                        if (batch is null) break;
                        if (plan is SasWritePlan sas)
                            ValidateSas(sas, batch, failed, issues, characters!, encoded!, cell!, token);
                        else if (plan is SpssWritePlan spss)
                            ValidateSpss(spss, batch, failed, issues, spssScratch, token);
                        else if (plan is StataWritePlan stata)
                            ValidateStata(stata, batch, failed, issues, token);
                        // Checked so a row total past long.MaxValue throws instead of wrapping.
                        rows = checked(rows + batch.Length);
                        reporter.Intermediate(rows, input.TemporaryBytes);
                    }
                    // Cancellation is checked around completion so a request arriving after the
                    // last batch still aborts the call instead of returning a result.
                    token.ThrowIfCancellationRequested();
                    reporter.Complete(rows, input.TemporaryBytes);
                    token.ThrowIfCancellationRequested();
                    return WithIssues(missing, issues);
                }
                finally
                {
                    // Buffers go back to the shared pool even when a validator or the replay
                    // throws.
                    if (encoded is not null) ArrayPool<byte>.Shared.Return(encoded);
                    if (characters is not null) ArrayPool<char>.Shared.Return(characters);
                    if (cell is not null) ArrayPool<byte>.Shared.Return(cell);
                }
            }
            finally
            {
                spssScratch.Dispose();
            }
        }
        finally
        {
            replay.Dispose();
        }
    }

    /// <summary>
    /// Checks the shared temporary budget, then builds the target plan together with its metadata,
    /// dictionary, header or catalog objects and discards them, so any failure they raise surfaces
    /// now. For example, 10 MB of temporary bytes against an 8 MB limit throws
    /// InvalidDataException, which ValidateAsync records as an issue with field -1.
    /// </summary>
    private static object CreatePlan(PreparedWriterInput input, object options, CancellationToken token)
    {
        var temporaryMaximum = options switch
        {
            SasWriterOptions sas => sas.Limits.MaximumTemporaryBytes,
            SpssWriterOptions spss => spss.Limits.MaximumTemporaryBytes,
            StataWriterOptions stata => stata.Limits.MaximumTemporaryBytes,
            _ => throw new ArgumentException("Unknown target writer.")
        };
        if (input.TemporaryBytes > temporaryMaximum)
            throw new InvalidDataException(
                "The prepared snapshot exceeds the target's shared temporary-storage budget.");
        switch (options)
        {
            case SasWriterOptions sas:
            {
                var plan = new SasWritePlan(input.Metadata, input.Schema, sas);
                plan.FinishGeometry();
                // Constructed only for the exceptions its construction can raise; the result is
                // discarded.
                _ = new SasWriteMetadata(plan, token);
                // A catalog plan is built only when the SAS options define a catalog.
                var catalog = Sas7bdatWriter.CatalogDefinition(sas);
                if (catalog is not null)
                    _ = new SasCatalogWritePlan(
                        catalog,
                        new Sas7bcatWriterOptions
                        {
                            TextEncoding = sas.Encoding,
                            Resources = sas.Limits,
                        },
                        token);
                return plan;
            }
            case SpssWriterOptions spss:
            {
                var plan = new SpssWritePlan(input.Metadata, input.Schema, spss, token);
                // SPSS cannot encode observations without any variables.
                if (plan.Columns.Length == 0 && input.RowCount != 0)
                    throw new ArgumentException(
                        "SPSS cannot represent observations with zero variables.");
                plan.FinishGeometry();
                // The portable or system-file dictionary is built and disposed immediately, so its
                // construction acts purely as a check.
                using (plan.IsPortable
                    ? SpssPorWriteDictionary.Build(plan, token)
                    : SpssWriteDictionary.Build(plan, out _, token)) return plan;
            }
            case StataWriterOptions stata:
            {
                var plan = new StataWritePlan(input.Metadata, input.Schema, stata);
                // The header is built into a 14-element array whose contents, like both out
                // values, are discarded.
                using var header = StataWriteMetadata.Header(
                    plan, new ulong[14], out _, out _);
                using var labels = StataWriteMetadata.Labels(plan);
                return plan;
            }
            default:
                throw new ArgumentException("Unknown target writer.");
        }
    }

    /// <summary>
    /// Encodes every row of each column not yet failed: character columns into the first
    /// column.Width bytes of cell, numeric columns into an 8-byte scratch. The first exception ends
    /// that column for this batch and all later ones.
    /// </summary>
    private static void ValidateSas(SasWritePlan plan, RecordBatch batch, HashSet<int> failed,
        List<MissingValueConversionIssue> issues, char[] characters, byte[] encoded, byte[] cell,
        CancellationToken token)
    {
        // Allocated once per batch on the stack, outside both loops.
        Span<byte> scratch = stackalloc byte[8];
        foreach (var column in plan.Columns)
        {
            if (failed.Contains(column.PrimaryIndex)) continue;
            try
            {
                var values = new SasWriteValues(plan, column, batch);
                for (var row = 0; row < batch.Length; row++)
                {
                    CheckCancellation(row, token);
                    values.Write(row, column.IsCharacter
                        ? cell.AsSpan(0, column.Width)
                        : scratch, characters, encoded);
                }
            }
            catch (Exception exception) when (IsRepresentationFailure(exception))
            {
                Add(issues, failed, column.PrimaryIndex, exception);
            }
        }
    }

    /// <summary>
    /// Character values are passed to column.AcceptWidth, so validation also shows the plan's
    /// columns every value's length. Numeric values are encoded into an 8-byte buffer.
    /// </summary>
    private static void ValidateSpss(SpssWritePlan plan, RecordBatch batch, HashSet<int> failed,
        List<MissingValueConversionIssue> issues, SpssWriteScratch scratch,
        CancellationToken token)
    {
        Span<byte> numeric = stackalloc byte[8];
        foreach (var column in plan.Columns)
        {
            if (failed.Contains(column.PrimaryIndex)) continue;
            try
            {
                var values = new SpssWriteValues(plan, column, batch);
                for (var row = 0; row < batch.Length; row++)
                {
                    CheckCancellation(row, token);
                    if (column.IsCharacter)
                    {
                        var value = values.Character(row, scratch, out _);
                        column.AcceptWidth(value.Length);
                    }
                    else
                    {
                        values.Numeric(row, numeric);
                        // Reads the 8 bytes written by Numeric back as a little-endian double;
                        // only the portable format rejects NaN and infinities.
                        if (plan.IsPortable &&
                            !double.IsFinite(System.Buffers.Binary.BinaryPrimitives
                                .ReadDoubleLittleEndian(numeric)))
                            throw new ArgumentException(
                                "POR cannot preserve ordinary NaNs or infinities.");
                    }
                }
            }
            catch (Exception exception) when (IsRepresentationFailure(exception))
            {
                Add(issues, failed, column.PrimaryIndex, exception);
            }
        }
    }

    /// <summary>
    /// Numeric storage is only encoded. Text is checked by byte length: with MaximumValueBytes 100,
    /// a 101-byte value fails in any text column, and a 100-byte value fails only in a strL column
    /// whose field is String-typed.
    /// </summary>
    private static void ValidateStata(StataWritePlan plan, RecordBatch batch,
        HashSet<int> failed, List<MissingValueConversionIssue> issues,
        CancellationToken token)
    {
        Span<byte> numeric = stackalloc byte[8];
        foreach (var column in plan.Columns)
        {
            if (failed.Contains(column.PrimaryIndex)) continue;
            try
            {
                var values = new StataWriteValues(column, batch, plan.Mode);
                var strl = column.Storage == StataStorageType.StrL;
                for (var row = 0; row < batch.Length; row++)
                {
                    CheckCancellation(row, token);
                    if (column.Storage is not (StataStorageType.String or StataStorageType.StrL))
                    {
                        values.Numeric(row, numeric);
                        continue;
                    }
                    var bytes = values.Bytes(row).Span;
                    // String-typed fields must hold valid UTF-8; Binary fields carry raw bytes.
                    var validUtf8 = column.Field.DataType.TypeId == ArrowTypeId.String;
                    if (bytes.Length > plan.Options.MaximumValueBytes ||
                        (validUtf8 && strl && bytes.Length >= plan.Options.MaximumValueBytes))
                        throw new ArgumentException(
                            "Character value exceeds MaximumValueBytes.");
                    // The count is discarded; the call is kept only for any exception it raises.
                    if (validUtf8) StataWritePlan.Utf8.GetCharCount(bytes);
                    // A NUL byte is rejected for String-typed fields and for fixed String storage,
                    // so a Binary strL may contain NUL; fixed String storage is also limited to
                    // column.Width bytes.
                    if (((validUtf8 || column.Storage == StataStorageType.String)
                            && bytes.Contains((byte)0)) ||
                        (column.Storage == StataStorageType.String &&
                            bytes.Length > column.Width))
                        throw new ArgumentException(
                            "Stata text contains a NUL or exceeds its fixed width.");
                }
            }
            catch (Exception exception) when (IsRepresentationFailure(exception))
            {
                Add(issues, failed, column.PrimaryIndex, exception);
            }
        }
    }

    /// <summary>
    /// Checks the token at rows 0, 1024, 2048 and so on, keeping the per-row cost low.
    /// </summary>
    private static void CheckCancellation(int row, CancellationToken token)
    {
        if ((row & 1023) == 0)
            token.ThrowIfCancellationRequested();
    }

    /// <summary>
    /// Only these four exception types become issues; any other exception, including cancellation,
    /// propagates to the caller.
    /// </summary>
    private static bool IsRepresentationFailure(Exception exception) =>
        exception is ArgumentException or NotSupportedException
            or OverflowException or InvalidDataException;

    /// <summary>
    /// Marks the field as failed first so later batches skip it, then records the exception message
    /// against that field.
    /// </summary>
    private static void Add(List<MissingValueConversionIssue> issues, HashSet<int> failed,
        int field, Exception exception)
    {
        failed.Add(field);
        issues.Add(new MissingValueConversionIssue(
            "TargetRepresentation", exception.Message, field));
    }

    /// <summary>
    /// Returns the same instance when no issue was added; otherwise it rebuilds the report with the
    /// same target and columns and the combined issue list.
    /// </summary>
    private static WriterMissingPlan WithIssues(WriterMissingPlan missing,
        List<MissingValueConversionIssue> issues) => issues.Count ==
            missing.Report.Issues.Count
        ? missing
        : new WriterMissingPlan(missing.Columns, new MissingValueConversionReport(
            missing.Report.Target, missing.Report.Columns.ToArray(), issues.ToArray(), false));
}

/// <summary>
/// A byte counter shared by every budgeted stream of one write; all reads and changes go through
/// _gate, so streams on different threads see one total.
/// </summary>
internal sealed class WriterTemporaryBudget
{
    private readonly object _gate = new();
    private readonly long _maximum;
    private long _used;

    internal WriterResourceOptions Resources { get; }

    internal WriterTemporaryBudget(long maximum)
        : this(WriterResourceOptions.Default with { MaximumTemporaryBytes = maximum })
    { }

    internal WriterTemporaryBudget(WriterResourceOptions resources)
    {
        // The maximum is read from the snapshotted resources once, at construction.
        Resources = resources.Snapshot();
        _maximum = Resources.MaximumTemporaryBytes;
    }
    internal long Used { get { lock (_gate) return _used; } }

    /// <summary>
    /// Releases are always allowed unless they would drive the total below zero; growth must stay
    /// within both the shared and the per-operation maximum. With a maximum of 100, used 60 and an
    /// operation maximum of 80, a delta of +30 gives 90 &gt; 80 and throws, leaving _used at 60.
    /// </summary>
    internal void Change(long delta, long? operationMaximum = null)
    {
        lock (_gate)
        {
            var next = checked(_used + delta);
            if (next < 0) throw new InvalidOperationException(
                "Temporary storage was released more than once.");
            if (delta > 0 && next > Math.Min(_maximum, operationMaximum ?? _maximum))
                throw new InvalidDataException(
                    "Simultaneously live writer temporary files exceed MaximumTemporaryBytes.");
            _used = next;
        }
    }
}

/// <summary>
/// Creates a uniquely named file in the given directory or the system temp path; CreateNew throws
/// if the name exists, and DeleteOnClose removes the file when the stream is disposed.
/// </summary>
internal sealed class WriterTemporaryFile : IDisposable
{
    internal Stream Stream { get; }
    internal WriterTemporaryFile(string? directory, WriterTemporaryBudget budget,
        long? maximum = null, int bufferSize = 64 * 1024)
    {
        var path = Path.Combine(directory ?? Path.GetTempPath(),
            "renbetra-writer-" + Guid.NewGuid().ToString("N") + ".tmp");
        var file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.None, bufferSize, FileOptions.DeleteOnClose |
                FileOptions.Asynchronous);
        // Every write through Stream is charged to the budget, optionally capped by the per-file
        // maximum.
        Stream = new WriterBudgetedStream(file, budget, maximum);
    }
    public void Dispose() => Stream.Dispose();
}

/// <summary>
/// Forwards all I/O to the inner stream and charges the budget only when the end of the data moves
/// past _accounted, the highest length already charged.
/// </summary>
internal sealed class WriterBudgetedStream : Stream
{
    private readonly Stream _inner;
    private readonly WriterTemporaryBudget _budget;
    private readonly long? _maximum;
    private long _accounted;
    private bool _disposed;
    public WriterBudgetedStream(Stream inner, WriterTemporaryBudget budget,
        long? maximum = null)
    {
        _inner = inner;
        _budget = budget;
        _maximum = maximum;
    }
    public override bool CanRead => !_disposed && _inner.CanRead;
    public override bool CanSeek => !_disposed && _inner.CanSeek;
    public override bool CanWrite => !_disposed && _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position
    {
        get => _inner.Position;
        set => _inner.Position = value;
    }
    /// <summary>
    /// Charges only the increase over the current high-water mark: with 100 bytes accounted,
    /// writing 50 bytes at position 80 reserves 130 and charges 30. Rewrites inside the charged
    /// region cost nothing.
    /// </summary>
    private void Reserve(long length)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (length > _accounted)
        {
            _budget.Change(length - _accounted, _maximum);
            _accounted = length;
        }
    }
    public override void Write(byte[] buffer, int offset, int count) =>
        Write(buffer.AsSpan(offset, count));
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        // The reservation is made before the write, so an over-budget write throws without
        // touching the file.
        Reserve(checked(_inner.Position + buffer.Length));
        _inner.Write(buffer);
    }
    public override Task WriteAsync(byte[] buffer, int offset, int count,
        CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer,
        CancellationToken cancellationToken = default)
    {
        // Cancellation is checked first so a cancelled call does not charge the budget.
        cancellationToken.ThrowIfCancellationRequested();
        Reserve(checked(_inner.Position + buffer.Length));
        return _inner.WriteAsync(buffer, cancellationToken);
    }
    public override int Read(byte[] buffer, int offset, int count) =>
        _inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => _inner.Read(buffer);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count,
        CancellationToken cancellationToken) =>
        _inner.ReadAsync(buffer, offset, count, cancellationToken);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer,
        CancellationToken cancellationToken = default) =>
        _inner.ReadAsync(buffer, cancellationToken);
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) =>
        _inner.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) =>
        _inner.Seek(offset, origin);
    /// <summary>
    /// Growing reserves before resizing; shrinking releases the difference only after the inner
    /// SetLength succeeds.
    /// </summary>
    public override void SetLength(long value)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(value);
        Reserve(value);
        _inner.SetLength(value);
        if (value < _accounted)
        {
            _budget.Change(value - _accounted);
            _accounted = value;
        }
    }
    /// <summary>
    /// Sets _disposed first so a second Dispose releases nothing, and returns the whole accounted
    /// amount to the budget even if disposing the inner stream throws.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            try { _inner.Dispose(); }
            finally
            {
                _budget.Change(-_accounted);
                _accounted = 0;
            }
        }
        base.Dispose(disposing);
    }
}
