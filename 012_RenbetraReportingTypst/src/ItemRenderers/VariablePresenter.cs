/*
 * Turns a variable and its computed statistics into display text for the Typst report renderers.
 * TypeLabel builds a type line from the first representation that names a type, then adds any
 * weight, temporal or geographic tags. StatisticCulture picks the culture that callers pass into
 * the formatting and builder methods, so one culture can be applied across a whole table.
 * BuildFrequencyRows and BuildStatPairs turn a VariableStatistic into rows for TypstWriter. They
 * format category codes with FormatCategoryValue and summary numbers with FormatStatistic.
 */
using System.Globalization;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Shared variable type label, number formatting, and frequency/stat builders used by detail and summary variable renderers.
/// </summary>
public static class VariablePresenter
{
    public static string TypeLabel(Variable variable)
    {
        // The numeric type wins over the date-time type, and the representation enum name is the
        // last resort. The numeric case reads as the localized Numeric word with the type in
        // parentheses.
        var typeStr = !CodeValue.IsNullOrWhiteSpace(variable.NumericRepresentation?.NumericType)
            ? ReportingStrings.Numeric + " (" + variable.NumericRepresentation!.NumericType!.Value + ")"
            : !CodeValue.IsNullOrWhiteSpace(variable.DateTimeRepresentation?.DateTimeType)
                ? variable.DateTimeRepresentation!.DateTimeType!.Value
                : variable.RepresentationType.ToString();

        if (variable.IsTemporal
            || variable.IsGeographic
            || variable.IsWeight
            || (variable.NumericRepresentation?.IsWeight ?? false))
        {
            var tags = new List<string>();
            // Weight can be flagged either on the variable or on its numeric representation. Tags
            // are joined in a fixed order, so a weight variable that is also temporal ends in ",
            // Weight, Temporal", using the localized words.
            if (variable.IsWeight || (variable.NumericRepresentation?.IsWeight ?? false))
            {
                tags.Add(ReportingStrings.Weight);
            }

            if (variable.IsTemporal)
            {
                tags.Add(ReportingStrings.Temporal);
            }

            if (variable.IsGeographic)
            {
                tags.Add(ReportingStrings.Geographic);
            }

            typeStr += ", " + string.Join(", ", tags);
        }

        return typeStr;
    }

    public static CultureInfo StatisticCulture()
    {
        // Falls back to the invariant culture when the current multilingual culture name cannot be
        // parsed.
        if (!CultureInfoParser.TryParse(MultilingualString.CurrentCulture, out var culture))
        {
            culture = CultureInfo.InvariantCulture;
        }

        return culture;
    }

    public static string FormatStatistic(double number, Variable? variable, int decimalPositions, CultureInfo culture)
    {
        if (variable != null)
        {
            // SPSS N formats are zero-padded to the stored width: with spss:width 3 the pattern
            // becomes {0:000.#,#} and 7 prints as 007. Without a parseable width the general path
            // below is used.
            var spsFormat = variable.GetUserAttribute("spss:formatType")?.Value;
            if (spsFormat == "SPSS_FMT_N")
            {
                if (int.TryParse(variable.GetUserAttribute("spss:width")?.Value, out var strWidth))
                {
                    var str = new string('0', strWidth);
                    return string.Format(culture, "{0:" + str + ".#,#}", number);
                }
            }
        }

        // With decimalPositions 2 the pattern is {0:#,0.##}, so 1234.5 prints as 1,234.5 under the
        // invariant culture and trailing zeros are dropped. A measurement unit of year, in any
        // letter case, replaces this with a plain rounded integer with no group separator.
        var decStr = "{0:#,0." + new string('#', decimalPositions) + "}";
        if (variable != null && string.Compare(variable.MeasurementUnit, "year", StringComparison.OrdinalIgnoreCase) == 0)
        {
            decStr = "{0:0}";
        }

        var ret = string.Format(culture, decStr, number);
        var sep = culture.NumberFormat.NumberDecimalSeparator;
        var idx = ret.IndexOf(sep, StringComparison.Ordinal);
        // Very small fractions switch to scientific notation when the printed fraction has five or
        // more digits and begins with three zeros. With six decimal places, 0.000012 first prints
        // as 0.000012; its fraction is 000012, so the result becomes 1.2E-5.
        if (idx >= 0 && !ret.EndsWith(sep, StringComparison.Ordinal))
        {
            var rightSide = ret[(idx + 1)..];
            if (rightSide.Length >= 5 && rightSide.StartsWith("000", StringComparison.Ordinal))
            {
                ret = number.ToString("#.##E+0", culture);
            }
        }

        return ret;
    }

    public static string FormatCategoryValue(string? categoryValue, string? numericFormatCode, CultureInfo culture)
    {
        // Category values are parsed with the invariant culture because they are stored as text
        // codes. They are reprinted in the report culture only when a numeric format code exists;
        // otherwise the text passes through unchanged.
        var displayValue = categoryValue;
        if (!string.IsNullOrWhiteSpace(numericFormatCode)
            && decimal.TryParse(categoryValue, NumberStyles.Any, CultureInfo.InvariantCulture, out var nv))
        {
            displayValue = nv.ToString(numericFormatCode, culture);
        }

        // These are two common text forms of double.MinValue. Both are out of range for
        // decimal.TryParse, so they reach this check as raw text and are shown as a single dot.
        if (displayValue == "-1.7976931348623157E+308" || displayValue == "-1.79769313486232E+308")
        {
            displayValue = ".";
        }

        return displayValue!;
    }

