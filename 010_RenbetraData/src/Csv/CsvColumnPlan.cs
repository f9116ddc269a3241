using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Csv;

/// <summary>
/// The decision for one column: what it is, how it will be stored, and the
/// metadata it will carry. The same evidence supports every alternative the
/// column may be shown as, so a wrong detection is corrected without
/// rereading the file.
/// </summary>
public sealed class CsvColumnPlan
{
    /// <summary>Distinct integer codes at most this large may be nominal codes without a question.</summary>
    private const int SmallRangeMaximumDistinct = 10;

    /// <summary>Codes above this magnitude are not treated as nominal on their own.</summary>
    private const int SmallRangeMaximumValue = 99;

    /// <summary>Each small code must repeat this often on average before it is called nominal.</summary>
    private const int SmallRangeMinimumRepeats = 3;

    /// <summary>Selection options longer than this make poor category labels.</summary>
    private const int CategoricalMaximumLength = 100;

    /// <summary>
    /// Strictly increasing values count as an identifier only when the column has at least this
    /// many rows; fewer rows increase by chance too often.
    /// </summary>
    private const int SequenceMinimumRows = 3;

    /// <summary>How many values a category summary shows.</summary>
    private const int TopValueCount = 8;

    private readonly CsvImportOptions options;
    private readonly List<string> notes = [];

    private CsvColumnPlan(CsvColumnEvidence evidence, CsvImportOptions options)
    {
        Evidence = evidence;
        Name = evidence.Name;
        this.options = options;
    }

    public CsvColumnEvidence Evidence { get; }
    public int SourceIndex => Evidence.SourceIndex;
    public string Name { get; }

    /// <summary>The chosen interpretation.</summary>
    public CsvColumnKind Kind { get; private set; }

    /// <summary>The Renbetra storage type this column will be written as.</summary>
    public DataType StorageType { get; private set; } = DataType.String;

    public int? DecimalPrecision { get; private set; }
    public int? DecimalScale { get; private set; }
    public CsvDecimalStyle DecimalStyle { get; private set; }

    /// <summary>The .NET pattern dates and times are written in.</summary>
    public string? DateFormat { get; private set; }
    public CsvTemporalKind? TemporalKind { get; private set; }
    public bool IsIdentifier { get; private set; }
    public LevelOfMeasurement? Level { get; private set; }
    public LogicalType? Logical { get; private set; }

    /// <summary>The codes of a coded column, in code order.</summary>
    public IReadOnlyList<string>? Categories { get; private set; }

    /// <summary>The label for each code, parallel to <see cref="Categories"/>.</summary>
    public IReadOnlyList<string>? CategoryLabels { get; private set; }

    public IReadOnlyDictionary<string, int>? CategoryCodes { get; private set; }
    public string? ScaleName { get; private set; }

    /// <summary>
    /// Values that could not be read become missing instead of stopping the
    /// import - set only when the reader was asked for a kind explicitly.
    /// </summary>
    public bool UnparsableBecomesMissing { get; private set; }

    /// <summary>A short description of the result for the confirmation screen.</summary>
    public string? FormatDescription { get; private set; }

    public IReadOnlyList<string> Notes => notes;

    /// <summary>
    /// Creates the plan for one column. <paramref name="requested"/> is
    /// <see cref="CsvColumnKind.Auto"/> for automatic detection; any other
    /// kind is accepted when the evidence supports it and rejected with an
    /// explanation when it does not.
    /// </summary>
    public static CsvColumnPlan Create(CsvColumnEvidence evidence, CsvColumnKind requested, CsvImportOptions options)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        ArgumentNullException.ThrowIfNull(options);

