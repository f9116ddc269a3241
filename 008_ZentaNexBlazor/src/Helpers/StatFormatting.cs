using System.Globalization;

namespace ZentaNex.Blazor.Helpers
{
    /// <summary>
    /// Number formatting for metric cards.
    /// </summary>
    public static class StatFormatting
    {
        /// <summary>One decimal place with a thousands suffix, for headline aggregates.</summary>
        public static string Compact(double value)
        {
            var magnitude = Math.Abs(value);
            // Thresholds run from largest down so each value takes the biggest suffix that fits;
            // 1,234,567 gives "1.2M" and -2500 gives "-2.5K".
            if (magnitude >= 1_000_000_000)
            {
                return (value / 1_000_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "B";
            }
            if (magnitude >= 1_000_000)
            {
                return (value / 1_000_000d).ToString("0.#", CultureInfo.InvariantCulture) + "M";
            }
            if (magnitude >= 1_000)
            {
                return (value / 1_000d).ToString("0.#", CultureInfo.InvariantCulture) + "K";
            }
            // Below one thousand there is no suffix and up to three decimals: 12.3456 gives
            // "12.346".
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        /// <summary>A count with thousands separators: "1,234".</summary>
        public static string Count(long value)
        {
            // Invariant culture keeps the comma separator whatever the user's locale.
            return value.ToString("#,0", CultureInfo.InvariantCulture);
        }

        /// <summary>A statistic for display; NaN and infinity show as a dash.</summary>
        public static string Number(double value)
        {
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                return "-";
            }
            var magnitude = Math.Abs(value);
            // Zero is excluded so it shows as "0" rather than in exponent form; 0.0005 gives
            // "5E-4" and 2,500,000 gives "2.5E+6".
            if (magnitude != 0 && (magnitude >= 1_000_000 || magnitude < 0.001))
            {
                return value.ToString("0.###E+0", CultureInfo.InvariantCulture);
            }
            return value.ToString("0.####", CultureInfo.InvariantCulture);
        }

        /// <summary>A fraction of a whole as a percentage, with one decimal below ten percent.</summary>
        public static string Percent(double fraction)
        {
            var percent = fraction * 100d;
            // Only values strictly between 0 and 10 percent get a decimal: 0.034 gives "3.4%", 0.5
            // gives "50%", and 0 or negatives round to whole numbers.
            var format = percent > 0 && percent < 10 ? "0.0" : "0";
            return percent.ToString(format, CultureInfo.InvariantCulture) + "%";
        }

        /// <summary>A byte size in B, KB, MB or GB.</summary>
        public static string Bytes(long bytes)
        {
            // Units are binary, 1024 per step: 1536 gives "1.5 KB". Negative sizes fall to the
            // plain byte case.
            return bytes switch
            {
                >= 1024L * 1024 * 1024 => (bytes / (1024d * 1024 * 1024)).ToString("0.#", CultureInfo.InvariantCulture) + " GB",
                >= 1024L * 1024 => (bytes / (1024d * 1024)).ToString("0.#", CultureInfo.InvariantCulture) + " MB",
                >= 1024L => (bytes / 1024d).ToString("0.#", CultureInfo.InvariantCulture) + " KB",
                _ => bytes + " B",
            };
        }
    }
}
