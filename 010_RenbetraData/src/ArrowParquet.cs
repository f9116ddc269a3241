/*
 * Maps Renbetra column descriptors to Arrow types so frames can be written as Snappy-compressed
 * Parquet, and checks Arrow schemas read from Parquet against dataset metadata before values are
 * pulled out row by row. On the write side, CreateSchema builds one field per column through
 * GetArrowType, and RewriteWithSchemaAsync streams record batches from a source file into a writer
 * from CreateWriter. It then updates the "datadoc" footer entry through
 * UpdateDataDocMetadataAsync. On the read side, ValidateReadSchema pairs schema fields with
 * columns by position, and GetValue with the time, GUID and Int96 helpers turn one array slot into
 * a CLR value. Decimal bounds are enforced both on declared column metadata and on stored
 * Decimal128 types.
 */
using Apache.Arrow;
using Apache.Arrow.Arrays;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using Renbetra.Catalog.Domain;
using ParquetSharp;
using ParquetSharp.Arrow;
using TimeUnit = Apache.Arrow.Types.TimeUnit;

using Renbetra.Data.Metadata.Model;
using Renbetra.Sasquatch;

namespace Renbetra.Data;

/// <summary>Conversions between Renbetra column descriptors and Arrow/Parquet schemas.</summary>
internal static class ArrowParquet
{
    /// <summary>
    /// Batch size used when reading the source in RewriteWithSchemaAsync, so each record batch
    /// handed to the writer holds at most this many rows.
    /// </summary>
    internal const int MaximumBatchRowCount = 65_536;
    /// <summary>
    /// System.Decimal carries at most 28–29 significant digits and a scale of at most 28, so
    /// Decimal128 types beyond these limits are rejected on both read and write paths.
    /// </summary>
    internal const int MaximumDecimalPrecision = 29;
    internal const int MaximumDecimalScale = 28;

    /// <summary>
    /// The runtime runs this once, before any member of the class is used, so the GUID extension is
    /// registered before CreateSchema emits GuidType fields or GetGuidValue sees GuidArray
    /// instances.
    /// </summary>
    static ArrowParquet()
    {
        GuidExtensionDefinition.Instance.AddToDefaultRegistry();
    }

    internal static Apache.Arrow.Schema CreateSchema(DataFrameEntity frame)
    {
        // Fields keep column order, which ValidateReadSchema and PopulateOrValidateDecimalMetadata
        // later rely on when they pair fields and columns by index.
        var fields = new List<Field>(frame.Columns.Count);
        foreach (var column in frame.Columns)
        {
            // A column without a storage type is rejected here with its name, before
            // GetNonDecimalArrowType would fail with a less specific NotSupportedException.
            if (column.DataType == DataType.None)
            {
                throw new InvalidOperationException($"Column '{column.Name}' has no storage type.");
            }

            fields.Add(new Field(
                column.Name,
                GetArrowType(column),
                column.Nullable));
        }
        // The schema carries no key-value metadata; the datadoc text is written into the file
        // footer separately, after the data.
        return new Apache.Arrow.Schema(fields, null);
    }

    internal static FileWriter CreateWriter(string targetFileName, Apache.Arrow.Schema schema,
        int rowGroupSize, bool useParallelEncoding = false)
    {
        // Math.Max keeps the row-group length at least 1, so a rowGroupSize of 0 or a negative
        // value yields one-row groups instead of an invalid setting.
        using var writerProperties = new WriterPropertiesBuilder()
            .Compression(Compression.Snappy)
            .MaxRowGroupLength(Math.Max(1, rowGroupSize))
            .Build();
        // StoreSchema embeds the Arrow schema in the file so that types such as the GUID extension
        // can be restored when the file is read back.
        using var arrowProperties = new ArrowWriterPropertiesBuilder()
            .StoreSchema()
            .UseThreads(useParallelEncoding)
            .Build();
        return new FileWriter(targetFileName, schema, writerProperties, arrowProperties);
    }

