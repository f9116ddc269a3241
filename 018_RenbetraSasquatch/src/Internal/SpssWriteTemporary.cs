/*
 * Provides a size-budgeted temporary file for SPSS writing, and turns Arrow record-batch cells
 * into SPSS numeric and character values. SpssWriteTemporary opens a uniquely named scratch file
 * that is deleted on close and wraps it in SpssBudgetedStream. That wrapper charges a shared
 * SpssWriteBudget for each byte written or sized past the highest end offset already charged, and
 * refunds it on shrink or dispose. SpssWriteValues binds one column plan to one batch and reads
 * the primary Arrow column plus an optional companion column holding missing-value codes. Numeric
 * emits eight little-endian bytes per cell and Character returns encoded bytes; both throw
 * ArgumentException rather than store a value that would collide with or lose information in SPSS
 * storage.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Owns one scratch file for its lifetime; a null directory falls back to the system temp path.
/// </summary>
internal sealed class SpssWriteTemporary(string directory, SpssWriteBudget budget) : IDisposable
{
    /// <summary>
    /// CreateNew plus a fresh GUID name means an existing file is never reused, and DeleteOnClose
    /// removes the file once the stream is closed.
    /// </summary>
    internal Stream Stream { get; } = new SpssBudgetedStream(new FileStream(
        Path.Combine(directory ?? Path.GetTempPath(), "renbetra-spss-" + Guid.NewGuid().ToString("N") + ".tmp"),
        FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65_536, FileOptions.Asynchronous | FileOptions.DeleteOnClose), budget);

    /// <summary>
    /// Disposing the wrapper also returns every byte this file charged to the budget.
    /// </summary>
    public void Dispose() => Stream.Dispose();
}

/// <summary>
/// Forwards all reads, seeks and flushes unchanged and intercepts only operations that can grow or
/// shrink the file, so the budget tracks file size rather than traffic.
/// </summary>
internal sealed class SpssBudgetedStream(Stream inner, SpssWriteBudget budget) : Stream
{
    private readonly Stream _inner = inner;
    private readonly SpssWriteBudget _budget = budget;
    /// <summary>
    /// High-water mark already charged to the budget, in bytes from the start of the file.
    /// </summary>
    private long _accounted;
    /// <summary>
    /// Guards against refunding the budget twice when Dispose is called again.
    /// </summary>
    private bool _disposed;
    public override bool CanRead => _inner.CanRead;
    public override bool CanSeek => _inner.CanSeek;
    public override bool CanWrite => _inner.CanWrite;
    public override long Length => _inner.Length;
    public override long Position { get => _inner.Position; set => _inner.Position = value; }
    /// <summary>
    /// Charges only growth beyond the mark: after writing 100 bytes at position 0 the mark is 100,
    /// and a later 20-byte write at position 50 ends at 70 and charges nothing.
    /// </summary>
    private void Reserve(long end)
    {
        if (end <= _accounted)
            return;
        // The budget is charged before the mark moves, so if Change throws the mark is left
        // unchanged and no later refund covers bytes never charged.
        _budget.Change(end - _accounted);
        _accounted = end;
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        // The charge is taken before the write so the budget can stop it; checked turns a position
        // overflow into an exception rather than a negative end.
        Reserve(checked(_inner.Position + count));
        _inner.Write(buffer, offset, count);
    }
    public override void Write(ReadOnlySpan<byte> buffer)
    {
        Reserve(checked(_inner.Position + buffer.Length));
        _inner.Write(buffer);
    }
    public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        WriteAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
    public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default)
    {
        // Reserves synchronously from the current position before the asynchronous write starts,
        // so the charge is in place even while the write is still pending.
        Reserve(checked(_inner.Position + buffer.Length));
        return _inner.WriteAsync(buffer, cancellationToken);
    }
    public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
    public override int Read(Span<byte> buffer) => _inner.Read(buffer);
    public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
        _inner.ReadAsync(buffer, offset, count, cancellationToken);
    public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default) =>
        _inner.ReadAsync(buffer, cancellationToken);
    public override void Flush() => _inner.Flush();
    public override Task FlushAsync(CancellationToken cancellationToken) => _inner.FlushAsync(cancellationToken);
    public override long Seek(long offset, SeekOrigin origin) => _inner.Seek(offset, origin);
    /// <summary>
    /// Growing goes through Reserve like a write; shrinking refunds the difference after the inner
    /// file has actually been truncated.
    /// </summary>
    public override void SetLength(long value)
    {
        Reserve(value);
        _inner.SetLength(value);
        if (value < _accounted)
        {
            // Example: a mark of 100 and SetLength(40) passes -60 to the budget and lowers the
            // mark to 40.
            _budget.Change(value - _accounted);
            _accounted = value;
        }
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && !_disposed)
        {
            _disposed = true;
            // The finally block refunds the whole charged amount even when closing the inner file
            // throws.
            try { _inner.Dispose(); }
            finally { _budget.Change(-_accounted); _accounted = 0; }
        }
        base.Dispose(disposing);
    }
}

/// <summary>
/// Reads one column of one record batch; a companion value, when present, replaces a null primary
/// value and must be a declared missing value.
/// </summary>
internal readonly struct SpssWriteValues
{
    /// <summary>
    /// Microsecond offset of midnight 14 October 1582 from the Unix epoch; it is negative because
    /// that date comes first, and timestamps are measured from it.
    /// </summary>
    internal static readonly long EpochMicroseconds = (new DateTime(1582, 10, 14) - DateTime.UnixEpoch).Ticks / 10;
    private readonly SpssWriteColumnPlan _column;
    private readonly Apache.Arrow.Array _primary, _companion;
    private readonly SpssWritePlan _plan;
    private readonly Apache.Arrow.Types.ArrowTypeId _type;
    private readonly Apache.Arrow.Types.TimeUnit _unit;
    internal SpssWriteValues(SpssWritePlan plan, SpssWriteColumnPlan column, Apache.Arrow.RecordBatch batch)
    {
        _plan = plan; _column = column; _primary = (Apache.Arrow.Array)batch.Column(column.PrimaryIndex);
        Apache.Arrow.Array? companion = column.CompanionIndex >= 0 ? (Apache.Arrow.Array)batch.Column(column.CompanionIndex) : null;
        _companion = companion;
        _type = column.Field.DataType.TypeId;
        // Only timestamp and duration types carry a unit; other types default to microseconds,
        // which ToMicroseconds passes through unchanged.
        _unit = column.Field.DataType switch
        {
            Apache.Arrow.Types.TimestampType timestamp => timestamp.Unit,
            Apache.Arrow.Types.DurationType duration => duration.Unit,
            _ => Apache.Arrow.Types.TimeUnit.Microsecond,
        };
    }
    /// <summary>
    /// Writes exactly eight little-endian bytes into destination: a double, or the raw bits of a
    /// mapped missing code.
    /// </summary>
    internal void Numeric(int row, Span<byte> destination)
    {
        // A row with both a primary value and a companion value is rejected because it cannot say
        // which one to store.
        bool primaryNull = _primary.IsNull(row);
        bool companionValue = _companion is not null && !_companion.IsNull(row);
        double value;
        if (companionValue)
        {
            if (!primaryNull)
                throw new ArgumentException($"'{_column.Field.Name}' has simultaneous primary and companion values at batch row {row}.");
            // With a merged conversion the companion code is mapped to a Float64 bit pattern;
            // otherwise the companion is read as a raw double.
            value = _column.Conversion is { KeepSeparate: false } conversion
                ? MappedNumber(conversion, _companion!, row)
                : ((Apache.Arrow.DoubleArray)_companion!).Values[row];
            // A companion value of -DBL_MAX, the system-missing value, is accepted only when the
            // column has a conversion; any other companion value must pass the column's
            // user-missing check.
            if (value == double.MinValue ? _column.Conversion is null : !_column.IsMissing(value))
                throw new ArgumentException($"'{_column.Field.Name}' has a companion value outside its declared user-missing definition.");
        }
        else if (primaryNull)
        { _column.Conversion?.ValidateSystemMissing(); value = double.MinValue; }
        else
        {
            // For primary values that the reader recorded as missing codes, the mapped bits are
            // written as-is and the rest of the method is skipped; SPSS sources are matched on the
            // value's Float64 pattern, others on the Arrow cell itself.
            if (_column.Conversion is { ReadsPrimaryCodes: true, KeepSeparate: false } readerMissing && (DataFrameDescription.IsSpss(readerMissing.Binding.SourceFormat)
                    ? readerMissing.TryMap(MissingValueCode.FromFloat64(Number(row)), out MissingValueCode sourceMapped)
                    : readerMissing.TryMap(_primary, row, out sourceMapped)))
            { System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(destination, sourceMapped.Bits); return; }
            value = Number(row);
            // An ordinary value equal to -DBL_MAX would read back as system missing, so it is
            // refused unless the NativeMissingCodes option is set.
            if (value == double.MinValue && !_plan.Options.NativeMissingCodes)
                throw new ArgumentException("A non-null -DBL_MAX collides with SPSS system missing; use a null or NativeMissingCodes.");
        }
        System.Buffers.Binary.BinaryPrimitives.WriteUInt64LittleEndian(destination, BitConverter.DoubleToUInt64Bits(value));
    }
    /// <summary>
    /// Throws unless the code maps to a Float64 entry, so a string code can never reach numeric
    /// storage.
    /// </summary>
    private static double MappedNumber(WriterMissingColumnPlan conversion, Apache.Arrow.IArrowArray source, int row)
    {
        if (!conversion.TryMap(source, row, out MissingValueCode code) || code.Kind != MissingValueCodeKind.Float64)
            throw new ArgumentException("A missing companion contains a code absent from the prepared numeric mapping.");
        return BitConverter.UInt64BitsToDouble(code.Bits);
    }
    /// <summary>
    /// Returns the bytes to store, or default with nullString set when the primary is null and no
    /// companion replaces it.
    /// </summary>
    internal ReadOnlySpan<byte> Character(int row, SpssWriteScratch scratch, out bool nullString)
    {
        bool primaryNull = _primary.IsNull(row), companionValue = _companion is not null && !_companion.IsNull(row);
        if (!primaryNull && companionValue)
            throw new ArgumentException($"'{_column.Field.Name}' has simultaneous primary and companion values at batch row {row}.");
        nullString = primaryNull && !companionValue;
        if (nullString)
            return default;
        // The binary flag is set for Arrow String columns and for mapped codes of String kind;
        // only then are bytes re-encoded for a non-UTF-8 target.
        bool binary = _type == Apache.Arrow.Types.ArrowTypeId.String;
        ReadOnlySpan<byte> value;
        if (companionValue && _column.Conversion is { KeepSeparate: false } conversion)
        {
            if (!conversion.TryMap(_companion!, row, out MissingValueCode mapped))
                throw new ArgumentException("A missing companion contains a code absent from the prepared mapping.");
            ReadOnlyMemory<byte> bytes = mapped.Bytes; value = bytes.Span; binary = mapped.Kind == MissingValueCodeKind.String;
        }
        else
        {
            var array = (Apache.Arrow.BinaryArray)(companionValue ? _companion! : _primary);
            int start = array.ValueOffsets[row], unbounded = array.ValueOffsets[row + 1];
            // Offsets are checked against the value buffer before slicing, so a malformed array
            // raises ArgumentException instead of an out-of-range error.
            if (start < 0 || unbounded < start || unbounded > array.ValueBuffer.Length)
                throw new ArgumentException("Malformed Arrow character offsets.");
            value = array.ValueBuffer.Span.Slice(start, unbounded - start);
        }
        // Code page 65001 is UTF-8, so flagged text needs conversion only for other target
        // encodings.
        if (binary && _plan.Encoding.CodePage != 65001)
        {
            ReadOnlySpan<byte> originalPortable = value;
            // The POR encoding keeps running totals, so they are read before encoding and only the
            // delta from this value is added to the column.
            SpssPorEncoding? por = _plan.Encoding as SpssPorEncoding; long approx = por is null ? 0 : por.Approximations, repl = por is null ? 0 : por.Replacements, affected = por is null ? 0 : por.AffectedValues;
            value = scratch.Encode(value, _plan.Encoding);
            if (por is not null)
            {
                _column.PorApproximations = checked(_column.PorApproximations + por.Approximations - approx);
                _column.PorReplacements = checked(_column.PorReplacements + por.Replacements - repl);
                _column.PorAffectedValues = checked(_column.PorAffectedValues + por.AffectedValues - affected);
            }
            // Compares the value before and after conversion so that a lossy character mapping
            // cannot silently turn an ordinary value into a declared missing one.
            if (_plan.IsPortable && !companionValue && _column.IsMissing(value) && !_column.IsOriginalCharacterMissing(originalPortable))
                throw new ArgumentException("POR character conversion would turn an ordinary value into a declared missing value.");
        }
        else
        {
            // This branch stores the bytes unchanged, so they are checked for width and for
            // decodability in the target encoding instead of being converted.
            if (value.Length > _plan.StringLimit) throw new ArgumentException("Character value exceeds the maximum SPSS string width.");
            _ = _plan.Encoding.GetCharCount(value);   // validity gate only
            if (_plan.IsPortable && _type == Apache.Arrow.Types.ArrowTypeId.Binary) _plan.ValidatePortableBinary(value);
        }
        // Every companion value, mapped or read raw, must match the column's declared missing set
        // once encoded.
        if (companionValue && !_column.IsMissing(value))
            throw new ArgumentException($"'{_column.Field.Name}' has an undeclared character missing value.");
        return value;
    }
    /// <summary>
    /// Turns the primary cell into a double; narrow integers and floats widen exactly, 64-bit
    /// integers are checked, and date and time values become seconds.
    /// </summary>
    private double Number(int row) => _type switch
    {
        Apache.Arrow.Types.ArrowTypeId.Boolean => ((Apache.Arrow.BooleanArray)_primary).GetValue(row)!.Value ? 1 : 0,
        Apache.Arrow.Types.ArrowTypeId.Int8 => ((Apache.Arrow.Int8Array)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.Int16 => ((Apache.Arrow.Int16Array)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.Int32 => ((Apache.Arrow.Int32Array)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.UInt8 => ((Apache.Arrow.UInt8Array)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.UInt16 => ((Apache.Arrow.UInt16Array)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.UInt32 => ((Apache.Arrow.UInt32Array)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.Int64 => Safe(((Apache.Arrow.Int64Array)_primary).Values[row]),
        Apache.Arrow.Types.ArrowTypeId.UInt64 => SafeUnsigned(((Apache.Arrow.UInt64Array)_primary).Values[row]),
        Apache.Arrow.Types.ArrowTypeId.Float => ((Apache.Arrow.FloatArray)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.Double => ((Apache.Arrow.DoubleArray)_primary).Values[row],
        Apache.Arrow.Types.ArrowTypeId.Date32 => Temporal(checked(((Apache.Arrow.Date32Array)_primary).Values[row] * 86_400L * 1_000_000L), true),
        Apache.Arrow.Types.ArrowTypeId.Timestamp => Temporal(ToMicroseconds(((Apache.Arrow.TimestampArray)_primary).Values[row], _unit), true),
        Apache.Arrow.Types.ArrowTypeId.Duration => Temporal(ToMicroseconds(((Apache.Arrow.DurationArray)_primary).Values[row], _unit), false),
        _ => throw new NotSupportedException($"Unsupported SPSS numeric input {_type}."),
    };
    /// <summary>
    /// Example: 2 seconds becomes 2,000,000; 1,500 nanoseconds leaves a remainder of 500 and
    /// throws, because sub-microsecond precision would be lost.
    /// </summary>
    private static long ToMicroseconds(long value, Apache.Arrow.Types.TimeUnit unit) => unit switch
    {
        Apache.Arrow.Types.TimeUnit.Second => checked(value * 1_000_000),
        Apache.Arrow.Types.TimeUnit.Millisecond => checked(value * 1_000),
        Apache.Arrow.Types.TimeUnit.Microsecond => value,
        Apache.Arrow.Types.TimeUnit.Nanosecond when value % 1_000 == 0 => value / 1_000,
        _ => throw new ArgumentException("SPSS temporal input must retain exact microsecond precision.")
    };
    /// <summary>
    /// Returns seconds from the 1582 origin for timestamps, or plain seconds for durations, and
    /// throws unless rounding the result back gives the exact input.
    /// </summary>
    internal static double Temporal(long microseconds, bool timestamp)
    {
        long origin = timestamp ? EpochMicroseconds : 0;
        // Subtracts in decimal to avoid long overflow; example: a duration of 1,500,000
        // microseconds gives 1.5 seconds, and back is 1,500,000.
        double seconds = (double)(((decimal)microseconds - origin) / 1_000_000m), back = Math.Round(seconds * 1_000_000.0, MidpointRounding.ToEven);
        // The first test keeps back inside the long range, since 2^63 itself does not fit, before
        // the round trip is compared in Int128.
        if (back is < -9.223372036854776E18 or >= 9.223372036854776E18 || (long)back + (Int128)origin != microseconds)
            throw new ArgumentException("SPSS binary64 seconds cannot preserve this temporal value's precision.");
        return seconds;
    }
    private static double Safe(long value)
    {
        double converted = value;
        // 2^63 is tested first because casting it back to long is out of range; 2^53 + 1 rounds to
        // 2^53, fails the round trip and throws.
        return converted >= 9.223372036854776E18 || (long)converted != value
            ? throw new ArgumentException("Int64 value is not exactly representable in SPSS binary64 storage.") : converted;
    }
    private static double SafeUnsigned(ulong value)
    {
        double converted = value;
        // Same round-trip test as Safe; 2^64 is excluded before the cast to ulong.
        return converted >= 1.8446744073709552E19 || (ulong)converted != value
            ? throw new ArgumentException("UInt64 value is not exactly representable in SPSS binary64 storage.") : converted;
    }
}
