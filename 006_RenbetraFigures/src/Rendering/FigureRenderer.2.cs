using System.Text;
using Renbetra.Figures.Compute;

namespace Renbetra.Figures.Rendering;

/// <summary>
/// Turns a <see cref="FigureComputeResult"/> into SVG markup.
/// </summary>
public sealed partial class FigureRenderer
{
    // ---------------------------------------------------------------------
    // Stats plots
    // ---------------------------------------------------------------------

    private string PlotStats(PlotBox ctx, string type, FigureComputeResult? d)
    {
        // A missing result and a missing sub-result both show the same "No data" note.
        if (d is null) return CenterNote(ctx, "No data");
        return type switch
        {
            "corr-matrix" => d.MultiVar is { } mv1 ? CorrMatrix(ctx, mv1) : CenterNote(ctx, "No data"),
            "splom" => d.MultiVar is { } mv2 ? Splom(ctx, mv2) : CenterNote(ctx, "No data"),
            "regression" => d.Regression is { } rg ? RegressionTable(ctx, rg) : CenterNote(ctx, "No data"),
            "forest" => d.Regression is { } fg ? Forest(ctx, fg) : CenterNote(ctx, "No data"),
            "chi-square" => d.ChiSquare is { } cs ? ChiSquare(ctx, cs) : CenterNote(ctx, "No data"),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    // ---------------------------------------------------------------------
    // Distribution plots
    // ---------------------------------------------------------------------

    private string Distribution(PlotBox ctx, string type, DistributionResult d)
    {
        // Every distribution chart below divides by the group count, so an empty list is stopped
        // here.
        if (d.Groups.Count == 0) return CenterNote(ctx, "No data");

        return type switch
        {
            "boxplot" => Boxplot(ctx, d),
            "violin" => Violin(ctx, d),
            "ridgeline" => Ridgeline(ctx, d),
            _ => Histogram(ctx, d),
        };
    }

    private string Histogram(PlotBox ctx, DistributionResult d)
    {
        // Groups with no counts, fewer than two edges or a zero-width range are dropped, because
        // HistogramPanel divides by hi - lo and by the count of bins.
        var groups = d.Groups.Where(g => g.Counts.Count > 0 && g.BinEdges.Count >= 2 && g.BinEdges[^1] > g.BinEdges[0]).ToList();
        if (groups.Count == 0) return CenterNote(ctx, "No data");

        long maxCount = 0;
        foreach (var g in groups)
            foreach (var c in g.Counts)
                if (c > maxCount) maxCount = c;

        // One count scale is shared by all panels so bar heights can be compared across groups.
        // Fewer ticks are used when panels are smaller.
        var ticks = Svg.Ticks(0, maxCount, groups.Count == 1 ? 5 : 4);
        double top = ticks[^1];
        // Keeps the top of the scale positive so v / top never divides by zero.
        if (top <= 0) top = 1;

        var sb = new StringBuilder();

        // A single group uses the whole box with full axes and its n in the caption.
        if (groups.Count == 1)
        {
            var g = groups[0];
            Func<double, double> sc = v => ctx.Y1 - (v / top) * (ctx.Y1 - ctx.Y0);
            sb.Append(Svg.AxesY(ctx, sc, ticks));
            sb.Append(HistogramPanel(ctx, g, sc, 6));
            sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2,
                ctx.Y1 + AnovaRowHeight, d.ValueLabel + "   (n=" + g.N + (normalOverlay ? ", normal fit)" : ")"), LabelSize));
            return sb.ToString();
        }

        int n = groups.Count;
        int cols = Math.Min(n, 3);
        // Panels fill rows of up to three columns. For example, 5 groups give 3 columns and 2
        // rows.
        int rows = (int)Math.Ceiling((double)n / cols);
        double pw = (ctx.X1 - ctx.X0) / cols;
        double ph = (ctx.Y1 - ctx.Y0) / rows;

        for (int idx = 0; idx < n; idx++)
        {
            var g = groups[idx];
            int r = idx / cols, c = idx % cols;
            // Panels are inset by 10px between columns, 24px at the top for the title and 22px at
            // the bottom for the value ticks.
            var panel = ctx with
            {
                X0 = ctx.X0 + c * pw + (c == 0 ? 0 : 10),
                X1 = ctx.X0 + (c + 1) * pw - 10,
                Y0 = ctx.Y0 + r * ph + 24,
                Y1 = ctx.Y0 + (r + 1) * ph - 22,
            };
            Func<double, double> sc = v => panel.Y1 - (v / top) * (panel.Y1 - panel.Y0);

            foreach (var tv in ticks)
            {
                sb.Append(Svg.Line(panel.X0, sc(tv), panel.X1, sc(tv), Svg.Grid, 1));
                // Only the first column gets y tick labels, because the count scale is the same in
                // every panel.
                if (c == 0)
                    sb.Append(Svg.Text(panel.X0 - 8, sc(tv) + 3.5, Svg.Fmt(tv), 10, 400, Svg.Tick, "end"));
            }
            sb.Append(Svg.Line(panel.X0, panel.Y0, panel.X0, panel.Y1, Svg.Axis, 1));

            sb.Append(HistogramPanel(panel, g, sc, 3, titled: true));
            sb.Append(Svg.Text(panel.X0, panel.Y0 - 8,
                FigureLayout.Fit(g.Label + "  (n=" + g.N + ")", panel.X1 - panel.X0, LabelSize, 600),
                LabelSize, 600, Svg.Ink));
        }

        // An empty group label falls back to "group" in the caption.
        var gl = string.IsNullOrEmpty(d.GroupLabel) ? "group" : d.GroupLabel;
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2,
            ctx.Y1 + AnovaRowHeight, d.ValueLabel + " by " + gl + "   (shared bins" + (normalOverlay ? ", normal fit)" : ")"), LabelSize));
        return sb.ToString();
    }

    /// <summary>Draws one panel's bars plus mean marker (and normal overlay when enabled).</summary>
    private string HistogramPanel(PlotBox box, DistributionGroup g, Func<double, double> sc, int valueTicks, bool titled = false)
    {
        int b = g.Counts.Count;
        double lo = g.BinEdges[0], hi = g.BinEdges[^1];
        // The bin width assumes equal bins over [lo, hi]. It is only used to scale the normal
        // curve.
        double binW = (hi - lo) / b;
        Func<double, double> xOf = v => box.X0 + ((v - lo) / (hi - lo)) * (box.X1 - box.X0);

        var sb = new StringBuilder();
        // Only bins that have both edges are drawn, so a Counts list longer than BinEdges - 1
        // cannot index past the edges.
        int n = Math.Min(b, g.BinEdges.Count - 1);
        for (int i = 0; i < n; i++)
        {
            double x0 = xOf(g.BinEdges[i]), x1 = xOf(g.BinEdges[i + 1]);
            double by = sc(g.Counts[i]);
            sb.Append(Svg.Rect(x0 + 1, by, x1 - x0 - 2, box.Y1 - by, Svg.Pal[0], rx: 2));
        }

        foreach (var tv in Svg.TicksWithin(lo, hi, valueTicks))
        {
            sb.Append(Svg.Line(xOf(tv), box.Y1, xOf(tv), box.Y1 + 4, Svg.Axis, 1));
            sb.Append(Svg.Text(xOf(tv), box.Y1 + 16, Svg.Fmt(tv, 0), 10.5, 400, Svg.Tick, "middle"));
        }

        double mean = g.Mean, sd = g.Sd;
        // The curve is skipped when sd is zero or negative, since z would divide by it.
        if (normalOverlay && sd > 0)
        {
            var path = new StringBuilder();
            // 61 evenly spaced samples from lo to hi, with both ends included.
            for (int s = 0; s <= 60; s++)
            {
                double xv = lo + (hi - lo) * s / 60.0;
                double z = (xv - mean) / sd;
                // The normal density is multiplied by N times the bin width so the curve is in
                // counts, matching the bars. For example, N=200, binW=5, sd=10 gives a peak of
                // about 0.0399 × 1000 ≈ 39.9.
                double pdf = Math.Exp(-0.5 * z * z) / (sd * Math.Sqrt(2 * Math.PI)) * g.N * binW;
                path.Append(s == 0 ? "M" : "L").Append(Svg.N(xOf(xv))).Append(' ').Append(Svg.N(sc(pdf))).Append(' ');
            }
            sb.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"").Append(Svg.Ink).Append("\" stroke-width=\"1.6\" stroke-dasharray=\"5 4\" opacity=\"0.75\"/>");
        }

        if (double.IsFinite(mean))
        {
            sb.Append(Svg.Line(xOf(mean), box.Y0, xOf(mean), box.Y1, Svg.Pal[1], 1.6));
            string note = "mean " + Svg.Fmt(mean, 1);
            if (titled)
            {
                double w = FigureLayout.TextWidth(note, 10, 700) + 8;
                // The label box is clamped so that a mean near either edge keeps the whole box
                // inside the panel.
                double x = Math.Clamp(xOf(mean), box.X0 + w / 2, box.X1 - w / 2);
                sb.Append(Svg.Rect(x - w / 2, box.Y0 + 2, w, 14, "rgba(255,255,255,0.85)", rx: 3));
                sb.Append(Svg.Text(x, box.Y0 + 13, note, 10, 700, Svg.Pal[1], "middle"));
            }
            else
            {
                sb.Append(Svg.Text(xOf(mean), box.Y0 - 4, note, 10, 700, Svg.Pal[1], "middle"));
            }
        }

        return sb.ToString();
    }

    private string Boxplot(PlotBox ctx, DistributionResult d)
    {
        // A 12% pad keeps whisker ends and outliers off the plot edges.
        var (ymin, ymax) = DistRange(d, 0.12);
        var ticks = Svg.TicksWithin(ymin, ymax, 5);
        Func<double, double> sy = v => ctx.Y1 - ((v - ymin) / (ymax - ymin)) * (ctx.Y1 - ctx.Y0);

        var sb = new StringBuilder();
        foreach (var tv in ticks)
        {
            sb.Append(Svg.Line(ctx.X0, sy(tv), ctx.X1, sy(tv), Svg.Grid, 1));
            sb.Append(Svg.Text(ctx.X0 - 8, sy(tv) + 3.5, Svg.Fmt(tv, 1), 11, 400, Svg.Tick, "end"));
        }
        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, Svg.Axis, 1));

        int n = d.Groups.Count;
        // Each group gets an equal-width slot, and its centre is used as the category position.
        double bwid = (ctx.X1 - ctx.X0) / n;
        string stroke = Svg.Pal[0];
        for (int k = 0; k < n; k++)
        {
            var g = d.Groups[k];
            double cx = ctx.X0 + k * bwid + bwid / 2;
            // The box is capped at 54px so that a few groups do not produce very wide boxes.
            double bw = Math.Min(54, bwid * 0.5);
            double bx = cx - bw / 2;

            sb.Append(Svg.Line(cx, sy(g.WhiskerHi), cx, sy(g.Q3), Svg.Axis, 1.4));
            sb.Append(Svg.Line(cx, sy(g.Q1), cx, sy(g.WhiskerLo), Svg.Axis, 1.4));
            sb.Append(Svg.Line(cx - 9, sy(g.WhiskerHi), cx + 9, sy(g.WhiskerHi), Svg.Axis, 1.4));
            sb.Append(Svg.Line(cx - 9, sy(g.WhiskerLo), cx + 9, sy(g.WhiskerLo), Svg.Axis, 1.4));

            // The translucent fill is drawn first and the outline on top as a separate rect, so
            // the stroke is not dimmed by the fill.
            sb.Append(Svg.Rect(bx, sy(g.Q3), bw, sy(g.Q1) - sy(g.Q3), "rgba(15,108,189,0.22)", rx: 3));
            sb.Append("<rect x=\"").Append(Svg.N(bx)).Append("\" y=\"").Append(Svg.N(sy(g.Q3))).Append("\" width=\"").Append(Svg.N(bw))
              .Append("\" height=\"").Append(Svg.N(sy(g.Q1) - sy(g.Q3))).Append("\" fill=\"none\" stroke=\"").Append(stroke).Append("\" stroke-width=\"1.5\" rx=\"3\"/>");
            sb.Append(Svg.Line(bx, sy(g.Median), bx + bw, sy(g.Median), stroke, 2.2));

            foreach (var o in g.Outliers)
                sb.Append(Svg.Circle(cx, sy(o), 2.6, "none", Svg.Pal[7], 1.3));

            {
                double my = sy(g.Mean);
                sb.Append("<path d=\"M").Append(Svg.N(cx)).Append(' ').Append(Svg.N(my - 4)).Append(" L")
                  .Append(Svg.N(cx + 4)).Append(' ').Append(Svg.N(my)).Append(" L").Append(Svg.N(cx)).Append(' ')
                  .Append(Svg.N(my + 4)).Append(" L").Append(Svg.N(cx - 4)).Append(' ').Append(Svg.N(my))
                  .Append(" Z\" fill=\"#fff\" stroke=\"").Append(stroke).Append("\" stroke-width=\"1.3\"/>");
            }
        }

        sb.Append(CategoryAxis(ctx, d.Groups.Select(g => g.Label).ToList(), shift: false,
            xOfIdx: i => ctx.X0 + i * bwid + bwid / 2, ctx.Y1));
        sb.Append(Svg.Text(ctx.X1, ctx.Y0 - 6,
            (d.Weighted ? "weighted quartiles and mean - " : "") + "box = IQR - line = median - diamond mean - circle outlier",
            10, 400, Svg.Tick, "end"));
        return sb.ToString();
    }

    private string Violin(PlotBox ctx, DistributionResult d)
    {
        var (ymin, ymax) = DistRange(d, 0.12);
        // The peak density across all groups is shared, so violin widths can be compared between
        // groups. A zero peak falls back to 1 to avoid dividing by zero.
        double maxDensity = 0;
        foreach (var g in d.Groups)
            foreach (var v in g.KdeY)
                if (v > maxDensity) maxDensity = v;
        if (maxDensity <= 0) maxDensity = 1;

        var ticks = Svg.TicksWithin(ymin, ymax, 5);
        Func<double, double> sy = v => ctx.Y1 - ((v - ymin) / (ymax - ymin)) * (ctx.Y1 - ctx.Y0);

        var sb = new StringBuilder();
        foreach (var tv in ticks)
        {
            sb.Append(Svg.Line(ctx.X0, sy(tv), ctx.X1, sy(tv), Svg.Grid, 1));
            sb.Append(Svg.Text(ctx.X0 - 8, sy(tv) + 3.5, Svg.Fmt(tv, 1), 11, 400, Svg.Tick, "end"));
        }
        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, Svg.Axis, 1));

        int n = d.Groups.Count;
        double bwid = (ctx.X1 - ctx.X0) / n;
        for (int k = 0; k < n; k++)
        {
            var g = d.Groups[k];
            double cx = ctx.X0 + k * bwid + bwid / 2;
            // The half-width stays under half the slot (0.42 of it) so that neighbouring violins
            // do not touch.
            double halfMax = Math.Min(bwid * 0.42, 46);
            string col = Svg.Pal[k % 8];

            // Only paired KDE points are used when the two lists differ in length.
            int len = Math.Min(g.KdeX.Count, g.KdeY.Count);
            if (len > 0)
            {
                var path = new StringBuilder();
                for (int i = 0; i < len; i++)
                {
                    // The outline goes up the right side from KdeX order, then back down the left
                    // side in reverse, and Z closes it into one mirrored shape.
                    double w = (g.KdeY[i] / maxDensity) * halfMax;
                    path.Append(i == 0 ? "M" : "L").Append(Svg.N(cx + w)).Append(' ').Append(Svg.N(sy(g.KdeX[i]))).Append(' ');
                }
                var back = new StringBuilder();
                for (int i = len - 1; i >= 0; i--)
                {
                    double w = (g.KdeY[i] / maxDensity) * halfMax;
                    back.Append('L').Append(Svg.N(cx - w)).Append(' ').Append(Svg.N(sy(g.KdeX[i]))).Append(' ');
                }
                sb.Append("<path d=\"").Append(path).Append(back).Append("Z\" fill=\"").Append(col).Append("\" fill-opacity=\"0.32\" stroke=\"").Append(col).Append("\" stroke-width=\"1.4\"/>");
            }

            // A thin whisker line, an IQR bar and a white median dot are drawn over the violin, so
            // they must come after the path.
            sb.Append(Svg.Line(cx, sy(g.WhiskerLo), cx, sy(g.WhiskerHi), "#33414e", 1.2));
            sb.Append(Svg.Rect(cx - 2.4, sy(g.Q3), 4.8, sy(g.Q1) - sy(g.Q3), "#33414e", rx: 1));
            sb.Append(Svg.Circle(cx, sy(g.Median), 2.6, "#fff", null, 1));
        }

        sb.Append(CategoryAxis(ctx, d.Groups.Select(g => g.Label).ToList(), shift: false,
            xOfIdx: i => ctx.X0 + i * bwid + bwid / 2, ctx.Y1));
        return sb.ToString();
    }

    private string Ridgeline(PlotBox ctx, DistributionResult d)
    {
        var (xmin, xmax) = DistRange(d, 0.1);
        double maxDensity = 0;
        foreach (var g in d.Groups)
            foreach (var v in g.KdeY)
                if (v > maxDensity) maxDensity = v;
        // A shared peak keeps ridge heights comparable across groups. A zero peak falls back to 1.
        if (maxDensity <= 0) maxDensity = 1;

        double px0 = ctx.X0;
        Func<double, double> sx = v => px0 + ((v - xmin) / (xmax - xmin)) * (ctx.X1 - px0);

        int n = d.Groups.Count;
        // The top 18px is reserved. Each ridge may rise two rows high, so it overlaps the rows
        // above it.
        double rowH = (ctx.Y1 - ctx.Y0 - 18) / n;
        double bumpH = rowH * 2.0;

        var sb = new StringBuilder();
        foreach (var tv in Svg.TicksWithin(xmin, xmax, 5))
        {
            sb.Append(Svg.Line(sx(tv), ctx.Y0, sx(tv), ctx.Y1, Svg.Grid, 1));
            sb.Append(Svg.Text(sx(tv), ctx.Y1 + 16, Svg.Fmt(tv, 1), 10.5, 400, Svg.Tick, "middle"));
        }

        for (int k = 0; k < n; k++)
        {
            var g = d.Groups[k];
            // This is row k's baseline. Rows go top to bottom in group order, so later ridges are
            // painted over earlier ones.
            double base_ = ctx.Y0 + 18 + k * rowH;
            string col = Svg.Pal[k % 8];

            int len = Math.Min(g.KdeX.Count, g.KdeY.Count);
            if (len > 0)
            {
                var path = new StringBuilder();
                // The path starts and ends on the baseline at the first and last KDE x, so the
                // fill closes along the baseline.
                path.Append('M').Append(Svg.N(sx(g.KdeX[0]))).Append(' ').Append(Svg.N(base_)).Append(' ');
                for (int i = 0; i < len; i++)
                {
                    double h = (g.KdeY[i] / maxDensity) * bumpH;
                    path.Append('L').Append(Svg.N(sx(g.KdeX[i]))).Append(' ').Append(Svg.N(base_ - h)).Append(' ');
                }
                path.Append('L').Append(Svg.N(sx(g.KdeX[len - 1]))).Append(' ').Append(Svg.N(base_)).Append(" Z");
                sb.Append("<path d=\"").Append(path).Append("\" fill=\"").Append(col).Append("\" fill-opacity=\"0.62\" stroke=\"").Append(col).Append("\" stroke-width=\"1.3\"/>");
            }

            sb.Append(Svg.Text(ctx.X0 - 8, base_ - 3, LeftLabel(ctx, g.Label, 600), LabelSize, 600, "#5b6573", "end"));
        }

        var groupLabel = d.GroupLabel ?? "";
        sb.Append(BottomCaption(ctx, (px0 + ctx.X1) / 2,
            ctx.Y1 + AnovaRowHeight, d.ValueLabel + " - density by " + groupLabel, LabelSize));
        return sb.ToString();
    }

    /// <summary>
    /// The range covers every group's Min and Max, padded on both sides. For example, min 10, max
    /// 30 and padFrac 0.12 give a pad of 2.4 and a range of (7.6, 32.4).
    /// </summary>
    private static (double lo, double hi) DistRange(DistributionResult d, double padFrac)
    {
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (var g in d.Groups) { if (g.Min < lo) lo = g.Min; if (g.Max > hi) hi = g.Max; }
        // With no groups both bounds stay infinite, so the range falls back to 0..1.
        if (double.IsInfinity(lo) || double.IsInfinity(hi)) { lo = 0; hi = 1; }
        double pad = (hi - lo) * padFrac;
        // When all values are equal the spread is zero. A pad of 1 keeps ymax - ymin non-zero for
        // the scale functions.
        if (pad == 0) pad = 1;
        return (lo - pad, hi + pad);
    }

    // ---------------------------------------------------------------------
    // Concentration plots
    // ---------------------------------------------------------------------

    private string PlotConcentration(PlotBox ctx, string type, ConcentrationResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return type switch
        {
            "lorenz" => Lorenz(ctx, d),
            "gini-bars" => GiniBars(ctx, d),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    private string PlotQuantile(PlotBox ctx, string type, QuantileResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return type switch
        {
            "decile-share" => DecileShare(ctx, d),
            "quantile-compare" => QuantileCompare(ctx, d),
            "p-ratio" => PRatio(ctx, d),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    private static string Lorenz(PlotBox ctx, ConcentrationResult d)
    {
        if (d.Curve.Count < 2) return CenterNote(ctx, "No data");
        var valLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "value" : d.ValueLabel;

        // A square plot keeps the equality diagonal at 45 degrees, with both axes going from 0 to
        // 1.
        double sz = Math.Min(ctx.X1 - ctx.X0, ctx.Y1 - ctx.Y0);
        double ox = ctx.X0;
        double Sx(double r) => ox + r * sz;
        double Sy(double u) => ctx.Y1 - u * sz;
        double vt = ctx.Y1 - sz;

        var sb = new StringBuilder();
        foreach (var t in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 })
        {
            sb.Append(Svg.Line(Sx(t), vt, Sx(t), ctx.Y1, Svg.Grid, 1));
            sb.Append(Svg.Line(ox, Sy(t), ox + sz, Sy(t), Svg.Grid, 1));
            var lab = ((int)Math.Round(t * 100)).ToString();
            sb.Append(Svg.Text(Sx(t), ctx.Y1 + 15, lab, 10, 400, Svg.Tick, "middle"));
            sb.Append(Svg.Text(ox - 7, Sy(t) + 3.5, lab, 10, 400, Svg.Tick, "end"));
        }
        sb.Append(Svg.Line(ox, ctx.Y1, ox + sz, ctx.Y1, Svg.Axis, 1));
        sb.Append(Svg.Line(ox, vt, ox, ctx.Y1, Svg.Axis, 1));
        // The dashed diagonal is the line of perfect equality.
        sb.Append(Svg.Line(Sx(0), Sy(0), Sx(1), Sy(1), "#9aa7b4", 1.6, "5 4"));

        var area = new StringBuilder();
        for (int i = 0; i < d.Curve.Count; i++)
        {
            var cp = d.Curve[i];
            area.Append(i == 0 ? "M" : "L").Append(Svg.N(Sx(cp.Pop))).Append(' ').Append(Svg.N(Sy(cp.Val))).Append(' ');
        }
        // The shaded region runs along the curve, then to (1,1) and back to (0,0) along the
        // diagonal. The fill is the area between the curve and equality.
        var path = area + "L" + Svg.N(Sx(1)) + " " + Svg.N(Sy(1)) + " L" + Svg.N(Sx(0)) + " " + Svg.N(Sy(0)) + " Z";
        sb.Append("<path d=\"").Append(path).Append("\" fill=\"").Append(Svg.Pal[0]).Append("\" fill-opacity=\"0.10\"/>");
        // The curve stroke reuses the unclosed path, so the diagonal is not stroked twice.
        sb.Append("<path d=\"").Append(area).Append("\" fill=\"none\" stroke=\"").Append(Svg.Pal[0]).Append("\" stroke-width=\"2.6\"/>");

        sb.Append(Svg.Text(Sx(0.62), Sy(0.30), "Gini = " + Svg.Fmt(d.OverallGini, 3), 13, 700, Svg.Ink));
        sb.Append(Svg.Text(Sx(0.62), Sy(0.30) + 16, "area / total = inequality", 10, 400, Svg.Tick));

        sb.Append(BottomCaption(ctx, ox + sz / 2,
            ctx.Y1 + 32, "Cumulative share of population (%)", 11));
        // The rotated y-axis label sits FreqRowHeight to the left of the axis and is centred on
        // the square.
        double ayx = ox - FreqRowHeight, ayy = vt + sz / 2;
        sb.Append("<text x=\"").Append(Svg.N(ayx)).Append("\" y=\"").Append(Svg.N(ayy))
          .Append("\" font-family=\"").Append(Svg.Sans).Append("\" font-size=\"11\" fill=\"").Append("#5b6573")
          .Append("\" text-anchor=\"middle\" transform=\"rotate(-90 ").Append(Svg.N(ayx)).Append(' ').Append(Svg.N(ayy)).Append(")\">")
          .Append(Svg.Esc("Cumulative share of " + valLabel.ToLowerInvariant() + " (%)")).Append("</text>");
        return sb.ToString();
    }

    private static string GiniBars(PlotBox ctx, ConcentrationResult d)
    {
        // With no groups, a single "Overall" bar shows the overall Gini.
        var items = d.Groups.Count > 0
            ? d.Groups
            : [new ConcentrationGroup { Label = "Overall", Gini = d.OverallGini }];
        var gl = string.IsNullOrWhiteSpace(d.GroupLabel) ? "group" : d.GroupLabel;
        var valLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "value" : d.ValueLabel;

        double overall = d.OverallGini;
        // The scale takes the largest finite value among the overall Gini and the group Ginis,
        // plus 18% headroom for the value labels. The 50px subtracted in sx leaves room for the
        // number text.
        double max = Math.Max(double.IsFinite(overall) ? overall : 0,
            items.Where(x => double.IsFinite(x.Gini)).Select(x => x.Gini).DefaultIfEmpty(0).Max()) * 1.18;
        Func<double, double> sx = v => ctx.X0 + (v / max) * ((ctx.X1 - ctx.X0) - 50);
        // The sx lambda reads max when it is called, so this fallback to 1 still applies to every
        // scaled value.
        if (max <= 0) max = 1;

        var sb = new StringBuilder();
        foreach (var tv in Svg.TicksWithin(0, max, 5))
        {
            sb.Append(Svg.Line(sx(tv), ctx.Y0, sx(tv), ctx.Y1, Svg.Grid, 1));
            sb.Append(Svg.Text(sx(tv), ctx.Y1 + 15, Svg.Fmt(tv, 2), 10.5, 400, Svg.Tick, "middle"));
        }

        double rowH = (ctx.Y1 - ctx.Y0) / items.Count;
        for (int i = 0; i < items.Count; i++)
        {
            var g = items[i];
            double cy = ctx.Y0 + i * rowH + rowH / 2;
            double bh = Math.Min(22, rowH * 0.5);
            sb.Append(Svg.Text(ctx.X0 - 8, cy + 4, LeftLabel(ctx, g.Label, 400), LabelSize, 400, "#5b6573", "end"));
            // A non-finite Gini is shown as a dash with no bar, keeping the row's label.
            if (!double.IsFinite(g.Gini))
            {
                sb.Append(Svg.Text(ctx.X0 + 8, cy + 4, "–", 11, 700, Svg.Tick));
                continue;
            }
            sb.Append(Svg.Rect(ctx.X0, cy - bh / 2, sx(g.Gini) - ctx.X0, bh, Svg.Pal[0], rx: 3));
            sb.Append(Svg.Text(sx(g.Gini) + 8, cy + 4, Svg.Fmt(g.Gini, 3), 11, 700, Svg.Ink));
        }

        // The overall reference line is drawn only when there are groups to compare against it.
        if (d.Groups.Count > 0 && double.IsFinite(overall))
        {
            sb.Append(Svg.Line(sx(overall), ctx.Y0, sx(overall), ctx.Y1, Svg.Ink, 1.4, "4 3"));
            sb.Append(Svg.Text(sx(overall), ctx.Y0 - 4, "national " + Svg.Fmt(overall, 3), 10, 700, Svg.Ink, "middle"));
        }

        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2,
            ctx.Y1 + 32, "Gini coefficient of " + valLabel.ToLowerInvariant() + ", by " + gl, 11));
        return sb.ToString();
    }
}
