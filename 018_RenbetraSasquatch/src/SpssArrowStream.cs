/*
 * Exposes the rows of an opened SPSS dataset as a pull-based stream of Arrow record batches.
 * SpssProjection is built once from the dataset and read options. It validates the column
 * selection, builds the Arrow schema (optionally with a missing-value companion field per column),
 * groups the selected columns by Arrow type, and derives a per-batch row capacity from the row
 * limit and byte budget. SpssArrowStream creates a row cursor on the first read and fills a batch
 * builder from it until the capacity or byte budget is reached. After the last row it checks the
 * row count, reports completion and releases its resources at most once. Reads must not overlap,
 * and a Dispose that arrives during a read leaves cleanup to that read's exit.
 */
using System.Runtime.CompilerServices;
using System.Buffers;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

internal sealed class SpssArrowStream : IArrowArrayStream
{
    private readonly SpssDataset _data;
    private readonly SpssProjection _plan;
    private readonly SpssProgressReporter _progress;
    private readonly bool _report;
    private readonly SpssDiagnosticLog _diagnostics;
    private Action? _release;
    private SpssRowCursor? _cursor;
    /// <summary>
    /// _reading, _disposed and _ended are 0/1 flags accessed only through Interlocked or Volatile
    /// so that Dispose can run on another thread during a read.
    /// </summary>
    private int _reading;
    private int _disposed;
    private int _ended;
    private bool _started;
    /// <summary>
    /// Rows appended across all batches so far; used to clamp capacity, pace progress and check the
    /// final count.
    /// </summary>
    private long _rows;

    /// <summary>The exact Arrow schema exposed before the first batch is read.</summary>
    public Schema Schema => _plan.Schema;

    internal SpssArrowStream(SpssDataset data, SpssProjection plan,
        IProgress<SpssProgress>? progress, IProgress<SpssDiagnostic>? diagnostics, Action release)
    {
        _data = data;
        _plan = plan;
        _release = release;
        _report = progress is not null;
        _progress = new(progress, SpssProgressPhase.ReadingRecordBatches, 1, 1,
            data.Source.Length, data.RowCount);
        _diagnostics = new(diagnostics);
    }