    internal static ReaderProperties CreateReaderProperties(string fileName)
    {
        ReaderProperties properties = ReaderProperties.GetDefaultReaderProperties();
        long fileSize = new FileInfo(fileName).Length;
        // The Thrift limits grow with the file but never drop below 64 MiB: a 10 MB file gets
        // 67,108,864, and a 3 GB file is capped at int.MaxValue (2,147,483,647). This lets large
        // footers with many columns or row groups be parsed.
        int limit = (int)Math.Min(int.MaxValue, Math.Max(64L * 1024L * 1024L, fileSize));
        properties.SetThriftStringSizeLimit(limit);
        properties.SetThriftContainerSizeLimit(limit);
        return properties;
    }

    internal static async Task RewriteWithSchemaAsync(string sourceFileName, string targetFileName,
        Apache.Arrow.Schema schema, string? dataDoc, int rowGroupSize,
        CancellationToken cancellationToken, bool useParallelEncoding = false)
    {
        using var readerProperties = CreateReaderProperties(sourceFileName);
        using var arrowProperties = ArrowReaderProperties.GetDefault();
        arrowProperties.BatchSize = MaximumBatchRowCount;
        arrowProperties.UseThreads = true;
        arrowProperties.PreBuffer = false;
        using var reader = new FileReader(sourceFileName, readerProperties, arrowProperties);
        // Every row group and every column of the source is read, in file order.
        int[] rowGroups = Enumerable.Range(0, reader.NumRowGroups).ToArray();
        int[] columns = Enumerable.Range(0, reader.Schema.FieldsList.Count).ToArray();
        IArrowReader batchReader = reader.GetRecordBatchReader(rowGroups, columns);
        // If the batch reader does not implement IDisposable, the cast yields null and the using
        // statement does nothing.
        using var batchReaderResource = batchReader as IDisposable;
        // Batches are written unchanged under the target schema, so the source columns must
        // already line up with it in order and type.
        using var writer = CreateWriter(targetFileName, schema, rowGroupSize,
            useParallelEncoding);
        // The loop ends when the reader returns null at the end of the stream; each batch is
        // disposed once it has been written.
        while (await batchReader.ReadNextRecordBatchAsync(cancellationToken) is { } batch)
        {
            using (batch)
            {
                // Cancellation is checked once per batch in addition to being passed to the read
                // call, so a long rewrite stops between batches.
                cancellationToken.ThrowIfCancellationRequested();
                writer.WriteBufferedRecordBatch(batch);
            }
        }
        // The writer is closed before the footer update because UpdateDataDocMetadataAsync reopens
        // the file by name and needs a complete file.
        writer.Close();
        // The footer is rewritten when there is a datadoc to store or the schema has embedded
        // values; with a null dataDoc this removes any existing "datadoc" key.
        if (dataDoc is not null || RenbetraParquetMetadata.HasEmbeddedValues(schema))
        {
            await UpdateDataDocMetadataAsync(targetFileName, dataDoc, cancellationToken);
        }
    }

    internal static async Task SetDataDocMetadataAsync(string fileName, string? dataDoc,
        CancellationToken cancellationToken)
    {
        // Same behavior as UpdateDataDocMetadataAsync, including removal of the key when dataDoc
        // is null.
        await UpdateDataDocMetadataAsync(fileName, dataDoc, cancellationToken);
    }

    internal static async Task UpdateDataDocMetadataAsync(string fileName, string? dataDoc,
        CancellationToken cancellationToken)
    {
        // The start token is paired with CompleteFooterWork in the finally block, so the timing is
        // recorded even when the update throws or is cancelled.
        long footerStarted = ArrowImportDiagnostics.StartFooterWork();
        try
        {
            // A non-null dataDoc gives one update and no removals; a null dataDoc gives no updates
            // and removes "datadoc", so passing null clears the entry rather than leaving it.
            IEnumerable<ParquetMetadataEntry> updates = dataDoc is null
                ? System.Array.Empty<ParquetMetadataEntry>()
                : [new ParquetMetadataEntry("datadoc", dataDoc)];
            IEnumerable<string> removals = dataDoc is null ? ["datadoc"] : System.Array.Empty<string>();
            await ParquetMetadata.UpdateAsync(
                fileName,
                updates,
                removals,
                RenbetraParquetMetadata.WriteOptions,
                cancellationToken);
        }
        finally
        {
            ArrowImportDiagnostics.CompleteFooterWork(footerStarted);
        }
    }

