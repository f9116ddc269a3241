using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using static Renbetra.Figures.Rendering.Svg;
using static Renbetra.Figures.Rendering.FigureLayout;

namespace Renbetra.Figures.Rendering;

/// <summary>
/// Renders a computed figure result to an SVG string.
/// </summary>
public sealed partial class FigureRenderer
{
    /// <summary>
    /// Plot-area width for a figure's CURRENT data, or null when the figure
    /// provides no basis for one (which leaves the width alone).
    /// </summary>
    private static double? PreferredPlotWidth(string type, FigureComputeResult data)
    {
        if (data is null || data.Error is not null)
        {
            return null;
        }

        switch (type)
        {
            case "summary":
                {
                    var r = data.Summary;
                    if (r is not null && r.Groups is { Count: > 0 })
                    {
                        var cols = SummaryColumns(r);
                        // Width is a 120 label column plus each summary column's measured need, 20
                        // padding included.
                        double role = 120d + ColumnNeeds(cols, SummaryHeads, FigureRenderer.LabelSize, 20d).Sum();
                        return role;
                    }
                    break;
                }

            case "regression":
                {
                    var r = data.Regression;
                    if (r is not null && r.Terms is { Count: > 0 })
                    {
                        string[] headers = { "Estimate", "Std. error", "t", "p" };
                        double statsW = Math.Max(Widest(RegressionCells(r), FigureRenderer.LabelSize, 600d), Widest(headers, 11d, 600d)) + 20d;
                        // Width is large enough for the term column to fill 40% and the four stats
                        // columns 60%. The term column is capped at 220.
                        return Math.Max(Math.Min(220d, Widest(r.Terms.Select(t => t.Name), 12d, 400d) + 24d) / 0.40d,
                                        (4d * statsW + 30d) / 0.60d);
                    }
                    break;
                }

            case "anova":
                {
                    var r = data.Anova;
                    if (r is not null && r.Groups is { Count: > 0 })
                    {
                        var cols = AnovaColumns(r);
                        return AnovaTermNeed(r) + ColumnNeeds(cols, AnovaHeads, FigureRenderer.LabelSize, 20d).Sum() + 30d;
                    }
                    break;
                }

            case "freq":
                {
                    var r = data.Freq;
                    if (r is not null && r.Categories is { Count: > 0 })
                    {
                        // The category label band is capped at the histogram panel height, then
                        // fixed panel widths and the largest bubble radius are added.
                        return Math.Min(FigureRenderer.HistogramPanelHeight, Widest(r.Categories.Select(c => c.Label), FigureRenderer.LabelSize, 400d) + 28d) + 80d + 84d + 84d + FigureRenderer.BubbleMaxRadius + 120d;
                    }
                    break;
                }

            case "chi-square":
                {
                    var r = data.ChiSquare;
                    if (r is not null && r.RowLabels is { Count: > 0 })
                    {
                        // Each cell fits its widest value plus a bubble radius, or its header if
                        // that is wider; the extra column is Total.
                        double cellW = Math.Max(Widest(ChiSquareCells(r), 13d, 400d) + FigureRenderer.BubbleMaxRadius, HeaderNeed(r.ColLabels.Append("Total"), 11d, 100d));
                        return 116d + (r.ColLabels.Count + 1) * cellW;
                    }
                    break;
                }

            case "table":
                {
                    var r = data.Crosstab;
                    if (r is not null && r.Values is { Count: > 0 })
                    {
                        int measureDecimals = FigureRenderer.CrosstabDecimals(r.MeasureLabel);
                        double cw = Math.Max(Widest(CrosstabCells(r, measureDecimals), 11d, 600d) + 20d, HeaderNeed(CrosstabHeaders(r).Append("All"), 11d, 100d));
                        // Adds one extra column for the All margin.
                        return CrosstabRowHeaderNeed(r) + (CrosstabLeafCols(r) + 1) * cw;
                    }
                    break;
                }

            case "centrality":
                {
                    var r = data.Network;
                    if (r is not null && r.Metrics is { Count: > 0 })
                    {
                        double numW = Math.Max(Widest(r.Metrics.SelectMany(m => new[] { Fmt(m.InStrength, 0), Fmt(m.OutStrength, 0), "+" + Fmt(m.NetFlow, 0), Fmt(m.PageRank, 3) }), FigureRenderer.LabelSize, 600d), Widest(new[] { "In", "Out", "Net", "PageRank" }, 11d, 600d)) + 20d;
                        // Name column capped at 160, then four equal numeric columns: In, Out,
                        // Net, PageRank.
                        return Math.Min(160d, Widest(r.Metrics.Select(m => m.Label), FigureRenderer.LabelSize, 400d) + 32d) + 4d * numW;
                    }
                    break;
                }

            case "corr-matrix":
                {
                    var r = data.MultiVar;
                    if (r is not null && r.Labels is { Count: > 0 })
                    {
                        return r.Labels.Count * FigureRenderer.CorrCell;
                    }
                    break;
                }
        }

        return null;
    }
    /// <summary>
    /// Factor that scales the default citation to 114 units wide at 11pt weight 600.
    /// </summary>
    private static readonly double CreditWidthScale = 114d / TextWidth(FigureCitation.Default.Text, 11d, 600);

