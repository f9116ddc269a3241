/*
 * Builds Arrow timestamp, duration and date32 columns from .NET DateTime, TimeSpan and DateOnly
 * values. Each converts a value into a signed count from the Unix epoch or of the chosen unit and
 * delegates storage to a FixedWidthColumnBuilder. Each wrapper checks row order and length with
 * its own RequireNext and ValidateLength before forwarding the same row index, which the inner
 * builder then checks again. Size estimates and disposal pass straight through to the inner
 * builder, so its pooled buffers are freed unless Build has already handed them over.
 */
using System.Buffers;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Data;

internal sealed class TimestampColumnBuilder : SequentialColumnBuilder<DateTime>
{
    private readonly TimeUnit unit;
    private readonly FixedWidthColumnBuilder<long> inner;

    internal TimestampColumnBuilder(int capacity, bool defaultNull, TimeUnit unit)
    {
        this.unit = unit;
        // The timestamp type carries no time zone.
        var type = new TimestampType(unit, (string?)null);
        this.inner = new FixedWidthColumnBuilder<long>(capacity, defaultNull,
            (values, validity, length, nullCount) =>
                new TimestampArray(type, values, validity, length, nullCount, 0));
    }

    internal override void Set(int rowIndex, DateTime value)
    {
        RequireNext(rowIndex);
        // The DateTimeKind is dropped, so local and UTC values keep their written clock time
        // without conversion: 1970-01-02 00:00 of any kind gives 864,000,000,000 ticks, which is
        // 86,400,000 in Millisecond. Integer division truncates toward zero, so 1.5 seconds before
        // 1970 becomes -1 in Second.
        long ticks = DateTime.SpecifyKind(value, DateTimeKind.Unspecified).Ticks -
            DateTime.UnixEpoch.Ticks;
        // DateTime ticks are 100 ns: nanoseconds multiply by 100 and can overflow for dates far
        // from 1970, any other unit divides the ticks down to that unit.
        inner.Set(rowIndex, unit switch
        {
            TimeUnit.Nanosecond => checked(ticks * 100),
            TimeUnit.Second => ticks / TimeSpan.TicksPerSecond,
            TimeUnit.Millisecond => ticks / TimeSpan.TicksPerMillisecond,
            _ => ticks / 10
        });
    }
    internal override long EstimatedByteCount => inner.EstimatedByteCount;

    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        inner.SetNull(rowIndex);
    }
    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        return inner.Build(rowCount, owners);
    }
    public override void Dispose() => inner.Dispose();
}

internal sealed class DurationColumnBuilder : SequentialColumnBuilder<TimeSpan>
{
    private readonly TimeUnit unit;
    private readonly FixedWidthColumnBuilder<long> inner;

    internal DurationColumnBuilder(int capacity, bool defaultNull, TimeUnit unit)
    {
        this.unit = unit;
        // Unlike timestamps, durations reject an unknown unit at construction.
        DurationType type = unit switch
        {
            TimeUnit.Second => DurationType.Second,
            TimeUnit.Millisecond => DurationType.Millisecond,
            TimeUnit.Microsecond => DurationType.Microsecond,
            TimeUnit.Nanosecond => DurationType.Nanosecond,
            _ => throw new ArgumentOutOfRangeException(nameof(unit))
        };
        this.inner = new FixedWidthColumnBuilder<long>(capacity, defaultNull,
            (values, validity, length, nullCount) =>
                new DurationArray(type, values, validity, length, nullCount, 0));
    }

    /// <summary>
    /// Negative spans also truncate toward zero: -1.5 s stored in Second becomes -1.
    /// </summary>
    internal override void Set(int rowIndex, TimeSpan value)
    {
        RequireNext(rowIndex);
        // The same tick scaling as timestamps: only Nanosecond multiplies, and other units
        // divide the ticks down to that unit.
        inner.Set(rowIndex, unit switch
        {
            TimeUnit.Nanosecond => checked(value.Ticks * 100),
            TimeUnit.Second => value.Ticks / TimeSpan.TicksPerSecond,
            TimeUnit.Millisecond => value.Ticks / TimeSpan.TicksPerMillisecond,
            _ => value.Ticks / 10
        });
    }
    internal override long EstimatedByteCount => inner.EstimatedByteCount;

    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        inner.SetNull(rowIndex);
    }
    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        return inner.Build(rowCount, owners);
    }
    public override void Dispose() => inner.Dispose();
}

internal sealed class DateColumnBuilder : SequentialColumnBuilder<DateOnly>
{
    /// <summary>
    /// The day number of 1970-01-01 counted from 0001-01-01, which is 719162.
    /// </summary>
    private static readonly int UnixEpochDayNumber =
        DateOnly.FromDateTime(DateTime.UnixEpoch).DayNumber;
    private readonly FixedWidthColumnBuilder<int> inner;

    internal DateColumnBuilder(int capacity, bool defaultNull)
    {
        this.inner = new FixedWidthColumnBuilder<int>(capacity, defaultNull,
            (values, validity, length, nullCount) =>
                new Date32Array(values, validity, length, nullCount, 0));
    }
    internal override void Set(int rowIndex, DateOnly value)
    {
        RequireNext(rowIndex);
        // Stores signed days from the epoch: 1970-01-11 gives 10 and 1969-12-31 gives -1.
        inner.Set(rowIndex, checked(value.DayNumber - UnixEpochDayNumber));
    }
    internal override long EstimatedByteCount => inner.EstimatedByteCount;

    internal override void SetNull(int rowIndex)
    {
        RequireNext(rowIndex);
        inner.SetNull(rowIndex);
    }
    internal override IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners)
    {
        ValidateLength(rowCount);
        return inner.Build(rowCount, owners);
    }
    public override void Dispose() => inner.Dispose();
}
