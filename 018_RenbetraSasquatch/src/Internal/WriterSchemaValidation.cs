/*
 * Checks Arrow schemas and record batches against size limits and against a reference schema,
 * using fixed byte estimates rather than actual encoded sizes. Metadata size is summed over schema
 * metadata and every field, recursing through dictionary, extension and nested types. Batch
 * validation first checks that the batch's shape, fields and types match the reference schema,
 * then sizes every row column by column. Sizing passes a shrinking remaining budget down through
 * nested values so large nested values can stop early. All arithmetic is checked, so overflow
 * surfaces as OverflowException rather than a wrapped total.
 */
using System.Collections.Generic;
using System.Threading;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

/// <summary>Validation shared by bounded batch writers.</summary>
internal static class WriterSchemaValidation
{
    /// <summary>
    /// Throws only when the estimate is strictly greater than the maximum, so a schema exactly at
    /// the limit passes.
    /// </summary>
    internal static void ValidateMetadata(Schema schema, long maximum)
    {
        if (GetMetadataBytes(schema) > maximum)
            throw new System.ArgumentException("Arrow schema exceeds MaximumMetadataBytes.");
    }

    internal static long GetMetadataBytes(Schema schema)
    {
        long total = MetadataBytes(schema.Metadata);
        foreach (Field field in schema.FieldsList) total = checked(total + FieldBytes(field));
        return total;
    }

    /// <summary>
    /// Charges 128 per field plus two bytes per name character plus its metadata. For example,
    /// field "id" with no metadata and a primitive type costs 128 + 4 = 132. Dictionary fields are
    /// sized through their value type and extension fields through their storage type, so children
    /// of those nested types are counted.
    /// </summary>
    private static long FieldBytes(Field field)
    {
        long total = checked(128L + field.Name.Length * 2L + MetadataBytes(field.Metadata));
        IArrowType type = field.DataType is DictionaryType d ? d.ValueType : field.DataType;
        if (type is ExtensionType ext) type = ext.StorageType;
        if (type is NestedType nested)
            foreach (Field child in nested.Fields) total = checked(total + FieldBytes(child));
        return total;
    }

    /// <summary>
    /// Each pair costs 64 plus two bytes per key and value character, so key "a" with value "bc"
    /// costs 70. Null metadata counts as zero.
    /// </summary>
    private static long MetadataBytes(IReadOnlyDictionary<string, string> metadata)
    {
        long total = 0;
        if (metadata is not null)
            foreach (KeyValuePair<string, string> pair in metadata)
                total = checked(total + 64L + 2L * (pair.Key.Length + pair.Value.Length));
        return total;
    }

    /// <summary>
    /// The shape checks run before any row is sized, so ValueBytes can index each column by row
    /// without meeting a shorter array. Longer arrays are allowed; only the first batch.Length
    /// entries are sized.
    /// </summary>
    internal static void ValidateBatch(Schema schema, RecordBatch batch, int maximumRowBytes, CancellationToken token)
    {
        if (batch.Length < 0 || batch.ColumnCount != schema.FieldsList.Count ||
            batch.Schema.FieldsList.Count != batch.ColumnCount ||
            !SameMetadata(schema.Metadata, batch.Schema.Metadata))
        {
            throw new System.ArgumentException("Arrow batch shape or schema metadata changes within the input.");
        }
        for (int c = 0; c < batch.ColumnCount; ++c)
        {
            Field field = schema.GetFieldByIndex(c);
            IArrowArray array = batch.Column(c);
            if (!SameField(field, batch.Schema.GetFieldByIndex(c)) ||
                !SameType(field.DataType, array.Data.DataType) || array.Length < batch.Length)
            {
                throw new System.ArgumentException("Arrow fields, relationships, types, or array lengths change within the input.");
            }
        }
        // With no columns there is nothing to size, but cancellation is still honoured.
        if (batch.ColumnCount == 0) { token.ThrowIfCancellationRequested(); return; }
        for (int r = 0; r < batch.Length; ++r)
        {
            // Polls cancellation on rows 0, 1024, 2048 and so on rather than on every row.
            if ((r & 1023) == 0) token.ThrowIfCancellationRequested();
            long total = 0;
            for (int c = 0; c < batch.ColumnCount; ++c)
            {
                // Passing the unused budget lets nested sizing stop once it is exceeded. The throw
                // right after then fires on the first column that pushes the row over.
                total = checked(total + ValueBytes(batch.Column(c), r, maximumRowBytes - total, token));
                if (total > maximumRowBytes) throw new System.ArgumentException("Arrow row exceeds MaximumRowBytes.");
            }
        }
    }

