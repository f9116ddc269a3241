/*
 * Turns one row of an Arrow dictionary's value array into a flat byte key, so that rows from
 * different dictionaries that hold the same value give the same bytes and can be matched when
 * levels are unified. Get clears a shared buffer and calls Append, which recurses through nested
 * arrays. Number, Bytes and PutByte write into that buffer, and each first calls Reserve so the
 * key never grows past the limit given at construction. The returned span points into the reused
 * buffer and is overwritten by the next Get.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Runtime.CompilerServices;

using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Scalars;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class FeatherLevelKeys(
    int maximum)
{
    int _maximum = maximum;
    readonly ArrayBufferWriter<byte> _bytes = new();

    /// <summary>Build the key bytes for a dictionary row.</summary>
    internal ReadOnlySpan<byte> Get(
        IArrowArray values,
        int row,
        CancellationToken token)
    {
        // Clearing first makes each key start at offset zero, so the written span holds exactly
        // one row.
        _bytes.Clear();
        Append(values, row, token);
        return _bytes.WrittenSpan;
    }

    void Append(
        IArrowArray array,
        int row,
        CancellationToken token)
    {
        switch (array)
        {
            // Extension and run-end wrappers add no marker of their own: an extension row keys
            // like its storage, and a run-end row keys like the value of the run that covers it.
            case ExtensionArray extension:
                Append(extension.Storage, row, token);
                return;
            case RunEndEncodedArray run:
                Append(run.Values, run.FindPhysicalIndex(row), token);
                return;
            case UnionArray union:
                // Union keys start with the 4-byte type ID so that members of different types
                // never collide; an ID missing from the type's ID list throws.
                ReadOnlySpan<byte> ids = union.TypeIds;
                int id = ids[row],
                    field = union.Type.TypeIds.AsSpan().IndexOf(id);
                if (field < 0)
                    throw new ArgumentException(
                        "Unknown type ID in a dictionary union level.");
                Number(id);
                IArrowArray child = union.Fields[field];
                // Sparse unions read the child at the same row, while dense unions go through the
                // offsets buffer; for example, offsets [0,0,1] send row 2 to child row 1.
                if (union is not DenseUnionArray dense) Append(child, row, token);
                else
                {
                    ReadOnlySpan<int> offsets = dense.ValueOffsets;
                    Append(child, offsets[row], token);
                }
                return;
        }

        // Every other value starts with a presence byte, 0 for null and 1 otherwise, and a null
        // writes nothing more, so a null never matches a real value.
        bool isNull = array.IsNull(row);
        PutByte((byte)(isNull ? 0 : 1));
        if (isNull) return;

        switch (array)
        {
            case BooleanArray boolean:
                PutByte((byte)(boolean.GetValue(row) == true ? 1 : 0));
                return;
            // Each binary-like case writes a 4-byte length and then the bytes; in Apache.Arrow the
            // string arrays derive from these binary types, so they take the same paths.
            case BinaryArray binary:
                Bytes(binary.GetBytes(row));
                return;
            case LargeBinaryArray binary:
                Bytes(binary.GetBytes(row));
                return;
            case BinaryViewArray binary:
                Bytes(binary.GetBytes(row));
                return;
            // Struct fields are keyed one after another in field order; each child carries its own
            // presence byte and lengths, which keeps the parts apart.
            case StructArray values:
                foreach (IArrowArray field in values.Fields)
                    Append(field, row, token);
                return;
            // List-like cases hand the element range to Children, which writes the count first, so
            // ["a"],["b"] and ["a","b"] give different keys.
            case ListArray values:
                Children(values.Values,
                    values.ValueOffsets[row],
                    values.ValueOffsets[row + 1] - values.ValueOffsets[row],
                    token);
                return;
            case LargeListArray values:
                Children(values.Values,
                    values.ValueOffsets[row],
                    values.ValueOffsets[row + 1] - values.ValueOffsets[row],
                    token);
                return;
            case FixedSizeListArray values:
                // Fixed-size lists have no offsets, so the range starts at (Offset + row) × size;
                // with size 3, offset 1 and row 2 it starts at element 9.
                int size = ((FixedSizeListType)values.Data.DataType).ListSize;
                Children(values.Values,
                    (long)(values.Offset + row) * size,
                    size,
                    token);
                return;
            case ListViewArray values:
                Children(values.Values,
                    values.ValueOffsets[row],
                    values.Sizes[row],
                    token);
                return;
            case LargeListViewArray values:
                Children(values.Values,
                    values.ValueOffsets[row],
                    values.Sizes[row],
                    token);
                return;
        }
        // Remaining byte-aligned fixed-width values are copied raw from the values buffer; an
        // Int32 at offset 3, row 2 takes bytes 20 to 23.
        if (array.Data.DataType is FixedWidthType type
            && type.BitWidth % 8 == 0)
        {
            int width = type.BitWidth / 8;
            Bytes(array.Data.Buffers[1].Span.Slice(
                checked((array.Offset + row) * width), width));
        }
        else
        {
            throw new NotSupportedException("Cannot unify dictionary levels of "
                + $"type '{array.Data.DataType.Name}'.");
        }
    }

    void Children(
        IArrowArray values,
        long start,
        long count,
        CancellationToken token)
    {
        // The range must lie inside the child array, and comparing against Length - start avoids
        // overflowing start + count.
        if (start < 0
            || count < 0
            || count > values.Length - start)
            throw new ArgumentException(
                "Invalid list range in an Arrow dictionary.");
        Number((int)count);
        for (int i = 0; i < count; i++)
        {
            // Cancellation is checked at elements 0, 1024, 2048 and so on.
            if ((i & 1023) == 0)
                token.ThrowIfCancellationRequested();
            Append(values, (int)start + i, token);
        }
    }

    void Number(
        int number)
    {
        Reserve(4);
        BinaryPrimitives.WriteInt32LittleEndian(
            _bytes.GetSpan(4),
            number);
        _bytes.Advance(4);
    }

    void Bytes(
        ReadOnlySpan<byte> bytes)
    {
        Number(bytes.Length);
        Reserve(bytes.Length);
        _bytes.Write(bytes);
    }

    void PutByte(
        byte value)
    {
        Reserve(1);
        _bytes.GetSpan(1)[0] = value;
        _bytes.Advance(1);
    }

    void Reserve(
        int count)
    {
        // This is written as a subtraction so that WrittenCount + count cannot overflow; with a
        // limit of 16 and 14 bytes written, a 4-byte number throws.
        if (count > _maximum - _bytes.WrittenCount)
            throw new InvalidDataException(
                "Feather dictionary level exceeds MaximumWorkingBytes.");
    }
}
