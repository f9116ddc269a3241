namespace Renbetra.Sasquatch.Internal;

using System;
using Sasquatch;
using System.Buffers.Binary;
using System.IO;
using System.Numerics;

/// <summary>Decodes selected SPSS floating representations.</summary>
internal static class SpssNumericCodec {
    /// <summary>Interprets an eight-byte SPSS slot.</summary>
    public static SpssNumber Decode(ReadOnlySpan<byte> bytes, SpssFloatingPointFormat format, ulong? systemMissingWord = null) {
        if (bytes.Length != 8) throw new InvalidDataException("An SPSS numeric slot must contain eight bytes.");
        var raw = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        // A caller-supplied missing word is matched against the slot read as little-endian, before
        // any per-format reordering. When it is given, it also replaces the format's own
        // missing-pattern checks further down.
        if (systemMissingWord is { } native && raw == native) return new(0, true, false);
        // IEEE little-endian uses the raw read and VAX rebuilds the word from swapped byte pairs.
        // IEEE big-endian, IBM 370 and any other format read big-endian, so bit 63 is the sign in
        // every layout.
        var word = format switch {
            SpssFloatingPointFormat.IeeeLittleEndian => raw,
            SpssFloatingPointFormat.VaxD or SpssFloatingPointFormat.VaxG => VaxWord(bytes),
            _ => BinaryPrimitives.ReadUInt64BigEndian(bytes)
        };
        bool sign = (word >> 63) != 0;
        if (format is SpssFloatingPointFormat.IeeeLittleEndian or SpssFloatingPointFormat.IeeeBigEndian) {
            var number = BitConverter.UInt64BitsToDouble(word);
            // 0xFFEF_FFFF_FFFF_FFFF is the bit pattern of -double.MaxValue. It is flagged as
            // system missing only when no explicit missing word was given, and the decoded value
            // is still returned with the flag.
            return new(number, systemMissingWord is null && word == 0xFFEF_FFFF_FFFF_FFFFUL, false);
        }
        // For IBM and VAX, when no explicit word was given, a word with all 64 bits set marks
        // system missing.
        if (systemMissingWord is null && word == ulong.MaxValue) return new(0, true, false);
        if (format == SpssFloatingPointFormat.Ibm370) {
            var significand = word & 0x00FF_FFFF_FFFF_FFFFUL;
            // IBM 370 uses a base-16, excess-64 exponent over a 56-bit fraction, so the value is
            // significand × 2^(4·exponent − 56). For 100, the exponent byte is 0x42 and the
            // significand is 0x64 << 48, which gives exponent 2, scale −48 and exactly 100.
            int exponent = checked((int)((word >> 56) & 0x7F) - 64);
            return new(ToDouble(significand, 4 * exponent - 56, sign), false, false);
        }
        // VAX D keeps an 8-bit exponent above a 55-bit fraction, and VAX G keeps an 11-bit
        // exponent above a 52-bit fraction. Their biases are 128 and 1024, and the fraction is
        // read in 0.1f form with a hidden bit.
        int shift = format == SpssFloatingPointFormat.VaxD ? 55 : 52;
        int width = format == SpssFloatingPointFormat.VaxD ? 8 : 11;
        int exponentValue = (int)((word >> shift) & ((1UL << width) - 1));
        // A zero exponent gives zero when the sign is clear; with the sign set, it gives NaN and
        // raises the third flag instead.
        if (exponentValue == 0) return sign ? new(double.NaN, false, true) : new(0, false, false);
        // The hidden bit is restored at position shift, and the scale folds in both the bias and
        // the 0.1f form. VAX G 1.0 has exponent 1025 and a zero fraction, so significand 2^52 with
        // scale 1025 − 1024 − 52 − 1 = −52 gives 1.
        return new(ToDouble((word & ((1UL << shift) - 1)) | (1UL << shift), exponentValue - (1 << (width - 1)) - shift - 1, sign), false, false);
    }

