using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Reads fixed-offset fields of a SAS page, subheader or catalog block in the file's byte order.
/// A field past the end of the span is invalid data.
/// </summary>
internal readonly ref struct SasSpanReader
{
    private readonly ReadOnlySpan<byte> _bytes;
    private readonly bool _little;

    internal SasSpanReader(ReadOnlySpan<byte> bytes, SasByteOrder byteOrder)
    {
        _bytes = bytes;
        _little = byteOrder == SasByteOrder.LittleEndian;
    }

    internal ReadOnlySpan<byte> Slice(int offset, int length)
    {
        if (offset < 0 || length < 0 || offset > _bytes.Length - length)
            throw new InvalidDataException($"SAS field [{offset}, {(long)offset + length}) lies outside its {_bytes.Length}-byte block.");
        return _bytes.Slice(offset, length);
    }

    internal byte Byte(int offset) => Slice(offset, 1)[0];

    internal ushort UInt16(int offset) => _little
        ? BinaryPrimitives.ReadUInt16LittleEndian(Slice(offset, 2))
        : BinaryPrimitives.ReadUInt16BigEndian(Slice(offset, 2));

    internal uint UInt32(int offset) => _little
        ? BinaryPrimitives.ReadUInt32LittleEndian(Slice(offset, 4))
        : BinaryPrimitives.ReadUInt32BigEndian(Slice(offset, 4));

    /// <summary>Reads a 4- or 8-byte word, as the layout's word size says.</summary>
    internal ulong Word(int offset, int size) => size switch
    {
        4 => UInt32(offset),
        8 => _little ? BinaryPrimitives.ReadUInt64LittleEndian(Slice(offset, 8)) : BinaryPrimitives.ReadUInt64BigEndian(Slice(offset, 8)),
        _ => throw new ArgumentOutOfRangeException(nameof(size)),
    };
}
