using System.Buffers.Binary;
using System.Numerics;
using System.Runtime.CompilerServices;
namespace Renbetra.Sasquatch.Internal
{
    internal static class LotusNumeric
    {
        /// <summary>
        /// Decodes an IEEE binary64 cell value; any all-ones exponent is treated as a special value
        /// rather than a number, so a NaN or infinity never reaches the caller as a double.
        /// </summary>
        internal static LotusNumber Binary64(ReadOnlySpan<byte> bytes)
        {
            ulong bits = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
            if ((bits & 0x7FF0000000000000UL) == 0x7FF0000000000000UL)
            {
                // Nonzero mantissa means a NaN and maps to Error; otherwise the sign picks between
                // NotAvailable (negative infinity) and Unrepresentable (positive infinity).
                var kind = (bits & 0x000FFFFFFFFFFFFFUL) != 0 ? LotusValueKind.Error :
                    bits >> 63 != 0 ? LotusValueKind.NotAvailable : LotusValueKind.Unrepresentable;
                return new(0, kind);
            }
            return new(BitConverter.UInt64BitsToDouble(bits));
        }

        /// <summary>
        /// Converts an 80-bit extended value (64-bit explicit significand plus 16-bit
        /// sign/exponent) to a double with round-half-to-even, flagging inexact results as sticky.
        /// </summary>
        internal static LotusNumber Extended80(ReadOnlySpan<byte> bytes)
        {
            ulong bits = BinaryPrimitives.ReadUInt64LittleEndian(bytes);
            ushort exponent = BinaryPrimitives.ReadUInt16LittleEndian(bytes[8..]);
            bool negative = (exponent & 0x8000) != 0;
            int raw = exponent & 0x7FFF;
            if (raw == 0x7FFF)
            {
                // An all-ones exponent with a clear sign bit is not one of the recognised special
                // encodings.
                if (exponent != 0xFFFF)
                {
                    return new(0, LotusValueKind.UnknownCache);
                }
                // With the sign set, the top significand byte selects the special kind; anything
                // unlisted is reported as UnknownCache.
                LotusValueKind kind = (bits >> 56) switch
                {
                    0 => LotusValueKind.Blank,
                    0xC0 => LotusValueKind.Error,
                    0xD0 => LotusValueKind.NotAvailable,
                    _ => LotusValueKind.UnknownCache
                };
                return new(0, kind);
            }
            if (bits == 0)
            {
                return new(negative ? -0.0 : 0, LotusValueKind.Number);
            }
            // Denormal extended values use exponent 1, and the extra 63 treats the significand as
            // an integer, so value = bits * 2^exp.
            int exp = (raw == 0 ? 1 : raw) - 16383 - 63;
            int leading = 63 - BitOperations.LeadingZeroCount(bits);
            // top is the power of two of the highest set bit; above 1023 no finite double can hold
            // it.
            int top = exp + leading;
            if (top > 1023)
            {
                return new(0, LotusValueKind.Unrepresentable);
            }
            // Keep 53 significant bits, but never go below 2^-1074 so tiny values become double
            // subnormals instead of underflowing early.
            int retained = Math.Max(top - 52, -1074);
            int shift = retained - exp;
            bool sticky = false;
            ulong magnitude = bits;
            if (shift > 0)
            {
                magnitude = shift >= 64 ? 0 : bits >> shift;
                ulong remainder = shift >= 64 ?
                    bits : bits & ((1UL << shift) - 1);
                sticky = remainder != 0;
                // At shift 65 or more the discarded part is below half an ulp, so it cannot round
                // up and only sets sticky.
                if (shift <= 64)
                {
                    ulong half = 1UL << (shift - 1);
                    if (remainder > half || (remainder == half && (magnitude & 1) != 0))
                    {
                        magnitude++;
                    }
                }
            }
            else
            {
                // Nothing is discarded, so the significand is already exact at its own exponent.
                retained = exp;
            }
            double value = Math.ScaleB((double)magnitude, retained);
            // Rounding up at the very top can still overflow to infinity, which is reported as
            // Unrepresentable.
            return double.IsFinite(value) ?
                new(negative ? -value : value, LotusValueKind.Number, sticky) :
                new(0, LotusValueKind.Unrepresentable);
        }

        /// <summary>
        /// Decodes a 16-bit compact cell: an even word is a 15-bit integer in the upper bits; an
        /// odd word holds a 12-bit signed significand and a 3-bit form code.
        /// </summary>
        internal static LotusNumber Compact16(ReadOnlySpan<byte> bytes)
        {
            short word = BinaryPrimitives.ReadInt16LittleEndian(bytes);
            if ((word & 1) == 0)
            {
                return new(word >> 1);
            }
            int significand = word >> 4;
            int form = (word >> 1) & 7;
            uint numerator = (uint)Math.Abs(significand), denominator = 1;
            if (form <= 1)
            {
                // Forms 0 and 1 scale the significand up; the other forms divide it, for example
                // form 6 with significand 3 gives 3/16 = 0.1875.
                numerator *= (uint)(form == 0 ? 5000 : 500);
            }
            else
            {
                uint d = form switch
                {
                    2 => 20u,
                    3 => 200u,
                    4 => 2000u,
                    5 => 20000u,
                    6 => 16u,
                    _ => 64u
                };
                denominator = d;
            }
            return Rational(numerator, denominator, significand < 0);
        }

