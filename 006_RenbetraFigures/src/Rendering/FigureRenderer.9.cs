using System.Globalization;
using System.Text;
using Renbetra.Figures.Models;

namespace Renbetra.Figures.Rendering;

/// <summary>
/// Renders a row of <see cref="FigureComputeResult"/> into SVG: data tables, descriptive stats,
/// ANOVA tables and charts.
/// </summary>
public sealed partial class FigureRenderer
{
    /// <summary>
    /// Horizontal confidence-interval plot of group means — the "error bar" figure of
    /// (weighted) survey reporting. Groups are ordered by mean, and the axis is cropped to the
    /// interval range so tiny effects carry a visible pitch instead of huddling above a zero
    /// baseline.
    /// </summary>
    private string CiPlot(PlotBox ctx, SummaryResult d)
    {
        if (d.Groups.Count == 0)
        {
            return CenterNote(ctx, "No data");
        }

        // Widest interval's edges first, so the axis can be sized before anything is drawn.
        string value = d.MeasureLabel;
        string group = string.IsNullOrEmpty(d.GroupLabel) ? "Group" : d.GroupLabel;
        // Descending by mean, so the largest mean is drawn in the top band.
        List<SummaryGroup> groups = d.Groups.OrderByDescending(g => g.Mean).ToList();
        // Mean is folded in with the interval edges so that a group whose interval is NaN or
        // infinite still leaves its point inside the axis.
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (SummaryGroup g in groups)
        {
            if (g.CiLo < lo)
            {
                lo = g.CiLo;
            }

            if (g.CiHi > hi)
            {
                hi = g.CiHi;
            }

            if (g.Mean < lo)
            {
                lo = g.Mean;
            }

            if (g.Mean > hi)
            {
                hi = g.Mean;
            }
        }

        // Breathing room each side so endpoints sit inside the plot, then ticks spanning
        // that range.
        double pad = (hi - lo) * 0.18;
        // When all values coincide, pad is zero and xmin equals xmax, so the tick helper gets an
        // empty span and Px pins everything to plotX0.
        double xmin = lo - pad;
        double xmax = hi + pad;
        List<double> ticks = Svg.TicksWithin(xmin, xmax, 5);

        double left = ctx.X0, right = ctx.X1, rowTop = ctx.Y0;
        double plotTop = rowTop + AnovaRowHeight;
        double axisBottom = ctx.Y1 - 24;
        double plotX0 = left;
        // The right 150px are kept clear for the "mean [lo, hi]" text written at plotX1 + 12.
        double plotX1 = right - 150;
        double range = xmax - xmin;

        // A zero range happens when every interval edge and mean is the same value, and then every
        // point maps to the left edge of the plot instead of dividing by zero.
        double Px(double v) => plotX0 + ((range == 0 ? 0 : (v - xmin) / range) * (plotX1 - plotX0));

        double labW = right - left;
        StringBuilder sb = new();
        {
            string caption = d.Weighted
                ? $"Weighted mean {value} with 95% interval (Kish effective n)   -   by {group}"
                : $"Mean {value} with 95% confidence interval   -   by {group}";
            sb.Append(Svg.Text(left, rowTop + 2, FigureLayout.Fit(caption, labW, LabelSize, 600), LabelSize, 600, "#5b6573"));
        }

        foreach (double t in ticks)
        {
            sb.Append(Svg.Line(Px(t), plotTop, Px(t), axisBottom, "#d6dfe9"));
            sb.Append(Svg.Text(Px(t), axisBottom + 16, Svg.Fmt(t, 1), 10.5, 400, "#9aa3ad", "middle"));
        }

        double bandWidth = (axisBottom - plotTop) / groups.Count;

        for (int i = 0; i < groups.Count; i++)
        {
            SummaryGroup g = groups[i];
            double cy = plotTop + (i * bandWidth) + (bandWidth / 2);
            sb.Append(Svg.Text(left - 8, cy + 4, LeftLabel(ctx, g.Label, 600), LabelSize, 600, "#1f2630", "end"));
            // An interval with a non-finite edge draws no whisker or caps, only the mean dot and
            // its text.
            if (double.IsFinite(g.CiLo) && double.IsFinite(g.CiHi))
            {
                sb.Append(Svg.Line(Px(g.CiLo), cy, Px(g.CiHi), cy, Svg.Pal[0], 2.4));
                sb.Append(Svg.Line(Px(g.CiLo), cy - 5, Px(g.CiLo), cy + 5, Svg.Pal[0], 2.0));
                sb.Append(Svg.Line(Px(g.CiHi), cy - 5, Px(g.CiHi), cy + 5, Svg.Pal[0], 2.0));
            }

            sb.Append(Svg.Circle(Px(g.Mean), cy, 5, Svg.Pal[0]));
            sb.Append(Svg.Text(plotX1 + 12, cy + 4, $"{Sgn(g.Mean, 2)}  [{Sgn(g.CiLo, 2)}, {Sgn(g.CiHi, 2)}]", 10.5, 400, "#5b6573"));
        }

        sb.Append(Svg.Line(plotX0, plotTop, plotX0, axisBottom, "#cdd3da"));
        return sb.ToString();
    }

