/*
 * Renders a variable's profile tab directly into the render tree, reading everything from the
 * supplied row model. OnParametersSet computes calendar bins and their labels for date-grouped
 * variables, and BuildRenderTree passes them to the histogram. BuildRenderTree picks one chart
 * branch, histogram first, then frequency bars, then missing-only rows. Invalid-category rows
 * follow in the same card, sized against the branch's denominator. The statistics grid,
 * completeness meter and quality badges come next. The frequency and missing-row helpers produce
 * plain records, and one static helper draws each bar.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Helpers;
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// The profile tab: description, a distribution chart - a histogram for
/// continuous variables and a frequency (bar) chart for categoricals - with the
/// invalid values folded into that same chart, plus the summary-statistics grid,
/// the valid-value completeness meter and the quality badges.
/// </summary>
public class VariableProfile : ComponentBase
{
    /// <summary>
    /// Required input that every computed property and the render path read, so it must be set
    /// before the first render.
    /// </summary>
    [Parameter] public required VariableRowModel Row { get; set; }
    /// <summary>
    /// Defaults to true; when false the header omits the edit button entirely.
    /// </summary>
    [Parameter] public bool ShowEdit { get; set; } = true;
    /// <summary>
    /// Raised by the edit button's click; nothing else in the component invokes it.
    /// </summary>
    [Parameter] public EventCallback OnEdit { get; set; }

    /// <summary>
    /// For a temporally-typed variable, the calendar bins the chart groups its
    /// dates into. Null otherwise.
    /// </summary>
    private TemporalBins? _dateBins;
    /// <summary>
    /// One label per date bin, built in bin order and handed to the histogram as its bin labels;
    /// null whenever _dateBins is null.
    /// </summary>
    private IReadOnlyList<string>? _dateBinLabels;

    /// <summary>
    /// Runs on each parameter update, so the bins always match the current Row rather than the one
    /// first rendered.
    /// </summary>
    protected override void OnParametersSet()
    {
        _dateBins = Row.Group == MeasureGroup.Date ? TemporalSummary.ReadBins(Row.Stats) : null;
        // Calls bins.Label for indices 0 to Count-1, so a set of 4 bins yields a list of 4 labels.
        _dateBinLabels = _dateBins is { } bins ? Enumerable.Range(0, bins.Count).Select(bins.Label).ToList() : null;
    }

    /// <summary>
    /// Date-grouped variables take the histogram path even when their measure is not numeric, but
    /// only if a non-empty histogram exists.
    /// </summary>
    private bool ShowHistogram => (MeasureTaxonomy.IsNumeric(Row.Measure) || Row.Group == MeasureGroup.Date)
        && Row.Stats?.Histogram is { Count: > 0 };

    /// <summary>
    /// Requires a strictly positive range; a numeric variable whose minimum equals its maximum
    /// falls through to the plain axis instead.
    /// </summary>
    private bool ShowQuantileStrip => MeasureTaxonomy.IsNumeric(Row.Measure)
        && Row.Stats?.Median is not null
        && Row.Stats.Minimum is not null
        && Row.Stats.Maximum is not null
        && Row.Stats.Maximum > Row.Stats.Minimum;

    private bool ShowFrequency => MeasureTaxonomy.IsCategorical(Row.Measure)
        && Row.Stats?.ValidCategoryStatistics is { Count: > 0 };

    /// <summary>
    /// Checked independently of the charts, so invalid values still get a card when no histogram or
    /// frequency chart applies.
    /// </summary>
    private bool HasMissingFrequencies => Row.InvalidCategories.Count > 0;

    private bool HasDistribution => ShowHistogram || ShowFrequency || HasMissingFrequencies;

    /// <summary>
    /// Date takes precedence, so a date variable is titled "Records over time" even though it also
    /// uses the histogram.
    /// </summary>
    private string DistributionTitle => Row.Group == MeasureGroup.Date ? "Records over time" : ShowFrequency ? "Frequency" : "Distribution";

    private readonly record struct FrequencyRow(string Label, long Count, double Fraction);

    /// <summary>Number of valid plus invalid category observations, the base the frequency share uses.</summary>
    private double CategoricalBase => Row.ValidCategoryTotal + Row.InvalidCategoryTotal;

    /// <summary>Number of non-null numeric observations plus invalid category observations - the base the missing rows use.</summary>
    private double NumericMissingBase => (Row.ValidCount ?? 0) + Row.InvalidCategoryTotal;

    /// <summary>
    /// Builds the valid-category bars; each share divides by valid plus invalid totals, so with 80
    /// valid and 20 invalid observations a category of 40 shows 0.4 and the valid bars sum below 1.
    /// </summary>
    private List<FrequencyRow> FrequencyRows
    {
        get
        {
            var rows = new List<FrequencyRow>();
            var stats = Row.Stats?.ValidCategoryStatistics;
            double total = CategoricalBase;
            // Returns an empty list rather than dividing by a zero or negative base.
            if (stats is null || total <= 0)
            {
                return rows;
            }
            var order = Row.ValueLabelOrder;
            // Maps each notation to its position in the declared value-label order; a repeated
            // notation keeps its last position.
            var rank = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < order.Count; i++)
            {
                rank[order[i]] = i;
            }
            // Declared categories come first in label order, then undeclared ones by ordinal
            // notation; with order ["c","a"] and categories b, a, c the rows come out c, a, b.
            foreach (var category in stats.OrderBy(c => rank.TryGetValue(c.Notation, out int r) ? r : int.MaxValue)
                                          .ThenBy(c => c.Notation, StringComparer.Ordinal))
            {
                rows.Add(new FrequencyRow(Row.CategoryLabel(category.Notation), (long)category.Frequency, category.Frequency / total));
            }
            return rows;
        }
    }

    /// <summary>
    /// Builds the invalid-category rows, largest frequency first, against whichever denominator the
    /// calling branch supplies.
    /// </summary>
    private List<FrequencyRow> MissingRows(double total)
    {
        var rows = new List<FrequencyRow>();
        // A non-positive base becomes 1 to avoid division by zero; each share then equals the raw
        // frequency, and BarWidth caps the bar at full width.
        if (total <= 0)
        {
            total = 1;
        }
        foreach (var missing in Row.InvalidCategories.OrderByDescending(c => c.Frequency))
        {
            rows.Add(new FrequencyRow(Row.MissingCategoryLabel(missing.Notation), (long)missing.Frequency, missing.Frequency / total));
        }
        return rows;
    }

    private readonly record struct QualityBadge(string Text, string Tone);

    /// <summary>
    /// Rebuilt on every read; the render path reads it once into a local.
    /// </summary>
    private List<QualityBadge> Badges
    {
        get
        {
            var badges = new List<QualityBadge>();
            // Both conditions must hold, so a missing fraction alone does not produce a badge.
            if (Row.IsMostlyMissing && Row.MissingFraction is { } missing)
            {
                badges.Add(new QualityBadge($"{StatFormatting.Percent(missing)} missing", "warning"));
            }
            // Flags only magnitudes of at least 1; a skewness of -1.4 gives "Left-skewed" and 0.8
            // gives no badge.
            if (Row.Stats?.Skewness is { } skew && Math.Abs(skew) >= 1)
            {
                badges.Add(new QualityBadge(skew > 0 ? "Right-skewed" : "Left-skewed", "neutral"));
            }
            if (Row.Measure == Measure.Id)
            {
                badges.Add(new QualityBadge("Primary key", "info"));
            }
            return badges;
        }
    }

    /// <summary>
    /// Clamps to 0..1 and formats with invariant culture so the CSS width always uses a dot
    /// separator; 0.5 gives "50%" and 1.7 gives "100%".
    /// </summary>
    private static string BarWidth(double fraction) => (Math.Clamp(fraction, 0, 1) * 100).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// Emits a header, an optional distribution card, then a two-column area with statistics and
    /// valid-value cards. Each call site uses its own constant sequence number, and AddFrequencyRow
    /// keeps a separate range from 200.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vv-profile");

        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "vv-profile-head");
        if (!string.IsNullOrWhiteSpace(Row.Description))
        {
            builder.OpenElement(4, "p");
            builder.AddAttribute(5, "class", "vv-profile-desc");
            builder.AddContent(6, Row.Description);
            builder.CloseElement();
        }
        else
        {
            // Fixed markup placeholder shown when the description is null, empty or whitespace.
            builder.AddMarkupContent(7, "<p class=\"vv-profile-desc vv-profile-desc-empty\">No description. Add one in the metadata editor.</p>");
        }
        if (ShowEdit)
        {
            builder.OpenComponent<FluentButton>(8);
            builder.AddComponentParameter(9, "Appearance", ButtonAppearance.Outline);
            // Wraps OnEdit in a mouse-event callback bound to this component, so the click reaches
            // the parent's handler.
            builder.AddComponentParameter(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnEdit));
            builder.AddComponentParameter(11, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<FluentIcon<Icons.Regular.Size16.Edit>>(12);
                content.AddComponentParameter(13, "Value", new Icons.Regular.Size16.Edit());
                content.AddComponentParameter(14, "Slot", "start");
                content.AddComponentParameter(15, "Color", Color.Neutral);
                content.CloseComponent();
                content.AddMarkupContent(16, " Edit metadata ");
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        if (HasDistribution)
        {
            builder.OpenElement(17, "div");
            builder.AddAttribute(18, "class", "vv-card");
            builder.OpenElement(19, "div");
            builder.AddAttribute(20, "class", "vv-card-title");
            builder.AddContent(21, DistributionTitle);
            builder.CloseElement();

            // Checked first, so the histogram wins over the frequency chart when both conditions
            // would hold.
            if (ShowHistogram)
            {
                // ShowHistogram has already proven Stats non-null with a non-empty histogram.
                var stats = Row.Stats!;
                builder.OpenComponent<Histogram>(22);
                builder.AddComponentParameter(23, "Bins", (IReadOnlyList<double>)stats.Histogram);
                builder.AddComponentParameter(24, "ColorVar", Row.ColorVar);
                builder.AddComponentParameter(25, "Fluid", true);
                builder.AddComponentParameter(26, "Height", 150);
                builder.AddComponentParameter(27, "Minimum", stats.Minimum);
                builder.AddComponentParameter(28, "Maximum", stats.Maximum);
                builder.AddComponentParameter(29, "BinLabels", _dateBinLabels);
                // Hover text counts records for binned dates and values for numeric data.
                builder.AddComponentParameter(30, "CountNoun", _dateBins is null ? "value" : "record");
                builder.CloseComponent();

                // Below the histogram, at most one of the quantile strip, the date axis or the
                // min/mid/max axis is drawn, tried in that order.
                if (ShowQuantileStrip)
                {
                    builder.OpenComponent<BoxQuantileStrip>(31);
                    builder.AddComponentParameter(32, "Stats", stats);
                    builder.AddComponentParameter(33, "ColorVar", Row.ColorVar);
                    builder.CloseComponent();
                }
                else if (_dateBins is { } bins)
                {
                    builder.OpenElement(34, "div");
                    builder.AddAttribute(35, "class", "vv-axis");
                    builder.OpenElement(36, "span");
                    builder.AddContent(37, bins.StartLabel(0));
                    builder.CloseElement();
                    builder.AddMarkupContent(38, " ");
                    builder.OpenElement(39, "span");
                    builder.AddContent(40, bins.EndLabel(bins.Count - 1));
                    builder.CloseElement();
                    builder.CloseElement();

                    // An extra note appears only when DescribeOutside returns text.
                    var note = TemporalSummary.DescribeOutside(stats, bins);
                    if (note is not null)
                    {
                        builder.OpenElement(41, "div");
                        builder.AddAttribute(42, "class", "vv-hist-note");
                        builder.AddContent(43, note);
                        builder.CloseElement();
                    }
                }
                else if (stats.Minimum is { } min && stats.Maximum is { } max)
                {
                    builder.OpenElement(44, "div");
                    builder.AddAttribute(45, "class", "vv-axis");
                    builder.OpenElement(46, "span");
                    builder.AddContent(47, StatFormatting.Number(min));
                    builder.CloseElement();
                    builder.AddMarkupContent(48, " ");
                    builder.OpenElement(49, "span");
                    builder.AddContent(50, StatFormatting.Number((min + max) / 2));
                    builder.CloseElement();
                    builder.AddMarkupContent(51, " ");
                    builder.OpenElement(52, "span");
                    builder.AddContent(53, StatFormatting.Number(max));
                    builder.CloseElement();
                    builder.CloseElement();
                }

                // Missing rows under a histogram use the count of non-null numeric values plus
                // invalid observations; 90 valid and 10 invalid make a missing row of 10 show 0.1.
                if (HasMissingFrequencies)
                {
                    builder.AddMarkupContent(54, "<div class=\"vv-freq-missing-head\">Missing values</div>");
                    builder.OpenElement(55, "div");
                    builder.AddAttribute(56, "class", "vv-freq");
                    foreach (var missing in MissingRows(NumericMissingBase))
                    {
                        AddFrequencyRow(builder, missing, "vv-freq-row vv-freq-row-missing", null);
                    }
                    builder.CloseElement();
                }
            }
            else if (ShowFrequency)
            {
                builder.OpenElement(75, "div");
                builder.AddAttribute(76, "class", "vv-freq");
                foreach (var row in FrequencyRows)
                {
                    // Sets the CSS custom property to the variable's colour for valid bars only;
                    // missing rows pass no style.
                    AddFrequencyRow(builder, row, "vv-freq-row", $"--measure-color: {Row.ColorVar};");
                }
                if (HasMissingFrequencies)
                {
                    builder.AddMarkupContent(96, "<div class=\"vv-freq-missing-head\">Missing</div>");
                    // Uses the same base as the valid bars, so valid and missing shares sit on one
                    // scale within this card.
                    foreach (var missing in MissingRows(CategoricalBase))
                    {
                        AddFrequencyRow(builder, missing, "vv-freq-row vv-freq-row-missing", null);
                    }
                }
                builder.CloseElement();
            }
            else if (HasMissingFrequencies)
            {
                builder.AddMarkupContent(115, "<div class=\"vv-freq-missing-head\">Missing values</div>");
                builder.OpenElement(116, "div");
                builder.AddAttribute(117, "class", "vv-freq");
                foreach (var missing in MissingRows(NumericMissingBase))
                {
                    AddFrequencyRow(builder, missing, "vv-freq-row vv-freq-row-missing", null);
                }
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        builder.OpenElement(136, "div");
        builder.AddAttribute(137, "class", "vv-profile-cols");

        builder.OpenElement(138, "div");
        builder.AddAttribute(139, "class", "vv-card");
        builder.AddMarkupContent(140, "<div class=\"vv-card-title\">Statistics</div>");
        builder.OpenComponent<StatsGrid>(141);
        builder.AddComponentParameter(142, "Row", Row);
        builder.CloseComponent();
        builder.CloseElement();

        builder.OpenElement(144, "div");
        builder.AddAttribute(145, "class", "vv-card");
        builder.AddMarkupContent(146, "<div class=\"vv-card-title\">Valid values</div>");
        builder.OpenComponent<CompletenessMeter>(147);
        builder.AddComponentParameter(148, "Row", Row);
        builder.CloseComponent();
        builder.AddMarkupContent(150, "<div class=\"vv-legend\"><span class=\"vv-legend-item\"><span class=\"vv-legend-dot vv-legend-dot-ok\"></span>Valid</span> <span class=\"vv-legend-item\"><span class=\"vv-legend-dot vv-legend-dot-missing\"></span>Missing</span></div>");
        // Cached because each read of Badges allocates a new list.
        var badges = Badges;
        if (badges.Count > 0)
        {
            builder.OpenElement(151, "div");
            builder.AddAttribute(152, "class", "vv-badges");
            foreach (var badge in badges)
            {
                builder.OpenElement(153, "span");
                // The tone becomes a class suffix, such as "vv-badge vv-badge-warning".
                builder.AddAttribute(154, "class", "vv-badge vv-badge-" + badge.Tone);
                builder.AddContent(155, badge.Text);
                builder.CloseElement();
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>One labelled bar of the frequency chart, with its count and share.</summary>
    private static void AddFrequencyRow(RenderTreeBuilder builder, FrequencyRow row, string rowClass, string? style)
    {
        // Each row holds a label span with the full label as its tooltip, a bar track whose inner
        // span width comes from BarWidth, and the count followed by the share in parentheses.
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", rowClass);
        builder.AddAttribute(202, "style", style);
        builder.OpenElement(203, "span");
        builder.AddAttribute(204, "class", "vv-freq-label");
        builder.AddAttribute(205, "title", row.Label);
        builder.AddContent(206, row.Label);
        builder.CloseElement();
        builder.AddMarkupContent(207, " ");
        builder.OpenElement(208, "span");
        builder.AddAttribute(209, "class", "vv-freq-bar");
        builder.OpenElement(210, "span");
        builder.AddAttribute(211, "style", "width: " + BarWidth(row.Fraction) + ";");
        builder.CloseElement();
        builder.CloseElement();
        builder.AddMarkupContent(212, " ");
        builder.OpenElement(213, "span");
        builder.AddAttribute(214, "class", "vv-freq-count");
        // The count comes from the stored frequency truncated to a whole number, while the share
        // is formatted from the unclamped fraction.
        builder.AddContent(215, StatFormatting.Count(row.Count));
        builder.AddContent(216, " (");
        builder.AddContent(217, StatFormatting.Percent(row.Fraction));
        builder.AddContent(218, ")");
        builder.CloseElement();
        builder.CloseElement();
    }
}