    /// <summary>
    /// Builds the word from byte pairs 1,0 then 3,2, 5,4 and 7,6, most significant first; Encode
    /// writes the bytes back in the same order.
    /// </summary>
    private static ulong VaxWord(ReadOnlySpan<byte> s) => ((ulong)s[1] << 56) | ((ulong)s[0] << 48) | ((ulong)s[3] << 40) | ((ulong)s[2] << 32) | ((ulong)s[5] << 24) | ((ulong)s[4] << 16) | ((ulong)s[7] << 8) | s[6];

    /// <summary>
    /// A declared word matches against the raw little-endian read. Otherwise, lower accepts
    /// -double.MaxValue or its bit pattern minus one for IEEE, and all ones or all ones minus one
    /// elsewhere. Upper accepts double.MaxValue for IEEE and long.MaxValue elsewhere.
    /// </summary>
    internal static bool IsRangeSentinel(ReadOnlySpan<byte> bytes, SpssFloatingPointFormat format, bool lower, ulong? declared) {
        var raw = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
        if (declared is { } native && raw == native) return true;
        var word = format switch {
            SpssFloatingPointFormat.IeeeLittleEndian => raw,
            SpssFloatingPointFormat.VaxD or SpssFloatingPointFormat.VaxG => VaxWord(bytes),
            _ => BinaryPrimitives.ReadUInt64BigEndian(bytes)
        };
        bool ieee = format is SpssFloatingPointFormat.IeeeLittleEndian or SpssFloatingPointFormat.IeeeBigEndian;
        return lower ? word == (ieee ? 0xFFEF_FFFF_FFFF_FFFEUL : 0xFFFF_FFFF_FFFF_FFFEUL) || word == (ieee ? 0xFFEF_FFFF_FFFF_FFFFUL : ulong.MaxValue) :
            word == (ieee ? 0x7FEF_FFFF_FFFF_FFFFUL : long.MaxValue);
    }

    /// <summary>
    /// Builds the double nearest to significand × 2^scale with the given sign, rounding ties to
    /// even. bits is the index of the top set bit, so bits + scale is the result's unbiased
    /// exponent. Zero returns a signed zero, and exponents above 1023 return infinity.
    /// </summary>
    internal static double ToDouble(ulong significand, int scale, bool negative) {
        var sign = negative ? 0x8000_0000_0000_0000UL : 0UL;
        if (significand == 0) return BitConverter.UInt64BitsToDouble(sign);
        int bits = BitOperations.Log2(significand), exponent = checked(bits + scale);
        ulong result;
        if (exponent < -1022) {
            // Below the normal range, the fraction is counted in units of 2^−1074. A rounding
            // carry into bit 52 then produces the smallest normal's bit pattern without extra
            // handling.
            int remaining = checked(scale + 1074);
            result = remaining >= 0 ? significand << remaining : RoundRight(significand, -remaining);
        } else {
            // Normal results are aligned so the top bit sits at bit 52. For example, 0x64 << 48
            // has its top bit at 54, so it is rounded right by 2 with exponent 6, which gives 100.
            int shift = bits - 52; ulong value = shift > 0 ? RoundRight(significand, shift) : significand << -shift;
            // Rounding up 53 one-bits carries into bit 53, so the value is halved and the exponent
            // raised to keep 53 significant bits.
            if (value == 1UL << 53) { value >>= 1; exponent++; }
            result = exponent > 1023 ? 0x7FF0_0000_0000_0000UL : (((ulong)(exponent + 1023)) << 52) | (value & 0x000F_FFFF_FFFF_FFFFUL);
        }
        return BitConverter.UInt64BitsToDouble(result | sign);
    }

    /// <summary>
    /// Shifts right with round-half-to-even. At a shift of exactly 64 the quotient is zero and half
    /// is 2^63, so only values above half round up to 1; larger shifts give 0.
    /// </summary>
    private static ulong RoundRight(ulong value, int shift) {
        if (shift > 64) return 0;
        if (shift == 64) return value > (1UL << 63) ? 1UL : 0UL;
        if (shift <= 0) return value;
        var quotient = value >> shift;
        var remainder = value & ((1UL << shift) - 1);
        var half = 1UL << (shift - 1);
        return quotient + (remainder > half || (remainder == half && (quotient & 1) != 0) ? 1UL : 0UL);
    }

