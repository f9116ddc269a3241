namespace Renbetra.Data.Csv;

/// <summary>
/// Numeric evidence gathered under one decimal style over a column's non-missing values.
/// </summary>
/// <remarks>
/// <para>
/// <paramref name="DecimalShapeValid"/> means every non-missing value had optional leading <c>-</c>,
/// unsigned ASCII integer digits, and <b>at most one</b> decimal separator: one run of digits either side,
/// no trailing separator, no two adjacent separators (the native double parser reads adjacent ones).
/// A value shaped <c>.5</c> under a point style counts as integer-shaped, not decimal-shaped, because
/// its dot may be a grouping mark. Infinity and NaN are outside this format — they fall back to native
/// double parsing and never satisfy an integer type.
/// </para>
/// <para>
/// <paramref name="GroupSeparatorSeen"/> is set when integer parsing failed only because the style's group
/// separator appeared. Such a column can be integer or fixed-scale decimal, but never a double — doubles
/// are plain-only.
/// </para>
/// </remarks>
public sealed record CsvNumericEvidence(
    CsvDecimalStyle Style,
    long NumberParsedCount,
    long IntegerParsedCount,
    long DoubleParsedCount,
    bool DecimalShapeValid,
    bool HasLeadingZero,
    bool GroupSeparatorSeen,
    Int128 Minimum,
    Int128 Maximum,
    bool StrictlyIncreasing,
    int MaximumIntegerDigits,
    int MaximumScale);

/// <summary>
/// Accumulated proof state for one column.
/// </summary>
/// <remarks>
/// Built incrementally, one non-missing value at a time, so the inspector can step through a file without
/// holding it in memory. Numeric evidence is only counted for values already normalised to trimmed
/// non-missing spellings, and only for the values that could possibly matter — a number is always
/// attempted, but dates and booleans are only attempted until those candidates are eliminated.
/// </remarks>
public sealed class CsvColumnEvidence
{
    /// <summary>Gets the physical position of the column within the input file.</summary>
    public required int SourceIndex { get; init; }

    /// <summary>Gets the current field name, which duplicate resolution may change.</summary>
    public required string Name { get; init; }

    /// <summary>Gets the field name exactly as the header row supplied it.</summary>
    public required string OriginalName { get; init; }

    /// <summary>Gets the situational name hints derived from <see cref="OriginalName"/>.</summary>
    public required CsvColumnNameHints Hints { get; init; }

    /// <summary>Gets the total number of values seen, missing or not.</summary>
    public required long RowCount { get; init; }

    /// <summary>Gets the number of values that survived missing-value normalisation.</summary>
    public required long NonMissingCount { get; init; }

    /// <summary>Gets the number of values in the missing policy's strong sentinel list.</summary>
    public required long StrongMissingCount { get; init; }

    /// <summary>Gets the number of values in the weak sentinel list, such as <c>N/A</c>.</summary>
    public required long WeakMissingCount { get; init; }

    /// <summary>Gets the longest trimmed value length seen, drives per-column dictionary decisions.</summary>
    public required int MaximumLength { get; init; }

    /// <summary>Gets the first <see cref="CsvColumnInspector"/>-sample (duplicates removed) values.</summary>
    public required IReadOnlyList<string> Samples { get; init; }

    /// <summary>Gets the numeric proof gathered with the point as the decimal point.</summary>
    public required CsvNumericEvidence Point { get; init; }

    /// <summary>Gets the same numeric proof, gathered with the comma as the decimal point.</summary>
    public required CsvNumericEvidence Comma { get; init; }

    /// <summary>Gets the number of values carrying a leading or trailing currency sign.</summary>
    public required long CurrencyCount { get; init; }

    /// <summary>Gets the number of values carrying a trailing percent sign.</summary>
    public required long PercentCount { get; init; }

    /// <summary>Gets the number of values that neither style could parse as a number.</summary>
    public required int NumericFailureCount { get; init; }

    /// <summary>Gets up to the first 3 values that failed numeric parsing.</summary>
    public required IReadOnlyList<string> NumericFailureExamples { get; init; }

    /// <summary>Gets the date patterns, in declaration order, that every non-missing value fits.</summary>
    public required IReadOnlyList<CsvDateFormat> DateSurvivors { get; init; }

    /// <summary>Gets a value indicating whether surviving date result depends on the LDM date order.</summary>
    public required bool DayMonthAmbiguous { get; init; }