    // Two-variable trend charts: lines, point markers and repelled end labels.

    private string Trend(PlotBox ctx, string type, TrendResult d)
    {
        if (d.Series.Count == 0 || d.TimeLabels.Count == 0)
        {
            return CenterNote(ctx, "No data");
        }

        return type switch
        {
            "indexed" => IndexedTrend(ctx, d),
            "trend-multi" => TrendMulti(ctx, d),
            "ma" => MovingAvg(ctx, d),
            "bump" => Bump(ctx, d),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    // Change and rate figures.

    private string Change(PlotBox ctx, string type, TrendResult d)
    {
        if (d.Series.Count == 0)
        {
            return CenterNote(ctx, "No data");
        }

        return type switch
        {
            "change-bars" => ChangeBars(ctx, d),
            "cagr-arrow" => CagrArrow(ctx, d),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    private static string TrendAxes(PlotBox ctx, double ymin, double ymax, string suffix)
    {
        var sb = new StringBuilder();
        // Ranges topping out at 20 or below get one decimal on tick labels so small scales keep
        // distinct ticks.
        int decimals = ymax <= 20d ? 1 : 0;
        foreach (double tick in Svg.TicksWithin(ymin, ymax, 5))
        {
            // Inverts the y axis: ymin maps to the bottom edge Y1 and ymax to the top edge Y0.
            // Callers must ensure ymax > ymin.
            double y = ctx.Y1 - (tick - ymin) / (ymax - ymin) * (ctx.Y1 - ctx.Y0);
            sb.Append(Svg.Line(ctx.X0, y, ctx.X1, y, "#d6dfe9", 1d, null));
            sb.Append(Svg.Text(ctx.X0 - 8d, y + 3.5, Svg.Fmt(tick, decimals) + suffix, 11d, 400, "#9aa3ad", "end", null, null));
        }
        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, "#cdd3da", 1d, null));
        return sb.ToString();
    }

    private static string DrawTrendLines(IReadOnlyList<List<double>> seriesValues, IReadOnlyList<string> labels, int catCount, Func<int, double> sx, Func<double, double> sy, PlotBox p, double labelWidth)
    {
        var sb = new StringBuilder();
        var lastValid = new List<int>();
        var desired = new List<double>();

        for (int si = 0; si < seriesValues.Count; si++)
        {
            var values = seriesValues[si];
            int last = -1;
            for (int k = 0; k < values.Count; k++)
            {
                if (!double.IsNaN(values[k]))
                {
                    last = k;
                }
            }
            lastValid.Add(last);
            desired.Add(last >= 0 ? sy(values[last]) : double.NaN);
        }

        // Only series with at least one non-NaN value get an end label; placed[] is indexed by
        // position in this list, not by series index, hence the IndexOf lookup below.
        var labelled = Enumerable.Range(0, seriesValues.Count).Where(ri => lastValid[ri] >= 0).ToList();
        // Repel spreads the desired label heights at least 13 apart within the plot's vertical
        // span, so overlapping end values still get readable labels.
        double[] placed = FigureLayout.Repel(labelled.Select(ri => desired[ri]).ToList(), 13d, p.Y0 + 4d, p.Y1);

        for (int si = 0; si < seriesValues.Count; si++)
        {
            string colour = Svg.Pal[si % 8];
            var values = seriesValues[si];
            sb.Append("<path d=\"").Append(PolyPath(values, sx, sy)).Append("\" fill=\"none\" stroke=\"").Append(colour).Append("\" stroke-width=\"2.4\"/>");
            for (int k = 0; k < values.Count; k++)
            {
                if (!double.IsNaN(values[k]))
                {
                    sb.Append(Svg.Circle(sx(k), sy(values[k]), 3d, "#fff", colour, 2d));
                }
            }

            int slot = labelled.IndexOf(si);
            if (slot >= 0)
            {
                // Labels sit at the last category's x even when a series ends earlier, so all end
                // labels line up in one column inside the gutter.
                double endX = sx(catCount - 1);
                double labelY = placed[slot];
                // A leader line is drawn only when repelling moved the label more than 2 units,
                // joining the line end to the shifted label.
                if (Math.Abs(labelY - desired[si]) > 2d)
                {
                    sb.Append(Svg.Line(endX + 4d, desired[si], endX + 7d, labelY, colour, 1d, null));
                }
                string text = FigureLayout.Fit(si < labels.Count ? labels[si] : "", labelWidth, 10.5, 700);
                sb.Append(Svg.Text(endX + 8d, labelY + 4d, text, 10.5, 700, colour, "start", null, null));
            }
        }
        return sb.ToString();
    }

    private static double FirstValid(IReadOnlyList<double> v)
    {
        for (int k = 0; k < v.Count; k++)
        {
            if (!double.IsNaN(v[k]))
            {
                return v[k];
            }
        }
        return double.NaN;
    }

    private static double LastValid(IReadOnlyList<double> v)
    {
        for (int k = v.Count - 1; k >= 0; k--)
        {
            if (!double.IsNaN(v[k]))
            {
                return v[k];
            }
        }
        return double.NaN;
    }

    private string IndexedTrend(PlotBox ctx, TrendResult d)
    {
        var timeLabels = d.TimeLabels;
        var seriesValues = new List<List<double>>();
        var seriesLabels = new List<string>();
        foreach (TrendSeries series in d.Series)
        {
            seriesValues.Add(series.Indexed);
            seriesLabels.Add(series.Label);
        }

        double lo = 100d;
        double hi = 100d;
        foreach (var values in seriesValues)
        {
            foreach (double v in values)
            {
                if (!double.IsNaN(v))
                {
                    lo = Math.Min(lo, v);
                    hi = Math.Max(hi, v);
                }
            }
        }

        // Axis bounds pad the data by 3 and snap outward to even numbers, and lo/hi start at 100
        // so the base line at 100 always falls inside the plot. Example: values 97..112 give ymin
        // = floor(94/2)*2 = 94 and ymax = ceil(115/2)*2 = 116.
        double ymin = Math.Floor((lo - 3d) / 2d) * 2d;
        double ymax = Math.Ceiling((hi + 3d) / 2d) * 2d;
        // Guards the divide in sy; with the rounding above the range is at least 6 wide, so this
        // only matters if that padding changes.
        if (ymax <= ymin)
        {
            ymax = ymin + 1d;
        }

        double gutter = TrendGutter(d);
        PlotBox p = ctx;
        // The right gutter is taken out of the plot box to hold the end labels; labels are fitted
        // to the gutter minus 12.
        p.X1 = ctx.X1 - gutter;
        // seg is at least 1 so a single time point does not divide by zero; that point sits at X0.
        int seg = Math.Max(1, timeLabels.Count - 1);
        Func<int, double> sx = ci => p.X0 + (double)ci / seg * (p.X1 - p.X0);
        Func<double, double> sy = v => p.Y1 - (v - ymin) / (ymax - ymin) * (p.Y1 - p.Y0);

        var sb = new StringBuilder();
        sb.Append(TrendAxes(p, ymin, ymax, ""));
        sb.Append(CategoryAxis(p, timeLabels, true, sx, p.Y1));
        sb.Append(Svg.Line(p.X0, sy(100d), p.X1, sy(100d), "#cdd3da", 1.2, "4 4"));
        // Indexing rebases each series to 100 at the first time label, which this caption names.
        sb.Append(Svg.Text(p.X1, sy(100d) - 5d, "base = 100 (" + timeLabels[0] + ")", 10d, 400, "#9aa3ad", "end", null, null));
        sb.Append(DrawTrendLines(seriesValues, seriesLabels, timeLabels.Count, sx, sy, p, gutter - 12d));
        return sb.ToString();
    }

    private string TrendMulti(PlotBox ctx, TrendResult d)
    {
        var timeLabels = d.TimeLabels;
        var seriesValues = new List<List<double>>();
        var seriesLabels = new List<string>();
        foreach (TrendSeries series in d.Series)
        {
            seriesValues.Add(series.Values);
            seriesLabels.Add(series.Label);
        }

        var (ymin, ymax) = PaddedRange(seriesValues.SelectMany(values => values), 0.08);
        double gutter = TrendGutter(d);
        PlotBox p = ctx;
        p.X1 = ctx.X1 - gutter;
        int seg = Math.Max(1, timeLabels.Count - 1);
        Func<int, double> sx = ci => p.X0 + (double)ci / seg * (p.X1 - p.X0);
        Func<double, double> sy = v => p.Y1 - (v - ymin) / (ymax - ymin) * (p.Y1 - p.Y0);

        var sb = new StringBuilder();
        sb.Append(TrendAxes(p, ymin, ymax, ""));
        sb.Append(CategoryAxis(p, timeLabels, true, sx, p.Y1));
        sb.Append(DrawTrendLines(seriesValues, seriesLabels, timeLabels.Count, sx, sy, p, gutter - 12d));
        return sb.ToString();
    }

    private static (double Min, double Max) PaddedRange(IEnumerable<double> values, double padFraction)
    {
        double lo = double.PositiveInfinity;
        double hi = double.NegativeInfinity;
        foreach (double v in values)
        {
            if (double.IsFinite(v))
            {
                lo = Math.Min(lo, v);
                hi = Math.Max(hi, v);
            }
        }

        // No finite value at all leaves lo at +infinity; fall back to a unit range so callers can
        // still scale.
        if (double.IsInfinity(lo))
        {
            return (0d, 1d);
        }

        double pad = (hi - lo) * padFraction;
        // All values equal would give zero height; pad by the fraction of the magnitude, at least
        // 1. Example: all 50 with 0.08 gives pad 4, range 46..54.
        if (pad == 0d)
        {
            pad = Math.Max(1d, Math.Abs(hi) * padFraction);
        }
        return (lo - pad, hi + pad);
    }

    // Moving average on one measure.

    private string MovingAvg(PlotBox ctx, TrendResult d)
    {
        // Only the first series is drawn; Trend has already rejected an empty series list.
        TrendSeries series = d.Series[0];
        var values = series.Values;
        var average = series.MovingAverage;
        int count = values.Count;
        if (count == 0)
        {
            return CenterNote(ctx, "No data");
        }

        double lo = double.PositiveInfinity;
        double hi = double.NegativeInfinity;
        foreach (double v in values)
        {
            if (!double.IsNaN(v))
            {
                lo = Math.Min(lo, v);
                hi = Math.Max(hi, v);
            }
        }
        if (double.IsInfinity(lo))
        {
            return CenterNote(ctx, "No data");
        }

        // Bounds add 0.4 and snap to whole numbers. Example: 3.7..8.1 gives 3..9.
        double ymin = Math.Floor(lo - 0.4);
        double ymax = Math.Ceiling(hi + 0.4);
        if (ymax <= ymin)
        {
            ymax = ymin + 1d;
        }

        int seg = Math.Max(1, count - 1);
        Func<int, double> sx = i => ctx.X0 + (double)i / seg * (ctx.X1 - ctx.X0);
        Func<double, double> sy = v => ctx.Y1 - (v - ymin) / (ymax - ymin) * (ctx.Y1 - ctx.Y0);

        var sb = new StringBuilder();
        sb.Append(TrendAxes(ctx, ymin, ymax, ""));

        // Shows at most about six time labels. Example: 31 points gives step 6, labels at 0, 6,
        // ..., 30.
        int step = Math.Max(1, (int)Math.Ceiling((count - 1) / 5d));
        for (int i = 0; i < count; i += step)
        {
            string label = i < d.TimeLabels.Count ? d.TimeLabels[i] : "";
            sb.Append(Svg.Text(sx(i), ctx.Y1 + 16d, label, 10.5, 400, "#9aa3ad", "middle", null, null));
        }

        // Raw values are drawn faint and thin so the moving-average line stands out over them.
        sb.Append("<path d=\"").Append(PolyPath(values, sx, sy)).Append("\" fill=\"none\" stroke=\"").Append(Svg.Pal[0]).Append("\" stroke-width=\"1.2\" opacity=\"0.4\"/>");
        for (int i = 0; i < count; i++)
        {
            if (!double.IsNaN(values[i]))
            {
                sb.Append("<circle cx=\"").Append(Svg.N(sx(i))).Append("\" cy=\"").Append(Svg.N(sy(values[i]))).Append("\" r=\"2\" fill=\"").Append(Svg.Pal[0]).Append("\" fill-opacity=\"0.45\"/>");
            }
        }
        sb.Append("<path d=\"").Append(PolyPath(average, sx, sy)).Append("\" fill=\"none\" stroke=\"").Append(Svg.Pal[1]).Append("\" stroke-width=\"2.8\"/>");

        string name = !string.IsNullOrWhiteSpace(series.Label)
            ? series.Label
            : string.IsNullOrWhiteSpace(d.ValueLabel) ? "Value" : d.ValueLabel;
        sb.Append(LegendTopRight(ctx, new (string, string)[] { (name, Svg.Pal[0]), ("Moving average", Svg.Pal[1]) }));
        return sb.ToString();
    }

    // Bump chart.

    private string Bump(PlotBox ctx, TrendResult d)
    {
        var timeLabels = d.TimeLabels;
        int seriesCount = d.Series.Count;
        int seg = Math.Max(1, timeLabels.Count - 1);
        int rankSeg = Math.Max(1, seriesCount - 1);

        double widestLabel = 0d;
        foreach (TrendSeries series in d.Series)
        {
            widestLabel = Math.Max(widestLabel, FigureLayout.TextWidth(series.Label, 11d, 700));
        }

        // Left inset holds the series names, sized to the widest one but kept within 60..200.
        double inset = Math.Clamp(widestLabel + 16d, 60d, 200d);
        // The 44 on the right leaves room for the final rank number printed after the last point.
        Func<int, double> sx = ci => ctx.X0 + inset + (double)ci / seg * (ctx.X1 - ctx.X0 - inset - 44d);
        // Rank 1 is at the top; 14 padding top and bottom keeps the 5.5-radius markers inside the
        // plot.
        Func<int, double> sy = rank0 => ctx.Y0 + 14d + (double)rank0 / rankSeg * (ctx.Y1 - ctx.Y0 - 28d);

        var sb = new StringBuilder();
        for (int ci = 0; ci < timeLabels.Count; ci++)
        {
            sb.Append(Svg.Text(sx(ci), ctx.Y0 - 4d, timeLabels[ci], LabelSize, 700, "#5b6573", "middle", null, null));
        }

        for (int si = 0; si < seriesCount; si++)
        {
            string colour = Svg.Pal[si % 8];
            var ranks = d.Series[si].Rank;
            var path = new StringBuilder();
            bool drawing = false;
            int firstRank0 = -1;
            int lastRank0 = -1;
            int lastRank = 0;

            for (int ci = 0; ci < timeLabels.Count; ci++)
            {
                // A missing or non-positive rank breaks the line; the next valid rank starts a new
                // subpath with M instead of joining across the gap.
                int rank = ci < ranks.Count ? ranks[ci] : 0;
                if (rank < 1)
                {
                    drawing = false;
                }
                else
                {
                    int rank0 = rank - 1;
                    path.Append(drawing ? "L" : "M").Append(Svg.N(sx(ci))).Append(' ').Append(Svg.N(sy(rank0))).Append(' ');
                    drawing = true;
                    if (firstRank0 < 0)
                    {
                        firstRank0 = rank0;
                    }
                    lastRank0 = rank0;
                    lastRank = rank;
                }
            }

            // Series with no valid rank at any time draw nothing, not even a label.
            if (firstRank0 >= 0)
            {
                sb.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"").Append(colour).Append("\" stroke-width=\"3\" stroke-opacity=\"0.85\" stroke-linecap=\"round\"/>");
                for (int ci = 0; ci < timeLabels.Count; ci++)
                {
                    int rank = ci < ranks.Count ? ranks[ci] : 0;
                    if (rank >= 1)
                    {
                        sb.Append(Svg.Circle(sx(ci), sy(rank - 1), 5.5, "#fff", colour, 2.5));
                    }
                }
                sb.Append(Svg.Text(sx(0) - 12d, sy(firstRank0) + 4d, FigureLayout.Fit(d.Series[si].Label, inset - 16d, 11d, 700), 11d, 700, colour, "end", null, null));
                sb.Append(Svg.Text(sx(timeLabels.Count - 1) + 12d, sy(lastRank0) + 4d, lastRank.ToString(CultureInfo.InvariantCulture), 11d, 700, colour, "start", null, null));
            }
        }

        string note = "Rank 1 = highest" + (string.IsNullOrWhiteSpace(d.ValueLabel) ? "" : " " + d.ValueLabel.ToLowerInvariant());
        sb.Append(Svg.Text(ctx.X0 + 4d, ctx.Y1 + 14d, note, 10.5, 400, "#9aa3ad", "start", null, null));
        return sb.ToString();
    }

    private string ChangeBars(PlotBox ctx, TrendResult d)
    {
        var rows = new List<(string Label, double Change)>();
        foreach (TrendSeries series in d.Series)
        {
            if (!double.IsNaN(series.Change))
            {
                rows.Add((series.Label, series.Change));
            }
        }
        // Sorted descending so the biggest gains are at the top and the biggest losses at the
        // bottom.
        rows.Sort((a, b) => b.Change.CompareTo(a.Change));

        double largest = 0d;
        foreach (var row in rows)
        {
            largest = Math.Max(largest, Math.Abs(row.Change));
        }

        // Scale limit rounds the largest absolute change up to a tenth, giving a symmetric axis.
        // Example: 0.734 gives 0.8. Zero changes fall back to 1.
        double lim = Math.Ceiling(largest * 10d) / 10d;
        if (lim <= 0d)
        {
            lim = 1d;
        }

        // The zero line sits 30 right of centre to leave more room on the left for row labels.
        double mid = (ctx.X0 + ctx.X1) / 2d + 30d;
        double half = ctx.X1 - mid - 56d;
        Func<double, double> sx = v => mid + v / lim * half;

        var sb = new StringBuilder();
        sb.Append(Svg.Line(mid, ctx.Y0, mid, ctx.Y1, "#cdd3da", 1.2, null));
        foreach (double tick in new[] { -lim, -lim / 2d, 0d, lim / 2d, lim })
        {
            if (tick != 0d)
            {
                sb.Append(Svg.Line(sx(tick), ctx.Y0, sx(tick), ctx.Y1, "#d6dfe9", 1d, null));
            }
            string sign = tick > 0d ? "+" : tick < 0d ? "-" : "";
            sb.Append(Svg.Text(sx(tick), ctx.Y1 + 15d, sign + Svg.Fmt(Math.Abs(tick), 1), 10.5, 400, "#9aa3ad", "middle", null, null));
        }

        // Rows of NaN change were dropped; if none remain, rowH is infinite and the loop draws
        // nothing.
        double rowH = (ctx.Y1 - ctx.Y0) / rows.Count;
        for (int k = 0; k < rows.Count; k++)
        {
            var (label, change) = rows[k];
            double y = ctx.Y0 + k * rowH + rowH / 2d;
            double barH = Math.Min(22d, rowH * 0.5);
            string colour = change >= 0d ? Svg.Pal[2] : Svg.Pal[7];
            // Negative bars start at their value and extend right to the zero line, because SVG
            // rect widths must be positive.
            double barX = change >= 0d ? mid : sx(change);
            double barW = Math.Abs(sx(change) - mid);
            sb.Append(Svg.Rect(barX, y - barH / 2d, barW, barH, colour, 3d));
            sb.Append(Svg.Text(ctx.X0, y + 4d, FigureLayout.Fit(label, mid - half - ctx.X0 - 8d, LabelSize, 600), LabelSize, 600, "#1f2630", "start", null, null));
            string valueText = (change >= 0d ? "+" : "-") + Svg.Fmt(Math.Abs(change), 2);
            sb.Append(Svg.Text(change >= 0d ? sx(change) + 8d : sx(change) - 8d, y + 4d, valueText, 11d, 700, colour, change >= 0d ? "start" : "end", null, null));
        }

        string measure = string.IsNullOrWhiteSpace(d.ValueLabel) ? "" : d.ValueLabel.ToLowerInvariant();
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2d, ctx.Y1 + 33d, "Change in " + measure + " - first to last wave", 11d, null));
        return sb.ToString();
    }

    // CAGR arrow slope plot.

    private string CagrArrow(PlotBox ctx, TrendResult d)
    {
        var rows = new List<(string Label, double First, double Last, double Cagr)>();
        foreach (TrendSeries series in d.Series)
        {
            // CAGR uses the first and last non-NaN values, so leading or trailing gaps do not
            // blank a row.
            rows.Add((series.Label, FirstValid(series.Values), LastValid(series.Values), series.Cagr));
        }

        var (lo, hi) = PaddedRange(rows.SelectMany(r => new[] { r.First, r.Last }), 0.08);
        // 70 is reserved on the right for the rate text after the arrowhead.
        Func<double, double> sx = v => ctx.X0 + (v - lo) / (hi - lo) * (ctx.X1 - ctx.X0 - 70d);

        var sb = new StringBuilder();
        foreach (double tick in Svg.TicksWithin(lo, hi, 5))
        {
            sb.Append(Svg.Line(sx(tick), ctx.Y0, sx(tick), ctx.Y1, "#d6dfe9", 1d, null));
            sb.Append(Svg.Text(sx(tick), ctx.Y1 + 15d, Svg.Fmt(tick, null), 10.5, 400, "#9aa3ad", "middle", null, null));
        }

        double rowH = (ctx.Y1 - ctx.Y0) / rows.Count;
        for (int k = 0; k < rows.Count; k++)
        {
            var (label, first, last, cagr) = rows[k];
            double y = ctx.Y0 + k * rowH + rowH / 2d;
            sb.Append(Svg.Text(ctx.X0 - 8d, y + 4d, LeftLabel(ctx, label, 400), LabelSize, 400, "#5b6573", "end", null, null));
            // The label is still drawn for a row with no usable endpoints, so the row order stays
            // the same across rows.
            if (double.IsNaN(first) || double.IsNaN(last))
            {
                continue;
            }

            bool rising = last >= first;
            string colour = rising ? Svg.Pal[2] : Svg.Pal[7];
            double tipX = sx(last);
            double dir = rising ? 1 : -1;
            // The shaft stops 8 short of the tip so it ends inside the 9-long arrowhead triangle
            // drawn next.
            sb.Append(Svg.Line(sx(first), y, tipX - dir * 8d, y, colour, 2.6, null));
            sb.Append("<path d=\"M").Append(Svg.N(tipX)).Append(' ').Append(Svg.N(y))
              .Append(" L").Append(Svg.N(tipX - dir * 9d)).Append(' ').Append(Svg.N(y - 5d))
              .Append(" L").Append(Svg.N(tipX - dir * 9d)).Append(' ').Append(Svg.N(y + 5d))
              .Append(" Z\" fill=\"").Append(colour).Append("\"/>");
            sb.Append("<circle cx=\"").Append(Svg.N(sx(first))).Append("\" cy=\"").Append(Svg.N(y)).Append("\" r=\"3.5\" fill=\"#9aa7b4\"/>");
            // Rate is shown as a signed percentage with one decimal. Example: 0.0423 gives
            // "+4.2%".
            string rate = double.IsNaN(cagr)
                ? "–"
                : (cagr >= 0d ? "+" : "-") + Math.Abs(cagr * 100d).ToString("F1", CultureInfo.InvariantCulture) + "%";
            sb.Append(Svg.Text(tipX + dir * 12d, y + 4d, rate, 10.5, 700, colour, rising ? "start" : "end", null, null));
        }

        string startLabel = d.TimeLabels.Count > 0 ? d.TimeLabels[0] : "Start";
        string endLabel = d.TimeLabels.Count > 0 ? d.TimeLabels[d.TimeLabels.Count - 1] : "End";
        sb.Append(LegendTopRight(ctx, new (string, string)[] { (startLabel, "#9aa7b4"), (endLabel, Svg.Pal[2]) }));
        return sb.ToString();
    }

    private static readonly string[] BivariatePalette = { "#e8e8e8", "#ace4e4", "#5ac8c8", "#dfb0d6", "#a5add3", "#5698b9", "#be64ac", "#8c62aa", "#3b4994" };
    private static readonly string[] QuadrantColours = { "#c0392b", "#2166ac", "#e8896b", "#6fa8d6" };
    private static readonly string[] QuadrantLabels = { "High-High", "Low-Low", "High-Low", "Low-High" };

    // Summary statistics table.

    private static readonly string[] SummaryHeads = { "n", "Mean", "SD", "Median", "Q1", "Q3", "Min", "Max" };

    // ANOVA tables.

    private static readonly string[] AnovaHeads = { "df", "SS", "MS", "F", "p" };

    private bool normalOverlay = true;
}
