using System.Buffers;
using System.Diagnostics;
using System.Threading.Channels;
using Apache.Arrow;
using Apache.Arrow.Types;
using ParquetSharp;
using ParquetSharp.Arrow;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data;

/// <summary>
/// One Arrow column filled strictly in row order: row n must be written (Set or SetNull) before
/// row n + 1.
/// </summary>
internal abstract class SequentialColumnBuilder : IDisposable
{
    /// <summary>The number of rows written so far.</summary>
    internal int Written { get; private set; }

    internal abstract long EstimatedByteCount { get; }

    internal abstract void SetNull(int rowIndex);

    /// <summary>
    /// Builds the array of the first rowCount rows; pooled buffers the array points at are handed
    /// to owners, which the caller frees after the array is no longer used.
    /// </summary>
    internal abstract IArrowArray Build(int rowCount, ICollection<IMemoryOwner<byte>> owners);

    /// <summary>Claims rowIndex as the next row; any other index is a writer fault.</summary>
    protected void RequireNext(int rowIndex)
    {
        if (rowIndex != Written)
        {
            throw new InvalidOperationException(
                $"Row {rowIndex} was written out of order; row {Written} is next.");
        }
        Written++;
    }

    protected void ValidateLength(int rowCount)
    {
        if (rowCount != Written)
        {
            throw new InvalidOperationException(
                $"The column holds {Written} rows but the batch has {rowCount}.");
        }
    }

    public virtual void Dispose()
    {
    }
}

/// <summary>A sequential column builder taking values of type T.</summary>
internal abstract class SequentialColumnBuilder<T> : SequentialColumnBuilder
{
    internal abstract void Set(int rowIndex, T value);
}

/// <summary>
/// Process-wide timings of the import pipeline (parsing, Parquet encoding, footer rewriting) and
/// the pooled buffers the column builders draw from.
/// </summary>
internal static class ArrowImportDiagnostics
{
    private static long producerTicks;
    private static long writerTicks;
    private static long footerTicks;
    private static long allocatedBytes;

    internal static TimeSpan ProducerTime => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref producerTicks));
    internal static TimeSpan WriterTime => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref writerTicks));
    internal static TimeSpan FooterTime => Stopwatch.GetElapsedTime(0, Interlocked.Read(ref footerTicks));
    internal static long AllocatedBytes => Interlocked.Read(ref allocatedBytes);

    internal static IMemoryOwner<byte> Allocate(int bytes)
    {
        Interlocked.Add(ref allocatedBytes, bytes);
        return MemoryPool<byte>.Shared.Rent(Math.Max(1, bytes));
    }

    internal static long StartProducerWork() => Stopwatch.GetTimestamp();

    internal static void CompleteProducerWork(long started) =>
        Interlocked.Add(ref producerTicks, Stopwatch.GetTimestamp() - started);

    internal static long StartWriterWork() => Stopwatch.GetTimestamp();

    internal static void CompleteWriterWork(long started) =>
        Interlocked.Add(ref writerTicks, Stopwatch.GetTimestamp() - started);

    internal static long StartFooterWork() => Stopwatch.GetTimestamp();

    internal static void CompleteFooterWork(long started) =>
        Interlocked.Add(ref footerTicks, Stopwatch.GetTimestamp() - started);
}

/// <summary>A schema field matched to the catalogue column it stores.</summary>
internal sealed record ArrowColumnDescriptor(int Index, DataColumn Column, Field Field);

/// <summary>
/// A built record batch and what must be released once it has been written.
/// </summary>
internal sealed class ArrowRecordBatchLease : IDisposable
{
    private Action? release;

    internal ArrowRecordBatchLease(RecordBatch batch, Action release)
    {
        Batch = batch;
        this.release = release;
    }

    internal RecordBatch Batch { get; }

    public void Dispose() => Interlocked.Exchange(ref release, null)?.Invoke();
}

/// <summary>
/// The column builders of one frame's schema: each batch gets fresh builders of the field types.
/// </summary>
internal sealed class ArrowBatchLayout
{
    private readonly DataFrameEntity frame;
    private readonly Schema schema;

    internal ArrowBatchLayout(DataFrameEntity frame, Schema schema)
    {
        if (schema.FieldsList.Count != frame.Columns.Count)
        {
            throw new InvalidDataFileException("The Arrow schema does not match the dataset metadata.");
        }
        this.frame = frame;
        this.schema = schema;
    }

    internal ArrowRecordBatchBuilder CreateBatch(int capacity)
    {
        var builders = new SequentialColumnBuilder[schema.FieldsList.Count];
        try
        {
            for (int index = 0; index < builders.Length; index++)
            {
                builders[index] = CreateBuilder(schema.FieldsList[index], frame.Columns[index], capacity);
            }
        }
        catch
        {
            foreach (SequentialColumnBuilder? builder in builders) builder?.Dispose();
            throw;
        }
        return new ArrowRecordBatchBuilder(schema, frame, builders);
    }

