/*
 * Checks Arrow record batches before they are written as Feather output, then checks each array's
 * buffers against its row range. The entry point slices every column to the batch length. It then
 * recursively checks each array's type, child count, buffer count, dictionary and children, and
 * passes the buffers, their byte sizes and the array offset to Validate. Validate compares the
 * validity bitmap with the null count and then checks bounds for the array's type: fixed-width
 * values, dictionary indices, unions, run ends, offsets or views. Failures throw, and cancellation
 * is polled at rows that are multiples of 4096.
 */
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal static class FeatherArrayValidation
{
    internal static void ValidateInput(RecordBatch batch, CancellationToken token)
    {
        // If the column count disagrees with the schema, the loop below would index past the field
        // list or pair fields with the wrong columns.
        if (batch.Length < 0 || batch.ColumnCount != batch.Schema.FieldsList.Count)
            throw new ArgumentException("Invalid Feather input batch shape.");
        for (var c = 0; c < batch.ColumnCount; c++)
        {
            var field = batch.Schema.FieldsList[c];
            var array = batch.Column(c).Data;
            // Longer columns are accepted and cut down: a 10-row column in a 6-row batch is
            // checked as Slice(0, 6). A shorter column cannot supply every row, so it is rejected.
            if (array.Length < batch.Length)
                throw new ArgumentException("Feather input column is shorter than its batch.");
            var data = array.Length == batch.Length ? array : array.Slice(0, batch.Length);
            ValidateInput(field.DataType, data, token);
            // This runs after the recursive check, so GetNullCount reads an array whose bitmap
            // size has already been confirmed.
            if (!field.IsNullable && data.GetNullCount() > 0)
                throw new ArgumentException($"Non-nullable Feather field '{field.Name}' contains null entries.");
        }
    }

    private static void ValidateInput(IArrowType declared, ArrayData data, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // A NullCount of -1 passes here, because Validate only compares null counts that are zero
        // or more.
        if (data.Length < 0 || data.Offset < 0 || data.NullCount < -1 || data.NullCount > data.Length ||
            !WriterSchemaValidation.SameType(declared, data.DataType, true))
            throw new ArgumentException("Invalid Arrow array geometry or type for Feather output.");
        // The buffer layout comes from the storage type of an extension type, while SameType above
        // compares the declared type.
        var storage = declared is ExtensionType extension ? extension.StorageType : declared;
        var children = data.Children ?? [];
        // Only nested types may carry children: a struct with 3 fields needs exactly 3 child
        // arrays, and every other type needs none.
        if (children.Length != ((storage as NestedType)?.Fields.Count ?? 0))
            throw new ArgumentException("Arrow child count disagrees with the type on Feather output.");
        // The counts include the validity slot. A string has validity, offsets and data (3), and a
        // dense union has type ids and offsets (2). View types accept any count of at least 2,
        // because variadic data buffers follow the validity and view buffers.
        var expectedBuffers = storage.TypeId switch
        {
            ArrowTypeId.Null or ArrowTypeId.RunEndEncoded => 0,
            ArrowTypeId.String or ArrowTypeId.Binary => 3,
            ArrowTypeId.LargeBinary or ArrowTypeId.LargeString => 3,
            ArrowTypeId.ListView or ArrowTypeId.LargeListView => 3,
            ArrowTypeId.Struct or ArrowTypeId.FixedSizeList => 1,
            ArrowTypeId.Union => ((UnionType)storage).Mode == UnionMode.Dense ? 2 : 1,
            ArrowTypeId.BinaryView or ArrowTypeId.StringView => Math.Max(2, data.Buffers.Length),
            _ => 2
        };
        if (data.Buffers.Length != expectedBuffers)
            throw new ArgumentException("Arrow buffer count disagrees with the type on Feather output.");
        // The dictionary values are checked recursively against the value type, and the indices
        // that point into them are checked later in Validate.
        if (storage is DictionaryType dictionaryType)
            ValidateInput(dictionaryType.ValueType,
                data.Dictionary ?? throw new ArgumentException("Missing dictionary on Feather output."), token);
        if (storage is NestedType nested)
        {
            // Struct and sparse union children share the parent's rows, so offset 2 and length 5
            // need 7 child entries. A fixed-size list of size 3 needs (2+5)*3 = 21 child values.
            // Other nested types get 0 here, because their offsets are checked in Validate.
            var childLength = storage switch
            {
                StructType or UnionType { Mode: UnionMode.Sparse } => (long)data.Offset + data.Length,
                FixedSizeListType list => ((long)data.Offset + data.Length) * list.ListSize,
                _ => 0L
            };
            for (var i = 0; i < children.Length; i++)
            {
                if (children[i].Length < childLength)
                    throw new ArgumentException("Arrow child array cannot cover its parent on Feather output.");
                ValidateInput(nested.Fields[i].DataType, children[i], token);
            }
        }

        // Validate works on byte sizes rather than the buffers' own lengths, and it reads only the
        // length and null count from the node.
        var buffers = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(data.Buffers, buffer => buffer.Length));
        Validate(storage, new(data.Length, data.NullCount, 0, expectedBuffers), data.Buffers, buffers, children, data.Dictionary,
            token, data.Offset);
    }

    /// <summary>
    /// Rows offset through offset+Length-1 are checked, so every size must reach endRow rather than
    /// Length. For example, offset 3 and length 10 give endRow 13, and a bitmap then needs (13+7)/8
    /// = 2 bytes.
    /// </summary>
    internal static void Validate(IArrowType type, FeatherNode node, ArrowBuffer[] buffers, int[] sizes,
        ArrayData[] children, ArrayData? dictionary, CancellationToken token, int offset = 0)
    {
        var endRow = checked(offset + node.Length);
        type = type is ExtensionType extension ? extension.StorageType : type;
        // Null, union and run-end arrays have no validity bitmap here. An empty bitmap with no
        // positive null count is skipped, and the rows count as all valid.
        if (type.TypeId is not(ArrowTypeId.Null or ArrowTypeId.Union or ArrowTypeId.RunEndEncoded) &&
            (node.NullCount > 0 || sizes[0] != 0))
        {
            Need(sizes[0], (endRow + 7L) / 8);
            var bits = buffers[0].Span;
            var nulls = 0;
            var row = offset;
            // Bits are counted one at a time up to a byte boundary, then whole bytes with
            // PopCount, then the tail. With offset 3 and endRow 21, rows 3–7 are counted bit by
            // bit, rows 8–15 as one byte, and rows 16–20 bit by bit.
            for (; row < endRow && (row & 7) != 0; row++)
                nulls += (bits[row >> 3] >> (row & 7)) & 1;
            for (; endRow - row >= 8; row += 8)
            {
                CheckToken(row, token);
                nulls += System.Numerics.BitOperations.PopCount(bits[row >> 3]);
            }

            for (; row < endRow; row++)
                nulls += (bits[row >> 3] >> (row & 7)) & 1;
            // The counter holds set bits, which are valid rows, so Length minus the counter is the
            // null count. A negative NullCount skips the comparison.
            if (node.NullCount >= 0 && node.Length - nulls != node.NullCount)
                throw new InvalidDataException("IPC null count disagrees with its bitmap.");
        }

        if (type is DictionaryType dictionaryType)
        {
            if (dictionary is null)
                throw new InvalidDataException("Missing IPC dictionary.");
            var unsignedIndexType = (FixedWidthType)dictionaryType.IndexType;
            // The index buffer must hold endRow entries, so Int16 indices with endRow 13 need 26
            // bytes.
            Need(sizes[1], endRow * (long)(unsignedIndexType.BitWidth / 8));
            for (var row = offset; row < endRow; row++)
            {
                CheckToken(row, token);
                // Null slots may hold any index, so only valid rows are bounded. Indices are read
                // as ulong, so a negative signed index becomes very large and fails the test.
                if (Valid(buffers[0], row) && Index(buffers[1].Span, row, unsignedIndexType) >= (ulong)dictionary.Length)
                    throw new InvalidDataException("IPC dictionary index is outside its dictionary.");
            }

            return;
        }

        if (type is FixedSizeBinaryType fixedSize)
        {
            // The size comes from ByteWidth: width 16 with endRow 13 needs 208 bytes. This branch
            // is tested before the general fixed-width branch.
            Need(sizes[1], endRow * (long)fixedSize.ByteWidth);
            return;
        }

        if (type is FixedWidthType fixedWidth)
        {
            // Bit widths are rounded up to whole bytes: a 1-bit type with endRow 13 needs 2 bytes,
            // and a 32-bit type needs 52.
            Need(sizes[1], (endRow * (long)fixedWidth.BitWidth + 7) / 8);
            return;
        }

        if (type is UnionType union)
        {
            ValidateUnion(union, offset, endRow, buffers, sizes, children, token);
            return;
        }

        if (type is RunEndEncodedType)
        {
            ValidateRuns(endRow, children, token);
            return;
        }

        if (type.TypeId is ArrowTypeId.String or ArrowTypeId.Binary or ArrowTypeId.List or ArrowTypeId.Map or
            ArrowTypeId.LargeString or ArrowTypeId.LargeBinary or ArrowTypeId.LargeList or
            ArrowTypeId.ListView or ArrowTypeId.LargeListView)
            ValidateOffsets(type.TypeId, offset, endRow, buffers, sizes, children, token);
        else if (type.TypeId is ArrowTypeId.StringView or ArrowTypeId.BinaryView)
        {
            // Each view entry is 16 bytes. View checks every valid entry's bounds, and only string
            // views also need valid UTF-8.
            Need(sizes[1], endRow * 16L);
            for (var row = offset; row < endRow; row++)
            {
                CheckToken(row, token);
                if (!Valid(buffers[0], row)) continue;
                var value = View(buffers, sizes, row);
                if (type.TypeId == ArrowTypeId.StringView && !System.Text.Unicode.Utf8.IsValid(value))
                    throw new InvalidDataException("Invalid UTF-8 in IPC string view.");
            }
        }
    }

    private static void ValidateOffsets(
        ArrowTypeId type, int offset, int endRow, ArrowBuffer[] buffers, int[] sizes, ArrayData[] children,
        CancellationToken token)
    {
        var large = type is ArrowTypeId.LargeBinary or ArrowTypeId.LargeString or ArrowTypeId.LargeList or
            ArrowTypeId.LargeListView;
        var view = type is ArrowTypeId.ListView or ArrowTypeId.LargeListView;
        var string16 = type is ArrowTypeId.String or ArrowTypeId.LargeString;
        var width = large ? 8 : 4;
        // With no children, values live in the data buffer, so its byte size is the limit. Lists
        // use the child's value count instead.
        var childLength = children.Length == 0 ? sizes[2] : children[0].Length;
        // An empty array may omit its offsets buffer entirely.
        if (endRow == 0 && sizes[1] == 0) return;
        // Plain offsets need endRow+1 entries: Int32 offsets with endRow 4 need 20 bytes. View
        // types need endRow offsets plus endRow sizes in buffer 2.
        Need(sizes[1], ((long)endRow + (view ? 0 : 1)) * width);
        if (view)
            Need(sizes[2], endRow * (long)width);
        else if ((ulong)Offset(buffers[1].Span, offset, width) > (ulong)childLength)
            throw new InvalidDataException("Invalid first IPC value offset.");
        for (var row = offset; row < endRow; row++)
        {
            CheckToken(row, token);
            // Null list-view entries are skipped, since their offset and size need not be bound.
            // Plain offsets are checked on every row, so the chain stays ordered.
            if (view && !Valid(buffers[0], row)) continue;
            var start = Offset(buffers[1].Span, row, width);
            // For view types the end is the start plus the row's size, checked for overflow.
            // Otherwise the end is the next row's offset.
            var end = view
                ? checked(start + Offset(buffers[2].Span, row, width))
                : Offset(buffers[1].Span, row + 1, width);
            if (start < 0 || end < start || end > childLength)
                throw new InvalidDataException("IPC value offsets exceed the data or child array.");
            // Only valid string rows are decoded, using the value slice of data buffer 2.
            if (string16 && Valid(buffers[0], row) && !System.Text.Unicode.Utf8.IsValid(buffers[2].Span.Slice((int)start, (int)(end - start))))
                throw new InvalidDataException("Invalid UTF-8 in IPC string array.");
        }
    }

    private static System.ReadOnlySpan<byte> View(ArrowBuffer[] buffers, int[] sizes, int row)
    {
        // Values of 12 bytes or fewer sit inline after the 4-byte length. Longer values keep a
        // 4-byte prefix, then a buffer index and an offset into that buffer.
        var entry = buffers[1].Span.Slice(16 * row, 16);
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(entry);
        if (length < 0)
            throw new InvalidDataException("Negative IPC binary view length.");
        if (length <= 12)
            return entry.Slice(4, length);
        var variadic = (int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(entry.Slice(8));
        var view = System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(entry.Slice(12));
        // Variadic data buffers start at index 2. Comparing view against the size minus length
        // avoids overflow: a 20-byte value in a 100-byte buffer needs an offset of 80 or less.
        if ((uint)variadic >= buffers.Length - 2 || view < 0 || view > sizes[variadic + 2] - length)
            throw new InvalidDataException("IPC binary view exceeds its data buffer.");
        var value = buffers[variadic + 2].Span.Slice(view, length);
        // The inline prefix must match the first 4 bytes of the payload.
        if (!value[..4].SequenceEqual(entry.Slice(4, 4)))
            throw new InvalidDataException("IPC binary view prefix disagrees with its payload.");
        return value;
    }

    private static void ValidateUnion(
        UnionType type, int offset, int end, ArrowBuffer[] buffers, int[] sizes, ArrayData[] children,
        CancellationToken token)
    {
        // There is one type-id byte per row, so end bytes are needed. Dense unions also need a
        // 4-byte offset per row.
        Need(sizes[0], end);
        if (type.Mode == UnionMode.Dense)
            Need(sizes[1], 4L * end);
        // Ids 0–127 map to child positions, with -1 marking unused ids, so a repeated id is caught
        // as a duplicate.
        Span<int> ids = stackalloc int[128];
        ids.Fill(-1);
        for (var i = 0; i < type.TypeIds.Length; i++)
        {
            var id = type.TypeIds[i];
            if ((uint)id >= ids.Length || ids[id] >= 0 || i >= children.Length)
                throw new InvalidDataException("Invalid or duplicate IPC union type ID.");
            ids[id] = i;
        }

        for (var row = offset; row < end; row++)
        {
            CheckToken(row, token);
            var selector = (int)buffers[0].Span[row];
            // Every row's id must map to a child. In a dense union, the row's offset must also
            // fall inside that child, and a negative offset, read as ulong, fails.
            if ((uint)selector >= ids.Length || ids[selector] < 0 || (type.Mode == UnionMode.Dense &&
                                                                      (ulong)Offset(buffers[1].Span, row, 4) >=
                                                                      (ulong)children[ids[selector]].Length))
                throw new InvalidDataException("Invalid IPC union type ID or child offset.");
        }
    }

    private static void ValidateRuns(int length, ArrayData[] children, CancellationToken token)
    {
        // Child 0 holds the run ends and child 1 the values, and both must be the same length.
        var ends = children[0];
        if (ends.Length != children[1].Length || ends.GetNullCount() != 0)
            throw new InvalidDataException("Invalid IPC run-end children.");
        ulong previous = 0;
        // Run ends must be positive and strictly increasing, because previous starts at 0.
        for (var row = 0; row < ends.Length; row++)
        {
            CheckToken(row, token);
            var current = Index(ends.Buffers[1].Span, checked(row + ends.Offset), (FixedWidthType)ends.DataType);
            if (current <= previous || current > long.MaxValue)
                throw new InvalidDataException("IPC run ends are not strictly increasing within the array.");
            previous = current;
        }

        // The last run end must reach the logical length: ends 2, 5, 9 pass for length 9 and fail
        // for length 10.
        if (previous < (ulong)length)
            throw new InvalidDataException("IPC run ends do not cover the logical array.");
    }

    /// <summary>
    /// An empty bitmap means every row is valid. Otherwise a set bit, least significant first,
    /// marks a valid row.
    /// </summary>
    internal static bool Valid(ArrowBuffer bitmap, int row) =>
        bitmap.IsEmpty || (bitmap.Span[row >> 3] & (1 << (row & 7))) != 0;

    /// <summary>
    /// Signed widths are sign-extended into ulong, so -1 becomes ulong.MaxValue. 64-bit types are
    /// read as unsigned.
    /// </summary>
    internal static ulong Index(System.ReadOnlySpan<byte> bytes, int row, FixedWidthType type)
    {
        var offset = checked(row * (type.BitWidth / 8));
        return type.TypeId switch
        {
            ArrowTypeId.Int8 => unchecked((ulong)(sbyte)bytes[offset]),
            ArrowTypeId.UInt8 => unchecked(bytes[offset]),
            ArrowTypeId.Int16 => unchecked((ulong)System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(bytes.Slice(offset))),
            ArrowTypeId.UInt16 => System.Buffers.Binary.BinaryPrimitives.ReadUInt16LittleEndian(bytes.Slice(offset)),
            ArrowTypeId.Int32 => unchecked((ulong)System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(offset))),
            ArrowTypeId.UInt32 => System.Buffers.Binary.BinaryPrimitives.ReadUInt32LittleEndian(bytes.Slice(offset)),
            ArrowTypeId.Int64 or ArrowTypeId.UInt64 => System.Buffers.Binary.BinaryPrimitives.ReadUInt64LittleEndian(bytes.Slice(offset)),
            _ => throw new InvalidDataException("Invalid IPC index type.")
        };
    }

    internal static long Offset(System.ReadOnlySpan<byte> bytes, int row, int width) =>
        width == 8
            ? System.Buffers.Binary.BinaryPrimitives.ReadInt64LittleEndian(bytes.Slice(checked(row * 8)))
            : System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(bytes.Slice(checked(row * 4)));

    private static void Need(int actual, long minimum)
    {
        if (actual < minimum)
            throw new InvalidDataException("IPC value buffer is shorter than its field node requires.");
    }

    /// <summary>
    /// The token is checked only when the row is a multiple of 4096, so the hot loops stay cheap.
    /// </summary>
    private static void CheckToken(int row, CancellationToken token)
    {
        if ((row & 4095) == 0) token.ThrowIfCancellationRequested();
    }
}
