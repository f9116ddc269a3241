/*
 * Converts between doubles and big-endian base-16 floating-point cells of 2 to 8 bytes. The first
 * byte holds a sign bit and an excess-64 power of 16, and the remaining bytes hold a fraction.
 * Decode also recognizes tag-only missing cells, which EncodeMissing writes. TryEncode rounds
 * half-to-even and then decodes its own output to report whether the round trip was exact.
 */
using System.Buffers.Binary;
using System.Numerics;

namespace Renbetra.Sasquatch.Internal;

internal static class XportNumericCodec
{
    /// <summary>
    /// The low 56 bits of the padded cell hold the base-16 fraction. DoubleFractionMask keeps a
    /// double's 52 stored mantissa bits.
    /// </summary>
    private const ulong FractionMask = 0x00FF_FFFF_FFFF_FFFF;
    private const ulong DoubleFractionMask = 0x000F_FFFF_FFFF_FFFF;

    public static XportNumericValue Decode(ReadOnlySpan<byte> source)
    {
        ValidateWidth(source.Length);
        Span<byte> eightByteBuffer = stackalloc byte[8];
        eightByteBuffer.Clear();
        // Copying into a cleared 8-byte buffer treats a shorter cell as a full one whose trailing
        // fraction bytes are zero.
        source.CopyTo(eightByteBuffer);
        var rawBits = BinaryPrimitives.ReadUInt64BigEndian(eightByteBuffer);
        var exponentByte = eightByteBuffer[0];

        // A zero fraction under '.', '_' or 'A' to 'Z' is a missing value. It is returned as NaN
        // with the tag byte kept.
        if ((rawBits & FractionMask) == 0)
        {
            if (exponentByte == (byte)'.')
                return new XportNumericValue(double.NaN, SasMissingKind.System, (byte)'.', rawBits, source.Length);
            if (exponentByte == (byte)'_' || (exponentByte >= (byte)'A' && exponentByte <= (byte)'Z'))
                return new XportNumericValue(double.NaN, SasMissingKind.Tagged, exponentByte, rawBits, source.Length);
        }

        var fraction = rawBits & FractionMask;
        // Any other zero fraction gives zero, signed by the top bit whatever the exponent bits
        // hold.
        if (fraction == 0)
            return new XportNumericValue((exponentByte & 0x80) == 0 ? 0d : -0d, SasMissingKind.None, 0, rawBits,
                source.Length);

        var characteristic = exponentByte & 0x7F;
        // The value is fraction × 2^binaryOffset. For 0x41 followed by 0x10 and zeros,
        // characteristic 65 gives an offset of −52 and a fraction of 2^52, so the exponent is 52 −
        // 52 = 0 and the result is 1.0.
        var binaryOffset = checked((4 * (characteristic - 64)) - 56);
        var highestBit = BitOperations.Log2(fraction);
        var exponent = checked(highestBit + binaryOffset);

        ulong normalBits;
        if (exponent >= -1022)
        {
            var shift = highestBit - 52;
            var mantissa = shift > 0 ? RoundRightToEven(fraction, shift) : fraction << -shift;
            // Rounding can carry the mantissa to 2^53; halving it restores 53 bits and raises the
            // exponent by one.
            if (mantissa == ((ulong)1 << 53))
            {
                mantissa >>= 1;
                exponent++;
            }

            if (exponent > 1023)
            {
                normalBits = 0x7FF0_0000_0000_0000;
            }
            else
            {
                normalBits = ((ulong)(exponent + 1023) << 52) | (mantissa & DoubleFractionMask);
            }
        }
        else
        {
            // Below the normal range the value is counted in units of 2^−1074. A result that
            // rounds up to 2^52 becomes the smallest normal double.
            var subnormalShift = checked(binaryOffset + 1074);
            var mantissa = subnormalShift >= 0 ? fraction << subnormalShift : RoundRightToEven(fraction, -subnormalShift);
            normalBits = mantissa >= ((ulong)1 << 52) ? ((ulong)1 << 52) : mantissa;
        }

        if ((exponentByte & 0x80) != 0)
            normalBits |= 0x8000_0000_0000_0000;

        return new XportNumericValue(BitConverter.Int64BitsToDouble(unchecked((long)normalBits)),
            SasMissingKind.None, 0, rawBits, source.Length);
    }