    /// <summary>
    /// Gets the first column-local boolean spelling accepted as true by every non-missing value.
    /// </summary>
    /// <remarks>
    /// A single inspector stays inside one column, so the accepted pair spans only that column. A
    /// project-wide layout that must agree across a set of files reserves this information and proves it
    /// across <em>all</em> files afterwards, instead of layering partial inspector state together.
    /// </remarks>
    public required string? BooleanTrueSpelling { get; init; }

    /// <summary>
    /// Gets the first column-local boolean spelling accepted as false by every non-missing value.
    /// </summary>
    /// <remarks>
    /// A single inspector stays inside one column, so the accepted pair spans only that column. A
    /// project-wide layout that must agree across a set of files reserves this information and proves it
    /// across <em>all</em> files afterwards, instead of layering partial inspector state together.
    /// </remarks>
    public required string? BooleanFalseSpelling { get; init; }

    /// <summary>Gets a value indicating whether some boolean spelling pair accepts every non-missing value.</summary>
    public required bool BooleanAlive { get; init; }

    /// <summary>Gets a value indicating whether every non-missing value parsed as a GUID.</summary>
    public required bool AllUuid { get; init; }

    /// <summary>
    /// Gets the distinct non-missing values in first-occurrence order, or <see langword="null"/> when
    /// cardinality exceeded <see cref="CsvImportOptions.MaximumTrackedDistinctValues"/> and the set is
    /// therefore incomplete.
    /// </summary>
    public required IReadOnlyList<string>? DistinctValues { get; init; }

    /// <summary>
    /// Gets how often each distinct non-missing value occurred, in parallel with
    /// <see cref="DistinctValues"/>, or <see langword="null"/> exactly when that list is.
    /// </summary>
    /// <remarks>
    /// A project-wide code list must sum these across every file, because a value can be individually
    /// tiny in each while recurring in several.
    /// </remarks>
    public required IReadOnlyDictionary<string, long>? DistinctValueCounts { get; init; }

    /// <summary>Gets the count of distinct non-missing values, or 0 when tracking was abandoned.</summary>
    public required int DistinctCount { get; init; }

    /// <summary>Gets a value indicating whether distinct tracking hit its cap and was abandoned.</summary>
    public required bool DistinctCapped { get; init; }

    /// <summary>
    /// Gets a value indicating whether every non-missing value is distinct, <see langword="false"/> if a
    /// duplicate was seen, or <see langword="null"/> if neither fact could be established.
    /// </summary>
    /// <remarks>
    /// Hashes are only tracked for an ID-named column, which keeps the hash set away from ordinary data;
    /// other columns rely on the bounded distinct set. A column whose hashes stopped being tracked at the cap
    /// without ever seeing a duplicate, and which never filled the bounded distinct set, yields
    /// <see langword="null"/> rather than a guessed <see langword="true"/>.
    /// </remarks>
    public required bool? Unique { get; init; }

    /// <summary>Gets the combined count of strong and weak missing-value matches.</summary>
    public long MissingCount => StrongMissingCount + WeakMissingCount;

    /// <summary>
    /// Gets the most specific date pattern every value fits, or <see langword="null"/> when none does.
    /// </summary>
    /// <remarks>
    /// When two composite patterns are both alive the one with the higher
    /// <see cref="CsvDateFormat.Priority"/> wins, which is where the LDM order decides dd/MM versus MM/dd.
    /// </remarks>
    public CsvDateFormat? BestDateFormat
    {
        // Scans every survivor rather than taking the first, so declaration order only settles
        // ties: a later pattern with equal priority never replaces an earlier one. With survivors
        // of priority 1, 3, 3 the first priority-3 pattern is returned.
        get
        {
            // Starts empty so a column with no survivors, including an all-missing or date-skipped
            // column, yields null instead of a default pattern.
            CsvDateFormat? best = null;
            foreach (CsvDateFormat format in DateSurvivors)
            {
                // Strictly greater, not greater-or-equal, which keeps the earliest declared
                // pattern among equals and makes the result independent of anything but list order
                // and priority.
                if (best is null || format.Priority > best.Value.Priority)
                {
                    best = format;
                }
            }

            // The result is recomputed on each read; the evidence is immutable after construction,
            // so repeated reads agree.
            return best;
        }
    }
}