        var plan = new CsvColumnPlan(evidence, options);
        switch (requested)
        {
            case CsvColumnKind.Auto:
                plan.Detect(options);
                break;
            case CsvColumnKind.Text:
                plan.BecomeText();
                break;
            case CsvColumnKind.Integer:
                plan.BecomeInteger(explicitChoice: true);
                break;
            case CsvColumnKind.Number:
                plan.BecomeNumber(options, explicitChoice: true);
                break;
            case CsvColumnKind.Date:
                plan.BecomeDate();
                break;
            case CsvColumnKind.Boolean:
                plan.BecomeBoolean();
                break;
            case CsvColumnKind.Categorical:
                plan.BecomeCategorical(explicitChoice: true);
                break;
            case CsvColumnKind.Identifier:
                plan.BecomeIdentifier();
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(requested), requested, "Unknown column kind.");
        }

        return plan;
    }

    /// <summary>
    /// The interpretations this column could be shown as - each one either
    /// plausible from the evidence or offered so the choice can be corrected.
    /// </summary>
    public static IReadOnlyList<CsvColumnKind> AvailableKinds(CsvColumnEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);

        List<CsvColumnKind> kinds = [CsvColumnKind.Auto, CsvColumnKind.Text];
        if (evidence.Point.IntegerParsedCount > 0 || evidence.Comma.IntegerParsedCount > 0)
        {
            kinds.Add(CsvColumnKind.Integer);
        }

        if (evidence.Point.NumberParsedCount > 0 || evidence.Comma.NumberParsedCount > 0)
        {
            kinds.Add(CsvColumnKind.Number);
        }

        if (evidence.DateSurvivors.Count > 0)
        {
            kinds.Add(CsvColumnKind.Date);
        }

        if (evidence.BooleanAlive)
        {
            kinds.Add(CsvColumnKind.Boolean);
        }

        if (!evidence.DistinctCapped && evidence.DistinctCount > 0)
        {
            kinds.Add(CsvColumnKind.Categorical);
        }

        // An identifier is always available - uniqueness is a property of the
        // whole column, so it cannot be ruled out from one block.
        kinds.Add(CsvColumnKind.Identifier);
        return kinds;
    }

    /// <summary>
    /// Whether values of this interpretation can be stored as
    /// <paramref name="dataType"/>. Floating and decimal types are alternatives only
    /// for numbers and currency; integer widths are alternatives for integers.
    /// </summary>
    public bool CanStoreAs(DataType dataType)
    {
        return Kind switch
        {
            CsvColumnKind.Text => dataType == DataType.String,
            CsvColumnKind.Integer => IsIntegerType(dataType),
            CsvColumnKind.Number => dataType is DataType.Double or (>= DataType.Decimal and < DataType.String),
            CsvColumnKind.Date => dataType is >= DataType.DateTime and <= DataType.DateOnly,
            CsvColumnKind.Boolean or CsvColumnKind.Categorical => dataType == DataType.Int32,
            CsvColumnKind.Identifier => dataType == StorageType || (IsIntegerType(StorageType) && IsIntegerType(dataType)),
            _ => false,
        };
    }

    /// <summary>Changes the storage type within what the evidence allows.</summary>
    public void AdoptStorageType(DataType dataType, int? precision, int? scale)
    {
        if (!CanStoreAs(dataType))
        {
            throw new InvalidDataFileException(
                $"Column '{Name}' was detected as {Kind} and cannot be written as {dataType}.");
        }

        StorageType = dataType;
        if (dataType == DataType.Decimal)
        {
            // Precision is recomputed from the style the column was read with, keeping the integer
            // digits and the larger of the current and observed scale; for example 5 integer
            // digits and scale 2 give decimal(7,2).
            var style = DecimalStyle == CsvDecimalStyle.Point ? Evidence.Point : Evidence.Comma;
            DecimalScale = scale ?? Math.Max(DecimalScale ?? 0, style.MaximumScale);
            DecimalPrecision = precision ?? Math.Max(1, style.MaximumIntegerDigits + DecimalScale.Value);
        }
        else
        {
            DecimalPrecision = null;
            DecimalScale = null;
        }
    }

    private static bool IsIntegerType(DataType dataType)
    {
        // Relies on the DataType ordering putting the integer widths strictly between Double and
        // Decimal; reordering the enum changes which types count as integers.
        return dataType is > DataType.Double and < DataType.Decimal;
    }

    /// <summary>Writes this plan's decisions onto the data-frame column definition.</summary>
    public void ApplyTo(DataColumn column, DataFrameEntity frame, string language)
    {
        ArgumentNullException.ThrowIfNull(column);
        ArgumentNullException.ThrowIfNull(frame);

        column.DataType = StorageType;
        // Precision and scale are written only for decimal storage, so values left on the column
        // from an earlier type are not overwritten here.
        if (StorageType == DataType.Decimal)
        {
            column.DecimalPrecision = DecimalPrecision;
            column.DecimalScale = DecimalScale;
        }

        column.LevelOfMeasurement = Level;
        column.VariableRole = IsIdentifier ? VariableRole.Identifier : null;
        column.LogicalType = Logical;
        column.ImportSource = ImportSource.Csv;
        // Every imported column is nullable, because empty cells and unparsable values both become
        // missing.
        column.Nullable = true;

        // Re-applying the plan (for example after the subsetting step) must not
        // pile up duplicate sets.
        if (column.ValueLabelsIdentifier is { } existing)
        {
            // Removes the set by its identifier before a new one is created, so each column owns
            // at most one value-label set in the frame.
            frame.ValueLabels.RemoveAll(set => set.Uuid == existing);
            column.ValueLabelsIdentifier = null;
        }

        if (Categories is not null && CategoryLabels is not null && CategoryCodes is not null)
        {
            ValueLabels set = new(DataType.Int32) { Name = column.Name };
            for (int index = 0; index < Categories.Count; index++)
            {
                // The code comes from CategoryCodes, not from the position, because coded integers
                // keep their own numbers instead of running from 1.
                ValueLabel label = new(DataType.Int32) { IntValue = CategoryCodes[Categories[index]] };
                label.Label ??= [];
                label.Label[language] = CategoryLabels[index];
                set.Values.Add(label);
            }

            frame.ValueLabels.Add(set);
            column.ValueLabelsIdentifier = set.Uuid;
        }
    }

    /// <summary>The profile shown for this column by the import preview.</summary>
    public CsvColumnProfile ToProfile()
    {
        // Failures are counted against the style that read the most numbers; a text column with no
        // numbers reports every value as a failure.
        long parsed = Math.Max(Evidence.Point.NumberParsedCount, Evidence.Comma.NumberParsedCount);
        // Clamps to int.MaxValue so a very large file cannot overflow the cast.
        int failures = (int)Math.Min(int.MaxValue, Evidence.NonMissingCount - parsed);

        return new CsvColumnProfile(
            SourceIndex,
            Name,
            Evidence.OriginalName,
            Kind,
            StorageType,
            Level,
            IsIdentifier,
            Summary(),
            Evidence.Samples,
            TopValues(),
            Evidence.NonMissingCount,
            Evidence.MissingCount,
            Evidence.DistinctCapped ? null : Evidence.DistinctCount,
            Evidence.DistinctCapped,
            Evidence.MaximumLength,
            failures,
            Evidence.NumericFailureExamples,
            FormatDescription,
            AvailableKinds(Evidence),
            BuildOptions(),
            notes);
    }

    /// <summary>Constant description of how this plan would store the column.</summary>
    public string Summary()
    {
        return Kind switch
        {
            CsvColumnKind.Text => "Values are stored exactly as written.",
            CsvColumnKind.Integer => (StorageType == DataType.Int64
                ? "Whole numbers, stored as 64-bit integers."
                : "Whole numbers, stored as 32-bit integers.")
                + (Level == LevelOfMeasurement.Nominal ? " A small set of codes, marked nominal." : string.Empty),
            CsvColumnKind.Number => StorageType == DataType.Decimal
                ? (FormatDescription?.StartsWith("Currency", StringComparison.Ordinal) == true ? "Currency amounts" : "Numbers")
                  + $", stored as exact decimals with {DecimalScale} decimal places."
                : "Numbers, stored as doubles.",
            CsvColumnKind.Date => TemporalKind switch
            {
                CsvTemporalKind.DateTime => $"Dates and times, read with the format {DateFormat}.",
                CsvTemporalKind.Time => $"Times of day, read with the format {DateFormat}.",
                _ => $"Dates, read with the format {DateFormat}.",
            },
            CsvColumnKind.Boolean => $"Coded 0 = {CategoryLabels?[0]} and 1 = {CategoryLabels?[1]}, with a value label for each.",
            CsvColumnKind.Categorical => Categories is null
                ? "Integer codes, marked nominal, without value labels."
                : FormatDescription?.EndsWith("the numbers as codes", StringComparison.Ordinal) == true
                    ? $"{Categories.Count} distinct whole numbers stay as codes, each carrying its written text as a value label."
                    : (Categories.Count == 1
                        ? "One repeated value becomes code 1, carrying its text as a value label."
                        : $"{Categories.Count} repeated values become integer codes 1 to {Categories.Count}, each carrying its text as a value label.")
                      + (Level == LevelOfMeasurement.Ordinal ? " Ordered as " + OrderingPhrase(ScaleName) + "." : string.Empty),
            CsvColumnKind.Identifier => StorageType switch
            {
                DataType.Uuid => "Marked as an identifier; values are stored as UUIDs.",
                DataType.String => "Marked as an identifier; values are stored as text.",
                _ => "Marked as an identifier; values are stored as integers.",
            },
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The codes and labels of a coded column, with how many values carry each
    /// code, so the preview shows what was inferred before it is written.
    /// </summary>
    public IReadOnlyList<CsvLabelPreview>? LabelPreview()
    {
        if (Categories is null || CategoryLabels is null || CategoryCodes is null)
        {
            return null;
        }

        Dictionary<int, long> counts = [];
        if (Evidence.DistinctValueCounts is not null)
        {
            foreach ((string value, long count) in Evidence.DistinctValueCounts)
            {
                // Counts are summed per code because several spellings, such as "yes" and "Y", can
                // map to the same code.
                if (CategoryCodes.TryGetValue(value, out int code))
                {
                    counts[code] = counts.GetValueOrDefault(code) + count;
                }
            }
        }

        List<CsvLabelPreview> preview = new(Categories.Count);
        for (int index = 0; index < Categories.Count; index++)
        {
            int code = CategoryCodes[Categories[index]];
            preview.Add(new CsvLabelPreview(code, CategoryLabels[index], counts.GetValueOrDefault(code)));
        }

        return preview;
    }

    /// <summary>One preview entry for the import review screen.</summary>
    public CsvKindPreview ToPreview(bool detected)
    {
        List<string> previewNotes = [];
        int unparsable = 0;
        if (UnparsableBecomesMissing)
        {
            long parsed = Kind == CsvColumnKind.Integer
                ? Math.Max(Evidence.Point.IntegerParsedCount, Evidence.Comma.IntegerParsedCount)
                : Math.Max(Evidence.Point.NumberParsedCount, Evidence.Comma.NumberParsedCount);
            unparsable = (int)Math.Min(int.MaxValue, Evidence.NonMissingCount - parsed);
            string what = Kind == CsvColumnKind.Integer ? "whole numbers" : "numbers";
            previewNotes.Add($"{unparsable:N0} of {Evidence.NonMissingCount:N0} values are not {what} and become missing{ExampleSuffix()}.");
        }

        // The pattern is parsed as (Categories is not null && Kind is BooleanCodes) or Kind is
        // Categorical, because `or` binds tighter than &&.
        if (Categories is not null && Kind is CsvColumnKind.Boolean or CsvColumnKind.Categorical)
        {
            previewNotes.Add("Exports of the data write the codes; the original text stays in the value labels.");
        }

        return new CsvKindPreview(
            detected ? CsvColumnKind.Auto : Kind,
            detected ? "As detected" : KindTitle(Kind),
            Summary(),
            StorageType,
            Level,
            IsIdentifier,
            LabelPreview(),
            unparsable,
            previewNotes);
    }

    private IReadOnlyList<CsvKindPreview> BuildOptions()
    {
        // The detected plan always comes first; each alternative is built from the same evidence,
        // so the file is not read again.
        List<CsvKindPreview> list = [ToPreview(detected: true)];
        foreach (CsvColumnKind kind in AvailableKinds(Evidence))
        {
            if (kind == CsvColumnKind.Auto)
            {
                continue;
            }

            try
            {
                // Building an alternative can throw when a kind listed as available cannot be
                // realised, for example integers beyond the 64-bit range.
                var alternative = Create(Evidence, kind, options);
                list.Add(alternative.ToPreview(detected: false));
            }
            catch (InvalidDataFileException)
            {
                // Not available for this column after all - leave it off the list.
            }
        }

        return list;
    }

    private IReadOnlyList<CsvValueCount>? TopValues()
    {
        if (Evidence.DistinctValueCounts is null)
        {
            return null;
        }

        return Evidence.DistinctValueCounts
            .OrderByDescending(static pair => pair.Value)
            .ThenBy(static pair => pair.Key, CsvNaturalStringComparer.Instance)
            .Take(TopValueCount)
            .Select(static pair => new CsvValueCount(pair.Key, pair.Value))
            .ToList();
    }

    private static string KindTitle(CsvColumnKind kind)
    {
        return kind switch
        {
            CsvColumnKind.Text => "Text",
            CsvColumnKind.Integer => "Integer",
            CsvColumnKind.Number => "Number",
            CsvColumnKind.Date => "Date or time",
            CsvColumnKind.Boolean => "Yes/no codes",
            CsvColumnKind.Categorical => "Categories with labels",
            CsvColumnKind.Identifier => "Identifier",
            _ => kind.ToString(),
        };
    }

    private static string OrderingPhrase(string? scaleName)
    {
        return scaleName switch
        {
            "range" => "ranges",
            "favorability" => "a favorability scale",
            "agreement" => "an agreement scale",
            "satisfaction" => "a satisfaction scale",
            "likelihood" => "a likelihood scale",
            "importance" => "an importance scale",
            "frequency" => "a frequency scale",
            "period" => "periods",
            "quality" => "a quality scale",
            "intensity" => "low to high",
            "severity" => "mild to severe",
            "size" => "sizes",
            "level" => "levels",
            "education" => "education levels",
            null => "a scale",
            _ => "a " + scaleName + " scale",
        };
    }

    private void Detect(CsvImportOptions options)
    {
        CsvColumnEvidence evidence = Evidence;
        CsvColumnNameHints hints = evidence.Hints;

        // A column with no values cannot be told apart, so it stays text rather than guessing a
        // type.
        if (evidence.NonMissingCount == 0)
        {
            BecomeText();
            notes.Add(evidence.RowCount == 0 ? "No rows." : "Every value is missing.");
            return;
        }

        // The column's name can ask for the values to be kept as text.
        if (hints.KeepText)
        {
            BecomeText();
            notes.Add("Kept as text because of the column name.");
            return;
        }

        // A column named like a date is read as a date before it is read as a
        // number: a bare year or day count is indistinguishable from an
        // integer on form alone.
        CsvDateFormat? asDate = evidence.BestDateFormat;
        if (hints.DateLike && asDate is not null)
        {
            BecomeDate();
            return;
        }

        if (TryDetectNumeric(options))
        {
            return;
        }

        // Dates are tried after numbers when the name gives no hint, so an all-integer column such
        // as 20240101 stays numeric.
        if (asDate is not null)
        {
            BecomeDate();
            return;
        }

        // Yes/no detection is optional; when it is off, such a column falls through to the
        // category check and is coded with labels there.
        if (options.DetectBooleanText && evidence.BooleanAlive)
        {
            BecomeBoolean();
            return;
        }

        if (evidence.AllUuid)
        {
            BecomeIdentifier();
            return;
        }

        DetectTextual(options);
    }

    private void DetectTextual(CsvImportOptions options)
    {
        CsvColumnEvidence evidence = Evidence;
        CsvColumnNameHints hints = evidence.Hints;

        // Repetition makes a column categorical: selection options of modest
        // length, few distinct values, repeated at least twice on average.
        bool categorical = options.DetectCategoricalText
            && !hints.IdLike
            && !evidence.DistinctCapped
            && evidence.DistinctCount >= 1
            && evidence.DistinctCount <= options.MaximumCategoricalValues
            && evidence.MaximumLength <= CategoricalMaximumLength
            && (long)evidence.DistinctCount * 2 <= evidence.NonMissingCount;

        // A column that qualifies as categorical stays categorical even with an id-like name.
        if (!categorical && hints.IdLike && evidence.Unique == true)
        {
            BecomeIdentifier();
            return;
        }

        if (categorical)
        {
            BecomeCategorical(explicitChoice: false);
        }
        else
        {
            BecomeText();
        }
    }

    private bool TryDetectNumeric(CsvImportOptions options)
    {
        CsvColumnEvidence evidence = Evidence;

        // All values must parse. A block cannot prove which style owns the
        // column, and the other style may even succeed by luck.
        var style = ChooseStyle(requireAllValues: true, out bool leadingZeros);
        if (style is null)
        {
            // Leading zeros are only reported when some style would have read every value, so a
            // column like "007, 012" stays text instead of falling through to date or category
            // detection.
            if (leadingZeros)
            {
                BecomeText();
                notes.Add("Leading zeros are kept, so the values stay text.");
                return true;
            }

            return false;
        }

        if (style.Style == CsvDecimalStyle.Comma)
        {
            notes.Add("Values use a decimal comma.");
        }
        else if (evidence.Point.GroupSeparatorSeen && evidence.Comma.NumberParsedCount == evidence.NonMissingCount)
        {
            notes.Add("Commas were read as thousands separators.");
        }

        bool currency = evidence.CurrencyCount > 0 && evidence.CurrencyCount == evidence.NonMissingCount;
        bool wholeNumbers = style.IntegerParsedCount == evidence.NonMissingCount;

        // Currency amounts go to the number path even when they are whole, so they keep the two
        // decimal places the number path gives currency.
        if (wholeNumbers
            && !currency
            && style.Minimum >= long.MinValue
            && style.Maximum <= long.MaxValue)
        {
            BecomeInteger(explicitChoice: false);
            ApplyIntegerRoles(options);
        }
        else if (!BecomeNumber(options, explicitChoice: false))
        {
            return false;
        }

        if (evidence.PercentCount > 0 && evidence.PercentCount == evidence.NonMissingCount)
        {
            notes.Add("Percent signs were removed; values are stored as written.");
        }

        return true;
    }

    /// <summary>
    /// The numeric spelling this column uses. When <paramref name="requireAllValues"/>
    /// is true only a style in which every value parses is acceptable; a style
    /// with leading zeros is skipped and reported through <paramref name="leadingZeros"/>.
    /// </summary>
    private CsvNumericEvidence? ChooseStyle(bool requireAllValues, out bool leadingZeros)
    {
        leadingZeros = false;
        CsvColumnEvidence evidence = Evidence;

        foreach (CsvNumericEvidence style in new[] { evidence.Point, evidence.Comma })
        {
            bool allParsed = style.NumberParsedCount == evidence.NonMissingCount && style.NumberParsedCount > 0;
            // With requireAllValues a style must read every non-missing value; without it one
            // parsed value is enough, which is what an explicit choice uses.
            if (requireAllValues ? !allParsed : style.NumberParsedCount <= 0)
            {
                continue;
            }

            if (style.HasLeadingZero)
            {
                leadingZeros = true;
                continue;
            }

            return style;
        }

        return null;
    }

    /// <summary>
    /// Increasing values that cover every row are identifiers, not
    /// measurements. A few distinct small values in an integer column mean
    /// nominal codes.
    /// </summary>
    private void ApplyIntegerRoles(CsvImportOptions options)
    {
        CsvColumnEvidence evidence = Evidence;
        CsvColumnNameHints hints = evidence.Hints;
        var style = DecimalStyle == CsvDecimalStyle.Point ? evidence.Point : evidence.Comma;

        // A missing value breaks the run of row numbers, and years and counts often increase
        // without being identifiers, so both rule the sequence out.
        bool autoNumbered = style.StrictlyIncreasing
            && evidence.MissingCount == 0
            && evidence.RowCount >= SequenceMinimumRows
            && !hints.Year
            && !hints.CountLike;

        // An id-like name alone is not enough; the values must also be unique across the whole
        // column.
        bool idNamed = hints.IdLike && evidence.Unique == true;
        if (autoNumbered || idNamed)
        {
            IsIdentifier = true;
            Level = LevelOfMeasurement.Nominal;
            // The kind changes to Identifier while the storage type stays the integer chosen by
            // BecomeInteger.
            Kind = CsvColumnKind.Identifier;
            notes.Add(autoNumbered
                ? "Identifier: values increase on every row."
                : "Identifier: unique values and an id-like name.");
            return;
        }

        // Years, counts and coordinates are measurements, not codes.
        if (hints.Year || hints.CountLike || hints.Latitude || hints.Longitude)
        {
            return;
        }

        // For example 4 distinct values in 0..99 need at least 12 non-missing values, 3 repeats
        // each, before the column is marked nominal.
        if (!evidence.DistinctCapped
            && evidence.DistinctCount is >= 2 and <= SmallRangeMaximumDistinct
            && evidence.DistinctCount * SmallRangeMinimumRepeats <= evidence.NonMissingCount
            && style.Minimum >= 0
            && style.Maximum <= SmallRangeMaximumValue)
        {
            Level = LevelOfMeasurement.Nominal;
            notes.Add($"Nominal: {evidence.DistinctCount} distinct small codes.");
        }
    }

    private void BecomeText()
    {
        Kind = CsvColumnKind.Text;
        StorageType = DataType.String;
        Logical = LogicalType.String;
        FormatDescription = "Text";
    }

    private void BecomeInteger(bool explicitChoice)
    {
        CsvColumnEvidence evidence = Evidence;
        // Uses a style that reads every value if one exists, otherwise any style that reads some,
        // so an explicit choice can turn the rest into missing values.
        CsvNumericEvidence? style = ChooseIntegerStyle();
        if (style is null)
        {
            throw new InvalidDataFileException($"Column '{Name}' has no values that can be read as integers{ExampleSuffix()}.");
        }

        Kind = CsvColumnKind.Integer;
        DecimalStyle = style.Style;
        Logical = LogicalType.Number;
        // The smallest width that holds both the minimum and the maximum is used.
        if (style.Minimum >= int.MinValue && style.Maximum <= int.MaxValue)
        {
            StorageType = DataType.Int32;
        }
        else if (style.Minimum >= long.MinValue && style.Maximum <= long.MaxValue)
        {
            StorageType = DataType.Int64;
        }
        else
        {
            throw new InvalidDataFileException($"Column '{Name}' has integers beyond the 64-bit range.");
        }

        FormatDescription = StorageType == DataType.Int32 ? "Integer" : "Integer (64-bit)";
        // Automatic detection only reaches here with every value parsed, so only an explicit
        // choice can leave unparsable values.
        if (explicitChoice && style.IntegerParsedCount < evidence.NonMissingCount)
        {
            UnparsableBecomesMissing = true;
            notes.Add($"{evidence.NonMissingCount - style.IntegerParsedCount:N0} values are not integers and become missing.");
        }
    }

    private CsvNumericEvidence? ChooseIntegerStyle()
    {
        CsvColumnEvidence evidence = Evidence;
        if (evidence.Point.IntegerParsedCount == evidence.NonMissingCount && evidence.Point.IntegerParsedCount > 0)
        {
            return evidence.Point;
        }

        if (evidence.Comma.IntegerParsedCount == evidence.NonMissingCount && evidence.Comma.IntegerParsedCount > 0)
        {
            return evidence.Comma;
        }

        // Some values are not integers: take a style that reads the others,
        // and the rest become missing.
        if (evidence.Point.IntegerParsedCount > 0)
        {
            return evidence.Point;
        }

        return evidence.Comma.IntegerParsedCount > 0 ? evidence.Comma : null;
    }

    private bool BecomeNumber(CsvImportOptions options, bool explicitChoice)
    {
        CsvColumnEvidence evidence = Evidence;
        // Automatic detection needs every value to parse; an explicit choice
        // takes any style that reads some of the values.
        CsvNumericEvidence? style = ChooseStyle(true, out _) ?? (explicitChoice ? ChooseStyle(false, out _) : null);
        if (style is null)
        {
            if (explicitChoice)
            {
                throw new InvalidDataFileException($"Column '{Name}' has no values that can be read as numbers{ExampleSuffix()}.");
            }

            return false;
        }

        // Currency is compared with the parsed count of the chosen style, so an explicit choice
        // with some unparsable values can still be currency.
        bool currency = evidence.CurrencyCount > 0 && evidence.CurrencyCount == style.NumberParsedCount;

        Kind = CsvColumnKind.Number;
        DecimalStyle = style.Style;
        Logical = LogicalType.Number;

        // Decimal storage also needs the values to fit the decimal shape; otherwise double storage
        // is tried next.
        if ((currency || options.PreferDecimalToDouble) && style.DecimalShapeValid)
        {
            // Currency always keeps at least two decimal places, so that the
            // column reads as money.
            int decimals = currency ? Math.Max(2, style.MaximumScale) : style.MaximumScale;
            StorageType = DataType.Decimal;
            DecimalScale = decimals;
            DecimalPrecision = Math.Max(1, style.MaximumIntegerDigits + decimals);
            FormatDescription = currency ? $"Currency, decimal({DecimalPrecision},{DecimalScale})" : $"Decimal({DecimalPrecision},{DecimalScale})";
        }
        else if (style.DoubleParsedCount == style.NumberParsedCount)
        {
            StorageType = DataType.Double;
            FormatDescription = currency ? "Currency, double" : "Double";
        }
        else if (explicitChoice)
        {
            throw new InvalidDataFileException($"Column '{Name}' has numbers that cannot be stored as doubles.");
        }
        else
        {
            return false;
        }

        if (explicitChoice && style.NumberParsedCount < evidence.NonMissingCount)
        {
            UnparsableBecomesMissing = true;
            notes.Add($"{evidence.NonMissingCount - style.NumberParsedCount:N0} values are not numbers and become missing.");
        }

        return true;
    }

    private void BecomeDate()
    {
        CsvColumnEvidence evidence = Evidence;
        CsvDateFormat? chosen = evidence.BestDateFormat;
        if (chosen is not { } format)
        {
            throw new InvalidDataFileException($"Column '{Name}' has no date format that matches every value{ExampleSuffix()}.");
        }

        Kind = CsvColumnKind.Date;
        DateFormat = format.Format;
        TemporalKind = format.Kind;
        switch (format.Kind)
        {
            case CsvTemporalKind.Date:
                StorageType = DataType.DateOnly;
                Logical = LogicalType.DateTime;
                FormatDescription = "Date " + format.Format;
                break;
            case CsvTemporalKind.DateTime:
                StorageType = DataType.DateTime;
                Logical = LogicalType.DateTime;
                FormatDescription = "Date and time " + format.Format;
                break;
            default:
                StorageType = DataType.TimeSpan;
                Logical = LogicalType.Time;
                FormatDescription = "Time " + format.Format;
                break;
        }

        // Only month-first formats get this note; day-first is not flagged as ambiguous.
        if (evidence.DayMonthAmbiguous && format.Order == CsvDateOrder.MonthFirst)
        {
            notes.Add("Day and month order is ambiguous; month/day is assumed.");
        }
    }

    private void BecomeBoolean()
    {
        // The codes accept every common spelling regardless of case: true/t/yes/y become 1 and
        // false/f/no/n become 0, so a column that writes "Yes" in one row and "y" in another still
        // codes consistently.
        CsvColumnEvidence evidence = Evidence;
        if (!evidence.BooleanAlive)
        {
            throw new InvalidDataFileException($"Column '{Name}' is not a true/false, yes/no, t/f, or y/n column{ExampleSuffix()}.");
        }

        // When the evidence saw no false or no true value, the missing side is labelled with the
        // default spelling, so the code pair always has two labels and the summary can index both.
        string falseSpelling = evidence.BooleanFalseSpelling ?? "false";
        string trueSpelling = evidence.BooleanTrueSpelling ?? "true";

        Kind = CsvColumnKind.Boolean;
        StorageType = DataType.Int32;
        Level = LevelOfMeasurement.Nominal;
        Logical = LogicalType.Enumerated;
        Categories = [falseSpelling, trueSpelling];
        CategoryLabels = [BooleanLabel(falseSpelling), BooleanLabel(trueSpelling)];
        Dictionary<string, int> accepted = new(StringComparer.OrdinalIgnoreCase);
        // TryAdd keeps the first code for a spelling, so the table stays stable if a spelling were
        // listed twice.
        foreach (var (truth, falsehood) in new[] { ("true", "false"), ("t", "f"), ("yes", "no"), ("y", "n") })
        {
            accepted.TryAdd(falsehood, 0);
            accepted.TryAdd(truth, 1);
        }

        CategoryCodes = accepted;
        FormatDescription = $"Codes 0 = {CategoryLabels[0]}, 1 = {CategoryLabels[1]}";
    }

    private static string BooleanLabel(string spelling)
    {
        return spelling.ToLowerInvariant() switch
        {
            "true" or "t" => "True",
            "false" or "f" => "False",
            "yes" or "y" => "Yes",
            "no" or "n" => "No",
            _ => spelling,
        };
    }

    private void BecomeCategorical(bool explicitChoice)
    {
        CsvColumnEvidence evidence = Evidence;

        // A selected category column whose values are all whole numbers keeps
        // those numbers as codes carrying their own text as value labels.
        bool numericCodes = evidence.Point.IntegerParsedCount == evidence.NonMissingCount
            && evidence.NonMissingCount > 0
            && !evidence.Point.HasLeadingZero;
        if (numericCodes && explicitChoice)
        {
            // When the numbers cannot be coded, the values are still
            // integers, so integer storage without labels is used.
            if (TryBecomeCodedIntegers())
            {
                return;
            }

            // Falls back to plain integers, then overrides the kind so the choice still shows as
            // categorical, with no value labels.
            BecomeInteger(explicitChoice: false);
            Kind = CsvColumnKind.Categorical;
            Level = LevelOfMeasurement.Nominal;
            FormatDescription = "Integer codes without labels";
            return;
        }

        if (evidence.DistinctCapped || evidence.DistinctValues is null || evidence.DistinctCount == 0)
        {
            throw new InvalidDataFileException($"Column '{Name}' has too many distinct values to be coded.");
        }

        // Codes run from 1 in the order the ordering returns, not in file order.
        CsvCategoryOrder order = CsvCategoryOrdering.Order(evidence.DistinctValues);
        Dictionary<string, int> codes = new(StringComparer.Ordinal);
        for (int index = 0; index < order.Ordered.Count; index++)
        {
            codes[order.Ordered[index]] = index + 1;
        }

        Kind = CsvColumnKind.Categorical;
        StorageType = DataType.Int32;
        Level = order.IsOrdinal ? LevelOfMeasurement.Ordinal : LevelOfMeasurement.Nominal;
        Logical = LogicalType.Enumerated;
        // Codes follow the order the labels naturally take, so class intervals
        // and questionnaire options keep their sense.
        Categories = order.Ordered;
        CategoryLabels = order.Ordered;
        CategoryCodes = codes;
        ScaleName = order.ScaleName;
        FormatDescription = order.IsOrdinal
            ? $"{order.Ordered.Count} ordered labels ({order.ScaleName})"
            : $"{order.Ordered.Count} labels";
    }

    /// <summary>
    /// Codes the column as its own whole numbers, each carrying its written
    /// spelling as a value label. Returns false when the distinct values are
    /// not known or do not all fit in 32 bits.
    /// </summary>
    private bool TryBecomeCodedIntegers()
    {
        CsvColumnEvidence evidence = Evidence;
        if (evidence.DistinctCapped || evidence.DistinctValues is null || evidence.DistinctCount == 0)
        {
            return false;
        }

        Dictionary<string, int> codes = new(StringComparer.Ordinal);
        // Sorted by code so Categories come out in numeric order; when two spellings such as "1"
        // and "+1" share a code, only the first spelling becomes the label.
        SortedDictionary<int, string> spellings = new();
        foreach (string spelling in evidence.DistinctValues)
        {
            // Parses with point style whatever the detected style was, which matches the
            // point-only check in BecomeCategorical.
            if (!CsvNumberParser.TryParseInt64(spelling, CsvDecimalStyle.Point, out long value)
                || value < int.MinValue
                || value > int.MaxValue)
            {
                return false;
            }

            int code = (int)value;
            codes[spelling] = code;
            spellings.TryAdd(code, spelling);
        }

        Kind = CsvColumnKind.Categorical;
        StorageType = DataType.Int32;
        DecimalStyle = CsvDecimalStyle.Point;
        Level = LevelOfMeasurement.Nominal;
        Logical = LogicalType.Enumerated;
        Categories = spellings.Values.ToArray();
        CategoryLabels = Categories;
        CategoryCodes = codes;
        FormatDescription = $"{spellings.Count} labels, the numbers as codes";
        return true;
    }

    private void BecomeIdentifier()
    {
        CsvColumnEvidence evidence = Evidence;
        Kind = CsvColumnKind.Identifier;
        IsIdentifier = true;
        Level = LevelOfMeasurement.Nominal;

        if (evidence.AllUuid)
        {
            StorageType = DataType.Uuid;
            FormatDescription = "Identifier (uuid)";
            return;
        }

        // Leading zeros identify something other than the number - keep the
        // text, just as plain detection does for a leading-zero column.
        if (ChooseIntegerStyle() is { } style
            && style.IntegerParsedCount == evidence.NonMissingCount
            && !style.HasLeadingZero
            && style.Minimum >= long.MinValue
            && style.Maximum <= long.MaxValue)
        {
            DecimalStyle = style.Style;
            StorageType = style.Minimum >= int.MinValue && style.Maximum <= int.MaxValue ? DataType.Int32 : DataType.Int64;
            Logical = LogicalType.Number;
            FormatDescription = "Identifier (integer)";
            return;
        }

        StorageType = DataType.String;
        Logical = LogicalType.String;
        FormatDescription = "Identifier (text)";
    }

    private string ExampleSuffix()
    {
        // The examples come from numeric parsing, so the same examples appear in integer, number,
        // date and yes/no messages.
        return Evidence.NumericFailureExamples.Count == 0
            ? string.Empty
            : " (for example '" + string.Join("', '", Evidence.NumericFailureExamples) + "')";
    }

    public override string ToString()
    {
        return $"{Name}: {Kind} as {StorageType}"
               + (Level is null ? string.Empty : ", " + Level)
               + (IsIdentifier ? ", identifier" : string.Empty);
    }
}