    /// <summary>
    /// Schematic ANOVA table (between groups / within groups / total, with F and exact p)
    /// above the group-means cards, rescaled to the panel width like the tables.
    /// </summary>
    private string AnovaTable(PlotBox ctx, AnovaResult d)
    {
        if (d.Groups.Count == 0)
        {
            return CenterNote(ctx, "No data");
        }

        string response = d.ResponseLabel;
        string factor = d.FactorLabel;
        int k = d.Groups.Count;
        int dfTotal = d.DfBetween + d.DfWithin;
        // N is rebuilt from the degrees of freedom, since total df = N - 1; for example DfBetween
        // 2 plus DfWithin 27 gives N 30. It is long so that the + 1 cannot overflow int.
        long n = dfTotal + 1L;
        double left = ctx.X0, right = ctx.X1, width = right - left, rowTop = ctx.Y0;

        StringBuilder sb = new();
        sb.Append(Svg.Text(
            left,
            rowTop + 2,
            $"Response: {response}   -   Factor: {factor} (k={k.ToString(CultureInfo.InvariantCulture)}, N={Svg.Int(n)})",
            LabelSize,
            600,
            "#5b6573"));

        double top = rowTop + 24;
        double head = 30;
        double headH = 30;

        // The cards band is reserved first, and the three table rows only get what is left of the
        // panel.
        double needH = AnovaCardsBand(d.Groups.Count, width);

        // Shrink the rows (and their type) to the space left above the means band.
        double rowH = Math.Clamp((ctx.Y1 - (top + headH) - needH) / 3.0, 16, AnovaRowHeight);
        double[] needs = ColumnNeeds(AnovaColumns(d), AnovaHeads, LabelSize);
        // The term column gets whatever the numeric columns do not need, and never less than
        // 100px, even if the numeric columns must then shrink.
        double avail = Math.Max(100, width - needs.Sum() - head);
        (double[] counts, double countScale) = LayColumns(needs, left + avail, width - avail - head);

        // Cell type follows both the row height and the column squeeze, and never drops below 7px
        // because of the column scale.
        double typePx = Math.Min(RowTypeSize(rowH, LabelSize), Math.Max(7, LabelSize * countScale));

        string[] heads = AnovaHeads;
        // The clip opened here is closed by the literal "</g>" below, so the border rectangle
        // after it is drawn outside the clip.
        sb.Append(Svg.ClipBegin(left, top, width, headH + (3 * rowH), 4));

        sb.Append(Svg.Rect(left, top, width, headH, "#dde5ee"));
        sb.Append(Svg.Text(left + 12, top + (headH / 2) + 4, "Source", 11, 600));
        for (int c = 0; c < heads.Length; c++)
        {
            sb.Append(Svg.Text(counts[c] - 10, top + (headH / 2) + 4, heads[c], Math.Min(11, typePx), 600, "#1f2630", "end"));
        }

        (string Term, string[] Cells, bool Header, bool Significant, double P, bool Total)[] rows =
        [
            (
                $"Between groups ({factor})",
                [
                    Svg.Int(d.DfBetween),
                    Sgn(d.SsBetween, 2),
                    Sgn(d.MsBetween, 3),
                    Sgn(d.F, 2),
                    Fpfmt(d.P),
                ],
                true,
                true,
                d.P,
                false),
            (
                "Within groups (residual)",
                [
                    Svg.Int(d.DfWithin),
                    Sgn(d.SsWithin, 2),
                    Sgn(d.MsWithin, 3),
                    string.Empty,
                    string.Empty,
                ],
                false,
                false,
                0.0,
                false),
            (
                "Total",
                [
                    Svg.Int(dfTotal),
                    Sgn(d.SsTotal, 2),
                    string.Empty,
                    string.Empty,
                    string.Empty,
                ],
                false,
                false,
                0.0,
                true),
        ];

        for (int r = 0; r < rows.Length; r++)
        {
            (string term, string[] cells, bool header, bool significant, double p, bool total) = rows[r];
            double y = top + headH + (r * rowH);
            if (r % 2 == 1)
            {
                sb.Append(Svg.Rect(left, y, width, rowH, "#e2e8f0"));
            }

            sb.Append(Svg.Line(left, y, right, y, "#d6dfe9"));
            int weight = total ? 600 : 400;
            sb.Append(Svg.Text(
                left + 12,
                y + (rowH / 2) + 4,
                FigureLayout.Fit(term, avail - 16, typePx, weight),
                typePx,
                weight));
            for (int c = 0; c < cells.Length; c++)
            {
                // Only the F cell (index 3) of the between-groups row is bold.
                int cellWeight = c == 3 && header ? 600 : 400;
                sb.Append(Svg.Text(counts[c] - 10, y + (rowH / 2) + 4, cells[c], typePx, cellWeight, "#5b6573", "end"));
            }

            // Only the between-groups row carries a p value, so only that row can get significance
            // stars.
            if (significant)
            {
                string star = Stars(p);
                if (star.Length > 0)
                {
                    sb.Append(Svg.Text(right - 6, y + (rowH / 2) + 4, star, typePx + 0.5, 600, Svg.Pal[0], "end"));
                }
            }
        }

        double bottom = top + headH + (rows.Length * rowH);
        sb.Append(Svg.Line(left, top + headH, right, top + headH, "#cdd3da"));
        sb.Append("</g>");
        sb.Append($"<rect x=\"{Svg.N(left)}\" y=\"{Svg.N(top)}\" width=\"{Svg.N(width)}\" height=\"{Svg.N(bottom - top)}\" fill=\"none\" stroke=\"#cdd3da\" stroke-width=\"1\" rx=\"4\"/>");

        double cy = bottom + CrosstabHeaderRowHeight;
        sb.Append(Svg.Text(left, cy - 7, "GROUP MEANS", 9.5, 800, "#9aa3ad", "start", null, 0.7));
        // One card per 96px of width, at least one and never more than there are groups;
        // AnovaCardRows and AnovaCardsBand repeat this rule, so all three must change together.
        int cards = Math.Max(1, Math.Min(d.Groups.Count, (int)Math.Floor(width / 96)));
        int rowsCount = AnovaCardRows(d.Groups.Count, width);
        double cw = width / cards;
        for (int g = 0; g < d.Groups.Count; g++)
        {
            AnovaGroup grp = d.Groups[g];
            int column = g % cards;
            double x = left + (column * cw);
            // Each further row of cards is 54px lower, the same step AnovaCardsBand uses to size
            // the band.
            double y = cy + ((g / cards) * 54);
            string mean = Sgn(grp.Mean, 2);
            double meanPx = FitTypeSize(15, FigureLayout.TextWidth(mean, 15, 700) + 16, cw - 8);
            sb.Append(Svg.Rect(x + (column > 0 ? 4 : 0), y, cw - (column > 0 ? 8 : 4), AnovaCardHeight, "#f7f9fb", 6));
            sb.Append(Svg.Text(x + (cw / 2), y + 20, mean, meanPx, 700, "#1f2630", "middle"));
            sb.Append(Svg.Text(
                x + (cw / 2),
                y + FreqRowHeight,
                FigureLayout.Fit($"{grp.Label} (n={Svg.Int(grp.N)})", cw - 12, 10),
                10,
                400,
                "#9aa3ad",
                "middle"));
        }

        // The footnote sits 64px below the top of the last card row.
        double foot = cy + ((rowsCount - 1) * 54) + 64;
        sb.Append(Svg.Text(right, foot, "Significance: * p<.05   ** p<.01   *** p<.001", 10.5, 400, "#9aa3ad", "end"));

        return sb.ToString();
    }

