namespace Renbetra.Figures.Rendering;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Quantile charts, together with the left-axis, bottom-axis and legend helpers
/// that the chart renderers share.
/// </summary>
public sealed partial class FigureRenderer
{
    private static string DecileShare(PlotBox ctx, QuantileResult d)
    {
        var deciles = d.OverallDeciles;
        if (deciles.Length == 0) return CenterNote(ctx, "No data");
        var valueLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "value" : d.ValueLabel;
        // The 18% headroom leaves room above the tallest bar for the dashed equal-share label. A
        // top decile of 30% gives an axis maximum of 35.4 before the ticks round it.
        var max = deciles.Max() * 1.18;
        var ticks = Svg.Ticks(0, max, 5);
        var top = ticks[^1];
        // Maps a percentage to a y coordinate, with 0 at the bottom edge Y1 and the top tick at
        // Y0. It reads top when called, so the guard on the next line still applies to every use
        // below.
        double Sc(double v) => ctx.Y1 - (v / top) * (ctx.Y1 - ctx.Y0);
        if (top <= 0) top = 1;
        var sb = new StringBuilder();
        foreach (var t in ticks)
        {
            sb.Append(Svg.Line(ctx.X0, Sc(t), ctx.X1, Sc(t), "#d6dfe9", 1));
            sb.Append(Svg.Text(ctx.X0 - 8, Sc(t) + 3.5, $"{Svg.Fmt(t, 0)}%", 10.5, 400, "#9aa3ad", "end"));
        }
        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, "#cdd3da", 1));
        var slot = (ctx.X1 - ctx.X0) / 10.0;
        // Expects at least ten entries in OverallDeciles, and only the first ten are drawn. The
        // plot width is split into ten equal slots.
        for (var i = 0; i < 10; i++)
        {
            var v = deciles[i];
            var x = ctx.X0 + i * slot;
            // Each bar fills 62% of its slot and is centred in it, so 19% of the slot is left
            // empty on each side.
            var w = slot * 0.62;
            var bx = x + (slot - w) / 2.0;
            sb.Append(Svg.Rect(bx, Sc(v), w, ctx.Y1 - Sc(v), Svg.Pal[0], 2));
            sb.Append(Svg.Text(x + slot / 2.0, ctx.Y1 + 15, "D" + (i + 1), 10, 400, "#5b6573", "middle"));
        }
        // With ten deciles, an equal distribution gives each one 10%, so the reference line sits
        // at 10 on the percentage axis.
        var eqY = Sc(10);
        sb.Append(Svg.Line(ctx.X0, eqY, ctx.X1, eqY, "#9aa7b4", 1.4, "5 4"));
        sb.Append(Svg.Text(ctx.X1, eqY - 5, "equal share (10%)", 10, 400, "#9aa3ad", "end"));
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2, ctx.Y1 + 32, $"Share of total {valueLabel.ToLowerInvariant()} by decile"));
        return sb.ToString();
    }

    private static string QuantileCompare(PlotBox ctx, QuantileResult d)
    {
        var groups = d.Groups;
        if (groups.Count == 0) return CenterNote(ctx, "No data");
        var groupLabel = string.IsNullOrWhiteSpace(d.GroupLabel) ? "group" : d.GroupLabel;
        var valueLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "Value" : d.ValueLabel;
        // Pads the range by 2 value units on each side, so the P10 and P90 markers at the extremes
        // are not drawn on the plot edge.
        var lo = groups.Min(x => x.P10) - 2.0;
        var hi = groups.Max(x => x.P90) + 2.0;
        // When every P10 and P90 collapses to a single value, this widens the range so the scale
        // never divides by zero.
        if (hi <= lo) hi = lo + 1;
        // The last 50 px of the plot width are kept free for the right margin and the legend.
        double Scx(double v) => ctx.X0 + ((v - lo) / (hi - lo)) * (ctx.X1 - ctx.X0 - 50);
        var sb = new StringBuilder();
        foreach (var t in Svg.TicksWithin(lo, hi, 5))
        {
            sb.Append(Svg.Line(Scx(t), ctx.Y0, Scx(t), ctx.Y1, "#d6dfe9", 1));
            sb.Append(Svg.Text(Scx(t), ctx.Y1 + 15, Svg.Fmt(t, 0), 10.5, 400, "#9aa3ad", "middle"));
        }
        var rowH = (ctx.Y1 - ctx.Y0) / groups.Count;
        for (var i = 0; i < groups.Count; i++)
        {
            var g = groups[i];
            var y = ctx.Y0 + i * rowH + rowH / 2;
            sb.Append(Svg.Line(Scx(g.P10), y, Scx(g.P90), y, "#c4ccd4", 3));
            sb.Append(Svg.Circle(Scx(g.P10), y, 4.5, "#fff", Svg.Pal[5], 2.4));
            sb.Append(Svg.Circle(Scx(g.P90), y, 4.5, "#fff", Svg.Pal[1], 2.4));
            sb.Append(Svg.Circle(Scx(g.P50), y, 5, Svg.Pal[0], null, 1));
            sb.Append(Svg.Text(ctx.X0 - 8, y + 4, LeftLabel(ctx, g.Label), LabelSize, 400, "#5b6573", "end"));
        }
        sb.Append(LegendTopRight(ctx, new[] { ("P10", Svg.Pal[5]), ("Median", Svg.Pal[0]), ("P90", Svg.Pal[1]) }));
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2, ctx.Y1 + 32, $"{valueLabel} distribution (P10-P90) by {groupLabel}"));
        return sb.ToString();
    }

    private static string PRatio(PlotBox ctx, QuantileResult d)
    {
        if (d.Groups.Count == 0) return CenterNote(ctx, "No data");
        var groupLabel = string.IsNullOrWhiteSpace(d.GroupLabel) ? "group" : d.GroupLabel;
        var valueLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "Value" : d.ValueLabel;
        // Rows with a finite P90/P10 come first, sorted by descending ratio. Non-finite rows sink
        // to the bottom and keep their original order.
        var rows = d.Groups.Select(g => (Label: g.Label, Mid: g.R9010, Tail: g.R9050))
            .OrderBy(x => double.IsFinite(x.Mid) ? 0 : 1).ThenByDescending(x => x.Mid).ToList();
        // DefaultIfEmpty stops Max from throwing when every ratio is non-finite. In that case max
        // stays 0 and is then forced to 1.
        var max = rows.SelectMany(x => new[] { x.Mid, x.Tail }).Where(double.IsFinite).DefaultIfEmpty(0).Max() * 1.16;
        // Leaves 56 px at the right for the value labels drawn after each bar.
        double Scx(double v) => ctx.X0 + (v / max) * (ctx.X1 - ctx.X0 - 56);
        if (max <= 0) max = 1;
        var sb = new StringBuilder();
        foreach (var t in Svg.TicksWithin(0, max, 5))
        {
            sb.Append(Svg.Line(Scx(t), ctx.Y0, Scx(t), ctx.Y1, "#d6dfe9", 1));
            sb.Append(Svg.Text(Scx(t), ctx.Y1 + 15, Svg.Fmt(t, 1) + "×", 10.5, 400, "#9aa3ad", "middle"));
        }
        var rowH = (ctx.Y1 - ctx.Y0) / rows.Count;
        for (var i = 0; i < rows.Count; i++)
        {
            var (label, mid, tail) = rows[i];
            var yc = ctx.Y0 + i * rowH + rowH / 2;
            // Each bar is 26% of the row height, capped at 11 px. A 30 px row gets bars of 7.8 px.
            var barH = Math.Min(11, rowH * 0.26);
            // The two bars sit above and below the row centre with a 2 px gap. A missing ratio is
            // shown as a dash instead of a bar.
            if (double.IsFinite(mid))
            {
                sb.Append(Svg.Rect(ctx.X0, yc - barH - 2, Scx(mid) - ctx.X0, barH, Svg.Pal[0], 2));
                sb.Append(Svg.Text(Scx(mid) + 7, yc - barH / 2 - 1, Svg.Fmt(mid, 1) + "×", 9.5, 700, Svg.Pal[0]));
            }
            else sb.Append(Svg.Text(ctx.X0 + 7, yc - barH / 2 - 1, "–", 9.5, 700, "#9aa3ad"));
            if (double.IsFinite(tail))
            {
                sb.Append(Svg.Rect(ctx.X0, yc + 2, Scx(tail) - ctx.X0, barH, Svg.Pal[3], 2));
                sb.Append(Svg.Text(Scx(tail) + 7, yc + barH / 2 + 4, Svg.Fmt(tail, 1) + "×", 9.5, 700, Svg.Pal[3]));
            }
            else sb.Append(Svg.Text(ctx.X0 + 7, yc + barH / 2 + 4, "–", 9.5, 700, "#9aa3ad"));
            sb.Append(Svg.Text(ctx.X0 - 8, yc + 3, LeftLabel(ctx, label), LabelSize, 400, "#5b6573", "end"));
        }
        sb.Append(LegendTopRight(ctx, new[] { ("P90/P10", Svg.Pal[0]), ("P90/P50", Svg.Pal[3]) }));
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2, ctx.Y1 + 32, $"{valueLabel} percentile ratios by {groupLabel}"));
        return sb.ToString();
    }

    /// <summary>Width every row label for a chart may render into, in pixels.</summary>
    private static double LeftLabelWidth(PlotBox ctx) => Math.Max(24.0, ctx.X0 - 8.0 - 30.0);

    /// <summary>
    /// Left-axis label for horizontal-bar charts. The available width is fixed by the
    /// plot gutter, so a long label needs truncating rather than choosing a new box.
    /// </summary>
    private static string LeftLabel(PlotBox ctx, string label, int weight = 400)
        => FigureLayout.Fit(label, LeftLabelWidth(ctx), LabelSize, weight);

    /// <summary>
    /// The row labels a chart draws along its left axis, plus the font weight they are
    /// drawn in.
    /// </summary>
    private static (List<string> Labels, int Weight) LeftLabels(string type, FigureComputeResult? data)
    {
        var empty = new List<string>();
        if (data is null) return (empty, 400);
        switch (type)
        {
            case "bars":
            case "bars-grouped":
            case "bars-stacked":
                return (data.Cube?.Cats ?? empty, 400);
            case "heatmap":
                return (data.Heat?.RowLabels ?? empty, 400);
            case "corr-matrix":
                return (data.MultiVar?.Labels ?? empty, 600);
            case "loadings":
                return (data.Pca?.VarLabels.ToList() ?? empty, 400);
            case "ridgeline":
                return (data.Distribution?.Groups.Select(g => g.Label).ToList() ?? empty, 600);
            case "flow-matrix":
            case "sankey":
            case "transition":
                // Among the network charts, only sankey draws its source labels bold.
                return (data.Network?.Sources ?? empty, type == "sankey" ? 600 : 400);
            case "ci":
                return (data.Summary?.Groups.Select(g => g.Label).ToList() ?? empty, 600);
            case "forest":
                // Labels come from the same filtered term list the forest chart draws, so
                // intercept rows are left out here as well.
                return (data.Regression is null ? empty
                    : ForestTerms(data.Regression).Select(t => t.Name).ToList(), 600);
            case "gini-bars":
                return (data.Concentration?.Groups.Select(g => g.Label).ToList() ?? empty, 400);
            case "p-ratio":
            case "quantile-compare":
                return (data.Quantiles?.Groups.Select(g => g.Label).ToList() ?? empty, 400);
            case "cagr-arrow":
                return (data.Trend?.Series.Select(s => s.Label).ToList() ?? empty, 400);
            case "bullet":
            case "range":
            case "arrow":
                return (data.Compare?.Items.Select(i => i.Label).ToList() ?? empty, 400);
        }
        return (empty, 400);
    }

    /// <summary>The legend entries a chart draws, in drawing order.</summary>
    private static List<(string Label, string Colour)> LegendItems(string type, FigureComputeResult? data)
    {
        var items = new List<(string Label, string Colour)>();
        if (data is null) return items;
        // Family-level entries are added first and type-specific entries are appended after them.
        // A type that matches both gets both sets, in that order.
        var family = FigureTypes.FamilyOf(type);
        switch (family)
        {
            case "column":
            case "bar":
                var cube = data.Cube;
                // Single-series cubes, and bar types that resolve to the single variant, draw no
                // legend.
                if (cube is not null && !cube.Single && BarVariant(type, cube) != "single") Palette(cube.Series, items);
                break;
            case "line":
                // line-multiples labels each small panel directly, so it has no shared legend.
                if (type == "line-multiples") break;
                var line = data.Cube;
                // A line chart gets a legend only when it has more than one series.
                if (line?.Series is { Count: > 1 }) Palette(line.Series, items);
                break;
            case "point":
                if (data.Scatter is not null) Palette(ScatterGroups(data.Scatter), items);
                break;
        }
        switch (type)
        {
            case "cagr-arrow":
                if (data.Trend is not null)
                {
                    // Uses the first and last time labels when there are any, and falls back to
                    // Start and End otherwise.
                    items.Add((data.Trend.TimeLabels.Count > 0 ? data.Trend.TimeLabels[0] : "Start", "#9aa7b4"));
                    items.Add((data.Trend.TimeLabels.Count > 0 ? data.Trend.TimeLabels[^1] : "End", Svg.Pal[2]));
                }
                break;
            case "ma":
                var trend = data.Trend;
                if (trend?.Series is { Count: > 0 })
                {
                    var valueLabel = !string.IsNullOrWhiteSpace(trend.Series[0].Label) ? trend.Series[0].Label
                        : string.IsNullOrWhiteSpace(trend.ValueLabel) ? "Value" : trend.ValueLabel;
                    items.Add((valueLabel, Svg.Pal[0]));
                    items.Add(("Moving average", Svg.Pal[1]));
                }
                break;
            case "quantile-compare":
                items.Add(("P10", Svg.Pal[5]));
                items.Add(("Median", Svg.Pal[0]));
                items.Add(("P90", Svg.Pal[1]));
                break;
            case "p-ratio":
                items.Add(("P90/P10", Svg.Pal[0]));
                items.Add(("P90/P50", Svg.Pal[3]));
                break;
            case "cluster-scatter":
                if (data.Cluster is not null)
                    for (var c = 0; c < data.Cluster.K; c++) items.Add(($"Cluster {c + 1}", Svg.Pal[c % Svg.Pal.Length]));
                break;
            case "pca-biplot":
                if (data.Pca is not null) Palette(data.Pca.Groups, items);
                break;
            case "range":
            case "arrow":
                if (data.Compare is not null)
                {
                    var isArrow = type == "arrow";
                    items.Add((data.Compare.StartLabel ?? "Start", isArrow ? "#9aa7b4" : Svg.Pal[5]));
                    items.Add((data.Compare.EndLabel ?? "End", isArrow ? Svg.Pal[2] : Svg.Pal[0]));
                }
                break;
        }
        return items;
    }

    private static void Palette(IReadOnlyList<string> labels, List<(string, string)> items)
    {
        // Colours are assigned by index and wrap around, so once there are more labels than
        // palette colours, entries repeat colours.
        for (var i = 0; i < labels.Count; i++) items.Add((labels[i], Svg.Pal[i % Svg.Pal.Length]));
    }

    private static string BarVariant(string type, CubeResult d)
    {
        // Checks stacked first, so a type name containing both words is treated as stacked.
        var variant = type.Contains("stacked", StringComparison.Ordinal) || type == "likert" ? "stacked"
            : type.Contains("grouped", StringComparison.Ordinal) ? "grouped" : "single";
        // A single-series cube always draws as single, whatever the type name asks for.
        return d.Single && variant != "single" ? "single" : variant;
    }

    private static List<string> ScatterGroups(ScatterResult d)
    {
        var groups = new List<string>();
        // Groups are listed in the order they first appear. Points with no group are left out, and
        // duplicates are added only once.
        foreach (var p in d.Points) if (p.Group is not null && !groups.Contains(p.Group)) groups.Add(p.Group);
        return groups;
    }

    private static List<RegressionTerm> ForestTerms(RegressionResult d)
    {
        var terms = new List<RegressionTerm>();
        foreach (var t in d.Terms)
        {
            var key = t.Name.Trim().ToLowerInvariant();
            // Matching is case-insensitive and ignores surrounding whitespace.
            if (key is not ("(intercept)" or "intercept" or "const" or "_cons")) terms.Add(t);
        }
        // If every term is an intercept, all terms are returned rather than an empty list.
        return terms.Count == 0 ? new List<RegressionTerm>(d.Terms) : terms;
    }

    /// <summary>
    /// The labels a chart puts along its bottom axis, whether they are slot-aligned
    /// (spanning rather than centred), and how much of the plot width is taken by
    /// something other than the labels themselves.
    ///
    /// The gutter is the part that would otherwise be measured while the chart is drawn:
    /// the trend chart stacks its series labels at each end, so the axis fills whatever
    /// width is left once they are allowed for. Resolving it here means the size the
    /// chart is drawn to can be decided before any text is measured.
    /// </summary>
    private static (List<string> Labels, bool Spanning, double Gutter) BottomAxisLabels(string type, FigureComputeResult? data)
    {
        var empty = new List<string>();
        if (data is null) return (empty, false, 0);
        switch (FigureTypes.FamilyOf(type))
        {
            case "column":
                return (data.Cube?.Cats ?? empty, false, 0);
            case "line":
                // line-multiples has no shared bottom axis, so it returns no labels.
                if (type == "line-multiples") return (empty, true, 0);
                var line = data.Cube;
                return (line?.Cats ?? empty, true, 0);
        }
        switch (type)
        {
            case "likert": return (data.Cube?.Cats ?? empty, false, 0);
            case "boxplot":
            case "violin": return (data.Distribution?.Groups.Select(g => g.Label).ToList() ?? empty, false, 0);
            case "indexed":
            // The trend gutter is taken off the plot width so that the time labels fit between the
            // bubbles stacked at each end.
            case "trend-multi": return (data.Trend?.TimeLabels ?? empty, true, data.Trend is null ? 0 : TrendGutter(data.Trend));
            case "dendrogram":
                var leaves = new List<string>();
                if (data.Dendrogram?.Root is not null) CollectLeaves(data.Dendrogram.Root, leaves);
                // Dendrogram leaves sit at slot edges, with a fixed 96 px gutter.
                return (leaves, true, 96);
        }
        return (empty, false, 0);
    }

    /// <summary>
    /// How much horizontal room the trend chart's bottom bubbles take up: the widest of
    /// their labels plus the largest bubble, both of which it pulls in to the plot edge.
    /// </summary>
    private static double TrendGutter(TrendResult d)
    {
        const double markSize = 10.5;
        var width = 0.0;
        foreach (var s in d.Series) width = Math.Max(width, FigureLayout.TextWidth(s.Label, markSize, 700));
        // The gutter is clamped to 58 to 170 px. For example, a 40 px label plus the bubble radius
        // still reserves at least 58 px.
        return Math.Clamp(width + BubbleMaxRadius, 58.0, 170.0);
    }

    private static void CollectLeaves(DendroNode node, List<string> leaves)
    {
        // A node with no left child counts as a leaf. A leaf with no label contributes an empty
        // string, which keeps the slot count equal to the number of leaves.
        if (node.Left is null) { leaves.Add(node.Label ?? ""); return; }
        // Walks left before right, so the leaves come out in left-to-right drawing order.
        CollectLeaves(node.Left, leaves);
        if (node.Right is not null) CollectLeaves(node.Right, leaves);
    }

    /// <summary>
    /// Plans a chart's category axis before it is drawn. The slot comes from the plot
    /// width the gutter leaves over, which is fixed before any text is measured, so
    /// choosing the axis band and size here draws the same labels the chart does.
    /// </summary>
    private static FigureLayout.CategoryAxisPlan? PlanBottomAxis(string type, FigureComputeResult? data, double plotWidth)
    {
        var (labels, spanning, gutter) = BottomAxisLabels(type, data);
        if (labels.Count == 0) return null;
        // Clamping to 1 px keeps the slot positive even when the gutter is wider than the plot.
        return FigureLayout.PlanCategoryAxis(labels, SlotWidth(Math.Max(1, plotWidth - gutter), labels.Count, spanning), LabelSize);
    }

    private static double SlotWidth(double width, int count, bool spanning)
    {
        // Centred labels each own a full slot. Spanning labels sit on slot edges, so n labels span
        // n−1 gaps. At 400 px with 5 labels, the slot is 80 px centred and 100 px spanning.
        if (!spanning) return width / Math.Max(1, count);
        return count > 1 ? width / (count - 1) : width;
    }

    /// <summary>
    /// Draws the category axis at <paramref name="axisY"/>. Labels are planned by
    /// <see cref="FigureLayout" /> to fit the slot each one is given.
    /// </summary>
    private static string CategoryAxis(PlotBox ctx, IReadOnlyList<string> labels, bool spanning, Func<int, double> xOf, double axisY)
    {
        var width = ctx.X1 - ctx.X0;
        // Plans with the same SlotWidth rule as PlanBottomAxis, so the drawn labels match the
        // pre-planned ones. Drawn labels are kept between x = 8 and W−12.
        return FigureLayout.DrawCategoryAxis(FigureLayout.PlanCategoryAxis(labels, SlotWidth(width, labels.Count, spanning), LabelSize), xOf, axisY, 8, ctx.W - 12);
    }

    /// <summary>
    /// Bottom caption centred on <paramref name="centerX"/>, shrunk if needed so it stays
    /// inside the plot area. The caller centres it within the plot gutter, but a wide
    /// caption (a long bar-chart value label with no category labels) must not run past
    /// either edge of the graphic.
    /// </summary>
    private static string BottomCaption(PlotBox ctx, double centerX, double y, string text, double size = 11, string? fill = null)
    {
        // Allows twice the distance to the nearer graphic edge, with an 8 px margin, capped at the
        // full width less 16. With W = 600 and centerX = 250, the room is 484 px.
        var room = Math.Min(2.0 * Math.Min(centerX - 8, ctx.W - 8 - centerX), ctx.W - 16);
        return Svg.Text(centerX, y, FigureLayout.Fit(text, room, size), size, 400, fill ?? "#5b6573", "middle");
    }

    /// <summary>
    /// Places a legend just above the plot's right edge. The entry rows are raised by the
    /// radius of the largest mark, so no entry can sit on top of a mark at that edge.
    /// </summary>
    private static string LegendTopRight(PlotBox ctx, IReadOnlyList<(string Label, string Colour)> items)
    {
        if (items.Count == 0) return string.Empty;
        var (content, width, rows) = FigureLayout.LegendBlock(items, ctx.X1 - ctx.X0, LabelSize);
        // Each extra legend row lifts the block by another 16 px, so the last row stays above the
        // plot top.
        var y = ctx.Y0 - BubbleMaxRadius - (rows - 1) * 16;
        var sb = new StringBuilder();
        // The block is right-aligned to the plot's right edge by shifting it left by its own
        // measured width.
        sb.Append("<g transform=\"translate(").Append(Svg.N(ctx.X1 - width)).Append(',').Append(Svg.N(y)).Append(")\">")
            .Append(content).Append("</g>");
        return sb.ToString();
    }
}