    private static SequentialColumnBuilder CreateBuilder(Field field, DataColumn column, int capacity)
    {
        return field.DataType switch
        {
            DoubleType => Fixed<double>(capacity, static (v, n, l, c) => new DoubleArray(v, n, l, c, 0)),
            FloatType => Fixed<float>(capacity, static (v, n, l, c) => new FloatArray(v, n, l, c, 0)),
            HalfFloatType => Fixed<Half>(capacity, static (v, n, l, c) => new HalfFloatArray(v, n, l, c, 0)),
            Int8Type => Fixed<sbyte>(capacity, static (v, n, l, c) => new Int8Array(v, n, l, c, 0)),
            Int16Type => Fixed<short>(capacity, static (v, n, l, c) => new Int16Array(v, n, l, c, 0)),
            Int32Type => Fixed<int>(capacity, static (v, n, l, c) => new Int32Array(v, n, l, c, 0)),
            Int64Type => Fixed<long>(capacity, static (v, n, l, c) => new Int64Array(v, n, l, c, 0)),
            UInt8Type => Fixed<byte>(capacity, static (v, n, l, c) => new UInt8Array(v, n, l, c, 0)),
            UInt16Type => Fixed<ushort>(capacity, static (v, n, l, c) => new UInt16Array(v, n, l, c, 0)),
            UInt32Type => Fixed<uint>(capacity, static (v, n, l, c) => new UInt32Array(v, n, l, c, 0)),
            UInt64Type => Fixed<ulong>(capacity, static (v, n, l, c) => new UInt64Array(v, n, l, c, 0)),
            BooleanType => new BooleanColumnBuilder(capacity, defaultNull: false),
            StringType => new StringColumnBuilder(capacity),
            BinaryType => new BinaryColumnBuilder(capacity),
            GuidType => new GuidColumnBuilder(capacity),
            Decimal128Type => new DecimalColumnBuilder(column, capacity),
            Date32Type => new DateColumnBuilder(capacity, defaultNull: false),
            TimestampType timestamp => new TimestampColumnBuilder(capacity, defaultNull: false, timestamp.Unit),
            DurationType duration => new DurationColumnBuilder(capacity, defaultNull: false, duration.Unit),
            _ => throw new NotSupportedException(
                $"Column '{field.Name}' has Arrow type {field.DataType.Name}, which cannot be built row by row.")
        };
    }

    private static FixedWidthColumnBuilder<T> Fixed<T>(int capacity,
        Func<ArrowBuffer, ArrowBuffer, int, int, IArrowArray> build) where T : unmanaged =>
        new(capacity, defaultNull: false, build);
}

/// <summary>
/// Builds one record batch row by row: writers append the current row's values, CompleteRow
/// closes the row (columns nobody wrote become null), BuildLease hands over the batch.
/// </summary>
internal sealed class ArrowRecordBatchBuilder : IDisposable
{
    private readonly Schema schema;
    private readonly DataFrameEntity frame;
    private readonly SequentialColumnBuilder[] builders;
    private bool built;

    internal ArrowRecordBatchBuilder(Schema schema, DataFrameEntity frame, SequentialColumnBuilder[] builders)
    {
        this.schema = schema;
        this.frame = frame;
        this.builders = builders;
    }

    /// <summary>The index of the row being written.</summary>
    internal int CurrentRow { get; private set; }

    internal long EstimatedByteCount
    {
        get
        {
            long total = 0;
            foreach (SequentialColumnBuilder builder in builders) total += builder.EstimatedByteCount;
            return total;
        }
    }

    /// <summary>
    /// The writer of the data column read from source column sourceIndex (missing-value flag
    /// columns sharing the index are not data columns).
    /// </summary>
    internal ArrowSourceWriter<T, T> GetSourceWriter<T>(int sourceIndex)
    {
        for (int index = 0; index < frame.Columns.Count; index++)
        {
            DataColumn column = frame.Columns[index];
            if (column.IsFlaggedMissingValues || column.OriginalIndex != sourceIndex) continue;
            if (builders[index] is not SequentialColumnBuilder<T> builder)
            {
                throw new InvalidOperationException(
                    $"Column '{column.Name}' is stored as {schema.FieldsList[index].DataType.Name}, not {typeof(T).Name}.");
            }
            return new ArrowSourceWriter<T, T>(this, builder, static value => value);
        }
        throw new InvalidDataFileException($"The frame has no column for source column {sourceIndex}.");
    }

    internal void CompleteRow()
    {
        foreach (SequentialColumnBuilder builder in builders)
        {
            if (builder.Written == CurrentRow) builder.SetNull(CurrentRow);
        }
        CurrentRow++;
    }

