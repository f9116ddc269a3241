using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Renbetra.Figures.Stats;

namespace Renbetra.Figures.Rendering;

public sealed partial class FigureRenderer
{
    // ===== Pairwise correlation matrix =====
    private string CorrMatrix(PlotBox ctx, MultiVarResult d)
    {
        int k = d.Labels.Count;
        if (k == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        double left = ctx.X0;                            // small label sits at the left margin
        double y0 = ctx.Y0 + 72;
        // Takes the smaller of the width and the height left after the footer, so cells stay
        // square and the legend fits below.
        double side = Math.Min(ctx.X1 - left, ctx.Y1 - AnovaCardHeight - y0);   // square matrix leaving the footer its room
        double c = side / k;

        for (int j = 0; j < k; j++)
        {
            double x = left + j * c + c / 2;
            double y = y0 - 9;
            s.Append("<text x=\"").Append(Svg.N(x)).Append("\" y=\"").Append(Svg.N(y)).Append("\" font-family=\"").Append(Svg.AdFont).Append("\" font-size=\"10.5\" font-weight=\"600\" fill=\"").Append(Svg.LblColor).Append("\" text-anchor=\"start\" transform=\"rotate(-40 ").Append(Svg.N(x)).Append(' ').Append(Svg.N(y)).Append(")\">")
                .Append(Svg.Esc(FigureLayout.Fit(d.Labels[j], 96, 10.5, 600))).Append("</text>");
        }

        // Wider entries earn a second line so the Pearson value isn't clipped.
        double valueSz = Math.Min(13.0, c * 0.28);
        double subSz = Math.Min(11.0, c * 0.22);
        // Stars are shown only when a cell is at least one table row tall; smaller cells show the
        // value alone.
        bool starsFit = c >= AnovaRowHeight;
        for (int i = 0; i < k; i++)
        {
            double y = y0 + i * c;
            s.Append(Svg.Text(left - 8, y + c / 2 + 4, LeftLabel(ctx, d.Labels[i], 600), 11, 600, Svg.LblColor, "end"));
            for (int j = 0; j < k; j++)
            {
                double x = left + j * c;
                // The diagonal is always drawn as exactly 1, whatever R holds there.
                double r = i == j ? 1 : d.R[i][j];
                string fill = Div(r);
                bool dark = Svg.IsDarkFill(fill);
                s.Append(Svg.Rect(x + 1.5, y + 1.5, c - 3, c - 3, fill, 4));
                string stars = i != j && starsFit ? Stars(d.P[i][j]) : "";
                // When stars are present the value moves up to make room for the star line beneath
                // it; otherwise it is vertically centred using 0.35 of the font size as a baseline
                // offset.
                double valueY = y + c / 2 + (stars.Length > 0 ? -1 : valueSz * 0.35);
                s.Append(Svg.Text(x + c / 2, valueY, i == j ? "1.00" : Sgn(r, 2), valueSz, 600, dark ? "#fff" : "#1f2630", "middle"));
                if (stars.Length > 0)
                    s.Append(Svg.Text(x + c / 2, y + c / 2 + subSz + 2, stars, subSz, 600, dark ? "rgba(255,255,255,.9)" : Svg.LblColor, "middle"));
            }
        }

        double legY = y0 + side + CrosstabHeaderRowHeight;
        double barX = left;
        int barN = 168;
        for (int i = 0; i < barN; i++)
        {
            // Samples r from -1 up to just below +1 in 168 steps, drawing one 1-pixel line per
            // sample, so the bar is exactly barN pixels wide and its end labels line up with barX
            // and barX + barN.
            double r = -1 + 2.0 * i / barN;
            s.Append(Svg.Line(barX + i, legY, barX + i, legY + 8, Div(r), 1.0, null));
        }
        s.Append(Svg.Text(barX, legY + 21, "-1", 10, 400, Svg.FaintFg, "start"));
        s.Append(Svg.Text(barX + barN, legY + 21, "+1", 10, 400, Svg.FaintFg, "end"));
        s.Append(Svg.Text(barX + barN / 2, legY + 21, "Pearson r", 10, 400, Svg.FaintFg, "middle"));
        s.Append(Svg.Text(ctx.X1, legY + 21, "* p<.05    ** p<.01    *** p<.001    (n=" + Svg.Int(d.N) + ")", 10.5, 400, Svg.FaintFg, "end"));
        return s.ToString();
    }

    // ===== Scatter matrix =====
    private string Splom(PlotBox ctx, MultiVarResult d)
    {
        // Shows at most four variables, and never more than the number of data columns, so a label
        // without a column is never indexed.
        int k = Math.Min(4, d.Labels.Count);
        if (k > d.Columns.Count) k = d.Columns.Count;
        if (k == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        var cols = d.Columns;

        var range = new List<double[]>();
        for (int j = 0; j < k; j++)
        {
            var col = cols[j];
            double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
            foreach (double v in col) { if (v < lo) lo = v; if (v > hi) hi = v; }
            // An empty column leaves lo at +infinity; it falls back to a 0..1 range so the scaling
            // below stays finite.
            if (double.IsInfinity(lo)) { lo = 0; hi = 1; }
            range.Add(new[] { lo, hi });
        }

        double side = Math.Min(ctx.X1 - ctx.X0, ctx.Y1 - ctx.Y0);
        double c = side / k;
        double left = ctx.X0 + (ctx.X1 - ctx.X0 - side) / 2;
        double top = ctx.Y0;

        for (int i = 0; i < k; i++)
        {
            for (int j = 0; j < k; j++)
            {
                double x = left + j * c, y = top + i * c;
                s.Append("<rect x=\"").Append(Svg.N(x + 1.5)).Append("\" y=\"").Append(Svg.N(y + 1.5)).Append("\" width=\"").Append(Svg.N(c - 3)).Append("\" height=\"").Append(Svg.N(c - 3)).Append("\" fill=\"#fff\" stroke=\"").Append(Svg.LineColor).Append("\" stroke-width=\"1\" rx=\"3\"/>");
                if (i == j)
                {
                    var wrapped = FigureLayout.WrapToWidth(d.Labels[i], c - 8, 10.5, 3, 600);
                    double ty = y + c / 2 + 4 - (wrapped.Count - 1) * 13 / 2.0;
                    for (int n = 0; n < wrapped.Count; n++)
                        s.Append(Svg.Text(x + c / 2, ty + n * 13, wrapped[n], 10.5, 600, "#1f2630", "middle"));
                }
                else if (j < i)
                {
                    double[] rx = range[j], ry = range[i];
                    double pad = 8;
                    double dx = rx[1] - rx[0], dy = ry[1] - ry[0];
                    var cvx = cols[j]; var cvy = cols[i];
                    // Pairs values by index and stops at the shorter column, so columns of unequal
                    // length never go out of range.
                    int n2 = Math.Min(cvx.Count, cvy.Count);
                    for (int q = 0; q < n2; q++)
                    {
                        // A constant column (dx == 0) puts every point at the cell's horizontal
                        // centre instead of dividing by zero.
                        double px = x + pad + (dx == 0 ? .5 : (cvx[q] - rx[0]) / dx) * (c - 2 * pad);
                        // SVG y grows downward, so the value is subtracted from the cell bottom so
                        // larger values plot higher.
                        double py = y + c - pad - (dy == 0 ? .5 : (cvy[q] - ry[0]) / dy) * (c - 2 * pad);
                        s.Append("<circle cx=\"").Append(Svg.N(px)).Append("\" cy=\"").Append(Svg.N(py)).Append("\" r=\"1.7\" fill=\"").Append(Svg.Pal[0]).Append("\" fill-opacity=\"0.7\"/>");
                    }
                }
                else
                {
                    double r = d.R[i][j];
                    string fill = Div(r);
                    bool dark = Svg.IsDarkFill(fill);
                    s.Append(Svg.Rect(x + 1.5, y + 1.5, c - 3, c - 3, fill, 3));
                    s.Append(Svg.Text(x + c / 2, y + c / 2 + 5, Sgn(r, 2), 14, 600, dark ? "#fff" : "#1f2630", "middle"));
                }
            }
        }
        s.Append(Svg.Text(left, top + side + 18, "Lower: scatter   -   Upper: Pearson r   -   n=" + Svg.Int(d.N), 10.5, 400, Svg.FaintFg, "start"));
        return s.ToString();
    }

    // ===== Multiple regression: coefficient table =====
    private string RegressionTable(PlotBox ctx, RegressionResult d)
    {
        int nt = d.Terms.Count;
        if (nt == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        double left = ctx.X0, right = ctx.X1, w = right - left, y0 = ctx.Y0;
        string eq = FigureLayout.Fit(d.DepLabel + "  ~  " + string.Join("  +  ", d.PredLabels), w, 12, 600);
        s.Append(Svg.Text(left, y0 + 4, eq, 12, 600, Svg.LblColor, "start"));

        double top = y0 + 22;
        double nameW = w * 0.4;
        double dataStart = 30;
        double dataW = (w - nameW - dataStart) / 4;
        double hdr = 30;
        // Row height is the space left after the header and a 96-unit reserve for the model-fit
        // cards, shared across terms and clamped to between 16 and RegressionRowHeight.
        double cav = Math.Clamp((ctx.Y1 - (top + hdr) - 96) / nt, 16, RegressionRowHeight);
        // Type size is the smaller of what the row height allows and what lets the widest cell,
        // plus 20 of padding, fit a data column.
        double rsz = Math.Min(RowTypeSize(cav, LabelSize),
            FitTypeSize(LabelSize, Widest(RegressionCells(d), LabelSize, 600) + 20, dataW));
        string[] dh = new[] { "Estimate", "Std. error", "t", "p" };
        s.Append(Svg.ClipBegin(left, top, w, hdr + nt * cav, Svg.Radius));
        s.Append(Svg.Rect(left, top, w, hdr, "#dde5ee", null));
        s.Append(Svg.Text(left + 12, top + hdr / 2 + 4, "Term", 11, 600, "#1f2630", "start"));
        for (int i = 0; i < 4; i++)
            s.Append(Svg.Text(left + nameW + i * dataW + dataW - 10, top + hdr / 2 + 4, dh[i], 11, 600, "#1f2630", "end"));
        for (int i = 0; i < nt; i++)
        {
            var t = d.Terms[i];
            double ry = top + hdr + i * cav;
            if (i % 2 == 1) s.Append(Svg.Rect(left, ry, w, cav, Svg.RowAlt, null));
            s.Append(Svg.Line(left, ry, right, ry, Svg.LineColor, 1, null));
            // The first term is drawn in italics in the label colour, setting it apart from the
            // predictors below.
            s.Append(Svg.Text(left + 12, ry + cav / 2 + 4, FigureLayout.Fit(t.Name, nameW - 20, rsz + .5, 400), rsz + .5, 400, i == 0 ? Svg.LblColor : "#1f2630", "start", i == 0 ? "italic" : null));
            string[] cv = new[] { Sgn(t.B, 3), Sgn(t.Se, 3), Sgn(t.T, 2), Fpfmt(t.P) };
            for (int j = 0; j < 4; j++)
                s.Append(Svg.Text(left + nameW + j * dataW + dataW - 10, ry + cav / 2 + 4, cv[j], rsz, j == 0 ? 600 : 400, j == 0 ? "#1f2630" : Svg.LblColor, "end"));
            string st = Stars(t.P);
            if (st.Length > 0) s.Append(Svg.Text(right - 6, ry + cav / 2 + 4, st, rsz + .5, 600, Svg.Pal[0], "end"));
        }
        double byRow = top + hdr + nt * cav;
        s.Append(Svg.Line(left, top + hdr, right, top + hdr, "#cdd3da", 1, null));
        // Closes the clip group opened by Svg.ClipBegin, so the outline drawn next is not clipped
        // by its own rounded bounds.
        s.Append("</g>");
        s.Append("<rect x=\"").Append(Svg.N(left)).Append("\" y=\"").Append(Svg.N(top)).Append("\" width=\"").Append(Svg.N(w)).Append("\" height=\"").Append(Svg.N(byRow - top)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");

        double mfTop = byRow + CrosstabHeaderRowHeight;
        s.Append(Svg.Text(left, mfTop - 7, "MODEL FIT", 9.5, 800, "#9aa3ad", "start", null, 0.7));
        int p = d.PredLabels.Count;
        // Residual degrees of freedom n - p - 1 for the F label; with 100 observations and 3
        // predictors this is F(3, 96).
        long dF = d.N - p - 1;
        var cells = new[] {
            (L: "R2", V: d.R2.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)),
            (L: "Adj. R2", V: d.AdjR2.ToString("F3", System.Globalization.CultureInfo.InvariantCulture)),
            (L: "F(" + p.ToString(System.Globalization.CultureInfo.InvariantCulture) + ", " + Svg.Int(dF) + ")", V: Svg.Fmt(d.F, 1)),
            (L: "p (model)", V: Fpfmt(d.FP)),
            (L: "Observations", V: Svg.Int(d.N))
        };
        double cw = w / cells.Length;
        for (int i = 0; i < cells.Length; i++)
        {
            double cx = left + i * cw;
            // Every card but the first is inset 4 on each side; the first keeps its left edge
            // flush with the table and gives up 4 on the right, so the gaps between cards stay
            // even.
            s.Append(Svg.Rect(cx + (i != 0 ? 4 : 0), mfTop, cw - (i != 0 ? 8 : 4), AnovaCardHeight, Svg.BandFill2, 6));
            s.Append(Svg.Text(cx + cw / 2, mfTop + 20, cells[i].V, 15, 700, "#1f2630", "middle"));
            s.Append(Svg.Text(cx + cw / 2, mfTop + FreqRowHeight, cells[i].L, 10, 400, Svg.FaintFg, "middle"));
        }
        s.Append(Svg.Text(right, mfTop + 64, "Significance: * p<.05   ** p<.01   *** p<.001", 10.5, 400, Svg.FaintFg, "end"));
        return s.ToString();
    }

    // ===== Multiple regression: standardized coefficients with 95% CIs =====
    private string Forest(PlotBox ctx, RegressionResult d)
    {
        var tms = ForestTerms(d);
        if (tms.Count == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        double lo = 0, hi = 0;
        // lo and hi start at 0, so the axis always includes zero and the reference line at Sx(0)
        // stays inside the plot even when every interval is on one side.
        foreach (var t in tms) { if (t.CiLo < lo) lo = t.CiLo; if (t.CiHi > hi) hi = t.CiHi; }
        // Adds 18% of the span on each side, so whiskers and markers at the extremes do not touch
        // the plot edges.
        double pad = (hi - lo) * 0.18;
        lo -= pad; hi += pad;
        // If all intervals are exactly 0 the span is zero; widening to one unit keeps Sx from
        // dividing by zero.
        if (hi <= lo) hi = lo + 1;

        double left = ctx.X0, right = ctx.X1, y0 = ctx.Y0;
        s.Append(Svg.Text(left, y0 + 2, FigureLayout.Fit("Standardized OLS - " + d.DepLabel + "   -   beta with 95% CI", right - left, LabelSize, 600), LabelSize, 600, Svg.LblColor, "start"));

        const double menuW = 168;               // right gutter for the inline beta [CI] readouts
        double px0 = left, px1 = right - menuW;
        double Sx(double v) => px0 + (v - lo) / (hi - lo) * (px1 - px0);

        double top = y0 + 30;
        double plotH = ctx.Y1 - 40 - top;
        foreach (double tk in Svg.TicksWithin(lo, hi, 5))
        {
            double x = Sx(tk);
            s.Append(Svg.Line(x, top, x, top + plotH, Svg.LineColor, 1, null));
            s.Append(Svg.Text(x, top + plotH + 16, Sgn(tk, 2), 10.5, 400, Svg.FaintFg, "middle"));
        }
        s.Append(Svg.Line(Sx(0), top, Sx(0), top + plotH, "#cdd3da", 1.4, null));

        double rowH = plotH / tms.Count;
        for (int i = 0; i < tms.Count; i++)
        {
            var t = tms[i];
            double y = top + i * rowH + rowH / 2;
            // An interval lying wholly above or below zero is drawn in the accent colour; one that
            // crosses zero is drawn faint.
            string col = t.CiLo > 0 || t.CiHi < 0 ? Svg.Pal[0] : Svg.FaintFg;   // significant bars pop
            s.Append(Svg.Text(left - 8, y + 4, LeftLabel(ctx, t.Name, 600), LabelSize, 600, "#1f2630", "end"));
            s.Append(Svg.Line(Sx(t.CiLo), y, Sx(t.CiHi), y, col, 2.2, null));
            s.Append(Svg.Line(Sx(t.CiLo), y - 5, Sx(t.CiLo), y + 5, col, 2.0, null));
            s.Append(Svg.Line(Sx(t.CiHi), y - 5, Sx(t.CiHi), y + 5, col, 2.0, null));
            s.Append(Svg.Circle(Sx(t.BetaStd), y, 5.5, col, null, 1.0));
            string st = Stars(t.P);
            string readout = Sgn(t.BetaStd, 2) + " [" + Sgn(t.CiLo, 2) + ", " + Sgn(t.CiHi, 2) + "]" + (st.Length > 0 ? " " + st : "");
            s.Append(Svg.Text(px1 + 12, y + 4, readout, 10.5, 400, Svg.LblColor, "start"));
        }
        s.Append(Svg.Text(px1 + 12, top - 8, "beta  [95% CI]", 9.5, 700, Svg.FaintFg, "start"));
        s.Append(Svg.Text(left, ctx.Y1 - 2, "CI excluding 0 => significant   -   * p<.05  ** p<.01  *** p<.001", 10.5, 400, Svg.FaintFg, "start"));
        return s.ToString();
    }

    // ===== Chi-square test: contingency table with expected counts =====
    private string ChiSquare(PlotBox ctx, ChiSquareResult d)
    {
        int nr = d.RowLabels.Count, nc = d.ColLabels.Count;
        if (nr == 0 || nc == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        var rowTot = new double[nr];
        var colTot = new double[nc];
        for (int i = 0; i < nr; i++) for (int j2 = 0; j2 < nc; j2++) { double v = d.Observed[i][j2]; rowTot[i] += v; colTot[j2] += v; }

        double left = ctx.X0, right = ctx.X1, w = right - left;
        double rowsHdrW = Math.Min(116, w * .2);
        int nCol = nc + 1;
        double colW = (w - rowsHdrW) / nCol;
        var headLines = d.ColLabels.Select(c => FigureLayout.WrapToWidth(c, colW - 6, 11, 2, 600)).ToList();
        // Header height grows from 30 to 44 when any column label wraps onto a second line.
        double headLineH = headLines.Max(h => h.Count) > 1 ? 44 : 30;
        double y0 = ctx.Y0;
        double top = y0 + headLineH;

        double dataHdr = 40;
        // Rows share the space below the header, with one extra row for the totals, capped at 40.
        double cav = Math.Min(40, (ctx.Y1 - dataHdr - top) / (nr + 1));
        // The expected count is drawn under the observed count only when rows are at least 32
        // tall; the observed count moves up 2 to make room for it.
        bool pair = cav >= 32;
        string Count(double v) => ChiCount(v);
        double cellSz = Math.Min(RowTypeSize(cav, LabelSize), FitTypeSize(LabelSize, Widest(ChiSquareCells(d), 13, 400) + BubbleMaxRadius, colW));
        s.Append(Svg.ClipBegin(left, y0, w, headLineH + (nr + 1) * cav, Svg.Radius));
        s.Append(Svg.Rect(left, y0, w, headLineH, "#dde5ee", null));
        s.Append(Svg.Text(left + 11, y0 + headLineH / 2 + 4, FigureLayout.Fit(d.RowVar, rowsHdrW - 16, 10.5, 600), 10.5, 600, Svg.LblColor, "start"));
        for (int j = 0; j < nc; j++)
            for (int n = 0; n < headLines[j].Count; n++)
            {
                double ty = y0 + headLineH / 2 + 4 - (headLines[j].Count - 1) * 6.5 + n * 13;
                s.Append(Svg.Text(left + rowsHdrW + j * colW + colW / 2, ty, headLines[j][n], 11, 600, "#1f2630", "middle"));
            }
        var totX = left + rowsHdrW + nc * colW;
        s.Append(Svg.Rect(totX, y0, colW, headLineH, "#d2dce7", null));
        s.Append(Svg.Text(totX + colW / 2, y0 + headLineH / 2 + 4, "Total", 11, 600, Svg.Pal[0], "middle"));

        for (int i = 0; i < nr; i++)
        {
            double y = top + i * cav;
            s.Append(Svg.Line(left, y, right, y, Svg.LineColor, 1, null));
            s.Append(Svg.Text(left + 11, y + cav / 2 + 4, FigureLayout.Fit(d.RowLabels[i], rowsHdrW - 16, cellSz, 400), cellSz, 400, "#1f2630", "start"));
            for (int j = 0; j < nc; j++)
            {
                double cx = left + rowsHdrW + j * colW;
                double obs = d.Observed[i][j], exp = d.Expected[i][j];
                // Pearson standardized residual (obs - exp) / sqrt(exp); an expected count of zero
                // gives 0 rather than a division by zero. For example obs 30 and exp 20 give 10 /
                // 4.47, about 2.24.
                double std = exp > 0 ? (obs - exp) / Math.Sqrt(exp) : 0;
                // Dividing by 3 maps a residual of plus or minus 3 onto the ends of the diverging
                // scale, so 2.24 shades at about 0.75 of full strength.
                string fill = Div(std / 3);
                bool dark = Svg.IsDarkFill(fill);
                s.Append(Svg.Rect(cx + 1.5, y + 1.5, colW - 3, cav - 3, fill, 3));
                string countTxt = Count(obs);
                // Observed counts too wide for the cell drop to one size below the cell text
                // instead of rising 1.5 above it.
                double countSz = FigureLayout.TextWidth(countTxt, cellSz + 1.5, 400) > colW - 8 ? cellSz - 1 : cellSz + 1.5;
                s.Append(Svg.Text(cx + colW / 2, y + cav / 2 + (pair ? -2 : 4), countTxt, countSz, 400, dark ? "#fff" : "#1f2630", "middle"));
                if (pair)
                    s.Append(Svg.Text(cx + colW / 2, y + cav / 2 + 13, "exp " + Svg.Fmt(exp, 1), Math.Min(9.5, cellSz - 1), 400, dark ? "rgba(255,255,255,.88)" : "rgba(31,38,48,.72)", "middle"));
            }
            var tx = left + rowsHdrW + nc * colW;
            s.Append(Svg.Rect(tx, y, colW, cav, "rgba(15,108,189,0.04)", null));
            s.Append(Svg.Text(tx + colW / 2, y + cav / 2 + 4, Count(rowTot[i]), cellSz + 1, 600, Svg.Pal[0], "middle"));
        }
        var totY = top + nr * cav;
        s.Append(Svg.Rect(left, totY, w, cav, "#d2dce7", null));
        s.Append(Svg.Text(left + 11, totY + cav / 2 + 4, "Total", cellSz, 600, Svg.LblColor, "start"));
        for (int j = 0; j < nc; j++)
            s.Append(Svg.Text(left + rowsHdrW + j * colW + colW / 2, totY + cav / 2 + 4, Count(colTot[j]), cellSz + .5, 600, "#1f2630", "middle"));
        s.Append(Svg.Text(left + rowsHdrW + nc * colW + colW / 2, totY + cav / 2 + 4, Count(d.N), cellSz + 1, 600, Svg.Pal[0], "middle"));

        // Draws nc + 2 vertical lines, covering the left edge of the data area, every column
        // boundary including the Total column, and its right edge.
        for (int j = 0; j <= nCol; j++)
        {
            var x = left + rowsHdrW + j * colW;
            s.Append(Svg.Line(x, y0, x, totY + cav, Svg.LineColor, 1, null));
        }
        s.Append(Svg.Line(left + rowsHdrW, y0, left + rowsHdrW, totY + cav, "#cdd3da", 1, null));
        s.Append(Svg.Line(left, totY, right, totY, "#cdd3da", 1, null));
        s.Append(Svg.Line(left, top, right, top, "#cdd3da", 1, null));
        // Closes the clip group opened by Svg.ClipBegin; the frame rect after it must sit outside
        // the clip so its stroke is not cut at the corners.
        s.Append("</g>");
        s.Append("<rect x=\"").Append(Svg.N(left)).Append("\" y=\"").Append(Svg.N(y0)).Append("\" width=\"").Append(Svg.N(w)).Append("\" height=\"").Append(Svg.N(totY + cav - y0)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");
        double bot = totY + cav + CrosstabHeaderRowHeight;
        // A test note, when present, replaces the chi-square result line.
        if (d.TestNote != null)
            s.Append(Svg.Text(left, bot, FigureLayout.Fit(d.TestNote, w * .7, LabelSize, 600), LabelSize, 600, Svg.LblColor, "start"));
        else
        {
            string st = Stars(d.P);
            string res = "chi-square = " + Svg.Fmt(d.Chi2, 2) + ", df = " + Svg.Int(d.Df) + ", N = " + Count(d.N) + ", p = " + Fpfmt(d.P) + (st.Length > 0 ? "  " + st : "");
            s.Append(Svg.Text(left, bot, res, 12, 600, "#1f2630", "start"));
        }
        s.Append(Svg.Text(right, bot, "shading = standardized residual", 10.5, 400, Svg.FaintFg, "end"));
        return s.ToString();
    }

    // ===== Group summary statistics =====
    private string SummaryStats(PlotBox ctx, SummaryResult d)
    {
        if (d.Groups.Count == 0) return CenterNote(ctx, "No data");
        string ml = d.MeasureLabel;
        string gl = string.IsNullOrEmpty(d.GroupLabel) ? "Group" : d.GroupLabel;
        var stats = new (string Label, Func<SummaryGroup, double> F, int Dp, bool Bold)[] {
            ("n", g => g.N, 0, false), ("Mean", g => g.Mean, 2, true), ("SD", g => g.Sd, 2, false),
            ("Median", g => g.Median, 2, false), ("Q1", g => g.Q1, 2, false), ("Q3", g => g.Q3, 2, false),
            ("Min", g => g.Min, 1, false), ("Max", g => g.Max, 1, false)
        };
        double left = ctx.X0, right = ctx.X1, w = right - left, y0 = ctx.Y0;
        var s = new StringBuilder();
        // Notes weighting because n then counts rows rather than summing weights.
        string capLine = "Measure: " + ml + "   -   grouped by " + gl + (d.Weighted ? "   -   weighted (n counts rows)" : "");
        s.Append(Svg.Text(left, y0 + 2, FigureLayout.Fit(capLine, w, LabelSize, 600), LabelSize, 600, Svg.LblColor, "start"));

        double top = y0 + 24;
        double nameW = Math.Min(120, w * .18);
        double hdrH = 30;
        int ng = d.Groups.Count;
        double rowsAvailable = ctx.Y1 - (top + hdrH);
        // Row height is capped at 30 and otherwise split evenly across the groups.
        double choice = Math.Min(30, rowsAvailable / ng);           // data-row choice
        // Stat columns are sized to their own widest content: a small spread stays
        // small instead of inheriting fixed secondary-region space.
        string[][] summaryCells = SummaryColumns(d);
        var layout = LayColumns(ColumnNeeds(summaryCells, SummaryHeads, LabelSize, 20), left + nameW, w - nameW);
        double[] x = layout.Item1;
        // Text shrinks by the column layout's scale factor, with a floor of 7, and never exceeds
        // what the row height allows.
        double ptSz = Math.Min(RowTypeSize(choice, LabelSize), Math.Max(7, LabelSize * layout.Item2));
        s.Append(Svg.ClipBegin(left, top, w, hdrH + ng * choice, Svg.Radius));

        s.Append(Svg.Rect(left, top, w, hdrH, "#dde5ee", null));
        s.Append(Svg.Text(left + 12, top + hdrH / 2 + 4, gl, 11, 600, "#1f2630", "start"));
        for (int k = 0; k < stats.Length; k++)
            s.Append(Svg.Text(x[k] - 10, top + hdrH / 2 + 4, stats[k].Label, Math.Min(11, ptSz), 600, "#1f2630", "end"));
        for (int i = 0; i < ng; i++)
        {
            var g = d.Groups[i];
            double y = top + hdrH + i * choice;
            if (i % 2 == 1) s.Append(Svg.Rect(left, y, w, choice, Svg.RowAlt, null));
            s.Append(Svg.Line(left, y, right, y, Svg.LineColor, 1, null));
            s.Append(Svg.Text(left + 12, y + choice / 2 + 4, FigureLayout.Fit(g.Label, nameW - 16, ptSz, 400), ptSz, 400, "#1f2630", "start"));
            for (int k = 0; k < stats.Length; k++)
            {
                double v = stats[k].F(g);
                s.Append(Svg.Text(x[k] - 10, y + choice / 2 + 4, Sgn(v, stats[k].Dp), ptSz, stats[k].Bold ? 600 : 400, stats[k].Bold ? "#1f2630" : Svg.LblColor, "end"));
            }
        }
        double bottom = top + hdrH + ng * choice;
        s.Append(Svg.Line(left, top + hdrH, right, top + hdrH, "#cdd3da", 1, null));
        // A second rule is drawn above the final group row, setting the last group apart.
        s.Append(Svg.Line(left, bottom - choice, right, bottom - choice, "#cdd3da", 1, null));
        s.Append(Svg.Line(left + nameW, top, left + nameW, bottom, Svg.LineColor, 1, null));
        // Closes the clip group opened by Svg.ClipBegin before the unclipped frame is drawn, as in
        // the other tables.
        s.Append("</g>");
        s.Append("<rect x=\"").Append(Svg.N(left)).Append("\" y=\"").Append(Svg.N(top)).Append("\" width=\"").Append(Svg.N(w)).Append("\" height=\"").Append(Svg.N(bottom - top)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");
        return s.ToString();
    }
}
