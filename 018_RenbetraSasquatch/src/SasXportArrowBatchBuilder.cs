/*
 * Turns fixed-width XPORT rows into one Arrow RecordBatch. The constructor sizes one shared text
 * transcoder for the widest character column and creates one ColumnBuilder per projected column,
 * in projection order. AppendRow cuts each column's byte range out of the row. It trims and
 * transcodes character bytes, or decodes numeric bytes, then appends to that column's typed
 * builder and to its optional missing-tag builder. Build then emits each column's primary array,
 * followed by its missing array when the plan names one. Dispose returns the transcoder's pooled
 * scratch arrays.
 */
using System.Buffers;
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;
using static Renbetra.Sasquatch.Internal.SasValueConversion;

namespace Renbetra.Sasquatch;

/// <summary>
/// Builds Arrow record batches from XPORT fixed-width records without converting
/// numeric values through strings or per-row allocations.
/// </summary>
internal sealed class SasXportArrowBatchBuilder : IDisposable
{
    /// <summary>
    /// Indexes of Columns line up with _columns, and Build assumes the schema lists each column's
    /// primary field directly followed by its missing field when one is named.
    /// </summary>
    private readonly ArrowProjectionPlan _projection;
    private readonly ColumnBuilder[] _columns;
    /// <summary>
    /// A single transcoder serves every character column, so its scratch buffers are sized once for
    /// the widest one.
    /// </summary>
    private readonly XportTextTranscoder _transcoder;
    private readonly MemoryAllocator _allocator;
    private bool _disposed;