    public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Claims the read flag so a second call made while a read is pending throws. Every exit
        // path below clears the flag again.
        if (Interlocked.CompareExchange(ref _reading, 1, 0) != 0)
            throw new InvalidOperationException("Concurrent SPSS batch reads are not supported.");
        // A Dispose that ran after the first check saw _reading set and skipped cleanup, so this
        // path must do it before throwing.
        if (Volatile.Read(ref _disposed) != 0)
        {
            Volatile.Write(ref _reading, 0);
            Cleanup();
            ThrowIfDisposed();
        }
        // After completion or a failed read, further calls return null without touching the
        // cursor.
        if (Volatile.Read(ref _ended) != 0)
        {
            Volatile.Write(ref _reading, 0);
            return ValueTask.FromResult<RecordBatch?>(null);
        }
        // The read flag stays set here; ReadAsync's finally clears it when the asynchronous read
        // finishes.
        return ReadAsync(cancellationToken);
    }

    private async ValueTask<RecordBatch?> ReadAsync(CancellationToken token)
    {
        try
        {
            token.ThrowIfCancellationRequested();
            if (!_started)
            {
                _started = true;
                _progress.Start();
                ThrowIfDisposed();
            }
            // The cursor receives the progress reporter and the disposal check only when a
            // progress sink was supplied.
            _cursor ??= new(_data, _plan.Selected, _diagnostics, _report ? _progress : null,
                _report ? ThrowIfDisposed : null);
            bool hasRow = await _cursor.MoveNextAsync(token).ConfigureAwait(false);
            ThrowIfDisposed();
            if (!hasRow)
                return Complete(null, token);
            // Clamps the batch to the rows left per metadata, e.g. capacity 1000, RowCount 2500,
            // 2000 rows read gives 500. A negative (unknown) count or an overrun leaves remaining
            // at or below zero, so capacity is unchanged.
            int capacity = _plan.Capacity;
            long remaining = _data.RowCount - _rows;
            if (remaining > 0) capacity = (int)Math.Min(capacity, remaining);
            using var builder = new SpssArrowBatchBuilder(_data, _plan, capacity, _diagnostics);
            do
            {
                builder.Append(_cursor);
                _rows++;
                // Reports progress every 1024 rows, tested with a bit mask.
                if (_report && (_rows & 1023) == 0)
                {
                    _progress.Intermediate(_rows, _cursor.BytesProcessed);
                    ThrowIfDisposed();
                }
                // The batch closes at the row limit or once its bytes reach the budget. The
                // appended row is already consumed, so the next call starts with MoveNextAsync.
                if (builder.Length == capacity || builder.Bytes >= _plan.ByteBudget)
                {
                    ThrowIfDisposed();
                    token.ThrowIfCancellationRequested();
                    return builder.Build();
                }
                hasRow = await _cursor.MoveNextAsync(token).ConfigureAwait(false);
                ThrowIfDisposed();
            } while (hasRow);
            // The cursor ran out mid-batch, so this partial batch is the last one.
            return Complete(builder.Build(), token);
        }
        catch
        {
            // Any failure ends the stream for good and releases the cursor and callback, so later
            // calls return null.
            Volatile.Write(ref _ended, 1);
            Cleanup();
            throw;
        }
        finally
        {
            Volatile.Write(ref _reading, 0);
            // Performs the cleanup that a Dispose arriving during this read deferred.
            if (Volatile.Read(ref _disposed) != 0) Cleanup();
        }
    }

    /// <summary>
    /// Finishes the stream, with batch being null when this call found no rows. The count is
    /// checked only when metadata gives a non-negative row count. If anything here throws, the
    /// batch is disposed because the caller will never receive it.
    /// </summary>
    private RecordBatch? Complete(RecordBatch? batch, CancellationToken token)
    {
        try
        {
            if (_data.RowCount >= 0 && _rows != _data.RowCount)
                _diagnostics.Add("RowCountDisagreement",
                    "Lazy traversal found a different count from the opened metadata.");
            token.ThrowIfCancellationRequested();
            _progress.Complete(_rows);
            ThrowIfDisposed();
            Volatile.Write(ref _ended, 1);
            Cleanup();
            return batch;
        }
        catch
        {
            batch?.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        // Only the first Dispose acts. If a read is in progress, cleanup is left to that read's
        // finally block.
        if (Interlocked.Exchange(ref _disposed, 1) == 0 && Volatile.Read(ref _reading) == 0)
            Cleanup();
    }

    private void Cleanup()
    {
        // Swapping each field to null lets Cleanup be reached from Dispose, a failure and
        // completion while disposing the cursor and invoking release at most once.
        Interlocked.Exchange(ref _cursor, null)?.Dispose();
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
}

/// <summary>
/// Links a source column index to its field position in the output schema.
/// </summary>
internal readonly record struct SpssProjectedColumn(int SourceIndex, int FieldIndex, SpssColumn Column);

internal sealed class SpssProjection
{
    public readonly int[] Indices;
    public readonly bool[] Selected;
    public readonly Schema Schema;
    public readonly bool Missing;
    public readonly int Capacity;
    public readonly long ByteBudget;
    public readonly SpssProjectedColumn[] Doubles;
    public readonly SpssProjectedColumn[] Int8s;
    public readonly SpssProjectedColumn[] Int16s;
    public readonly SpssProjectedColumn[] Int32s;
    public readonly SpssProjectedColumn[] Int64s;
    public readonly SpssProjectedColumn[] Timestamps;
    public readonly SpssProjectedColumn[] Durations;
    public readonly SpssProjectedColumn[] Characters;
    public readonly long NumericBytesPerRow;

    public SpssProjection(SpssDataset data, SpssReadOptions options)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.BatchSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.TargetBatchBytes);
        ArgumentNullException.ThrowIfNull(options.Selection);
        // Without explicit indices, the selection's names are resolved to source indices.
        Indices = options.Selection.Indices is null
            ? ArrowProjectionPlan.ResolveColumns(data.Description.Columns, options.Selection.Names)
                .Select(c => c.SourceIndex).ToArray()
            : options.Selection.Indices.ToArray();
        Selected = new bool[data.Columns.Count];
        foreach (int i in Indices)
        {
            // The unsigned cast rejects negative indices in the same comparison as too-large ones.
            if ((uint)i >= (uint)Selected.Length)
                throw new ArgumentOutOfRangeException(nameof(options), "Projected source index is out of range.");
            if (Selected[i]) throw new ArgumentException("A source index was projected more than once.", nameof(options));
            Selected[i] = true;
        }
        Missing = options.IncludeMissingCompanions;
        ByteBudget = options.TargetBatchBytes;
        // Holds every dataset column name, case-insensitively, so companion field names cannot
        // collide with any of them.
        var reserved = new HashSet<string>(data.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
        var fields = new List<Apache.Arrow.Field>(Indices.Length * (Missing ? 2 : 1));
        var doubles = new List<SpssProjectedColumn>();
        var int8s = new List<SpssProjectedColumn>();
        var int16s = new List<SpssProjectedColumn>();
        var int32s = new List<SpssProjectedColumn>();
        var int64s = new List<SpssProjectedColumn>();
        var timestamps = new List<SpssProjectedColumn>();
        var durations = new List<SpssProjectedColumn>();
        var characters = new List<SpssProjectedColumn>();
        long byteCost = 0;
        foreach (int sourceIndex in Indices)
        {
            SpssColumn column = data.Columns[sourceIndex];
            string source = sourceIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            // FieldIndex is taken before this column's field is added, so it counts any companion
            // fields placed earlier.
            var projected = new SpssProjectedColumn(sourceIndex, fields.Count, column);
            switch (column.ArrowType.TypeId)
            {
                case Apache.Arrow.Types.ArrowTypeId.Double: doubles.Add(projected); break;
                case Apache.Arrow.Types.ArrowTypeId.Int8: int8s.Add(projected); break;
                case Apache.Arrow.Types.ArrowTypeId.Int16: int16s.Add(projected); break;
                case Apache.Arrow.Types.ArrowTypeId.Int32: int32s.Add(projected); break;
                case Apache.Arrow.Types.ArrowTypeId.Int64: int64s.Add(projected); break;
                case Apache.Arrow.Types.ArrowTypeId.Timestamp: timestamps.Add(projected); break;
                case Apache.Arrow.Types.ArrowTypeId.Duration: durations.Add(projected); break;
                default: characters.Add(projected); break;
            }
            // Numeric columns (width 0) add 9 bytes per row, or 18 with companions.
            if (column.Width == 0) NumericBytesPerRow += Missing ? 18 : 9;
            var metadata = new Dictionary<string, string>
            {
                ["spss.source_index"] = source,
                ["spss.print_format"] = column.Print.ToString(),
                ["spss.storage_width"] = column.Width.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)
            };
            fields.Add(new(column.Name, column.ArrowType, true, metadata));
            // Per-row cost estimate: numeric columns cost 9; character columns cost width times 1
            // for binary output or 4 otherwise, plus 5. Width 10 as text costs 45, or 90 with
            // companions. A checked sum throws on overflow.
            long width = column.Width == 0 ? 9 : (long)column.Width *
                (data.Settings.Characters == CharacterOutput.Binary ? 1 : 4) + 5;
            byteCost = checked(byteCost + width * (Missing ? 2 : 1));
            if (Missing)
            {
                string missingName = ArrowProjectionPlan.ReserveMissingFieldName(column.Name, reserved);
                // A numeric column's companion is always double; a character column's companion
                // keeps the column's own type.
                fields.Add(new(missingName, column.Width == 0 ? Apache.Arrow.Types.DoubleType.Default : column.ArrowType, true,
                    new Dictionary<string, string> { ["spss.missing_value_for"] = column.Name, ["spss.source_index"] = source }));
            }
        }
        Schema = new(fields, null);
        Doubles = doubles.ToArray(); Int8s = int8s.ToArray(); Int16s = int16s.ToArray();
        Int32s = int32s.ToArray(); Int64s = int64s.ToArray(); Timestamps = timestamps.ToArray();
        Durations = durations.ToArray(); Characters = characters.ToArray();
        // Rows per batch is the smaller of BatchSize (capped at 1048576) and the byte budget
        // (capped at 1 GiB) divided by per-row cost, never below 1. For example, a 1,000,000-byte
        // budget at cost 90 allows 11111 rows, and an empty selection divides by 1.
        Capacity = (int)Math.Max(1, Math.Min(Math.Min(options.BatchSize, 1048576),
            Math.Min(ByteBudget, 1073741824L) / Math.Max(1, byteCost)));
    }
}
