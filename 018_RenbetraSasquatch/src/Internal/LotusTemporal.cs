namespace Renbetra.Sasquatch.Internal
{
    internal static class LotusTemporal
    {
        /// <summary>
        /// Only formats with bits 0x70 all set are temporal: 1 means date or date-time serial, 2
        /// means time of day; -1 means not temporal.
        /// </summary>
        internal static int Classify(byte format) =>
            (format & 0x70) != 0x70 ? -1 : (format & 0x0F) switch
            {
                2 or 3 or 4 or 9 or 10 => 1,
                7 or 8 => 2,
                _ => -1
            };

        /// <summary>
        /// Converts a day serial to microseconds since 1970-01-01, or a time fraction to
        /// microseconds since midnight; rounded reports any lost precision.
        /// </summary>
        internal static long Convert(double serial, int kind, out bool rounded)
        {
            double whole = Math.Floor(serial);
            // Serial 60 is the nonexistent 29 February 1900, and 2,958,465 is the upper day limit.
            if (!double.IsFinite(serial) ||
                (kind == 1 && (whole < 1 || whole == 60 || whole > 2_958_465)) ||
                (kind == 2 && (serial < 0 || serial >= 1)))
            {
                throw new NotSupportedException(
                    "Lotus serial is outside the supported calendar or denotes the fictitious 1900 leap day.");
            }
            long micros = RoundFraction(serial - whole, 86_400_000_000L, out rounded);
            if (micros == 86_400_000_000L && (kind == 2 || whole == 2_958_465))
            {
                throw new NotSupportedException(
                    "Rounded Lotus time exceeds the selected temporal type's range.");
            }
            // Serials after 60 drop one day for the leap day that never existed, and 25,568 more
            // give 1970-01-01 as day 0; for example serial 25,569 becomes day 0.
            long days = (long)whole - (whole > 60 ? 1 : 0) - 25_568;
            return kind == 2 ? micros : checked(days * 86_400_000_000L + micros);
        }

        /// <summary>
        /// Computes fraction * scale exactly from the double's bits and rounds half to even;
        /// fraction must be in [0, 1).
        /// </summary>
        private static long RoundFraction(double fraction, long scale, out bool rounded)
        {
            ulong bits = BitConverter.DoubleToUInt64Bits(fraction);
            int exponent = (int)(bits >> 52);
            ulong significand = bits & 0x000F_FFFF_FFFF_FFFFUL;
            if (exponent != 0) significand |= 0x0010_0000_0000_0000UL;
            int shift = exponent == 0 ? 1074 : 1075 - exponent;
            UInt128 numerator = (UInt128)significand * (ulong)scale;
            if (shift >= 128)
            {
                rounded = numerator != 0;
                return 0;
            }
            UInt128 quotient = numerator >> shift;
            UInt128 remainder = numerator & ((UInt128.One << shift) - 1);
            UInt128 half = UInt128.One << (shift - 1);
            rounded = remainder != 0;
            if (remainder > half || (remainder == half && (quotient & 1) != 0)) quotient++;
            return (long)quotient;
        }
    }
}
