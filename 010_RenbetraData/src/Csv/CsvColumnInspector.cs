/*
 * Profiles one CSV column one raw value at a time, so a file can be scanned without holding it in
 * memory. Update first sorts each value into strong-missing, weak-missing or non-missing. It then
 * feeds each non-missing value to the sample list, the distinct and uniqueness trackers, two
 * numeric trackers (point and comma decimal styles), the date candidate set, the boolean pairs and
 * a GUID check. Candidates only ever narrow: boolean bits are cleared, the GUID flag falls, and
 * trackers are dropped at their caps. GetEvidence snapshots this state into CsvColumnEvidence, and
 * Finish turns that snapshot into a storage plan.
 */
using System.Globalization;
using System.IO.Hashing;
using System.Runtime.InteropServices;

namespace Renbetra.Data.Csv;

/// <summary>
/// Incremental column profiler: missing values, then numeric, date, boolean and identifier evidence.
/// </summary>
public sealed partial class CsvColumnInspector
{
    private const int SampleCount = 5;
    private const int FailureExampleCount = 3;
    /// <summary>
    /// Once the hash set holds more than this many entries with no duplicate seen, hash tracking
    /// stops and uniqueness is reported as unknown rather than true.
    /// </summary>
    private const int UniquenessCap = 1_000_000;

    /// <summary>
    /// Pair i owns bit i of booleanAlive, and GetEvidence picks the lowest surviving index, so the
    /// order sets precedence: when "true"/"false" and "t"/"f" both survive, "true"/"false" wins.
    /// </summary>
    private static readonly (string, string)[] BooleanPairs = [("true", "false"), ("t", "f"), ("yes", "no"), ("y", "n")];

    private readonly CsvImportOptions options;
    private readonly CsvMissingValuePolicy missing;
    private readonly int sourceIndex;
    private readonly string name;
    private readonly string originalName;
    private readonly CsvColumnNameHints hints;

    private long rowCount;
    private long nonMissing;
    private long strongMissing;
    private long weakMissing;
    private int maximumLength;

    private readonly NumericTracker point = new(CsvDecimalStyle.Point);
    private readonly NumericTracker comma = new(CsvDecimalStyle.Comma);

    private long currencyCount;
    private long percentCount;
    private int numericFailureCount;
    private readonly List<string> samples = new(SampleCount);
    private readonly List<string> numericFailureExamples = new(FailureExampleCount);

    private CsvDateCandidateSet dates;
    /// <summary>
    /// Set once in the constructor; when true the date set is never updated and no survivors are
    /// reported.
    /// </summary>
    private readonly bool datesSkipped;

    private readonly string?[] trueSpellings = new string?[BooleanPairs.Length];
    private readonly string?[] falseSpellings = new string?[BooleanPairs.Length];
    /// <summary>
    /// Every bit starts set: with four pairs, (1 &lt;&lt; 4) - 1 = 15 = 0b1111. A bit is cleared
    /// permanently by the first value that matches neither spelling of its pair.
    /// </summary>
    private uint booleanAlive = (1u << BooleanPairs.Length) - 1;

    private bool uuidAlive = true;

    /// <summary>
    /// Maps each distinct value to its occurrence count with ordinal comparison; it becomes null
    /// once the cap is reached.
    /// </summary>
    private Dictionary<string, long>? distinct = new(StringComparer.Ordinal);
    private bool distinctCapped;

    /// <summary>
    /// Allocated only for ID-like column names. It is set to null at the first duplicate or at the
    /// cap, and duplicateFound or uniquenessUnknown records which of the two happened.
    /// </summary>
    private HashSet<ulong>? uniqueHashes;
    private bool duplicateFound;
    private bool uniquenessUnknown;

    /// <summary>Initializes a column inspector with situational naming and missing-value policy.</summary>
    /// <param name="sourceIndex">The zero-based source column position.</param>
    /// <param name="name">The cleaned column name.</param>
    /// <param name="originalName">The source header supplied by the CSV file.</param>
    /// <param name="options">The import options.</param>
    /// <param name="missing">The missing-value normalization policy.</param>
    public CsvColumnInspector(
        int sourceIndex,
        string name,
        string originalName,
        CsvImportOptions options,
        CsvMissingValuePolicy missing)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(missing);

