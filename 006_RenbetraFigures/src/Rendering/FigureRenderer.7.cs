namespace Renbetra.Figures.Rendering;

using System;
using System.Collections.Generic;
using System.Text;

/// <summary>
/// Renders figures to SVG.
/// </summary>
public sealed partial class FigureRenderer
{
    /// <summary>
    /// Draws a cross-tab as a table: nested column-category headers, nested row-category cells, one
    /// value per leaf cell, then an "All" column of row totals and an "All" row of column totals
    /// with the grand total in the corner.
    /// </summary>
    private string Crosstab(PlotBox ctx, CrosstabResult d)
    {
        // Cartesian product of the dimensions' categories, first dimension outermost. With dims of
        // 2 and 3 categories this yields 6 paths in order a1b1, a1b2, a1b3, a2b1... An empty dims
        // list yields one empty path, so a table without row or column variables still has one row
        // or column.
        List<List<string>> Product(List<CrosstabDim> dims)
        {
            var p = new List<List<string>> { new List<string>() };
            foreach (var dim in dims)
            {
                var next = new List<List<string>>();
                foreach (var path in p)
                    foreach (var c in dim.Cats)
                    {
                        var s = new List<string>(path);
                        s.Add(c);
                        next.Add(s);
                    }
                p = next;
            }
            return p;
        }

        // Joins the path prefix up to and including level, so adjacent leaves are merged into one
        // header span only when every outer category matches as well, not just the category at
        // this level.
        string Key(List<string> path, int level)
        {
            var sb = new StringBuilder();
            for (int i = 0; i <= level; i++)
            {
                if (i > 0) sb.Append('|');
                sb.Append(path[i]);
            }
            return sb.ToString();
        }

        int DecimalsFor(string name) => CrosstabDecimals(name);

        string StrokeRect(double x, double y, double w, double h, string fill, string stroke)
            => "<rect x=\"" + Svg.N(x) + "\" y=\"" + Svg.N(y) + "\" width=\"" + Svg.N(w) + "\" height=\"" + Svg.N(h)
               + "\" fill=\"" + fill + "\" stroke=\"" + stroke + "\" stroke-width=\"1\"/>";

        // Out-of-range indexes give NaN instead of throwing, so a Values grid smaller than the
        // category product still renders.
        double Val(int r, int c)
        {
            if (r < 0 || r >= d.Values.Count) return double.NaN;
            var row = d.Values[r];
            return c < 0 || c >= row.Count ? double.NaN : row[c];
        }

        // An unavailable margin is shown as a dash rather than a misleading zero.
        string Margin(double v, bool available) => available ? Svg.Fmt(v, DecimalsFor(d.MeasureLabel)) : "–";

        if (d.Values.Count == 0) return CenterNote(ctx, "No data");

        var rows = Product(d.RowDims);
        var cols = Product(d.ColDims);
        // Totals are trusted only when their count matches the number of leaf rows or columns; any
        // other length suppresses the whole margin.
        var showRt = d.RowTotals.Count == rows.Count;
        var showCt = d.ColTotals.Count == cols.Count;
        var hLevels = Math.Max(d.ColDims.Count, 1);
        var vLevels = Math.Max(d.RowDims.Count, 1);
        var x0 = ctx.X0;
        var x1 = ctx.X1;
        var y0 = ctx.Y0;
        var y1 = ctx.Y1;
        var totalW = x1 - x0;
        // The row header takes at least 120 units, or what its labels need, but never more than
        // 46% of the width.
        var rowHead = Math.Min(totalW * 0.46, Math.Max(120, CrosstabRowHeaderNeed(d)));
        var vColW = rowHead / vLevels;
        var times = cols.Count;
        // One extra slot is reserved for the "All" column, so 4 leaf columns over 500 units of
        // data width give 100 units each.
        var denom = times + 1;
        var dataW = totalW - rowHead;
        var colW_ = dataW / denom;

        // Column level rows grow when a category name has to wrap onto two lines.
        var headerWraps = HeadersWrap(CrosstabHeaders(d), colW_, 11);
        var headerLevelHeight = headerWraps ? CrosstabWrappedHeaderRowHeight : CrosstabHeaderRowHeight;
        var headerHeight = hLevels * headerLevelHeight;
        var dy0 = y0 + headerHeight;
        var dAvail = y1 - dy0;
        // The plus one leaves room for the grand-total row; rows are capped at 30 units tall.
        var rowH = Math.Min(30, dAvail / (Math.Max(rows.Count, 1) + 1));
        var total = rows.Count + 1;

        // Body text is the smaller of what fits the row height and what lets the widest formatted
        // cell, plus 20 units of padding, fit the column width.
        var bodyType = Math.Min(RowTypeSize(rowH, 11), FitTypeSize(11, Widest(CrosstabCells(d, DecimalsFor(d.MeasureLabel)), 11, 600) + 20, colW_));

        var sb = new StringBuilder();

        var bottom = dy0 + total * rowH;
        // Opens a clipping group closed by the "</g>" further down; everything between is clipped
        // to the rounded table area.
        sb.Append(Svg.ClipBegin(x0, y0, totalW, bottom - y0, 4));
        sb.Append(Svg.Rect(x0, y0, totalW, headerHeight, "#dde5ee"));

        // Column variable levels.
        for (int r = 0; r < d.ColDims.Count; r++)
        {
            var y = y0 + (double)r * headerLevelHeight;
            var ri = 0;
            while (ri < cols.Count)
            {
                var cur = Key(cols[ri], r);
                var rj = ri;
                while (rj < cols.Count && Key(cols[rj], r) == cur) rj++;
                var x = x0 + rowHead + ri * colW_;
                var w = (rj - ri) * colW_;
                sb.Append(StrokeRect(x, y, w, headerLevelHeight, "none", "#d6dfe9"));
                // Wraps to two lines only when some header needed it, which is also when
                // headerLevelHeight was raised to hold them.
                var hlines = FigureLayout.WrapToWidth(cols[ri][r], w - 8, 11, headerWraps ? 2 : 1, 600);
                // Centres the block of lines vertically at 13 units per line; a single line sits 4
                // units below the middle to optically centre its baseline.
                var yh0 = y + headerLevelHeight / 2 + 4 - (hlines.Count - 1) * 13.0 / 2;
                for (int i = 0; i < hlines.Count; i++)
                    sb.Append(Svg.Text(x + w / 2, yh0 + i * 13, hlines[i], 11, 600, "#1f2630", "middle"));
                ri = rj;
            }
        }
        // With no column variables the single data column is labelled with the measure instead.
        if (d.ColDims.Count == 0)
            sb.Append(Svg.Text(x0 + rowHead + colW_ / 2, y0 + headerHeight / 2 + 4, d.MeasureLabel, 11, 600, "#1f2630", "middle"));

        // "All" total column header.
        var tx = x0 + rowHead + times * colW_;
        sb.Append(StrokeRect(tx, y0, colW_, headerHeight, "#d2dce7", "#d6dfe9"));
        sb.Append(Svg.Text(tx + colW_ / 2, y0 + headerHeight / 2 + 4, "All", 11, 600, Svg.Pal[0], "middle"));

        // Row variable level header cells.
        for (int r = 0; r < vLevels; r++)
        {
            var x = x0 + (double)r * vColW;
            sb.Append(StrokeRect(x, y0, vColW, headerHeight, "none", "#d6dfe9"));
            var name = r < d.RowDims.Count ? d.RowDims[r].Name : "";
            sb.Append(Svg.Text(x + 9, y0 + headerHeight - 8, FigureLayout.Fit(name, vColW - BubbleMaxRadius, 10.5, 600), 10.5, 600, "#5b6573", "start"));
        }

        // Body band fill / top borders, row cells, value cells, grand-total row and column.
        for (int r = 0; r < rows.Count; r++)
        {
            var y = dy0 + (double)r * rowH;
            // Every second row is banded, only across the data area.
            if (r % 2 == 1) sb.Append(Svg.Rect(x0 + rowHead, y, dataW, rowH, "#e2e8f0"));
            sb.Append(Svg.Line(x0 + rowHead, y, x1, y, "#d6dfe9"));
        }

        for (int r = 0; r < d.RowDims.Count; r++)
        {
            var ri = 0;
            while (ri < rows.Count)
            {
                var cur = Key(rows[ri], r);
                var rj = ri;
                while (rj < rows.Count && Key(rows[rj], r) == cur) rj++;
                var y = dy0 + (double)ri * rowH;
                var h = (rj - ri) * rowH;
                var x = x0 + (double)r * vColW;
                // With nested row variables, the outermost level gets a shaded fill and bold text
                // to mark the groups.
                if (d.RowDims.Count > 1 && r == 0) sb.Append(Svg.Rect(x, y, vColW, h, "#dde5ee"));
                sb.Append(StrokeRect(x, y, vColW, h, "none", "#d6dfe9"));
                var bold = r == 0 && d.RowDims.Count > 1;
                sb.Append(Svg.Text(x + 9, y + h / 2 + 4, FigureLayout.Fit(rows[ri][r], vColW - BubbleMaxRadius, bodyType, bold ? 600 : 400), bodyType, bold ? 600 : 400, bold ? "#1f2630" : "#5b6573", "start"));
                ri = rj;
            }
        }
        if (d.RowDims.Count == 0)
            sb.Append(Svg.Text(x0 + 9, dy0 + rowH / 2 + 4, "All", bodyType, 600, "#5b6573", "start"));

        for (int r = 0; r < rows.Count; r++)
        {
            var y = dy0 + (double)r * rowH;
            for (int c = 0; c < cols.Count; c++)
            {
                var v = Val(r, c);
                sb.Append(Svg.Text(x0 + rowHead + (double)c * colW_ + colW_ - 10, y + rowH / 2 + 4, Svg.Fmt(v, DecimalsFor(d.MeasureLabel)), bodyType, 400, "#5b6573", "end"));
            }
            sb.Append(Svg.Rect(tx, y, colW_, rowH, "rgba(15,108,189,0.04)"));
            var rt = showRt ? d.RowTotals[r] : 0;
            sb.Append(Svg.Text(tx + colW_ - 10, y + rowH / 2 + 4, Margin(rt, showRt), bodyType, 600, Svg.Pal[0], "end"));
        }

        // Grand-total row.
        var gy = dy0 + rows.Count * rowH;
        sb.Append(Svg.Rect(x0, gy, totalW, rowH, "#d2dce7"));
        sb.Append(Svg.Line(x0, gy, x1, gy, "#cdd3da"));
        sb.Append(Svg.Text(x0 + 9, gy + rowH / 2 + 4, "All", bodyType, 600, Svg.Pal[0], "start"));
        for (int c = 0; c < cols.Count; c++)
        {
            string v = Margin(showCt ? d.ColTotals[c] : 0, showCt);
            sb.Append(Svg.Text(x0 + rowHead + (double)c * colW_ + colW_ - 10, gy + rowH / 2 + 4, v, bodyType, 600, Svg.Pal[0], "end"));
        }
        // The grand total is shown only when both margins are valid.
        sb.Append(Svg.Text(tx + colW_ - 10, gy + rowH / 2 + 4, Margin(d.GrandTotal, showRt && showCt), bodyType, 600, Svg.Pal[0], "end"));

        var yEnd = gy + rowH;

        // Full grid lines across the whole table.
        for (int i = 0; i <= denom; i++)
            sb.Append(Svg.Line(x0 + rowHead + i * colW_, y0, x0 + rowHead + i * colW_, yEnd, "#d6dfe9"));
        for (int r = 0; r <= vLevels; r++)
        {
            // The last divider, between row headers and data, is drawn darker.
            var col = r == vLevels ? "#cdd3da" : "#d6dfe9";
            sb.Append(Svg.Line(x0 + r * vColW, y0, x0 + r * vColW, yEnd, col));
        }
        sb.Append(Svg.Line(x0, dy0, x1, dy0, "#cdd3da"));
        sb.Append("</g>");

        // Drawn after the clip group closes so the rounded outer border is not clipped itself.
        sb.Append("<rect x=\"").Append(Svg.N(x0)).Append("\" y=\"").Append(Svg.N(y0)).Append("\" width=\"").Append(Svg.N(totalW)).Append("\" height=\"").Append(Svg.N(yEnd - y0)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");


        return sb.ToString();
    }

    /// <summary>
    /// Draws a scatter plot, or a bubble plot when type is "bubble", with axes, ticks, an optional
    /// fit line with its R2, a group legend and a bubble-size legend.
    /// </summary>
    private string Scatter(PlotBox ctx, string type, ScatterResult d)
    {
        if (d.Points.Count == 0) return CenterNote(ctx, "No data");
        var bubble = type == "bubble";
        var sb = new StringBuilder();

        var xmin = double.PositiveInfinity;
        var xmax = double.NegativeInfinity;
        var ymin = double.PositiveInfinity;
        var ymax = double.NegativeInfinity;
        double sizeMax = 0;
        foreach (var p in d.Points)
        {
            xmin = Math.Min(xmin, p.X);
            xmax = Math.Max(xmax, p.X);
            ymin = Math.Min(ymin, p.Y);
            ymax = Math.Max(ymax, p.Y);
            if (p.Size.HasValue) sizeMax = Math.Max(sizeMax, p.Size.Value);
        }
        // Pads each axis by 8% of its range; a zero range, as when all points share one value,
        // gets a padding of 1 so the scale never divides by zero.
        var xpad = (xmax - xmin) * 0.08;
        if (xpad == 0) xpad = 1;
        var ypad = (ymax - ymin) * 0.08;
        if (ypad == 0) ypad = 1;
        xmin -= xpad;
        xmax += xpad;
        ymin -= ypad;
        ymax += ypad;
        var xSpan = xmax - xmin;
        if (xSpan == 0) xSpan = 1;
        var ySpan = ymax - ymin;
        if (ySpan == 0) ySpan = 1;

        var xt = Svg.TicksWithin(xmin, xmax, 5);
        var yt_ = Svg.TicksWithin(ymin, ymax, 5);
        Func<double, double> cx_ = v => ctx.X0 + (v - xmin) / xSpan * (ctx.X1 - ctx.X0);
        Func<double, double> cy_ = v => ctx.Y1 - (v - ymin) / ySpan * (ctx.Y1 - ctx.Y0);

        foreach (var ty in yt_)
        {
            sb.Append(Svg.Line(ctx.X0, cy_(ty), ctx.X1, cy_(ty), "#d6dfe9"));
            sb.Append(Svg.Text(ctx.X0 - 8, cy_(ty) + 3.5, Svg.Fmt(ty), 11, 400, "#9aa3ad", "end"));
        }

        foreach (var tx in xt)
        {
            sb.Append(Svg.Line(cx_(tx), ctx.Y1, cx_(tx), ctx.Y1 + 4, "#cdd3da"));
            sb.Append(Svg.Text(cx_(tx), ctx.Y1 + 16, Svg.Fmt(tx), 11, 400, "#9aa3ad", "middle"));
        }

        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, "#cdd3da"));
        sb.Append(Svg.Line(ctx.X0, ctx.Y1, ctx.X1, ctx.Y1, "#cdd3da"));
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2, ctx.Y1 + AnovaRowHeight, d.XLabel, LabelSize));
        var yAxisX = ctx.X0 - 42;
        var yAxisY = (ctx.Y0 + ctx.Y1) / 2;
        sb.Append("<text x=\"").Append(Svg.N(yAxisX)).Append("\" y=\"").Append(Svg.N(yAxisY)).Append("\" font-family=\"").Append("'Source Sans 3', system-ui, sans-serif").Append("\" font-size=\"11.5\" fill=\"").Append("#5b6573").Append("\" text-anchor=\"middle\" transform=\"rotate(-90 ").Append(Svg.N(yAxisX)).Append(' ').Append(Svg.N(yAxisY)).Append(")\">").Append(Svg.Esc(d.YLabel)).Append("</text>");

        var groups = new List<string>();
        foreach (var p in d.Points)
            if (p.Group != null && !groups.Contains(p.Group)) groups.Add(p.Group);

        if (d.Fit != null)
        {
            var slope = d.Fit.Slope;
            var intercept = d.Fit.Intercept;
            // The fit line runs across the whole padded x range, not just the data.
            sb.Append(Svg.Line(cx_(xmin), cy_(intercept + slope * xmin), cx_(xmax), cy_(intercept + slope * xmax), "#1f2630", 1.6, "5 4"));
            sb.Append(Svg.Text(ctx.X0 + 6, ctx.Y0 + 12, "R2 = " + Sgn(d.Fit.R2, 3), 11, 600, "#1f2630", "start"));
        }

        // Guards the division in Radius when no point has a positive size.
        var sizeMax_ = sizeMax > 0 ? sizeMax : 1;
        // Area scales with size: radius runs from 4 at size 0 to 20 at the largest size, so a
        // quarter of the maximum gives 4 + 0.5 * 16 = 12.
        double Radius(double v) => 4 + Math.Sqrt(v / sizeMax_) * 16;

        foreach (var p in d.Points)
        {
            var index = p.Group != null ? groups.IndexOf(p.Group) : 0;
            if (index < 0) index = 0;
            // Colours repeat after eight groups.
            var col = Svg.Pal[index % 8];
            // Bubble points without a size are drawn as small 3-unit dots.
            var r = bubble ? (p.Size.HasValue ? Radius(p.Size.Value) : 3.0) : 4.2;
            var op = bubble ? "0.5" : "0.72";
            sb.Append("<circle cx=\"").Append(Svg.N(cx_(p.X))).Append("\" cy=\"").Append(Svg.N(cy_(p.Y))).Append("\" r=\"").Append(Svg.N(r)).Append("\" fill=\"").Append(col).Append("\" fill-opacity=\"").Append(op).Append("\" stroke=\"").Append(col).Append("\" stroke-width=\"1\"/>");
        }

        if (groups.Count > 0)
        {
            var entries = new List<(string label, string fill)>();
            Palette(groups, entries);
            sb.Append(LegendTopRight(ctx, entries));
        }

        if (bubble && sizeMax > 0)
        {
            var sizeLegendW = CrosstabWrappedHeaderRowHeight + FigureLayout.TextWidth(Svg.Fmt(sizeMax_), 10, 400) + 4;
            sb.Append(SizeLegend(ctx.X1 - sizeLegendW, ctx.Y0 + 28 + 22, d.SizeLabel ?? "Size", SizeLegendEntries(sizeMax_, Radius)));
        }

        return sb.ToString();
    }
}