    /// <summary>
    /// Frequency table (count, percent, cumulative percent) with a share bar per category and
    /// a total row, rescaled to the panel height.
    /// </summary>
    private string FreqTable(PlotBox ctx, FreqResult d)
    {
        // Whole counts print with no decimals and weighted counts with one, so 12 prints as "12"
        // and 12.4 as "12.4".
        string Count(double v) => Svg.Fmt(v, v == Math.Round(v) ? 0 : 1);

        if (d.Categories.Count == 0)
        {
            return CenterNote(ctx, "No data");
        }

        string variable = d.VariableLabel;
        double total = d.N;
        int k = d.Categories.Count;
        double left = ctx.X0, right = ctx.X1, width = right - left, rowTop = ctx.Y0;

        StringBuilder sb = new();
        string caption = $"Variable: {variable}   -   n={Count(total)}";
        // This notes the full category count when the table shows fewer categories than the
        // variable has.
        if (d.CategoryCount > k)
        {
            caption += $"   -   {Svg.Int(d.CategoryCount)} categories";
        }

        sb.Append(Svg.Text(left, rowTop + 2, FigureLayout.Fit(caption, width, LabelSize, 600), LabelSize, 600, "#5b6573"));

        double top = rowTop + 24;
        double labelW = Math.Min(150, width * 0.24);
        double countW = 80;
        double percentW = 84;
        double cumW = 84;
        double barX = left + labelW + countW + percentW + cumW + 14;
        double headH = 30;
        // The k categories plus the total row share the height left after a 40px bottom margin,
        // and are never taller than FreqRowHeight; PreferredPlotHeight uses the same sum.
        double rowH = Math.Min(FreqRowHeight, (ctx.Y1 - 40 - (top + headH)) / (k + 1));
        double typePx = RowTypeSize(rowH, LabelSize);
        // The bar keeps at least 3px of gap above and below inside the row; with a very short row,
        // barH can reach zero or below.
        double barH = Math.Min(14, rowH - 6);

        sb.Append(Svg.ClipBegin(left, top, width, headH + ((k + 1) * rowH), 4));
        sb.Append(Svg.Rect(left, top, width, headH, "#dde5ee"));
        sb.Append(Svg.Text(left + 12, top + (headH / 2) + 4, "Category", 11, 600));
        sb.Append(Svg.Text(left + labelW + countW - 12, top + (headH / 2) + 4, "Count", 11, 600, "#1f2630", "end"));
        sb.Append(Svg.Text(left + labelW + countW + percentW - 12, top + (headH / 2) + 4, "Percent", 11, 600, "#1f2630", "end"));
        sb.Append(Svg.Text(left + labelW + countW + percentW + cumW - 12, top + (headH / 2) + 4, "Cum. %", 11, 600, "#1f2630", "end"));
        sb.Append(Svg.Text(barX, top + (headH / 2) + 4, "Distribution", 11, 600));

        for (int i = 0; i < k; i++)
        {
            FreqCategory cat = d.Categories[i];
            double y = top + headH + (i * rowH);
            if (i % 2 == 1)
            {
                sb.Append(Svg.Rect(left, y, width, rowH, "#e2e8f0"));
            }

            sb.Append(Svg.Line(left, y, right, y, "#d6dfe9"));
            sb.Append(Svg.Text(left + 12, y + (rowH / 2) + 4, FigureLayout.Fit(cat.Label, labelW - 16, typePx, 400), typePx, 400));
            sb.Append(Svg.Text(left + labelW + countW - 12, y + (rowH / 2) + 4, Count(cat.Count), typePx, 600, "#1f2630", "end"));
            sb.Append(Svg.Text(left + labelW + countW + percentW - 12, y + (rowH / 2) + 4, Sgn(cat.Percent, 1) + "%", typePx, 400, "#5b6573", "end"));
            sb.Append(Svg.Text(left + labelW + countW + percentW + cumW - 12, y + (rowH / 2) + 4, Sgn(cat.Cumulative, 1) + "%", typePx, 400, "#5b6573", "end"));

            double barW = right - barX - 8;
            // A zero or negative total leaves every bar empty instead of dividing by it.
            double share = total > 0 ? cat.Count / total : 0;
            sb.Append(Svg.Rect(barX, y + (rowH / 2) - (barH / 2), barW, barH, "#d6dfe9", 3));
            sb.Append(Svg.Rect(barX, y + (rowH / 2) - (barH / 2), barW * share, barH, Svg.Pal[0], 3));
        }

        double totalY = top + headH + (k * rowH);
        sb.Append(Svg.Rect(left, totalY, width, rowH, "#d2dce7"));
        sb.Append(Svg.Text(left + 12, totalY + (rowH / 2) + 4, "Total", typePx, 600, "#5b6573"));
        sb.Append(Svg.Text(left + labelW + countW - 12, totalY + (rowH / 2) + 4, Count(total), typePx, 600, Svg.Pal[0], "end"));
        // The total row's cumulative and bar cells are left blank on purpose.
        sb.Append(Svg.Text(left + labelW + countW + percentW - 12, totalY + (rowH / 2) + 4, "100%", typePx, 600, "#5b6573", "end"));

        double bottom = totalY + rowH;
        sb.Append(Svg.Line(left, top + headH, right, top + headH, "#cdd3da"));
        sb.Append(Svg.Line(left, totalY, right, totalY, "#cdd3da"));
        sb.Append("</g>");
        sb.Append($"<rect x=\"{Svg.N(left)}\" y=\"{Svg.N(top)}\" width=\"{Svg.N(width)}\" height=\"{Svg.N(bottom - top)}\" fill=\"none\" stroke=\"#cdd3da\" stroke-width=\"1\" rx=\"4\"/>");

        return sb.ToString();
    }

