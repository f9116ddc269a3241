/*
 * Decodes a SAS numeric cell of 3 to 8 bytes into a double. It keeps the raw bits and classifies
 * NaN values, by a tag byte, as system missing, tagged missing or not missing.
 */
using System.Buffers.Binary;

namespace Renbetra.Sasquatch.Internal;

internal readonly record struct SasNumericValue(
    double Value,
    SasMissingKind MissingKind,
    byte MissingTag,
    ulong RawBits)
{
    public bool IsMissing => MissingKind!=SasMissingKind.None;
}

internal static class SasNumericDecoder
{
    public static SasNumericValue Decode(ReadOnlySpan<byte> source,
        SasByteOrder byteOrder)
    {
        // The unsigned compare rejects any length outside 3..8 in one test; a length of 2 wraps to
        // a huge value.
        if((uint)(source.Length-3)>5)throw new InvalidDataException(
            "A SAS numeric cell must contain between 3 and 8 bytes; found "+
            $"{source.Length}.");
        Span<byte> logical=stackalloc byte[8];logical.Clear();
        ulong bits;
        if(byteOrder==SasByteOrder.LittleEndian)
        {
            // Short cells are the high-order bytes of a double, so they fill the most significant
            // end and the low bytes stay zero in both byte orders.
            source.CopyTo(logical[(8-source.Length)..]);
            bits=BinaryPrimitives.ReadUInt64LittleEndian(logical);
        }
        else
        {
            source.CopyTo(logical);
            bits=BinaryPrimitives.ReadUInt64BigEndian(logical);
        }
        // Converting the bits directly keeps the NaN payload that
        // carries the missing-value tag.
        double value=BitConverter.Int64BitsToDouble((long)bits);
        if(!double.IsNaN(value))return new(value,SasMissingKind.None,0,bits);
        // The tag is the complement of bits 40-47; for example, a byte 0xBE complements to 0x41,
        // tag A.
        byte inverse=(byte)~(byte)(bits>>40);
        // Complemented A..Z are letter tags directly, 2..27 map to A..Z, 1 and '.' mean system
        // missing, and 0 and '_' mean the underscore tag.
        SasNumericValue result=inverse switch
        {
            <=(byte)'Z' and >=(byte)'A'=>new(value,SasMissingKind.Tagged,inverse,bits),
            0=>new(value,SasMissingKind.Tagged,(byte)'_',bits),
            1=>new(value,SasMissingKind.System,(byte)'.',bits),
            ((byte)'.')=>new(value,SasMissingKind.System,(byte)'.',bits),
            (byte)'_'=>new(value,SasMissingKind.Tagged,(byte)'_',bits),
            >=2 and <=27=>new(value,SasMissingKind.Tagged,(byte)('A'+inverse-2),bits),
            _=>new(value,SasMissingKind.None,0,bits),
        };
        return result;
    }
}