    /// <summary>
    /// On failure it returns false with NonFinite, Underflow or Overflow and leaves the destination
    /// zeroed. On success, status says whether decoding the cell gives back the input's exact bits.
    /// </summary>
    public static bool TryEncode(double value, Span<byte> destination, out XportNumericEncodingStatus status)
    {
        ValidateWidth(destination.Length);
        destination.Clear();

        var doubleBits = unchecked((ulong)BitConverter.DoubleToInt64Bits(value));
        var exponentField = (doubleBits >> 52) & 0x7FF;
        var fraction = doubleBits & DoubleFractionMask;
        var negative = (doubleBits & 0x8000_0000_0000_0000) != 0;

        if (exponentField == 0x7FF)
        {
            status = XportNumericEncodingStatus.NonFinite;
            return false;
        }

        if (exponentField == 0 && fraction == 0)
        {
            destination[0] = negative ? (byte)0x80 : (byte)0;
            status = XportNumericEncodingStatus.Exact;
            return true;
        }

        ulong significand;
        int binaryExponent;
        if (exponentField == 0)
        {
            significand = fraction;
            binaryExponent = -1074;
        }
        else
        {
            significand = fraction | ((ulong)1 << 52);
            binaryExponent = checked((int)exponentField - 1023 - 52);
        }

        // Chooses e so the value is 0.F × 16^e with the fraction at least 1/16. For 1.0 this gives
        // floor(0 / 4) + 1 = 1.
        var base16Exponent = checked(FloorDivideByFour(BitOperations.Log2(significand) + binaryExponent) + 1);
        // The early limit is −65, not −64, because rounding may still raise the exponent by one.
        if (base16Exponent < -65)
        {
            status = XportNumericEncodingStatus.Underflow;
            return false;
        }

        if (base16Exponent > 63)
        {
            status = XportNumericEncodingStatus.Overflow;
            return false;
        }

        var magnitudeBits = checked((destination.Length - 1) * 8);
        // Scales the fraction to a magnitudeBits-bit integer: 56 bits for an 8-byte cell, 8 bits
        // for a 2-byte one. For 1.0 in 8 bytes the shift is −52 + 56 − 4 = 0, which keeps 2^52
        // and, with exponent byte 0x41, encodes as 0x4110 followed by zeros.
        var fractionExponent = checked(binaryExponent + magnitudeBits - (4 * base16Exponent));
        var encodedSignificand = fractionExponent >= 0 ? significand << fractionExponent : RoundRightToEven(significand, -fractionExponent);
        var overflowBoundary = (ulong)1 << magnitudeBits;

        // Reaching 2^magnitudeBits means the fraction rounded up to 1.0, so it is rewritten as
        // 1/16 and e rises by one.
        if (encodedSignificand == overflowBoundary)
        {
            encodedSignificand = (ulong)1 << (magnitudeBits - 4);
            base16Exponent++;
        }

        if (encodedSignificand == 0 || base16Exponent < -64)
        {
            status = XportNumericEncodingStatus.Underflow;
            destination.Clear();
            return false;
        }

        if (base16Exponent > 63)
        {
            status = XportNumericEncodingStatus.Overflow;
            destination.Clear();
            return false;
        }

        // Aligns the fraction right under the exponent byte; only the first destination.Length
        // bytes are copied out.
        var shiftedSignificand = encodedSignificand << (56 - magnitudeBits);
        var encodedBits = (ulong)(base16Exponent + 64) << 56 | shiftedSignificand;
        if (negative)
        {
            encodedBits |= 0x8000_0000_0000_0000;
        }

        Span<byte> eightByteBuffer = stackalloc byte[8];
        BinaryPrimitives.WriteUInt64BigEndian(eightByteBuffer, encodedBits);
        eightByteBuffer[..destination.Length].CopyTo(destination);

        var decodedValue = Decode(destination).Value;
        status = BitConverter.DoubleToInt64Bits(decodedValue) == unchecked((long)doubleBits)
            ? XportNumericEncodingStatus.Exact
            : XportNumericEncodingStatus.Rounded;
        return true;
    }

    /// <summary>
    /// Writes the tag followed by zeros, the exact pattern Decode reports as a missing value.
    /// </summary>
    public static void EncodeMissing(byte tag, Span<byte> destination)
    {
        ValidateWidth(destination.Length);
        if (tag is not ((byte)'.' or (byte)'_') &&
            (tag < (byte)'A' || tag > (byte)'Z'))
        {
            throw new ArgumentOutOfRangeException(
                nameof(tag),
                "An XPORT missing tag must be '.', '_', or 'A' through 'Z'.");
        }

        destination.Clear();
        destination[0] = tag;
    }

    /// <summary>
    /// Rounds toward negative infinity, unlike C# division: −5 / 4 gives −1, corrected here to −2.
    /// </summary>
    private static int FloorDivideByFour(int value)
    {
        var quotient = value / 4;
        return value < 0 && value % 4 != 0 ? quotient - 1 : quotient;
    }

    /// <summary>
    /// Shifts right, rounding half to even. For example, 11 by 2 bits gives 3, 10 by 2 stays 2 on
    /// the tie, and 14 by 2 rises to 4.
    /// </summary>
    private static ulong RoundRightToEven(ulong value, int bitCount)
    {
        if (bitCount <= 0)
            return value;
        if (bitCount > 64)
            return 0;
        // A 64-bit shift keeps nothing, so the result is 1 only when the value exceeds exactly
        // half.
        if (bitCount == 64)
            return value > 0x8000_0000_0000_0000 ? 1UL : 0;

        var kept = value >> bitCount;
        var discardMask = ((ulong)1 << bitCount) - 1;
        var discarded = value & discardMask;
        var halfway = (ulong)1 << (bitCount - 1);
        if (discarded > halfway || (discarded == halfway && (kept & 1) != 0))
            kept++;
        return kept;
    }

    private static void ValidateWidth(int width)
    {
        if (width is < 2 or > 8)
        {
            throw new InvalidDataException($"An XPORT numeric cell must contain between 2 and 8 bytes; found {width}.");
        }
    }
}