    /// <summary>
    /// Rows of cards needed: groups divided by cards per row, rounded up. For 5 groups at 240px,
    /// that is 2 per row and 3 rows (ceil 5/2).
    /// </summary>
    private static int AnovaCardRows(int groups, double width) =>
        (int)Math.Ceiling(groups / (double)Math.Max(1, Math.Min(groups, (int)Math.Floor(width / 96))));

    /// <summary>
    /// Height band for the ANOVA means cards. Depends on <paramref name="width"/> because a
    /// narrower panel fits fewer cards per row (width/96, floored at one) and so needs more
    /// rows: at 360px one row holds 3 cards (band 96px); at 240px the 5 groups take 2 rows
    /// (band 150px).
    /// </summary>
    private static double AnovaCardsBand(int groups, double width) =>
        CrosstabHeaderRowHeight + (AnovaCardRows(groups, width) * 54) - 8 + 24;

    /// <summary>
    /// Row-count preferred height for the data-driven figures; null to let the grid size
    /// the figure.
    /// </summary>
    private static double? PreferredPlotHeight(string type, FigureComputeResult data)
    {
        if (data is null || data.Error is not null)
        {
            return null;
        }

        switch (type)
        {
            // Each case needs a non-empty result of its own kind, otherwise control drops to
            // default and the grid sizes the figure.
            case "regression" when data.Regression is { Terms.Count: > 0 } d:
                return 52 + (d.Terms.Count * RegressionRowHeight) + 96;
            case "anova" when data.Anova is { Groups.Count: > 0 } a:
                // AnovaCardsBand owns the card layout, which depends on the width.
                return 156 + AnovaCardsBand(a.Groups.Count, PreferredPlotWidth(type, data) ?? 600);
            case "chi-square" when data.ChiSquare is { RowLabels.Count: > 0 } cs:
                // rows taller than the regression table's (40 vs 33px) for the denser
                // observed-counts table.
                return 44 + ((cs.RowLabels.Count + 1) * 40) + 40;
            // One header row per column dimension (at least one), a taller header row when any
            // header wraps at a 100px column, and 30px per leaf row plus one totals row.
            case "table" when data.Crosstab is { Values.Count: > 0 } d:
                int tableLayers = Math.Max(d.ColDims.Count, 1);
                double tableHeaderRowHeight =
                    HeadersWrap(CrosstabHeaders(d), 100, 11)
                        ? CrosstabWrappedHeaderRowHeight
                        : CrosstabHeaderRowHeight;
                return (tableLayers * tableHeaderRowHeight) + ((CrosstabLeafRows(d) + 1) * 30);
            case "corr-matrix" when data.MultiVar is { Labels.Count: > 0 } mv:
                return 72 + (mv.Labels.Count * CorrCell) + AnovaCardHeight;
            // Only two or more groups get a grid-based height, three panels per row rounded up; a
            // single group falls back to the grid.
            case "histogram" when data.Distribution is { Groups.Count: > 1 } d:
                return (int)Math.Ceiling(d.Groups.Count / 3.0) * HistogramPanelHeight;
            case "summary" when data.Summary is { Groups.Count: > 0 } d:
                // Header + one row per group.
                return 54 + (d.Groups.Count * 30);
            case "freq" when data.Freq is { Categories.Count: > 0 } f:
                // Header + one row per exhibited category + the total footer; keep in step
                // with FreqTable's layout.
                return 54 + ((f.Categories.Count + 1) * FreqRowHeight) + 40;
            case "centrality" when data.Network is { Metrics: { Count: > 0 } m }:
                // Fixed chart + one row band per exhibited node.
                return 28 + (m.Count * 30);
            case "net-summary" when data.Network is not null:
                return 282;
            default:
                return null;
        }
    }