    internal static void Encode(double value, SpssFloatingPointFormat format, Span<byte> destination) {
        var bits = BitConverter.DoubleToUInt64Bits(value);
        if (format == SpssFloatingPointFormat.IeeeLittleEndian) {
            BinaryPrimitives.WriteUInt64LittleEndian(destination, bits); return;
        }
        if (format == SpssFloatingPointFormat.IeeeBigEndian) {
            BinaryPrimitives.WriteUInt64BigEndian(destination, bits); return;
        }
        if (format == SpssFloatingPointFormat.Ibm370) {
            // IBM 370 encoding is delegated to XportNumericCodec.TryEncode, and a false result is
            // turned into an exception.
            if (!XportNumericCodec.TryEncode(value, destination, out _)) throw new InvalidDataException("Bytecode value cannot be represented in its IBM string slot.");
            return;
        }
        ulong encoded = 0;
        // Zero, including negative zero, is written as all zero bytes.
        if (value != 0) {
            int shift = format == SpssFloatingPointFormat.VaxD ? 55 : 52;
            int bias = format == SpssFloatingPointFormat.VaxD ? 128 : 1024;
            // The VAX exponent is the IEEE unbiased exponent plus the VAX bias plus one, because
            // VAX reads its fraction as 0.1f rather than 1.f. For VAX G, 1.0 gives 0 + 1024 + 1 =
            // 1025. Infinities, NaN and exponents outside 1 to 2·bias − 1 are rejected.
            int exponent = (int)((bits >> 52) & 0x7FF) - 1023 + bias + 1;
            if (!double.IsFinite(value) || exponent <= 0 || exponent >= bias * 2)
                throw new InvalidDataException("Bytecode value cannot be represented in its VAX string slot.");
            // The 52 IEEE fraction bits move up to the top of the VAX fraction; for VAX D, the
            // three extra low bits stay zero.
            encoded = (bits & 0x8000_0000_0000_0000UL) | ((ulong)exponent << shift) | ((bits & 0x000F_FFFF_FFFF_FFFFUL) << (shift - 52));
        }
        destination[1] = (byte)(encoded >> 56); destination[0] = (byte)(encoded >> 48); destination[3] = (byte)(encoded >> 40); destination[2] = (byte)(encoded >> 32);
        destination[5] = (byte)(encoded >> 24); destination[4] = (byte)(encoded >> 16); destination[7] = (byte)(encoded >> 8); destination[6] = (byte)encoded;
    }

    internal static SpssFloatingPointFormat Identify(ReadOnlySpan<byte> bias, bool littleEndian, int? representation, SpssFloatingPointFormat? requested) {
        // An explicit format skips detection. Otherwise the eight bias bytes are decoded under
        // every enum format with no missing word, and exactly one format must yield 100; two
        // matches throw. With no match, representation 1 selects IEEE by the stated byte order and
        // 2 selects IBM 370.
        if (requested is { } designated) return designated;
        SpssFloatingPointFormat? found = null;
        foreach (var candidate in Enum.GetValues<SpssFloatingPointFormat>()) {
            var v = Decode(bias, candidate);
            if (v.Value == 100) {
                if (found != null) throw new NotSupportedException("Ambiguous SPSS floating format; provide an override.");
                found = candidate;
            }
        }
        if (found != null) return found.Value;
        return representation switch {
            1 => littleEndian ? SpssFloatingPointFormat.IeeeLittleEndian : SpssFloatingPointFormat.IeeeBigEndian,
            2 => SpssFloatingPointFormat.Ibm370,
            _ => throw new NotSupportedException("SPSS floating representation is unresolved; select VAX D/G or another explicit override.")
        };
    }
}
