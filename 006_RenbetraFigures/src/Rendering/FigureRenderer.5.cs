using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renbetra.Figures.Analysis;

namespace Renbetra.Figures.Rendering;

/// <summary>
/// Renders every figure type as a self-contained SVG.
/// </summary>
public sealed partial class FigureRenderer
{
    // --- PCA biplot: scores as points, variables as loading arrows (equal axis scales) ---
    private static string PcaBiplot(PlotBox ctx, PcaResult p)
    {
        if (p.Scores.Count == 0 || p.Loadings.Length == 0) return CenterNote(ctx, "No data");
        double v1 = p.ExplainedPct.Length > 0 ? p.ExplainedPct[0] : 0;
        double v2 = p.ExplainedPct.Length > 1 ? p.ExplainedPct[1] : 0;
        // The 12% margin keeps the outermost point off the edge. The 1e-9 floor stops a division
        // by zero when every score on the axis is 0.
        double max1 = Math.Max(1e-9, p.Scores.Max(s => Math.Abs(s.PC1))) * 1.12;
        double max2 = Math.Max(1e-9, p.Scores.Max(s => Math.Abs(s.PC2))) * 1.12;
        double cx = (ctx.X0 + ctx.X1) / 2, cy = (ctx.Y0 + ctx.Y1) / 2;
        const double pad = FigureRenderer.BubbleMaxRadius;
        double rx = (ctx.X1 - ctx.X0) / 2 - pad, ry = (ctx.Y1 - ctx.Y0) / 2 - pad;   // square data space
        // One pixels-per-unit value serves both axes, so a unit of PC1 and a unit of PC2 have the
        // same on-screen length. The smaller ratio wins so both axes fit. For example, rx=300 with
        // max1=3 gives 100, and ry=200 with max2=2.5 gives 80, so 80 is used.
        double pixelsPerUnit = Math.Min(rx / max1, ry / max2);        // equal-contribution axes
        double Sx(double v) => cx + v * pixelsPerUnit;
        double Sy(double v) => cy - v * pixelsPerUnit;

        var s = new StringBuilder();
        s.Append(Svg.Line(ctx.X0, cy, ctx.X1, cy, "#d6dfe9"));                       // zero reference lines
        s.Append(Svg.Line(cx, ctx.Y0, cx, ctx.Y1, "#d6dfe9"));
        foreach (var pt in p.Scores)
            s.Append($"<circle cx=\"{Svg.N(Sx(pt.PC1))}\" cy=\"{Svg.N(Sy(pt.PC2))}\" r=\"3.4\" fill=\"{Svg.Pal[pt.Group % Svg.Pal.Length]}\" fill-opacity=\"0.6\"/>");

        // Loadings: arrows from the origin, scaled to the score range.
        double arrow = Math.Min(max1, max2) * 0.92;
        var tips = new List<(double x, double y)>();
        var texts = new List<string>();
        for (int v = 0; v < p.Loadings.Length; v++)
        {
            // A loading row with fewer than two components is drawn with 0 for the missing
            // coordinate, so the arrow lies on an axis.
            double l1 = p.Loadings[v].Length > 0 ? p.Loadings[v][0] : 0, l2 = p.Loadings[v].Length > 1 ? p.Loadings[v][1] : 0;
            double tx = Sx(l1 * arrow), ty = Sy(l2 * arrow);
            s.Append(Svg.Line(cx, cy, tx, ty, "#1f2630", 1.6));
            // Arrow barbs.
            s.Append("<path d=\"M").Append(Svg.N(tx)).Append(' ').Append(Svg.N(ty))
                .Append(" L").Append(Svg.N(tx - (tx - cx) * 0.12 - (ty - cy) * 0.06)).Append(' ').Append(Svg.N(ty - (ty - cy) * 0.12 + (tx - cx) * 0.06))
                .Append(" M").Append(Svg.N(tx)).Append(' ').Append(Svg.N(ty))
                .Append(" L").Append(Svg.N(tx - (tx - cx) * 0.12 + (ty - cy) * 0.06)).Append(' ').Append(Svg.N(ty - (ty - cy) * 0.12 - (tx - cx) * 0.06))
                .Append("\" stroke=\"").Append("#1f2630").Append("\" stroke-width=\"1.4\" fill=\"none\"/>");
            // Tips and texts are filled in the same order, so index k refers to the same variable
            // in both lists.
            tips.Add((tx, ty)); texts.Add(FigureLayout.Fit(v < p.VarLabels.Length ? p.VarLabels[v] : "", 110, 10, 700));
        }
        var widths = texts.Select(t => FigureLayout.TextWidth(t, 10, 700)).ToList();
        // PlacePointLabels returns one placement per tip in input order, which the loop below
        // pairs with texts[k].
        var labels = FigureLayout.PlacePointLabels(tips, widths, 10.5, ctx.X0 + 2, ctx.W - 8, ctx.Y0 + FigureRenderer.BubbleMaxRadius, ctx.Y1 - 2);
        for (int k = 0; k < labels.Count; k++)
            s.Append(Svg.Text(labels[k].X, labels[k].Y, texts[k], 10, 700, "#1f2630", labels[k].Anchor));

        if (p.Groups.Length > 0)
        {
            // Palette fills items with one legend entry per group.
            var items = new List<(string, string)>(); FigureRenderer.Palette(p.Groups, items);
            s.Append(FigureRenderer.LegendTopRight(ctx, items));
        }
        s.Append(Svg.Text(ctx.X1, cy - 6, $"PC1 - {Svg.Fmt(v1, 0)}% var", 10, 400, "#9aa3ad", "end"));
        s.Append(Svg.Text(cx + 6, ctx.Y0 + 10, $"PC2 - {Svg.Fmt(v2, 0)}%", 10, 400, "#9aa3ad", "start"));
        s.Append(Svg.Text(ctx.X0, ctx.Y1 + FigureRenderer.BubbleMaxRadius, "Equal axis scales; points are standardized scores, arrows the loadings (correlation with each component)", 10, 400, "#9aa3ad", "start"));
        return s.ToString();
    }