    public static FrequencyRows? BuildFrequencyRows(VariableStatistic statistic, CultureInfo culture)
    {
        // Returning null rather than an empty result tells the caller there is no frequency table
        // to draw.
        if (statistic.UnfilteredCategoryStatistics.Count == 0)
        {
            return null;
        }

        var variable = statistic.VariableReference;
        var codeEntities = variable?.GatherAllCodes() ?? new List<Code>();
        var missingValues = variable?.GetAllDefinedMissingValues() ?? new List<string>();
        var formatCode = variable?.GetNumericFormatCode();
        var canPercent = statistic.CanDoPercentage();
        // CanDoPercentage is relied on to mean that Valid and Invalid both have values, and their
        // sum is the percentage base.
        var validInvalid = canPercent ? statistic.Valid!.Value + statistic.Invalid!.Value : 0d;

        var orderedStats = statistic.UnfilteredCategoryStatistics
            .OrderBy(x => x.CategoryValue, new NaturalSortComparer<string>())
            .ToList();

        var rows = new List<TypstWriter.FrequencyRow>();
        // Two passes over the same naturally sorted list put all non-missing categories first and
        // the declared missing values after them, each group keeping its sort order.
        foreach (var missingPass in new[] { false, true })
        {
            foreach (var stat in orderedStats)
            {
                var missing = missingValues.ValueIsInMissing(stat.CategoryValue);
                if (missing != missingPass)
                {
                    continue;
                }

                var displayValue = FormatCategoryValue(stat.CategoryValue, formatCode, culture);
                // Labels are looked up only when the variable has codes, and a value with no
                // matching code gets an empty label.
                var labelText = codeEntities.Count > 0
                    ? stat.CategoryValue.GetLabelForCategoryValue(codeEntities) ?? string.Empty
                    : string.Empty;
                var freq = stat.Frequency;
                // With frequency 25, Valid 90 and Invalid 10 the cell gets 25.0. When percentages
                // are not possible, or the base is zero, the raw frequency goes into the same
                // slot, and HasPercentages tells the reader which one it holds.
                var pct = canPercent && validInvalid > 0 ? freq / validInvalid * 100.0 : freq;
                rows.Add(new TypstWriter.FrequencyRow(
                    displayValue,
                    labelText,
                    freq.ToString("N0", culture),
                    pct,
                    missing));
            }
        }

        return new FrequencyRows(rows, canPercent);
    }

    public static List<TypstWriter.StatPair> BuildStatPairs(
        VariableStatistic statistic,
        int decimalPositions,
        CultureInfo culture)
    {
        var variable = statistic.VariableReference;
        var pairs = new List<TypstWriter.StatPair>();

        // Pairs are added in a fixed order: valid, invalid, minimum, maximum, mean, median,
        // standard deviation, each only when present. The third argument is true only for the
        // mean.
        if (statistic.Valid != null)
        {
            pairs.Add(new TypstWriter.StatPair(ReportingStrings.Valid, statistic.Valid.Value.ToString("N0", culture), false));
        }

        if (statistic.Invalid != null)
        {
            pairs.Add(new TypstWriter.StatPair(ReportingStrings.Invalid, statistic.Invalid.Value.ToString("N0", culture), false));
        }

        if (statistic.Minimum != null)
        {
            pairs.Add(new TypstWriter.StatPair(
                ReportingStrings.Minimum,
                FormatStatistic(statistic.Minimum.Value, variable, decimalPositions, culture),
                false));
        }
        else if (!string.IsNullOrWhiteSpace(statistic.GetUserAttribute("Minimum")?.Value))
        {
            // When no numeric minimum exists, a Minimum user attribute is shown as its raw text
            // without going through FormatStatistic. The maximum below follows the same rule.
            pairs.Add(new TypstWriter.StatPair(ReportingStrings.Minimum, statistic.GetUserAttribute("Minimum")!.Value!, false));
        }

        if (statistic.Maximum != null)
        {
            pairs.Add(new TypstWriter.StatPair(
                ReportingStrings.Maximum,
                FormatStatistic(statistic.Maximum.Value, variable, decimalPositions, culture),
                false));
        }
        else if (!string.IsNullOrWhiteSpace(statistic.GetUserAttribute("Maximum")?.Value))
        {
            pairs.Add(new TypstWriter.StatPair(ReportingStrings.Maximum, statistic.GetUserAttribute("Maximum")!.Value!, false));
        }

        if (statistic.Mean != null)
        {
            pairs.Add(new TypstWriter.StatPair(
                ReportingStrings.Mean,
                FormatStatistic(statistic.Mean.Value, variable, decimalPositions, culture),
                true));
        }

        var median = statistic.Get(SummaryStatisticType.Median);
        if (median != null)
        {
            pairs.Add(new TypstWriter.StatPair(
                ReportingStrings.Median,
                FormatStatistic(median.Value, variable, decimalPositions, culture),
                false));
        }

        if (statistic.StandardDeviation != null)
        {
            pairs.Add(new TypstWriter.StatPair(
                ReportingStrings.StdDev,
                FormatStatistic(statistic.StandardDeviation.Value, variable, decimalPositions, culture),
                false));
        }

        return pairs;
    }

    /// <summary>
    /// Carries the built rows together with a flag saying whether their percentage slot holds real
    /// percentages or raw frequencies.
    /// </summary>
    public sealed class FrequencyRows
    {
        public FrequencyRows(IReadOnlyList<TypstWriter.FrequencyRow> rows, bool hasPercentages)
        {
            Rows = rows;
            HasPercentages = hasPercentages;
        }

        public IReadOnlyList<TypstWriter.FrequencyRow> Rows { get; }

        public bool HasPercentages { get; }
    }
}