    /// <summary>
    /// Branch order matters. Binary, union and dictionary arrays are handled before the generic
    /// fixed-width check. Run-end-encoded and extension arrays delegate before the null check, so
    /// their nulls are sized by the underlying array. Fixed-width values cost their full width even
    /// when null.
    /// </summary>
    private static long ValueBytes(IArrowArray array, int row, long remaining, CancellationToken token)
    {
        if (array is BinaryArray s)
        {
            System.ReadOnlySpan<int> offsets = s.ValueOffsets;
            // A binary value costs its byte length plus one, so a null or empty entry with equal
            // offsets costs 1.
            return ByteLength(offsets[row], s.ValueOffsets[row + 1], s.ValueBuffer.Length) + 1;
        }
        if (array is LargeBinaryArray l)
        {
            System.ReadOnlySpan<long> offsets = l.ValueOffsets;
            return ByteLength(offsets[row], l.ValueOffsets[row + 1], l.ValueBuffer.Length) + 1;
        }
        if (array is BinaryViewArray view) return 1 + view.GetBytes(row).Length;
        if (array is UnionArray union)
        {
            // The child is found by the position of the row's type id within the union type's
            // declared ids, not by using the id as an index.
            int child = System.MemoryExtensions.IndexOf(System.MemoryExtensions.AsSpan(union.Type.TypeIds), union.TypeIds[row]);
            if (child < 0) throw new System.ArgumentException("Unknown Arrow union type id.");
            // Dense unions address the child through an explicit offset, while sparse unions reuse
            // the row. Dense values are charged 5 and sparse values 1.
            int offset = union is DenseUnionArray denseUnion ? denseUnion.ValueOffsets[row] : row;
            IArrowArray values = union.Fields[child];
            if ((uint)offset >= values.Length) throw new System.ArgumentException("Arrow union child offset is outside its array.");
            int overhead = union is DenseUnionArray ? 5 : 1;
            return checked(overhead + ValueBytes(values, offset, remaining - overhead, token));
        }
        if (array is DictionaryArray dictionary)
        {
            IArrowArray indices = dictionary.Indices;
            // The cast throws if the index type is not fixed-width. A null index costs only the
            // index width.
            long index = FixedBytes((FixedWidthType)indices.Data.DataType);
            if (indices.IsNull(row)) return index;
            long value = indices switch
            {
                Int8Array i => i.Values[row], UInt8Array i => i.Values[row], Int16Array i => i.Values[row],
                UInt16Array i => i.Values[row], Int32Array i => i.Values[row], UInt32Array i => i.Values[row],
                Int64Array i => i.Values[row], UInt64Array i => checked((long)i.Values[row]),
                _ => throw new System.ArgumentException("Invalid Arrow dictionary index type.")
            };
            if (value < 0 || value >= dictionary.Dictionary.Length)
                throw new System.ArgumentException("Arrow dictionary index is outside its dictionary.");
            return checked(index + ValueBytes(dictionary.Dictionary, (int)value, remaining - index, token));
        }
        if (array.Data.DataType is FixedWidthType fixedType) return FixedBytes(fixedType);
        if (array is RunEndEncodedArray ree)
            return ValueBytes(ree.Values, ree.FindPhysicalIndex(row), remaining, token);
        if (array is ExtensionArray extension) return ValueBytes(extension.Storage, row, remaining, token);
        if (array.IsNull(row)) return 1;
        if (array is ListArray list)
            return RangeBytes(list.Values, list.ValueOffsets[row], (long)list.ValueOffsets[row + 1] - list.ValueOffsets[row], 5, remaining, token);
        if (array is LargeListArray largeList)
            return RangeBytes(largeList.Values, largeList.ValueOffsets[row], checked(largeList.ValueOffsets[
                checked(row + 1)] - largeList.ValueOffsets[row]), 9, remaining, token);
        if (array is FixedSizeListArray fixedList)
        {
            int size = ((FixedSizeListType)fixedList.Data.DataType).ListSize;
            // The array's own Offset is added because the child values are not sliced with it.
            // Offset 2, row 1 and size 3 start at child slot 9.
            return RangeBytes(fixedList.Values, ((long)fixedList.Offset + row) * size, size, 1, remaining, token);
        }
        if (array is ListViewArray listView)
            return RangeBytes(listView.Values, listView.ValueOffsets[row], listView.Sizes[row], 9, remaining, token);
        if (array is LargeListViewArray largeListView)
            return RangeBytes(largeListView.Values, largeListView.ValueOffsets[row], largeListView.Sizes[row], 17, remaining, token);
        if (array is StructArray strct)
        {
            long total = 1;
            foreach (IArrowArray child in strct.Fields)
            {
                // Stops adding children once the budget is already exceeded. The returned partial
                // total still exceeds the limit, so the caller throws.
                if (total > remaining) break;
                total = checked(total + ValueBytes(child, row, remaining - total, token));
            }
            return total;
        }
        throw new System.NotSupportedException("Cannot size Arrow type '" + array.Data.DataType.Name + "' for MaximumRowBytes.");
    }

    /// <summary>
    /// Rounds the bit width up to bytes and adds one. Int32 costs 4 + 1 = 5 and a 1-bit boolean
    /// costs 1 + 1 = 2.
    /// </summary>
    private static long FixedBytes(FixedWidthType type) => (type.BitWidth + 7L) / 8 + 1;