    /// <summary>
    /// Only decimals need per-column precision and scale; every other type maps from DataType
    /// alone.
    /// </summary>
    private static IArrowType GetArrowType(DataColumn column)
    {
        if (column.DataType == DataType.Decimal)
        {
            var (requestedPrecision, requestedScale) = ValidateDecimalMetadata(column);
            return new Decimal128Type(requestedPrecision, requestedScale);
        }

        return GetNonDecimalArrowType(column.DataType);
    }

    /// <summary>
    /// DateTime maps to microsecond timestamps, and DateTime64 and DateTime96 map to nanosecond
    /// ones, all without a timezone. TimeSpan maps to microsecond durations and TimeSpan64 to
    /// nanosecond ones. These units must stay within what ValidateReadType accepts, or written
    /// files would fail to read back.
    /// </summary>
    private static IArrowType GetNonDecimalArrowType(DataType dataType)
    {
        return dataType switch
        {
            DataType.Double => DoubleType.Default,
            DataType.Int8 => Int8Type.Default,
            DataType.Int16 => Int16Type.Default,
            DataType.Int32 => Int32Type.Default,
            DataType.Int64 => Int64Type.Default,
            DataType.UInt8 => UInt8Type.Default,
            DataType.UInt16 => UInt16Type.Default,
            DataType.UInt32 => UInt32Type.Default,
            DataType.UInt64 => UInt64Type.Default,
            DataType.Half => HalfFloatType.Default,
            DataType.Float => FloatType.Default,
            DataType.String => StringType.Default,
            DataType.Uuid => new GuidType(),
            DataType.DateTime => new TimestampType(TimeUnit.Microsecond, (string?)null),
            DataType.DateTime64 or DataType.DateTime96 => new TimestampType(TimeUnit.Nanosecond, (string?)null),
            DataType.TimeSpan => DurationType.Microsecond,
            DataType.TimeSpan64 => DurationType.Nanosecond,
            DataType.DateOnly => Date32Type.Default,
            DataType.Boolean => BooleanType.Default,
            DataType.ByteArray => BinaryType.Default,
            _ => throw new NotSupportedException($"Arrow mapping is not available for {dataType}.")
        };
    }

    /// <summary>
    /// Both values must be present. For example, (18, 4) passes, (30, 2) fails on precision, and
    /// (10, 12) fails because scale exceeds precision.
    /// </summary>
    internal static (int Precision, int Scale) ValidateDecimalMetadata(DataColumn column)
    {
        if (column.DecimalPrecision is not { } precision ||
            column.DecimalScale is not { } scale)
        {
            throw new InvalidDataFileException(
                $"Decimal column '{column.Name}' must declare decimal precision and scale.");
        }
        if (precision < 1 || precision > MaximumDecimalPrecision)
        {
            throw new InvalidDataFileException(
                $"Decimal column '{column.Name}' has precision {precision}; " +
                $"CLR-compatible precision must be between 1 and {MaximumDecimalPrecision}.");
        }
        if (scale < 0 || scale > MaximumDecimalScale || scale > precision)
        {
            throw new InvalidDataFileException(
                $"Decimal column '{column.Name}' has scale {scale}; scale must be between 0 " +
                $"and {MaximumDecimalScale} and no greater than precision.");
        }
        return (precision, scale);
    }

