/*
 * Reads FlatBuffer tables from one byte array and checks the bounds of every access, so malformed
 * metadata raises InvalidDataException instead of reading out of range. Root follows the leading
 * reference. Slot resolves a field through the table's vtable, and the typed accessors return a
 * fallback when a field is absent. Table and Items follow references to subtables and
 * length-prefixed vectors, using zero to mean absent. String decodes strict UTF-8 and charges a
 * shared FeatherMetadataBudget.
 */
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

/// <summary>Minimal table reader for the canonical Arrow IPC metadata schema.</summary>
internal sealed class FeatherFlatBuffer
{
    private readonly byte[] _bytes;

    public FeatherFlatBuffer(byte[] bytes) => _bytes = bytes;

    /// <summary>
    /// The first four bytes hold the distance to the root table.
    /// </summary>
    internal int Root => Indirect(0);

    internal void Range(int offset, int length)
    {
        // The bound is written as offset > Length - length so that offset + length cannot
        // overflow.
        if (offset < 0 || length < 0 || offset > _bytes.Length - length)
            throw new InvalidDataException("Arrow IPC metadata extent exceeds its enclosing message.");
    }

    internal short Int16(int offset)
    {
        Range(offset, sizeof(short));
        return BinaryPrimitives.ReadInt16LittleEndian(_bytes.AsSpan(offset));
    }

    internal int Int32(int offset)
    {
        Range(offset, sizeof(int));
        return BinaryPrimitives.ReadInt32LittleEndian(_bytes.AsSpan(offset));
    }

    internal long Int64(int offset)
    {
        Range(offset, sizeof(long));
        return BinaryPrimitives.ReadInt64LittleEndian(_bytes.AsSpan(offset));
    }

    internal int Indirect(int offset)
    {
        int distance = Int32(offset);
        // Distances below 4 are rejected, and the target must leave room for an int; in a 64-byte
        // buffer at offset 0, 60 passes and 61 fails.
        if (distance < 4 || distance > _bytes.Length - offset - sizeof(int))
            throw new InvalidDataException("Invalid Arrow IPC FlatBuffer reference.");
        return offset + distance;
    }

    private int Slot(int table, int field, int width)
    {
        // The vtable sits at the table minus a signed int stored at the table's start, and it is
        // computed as a long so that the subtraction cannot overflow.
        long vtableAddress = (long)table - Int32(table);
        if (vtableAddress < 0 || vtableAddress > _bytes.Length - sizeof(int))
            throw new InvalidDataException("Invalid Arrow IPC vtable.");
        int vtable = (int)vtableAddress;

        int vtableSize = (ushort)Int16(vtable);
        int tableSize = (ushort)Int16(vtable + 2);
        Range(vtable, vtableSize);
        Range(table, tableSize);
        // vtable entries are two bytes each after a four-byte header, so the size must be even and
        // at least 4.
        if (vtableSize < 4 || (vtableSize & 1) != 0 || tableSize < 4)
            throw new InvalidDataException("Invalid Arrow IPC table size.");

        int slot = 4 + 2 * field;
        // Field 3 reads the entry at byte 10; a field past the end of the vtable counts as absent.
        int distance = slot < vtableSize ? (ushort)Int16(vtable + slot) : 0;
        if (distance == 0)
            return 0;
        // The field's bytes must lie within the table's declared size.
        if (distance < 4 || distance > tableSize - width)
            throw new InvalidDataException("Arrow IPC field exceeds its table.");
        return table + distance;
    }

    internal int Table(int table, int field, bool required = true)
    {
        int offset = Slot(table, field, sizeof(int));
        if (offset != 0)
            return Indirect(offset);
        if (required)
            throw new InvalidDataException("Missing required Arrow IPC table.");
        // A valid reference is always at least 4, so 0 safely signals an absent optional table.
        return 0;
    }

    internal int Byte(int table, int field)
    {
        int offset = Slot(table, field, sizeof(byte));
        return offset == 0 ? 0 : _bytes[offset];
    }

    internal int Short(int table, int field, int fallback = 0)
    {
        int offset = Slot(table, field, sizeof(short));
        return offset == 0 ? fallback : Int16(offset);
    }

    internal int Int(int table, int field, int fallback = 0)
    {
        int offset = Slot(table, field, sizeof(int));
        return offset == 0 ? fallback : Int32(offset);
    }

    internal long Long(int table, int field)
    {
        int offset = Slot(table, field, sizeof(long));
        return offset == 0 ? 0 : Int64(offset);
    }

    internal Vector Items(int table, int field, int stride)
    {
        int offset = Table(table, field, false);
        if (offset == 0)
            return new Vector(0, 0, stride);

        int count = Int32(offset);
        int start = offset + sizeof(int);
        // The unsigned comparison also rejects negative counts; 10 items of stride 8 need 80 bytes
        // after start.
        if ((uint)count > (uint)(_bytes.Length - start) / stride)
            throw new InvalidDataException("Arrow IPC vector exceeds its enclosing message.");
        return new Vector(start, count, stride);
    }

    /// <summary>
    /// With throwOnInvalidBytes true, malformed UTF-8 throws rather than being replaced, and no
    /// byte order mark is emitted.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(false, true);

    internal string? String(int table, int field, FeatherMetadataBudget budget)
    {
        Vector vector = Items(table, field, sizeof(byte));
        if (vector.Start == 0)
            return null;
        // The terminating zero byte after the text must lie inside the buffer.
        Range(vector.Start + vector.Count, 1);
        if (_bytes[vector.Start + vector.Count] != 0)
            throw new InvalidDataException("Unterminated Arrow IPC metadata string.");
        // The charge is 24 plus two per byte, made before decoding, so a 10-byte string costs 44.
        budget.Charge(24L + (long)vector.Count * 2L);
        try
        {
            return Utf8.GetString(_bytes, vector.Start, vector.Count);
        }
        catch (DecoderFallbackException exception)
        {
            throw new NotSupportedException("Arrow .NET metadata requires UTF-8 text.", exception);
        }
    }

    internal readonly record struct Vector(int Start, int Count, int Stride)
    {
        /// <summary>
        /// checked makes an overflowing position throw OverflowException instead of wrapping.
        /// </summary>
        internal int At(int index) => checked(Start + index * Stride);
    }
}

/// <summary>
/// A countdown shared by every String call for one read, which throws once total charges pass the
/// maximum.
/// </summary>
internal sealed class FeatherMetadataBudget
{
    private long _remaining;

    public FeatherMetadataBudget(long maximum) => _remaining = maximum;

    internal void Charge(long bytes)
    {
        // Negative charges are refused, so the remaining budget can only shrink.
        if (bytes < 0 || bytes > _remaining)
            throw new InvalidDataException("Feather metadata exceeds MaximumMetadataBytes.");
        _remaining -= bytes;
    }
}