    internal ArrowRecordBatchLease BuildLease()
    {
        if (built) throw new InvalidOperationException("The batch has already been built.");
        built = true;
        var owners = new List<IMemoryOwner<byte>>();
        var arrays = new List<IArrowArray>(builders.Length);
        try
        {
            foreach (SequentialColumnBuilder builder in builders) arrays.Add(builder.Build(CurrentRow, owners));
            var batch = new RecordBatch(schema, arrays, CurrentRow);
            return new ArrowRecordBatchLease(batch, () =>
            {
                batch.Dispose();
                foreach (IMemoryOwner<byte> owner in owners) owner.Dispose();
            });
        }
        catch
        {
            foreach (IArrowArray array in arrays) array.Dispose();
            foreach (IMemoryOwner<byte> owner in owners) owner.Dispose();
            throw;
        }
    }

    public void Dispose()
    {
        foreach (SequentialColumnBuilder builder in builders) builder.Dispose();
    }
}

/// <summary>
/// Appends source values of type TSource to the current row of one column stored as TValue.
/// </summary>
internal struct ArrowSourceWriter<TSource, TValue>
{
    private readonly ArrowRecordBatchBuilder batch;
    private readonly SequentialColumnBuilder<TValue> column;
    private readonly Func<TSource, TValue> convert;

    internal ArrowSourceWriter(ArrowRecordBatchBuilder batch, SequentialColumnBuilder<TValue> column,
        Func<TSource, TValue> convert)
    {
        this.batch = batch;
        this.column = column;
        this.convert = convert;
    }

    internal void Append(TSource value) => column.Set(batch.CurrentRow, convert(value));

    internal void AppendSystemMissing() => column.SetNull(batch.CurrentRow);
}

/// <summary>
/// Encodes record batches to a Parquet file on a background task, so the producer parses the next
/// batch while the previous one is written. Each lease is released once its batch is written.
/// </summary>
internal sealed class ArrowBatchWritePipeline : IAsyncDisposable
{
    private readonly Channel<ArrowRecordBatchLease> queue =
        Channel.CreateBounded<ArrowRecordBatchLease>(new BoundedChannelOptions(2)
        {
            SingleReader = true,
            SingleWriter = true,
        });
    private readonly Task consumer;

    internal ArrowBatchWritePipeline(string fileName, Schema schema, int rowGroupSize,
        bool useDictionaryEncoding)
    {
        consumer = Task.Run(() => ConsumeAsync(fileName, schema, rowGroupSize, useDictionaryEncoding));
    }

    internal async ValueTask WriteAsync(ArrowRecordBatchLease batch, CancellationToken cancellationToken)
    {
        try
        {
            await queue.Writer.WriteAsync(batch, cancellationToken).ConfigureAwait(false);
        }
        catch (ChannelClosedException)
        {
            // The writer stopped: its own failure is the one to report.
            batch.Dispose();
            await consumer.ConfigureAwait(false);
            throw;
        }
        catch
        {
            batch.Dispose();
            throw;
        }
    }

    /// <summary>Writes the remaining batches and closes the file.</summary>
    internal async Task CompleteAsync()
    {
        queue.Writer.TryComplete();
        await consumer.ConfigureAwait(false);
    }

    private async Task ConsumeAsync(string fileName, Schema schema, int rowGroupSize, bool useDictionaryEncoding)
    {
        try
        {
            using var propertiesBuilder = new WriterPropertiesBuilder()
                .Compression(Compression.Snappy)
                .MaxRowGroupLength(Math.Max(1, rowGroupSize));
            if (!useDictionaryEncoding) propertiesBuilder.DisableDictionary();
            using var writerProperties = propertiesBuilder.Build();
            using var arrowProperties = new ArrowWriterPropertiesBuilder().StoreSchema().Build();
            using var writer = new FileWriter(fileName, schema, writerProperties, arrowProperties);
            await foreach (ArrowRecordBatchLease lease in queue.Reader.ReadAllAsync().ConfigureAwait(false))
            {
                using (lease)
                {
                    long started = ArrowImportDiagnostics.StartWriterWork();
                    writer.WriteBufferedRecordBatch(lease.Batch);
                    ArrowImportDiagnostics.CompleteWriterWork(started);
                }
            }
            writer.Close();
        }
        catch
        {
            // The producer may still be writing: stop it, and release what it queued.
            queue.Writer.TryComplete();
            while (queue.Reader.TryRead(out ArrowRecordBatchLease? pending)) pending.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        queue.Writer.TryComplete();
        try
        {
            await consumer.ConfigureAwait(false);
        }
        catch
        {
            // A failure was already reported through WriteAsync or CompleteAsync.
        }
        while (queue.Reader.TryRead(out ArrowRecordBatchLease? pending)) pending.Dispose();
    }
}
