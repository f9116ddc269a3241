/*
 * Converts between Stata %tC timestamps, which count leap seconds, and Unix microseconds, which do
 * not, using a table of leap-second effective dates. The constructor stores each date as Unix
 * microseconds at midnight and limits conversions to the coverage window. Decode and Encode walk
 * that list, adding or removing one second for each insertion passed. They flag an instant that
 * falls inside an inserted second.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Renbetra.Sasquatch
{
    /// <summary>Leap-second insertions used to convert Stata %tC timestamps.</summary>
    public sealed class StataLeapSecondTable
    {
        internal const long MicrosecondsPerDay = 86400000000L;
        /// <summary>
        /// Unix microseconds at midnight of each effective date, strictly increasing.
        /// </summary>
        private readonly long[] _effective;
        private readonly long _start;
        private readonly long _end;

        public StataLeapSecondTable(string version, DateOnly coverageStart, DateOnly coverageEnd,
            IEnumerable<DateOnly> effectiveDates)
        {
            ArgumentException.ThrowIfNullOrEmpty(version);
            ArgumentNullException.ThrowIfNull(effectiveDates);
            var epoch = new DateOnly(1960, 1, 1);
            if (coverageStart > epoch || coverageEnd <= coverageStart)
                throw new ArgumentException("Coverage must include the 1960 Stata epoch.");
            DateOnly[] dates = effectiveDates.ToArray();
            _effective = new long[dates.Length];
            for (int i = 0; i < dates.Length; i++)
            {
                // Each date must lie after both the 1960 epoch and coverageStart, before
                // coverageEnd, and after the previous date.
                if (dates[i] <= epoch || dates[i] <= coverageStart || dates[i] >= coverageEnd ||
                    (i > 0 && dates[i] <= dates[i - 1]))
                    throw new ArgumentException("Leap dates must be strictly increasing within coverage.");
                _effective[i] = checked((dates[i].DayNumber - UnixDay) * MicrosecondsPerDay);
            }
            Version = version;
            CoverageStart = coverageStart;
            CoverageEnd = coverageEnd;
            EffectiveDates = Array.AsReadOnly(dates);
            _start = (coverageStart.DayNumber - UnixDay) * MicrosecondsPerDay;
            _end = (coverageEnd.DayNumber - UnixDay) * MicrosecondsPerDay;
        }

        public string Version { get; }
        public DateOnly CoverageStart { get; }
        public DateOnly CoverageEnd { get; }
        public IReadOnlyList<DateOnly> EffectiveDates { get; }

        /// <summary>Converts Stata %tC microseconds to Unix microseconds and a leap-second flag.</summary>
        internal (long Timestamp, bool Leap) Decode(long microseconds)
        {
            // StataDay minus UnixDay is -3653 days, so a %tC value of 0 maps to midnight on
            // 1960-01-01 in Unix time, before leap adjustment.
            long unix = checked(microseconds + (StataDay - UnixDay) * MicrosecondsPerDay);
            for (int i = 0; i < _effective.Length; i++)
            {
                // On the %tC-derived scale, insertion i starts i seconds after its Unix instant
                // because the earlier insertions are already counted. Values before it lose i
                // seconds; values in the second that follows are leap seconds.
                long insertion = _effective[i] + i * 1000000L;
                if (unix < insertion)
                {
                    long timestamp = unix - i * 1000000L;
                    Validate(timestamp);
                    return (timestamp, false);
                }
                if (unix < insertion + 1000000L)
                    return (_effective[i] - 1000000L + unix - insertion, true);
            }
            long result = unix - _effective.Length * 1000000L;
            Validate(result);
            return (result, false);
        }

        /// <summary>Converts Unix microseconds and a leap-second flag to Stata %tC microseconds.</summary>
        internal long Encode(long timestamp, bool leap)
        {
            Validate(timestamp);
            int passed = 0;
            while (passed < _effective.Length && timestamp >= _effective[passed]) passed++;
            // A leap flag is accepted only for a timestamp within the second just before the next
            // effective date.
            if (leap && (passed == _effective.Length || timestamp < _effective[passed] - 1000000L))
                throw new InvalidDataException("The leap-second flag does not identify an insertion in the supplied table.");
            // Adds one second per insertion passed, plus one for the leap second itself; Decode's
            // leap result for insertion 0, _effective[0] minus one second, re-encodes to insertion
            // 0's %tC value.
            return checked(timestamp - (StataDay - UnixDay) * MicrosecondsPerDay + (passed + (leap ? 1 : 0)) * 1000000L);
        }

        private void Validate(long timestamp)
        {
            if (timestamp < _start || timestamp >= _end)
                throw new NotSupportedException($"%tC conversion is outside leap table '{Version}' coverage " +
                    $"[{CoverageStart:yyyy-MM-dd}, {CoverageEnd:yyyy-MM-dd}). Supply a replacement table.");
        }

        internal static readonly int UnixDay = new DateOnly(1970, 1, 1).DayNumber;
        internal static readonly int StataDay = new DateOnly(1960, 1, 1).DayNumber;

        public static StataLeapSecondTable Bundled { get; } = new("IERS Bulletin C 72 / 2026-07",
            new DateOnly(1960, 1, 1), new DateOnly(2027, 6, 28),
            [
                new DateOnly(1972, 7, 1), new DateOnly(1973, 1, 1), new DateOnly(1974, 1, 1), new DateOnly(1975, 1, 1),
                new DateOnly(1976, 1, 1), new DateOnly(1977, 1, 1), new DateOnly(1978, 1, 1), new DateOnly(1979, 1, 1),
                new DateOnly(1980, 1, 1), new DateOnly(1981, 7, 1), new DateOnly(1982, 7, 1), new DateOnly(1983, 7, 1),
                new DateOnly(1985, 7, 1), new DateOnly(1988, 1, 1), new DateOnly(1990, 1, 1), new DateOnly(1991, 1, 1),
                new DateOnly(1992, 7, 1), new DateOnly(1993, 7, 1), new DateOnly(1994, 7, 1), new DateOnly(1996, 1, 1),
                new DateOnly(1997, 7, 1), new DateOnly(1999, 1, 1), new DateOnly(2006, 1, 1), new DateOnly(2009, 1, 1),
                new DateOnly(2012, 7, 1), new DateOnly(2015, 7, 1), new DateOnly(2017, 1, 1)
            ]);
    }
}
