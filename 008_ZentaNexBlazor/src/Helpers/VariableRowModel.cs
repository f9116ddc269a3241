using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using System.ComponentModel.DataAnnotations;

using EntityHelpers = Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Blazor.Helpers;

/// <summary>
/// A variable row built from a catalog summary and filled in later with the full column and its
/// value labels; Revision rises on every change so views can tell the row has changed.
/// </summary>
public sealed class VariableRowModel
{
    public long Revision { get; private set; }

    public required Guid Id { get; init; }
    public required string Name { get; set; }
    public required string Label { get; set; }
    public Measure Measure { get; init; }
    public int Index { get; init; }
    public long? SummaryValidCount { get; init; }
    public long? SummaryInvalidCount { get; init; }
    public Guid? SummaryValueLabelsSetId { get; init; }
    public EntityResponse? Column { get; private set; }
    public string? Description { get; private set; }
    public SummaryStatistics? Stats { get; private set; }
    public bool FullLoaded { get; private set; }
    public EntityResponse? LabelSet { get; private set; }
    public EntityResponse? MissingLabelSet { get; private set; }
    public IReadOnlyDictionary<string, string>? ValueLabelsByNotation { get; private set; }
    public IReadOnlyDictionary<string, string>? MissingValueLabelsByNotation { get; private set; }
    public bool LabelsLoaded { get; private set; }
    /// <summary>
    /// True only while a label set is attached and the labels for it have not yet been applied.
    /// </summary>
    public bool NeedsLabels => !LabelsLoaded && (LabelSet is not null || MissingLabelSet is not null);

    /// <summary>
    /// A summary-only row: no column, stats or labels yet, so counts fall back to the summary
    /// values until ApplyFullColumn runs.
    /// </summary>
    public static VariableRowModel FromSummary(Renbetra.Catalog.Domain.Entities.DataColumnSummary summary)
    {
        return new VariableRowModel
        {
            Id = summary.Id,
            Name = summary.Name,
            Label = summary.Label ?? string.Empty,
            Measure = summary.Measure,
            Index = summary.Index,
            SummaryValidCount = summary.ValidCount,
            SummaryInvalidCount = summary.InvalidCount,
            SummaryValueLabelsSetId = summary.ValueLabelsSetId,
        };
    }

    /// <summary>
    /// Marks the row fully loaded; once Stats is set, the count properties read from it instead of
    /// the summary counts.
    /// </summary>
    public void ApplyFullColumn(EntityResponse column, EntityResponse? labelSet, MetadataContext context)
    {
        // Revision is bumped before the fields change, so the new state always carries a higher
        // revision than the old one.
        Revision++;
        Column = column;
        Stats = column.GetSummaryStatistics(context);
        // Only the first description language found is kept; with none, Description becomes null.
        Description = column
            .GetAllLangStrings(context, "https://datadocumentation.org/ns/datadoc#description")
            .Values.FirstOrDefault();
        LabelSet = labelSet;
        FullLoaded = true;
    }

    public void RefreshStats(MetadataContext context)
    {
        // Does nothing on a summary-only row, because without a column there is nothing to
        // recompute.
        if (Column is not null)
        {
            Revision++;
            Stats = Column.GetSummaryStatistics(context);
        }
    }

    /// <summary>
    /// Clears the loaded value labels so NeedsLabels turns true again for the new set;
    /// MissingValueLabelsByNotation is left as it was.
    /// </summary>
    public void ReplaceLabelSet(EntityResponse? labelSet)
    {
        Revision++;
        LabelSet = labelSet;
        ValueLabelsByNotation = null;
        LabelsLoaded = false;
    }

    public void ApplyLabels(
        IReadOnlyDictionary<string, string> valueLabels,
        IReadOnlyDictionary<string, string> missingValueLabels)
    {
        // LabelsLoaded is set only after both dictionaries are in place, and Revision is bumped
        // last.
        ValueLabelsByNotation = valueLabels;
        MissingValueLabelsByNotation = missingValueLabels;
        LabelsLoaded = true;
        Revision++;
    }

    // ---- Visual classification -------------------------------------------

    /// <summary>The variable's measure group, e.g. Numeric or Categorical.</summary>
    public MeasureGroup Group => MeasureTaxonomy.Group(Measure);

    /// <summary>
    /// A CSS color variable for the variable's measure family, taken from the
    /// shared <see cref="MeasureVisuals"/> palette.
    /// </summary>
    public string ColorVar => MeasureVisuals.ColorVar(Measure);

    // ---- Summary statistics without a loaded column ----------------------
    //
    // Counts come from the loaded column's statistics when present, otherwise
    // from the catalog summary's ValidCount/InvalidCount.

    /// <summary>The data-file valid count, from the loaded column when
    /// present, otherwise the count summary accessor.</summary>
    public long? ValidCount => Stats?.ValidCount ?? SummaryValidCount;

    /// <summary>The data-file invalid count, from the loaded column when
    /// present, otherwise the count summary accessor.</summary>
    public long? MissingCount => Stats?.InvalidCount ?? SummaryInvalidCount;

    /// <summary>True when there is any statistic to show about the variable.</summary>
    public bool HasStatistics => ValidCount.HasValue || MissingCount.HasValue;

    /// <summary>The total value count (valid + invalid), or <c>null</c> when
    /// neither is known.</summary>
    public long? Total =>
        ValidCount is null && MissingCount is null ? null : (ValidCount ?? 0) + (MissingCount ?? 0);