    /// <summary>
    /// Type is half the row height, held between 8px and the natural size; for example a 22px row
    /// gives 11px type.
    /// </summary>
    private static double RowTypeSize(double rowH, double natural) =>
        Math.Clamp(rowH * 0.5, 8, natural);

    /// <summary>Scale type down to the available width when the text needs more than that.</summary>
    private static double FitTypeSize(double natural, double needed, double available)
    {
        if (needed > 0 && needed > available)
        {
            // Scaled type shrinks in proportion but never below 7px; for example natural 15, need
            // 120, room 80 gives 10.
            return Math.Max(7, natural * available / needed);
        }

        return natural;
    }

    /// <summary>Widest measured line; lines are pre-wrapped, so this is a column-width need.</summary>
    private static double Widest(IEnumerable<string> texts, double size, int weight = 400) =>
        texts.Select(t => FigureLayout.TextWidth(t, size, weight)).Prepend(0.0).Max();

    /// <summary>
    /// Width a column header needs when it may wrap at a word boundary, so a wrapped header
    /// ranks as a narrow column.
    /// </summary>
    private static double HeaderNeed(IEnumerable<string> labels, double size, double cap = 100)
    {
        double need = 0;
        foreach (string label in labels)
        {
            double full = FigureLayout.TextWidth(label, size, 600);
            double widestWord = Widest(label.Split(' ', StringSplitOptions.RemoveEmptyEntries), size, 600);
            // A header that wraps needs at least its longest word, or about half its full width
            // plus 6px of slack, whichever is wider.
            need = Math.Max(need, Math.Max(widestWord, (full / 2) + 6));   // halves as balanced as a 2-way wrap
        }

        // The cap applies before the 18px padding, so a header never needs more than 118px.
        return Math.Min(cap, need) + 18;
    }