        this.sourceIndex = sourceIndex;
        this.name = name;
        this.originalName = originalName;
        this.options = options;
        this.missing = missing;

        hints = CsvColumnNameHints.Classify(originalName);
        // Columns whose names hint at a year or at keeping text skip date detection entirely.
        datesSkipped = hints.Year || hints.KeepText;
        dates = new CsvDateCandidateSet(hints.DateLike);
        uniqueHashes = hints.IdLike ? new HashSet<ulong>() : null;
    }

    /// <summary>The current column name, which for duplicate first occurrences is the original header.</summary>
    public string Name => name;

    /// <summary>Observes one raw CSV value.</summary>
    /// <param name="raw">The unmodified field text.</param>
    public void Update(string raw)
    {
        rowCount++;

        // A null result from Normalize counts as strong missing. The weak-sentinel check then runs
        // on the normalised text, not on the raw field.
        string? normalized = missing.Normalize(raw);
        if (normalized is null)
        {
            strongMissing++;
            return;
        }

        if (missing.IsWeakMissing(normalized))
        {
            weakMissing++;
            return;
        }

        nonMissing++;
        if (normalized.Length > maximumLength)
        {
            maximumLength = normalized.Length;
        }

        // Keeps the first five distinct non-missing values; the linear Contains stays cheap
        // because the list never exceeds five.
        if (samples.Count < SampleCount && !samples.Contains(normalized))
        {
            samples.Add(normalized);
        }

        TrackDistinct(normalized);
        TrackUniqueness(normalized);

        // Numbers are always attempted: a value may be a date or boolean, and equally a number.
        bool pointShape = point.Update(normalized, out CsvNumberShape pointInfo);
        bool commaShape = comma.Update(normalized, out CsvNumberShape commaInfo);
        // Both trackers are always updated so that each style's evidence covers every value. When
        // both accept a value, currency and percent come from the point shape only, so a value is
        // counted once, not twice.
        if (pointShape || commaShape)
        {
            CsvNumberShape info = pointShape ? pointInfo : commaInfo;
            if (info.HasCurrency)
            {
                currencyCount++;
            }

            if (info.HasPercent)
            {
                percentCount++;
            }
        }
        else
        {
            // Reached only when neither style accepted the value; the examples are the first three
            // distinct failures.
            numericFailureCount++;
            if (numericFailureExamples.Count < FailureExampleCount && !numericFailureExamples.Contains(normalized))
            {
                numericFailureExamples.Add(normalized);
            }
        }

        if (!datesSkipped)
        {
            dates.Update(normalized);
        }

        UpdateBoolean(normalized);

        // Once one value fails, the GUID parse is skipped for all later values.
        if (uuidAlive && !Guid.TryParse(normalized, out _))
        {
            uuidAlive = false;
        }
    }

    /// <summary>Builds independent evidence without deciding storage.</summary>
    /// <returns>The accumulated column evidence.</returns>
    public CsvColumnEvidence GetEvidence()
    {
        // Finds the lowest surviving pair. Example: for "Y" then "n", the first value clears bits
        // 0–2 and leaves bit 3, so the spellings are "Y" and "n". A surviving slot may have only
        // one spelling; if every value is "yes", the false spelling stays null.
        int boolSlot = -1;
        for (int i = 0; i < BooleanPairs.Length; i++)
        {
            if ((booleanAlive & (1u << i)) != 0)
            {
                boolSlot = i;
                break;
            }
        }

        // A seen duplicate wins. A hash set still alive means no duplicate among all values.
        // Otherwise a complete distinct set decides: "a", "b", "a" gives 2 distinct values against
        // 3 non-missing, so the result is false.
        bool? unique;
        if (duplicateFound)
        {
            unique = false;
        }
        else if (uniqueHashes is not null && !uniquenessUnknown)
        {
            unique = true;
        }
        else if (!distinctCapped && distinct is not null)
        {
            unique = distinct.Count == nonMissing;
        }
        else
        {
            unique = null;
        }

        List<string>? distinctValues = null;
        Dictionary<string, long>? distinctCounts = null;
        if (!distinctCapped && distinct is not null)
        {
            // A copy of the keys, so later Update calls cannot change the returned list.
            distinctValues = [.. distinct.Keys];

            // A fresh dictionary, not the live one: the tracker keeps folding values in after a layout is
            // negotiated, and a shared reference would let those later rows rewrite reserved evidence.
            distinctCounts = new Dictionary<string, long>(distinct, StringComparer.Ordinal);
        }

        // The initial states (all boolean bits set, uuidAlive true, no duplicate) hold vacuously
        // for an empty column, so the fields gated on nonMissing > 0 report them as absent
        // instead.
        return new CsvColumnEvidence
        {
            SourceIndex = sourceIndex,
            Name = name,
            OriginalName = originalName,
            Hints = hints,
            RowCount = rowCount,
            NonMissingCount = nonMissing,
            StrongMissingCount = strongMissing,
            WeakMissingCount = weakMissing,
            MaximumLength = maximumLength,
            Samples = [.. samples],
            Point = point.ToEvidence(),
            Comma = comma.ToEvidence(),
            CurrencyCount = currencyCount,
            PercentCount = percentCount,
            NumericFailureCount = numericFailureCount,
            NumericFailureExamples = [.. numericFailureExamples],
            DateSurvivors = nonMissing == 0 || datesSkipped ? [] : dates.Survivors,
            DayMonthAmbiguous = nonMissing > 0 && !datesSkipped && dates.DayMonthAmbiguous,
            BooleanTrueSpelling = boolSlot >= 0 ? trueSpellings[boolSlot] : null,
            BooleanFalseSpelling = boolSlot >= 0 ? falseSpellings[boolSlot] : null,
            BooleanAlive = boolSlot >= 0 && nonMissing > 0,
            AllUuid = uuidAlive && nonMissing > 0,
            DistinctValues = distinctValues,
            DistinctValueCounts = distinctCounts,
            DistinctCount = distinctValues?.Count ?? 0,
            DistinctCapped = distinctCapped,
            Unique = nonMissing > 0 ? unique : null,
        };
    }

    /// <summary>Finishes the standalone column cascade.</summary>
    /// <returns>A conservative per-column storage plan.</returns>
    public CsvColumnPlan Finish()
    {
        // Auto lets the plan choose the column kind from the evidence alone.
        return CsvColumnPlan.Create(GetEvidence(), CsvColumnKind.Auto, options);
    }

    private void TrackDistinct(string value)
    {
        // The capped state is permanent; dropping the dictionary releases its memory.
        if (distinctCapped || distinct is null)
        {
            return;
        }

        if (distinct.TryGetValue(value, out long count))
        {
            distinct[value] = count + 1;
            return;
        }

        // The cap is checked only for new values, so values already tracked keep counting. The
        // first new value beyond the cap discards the whole set, so consumers see null instead of
        // a partial list.
        if (distinct.Count >= options.MaximumTrackedDistinctValues)
        {
            distinctCapped = true;
            distinct = null;
            return;
        }

        distinct[value] = 1;
    }

    private void TrackUniqueness(string value)
    {
        if (uniqueHashes is null)
        {
            return;
        }

        // Seed zero, so the hash is fixed and reproducible across runs.
        ulong hash = XxHash64.HashToUInt64(MemoryMarshal.AsBytes(value.AsSpan()));
        // The hash covers the string's UTF-16 bytes. A failed Add means the hash was already
        // present, and the set is discarded because the answer can no longer change.
        if (!uniqueHashes.Add(hash))
        {
            duplicateFound = true;
            uniqueHashes = null;
        }
        else if (uniqueHashes.Count > UniquenessCap)
        {
            uniquenessUnknown = true;
            uniqueHashes = null;
        }
    }

    private void UpdateBoolean(string value)
    {
        if (booleanAlive == 0)
        {
            return;
        }

        // Only surviving pairs are tested, case-insensitively. The ??= keeps the first spelling
        // seen, so "True" followed by "TRUE" records "True".
        for (int i = 0; i < BooleanPairs.Length; i++)
        {
            uint bit = 1u << i;
            if ((booleanAlive & bit) == 0)
            {
                continue;
            }

            if (string.Equals(value, BooleanPairs[i].Item1, StringComparison.OrdinalIgnoreCase))
            {
                trueSpellings[i] ??= value;
            }
            else if (string.Equals(value, BooleanPairs[i].Item2, StringComparison.OrdinalIgnoreCase))
            {
                falseSpellings[i] ??= value;
            }
            else
            {
                booleanAlive &= ~bit;
            }
        }
    }

    private sealed partial class NumericTracker(CsvDecimalStyle style)
    {
        private CsvDecimalStyle decimalStyle = style;
        private long numberParsed;
        private long integerParsed;
        private long doubleParsed;
        private bool decimalShapeValid = true;
        private bool hasLeadingZero;
        private bool groupSeparatorSeen;
        private Int128 minimum;
        private Int128 maximum;
        private Int128? previous;
        private bool strictlyIncreasing = true;
        private int maximumIntegerDigits;
        private int maximumScale;

        /// <summary>
        /// Folds one value into the evidence of this decimal style; false when the value is not a
        /// number in this style.
        /// </summary>
        public bool Update(string value, out CsvNumberShape shape)
        {
            shape = default;
            // The length check bounds the stack allocation below. The buffer receives the value
            // rewritten into invariant form and has one spare char.
            if (value.Length > CsvNumberParser.MaximumLength)
            {
                return false;
            }

            Span<char> buffer = stackalloc char[value.Length + 1];
            if (!CsvNumberParser.TryNormalize(value.AsSpan(), decimalStyle, buffer, out ReadOnlySpan<char> invariant, out shape))
            {
                return false;
            }

            numberParsed++;
            hasLeadingZero |= shape.HasLeadingZero;
            groupSeparatorSeen |= shape.HasGroupSeparator;
            maximumIntegerDigits = Math.Max(maximumIntegerDigits, shape.IntegerDigits);
            maximumScale = Math.Max(maximumScale, shape.Scale);
            // System.Decimal holds 28 to 29 significant digits and no exponent notation.
            if (shape.HasExponent || shape.Scale > 28 || shape.IntegerDigits + shape.Scale > 29)
            {
                // Once cleared, this flag stays false for the rest of the column. Example: 20
                // integer digits plus 10 decimals make 30 digits, which exceeds 29.
                decimalShapeValid = false;
            }

            // Only finite results count, so a value that overflows to infinity does not raise
            // doubleParsed.
            if (double.TryParse(invariant, NumberStyles.Float, CultureInfo.InvariantCulture, out double number) &&
                double.IsFinite(number))
            {
                doubleParsed++;
            }

            // Values that are not integers, or that are outside the Int128 range, take the else
            // branch and end strict increase.
            if (shape.IsInteger &&
                Int128.TryParse(invariant, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out Int128 integer))
            {
                // The first integer seeds both bounds because integerParsed is incremented only
                // afterwards.
                minimum = integerParsed == 0 ? integer : Int128.Min(minimum, integer);
                maximum = integerParsed == 0 ? integer : Int128.Max(maximum, integer);
                integerParsed++;
                // Only integers are compared: 1, 3, 5 stays increasing, while 1, 2, 2 fails at the
                // repeated 2.
                if (previous is { } last && integer <= last)
                {
                    strictlyIncreasing = false;
                }
                previous = integer;
            }
            else
            {
                strictlyIncreasing = false;
            }

            return true;
        }

        /// <summary>
        /// Copies the current field values into an immutable record; later updates do not change
        /// the snapshot.
        /// </summary>
        public CsvNumericEvidence ToEvidence() => new(
            decimalStyle,
            numberParsed,
            integerParsed,
            doubleParsed,
            decimalShapeValid,
            hasLeadingZero,
            groupSeparatorSeen,
            minimum,
            maximum,
            strictlyIncreasing,
            maximumIntegerDigits,
            maximumScale);
    }
}