    /// <summary>
    /// Rejects negative, reversed or out-of-buffer offsets before the span is used.
    /// </summary>
    private static long ByteLength(long start, long end, long length)
    {
        if (start < 0 || end < start || end > length)
            throw new System.ArgumentException("Malformed Arrow character offsets.");
        return end - start;
    }

    /// <summary>
    /// Sizes count child values starting at start, plus a fixed overhead chosen by the caller.
    /// </summary>
    private static long RangeBytes(IArrowArray values, long start, long count, int overhead, long remaining, CancellationToken token)
    {
        if (start < 0 || count < 0 || start > values.Length || count > values.Length - start)
            throw new System.ArgumentException("Malformed Arrow list offsets.");
        // Fixed-width children are costed by multiplication without visiting each element.
        // Dictionary arrays are excluded so their values go through the dictionary branch instead.
        if (values.Data.DataType is FixedWidthType fixedChild && values is not DictionaryArray)
            return checked(overhead + count * FixedBytes(fixedChild));
        long total = overhead;
        int end = (int)(start + count);
        // The loop ends early once the running total passes the remaining budget, and cancellation
        // is polled every 1024 child indices.
        for (int i = (int)start; i < end && total <= remaining; ++i)
        {
            if ((i & 1023) == 0) token.ThrowIfCancellationRequested();
            total = checked(total + ValueBytes(values, i, remaining - total, token));
        }
        return total;
    }

    /// <summary>
    /// When compareMetadata is false, nested child fields are compared without their metadata as
    /// well, because the flag is passed down through SameType.
    /// </summary>
    internal static bool SameField(Field left, Field right, bool compareMetadata = true)
    {
        return left.Name == right.Name && left.IsNullable == right.IsNullable &&
            SameType(left.DataType, right.DataType, compareMetadata) &&
            (!compareMetadata || SameMetadata(left.Metadata, right.Metadata));
    }

    /// <summary>
    /// Types with the same TypeId but no matching case below are equal by id alone. Nested children
    /// are compared pairwise by position, so reordered children differ.
    /// </summary>
    internal static bool SameType(IArrowType left, IArrowType right, bool compareMetadata = true)
    {
        if (ReferenceEquals(left, right)) return true;
        if (left.TypeId != right.TypeId) return false;
        if (left is NestedType leftNested && right is NestedType rightNested)
        {
            if (leftNested.Fields.Count != rightNested.Fields.Count) return false;
            for (int i = 0; i < leftNested.Fields.Count; ++i)
                if (!SameField(leftNested.Fields[i], rightNested.Fields[i], compareMetadata)) return false;
        }
        return (left, right) switch
        {
            (TimestampType a, TimestampType b) => a.Unit == b.Unit && a.Timezone == b.Timezone,
            (DurationType a, DurationType b) => a.Unit == b.Unit,
            (Time32Type a, Time32Type b) => a.Unit == b.Unit,
            (Time64Type a, Time64Type b) => a.Unit == b.Unit,
            (IntervalType a, IntervalType b) => a.Unit == b.Unit,
            (Decimal32Type a, Decimal32Type b) => a.Precision == b.Precision && a.Scale == b.Scale,
            (Decimal64Type a, Decimal64Type b) => a.Precision == b.Precision && a.Scale == b.Scale,
            (Decimal128Type a, Decimal128Type b) => a.Precision == b.Precision && a.Scale == b.Scale,
            (Decimal256Type a, Decimal256Type b) => a.Precision == b.Precision && a.Scale == b.Scale,
            (FixedSizeBinaryType a, FixedSizeBinaryType b) => a.ByteWidth == b.ByteWidth,
            (FixedSizeListType a, FixedSizeListType b) => a.ListSize == b.ListSize,
            (UnionType a, UnionType b) => a.Mode == b.Mode && System.MemoryExtensions.SequenceEqual(System.MemoryExtensions.AsSpan(a.TypeIds), System.MemoryExtensions.AsSpan(b.TypeIds)),
            (MapType a, MapType b) => a.KeySorted == b.KeySorted,
            (DictionaryType a, DictionaryType b) => a.Ordered == b.Ordered && SameType(a.IndexType, b.IndexType, compareMetadata) && SameType(a.ValueType, b.ValueType, compareMetadata),
            (ExtensionType a, ExtensionType b) => a.Name == b.Name && a.ExtensionMetadata == b.ExtensionMetadata &&
                SameType(a.StorageType, b.StorageType, compareMetadata),
            _ => true,
        };
    }

    /// <summary>
    /// Null and empty metadata compare equal. Otherwise the counts must match and every left key
    /// must map to the same value on the right.
    /// </summary>
    internal static bool SameMetadata(IReadOnlyDictionary<string, string> left, IReadOnlyDictionary<string, string> right)
    {
        if ((left?.Count ?? 0) != (right?.Count ?? 0)) return false;
        if (left is not null)
            foreach (KeyValuePair<string, string> pair in left)
                if (right is null || !right.TryGetValue(pair.Key, out string other) || other != pair.Value) return false;
        return true;
    }
}