    /// <summary>
    /// SPSS-style column needs for a header-plus-cells grid: the widest cell or header text
    /// per column, so a long value grows into free width instead of clipping.
    /// </summary>
    private static double[] ColumnNeeds(IReadOnlyList<IEnumerable<string>> columns, IReadOnlyList<string> heads, double size, double pad = 20)
    {
        double[] needs = new double[columns.Count];
        for (int c = 0; c < columns.Count; c++)
        {
            // Cells are measured at the row size, but headers are always measured at 11px because
            // that is the size they are drawn at.
            needs[c] = Math.Max(Widest(columns[c], size, 600), FigureLayout.TextWidth(heads[c], 11, 600)) + pad;
        }

        return needs;
    }

    /// <summary>Per-column right edges (proportional to need) and the matching column scale.</summary>
    private static (double[] Ends, double Scale) LayColumns(double[] needs, double left, double available)
    {
        double total = needs.Sum();
        // Columns only shrink, never grow: a scale of 1 when they fit, and an empty or zero-need
        // set keeps scale 1.
        double scale = total > 0 ? Math.Min(1, available / total) : 1;
        double[] ends = new double[needs.Length];
        double x = left;
        for (int c = 0; c < needs.Length; c++)
        {
            x += needs[c] * scale;
            ends[c] = x;
        }

        return (ends, scale);
    }

