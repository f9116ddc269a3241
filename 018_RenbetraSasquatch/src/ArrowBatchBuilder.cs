/*
 * Turns fixed-width SAS row bodies into one Arrow RecordBatch. The constructor sizes one shared
 * text transcoder from the widest character column and creates one ColumnBuilder per projected
 * column. AppendRow cuts each column's byte range out of the row and sends it either to character
 * transcoding or to numeric decoding with the file's byte order. Build then emits each column's
 * primary array, followed by its optional missing-tag array, in projection order. Callers
 * construct, append rows, build, and finally Dispose, which returns the pooled scratch buffers.
 */
using Apache.Arrow;
using Apache.Arrow.Memory;
using Apache.Arrow.Types;
using System.Buffers;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text.Unicode;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

internal sealed class ArrowBatchBuilder : IDisposable
{
    private readonly ArrowProjectionPlan _projection;
    private readonly ColumnBuilder[] _columns;
    /// <summary>
    /// Shared by every character column and sized for the widest one, so no row needs its own
    /// buffers.
    /// </summary>
    private readonly SasTextTranscoder _textTranscoder;
    private readonly SasByteOrder _byteOrder;
    private readonly MemoryAllocator _allocator;
    /// <summary>
    /// Guards AppendRow and Build against use after Dispose, and makes Dispose idempotent.
    /// </summary>
    private bool _disposed;

    public ArrowBatchBuilder(
        ArrowProjectionPlan projection,
        SasByteOrder byteOrder,
        System.Text.Encoding sourceEncoding,
        int capacity,
        MemoryAllocator? allocator = null)
    {
        ArgumentNullException.ThrowIfNull(projection);
        ArgumentNullException.ThrowIfNull(sourceEncoding);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);

        _projection = projection;
        _byteOrder = byteOrder;
        _allocator = allocator ?? MemoryAllocator.Default.Value;
        _columns = new ColumnBuilder[projection.Columns.Length];
        // Only character columns count toward the width. With no character columns it stays 0, and
        // the transcoder then rents no scratch buffers.
        int maximumSourceWidth = 0;

        foreach (var column in projection.Columns)
        {
            if (column.Source.StorageKind == SasColumnStorageKind.Character)
                maximumSourceWidth = Math.Max(
                    maximumSourceWidth,
                    column.Source.StorageLength
                        ?? throw MissingSourceGeometry(column.Source));
        }

        _textTranscoder = new SasTextTranscoder(
            sourceEncoding,
            maximumSourceWidth);

        // If a ColumnBuilder constructor throws (for example on an unsupported Arrow type),
        // Dispose releases the transcoder buffers and any builders already created. Unfilled slots
        // are still null and are skipped there.
        try
        {
            for (int i = 0; i < _columns.Length; i++)
            {
                _columns[i] = new ColumnBuilder(
                    projection.Columns[i],
                    capacity);
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Counts appended rows, which becomes the RecordBatch row count; it is not the physical row
    /// position.
    /// </summary>
    public int Length { get; private set; }

    /// <param name="row">Exactly one logical SAS row body.</param>
    /// <param name="physicalRowIndex">
    /// Zero-based physical row position in the complete SAS data stream.
    /// This differs from <see cref="Length"/> after filtering.
    /// </param>
    public void AppendRow(
        ReadOnlySpan<byte> row,
        long physicalRowIndex)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        for (int projectionIndex = 0;
            projectionIndex < _columns.Length;
            projectionIndex++)
        {
            var planned = _projection.Columns[projectionIndex];
            // Every projected column needs both an offset and a storage length. Either one missing
            // is a plan error, not a data error.
            int offset = planned.Source.SourceOffset
                ?? throw MissingSourceGeometry(planned.Source);
            int length = planned.Source.StorageLength
                ?? throw MissingSourceGeometry(planned.Source);

            // The uint casts make a negative offset look huge, so it fails the first test. The
            // second test compares length against the bytes remaining instead of computing offset
            // + length, which could overflow. Example: a 10-byte row with offset 8 and length 4
            // fails because 4 > 2.
            if ((uint)offset > (uint)row.Length ||
                (uint)length > (uint)(row.Length - offset))
            {
                throw new InvalidDataException(
                    $"Row {Length} is too short for column '{planned.Source.Name}' byte range " +
                    $"[{offset}, {offset + length}).");
            }

            var value = row.Slice(offset, length);

            // Character storage is trimmed and transcoded. Any other storage is decoded as a SAS
            // numeric using the file's byte order.
            if (planned.Source.StorageKind == SasColumnStorageKind.Character)
            {
                _columns[projectionIndex].AppendCharacter(
                    value,
                    _textTranscoder,
                    physicalRowIndex);
            }
            else
            {
                var numeric = SasNumericDecoder.Decode(value, _byteOrder);
                _columns[projectionIndex].AppendNumeric(numeric);
            }
        }

        // Checked, so exceeding int.MaxValue throws instead of wrapping to a negative batch
        // length.
        checked
        {
            Length++;
        }
    }

    private static InvalidOperationException MissingSourceGeometry(
        DataFrameColumnDescription column)
    {
        return new InvalidOperationException(
            $"Column '{column.Name}' does not contain physical source-row geometry.");
    }

    public RecordBatch Build()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Sized to the schema field count, which is one slot per primary column plus one per
        // missing-tag column. written counts only the arrays actually built.
        var arrays = new IArrowArray[_projection.Schema.FieldsList.Count];
        int written = 0;

        try
        {
            for (int i = 0; i < _columns.Length; i++)
            {
                arrays[written++] = _columns[i].BuildPrimary(_allocator);

                // The missing-tag array sits directly after its primary array, and this order must
                // match the schema's field order.
                if (_projection.Columns[i].MissingFieldName != null)
                    arrays[written++] = _columns[i].BuildMissing(_allocator);
            }

            return new RecordBatch(
                _projection.Schema,
                arrays,
                Length);
        }
        catch
        {
            // On failure, only the arrays built so far are disposed. On success they belong to the
            // returned RecordBatch.
            for (int index = 0; index < written; index++)
                arrays[index]?.Dispose();

            throw;
        }
    }

    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;

