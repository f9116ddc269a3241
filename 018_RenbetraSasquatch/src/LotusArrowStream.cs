/*
 * Streams a Lotus dataset as Arrow record batches in one of two shapes, chosen by the projection.
 * The dense shape has one row per logical sheet row and one column per projected source column.
 * The sparse shape has one row per cell, with its position, record details, raw bytes and decoded
 * text. ReadAsync fills one LotusColumnBuffer per schema field through AppendRowAsync or
 * AppendCellAsync, then builds the arrays. The pooled scratch arrays, the cursor _position and the
 * counter _completed carry over between batches, and Cleanup returns the arrays and runs the
 * release callback once.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;


internal sealed class LotusArrowStream : IArrowArrayStream
{
    private readonly LotusDataset _data;
    private readonly int _sheetIndex;
    private readonly LotusProjection _projection;
    private readonly IProgress<LotusProgress>? _progress;
    /// <summary>
    /// Rows the stream will produce in total; ReadAsync compares _completed against it to detect
    /// the end.
    /// </summary>
    private readonly long _total;
    /// <summary>
    /// Invoked at most once, because Cleanup swaps it to null before calling it.
    /// </summary>
    private Action? _release;
    private byte[]? _body;
    private byte[]? _utf8;
    private char[]? _characters;
    /// <summary>
    /// Shared cursor: an index into _data.Cells in sparse mode, and into the sheet's Cells index
    /// list in dense mode.
    /// </summary>
    private int _position;
    private long _completed;
    private long _lastReport;
    private bool _started;
    /// <summary>
    /// Int flags so they can be used with Interlocked and Volatile; _cleaned makes Cleanup run once
    /// even if Dispose and a read both reach it.
    /// </summary>
    private int _reading, _disposed, _ended, _cleaned;
    /// <summary>
    /// One slot per source column, holding the _data.Cells index of the current row's cell or -1,
    /// so source columns must lie in 0..255.
    /// </summary>
    private readonly int[] _rowCells = new int[256];

    internal LotusArrowStream(LotusDataset data, int sheetIndex, LotusProjection projection, IProgress<LotusProgress>? progress, Action release)
    {
        _data = data;
        _sheetIndex = sheetIndex;
        _projection = projection;
        _progress = progress;
        _release = release;
        // A sparse stream counts cells, either all of them when sheetIndex is negative or only
        // those on the chosen sheet; a dense stream uses the sheet's logical row count.
        if (projection.IsSparse)
        {
            long count = 0;
            foreach (LotusCell cell in data.Cells)
                if (sheetIndex < 0 || cell.Sheet == sheetIndex) count++;
            _total = count;
        }
        else _total = data.Sheets[sheetIndex].Metadata.LogicalRowCount;
    }

    public Schema Schema => _projection.Schema;

    public ValueTask<RecordBatch?> ReadNextRecordBatchAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        // Claims the reading flag; a second read while one is in flight throws instead of sharing
        // the cursor and scratch buffers.
        if (Interlocked.CompareExchange(ref _reading, 1, 0) != 0)
            throw new InvalidOperationException("Concurrent Lotus batch reads are not supported.");
        // After the end or a dispose, the flag is released and Cleanup runs here, so a disposed
        // stream throws and an ended one returns null.
        if (Volatile.Read(ref _disposed) != 0 || Volatile.Read(ref _ended) != 0)
        {
            Volatile.Write(ref _reading, 0);
            Cleanup();
            ThrowIfDisposed();
            return ValueTask.FromResult<RecordBatch?>(null);
        }
        return ReadAsync(cancellationToken);
    }

    private async ValueTask<RecordBatch?> ReadAsync(CancellationToken token)
    {
        RecordBatch? output = null;
        try
        {
            token.ThrowIfCancellationRequested();
            // The first read sends a forced progress report at zero, even for an empty stream.
            if (!_started) { _started = true; Report(true); ThrowIfDisposed(); }
            // An empty stream, or one already drained, reports completion and returns null without
            // renting buffers.
            if (_completed == _total)
            {
                Report(true); ThrowIfDisposed(); token.ThrowIfCancellationRequested();
                Volatile.Write(ref _ended, 1); return null;
            }
            _body ??= ArrayPool<byte>.Shared.Rent(65536);
            _characters ??= ArrayPool<char>.Shared.Rent(131072);
            _utf8 ??= ArrayPool<byte>.Shared.Rent(262144);
            // Rows are capped by the projection capacity and the remainder; for example capacity
            // 1000, total 2500 and 2000 done gives 500.
            int rows = (int)Math.Min(_projection.Capacity, _total - _completed);
            LotusColumnBuffer[] buffers = new LotusColumnBuffer[Schema.FieldsList.Count];
            for (int c = 0; c < buffers.Length; c++)
                buffers[c] = new LotusColumnBuffer(Schema.GetFieldByIndex(c).DataType, rows);
            int local = 0;
            long approximate = 0;
            while (local < rows)
            {
                if (_projection.IsSparse)
                {
                    while (_sheetIndex >= 0 && _data.Cells[_position].Sheet != _sheetIndex) _position++;
                    LotusCell cell = _data.Cells[_position++];
                    approximate += await AppendCellAsync(buffers, cell, token).ConfigureAwait(false);
                }
                else approximate += await AppendRowAsync(buffers, token).ConfigureAwait(false);
                local++;
                _completed++;
                // Every 1024 rows, since 1023 masks the low ten bits, the loop checks
                // cancellation, offers a throttled progress report and checks for disposal.
                if ((_completed & 1023) == 0) { token.ThrowIfCancellationRequested(); Report(false); ThrowIfDisposed(); }
                // The byte estimate can end a batch early, so the batch length is local and may be
                // less than rows.
                if (approximate >= _projection.Options.TargetBatchBytes) break;
            }
            token.ThrowIfCancellationRequested();
            ThrowIfDisposed();
            IArrowArray[] arrays = new IArrowArray[buffers.Length];
            try
            {
                MemoryAllocator allocator = _projection.Options.Allocator ?? MemoryAllocator.Default.Value;
                for (int i = 0; i < arrays.Length; i++) arrays[i] = buffers[i].Build(allocator);
                output = new RecordBatch(Schema, arrays, local);
            }
            catch
            {
                // Arrays built before a failure are disposed so a partial batch leaks nothing.
                foreach (IArrowArray? array in arrays) array?.Dispose();
                throw;
            }
            // A batch that drains the stream reports completion and marks it ended, so the next
            // call returns null without entering ReadAsync.
            if (_completed == _total)
            {
                Report(true); ThrowIfDisposed(); token.ThrowIfCancellationRequested();
                Volatile.Write(ref _ended, 1);
            }
            return output;
        }
        catch
        {
            // Any failure, cancellation included, ends the stream, so later reads return null.
            output?.Dispose();
            Volatile.Write(ref _ended, 1);
            throw;
        }
        finally
        {
            Volatile.Write(ref _reading, 0);
            // The reading flag is cleared before the checks, so a Dispose that saw a read in
            // progress still gets Cleanup from here.
            if (Volatile.Read(ref _ended) != 0 || Volatile.Read(ref _disposed) != 0) Cleanup();
        }
    }

    private async ValueTask<long> AppendRowAsync(LotusColumnBuffer[] buffers, CancellationToken token)
    {
        LotusSheet sheet = _data.Sheets[_sheetIndex];
        // The target sheet row is the first data row plus rows already emitted; overflow throws
        // rather than wrapping.
        int row = checked(sheet.Metadata.Lotus.FirstDataRow + (int)_completed);
        Array.Fill(_rowCells, -1);
        while (_position < sheet.Cells.Length)
        {
            int index = sheet.Cells[_position];
            LotusCell cell = _data.Cells[index];
            // The sheet's cell list is walked in order and stops at the first cell past the target
            // row, leaving _position there for the next row; cells for earlier rows are passed
            // over.
            if (cell.Row > row) break;
            // If a column holds more than one cell on the row, the first one seen is kept.
            if (cell.Row == row && _rowCells[cell.Column] < 0) _rowCells[cell.Column] = index;
            _position++;
        }
        // Each column is counted at 9 bytes, plus the variable-length text and binary bytes added
        // below; for example 4 columns start at 36.
        long bytes = (long)buffers.Length * 9;
        foreach (LotusProjectedColumn projected in _projection.Columns)
        {
            int index = _rowCells[projected.SourceColumn];
            LotusCell cell = index >= 0 ? _data.Cells[index] : default;
            LotusColumnBuffer primary = buffers[projected.Primary];
            // A missing cell or any kind other than Number or Text gives null in the primary
            // column.
            if (index < 0 || cell.Kind is not (LotusValueKind.Number or LotusValueKind.Text)) primary.Null();
            else if (cell.Kind == LotusValueKind.Number)
            {
                if (projected.Type.TypeId == ArrowTypeId.String) bytes += AppendNumericText(primary, cell.Number);
                else if (projected.Type.TypeId == ArrowTypeId.Double) primary.Number(cell.Number);
                else
                {
                    // Time64 columns use conversion mode 2 and all other temporal columns mode 1.
                    long value = LotusTemporal.Convert(cell.Number,
                        projected.Type.TypeId == ArrowTypeId.Time64 ? 2 : 1,
                        out _);
                    // For Date32 the value is divided by 86,400,000,000, the number of
                    // microseconds in a day, with integer division truncating toward zero.
                    primary.Integer(projected.Type.TypeId == ArrowTypeId.Date32 ? value / 86_400_000_000L : value);
                }
            }
            else
            {
                // The text record's body is read into the shared _body buffer and the cell's text
                // is sliced from it by offset and length.
                await _data.ReadBodyAsync(cell.TextRecord, _body!, token).ConfigureAwait(false);
                ThrowIfDisposed();
                ReadOnlySpan<byte> raw = _body.AsSpan(cell.TextOffset, cell.TextLength);
                if (projected.Type.TypeId == ArrowTypeId.Binary)
                {
                    primary.Bytes(raw);
                    bytes += raw.Length;
                }
                else
                {
                    // The source stream's text decoder converts the raw bytes to UTF-8, using
                    // _characters as scratch, and returns the UTF-8 length.
                    int count = _data.Sources[sheet.Stream].Text.ToUtf8(raw, _characters, _utf8);
                    primary.Bytes(_utf8.AsSpan(0, count));
                    bytes += count;
                }
            }
            if (projected.Status >= 0)
            {
                // The status column names the Error, NotAvailable and UnknownCache kinds and is
                // null for every other cell and for a missing cell.
                if (index >= 0 && cell.Kind is LotusValueKind.Error or LotusValueKind.NotAvailable or LotusValueKind.UnknownCache)
                    buffers[projected.Status].Bytes(KindName(cell.Kind));
                else buffers[projected.Status].Null();
            }
        }
        return bytes;
    }

    private static int AppendNumericText(LotusColumnBuffer buffer, double value)
    {
        Span<byte> destination = stackalloc byte[32];
        // Utf8Formatter uses its default format; output that does not fit in 32 bytes throws.
        if (!Utf8Formatter.TryFormat(value, destination, out int length, default))
            throw new InvalidOperationException("Numeric text exceeded its bounded buffer.");
        buffer.Bytes(destination[..length]);
        return length;
    }

    private async ValueTask<long> AppendCellAsync(LotusColumnBuffer[] buffers, LotusCell cell, CancellationToken token)
    {
        LotusRecordDescription record = _data.Records[cell.Record].Description;
        // The sparse schema uses fixed positions: 0 to 6 for location and record details, 7 for
        // the kind name, 8 for the number, 9 for the decoded text, 10 for the raw record body, 11
        // for the raw text, 12 for the formula bytes, 13 for the parsed formula length and 14 for
        // the format.
        buffers[0].Integer(cell.Sheet);
        buffers[1].Integer(_data.Sheets[cell.Sheet].SourceSheet);
        buffers[2].Integer(cell.Row);
        buffers[3].Integer(cell.Column);
        buffers[4].Integer(record.StreamIndex);
        buffers[5].Integer(record.Offset);
        buffers[6].Integer(record.Identifier);
        buffers[7].Bytes(KindName(cell.Kind));
        if (cell.Kind == LotusValueKind.Number) buffers[8].Number(cell.Number);
        else buffers[8].Null();
        // The record body must be appended, along with its formula slice, before any text read
        // below reuses _body.
        await _data.ReadBodyAsync(cell.Record, _body!, token).ConfigureAwait(false);
        ThrowIfDisposed();
        buffers[10].Bytes(_body.AsSpan(0, (int)record.Length));
        if (cell.FormulaLength > 0) buffers[12].Bytes(_body.AsSpan(cell.FormulaOffset, cell.FormulaLength));
        else buffers[12].Null();
        buffers[13].Integer(cell.ParsedFormulaLength);
        buffers[14].Integer(cell.Format);
        // The size estimate is the record length plus the formula bytes plus 128, with the text
        // bytes added later.
        long size = record.Length + cell.FormulaLength + 128;
        if (cell.Kind is LotusValueKind.Text or LotusValueKind.StringCache or LotusValueKind.Comment)
        {
            // Text held in another record overwrites _body; when the text is in the same record,
            // the body already loaded is reused.
            if (cell.TextRecord != cell.Record)
            {
                await _data.ReadBodyAsync(cell.TextRecord, _body!, token).ConfigureAwait(false);
                ThrowIfDisposed();
            }
            ReadOnlySpan<byte> raw = _body.AsSpan(cell.TextOffset, cell.TextLength);
            buffers[11].Bytes(raw); size += raw.Length;
            // Text flagged as invalid keeps its raw bytes in column 11 but gets null decoded text.
            if (cell.InvalidText) buffers[9].Null();
            else
            {
                int length = _data.Sources[record.StreamIndex].Text.ToUtf8(raw, _characters, _utf8);
                buffers[9].Bytes(_utf8.AsSpan(0, length)); size += length;
            }
        }
        else { buffers[9].Null(); buffers[11].Null(); }
        return size;
    }

    /// <summary>
    /// These are the UTF-8 labels written to the kind and status columns; any other kind value
    /// throws.
    /// </summary>
    private static ReadOnlySpan<byte> KindName(LotusValueKind kind) => kind switch
    {
        LotusValueKind.Blank => "Blank"u8,
        LotusValueKind.Number => "Number"u8,
        LotusValueKind.Text => "Text"u8,
        LotusValueKind.Error => "ERR"u8,
        LotusValueKind.NotAvailable => "NA"u8,
        LotusValueKind.UnknownCache => "UnknownCache"u8,
        LotusValueKind.Unrepresentable => "Unrepresentable"u8,
        LotusValueKind.StringCache => "StringCache"u8,
        LotusValueKind.Comment => "Comment"u8,
        _ => throw new InvalidOperationException(),
    };

    private void Report(bool force)
    {
        if (_progress == null) return;
        long now = Stopwatch.GetTimestamp();
        // Unforced reports are skipped after completion and sent at most once per tenth of a
        // second, since Stopwatch.Frequency is ticks per second.
        if (force || (_completed < _total && now - _lastReport >= Stopwatch.Frequency / 10))
        {
            _lastReport = now;
            _progress.Report(new LotusProgress(_projection.IsSparse ? LotusProgressPhase.SparseSemantics : LotusProgressPhase.ArrowSemantics, _completed, _total));
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

    public void Dispose()
    {
        Volatile.Write(ref _disposed, 1);
        // During an active read, Cleanup is left to that read's finally block, which checks
        // _disposed after clearing _reading.
        if (Volatile.Read(ref _reading) == 0) Cleanup();
    }

    private void Cleanup()
    {
        if (Interlocked.Exchange(ref _cleaned, 1) != 0) return;
        // When the dataset is encrypted, pooled arrays are cleared on return so their contents do
        // not stay in the shared pool.
        bool cleanup = _data.Description.IsEncrypted;
        if (_body != null) { ArrayPool<byte>.Shared.Return(_body, cleanup); _body = null; }
        if (_utf8 != null) { ArrayPool<byte>.Shared.Return(_utf8, cleanup); _utf8 = null; }
        if (_characters != null) { ArrayPool<char>.Shared.Return(_characters, cleanup); _characters = null; }
        Interlocked.Exchange(ref _release, null)?.Invoke();
    }
}

/// <summary>
/// Wraps one Arrow builder for a single column, chosen by type: Date32 shares the Int32 builder,
/// Timestamp and Time64 share the Int64 builder, and a Null field only counts entries.
/// </summary>
internal sealed class LotusColumnBuffer
{
    private readonly IArrowType _type;
    private readonly Int32Array.Builder? _int;
    private readonly Int64Array.Builder? _long;
    private readonly DoubleArray.Builder? _double;
    private readonly StringArray.Builder? _text;
    private readonly BinaryArray.Builder? _binary;
    /// <summary>
    /// The length given to NullArray, since the Null type has no builder.
    /// </summary>
    private int _nullCount;

    internal LotusColumnBuffer(IArrowType type, int capacity)
    {
        _type = type;
        switch (type.TypeId)
        {
            case ArrowTypeId.Int32 or ArrowTypeId.Date32:
                _int = new Int32Array.Builder().Reserve(capacity); break;
            case ArrowTypeId.Int64 or ArrowTypeId.Timestamp or ArrowTypeId.Time64:
                _long = new Int64Array.Builder().Reserve(capacity); break;
            case ArrowTypeId.Double:
                _double = new DoubleArray.Builder().Reserve(capacity); break;
            case ArrowTypeId.String:
                _text = new StringArray.Builder().Reserve(capacity); break;
            case ArrowTypeId.Binary:
                _binary = new BinaryArray.Builder().Reserve(capacity); break;
            case ArrowTypeId.Null: break;
            default: throw new NotSupportedException("Unsupported Lotus Arrow field " + type.Name + ".");
        }
    }

    internal void Integer(long value)
    {
        // For Int32 and Date32 columns the checked cast throws OverflowException when the value
        // does not fit in 32 bits.
        if (_int != null) _int.Append(checked((int)value)); else _long!.Append(value);
    }

    /// <summary>
    /// The caller must match the method to the column type; the wrong one dereferences a null
    /// builder.
    /// </summary>
    internal void Number(double value) => _double!.Append(value);

    internal void Bytes(ReadOnlySpan<byte> bytes)
    {
        if (_text != null) _text.Append(bytes);
        else _binary!.Append(bytes);
    }

    internal void Null()
    {
        switch (_type.TypeId)
        {
            case ArrowTypeId.Int32 or ArrowTypeId.Date32: _int!.AppendNull(); break;
            case ArrowTypeId.Int64 or ArrowTypeId.Timestamp or ArrowTypeId.Time64: _long!.AppendNull(); break;
            case ArrowTypeId.Double: _double!.AppendNull(); break;
            case ArrowTypeId.String: _text!.AppendNull(); break;
            case ArrowTypeId.Binary: _binary!.AppendNull(); break;
            case ArrowTypeId.Null: _nullCount++; break;
        }
    }

    internal IArrowArray Build(MemoryAllocator allocator)
    {
        switch (_type.TypeId)
        {
            case ArrowTypeId.Int32: return _int!.Build(allocator);
            case ArrowTypeId.Int64: return _long!.Build(allocator);
            case ArrowTypeId.Double: return _double!.Build(allocator);
            case ArrowTypeId.String: return _text!.Build(allocator);
            case ArrowTypeId.Binary: return _binary!.Build(allocator);
            case ArrowTypeId.Null: return new NullArray(_nullCount);
            // The built Int32Array's value and validity buffers are reused for the Date32Array,
            // and the temporary array is disposed by the using block.
            case ArrowTypeId.Date32:
                using (Int32Array values = _int!.Build(allocator))
                    return new Date32Array(values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0);
            case ArrowTypeId.Timestamp or ArrowTypeId.Time64:
                using (Int64Array values = _long!.Build(allocator)) return _type is TimestampType ts
                    ? new TimestampArray(ts, values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0)
                    : new Time64Array((Time64Type)_type, values.ValueBuffer.Retain(), values.NullBitmapBuffer.Retain(), values.Length, values.NullCount, 0);
        }
        // Reached only for a type the constructor already rejected.
        throw new InvalidOperationException();
    }
}