    /// <summary>
    /// Decimal places for a crosstab measure's cells and totals, keyed off the measure's
    /// variable name. Defaults to whole numbers.
    /// </summary>
    private static int CrosstabDecimals(string name)
    {
        // A null name is treated as empty, which matches nothing and so gets 0 decimals.
        string lower = (name ?? string.Empty).ToLowerInvariant();

        // Checks run in this order and the first match wins, so a name with both "satisf" and
        // "rate" gets 1 decimal.
        if (lower.Contains("satisf") || lower.Contains("wellbeing") || lower.Contains("health"))
        {
            return 1;
        }

        if (lower.Contains("trust") || lower.Contains("turnout") || lower.Contains("rate") ||
            lower.Contains("score") || lower.Contains("loneli"))
        {
            return 0;
        }

        if (lower.Contains("income") || lower.Contains("wage"))
        {
            return 1;
        }

        if (lower.Contains("population") || lower.Contains("workforce") || lower.Contains("household") || lower.Contains("migration") || lower.Contains("size"))
        {
            return 1;
        }

        if (lower.Contains("hours") || lower.Contains("commute") || lower.Contains("rooms") || lower.Contains("expect"))
        {
            return 1;
        }

        return 0;
    }

    /// <summary>Per-profile column value lists, parallel to the columns the table draws.</summary>
    private static List<string>[] SummaryColumns(SummaryResult d)
    {
        // This order must match the summary table's column order, since the lists are read by
        // position.
        Func<SummaryGroup, string>[] cells =
        [
            g => Sgn(g.N, 0), g => Sgn(g.Mean, 2), g => Sgn(g.Sd, 2), g => Sgn(g.Median, 2),
            g => Sgn(g.Q1, 2), g => Sgn(g.Q3, 2), g => Sgn(g.Min, 1), g => Sgn(g.Max, 1),
        ];
        return cells.Select(cell => d.Groups.Select(cell).ToList()).ToArray();
    }

    private static List<string>[] AnovaColumns(AnovaResult d)
    {
        int dfw = d.DfBetween + d.DfWithin;
        // The list lengths shrink down the table because the ANOVA table leaves cells blank; the
        // per-column widest-value sizing does not need equal lengths.
        return
        [
            [Svg.Int(d.DfBetween), Svg.Int(d.DfWithin), Svg.Int(dfw)],
            [Sgn(d.SsBetween, 2), Sgn(d.SsWithin, 2), Sgn(d.SsTotal, 2)],
            [Sgn(d.MsBetween, 3), Sgn(d.MsWithin, 3)],
            [Sgn(d.F, 2)],
            [Fpfmt(d.P)],
        ];
    }