    /// <summary>
    /// Columns and fields are paired by index, not name. With populate set, the stored precision
    /// and scale are copied into each decimal column; otherwise the declared values must match the
    /// stored ones exactly. In both modes, a non-decimal column stored as Decimal128 is rejected.
    /// </summary>
    internal static void PopulateOrValidateDecimalMetadata(Apache.Arrow.Schema schema,
        DataFrameEntity frame, bool populate)
    {
        if (schema.FieldsList.Count != frame.Columns.Count)
        {
            throw new InvalidDataFileException("Parquet schema does not match the supplied dataset metadata.");
        }

        for (int index = 0; index < frame.Columns.Count; index++)
        {
            DataColumn column = frame.Columns[index];
            Field field = schema.FieldsList[index];
            if (column.DataType != DataType.Decimal)
            {
                if (field.DataType is Decimal128Type)
                {
                    throw new InvalidDataFileException(
                        $"Column '{column.Name}' is decimal in Parquet but is declared as " +
                        $"{column.DataType} in datadoc.");
                }
                continue;
            }
            if (field.DataType is not Decimal128Type decimalType)
            {
                throw new InvalidDataFileException(
                    $"Decimal column '{column.Name}' uses incompatible Arrow type " +
                    $"'{DescribeType(field.DataType)}'.");
            }
            // Stored bounds are checked even when populating, so a column never receives precision
            // or scale outside the CLR decimal range.
            if (decimalType.Precision < 1 ||
                decimalType.Precision > MaximumDecimalPrecision ||
                decimalType.Scale < 0 ||
                decimalType.Scale > MaximumDecimalScale ||
                decimalType.Scale > decimalType.Precision)
            {
                throw new InvalidDataFileException(
                    $"Decimal column '{column.Name}' uses " +
                    $"Decimal128({decimalType.Precision},{decimalType.Scale}), " +
                    "which exceeds CLR decimal capacity.");
            }
            if (populate)
            {
                column.DecimalPrecision = decimalType.Precision;
                column.DecimalScale = decimalType.Scale;
            }
            else
            {
                // This also throws if the datadoc omits precision or scale, before the comparison
                // with the stored type.
                var (requestedPrecision, requestedScale) = ValidateDecimalMetadata(column);
                if (requestedPrecision != decimalType.Precision ||
                    requestedScale != decimalType.Scale)
                {
                    throw new InvalidDataFileException(
                        $"Decimal column '{column.Name}' declares Decimal128({requestedPrecision}," +
                        $"{requestedScale}) in datadoc but Parquet stores Decimal128(" +
                        $"{decimalType.Precision},{decimalType.Scale}).");
                }
            }
        }
    }

    /// <summary>
    /// Returns one descriptor per column, in which the index refers to the same position in both
    /// the schema and frame.Columns.
    /// </summary>
    internal static ArrowColumnDescriptor[] ValidateReadSchema(Apache.Arrow.Schema schema,
        DataFrameEntity frame)
    {
        if (schema.FieldsList.Count != frame.Columns.Count)
        {
            throw new InvalidDataFileException("Parquet schema does not match the supplied dataset metadata.");
        }

        var descriptors = new ArrowColumnDescriptor[frame.Columns.Count];
        for (int index = 0; index < frame.Columns.Count; index++)
        {
            Field field = schema.FieldsList[index];
            DataColumn column = frame.Columns[index];
            // Ordinal comparison is case-sensitive, so "Id" in Parquet against "id" in metadata
            // fails.
            if (!string.Equals(field.Name, column.Name, StringComparison.Ordinal))
            {
                throw new InvalidDataFileException(
                    $"Column {index} is named '{field.Name}' in Parquet but '{column.Name}' in the dataset metadata.");
            }
            ValidateReadType(field, column);
            descriptors[index] = new ArrowColumnDescriptor(index, column, field);
        }
        return descriptors;
    }