        // Null-conditional because a failed constructor can leave trailing slots unset.
        foreach (var column in _columns)
            column?.Dispose();

        _textTranscoder.Dispose();
    }

    private sealed class ColumnBuilder : IDisposable
    {
        /// <summary>
        /// Upper bound on the string value bytes reserved up front (4 MiB), so large batches of
        /// wide columns do not preallocate excessively.
        /// </summary>
        private const int MaximumInitialStringDataCapacity = 4 * 1024 * 1024;
        private readonly DataFrameColumnDescription _column;
        private readonly StringArray.Builder? _stringBuilder;
        private readonly DoubleArray.Builder? _doubleBuilder;
        private readonly Int8Array.Builder? _int8Builder;
        private readonly Int16Array.Builder? _int16Builder;
        private readonly Int32Array.Builder? _int32Builder;
        private readonly Int64Array.Builder? _int64Builder;
        private readonly StringArray.Builder? _missingBuilder;

        public ColumnBuilder(
            ProjectedColumnPlan plan,
            int capacity)
        {
            _column = plan.Source;

            // The Arrow type decides which single primary builder is non-null. Timestamp and
            // Duration share the Int64 builder and are rewrapped into their own array types at
            // build time.
            switch (_column.ArrowType.TypeId)
            {
                case ArrowTypeId.String:
                    _stringBuilder = new CapacityAwareStringBuilder(
                        capacity,
                        EstimateStringDataCapacity(
                            capacity,
                            _column.StorageLength
                                ?? throw MissingSourceGeometry(_column)));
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
                case ArrowTypeId.Timestamp:
                case ArrowTypeId.Duration:
                    _int64Builder = new Int64Array.Builder().Reserve(capacity);
                    break;
                default:
                    throw new NotSupportedException(
                        $"Arrow type '{_column.ArrowType}' is not supported for SAS7BDAT output.");
            }

            // The missing-tag builder exists only when the plan names a missing field. Every
            // append path feeds it exactly one entry per row to keep it aligned.
            if (plan.MissingFieldName != null)
                _missingBuilder = new StringArray.Builder().Reserve(capacity);
        }

        public void AppendCharacter(
            ReadOnlySpan<byte> value,
            SasTextTranscoder transcoder,
            long physicalRowIndex)
        {
            int length = value.Length;

            // Trailing NUL and space bytes are padding. Example: "AB  " trims to length 2. A value
            // that is all padding trims to 0 and is stored as null rather than as an empty string.
            while (length > 0 &&
                (value[length - 1] == 0 || value[length - 1] == (byte)' '))
            {
                length--;
            }

            if (length == 0)
            {
                // Character values carry no missing tag, so the tag column gets null either way.
                _stringBuilder!.AppendNull();
                _missingBuilder?.AppendNull();
                return;
            }

            value = value.Slice(0, length);

            transcoder.Append(
                _stringBuilder!,
                value,
                _column.Name,
                physicalRowIndex);

            _missingBuilder?.AppendNull();
        }

        public void AppendNumeric(SasNumericValue value)
        {
            // A SAS missing number becomes a null in the primary array, and its kind is recorded
            // separately in the tag column.
            if (value.IsMissing)
            {
                AppendPrimaryNull();
                AppendMissing(value);
                return;
            }

            try
            {
                switch (_column.ArrowType.TypeId)
                {
                    case ArrowTypeId.Double:
                        _doubleBuilder!.Append(value.Value);
                        break;

                    case ArrowTypeId.Int8:
                        _int8Builder!.Append(
                            SasValueConversion.ToInt8(value.Value));
                        break;

                    case ArrowTypeId.Int16:
                        _int16Builder!.Append(
                            SasValueConversion.ToInt16(value.Value));
                        break;

                    case ArrowTypeId.Int32:
                        _int32Builder!.Append(
                            SasValueConversion.ToInt32(value.Value));
                        break;

                    case ArrowTypeId.Int64:
                        _int64Builder!.Append(
                            SasValueConversion.ToInt64(value.Value));
                        break;

                    // The flag tells the conversion whether the column's type was determined from
                    // a SAS date format. Any other method, or no determination at all, passes
                    // false.
                    case ArrowTypeId.Timestamp:
                        {
                            var sourceKind = _column.TypeDetermination?.Method;

                            _int64Builder!.Append(
                                SasValueConversion.ToTimestampMicroseconds(
                                    value.Value,
                                    sourceKind == SasNumericTypeDeterminationMethod.SasDateFormat));
                        }

                        break;

                    case ArrowTypeId.Duration:
                        _int64Builder!.Append(
                            SasValueConversion.ToMicroseconds(value.Value));
                        break;

                    default:
                        throw new InvalidOperationException(
                            $"Column '{_column.Name}' does not have a numeric Arrow type.");
                }
            }
            catch (OverflowException exception)
            {
                throw new InvalidDataException(
                    $"Value {value.Value:R} in column '{_column.Name}' cannot be represented as {_column.ArrowType}.",
                    exception);
            }

            _missingBuilder?.AppendNull();
        }

        public IArrowArray BuildPrimary(MemoryAllocator allocator)
        {
            switch (_column.ArrowType.TypeId)
            {
                case ArrowTypeId.String:
                    return _stringBuilder!.Build(allocator);

                case ArrowTypeId.Double:
                    return _doubleBuilder!.Build(allocator);

                case ArrowTypeId.Int8:
                    return _int8Builder!.Build(allocator);

                case ArrowTypeId.Int16:
                    return _int16Builder!.Build(allocator);

                case ArrowTypeId.Int32:
                    return _int32Builder!.Build(allocator);

                case ArrowTypeId.Int64:
                    return _int64Builder!.Build(allocator);

                case ArrowTypeId.Timestamp:
                    return BuildTimestamp(allocator);

                case ArrowTypeId.Duration:
                    return BuildDuration(allocator);

                default:
                    throw new NotSupportedException(
                        $"Arrow type '{_column.ArrowType}' is not supported for SAS7BDAT output.");
            }
        }

        public IArrowArray BuildMissing(MemoryAllocator allocator)
        {
            return _missingBuilder!.Build(allocator);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// The product is computed in long so large row counts times wide columns cannot overflow
        /// int. Example: 100000 rows × 200 bytes = 20000000, capped to 4194304; 1000 × 8 gives
        /// 8000. After the Min the checked cast cannot fail.
        /// </summary>
        private static int EstimateStringDataCapacity(
            int rowCapacity,
            int sourceWidth)
        {
            return checked((int)Math.Min(
                MaximumInitialStringDataCapacity,
                (long)rowCapacity * sourceWidth));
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

        /// <summary>
        /// System missing values get a null tag. Special missing values are written as two bytes,
        /// '.' followed by the tag byte; for example, tag byte 'A' yields ".A".
        /// </summary>
        private void AppendMissing(SasNumericValue value)
        {
            if (_missingBuilder == null)
                return;

            if (value.MissingKind == SasMissingKind.System)
            {
                _missingBuilder.AppendNull();
                return;
            }

            Span<byte> tag = stackalloc byte[2];
            tag[0] = (byte)'.';
            tag[1] = value.MissingTag;
            _missingBuilder.Append(tag);
        }

        /// <summary>
        /// The Int64 values are built first and their buffers retained before the using declaration
        /// disposes the temporary array. The TimestampArray then keeps the data, null bitmap, null
        /// count and offset unchanged.
        /// </summary>
        private IArrowArray BuildTimestamp(MemoryAllocator allocator)
        {
            using var values = _int64Builder!.Build(allocator);

            return new TimestampArray(
                (TimestampType)_column.ArrowType,
                values.ValueBuffer.Retain(),
                values.NullBitmapBuffer.Retain(),
                values.Length,
                values.NullCount,
                values.Offset);
        }

        /// <summary>
        /// Same rewrapping as BuildTimestamp, but typed with the column's DurationType.
        /// </summary>
        private IArrowArray BuildDuration(MemoryAllocator allocator)
        {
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
    /// Reserves row slots and value-byte space up front, so the string data buffer starts at the
    /// estimated size instead of growing from empty.
    /// </summary>
    private sealed class CapacityAwareStringBuilder : StringArray.Builder
    {
        public CapacityAwareStringBuilder(int rowCapacity, int dataCapacity)
        {
            Reserve(rowCapacity);
            ValueBuffer.Reserve(dataCapacity);
        }
    }

    private sealed class SasTextTranscoder : IDisposable
    {
        /// <summary>
        /// Emits no byte-order mark and does not throw on invalid input. It is used only to
        /// re-encode chars decoded from non-UTF-8 sources.
        /// </summary>
        private static readonly System.Text.Encoding Utf8 =
            new System.Text.UTF8Encoding(
                encoderShouldEmitUTF8Identifier: false,
                throwOnInvalidBytes: false);

        private readonly System.Text.Encoding _sourceEncoding;
        private char[]? _characterScratch;
        private byte[]? _utf8Scratch;

        public SasTextTranscoder(
            System.Text.Encoding sourceEncoding,
            int maximumSourceWidth)
        {
            _sourceEncoding = sourceEncoding;

            // Scratch buffers are rented only when the source is not UTF-8 and at least one
            // character column exists. Otherwise Append validates bytes and copies them unchanged.
            // GetMaxCharCount and GetMaxByteCount give worst-case sizes, so any trimmed value
            // fits. If the second rent fails, the first buffer is returned before rethrowing.
            if (maximumSourceWidth > 0 &&
                sourceEncoding.CodePage != System.Text.Encoding.UTF8.CodePage)
            {
                int maximumChars =
                    sourceEncoding.GetMaxCharCount(maximumSourceWidth);
                var characterScratch = ArrayPool<char>.Shared.Rent(
                    maximumChars);

                try
                {
                    _utf8Scratch = ArrayPool<byte>.Shared.Rent(
                        Utf8.GetMaxByteCount(maximumChars));
                    _characterScratch = characterScratch;
                }
                catch
                {
                    ArrayPool<char>.Shared.Return(characterScratch);
                    throw;
                }
            }
        }

        public void Append(
            StringArray.Builder builder,
            ReadOnlySpan<byte> value,
            string columnName,
            long physicalRowIndex)
        {
            // No character scratch means the UTF-8 pass-through path: bytes are checked and
            // appended as-is, with no copy.
            if (_characterScratch == null)
            {
                if (!System.Text.Unicode.Utf8.IsValid(value))
                {
                    // Walks valid runes to find the first byte that does not decode, and reports
                    // it in the error. Example: bytes 41 42 FF stop at offset 2.
                    int invalidOffset = 0;
                    while (System.Text.Rune.DecodeFromUtf8(
                        value.Slice(invalidOffset),
                        out _,
                        out int bytesConsumed) == OperationStatus.Done)
                    {
                        invalidOffset += bytesConsumed;
                    }

                    throw new InvalidDataException(
                        $"Invalid UTF-8 in SAS column '{columnName}', physical row {physicalRowIndex}, at value byte {invalidOffset}.");
                }

                builder.Append(value);
                return;
            }

            // Decodes into the char scratch and re-encodes the used part to UTF-8. Both counts
            // bound the spans, so stale data past them from earlier rows is never appended.
            int charCount = _sourceEncoding.GetChars(value, _characterScratch);
            int utf8Count = Utf8.GetBytes(
                _characterScratch.AsSpan(0, charCount),
                _utf8Scratch!);

            builder.Append(_utf8Scratch.AsSpan(0, utf8Count));
        }

        /// <summary>
        /// Fields are nulled after returning, so a second Dispose cannot return the same array to
        /// the pool twice.
        /// </summary>
        public void Dispose()
        {
            if (_characterScratch != null)
            {
                ArrayPool<char>.Shared.Return(_characterScratch);
                _characterScratch = null;
            }

            if (_utf8Scratch != null)
            {
                ArrayPool<byte>.Shared.Return(_utf8Scratch);
                _utf8Scratch = null;
            }
        }
    }
}