    /// <summary>Width the longest ANOVA term label needs, clamped to 120-240px.</summary>
    private static double AnovaTermNeed(AnovaResult d) =>
        Math.Clamp(Widest(new[] { $"Between groups ({d.FactorLabel})", "Within groups (residual)" }, LabelSize) + 24, 120, 240);

    private static IEnumerable<string> RegressionCells(RegressionResult d)
    {
        foreach (RegressionTerm t in d.Terms)
        {
            yield return Sgn(t.B, 3);
            yield return Sgn(t.Se, 3);
            yield return Sgn(t.T, 2);
            yield return Fpfmt(t.P);
        }
    }

    /// <summary>Count formatting shared by the chi-square observed counts, expected counts and totals.</summary>
    private static string ChiCount(double v) => Svg.Fmt(v, v == Math.Round(v) ? 0 : 1);

    /// <summary>The observed-count cells, row-major, then the grand total the table draws.</summary>
    private static IEnumerable<string> ChiSquareCells(ChiSquareResult d)
    {
        foreach (List<double> row in d.Observed)
        {
            foreach (double v in row)
            {
                yield return ChiCount(v);
            }
        }

        yield return ChiCount(d.N);
    }

    // crosstab axis helpers
    private static int CrosstabLeafRows(CrosstabResult d)
    {
        int leaves = 1;
        foreach (CrosstabDim dim in d.RowDims)
        {
            // A dimension with no categories still counts as one, so the product never falls to
            // zero.
            leaves *= Math.Max(dim.Cats.Count, 1);
        }

        return leaves;
    }

    private static int CrosstabLeafCols(CrosstabResult d)
    {
        int leaves = 1;
        foreach (CrosstabDim dim in d.ColDims)
        {
            leaves *= Math.Max(dim.Cats.Count, 1);
        }

        return leaves;
    }

    /// <summary>
    /// Width the row-header grid needs: a SPSS-style grid has one column per row dimension,
    /// so the labels of a 3-dim row axis each get their own column (100-200px).
    /// </summary>
    private static double CrosstabRowHeaderNeed(CrosstabResult d)
    {
        int cols = Math.Max(d.RowDims.Count, 1);
        double need = 0;
        for (int c = 0; c < cols; c++)
        {
            // A table with no row dimensions still gets one "All" header column; each dimension's
            // name is measured along with its categories.
            IEnumerable<string> texts = c < d.RowDims.Count ? d.RowDims[c].Cats.Append(d.RowDims[c].Name) : ["All"];
            need += Math.Clamp(Widest(texts, 11, 600) + 18, 100, 200);
        }

        return need;
    }

    /// <summary>Header text of every exhibited data column, in exhibit order.</summary>
    private static IEnumerable<string> CrosstabHeaders(CrosstabResult d)
    {
        foreach (CrosstabDim col in d.ColDims)
        {
            foreach (string cat in col.Cats)
            {
                yield return cat;
            }
        }

        // With no column dimensions, the single data column is headed by the measure label.
        if (d.ColDims.Count == 0)
        {
            yield return d.MeasureLabel;
        }
    }

    /// <summary>The data cells then the totals.</summary>
    private static IEnumerable<string> CrosstabCells(CrosstabResult d, int decimals)
    {
        foreach (List<double> row in d.Values)
        {
            foreach (double v in row)
            {
                yield return Svg.Fmt(v, decimals);
            }
        }

        foreach (double v in d.RowTotals.Concat(d.ColTotals).Append(d.GrandTotal))
        {
            yield return Svg.Fmt(v, decimals);
        }
    }

    /// <summary>True when any header overruns its (laid-out) column and so wraps to two lines.</summary>
    private static bool HeadersWrap(IEnumerable<string> headers, double columnWidth, double size) =>
        headers.Any(h => FigureLayout.TextWidth(h, size, 600) > columnWidth - 8);
}