    internal static void ValidateReadType(Field field, DataColumn column)
    {
        IArrowType type = field.DataType;
        // Reading is more lenient than writing. DateTime accepts second, millisecond or
        // microsecond timestamps; TimeSpan accepts Duration, Time32 or Time64 in those units; Uuid
        // accepts the GUID extension or FixedSizeBinary(16). Any unlisted DataType, including
        // None, is treated as incompatible.
        bool compatible = column.DataType switch
        {
            DataType.Double => type is DoubleType,
            DataType.Int8 => type is Int8Type,
            DataType.Int16 => type is Int16Type,
            DataType.Int32 => type is Int32Type,
            DataType.Int64 => type is Int64Type,
            DataType.UInt8 => type is UInt8Type,
            DataType.UInt16 => type is UInt16Type,
            DataType.UInt32 => type is UInt32Type,
            DataType.UInt64 => type is UInt64Type,
            DataType.Decimal => IsMatchingDecimalType(type, column),
            DataType.Half => type is HalfFloatType,
            DataType.Float => type is FloatType,
            DataType.String => type is StringType,
            DataType.Uuid => type is GuidType || type is FixedSizeBinaryType { ByteWidth: 16 },
            DataType.DateTime => IsTimestampType(type, TimeUnit.Second, TimeUnit.Millisecond, TimeUnit.Microsecond),
            DataType.DateTime64 or DataType.DateTime96 => IsTimestampType(type, TimeUnit.Nanosecond),
            DataType.TimeSpan => IsTimeType(type, TimeUnit.Second, TimeUnit.Millisecond, TimeUnit.Microsecond),
            DataType.TimeSpan64 => IsTimeType(type, TimeUnit.Nanosecond),
            DataType.DateOnly => type is Date32Type,
            DataType.Boolean => type is BooleanType,
            DataType.ByteArray => type is BinaryType,
            _ => false
        };
        if (!compatible)
        {
            throw new InvalidDataFileException(
                $"Column '{field.Name}' uses incompatible Arrow type '{DescribeType(type)}' " +
                $"for {column.DataType}. Only compatible flat Parquet fields can be exported.");
        }
    }

    /// <summary>
    /// Invalid declared metadata throws from ValidateDecimalMetadata instead of returning false, so
    /// the error names the real problem.
    /// </summary>
    private static bool IsMatchingDecimalType(IArrowType type, DataColumn column)
    {
        var (precision, scale) = ValidateDecimalMetadata(column);
        return type is Decimal128Type decimalType &&
            decimalType.Precision == precision &&
            decimalType.Scale == scale;
    }

    /// <summary>
    /// Types other than Duration, Time32 or Time64 produce a null unit, and the method then returns
    /// false.
    /// </summary>
    private static bool IsTimeType(IArrowType type, params TimeUnit[] units)
    {
        TimeUnit? actual = type switch
        {
            DurationType duration => duration.Unit,
            Time32Type time32 => time32.Unit,
            Time64Type time64 => time64.Unit,
            _ => null
        };
        return actual.HasValue && units.Contains(actual.Value);
    }