    // --- PCA scree plot: per-component variance share (bars) + cumulative line ---
    private static string Scree(PlotBox ctx, PcaResult p)
    {
        double[] expl = p.ExplainedPct;
        if (expl.Length == 0) return CenterNote(ctx, "No data");
        double ymax = expl.Max() * 1.16;
        var eticks = Svg.Ticks(0, ymax, 5); double top = eticks[^1];
        if (top <= 0) top = 1;                                        // degenerate: all variance in one component
        double Sc(double v) => ctx.Y1 - v / top * (ctx.Y1 - ctx.Y0);                 // variance-share scale (left axis)
        // The cumulative line uses a fixed 0-100% scale that does not depend on the bar ticks. Its
        // right axis labels are therefore always 0, 25, 50, 75 and 100.
        double Sc2(double v) => ctx.Y1 - v / 100 * (ctx.Y1 - ctx.Y0);                // cumulative scale (right axis, 0-100%)
        var s = new StringBuilder();
        foreach (var v in eticks)
        {
            s.Append(Svg.Line(ctx.X0, Sc(v), ctx.X1, Sc(v), "#d6dfe9"));
            s.Append(Svg.Text(ctx.X0 - 8, Sc(v) + 3.5, $"{Svg.Fmt(v, 0)}%", 10.5, 400, "#9aa3ad", "end"));
        }
        s.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, "#cdd3da", 1));
        double bw = (ctx.X1 - ctx.X0) / expl.Length;
        double cum = 0;
        var pts = new List<(double x, double y)>();
        for (int i = 0; i < expl.Length; i++)
        {
            // Bars take 56% of their slot and are centred in it, leaving 22% of the slot on each
            // side.
            double v = expl[i], bx = ctx.X0 + i * bw, md = bw * 0.56, left = bx + (bw - md) / 2;
            s.Append(Svg.Rect(left, Sc(v), md, ctx.Y1 - Sc(v), Svg.Pal[0], 2));
            s.Append(Svg.Text(bx + bw / 2, Sc(v) - 6, $"{Svg.Fmt(v, 0)}%", 10.5, 700, "#1f2630", "middle"));
            s.Append(Svg.Text(bx + bw / 2, ctx.Y1 + 15, $"PC{i + 1}", 10.5, 400, "#5b6573", "middle"));
            // The running sum gives the cumulative height at each bar centre. For example, shares
            // of 60, 25 and 10 give 60, 85 and 95.
            cum += v; pts.Add((bx + bw / 2, cum));
        }
        s.Append(Svg.Line(ctx.X1, ctx.Y0, ctx.X1, ctx.Y1, "#cdd3da", 1));
        foreach (var _x in new[] { 0, 25, 50, 75, 100 })
            s.Append(Svg.Text(ctx.X1 + 8, Sc2(_x) + 3.5, $"{(int)_x}%", 10.5, 400, Svg.Pal[1], "start"));
        // Cumulative line + markers in category-2.
        var d = new StringBuilder();
        for (int i = 0; i < pts.Count; i++) d.Append(i == 0 ? "M" : "L").Append(Svg.N(pts[i].x)).Append(' ').Append(Svg.N(Sc2(pts[i].y))).Append(' ');
        s.Append($"<path d=\"{d}\" fill=\"none\" stroke=\"{Svg.Pal[1]}\" stroke-width=\"2\"/>");
        foreach (var (x, y) in pts) s.Append(Svg.Circle(x, Sc2(y), 3, Svg.Pal[1], null, 1));
        // pts is never empty here, because expl is non-empty and adds one point per component.
        s.Append(Svg.Text(pts[^1].x - 6, Sc2(pts[^1].y) + FigureRenderer.BubbleMaxRadius, "cumulative", 10, 700, Svg.Pal[1], "end"));
        s.Append(FigureRenderer.BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2, ctx.Y1 + 32, "Variance explained by principal component"));
        return s.ToString();
    }

    // --- PCA loadings heatmap: variables x the first components, diverging cells ---
    private static string LoadingsHeat(PlotBox ctx, PcaResult p)
    {
        string[] vars = p.VarLabels;
        if (vars.Length == 0 || p.Loadings.Length == 0) return CenterNote(ctx, "No data");
        // n caps rows at whichever of labels or loadings is shorter. comps shows at most the first
        // three components, counted from the first loading row.
        int n = Math.Min(vars.Length, p.Loadings.Length), comps = Math.Min(3, p.Loadings[0].Length);
        double x0 = ctx.X0, w = (ctx.X1 - x0) / Math.Max(1, comps), rowH = (ctx.Y1 - ctx.Y0 - 8) / vars.Length;
        var s = new StringBuilder();
        for (int c = 0; c < comps; c++) s.Append(Svg.Text(x0 + c * w + w / 2, ctx.Y0 - 6, $"PC{c + 1}", 11, 700, "#5b6573", "middle"));
        for (int i = 0; i < n; i++)
        {
            s.Append(Svg.Text(ctx.X0 - 8, ctx.Y0 + i * rowH + rowH / 2 + 4, LeftLabel(ctx, vars[i], 400), 11, 400, "#5b6573", "end"));
            for (int c = 0; c < comps; c++)
            {
                // Magnitudes above 0.5 get white text, keeping the value readable on the stronger
                // diverging colours.
                double v = p.Loadings[i][c]; bool light = Math.Abs(v) > 0.5;
                s.Append(Svg.Rect(x0 + c * w + 2, ctx.Y0 + i * rowH + 2, w - 4, rowH - 4, Div(v), 3));
                s.Append(Svg.Text(x0 + c * w + w / 2, ctx.Y0 + i * rowH + rowH / 2 + 4, Sgn(v, 2), LabelSize, 700, light ? "#fff" : "#1f2630", "middle"));
            }
        }
        // Diverging legend strip.
        double ly = ctx.Y1 + 6, lw = 150, steps = lw;
        // The strip draws one 1-pixel line per pixel. t runs from -1 at i=0 up to about 0.987 at
        // i=149, so +1 itself is never sampled.
        for (int i = 0; i < lw; i++) { double t = -1 + 2.0 * i / steps; s.Append(Svg.Line(x0 + i, ly, x0 + i, ly + 8, Div(t))); }
        s.Append(Svg.Text(x0, ly + 21, "-1", 10, 400, "#9aa3ad", "start")); s.Append(Svg.Text(x0 + lw, ly + 21, "+1", 10, 400, "#9aa3ad", "end"));
        s.Append(Svg.Text(x0 + lw / 2, ly + 21, "loading", 10, 400, "#9aa3ad", "middle"));
        return s.ToString();
    }

    // --- Dendrogram: linkage tree over the leaves, height axis on the left ---
    private static string Dendrogram(PlotBox ctx, DendrogramResult d)
    {
        // Collect must run before n is read, because it is what fills leaves.
        var root = d.Root; var leaves = new List<DendroNode>(); Collect(root);
        int n = leaves.Count; if (n == 0) return CenterNote(ctx, "No data");
        // The 5% headroom keeps the root bar below the top edge. The floor avoids dividing by zero
        // when the root height is 0.
        double maxH = Math.Max(1e-9, root.Height) * 1.05;
        double x0 = ctx.X0 + 96 - 10, topY = ctx.Y0 + 10, botLab = ctx.Y1 - 6;
        double w = ctx.X1 - x0 - 10;
        double Y(double h) => botLab - h / maxH * (botLab - topY);
        var lx = new Dictionary<DendroNode, double>();
        // Leaves are spread evenly in depth-first order, with A before B. For n=3 the positions
        // are x0, x0+w/2 and x0+w. A single leaf is centred.
        for (int i = 0; i < n; i++) lx[leaves[i]] = x0 + (n == 1 ? 0.5 : (double)i / (n - 1)) * w;
        // An internal node sits at the mean of its two children's positions, applied recursively.
        // This is not the mean over all of its leaves.
        double Child(DendroNode node) => node.IsLeaf ? lx[node] : (Child(node.A!) + Child(node.B!)) / 2;
        var s = new StringBuilder();
        foreach (var tv in Svg.TicksWithin(0, maxH, 4))
        {
            s.Append(Svg.Line(ctx.X0 + 40, Y(tv), ctx.X1, Y(tv), "#d6dfe9")); s.Append(Svg.Text(ctx.X0 + 36, Y(tv) + 3.5, Svg.Fmt(tv, 1), 10, 400, "#9aa3ad", "end"));
        }
        // Axis title ("Linkage distance"): rotated -90 degrees beside the height axis.
        double ptx = ctx.X0 + FigureRenderer.BubbleMaxRadius, pty = (topY + botLab) / 2;
        const string ptf = "'Source Sans 3', system-ui, sans-serif";
        s.Append($"<text x=\"{Svg.N(ptx)}\" y=\"{Svg.N(pty)}\" font-family=\"{ptf}\" font-size=\"10.5\" fill=\"#5b6573\" text-anchor=\"middle\" transform=\"rotate(-90 {Svg.N(ptx)} {Svg.N(pty)})\">Linkage distance</text>");
        // Branches: solid step lines, pixel-aligned.
        void DrawB(DendroNode node)
        {
            if (node.IsLeaf) return;
            var a = node.A!; var b = node.B!;
            double x1 = Child(a), x2 = Child(b), yn = Y(node.Height);
            // Each branch is one step path. It rises from child A's height to the node's height,
            // crosses over, then drops to child B's height.
            s.Append("<path d=\"M").Append(Svg.N(x1)).Append(' ').Append(Svg.N(Y(a.Height))).Append(" L").Append(Svg.N(x1)).Append(' ').Append(Svg.N(yn))
             .Append(" L").Append(Svg.N(x2)).Append(' ').Append(Svg.N(yn)).Append(" L").Append(Svg.N(x2)).Append(' ').Append(Svg.N(Y(b.Height))).Append('\"')
             .Append(" stroke=\"#1f2630\" stroke-width=\"1.2\" fill=\"none\" shape-rendering=\"crispEdges\"/>");
            DrawB(a); DrawB(b);
        }
        DrawB(root);
        for (int i = 0; i < n; i++)
            s.Append(Svg.Circle(lx[leaves[i]], botLab, 4, Svg.Pal[i % Svg.Pal.Length]));
        // The category axis gets a copy of ctx narrowed to the leaf span, so the labels line up
        // with the leaf dots.
        var cat = FigureRenderer.CategoryAxis(ctx with { X0 = x0, X1 = x0 + w }, leaves.Select(l => l.Label ?? "").ToList(), true, i => lx[leaves[i]], botLab);
        s.Append(cat);
        s.Append(Svg.Text(ctx.X1, ctx.Y0 - 2, "Average linkage - standardized indicators", 10, 400, "#9aa3ad", "end"));
        return s.ToString();

        void Collect(DendroNode node)
        {
            if (node.IsLeaf) { leaves.Add(node); return; }
            Collect(node.A!); Collect(node.B!);
        }
    }

    // --- Two-variable clustering scatter: PC1 vs PC2 with k-means centroids ---
    private static string ClusterScatter(PlotBox ctx, ClusterResult c)
    {
        if (c.Points.Count == 0) return CenterNote(ctx, "No data");
        double xmax = Math.Max(1e-9, c.Points.Max(p => Math.Abs(p.PC1))) * 1.12;
        double ymax = Math.Max(1e-9, c.Points.Max(p => Math.Abs(p.PC2))) * 1.12;
        double cx = (ctx.X0 + ctx.X1) / 2, cy = (ctx.Y0 + ctx.Y1) / 2;
        const double pad = FigureRenderer.BubbleMaxRadius;
        double rx = (ctx.X1 - ctx.X0) / 2 - pad, ry = (ctx.Y1 - ctx.Y0) / 2 - pad;
        // Unlike the biplot, each axis is scaled on its own to fill its half-extent. Distances are
        // therefore not comparable between PC1 and PC2.
        double Sx(double v) => cx + v / xmax * rx;
        double Sy(double v) => cy - v / ymax * ry;
        var s = new StringBuilder();
        s.Append(Svg.Line(ctx.X0, cy, ctx.X1, cy, "#d6dfe9")); s.Append(Svg.Line(cx, ctx.Y0, cx, ctx.Y1, "#d6dfe9"));
        foreach (var p in c.Points)
            s.Append($"<circle cx=\"{Svg.N(Sx(p.PC1))}\" cy=\"{Svg.N(Sy(p.PC2))}\" r=\"3.6\" fill=\"{Svg.Pal[p.Cluster % Svg.Pal.Length]}\" fill-opacity=\"0.62\"/>");
        // Centroids: cluster-colored X carrying a cluster-colored dashed halo.
        for (int i = 0; i < c.Centroids.Count; i++)
        {
            // A centroid's first two entries are taken as PC1 and PC2. Its colour comes from index
            // i, matching the Cluster index used for the points.
            var ct = c.Centroids[i]; double px = Sx(ct[0]), py = Sy(ct[1]); string fill = Svg.Pal[i % Svg.Pal.Length];
            s.Append($"<path d=\"M{Svg.N(px - 6)} {Svg.N(py - 6)} L{Svg.N(px + 6)} {Svg.N(py + 6)} M{Svg.N(px + 6)} {Svg.N(py - 6)} L{Svg.N(px - 6)} {Svg.N(py + 6)}\" stroke=\"{fill}\" stroke-width=\"3\" stroke-linecap=\"round\"/>");
            // The dash pattern is spliced into the self-closing tag that Circle returns.
            s.Append(Svg.Circle(px, py, 13, "none", fill, 1.4).Replace("/>", " stroke-dasharray=\"3 3\"/>"));
        }
        s.Append(FigureRenderer.LegendTopRight(ctx, Enumerable.Range(0, c.K).Select(i => ($"Cluster {i + 1}", Svg.Pal[i % Svg.Pal.Length])).ToList()));
        s.Append(Svg.Text(ctx.X1, cy - 6, "PC1", 10, 400, "#9aa3ad", "end"));
        s.Append(Svg.Text(cx + 6, ctx.Y0 + 10, "PC2", 10, 400, "#9aa3ad", "start"));
        string ncap = c.VariableCount > 0
            ? $"k-means (k = {c.K}) on {c.VariableCount} standardized variables, shown on PC1 and PC2 ({Svg.Fmt(c.RetainedVariance, 0)}% of variance)"
            : $"k-means (k = {c.K}) shown on PC1 and PC2";
        s.Append(Svg.Text(ctx.X0, ctx.Y1 + FigureRenderer.BubbleMaxRadius, $"{ncap} - x = centroid", 10.5, 400, "#9aa3ad", "start"));
        return s.ToString();
    }

    // --- Network snapshot charts (sankey / chord) ---
    private string PlotNetwork(PlotBox ctx, string type, NetworkResult? d) => d == null ? CenterNote(ctx, "No data") : type switch
    {
        "sankey" => Sankey(ctx, d),
        "chord" => Chord(ctx, d),
        _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet.")
    };

    // --- Network metrics tables (centrality, flow-matrix, transition, net-summary) ---
    private string PlotMetrics(PlotBox ctx, string type, NetworkResult? d) => d == null ? CenterNote(ctx, "No data") : type switch
    {
        "centrality" => CentralityTable(ctx, d),
        "flow-matrix" => FlowMatrix(ctx, d, transition: false),
        "transition" => FlowMatrix(ctx, d, transition: true),
        "net-summary" => NetSummary(ctx, d),
        _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet.")
    };

    private static Dictionary<string, int> NodeIndex(NetworkResult d)
    {
        var idx = new Dictionary<string, int>();
        // If a node name appears twice, the later index overwrites the earlier one.
        for (int i = 0; i < d.Nodes.Count; i++) idx[d.Nodes[i]] = i;
        return idx;
    }

    // --- Two-column Sankey: source totals -> target totals, paths sized by flow ---
    private static string Sankey(PlotBox ctx, NetworkResult d)
    {
        var left = d.Sources; var right = d.Targets;
        if (left.Count == 0 || right.Count == 0 || d.TotalFlow <= 0) return CenterNote(ctx, "No data");
        var ni = NodeIndex(d);
        // Every source and target name must be present in Nodes. Otherwise the dictionary lookup
        // throws.
        double Flow(int si, int tj) => d.Matrix[ni[left[si]]][ni[right[tj]]];
        double[] sourceTot = new double[left.Count], targetTot = new double[right.Count];
        for (int i = 0; i < left.Count; i++) for (int j = 0; j < right.Count; j++) { double v = Flow(i, j); sourceTot[i] += v; targetTot[j] += v; }
        double total = Math.Max(1e-9, d.TotalFlow);
        double top = ctx.Y0 + 18, bot = ctx.Y1;
        int maxCount = Math.Max(left.Count, right.Count);
        double nodeGap = 14;
        // Scale is pixels per unit of flow after the gaps of the taller column are removed. For
        // example, 400 px with 3 nodes and a 14 px gap leaves 372 px; with a total of 100 that
        // gives 3.72 px per unit.
        double scale = (bot - top - nodeGap * (maxCount - 1)) / total;
        // The target column reserves the widest target name plus a gap.
        double targetNameW = 0;
        foreach (var t in right) targetNameW = Math.Max(targetNameW, FigureLayout.TextWidth(t, 11, 600));
        // The target label column is capped at 30% of the plot width. Longer names are cut by Fit
        // below.
        double colW = Math.Min(targetNameW + 8, (ctx.X1 - ctx.X0) * 0.3);
        double bx0 = ctx.X0, bx1 = ctx.X1 - 13 - colW;
        var sourceStack = StackNodes(sourceTot, scale, nodeGap, top, bot, left.Count);
        var targetStack = StackNodes(targetTot, scale, nodeGap, top, bot, right.Count);
        var s = new StringBuilder();
        for (int i = 0; i < left.Count; i++)
        {
            for (int j = 0; j < right.Count; j++)
            {
                // Zero or negative flows draw nothing and do not advance the cursors.
                double v = Flow(i, j); if (v <= 0) continue;
                double h = v * scale;
                // Each ribbon takes the next slice of its source and target bars. Advancing the
                // cursors keeps ribbons stacked without overlap, in source-then-target order.
                double sy = sourceStack[i].cursor; sourceStack[i].cursor += h;
                double ty = targetStack[j].cursor; targetStack[j].cursor += h;
                // Ribbons start after the 13 px source bar and end at the target bar's left edge.
                double xs = bx0 + 13, xt = bx1, mid = (xs + xt) / 2;
                // Each ribbon is a closed band of two cubic curves. Their control points sit at
                // the midpoint x, giving horizontal tangents at both ends.
                s.Append("<path d=\"M").Append(Svg.N(xs)).Append(' ').Append(Svg.N(sy))
                 .Append(" C").Append(Svg.N(mid)).Append(' ').Append(Svg.N(sy)).Append(' ').Append(Svg.N(mid)).Append(' ').Append(Svg.N(ty)).Append(' ').Append(Svg.N(xt)).Append(' ').Append(Svg.N(ty))
                 .Append(" L").Append(Svg.N(xt)).Append(' ').Append(Svg.N(ty + h))
                 .Append(" C").Append(Svg.N(mid)).Append(' ').Append(Svg.N(ty + h)).Append(' ').Append(Svg.N(mid)).Append(' ').Append(Svg.N(sy + h)).Append(' ').Append(Svg.N(xs)).Append(' ').Append(Svg.N(sy + h))
                 .Append(" Z\" fill=\"").Append(Svg.Pal[i % Svg.Pal.Length]).Append("\" fill-opacity=\"0.38\"/>");
            }
        }
        // Column headers: clamp to the column's width gutter; the header sits above the bars, never covering the top node.
        double colGutter = (bx1 - bx0) / 2 - 8;
        s.Append(Svg.Text(bx0, ctx.Y0 + 6, FigureLayout.Fit(d.FromLabel ?? "Source", colGutter, 11, 700), 11, 700, "#9aa3ad", "start"));
        s.Append(Svg.Text(bx1 + 13, ctx.Y0 + 6, FigureLayout.Fit(d.ToLabel ?? "Target", colGutter, 11, 700), 11, 700, "#9aa3ad", "end"));
        for (int i = 0; i < left.Count; i++)
        {
            double h = sourceStack[i].height;
            s.Append(Svg.Rect(bx0, sourceStack[i].top, 13, h, Svg.Pal[i % Svg.Pal.Length], 2));
            s.Append(Svg.Text(bx0 - 8, sourceStack[i].top + h / 2 + 4, LeftLabel(ctx, left[i], 600), 11, 600, "#5b6573", "end"));
        }
        for (int j = 0; j < right.Count; j++)
        {
            double h = targetStack[j].height;
            s.Append(Svg.Rect(bx1, targetStack[j].top, 13, h, Svg.Pal[j % Svg.Pal.Length], 2));
            // Target labels are clipped to the reserved column.
            s.Append(Svg.Text(bx1 + 13 + 6, targetStack[j].top + h / 2 + 4, FigureLayout.Fit(right[j], colW - 6, 11, 600), 11, 600, "#5b6573", "start"));
        }
        return s.ToString();
    }

    private static (double top, double height, double cursor)[] StackNodes(double[] strengths, double scale, double nodeGap, double topY, double botY, int count)
    {
        double totalH = strengths.Sum() * scale + nodeGap * (count - 1);
        // The stack is centred vertically. When a column's totals are below TotalFlow, it is
        // shorter and sits in the middle.
        double y = topY + (botY - topY - totalH) / 2;           // centre the node stack
        var result = new (double top, double height, double cursor)[count];
        for (int i = 0; i < count; i++)
        {
            double h = strengths[i] * scale;
            // The cursor is a field of an array element, so the updates made by the caller's
            // ribbon loop persist in the array.
            result[i] = (y, h, y);   // (top, height, running cursor) - cursor starts at the top; height added per path
            y = y + h + nodeGap;
        }
        return result;
    }
}