        /// <summary>
        /// Decodes a 32-bit compact cell: low four bits give a power of ten, bit 4 chooses multiply
        /// or divide, bit 5 is the sign, and the upper 26 bits are the magnitude.
        /// </summary>
        internal static LotusNumber Compact32(ReadOnlySpan<byte> bytes)
        {
            uint word = BinaryPrimitives.ReadUInt32LittleEndian(bytes);
            UInt128 denominator = 1;
            // The power can reach 10^15, so UInt128 holds 2^26 * 10^15 without overflow.
            for (int i = 0; i < (int)(word & 15); i++)
            {
                denominator *= 10;
            }
            if ((word & 16) == 0)
            {
                return Rational((UInt128)(word >> 6) * denominator, 1, (word & 32) != 0);
            }
            return Rational(word >> 6, denominator, (word & 32) != 0);
        }

        /// <summary>
        /// Divides exactly in 128-bit integers and rounds half to even once, so the result is the
        /// correctly rounded double; sticky records an inexact quotient.
        /// </summary>
        private static LotusNumber Rational(UInt128 numerator, UInt128 denominator, bool negative)
        {
            if (numerator == 0)
            {
                return new(negative ? -0.0 : 0);
            }
            // Estimates floor(log2(numerator / denominator)) from bit lengths, then corrects it by
            // one so the quotient falls in [2^52, 2^53).
            int exponent = (int)UInt128.LeadingZeroCount(denominator) - (int)UInt128.LeadingZeroCount(numerator);
            if (exponent >= 0 ? numerator < denominator << exponent : numerator << -exponent < denominator)
            {
                exponent--;
            }
            // Scaling by 2^(52 - exponent) keeps 53 quotient bits; for example 3/16 gives exponent
            // -3, shift 55 and quotient 3 * 2^51.
            int shift = 52 - exponent;
            UInt128 scaled = shift >= 0 ? numerator << shift : numerator;
            UInt128 scaledDenominator = shift >= 0 ? denominator : denominator << -shift;
            UInt128 quotient = scaled / scaledDenominator, remainder = scaled % scaledDenominator;
            if (remainder * 2 > scaledDenominator ||
                (remainder * 2 == scaledDenominator && (quotient & 1) != 0))
            {
                quotient++;
            }
            // Rounding up can give 2^53, which the double still represents exactly, so no
            // renormalisation is needed.
            double result = Math.ScaleB((double)(ulong)quotient, exponent - 52);
            return new(negative ? -result : result, Rounded: remainder != 0);
        }
        /// <summary>
        /// Walks a formula byte stream by operand sizes that depend on mode. It returns the offset
        /// just past opcode 3, or the start of the first opcode it will not size; it throws when an
        /// operand runs past the buffer.
        /// </summary>
        internal static int ValidateFormula(ReadOnlySpan<byte> bytes, int mode)
        {
            int offset = 0;
            while (offset < bytes.Length)
            {
                int opcodeStart = offset;
                byte opcode = bytes[offset++];
                if (opcode == 3)
                {
                    return offset;
                }
                int size;
                if (opcode == 0) size = mode == 1 ? 10 : 8;
                else if (opcode == 1) size = mode == 0 ? 4 : 5;
                else if (opcode == 2) size = mode == 0 ? 8 : 9;
                else if (opcode == 5) size = mode == 2 ? 4 : 2;
                else if (opcode == 6 || (mode != 0 && (opcode == 7 || opcode == 8)))
                {
                    // String operands have no length prefix and run to the first NUL, which is
                    // counted in the operand size.
                    int nul = bytes[offset..].IndexOf((byte)0);
                    if (nul < 0) throw new InvalidDataException(
                        "Unterminated Lotus formula string operand.");
                    size = nul + 1;
                }
                else if (mode != 0 && (opcode == 9 || opcode == 10 || opcode == 11))
                {
                    // In non-zero modes these opcodes stop validation at their own position
                    // instead of being skipped.
                    return opcodeStart;
                }
                else if (mode != 0 && opcode == 122)
                {
                    Require(bytes, offset, 3);
                    // Opcode 122 carries a length word after one byte, so its size is 3 plus that
                    // word.
                    size = 3 + BinaryPrimitives.ReadUInt16LittleEndian(bytes[(offset + 1)..]);
                }
                else
                {
                    bool primary = opcode is >= 80 and <= 84 or 87 or 88 or 48 ||
                        (opcode is >= 91 and <= 98 && mode == 0) ||
                        (mode != 0 && opcode is >= 132 and <= 136 or 140 or 143 or >= 153 and <= 160
                            or 125 or 127 or 128);
                    // Size 0 covers operators that take no inline operand; -1 marks an opcode
                    // unknown for this mode.
                    size = primary ? 1 :
                        opcode == 4 ||
                        (mode == 0 && opcode is >= 8 and <= 24) ||
                        (mode != 0 && opcode is >= 14 and <= 30) ||
                        (opcode is >= 31 and <= 121 && (mode == 0 || opcode != 114)) ||
                        (mode != 0 && opcode is >= 123 and <= 164 and not (130 or 138))
                            ? 0 : -1;
                    if (size < 0) return opcodeStart;
                }
                Require(bytes, offset, size);
                offset += size;
            }
            return offset;
        }

        /// <summary>
        /// Written so that offset + count cannot overflow int.
        /// </summary>
        internal static void Require(ReadOnlySpan<byte> bytes, int offset, int count)
        {
            if (offset < 0 || count < 0 || offset > bytes.Length ||
                count > bytes.Length - offset)
            {
                throw new InvalidDataException("Lotus payload escapes its record boundary.");
            }
        }
    }
}