    /// <summary>
    /// The timezone must be absent, empty or "UTC" in any letter case; any other zone name is
    /// rejected.
    /// </summary>
    private static bool IsTimestampType(IArrowType type, params TimeUnit[] units)
    {
        return type is TimestampType timestamp && units.Contains(timestamp.Unit) &&
            (string.IsNullOrEmpty(timestamp.Timezone) ||
             string.Equals(timestamp.Timezone, "UTC", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Used only in error messages; types without a case fall back to their CLR class name.
    /// </summary>
    private static string DescribeType(IArrowType type)
    {
        return type switch
        {
            TimestampType timestamp =>
                $"Timestamp({timestamp.Unit}, timezone={timestamp.Timezone ?? "none"})",
            DurationType duration => $"Duration({duration.Unit})",
            Time64Type time64 => $"Time64({time64.Unit})",
            Decimal128Type decimalType =>
                $"Decimal128({decimalType.Precision},{decimalType.Scale})",
            FixedSizeBinaryType fixedSizeBinary => $"FixedSizeBinary({fixedSizeBinary.ByteWidth})",
            _ => type.GetType().Name
        };
    }

    /// <summary>
    /// Null slots return null before any cast. The array must have passed ValidateReadType for this
    /// DataType, otherwise a cast below throws InvalidCastException.
    /// </summary>
    internal static object? GetValue(IArrowArray array, DataType dataType, int rowIndex)
    {
        if (!array.IsValid(rowIndex))
        {
            return null;
        }

        // ByteArray values are copied with ToArray, so the returned array does not share memory
        // with the Arrow buffer.
        return dataType switch
        {
            DataType.Double => ((DoubleArray)array).GetValue(rowIndex),
            DataType.Int8 => ((Int8Array)array).GetValue(rowIndex),
            DataType.Int16 => ((Int16Array)array).GetValue(rowIndex),
            DataType.Int32 => ((Int32Array)array).GetValue(rowIndex),
            DataType.Int64 => ((Int64Array)array).GetValue(rowIndex),
            DataType.UInt8 => ((UInt8Array)array).GetValue(rowIndex),
            DataType.UInt16 => ((UInt16Array)array).GetValue(rowIndex),
            DataType.UInt32 => ((UInt32Array)array).GetValue(rowIndex),
            DataType.UInt64 => ((UInt64Array)array).GetValue(rowIndex),
            DataType.Decimal => ((Decimal128Array)array).GetValue(rowIndex),
            DataType.Half => ((HalfFloatArray)array).GetValue(rowIndex),
            DataType.Float => ((FloatArray)array).GetValue(rowIndex),
            DataType.String => ((StringArray)array).GetString(rowIndex),
            DataType.Uuid => GetGuidValue(array, rowIndex),
            DataType.DateTime => GetDateTime((TimestampArray)array, rowIndex),
            DataType.DateTime64 or DataType.DateTime96 => GetDateTime((TimestampArray)array, rowIndex),
            DataType.TimeSpan or DataType.TimeSpan64 => GetTimeSpan(array, rowIndex),
            DataType.DateOnly => ((Date32Array)array).GetDateOnly(rowIndex),
            DataType.Boolean => ((BooleanArray)array).GetValue(rowIndex),
            DataType.ByteArray => ((BinaryArray)array).GetBytes(rowIndex).ToArray(),
            _ => throw new NotSupportedException($"Arrow value reading is not available for {dataType}.")
        };
    }

    /// <summary>
    /// Converts by unit to 100 ns ticks from the Unix epoch; for example, 1,500,000 µs becomes
    /// 15,000,000 ticks, 1.5 s after the epoch. Multiplications are checked, so overflow throws
    /// instead of wrapping. Nanoseconds are truncated toward zero, so -150 ns becomes -1 tick.
    /// </summary>
    internal static DateTime GetDateTime(TimestampArray array, int rowIndex)
    {
        long raw = array.Values[rowIndex];
        DateTime value = ((TimestampType)array.Data.DataType).Unit switch
        {
            TimeUnit.Second => DateTime.UnixEpoch.AddTicks(checked(raw * 10_000_000L)),
            TimeUnit.Millisecond => DateTime.UnixEpoch.AddTicks(checked(raw * 10_000L)),
            TimeUnit.Microsecond => DateTime.UnixEpoch.AddTicks(checked(raw * 10L)),
            TimeUnit.Nanosecond => DateTime.UnixEpoch.AddTicks(raw / 100L),
            _ => throw new InvalidDataFileException("Only microsecond and nanosecond timestamps are supported.")
        };
        // The Kind is always Unspecified, even for timestamps tagged UTC.
        return DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
    }

    /// <summary>
    /// Wraps the raw stored value without looking at the unit, so it is meaningful only for
    /// nanosecond columns, which ValidateReadType requires for DateTime64 and DateTime96.
    /// </summary>
    internal static DateTimeNanos GetDateTimeNanos(TimestampArray array, int rowIndex)
    {
        return new DateTimeNanos(array.Values[rowIndex]);
    }

    /// <summary>
    /// Builds the Int96 timestamp layout: nanoseconds within the day, then the Julian day number,
    /// where 2,440,588 is the Julian day of the Unix epoch. DivRem truncates toward zero, so a
    /// negative remainder is shifted into the previous day: -1 ns gives day -1 and remainder
    /// 86,399,999,999,999, which is Julian day 2,440,587.
    /// </summary>
    internal static Int96 GetInt96(TimestampArray array, int rowIndex)
    {
        long nanoseconds = array.Values[rowIndex];
        long days = Math.DivRem(nanoseconds, 86_400_000_000_000L, out long remainder);
        if (remainder < 0)
        {
            remainder += 86_400_000_000_000L;
            days -= 1;
        }
        // Checked conversion throws if the day count does not fit in an int.
        int julianDay = checked((int)(2_440_588L + days));
        unchecked
        {
            // The nanosecond-of-day is split into its low and high 32 bits; unchecked keeps the
            // narrowing casts from throwing.
            return new Int96((int)remainder, (int)(remainder >> 32), julianDay);
        }
    }

    /// <summary>
    /// Uses the same unit scaling as GetDateTime: checked multiplication for coarser units, and
    /// truncating division for nanoseconds.
    /// </summary>
    internal static TimeSpan GetTimeSpan(IArrowArray array, int rowIndex)
    {
        long raw = GetTimeRawValue(array, rowIndex);
        return GetTimeUnit(array) switch
        {
            TimeUnit.Second => TimeSpan.FromTicks(checked(raw * 10_000_000L)),
            TimeUnit.Millisecond => TimeSpan.FromTicks(checked(raw * 10_000L)),
            TimeUnit.Microsecond => TimeSpan.FromTicks(checked(raw * 10L)),
            TimeUnit.Nanosecond => TimeSpan.FromTicks(raw / 100L),
            _ => throw new InvalidDataFileException("Only microsecond and nanosecond time values are supported.")
        };
    }

    /// <summary>
    /// Returns the raw stored value without applying the unit, so it is only meaningful when the
    /// column holds nanoseconds.
    /// </summary>
    internal static TimeSpanNanos GetTimeSpanNanos(IArrowArray array, int rowIndex)
    {
        return new TimeSpanNanos(GetTimeRawValue(array, rowIndex));
    }

    /// <summary>
    /// Time32 values are widened to long; GetTimeUnit accepts the same three array kinds, so the
    /// two stay consistent.
    /// </summary>
    private static long GetTimeRawValue(IArrowArray array, int rowIndex)
    {
        return array switch
        {
            DurationArray duration => duration.Values[rowIndex],
            Time32Array time32 => time32.Values[rowIndex],
            Time64Array time64 => time64.Values[rowIndex],
            _ => throw new InvalidDataFileException(
                $"Arrow array '{array.GetType().Name}' is not a supported time value.")
        };
    }

    private static TimeUnit GetTimeUnit(IArrowArray array)
    {
        return array switch
        {
            DurationArray duration => duration.DataType.Unit,
            Time32Array time32 => ((Time32Type)time32.Data.DataType).Unit,
            Time64Array time64 => ((Time64Type)time64.Data.DataType).Unit,
            _ => throw new InvalidDataFileException(
                $"Arrow array '{array.GetType().Name}' is not a supported time value.")
        };
    }

    /// <summary>
    /// GetValue checks validity first, so a null from GuidArray means the array's own data is
    /// inconsistent. FixedSizeBinary values are read in big-endian order, taking the bytes as
    /// stored; any width other than 16 falls through to the exception.
    /// </summary>
    internal static Guid GetGuidValue(IArrowArray array, int rowIndex)
    {
        switch (array)
        {
            case GuidArray guidArray:
                return guidArray.GetGuid(rowIndex) ??
                    throw new InvalidDataFileException("Arrow UUID value is unexpectedly null.");
            case FixedSizeBinaryArray fixedSizeBinaryArray when
                fixedSizeBinaryArray.GetBytes(rowIndex).Length == 16:
                return new Guid(fixedSizeBinaryArray.GetBytes(rowIndex), bigEndian: true);
            default:
                throw new InvalidDataFileException(
                    "Arrow UUID columns must be represented by a 16-byte fixed-size binary array.");
        }
    }
}