    public SasXportArrowBatchBuilder(
        ArrowProjectionPlan projection,
        System.Text.Encoding sourceEncoding,
        int capacity,
        MemoryAllocator? allocator = null)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(sourceEncoding);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        _projection = projection;
        _allocator = allocator ?? MemoryAllocator.Default.Value;
        _columns = new ColumnBuilder[projection.Columns.Length];
        var maximumCharacterWidth = 0;
        // Only character columns need text scratch space; with none, the width stays 0 and the
        // transcoder rents nothing.
        foreach (var projectedColumn in projection.Columns)
        {
            if (projectedColumn.Source.StorageKind == SasColumnStorageKind.Character)
            {
                maximumCharacterWidth = Math.Max(
                    maximumCharacterWidth,
                    projectedColumn.Source.StorageLength ?? throw MissingSourceGeometry(projectedColumn.Source));
            }
        }
        _transcoder = new XportTextTranscoder(
            sourceEncoding,
            maximumCharacterWidth);
        // If a ColumnBuilder constructor throws (unsupported Arrow type or absent storage length),
        // Dispose returns the transcoder's rented buffers before the exception propagates.
        try
        {
            for (var index = 0; index < _columns.Length; index++)
            {
                _columns[index] = new ColumnBuilder(projection.Columns[index], capacity);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Counts fully appended rows; it becomes the batch length and serves as the zero-based row
    /// number in error messages.
    /// </summary>
    public int Length { get; private set; }

    public void AppendRow(ReadOnlySpan<byte> row)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        for (var index = 0; index < _columns.Length; index++)
        {
            var projectedColumn = _projection.Columns[index];
            var source = projectedColumn.Source;
            var offset = source.SourceOffset ?? throw MissingSourceGeometry(source);
            var length = source.StorageLength ?? throw MissingSourceGeometry(source);
            // The check subtracts instead of adding offset + length, so it cannot overflow int.
            // For example, with an 80-byte row and offset 72, length 8 passes but length 9 fails
            // because 9 > 80 - 72.
            if (offset > row.Length || length > row.Length - offset)
            {
                throw new InvalidDataException(
                    $"XPORT row {Length} is too short for column '{source.Name}' byte range " +
                    $"[{offset}, {offset + length}).");
            }

            var value = row.Slice(offset, length);
            // Any storage kind other than Character is decoded as an XPORT numeric value.
            if (source.StorageKind == SasColumnStorageKind.Character)
            {
                _columns[index].AppendCharacter(value, _transcoder);
            }
            else
            {
                _columns[index].AppendNumeric(XportNumericCodec.Decode(value));
            }
        }

        Length++;
    }

    public RecordBatch Build()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Sized from the schema rather than the column count, because columns with a missing field
        // contribute two arrays.
        var arrays = new IArrowArray[_projection.Schema.FieldsList.Count];
        var next = 0;
        try
        {
            for (var index = 0; index < _columns.Length; index++)
            {
                arrays[next++] = _columns[index].BuildPrimary(_allocator);
                if (_projection.Columns[index].MissingFieldName != null)
                {
                    arrays[next++] = _columns[index].BuildMissing(_allocator);
                }
            }

            return new RecordBatch(_projection.Schema, arrays, Length);
        }
        catch
        {
            for (var index = 0; index < next; index++)
            {
                arrays[index]?.Dispose();
            }

            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so a repeated Dispose returns early and never returns pooled
        // arrays twice.
        _disposed = true;
        _transcoder.Dispose();
    }

    private static InvalidOperationException MissingSourceGeometry(
        DataFrameColumnDescription column)
    {
        return new InvalidOperationException(
            $"Column '{column.Name}' does not contain XPORT row geometry.");
    }

    /// <summary>
    /// Holds exactly one primary builder, chosen by the column's Arrow type, plus an optional
    /// missing-tag builder; all other builder fields stay null, which is why later calls use the
    /// null-forgiving operator.
    /// </summary>
    private sealed class ColumnBuilder
    {
        // Apache.Arrow's public StringArray.Builder.Reserve(value byte size)
        // is ValueByteSize + NullByteSize, not the binary data capacity. The
        // public values buffer is the portable way to reserve the expected text
        // bytes while still using the library's official StringArray.Builder.
        private const int MaximumInitialVariableDataCapacity = 4 * 1024 * 1024;

        private readonly DataFrameColumnDescription _column;
        private readonly StringArray.Builder? _stringBuilder;
        private readonly BinaryArray.Builder? _binaryBuilder;
        private readonly DoubleArray.Builder? _doubleBuilder;
        private readonly Int8Array.Builder? _int8Builder;
        private readonly Int16Array.Builder? _int16Builder;
        private readonly Int32Array.Builder? _int32Builder;
        private readonly Int64Array.Builder? _int64Builder;
        private readonly StringArray.Builder? _missingBuilder;

        public ColumnBuilder(ProjectedColumnPlan plan, int capacity)
        {
            _column = plan.Source;
            // Every column, numeric ones included, must carry a storage length, because it sizes
            // variable-width data.
            var width = _column.StorageLength
                ?? throw MissingSourceGeometry(_column);

            switch (_column.ArrowType.TypeId)
            {
                case ArrowTypeId.String:
                    _stringBuilder = new CapacityAwareStringBuilder(
                        capacity,
                        EstimateDataCapacity(capacity, width));
                    break;
                case ArrowTypeId.Binary:
                    _binaryBuilder = new CapacityAwareBinaryBuilder(
                        capacity,
                        EstimateDataCapacity(capacity, width));
                    break;
                case ArrowTypeId.Double:
                    _doubleBuilder = new DoubleArray.Builder().Reserve(capacity);
                    break;
                case ArrowTypeId.Int8:
                    _int8Builder = new Int8Array.Builder().Reserve(capacity);
                    break;
                case ArrowTypeId.Int16:
                    _int16Builder = new Int16Array.Builder().Reserve(capacity);
                    break;
                case ArrowTypeId.Int32:
                    _int32Builder = new Int32Array.Builder().Reserve(capacity);
                    break;
                case ArrowTypeId.Int64:
                // Timestamp and Duration values are collected as raw Int64 and wrapped in their
                // typed arrays only at build time.
                case ArrowTypeId.Timestamp:
                case ArrowTypeId.Duration:
                    _int64Builder = new Int64Array.Builder().Reserve(capacity);
                    break;
                default:
                    throw new NotSupportedException(
                        $"Arrow type '{_column.ArrowType}' is not supported for XPORT output.");
            }

            // Every append path adds exactly one entry here per row, keeping the missing column
            // aligned with the primary one.
            if (plan.MissingFieldName != null)
            {
                _missingBuilder = new StringArray.Builder().Reserve(capacity);
            }
        }

        public void AppendCharacter(ReadOnlySpan<byte> value, XportTextTranscoder transcoder)
        {
            var length = value.Length;
            // Only trailing 0x20 bytes are trimmed, on the raw source bytes and before
            // transcoding; leading spaces stay. For example, "AB  " becomes "AB" and "    "
            // becomes null.
            while (length > 0 && value[length - 1] == (byte)' ')
            {
                length--;
            }

            if (length == 0)
            {
                if (_stringBuilder != null)
                {
                    _stringBuilder.AppendNull();
                }
                else
                {
                    _binaryBuilder!.AppendNull();
                }
                _missingBuilder?.AppendNull();
                return;
            }

            value = value[..length];
            if (_stringBuilder != null)
            {
                // String columns are re-encoded to UTF-8, while binary columns keep the trimmed
                // source bytes unchanged.
                transcoder.Append(_stringBuilder, value);
            }
            else
            {
                _binaryBuilder!.Append(value);
            }
            _missingBuilder?.AppendNull();
        }

        public void AppendNumeric(XportNumericValue value)
        {
            // A decoded missing value becomes null in the primary array, and its special tag, if
            // any, goes to the missing column.
            if (value.IsMissing)
            {
                AppendPrimaryNull();
                AppendMissing(value);
                return;
            }

            // Narrowing goes through the SasValueConversion helpers, and any OverflowException
            // they raise is rethrown as InvalidDataException naming the value and column.
            try
            {
                switch (_column.ArrowType.TypeId)
                {
                    case ArrowTypeId.Double:
                        _doubleBuilder!.Append(value.Value);
                        break;
                    case ArrowTypeId.Int8:
                        _int8Builder!.Append(value.Value.ToInt8());
                        break;
                    case ArrowTypeId.Int16:
                        _int16Builder!.Append(value.Value.ToInt16());
                        break;
                    case ArrowTypeId.Int32:
                        _int32Builder!.Append(value.Value.ToInt32());
                        break;
                    case ArrowTypeId.Int64:
                        _int64Builder!.Append(value.Value.ToInt64());
                        break;
                    case ArrowTypeId.Timestamp:
                        // The flag passed is true only when the column's type was determined from
                        // a SAS date format; a null TypeDetermination yields false.
                        _int64Builder!.Append(value.Value.ToTimestampMicroseconds(
                            _column.TypeDetermination?.Method
                                == SasNumericTypeDeterminationMethod.SasDateFormat));
                        break;
                    case ArrowTypeId.Duration:
                        _int64Builder!.Append(value.Value.ToMicroseconds());
                        break;
                    default:
                        throw new InvalidOperationException(
                            $"Column '{_column.Name}' does not have a numeric Arrow type.");
                }
            }
            catch (OverflowException ex)
            {
                throw new InvalidDataException(
                    $"Value {value.Value:R} in XPORT column '{_column.Name}' cannot be " +
                    $"represented as {_column.ArrowType}.", ex);
            }

            _missingBuilder?.AppendNull();
        }

        public IArrowArray BuildPrimary(MemoryAllocator allocator)
        {
            // This switch mirrors the constructor's, so each case reaches the one builder that was
            // actually created.
            return _column.ArrowType.TypeId switch
            {
                ArrowTypeId.String => _stringBuilder!.Build(allocator),
                ArrowTypeId.Binary => _binaryBuilder!.Build(allocator),
                ArrowTypeId.Double => _doubleBuilder!.Build(allocator),
                ArrowTypeId.Int8 => _int8Builder!.Build(allocator),
                ArrowTypeId.Int16 => _int16Builder!.Build(allocator),
                ArrowTypeId.Int32 => _int32Builder!.Build(allocator),
                ArrowTypeId.Int64 => _int64Builder!.Build(allocator),
                ArrowTypeId.Timestamp => BuildTimestamp(allocator),
                ArrowTypeId.Duration => BuildDuration(allocator),
                _ => throw new NotSupportedException(
                    $"Arrow type '{_column.ArrowType}' is not supported for XPORT output."),
            };
        }

        public IArrowArray BuildMissing(MemoryAllocator allocator)
        {
            return _missingBuilder!.Build(allocator);
        }

        private static int EstimateDataCapacity(int rows, int width)
        {
            // The product is taken in long so large row counts cannot overflow, then capped at 4
            // MiB. For example, 10,000 rows × 200 bytes reserves 2,000,000 bytes, while 100,000 ×
            // 200 is capped to 4,194,304. This is only the initial reservation.
            var estimate = (long)rows * width;
            return checked((int)Math.Min(MaximumInitialVariableDataCapacity, estimate));
        }

        private void AppendPrimaryNull()
        {
            switch (_column.ArrowType.TypeId)
            {
                case ArrowTypeId.Double:
                    _doubleBuilder!.AppendNull();
                    break;
                case ArrowTypeId.Int8:
                    _int8Builder!.AppendNull();
                    break;
                case ArrowTypeId.Int16:
                    _int16Builder!.AppendNull();
                    break;
                case ArrowTypeId.Int32:
                    _int32Builder!.AppendNull();
                    break;
                case ArrowTypeId.Int64:
                case ArrowTypeId.Timestamp:
                case ArrowTypeId.Duration:
                    _int64Builder!.AppendNull();
                    break;
                default:
                    throw new InvalidOperationException(
                        $"Column '{_column.Name}' does not have a numeric Arrow type.");
            }
        }

        private void AppendMissing(XportNumericValue value)
        {
            // Plain system missing stays null in the missing column, the same as when no missing
            // column was requested.
            if (_missingBuilder == null || value.MissingKind == SasMissingKind.System)
            {
                _missingBuilder?.AppendNull();
                return;
            }

            // Special missing values are written as the two bytes '.' and the tag, so tag 'A'
            // gives ".A". stackalloc keeps this free of per-row heap allocation.
            Span<byte> text = stackalloc byte[2];
            text[0] = (byte)'.';
            text[1] = value.MissingTag;
            _missingBuilder.Append(text);
        }

        private IArrowArray BuildTimestamp(MemoryAllocator allocator)
        {
            // The Int64 values are built into a temporary array whose buffers are retained for the
            // TimestampArray before the using disposes the temporary; the result uses the column's
            // own TimestampType.
            using var values = _int64Builder!.Build(allocator);
            return new TimestampArray(
                (TimestampType)_column.ArrowType,
                values.ValueBuffer.Retain(),
                values.NullBitmapBuffer.Retain(),
                values.Length,
                values.NullCount,
                values.Offset);
        }

        private IArrowArray BuildDuration(MemoryAllocator allocator)
        {
            // The same wrapping as BuildTimestamp, producing a DurationArray with the column's
            // DurationType.
            using var values = _int64Builder!.Build(allocator);
            return new DurationArray(
                (DurationType)_column.ArrowType,
                values.ValueBuffer.Retain(),
                values.NullBitmapBuffer.Retain(),
                values.Length,
                values.NullCount,
                values.Offset);
        }
    }

    /// <summary>
    /// Reserve covers row slots, and the separate ValueBuffer call pre-sizes the text bytes using
    /// the EstimateDataCapacity figure.
    /// </summary>
    private sealed class CapacityAwareStringBuilder : StringArray.Builder
    {
        public CapacityAwareStringBuilder(int rowCapacity, int dataCapacity)
        {
            Reserve(rowCapacity);
            ValueBuffer.Reserve(dataCapacity);
        }
    }

    /// <summary>
    /// The binary counterpart of CapacityAwareStringBuilder, with the same two-step reservation.
    /// </summary>
    private sealed class CapacityAwareBinaryBuilder : BinaryArray.Builder
    {
        public CapacityAwareBinaryBuilder(int rowCapacity, int dataCapacity)
        {
            Reserve(rowCapacity);
            ValueBuffer.Reserve(dataCapacity);
        }
    }

    /// <summary>
    /// Decodes source-encoded bytes to chars, re-encodes them as UTF-8 in a reused scratch array,
    /// and appends that to a string builder, so no per-value allocation occurs.
    /// </summary>
    private sealed class XportTextTranscoder : IDisposable
    {
        /// <summary>
        /// The encoder is set to throw, so chars that cannot be encoded as UTF-8 raise an exception
        /// instead of being silently replaced.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 =
            new System.Text.UTF8Encoding(false, throwOnInvalidBytes: true);

        private readonly System.Text.Encoding _sourceEncoding;
        private char[]? _characterScratch;
        private byte[]? _utf8Scratch;

        public XportTextTranscoder(
            System.Text.Encoding sourceEncoding,
            int maximumSourceWidth)
        {
            _sourceEncoding = sourceEncoding;
            // A width of 0 leaves both scratch arrays null; Append depends on them and so must
            // only run when some character column exists.
            if (maximumSourceWidth <= 0)
            {
                return;
            }

            // Scratch is sized for the worst case of the widest column: the maximum chars its
            // bytes can decode to, then the maximum UTF-8 bytes for those chars.
            var maximumCharacters = sourceEncoding.GetMaxCharCount(maximumSourceWidth);
            var characters = ArrayPool<char>.Shared.Rent(maximumCharacters);
            // If renting the byte array fails, the already rented char array is returned before
            // rethrowing.
            try
            {
                _utf8Scratch = ArrayPool<byte>.Shared.Rent(
                    Utf8.GetMaxByteCount(maximumCharacters));
                _characterScratch = characters;
            }
            catch
            {
                ArrayPool<char>.Shared.Return(characters);
                throw;
            }
        }

        public void Append(StringArray.Builder builder, ReadOnlySpan<byte> source)
        {
            // Each source slice is no wider than the widest character column, so it fits the
            // scratch. Rented arrays may be longer than requested, so only the counted prefixes
            // are used.
            var characters = _sourceEncoding.GetChars(source, _characterScratch!);
            var utf8Bytes = Utf8.GetBytes(
                _characterScratch.AsSpan(0, characters),
                _utf8Scratch!);
            builder.Append(_utf8Scratch.AsSpan(0, utf8Bytes));
        }

        public void Dispose()
        {
            // Fields are nulled after returning so a second Dispose does not return the same array
            // to the pool again.
            var characters = _characterScratch;
            if (characters != null)
            {
                ArrayPool<char>.Shared.Return(characters);
                _characterScratch = null;
            }

            var bytes = _utf8Scratch;
            if (bytes != null)
            {
                ArrayPool<byte>.Shared.Return(bytes);
                _utf8Scratch = null;
            }
        }
    }
}