    /// <summary>The fraction (0–1) of values that are valid, or <c>null</c>
    /// when no count is known.</summary>
    public double? ValidFraction =>
        Total is > 0 ? (double)(ValidCount ?? 0) / Total.Value : null;

    /// <summary>The fraction (0–1) of values that are missing/invalid, or
    /// <c>null</c> when no count is known.</summary>
    public double? MissingFraction =>
        Total is > 0 ? (double)(MissingCount ?? 0) / Total.Value : null;

    /// <summary>True when more than 5% of the values are missing/invalid.</summary>
    public bool IsMostlyMissing => MissingFraction is > 0.05;

    /// <summary>The most frequent valid category, or <c>null</c>.</summary>
    public CategoryStatistic? TopCategory =>
        Stats?.ValidCategoryStatistics
            ?.OrderByDescending(category => category.Frequency)
            .FirstOrDefault();

    /// <summary>
    /// Sum of the valid category frequencies.
    /// </summary>
    public double ValidCategoryTotal =>
        Stats?.ValidCategoryStatistics?.Sum(category => category.Frequency) ?? 0;

    /// <summary>
    /// The invalid (missing-value) category statistics, or empty when none
    /// were summarized.
    /// </summary>
    public IReadOnlyList<CategoryStatistic> InvalidCategories =>
        Stats?.InvalidCategoryStatistics ?? [];

    /// <summary>
    /// Sum of the invalid (missing/administrative) category frequencies.
    /// </summary>
    public double InvalidCategoryTotal =>
        Stats?.InvalidCategoryStatistics?.Sum(category => category.Frequency) ?? 0;

    /// <summary>
    /// The value-label keys in code-list order, or an empty list when the
    /// vocabulary was not loaded.
    /// </summary>
    public IReadOnlyList<string> ValueLabelOrder =>
        ValueLabelsByNotation is { Count: > 0 } labels ? labels.Keys.ToList() : [];

    /// <summary>
    /// The published label for a category notation, falling back to the
    /// notation itself when no label exists.
    /// </summary>
    public string CategoryLabel(string notation) =>
        ValueLabelsByNotation?.TryGetValue(notation, out var label) == true && !string.IsNullOrEmpty(label)
            ? label!
            : notation;

    /// <summary>
    /// The published label for a missing-value code, falling back to the
    /// ordinary value label and then the notation itself.
    /// </summary>
    public string MissingCategoryLabel(string notation)
    {
        // A missing-value label wins over the ordinary label for the same code; an empty label
        // counts as none.
        if (MissingValueLabelsByNotation?.TryGetValue(notation, out var label) == true &&
            !string.IsNullOrEmpty(label))
        {
            return label!;
        }

        return CategoryLabel(notation);
    }

    /// <summary>
    /// A one-line, human-readable statistic appropriate to the variable's
    /// measure family: a mean/range for numeric, the top category for
    /// categorical, a valid/total count otherwise. <c>null</c> when nothing is
    /// known.
    /// </summary>
    public string? KeyStat
    {
        // Example for a categorical variable: top frequency 30 with valid total 90 and invalid
        // total 10 gives a share of 0.3 of all values, missing codes included.
        get
        {
            if (Stats is null)
            {
                return null;
            }

            // A continuous variable: prefer the mean and median, fall back to
            // the range.
            if (MeasureTaxonomy.IsNumeric(Measure))
            {
                // Median is only shown alongside a mean; without a mean the range is used, and a
                // lone median is never shown.
                if (Stats.Mean is { } mean)
                {
                    var summary = $"μ {StatFormatting.Number(mean)}";
                    if (Stats.Median is { } median)
                    {
                        summary += $", med {StatFormatting.Number(median)}";
                    }

                    return summary;
                }

                if (Stats.Minimum is { } min && Stats.Maximum is { } max)
                {
                    return $"{StatFormatting.Number(min)} – {StatFormatting.Number(max)}";
                }

                return null;
            }

            // A categorical / ordinal variable: the modal category and its share.
            if (MeasureTaxonomy.IsCategorical(Measure))
            {
                if (TopCategory is { } top)
                {
                    var denominator = ValidCategoryTotal + InvalidCategoryTotal;
                    // A zero total yields no statistic, so the division below is never by zero.
                    if (denominator > 0)
                    {
                        var share = top.Frequency / denominator;
                        return $"{CategoryLabel(top.Notation)} ({StatFormatting.Percent(share)})";
                    }
                }

                return null;
            }

            // Dates / times: the covered span. Fall back to a record count if
            // explicit date statistics are not present.
            if (Group == MeasureGroup.Date)
            {
                // Temporal bounds come from SummaryStatistics, which has no DateTime
                // accessors, so parse the TemporalMinimum/Maximum strings.
                if (TemporalSummary.TryParse(Stats.TemporalMinimum, out var tempMin) &&
                    TemporalSummary.TryParse(Stats.TemporalMaximum, out var tempMax))
                {
                    // Identical formatted bounds collapse to a single value, so a one-day span
                    // shows one date instead of "d – d".
                    var from = TemporalSummary.Format(tempMin, true);
                    var to = TemporalSummary.Format(tempMax, true);
                    return from == to ? from : $"{from} – {to}";
                }

                return ValidCount is { } validDates ? $"{StatFormatting.Count(validDates)} records" : null;
            }

            return ValidCount is { } valid ? $"{StatFormatting.Count(valid)} values" : null;
        }
    }
}
