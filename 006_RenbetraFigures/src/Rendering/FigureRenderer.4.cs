using System.Text;

namespace Renbetra.Figures.Rendering;

/// <summary>
/// Renders figure data into SVG markup.
/// </summary>
public sealed partial class FigureRenderer
{
    private sealed partial class LineAreaScope
    {
        public CubeResult d = null!;

        public PlotBox ctx = null!;

        public List<string> cats = null!;

        public double bottom2;

        public double span2;
    }

    #region Area and line families

    private string LineArea(PlotBox ctx, string type, CubeResult d)
    {
        var a = new LineAreaScope { d = d, ctx = ctx };
        a.cats = a.d.Cats;
        var ss = a.d.Series;
        if (a.cats == null || a.cats.Count == 0 || ss == null || ss.Count == 0)
            return CenterNote(a.ctx, "No data");
        bool stacked = type == "area-stacked";
        bool multiples = type == "line-multiples";
        string kind = type == "area" || type == "area-stacked" ? "area" : "line";
        var sb = new StringBuilder();
        if (multiples)
        {
            // Small multiples: one panel per series, each keeping the full category axis and
            // sharing a y scale, so shapes compare side by side instead of overlapping.
            int n = ss.Count;
            // Panels fill at most three columns, and rows grow as needed. For example, 5 series
            // give cols = 3 and rows = 2, and the last row has one empty cell.
            int cols = Math.Min(n, 3);
            // The cast to double keeps the division fractional, so the ceiling rounds up a partial
            // last row.
            int rows = (int)Math.Ceiling((double)n / cols);
            double cellW = (a.ctx.X1 - a.ctx.X0) / cols;
            double cellH = (a.ctx.Y1 - a.ctx.Y0) / rows;
            // th is the space kept above each panel for its title and bh is the space kept below
            // for the end-category labels; both are cut out of the cell height.
            const double th = 26, bh = 22;
            // Both bounds start at 0, so the shared y scale always includes zero even when every
            // value is positive or every value is negative.
            double lo0 = 0, hi0 = 0;
            for (int s = 0; s < n; s++)
            {
                var ys = a.SeriesValues(s);
                for (int k = 0; k < ys.Count; ++k)
                    if (double.IsFinite(ys[k]))
                    {
                        hi0 = Math.Max(hi0, ys[k]);
                        lo0 = Math.Min(lo0, ys[k]);
                    }
            }
            // Every panel uses these same ticks, so a given height means the same value in every
            // panel.
            var tks = Svg.Ticks(lo0, hi0, 4);
            double bottom = tks[0];
            double top2 = tks[tks.Count - 1];
            double span = top2 - bottom;
            for (int s = 0; s < n; s++)
            {
                int r = s / cols, c = s % cols;
                // Each panel is inset 6 on the left and 10 on the right so that neighbouring
                // panels do not touch.
                double px0 = a.ctx.X0 + c * cellW + 6, px1 = a.ctx.X0 + (c + 1) * cellW - 10;
                double py0 = a.ctx.Y0 + r * cellH + th, py1 = a.ctx.Y0 + (r + 1) * cellH - bh;
                // With a single category the divisor is forced to 1, which avoids dividing by zero
                // and draws the lone point at the panel's left edge.
                int denomMult = a.cats.Count == 1 ? 1 : a.cats.Count - 1;
                double PrefMultX(int i) => px0 + i * (px1 - px0) / denomMult;
                // A zero span, meaning every tick is equal, centres the data vertically instead of
                // dividing by zero.
                double PrefMultY(double v) => span == 0 ? (py0 + py1) / 2 : py1 - (v - bottom) / span * (py1 - py0);
                // This is the screen y of value 0. Areas are closed down to this line, and it is
                // drawn as a reference line when the scale goes below zero.
                double py = PrefMultY(0.0);
                sb.Append(Svg.Line(px0, py1, px1, py1, "#cdd3da"));
                sb.Append(Svg.Line(px0, py0, px0, py1, "#d6dfe9"));
                if (bottom < 0) sb.Append(Svg.Line(px0, py, px1, py, "#cdd3da"));
                // The palette index wraps every 8 series, so series 0 and 8 share a colour.
                string col = Svg.Pal[s % 8];
                var ys = a.SeriesValues(s);
                if (kind == "area") sb.Append("<path d=\"").Append(AreaPath(ys, PrefMultX, PrefMultY, py)).Append("\" fill=\"").Append(col).Append("\" fill-opacity=\"0.16\"/>");
                sb.Append("<path d=\"").Append(PolyPath(ys, PrefMultX, PrefMultY)).Append("\" fill=\"none\" stroke=\"").Append(col).Append("\" stroke-width=\"2\"/>");
                for (int k = 0; k < ys.Count; ++k)
                    if (double.IsFinite(ys[k]))
                        sb.Append(Svg.Circle(PrefMultX(k), PrefMultY(ys[k]), 2.6, col));
                double w = px1 - px0;
                sb.Append(Svg.Text(px0, py0 - 8, FigureLayout.Fit(ss[s], w, 12, 600), 12, 600, "#1f2630"));
                // Only the first and last categories are labelled. Each label is fitted to half
                // the panel width so that the two cannot overlap.
                sb.Append(Svg.Text(px0, py1 + 15, FigureLayout.Fit(a.cats[0], w / 2 - 4, 9.5, 400), 9.5, 400, "#9aa3ad"));
                sb.Append(Svg.Text(px1, py1 + 15, FigureLayout.Fit(a.cats[a.cats.Count - 1], w / 2 - 4, 9.5, 400), 9.5, 400, "#9aa3ad", "end"));
            }
            return sb.ToString();
        }
        double lo = 0, hi = 0;
        // Stacked areas need the range of the running sums, not of the single values, or the top
        // band would be clipped.
        if (stacked && kind == "area")
        {
            for (int i = 0; i < a.cats.Count; ++i)
            {
                double acc = 0;
                for (int s = 0; s < ss.Count; ++s)
                {
                    acc += a.ValueAt(i, s);
                    // Once a running sum stops being finite, the remaining series for that
                    // category are left out of the range.
                    if (!double.IsFinite(acc)) break;
                    hi = Math.Max(hi, acc);
                    lo = Math.Min(lo, acc);
                }
            }
        }
        else
        {
            for (int s = 0; s < ss.Count; ++s)
            {
                var ys = a.SeriesValues(s);
                for (int k = 0; k < ys.Count; ++k)
                    if (double.IsFinite(ys[k]))
                    {
                        hi = Math.Max(hi, ys[k]);
                        lo = Math.Min(lo, ys[k]);
                    }
            }
        }
        // The same zero-anchored range as above feeds the ticks, so the first tick is at or below
        // 0 and the last is at or above the largest value.
        var ticks = Svg.Ticks(lo, hi, 5);
        a.bottom2 = ticks[0];
        double top = ticks[ticks.Count - 1];
        a.span2 = top - a.bottom2;
        // This baseline at value 0 is the floor for unstacked areas and is the zero line drawn
        // when the first tick is negative.
        double basePy = a.ValueY(0);
        sb.Append(Svg.AxesY(a.ctx, a.ValueY, ticks, null));
        if (a.bottom2 < 0) sb.Append(Svg.Line(a.ctx.X0, basePy, a.ctx.X1, basePy, "#cdd3da"));
        sb.Append(CategoryAxis(a.ctx, a.cats, true, a.CatX, a.ctx.Y1));
        if (stacked && kind == "area")
        {
            var prev = new double[a.cats.Count];
            for (int s = 0; s < ss.Count; ++s)
            {
                // The previous cumulative tops become this band's lower edge. The current tops are
                // built in a fresh array, so each band is bounded by exactly its own series.
                var po = prev.Clone() as double[];
                var cur = new double[a.cats.Count];
                for (int i = 0; i < a.cats.Count; ++i)
                    cur[i] = prev[i] + a.ValueAt(i, s);
                // The fill opacity is higher than in unstacked areas because stacked bands do not
                // overlap each other.
                sb.Append("<path d=\"").Append(BandPath(po, cur, a.CatX, a.ValueY)).Append("\" fill=\"").Append(Svg.Pal[s % 8]).Append("\" fill-opacity=\"0.55\"/>");
                prev = cur;
            }
        }
        else
        {
            for (int s = 0; s < ss.Count; ++s)
            {
                string col = Svg.Pal[s % 8];
                var ys = a.SeriesValues(s);
                if (kind == "area")
                {
                    sb.Append("<path d=\"").Append(AreaPath(ys, a.CatX, a.ValueY, basePy)).Append("\" fill=\"").Append(col).Append("\" fill-opacity=\"0.14\"/>");
                }
                sb.Append("<path d=\"").Append(PolyPath(ys, a.CatX, a.ValueY)).Append("\" fill=\"none\" stroke=\"").Append(col).Append("\" stroke-width=\"2.4\"/>");
                for (int k = 0; k < ys.Count; ++k)
                    if (double.IsFinite(ys[k]))
                        sb.Append(Svg.Circle(a.CatX(k), a.ValueY(ys[k]), 3, "#fff", col, 2));
            }
        }
        // The legend is shown only when there is more than one series; a single series needs no
        // key.
        if (ss.Count > 1)
        {
            var chips = new List<(string label, string col)>();
            Palette(ss, chips);
            sb.Append(LegendTopRight(a.ctx, chips));
        }
        return sb.ToString();
    }

    #endregion

    #region Maps

    /// <summary>Routes cube-dependent map families to their renderer.</summary>
    private string PlotMap(PlotBox ctx, string type, MapResult? data, FigureGeometry? geometry)
    {
        // Geometry is checked before data, so a missing boundary file shows its specific prompt
        // even when the data is also missing.
        if (geometry == null || geometry.Features.Count == 0)
            return CenterNote(ctx, "Select a GeoJSON boundary file to draw the map.");
        if (data == null) return CenterNote(ctx, "No data");
        return type switch
        {
            "choropleth" => MapPlot(ctx, data, geometry, false),
            "symbol" => MapPlot(ctx, data, geometry, true),
            "bivariate" => BivariateMap(ctx, data, geometry),
            "cartogram" => CartogramMap(ctx, data, geometry),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    /// <summary>Projects lon/lat into the plot box, preserving aspect. Y is inverted so north is up.</summary>
    private static (Func<double, double> px, Func<double, double> py, bool ok) MapProjector(PlotBox ctx, FigureGeometry geometry, double legendH)
    {
        // The extremes start inverted, so if no point has two coordinates they stay crossed and
        // the check below catches it.
        double minLon = double.MaxValue, maxLon = double.MinValue, minLat = double.MaxValue, maxLat = double.MinValue;
        foreach (var f in geometry.Features)
            foreach (var ring in f.Rings)
                foreach (var p in ring)
                    if (p.Length >= 2)
                    {
                        minLon = Math.Min(minLon, p[0]); maxLon = Math.Max(maxLon, p[0]);
                        minLat = Math.Min(minLat, p[1]); maxLat = Math.Max(maxLat, p[1]);
                    }
        if (minLon > maxLon || minLat > maxLat)
            return (_ => 0, _ => 0, false);
        // The 1e-9 floor keeps the scale finite when every point shares a longitude or a latitude.
        double lonSpan = Math.Max(1e-9, maxLon - minLon), latSpan = Math.Max(1e-9, maxLat - minLat);
        double w = ctx.X1 - ctx.X0 - FreqRowHeight, h = ctx.Y1 - ctx.Y0 - FreqRowHeight - legendH;
        // A single scale for both axes keeps the aspect ratio. For example, a 600 by 300 box over
        // a 10 by 10 degree extent gives min(60, 30) = 30, so the height limits the drawing.
        double scale = Math.Min(w / lonSpan, h / latSpan);
        double drawW = lonSpan * scale;
        // The map is centred horizontally but anchored 18 below the top, and the legend height is
        // reserved at the bottom.
        double ox = ctx.X0 + (ctx.X1 - ctx.X0 - drawW) / 2;
        double oy = ctx.Y0 + 18;
        double Px(double lon) => ox + (lon - minLon) * scale;
        double Py(double lat) => oy + (maxLat - lat) * scale;
        return (Px, Py, true);
    }

    /// <summary>Indexes the cube's features by boundary key for join lookups.</summary>
    private static Dictionary<string, MapFeatureValue> ValueIndex(MapResult data)
    {
        var dict = new Dictionary<string, MapFeatureValue>();
        // Keys are trimmed so that padding differences still join. If a key repeats, the last
        // feature with that key wins.
        foreach (var f in data.Features) dict[f.Key.Trim()] = f;
        return dict;
    }

    /// <summary>Choropleth (fill colour) and graduated symbol (circle size) share the projection.</summary>
    private static string MapPlot(PlotBox ctx, MapResult data, FigureGeometry geometry, bool symbol)
    {
        // Symbol maps reserve 60 for their size legend, which is taller than the 30 reserved for
        // the ramp.
        var (px, py, ok) = MapProjector(ctx, geometry, symbol ? 60 : 30);
        if (!ok) return CenterNote(ctx, "The GeoJSON file has no drawable polygons.");
        var valueByKey = ValueIndex(data);
        double vmin = double.MaxValue, vmax = double.MinValue;
        foreach (var f in data.Features)
            if (double.IsFinite(f.Value)) { vmin = Math.Min(vmin, f.Value); vmax = Math.Max(vmax, f.Value); }
        // When there are no finite values, a fixed 0 to 1 range keeps the ramp and legend well
        // defined.
        if (vmin > vmax) { vmin = 0; vmax = 1; }
        // When every value is equal, the floor makes each region map to the start of the ramp
        // instead of dividing by zero.
        double range = Math.Max(1e-9, vmax - vmin);
        var sb = new StringBuilder();
        foreach (var feat in geometry.Features)
        {
            bool has = valueByKey.TryGetValue(feat.Key.Trim(), out var v) && double.IsFinite(v.Value);
            var d = RingsToPath(feat.Rings, px, py);
            if (d.Length == 0) continue;
            if (symbol)
            {
                sb.Append("<path d=\"").Append(d).Append("\" fill=\"#eef3f9\" stroke=\"#cfd9e4\" stroke-width=\"0.6\"/>");
            }
            else
            {
                // Undefined (NaN/Inf) values get an explicit distinctive fill, never the first
                // sequential colour. The filled region is named by its Key, not its position.
                string fill = has ? Svg.Seq((v.Value - vmin) / range) : "#e8ebef";
                sb.Append("<path d=\"").Append(d).Append("\" fill=\"").Append(fill).Append("\" stroke=\"#cfd9e4\" stroke-width=\"0.6\"/>");
            }
        }
        if (symbol)
        {
            // Proportional circles: area proportional to value.
            double sizeMax = vmax > 0 ? vmax : 1;
            // The radius grows with the square root, so the circle area above the fixed 2.5
            // minimum tracks the value. For example, with sizeMax = 1000, a value of 1000 gives 8
            // + 2.5 = 10.5 and a value of 250 gives 4 + 2.5 = 6.5. Negative values are clamped to
            // the minimum.
            double Pm(double x) => Math.Sqrt(Math.Max(0, x) / sizeMax) * sizeMax * 0.008 + 2.5;
            foreach (var feat in geometry.Features)
            {
                if (!valueByKey.TryGetValue(feat.Key.Trim(), out var v) || !double.IsFinite(v.Value)) continue;
                var (cx, cy, _) = AreaCentroid(feat.Rings, px, py);
                // The fill opacity is spliced into the circle's closing tag so that overlapping
                // circles stay readable.
                sb.Append(Svg.Circle(cx, cy, Pm(v.Value), Svg.Pal[0], "#fff").Replace("/>", " fill-opacity=\"0.72\"/>"));
            }
            sb.Append(SizeLegend(ctx.X0, ctx.Y1 - 4, data.ValueLabel + " (area proportional)", SizeLegendEntries(sizeMax, Pm)));
            return sb.ToString();
        }
        sb.Append(RampLegend(ctx, vmin, vmax, data.ValueLabel));
        return sb.ToString();
    }

    /// <summary>Bivariate choropleth: a 3x3 map-specific palette, terciles of each variable.</summary>
    private static string BivariateMap(PlotBox ctx, MapResult data, FigureGeometry geometry)
    {
        var (px, py, ok) = MapProjector(ctx, geometry, 30);
        if (!ok) return CenterNote(ctx, "The GeoJSON file has no drawable polygons.");
        var valueByKey = ValueIndex(data);
        // Each variable is split into terciles on its own finite values, so the two axes are
        // classed independently.
        var terc1 = Terciles(data.Features.Select(f => f.Value).Where(double.IsFinite));
        var terc2 = Terciles(data.Features.Select(f => f.Value2).Where(double.IsFinite));
        var sb = new StringBuilder();
        foreach (var feat in geometry.Features)
        {
            var d = RingsToPath(feat.Rings, px, py);
            if (d.Length == 0) continue;
            string fill = "#e8ebef";
            if (valueByKey.TryGetValue(feat.Key.Trim(), out var v) && double.IsFinite(v.Value) && double.IsFinite(v.Value2))
            {
                int c1 = TercileClass(v.Value, terc1), c2 = TercileClass(v.Value2, terc2);
                // The row comes from the second variable and the column from the first, so the
                // index runs from 0 to 8.
                fill = BivariatePalette[c2 * 3 + c1];
            }
            sb.Append("<path d=\"").Append(d).Append("\" fill=\"").Append(fill).Append("\" stroke=\"#cfd9e4\" stroke-width=\"0.6\"/>");
        }
        sb.Append(BivariateLegend(ctx, data.ValueLabel, data.Value2Label ?? "Value 2"));
        return sb.ToString();
    }

    /// <summary>
    /// Non-contiguous cartogram: every region's outline is scaled about its centroid so that its
    /// area is proportional to its raw Value. The fill colour follows Value2, and the real
    /// boundaries are drawn faintly behind the scaled regions.
    /// </summary>
    private static string CartogramMap(PlotBox ctx, MapResult data, FigureGeometry geometry)
    {
        var (px, py, ok) = MapProjector(ctx, geometry, 30);
        if (!ok) return CenterNote(ctx, "The GeoJSON file has no drawable polygons.");
        var valueByKey = ValueIndex(data);
        // A negative size has no area. The whole map is refused rather than drawing a partial
        // cartogram.
        if (data.Features.Exists(f => double.IsFinite(f.Value) && f.Value < 0))
            return CenterNote(ctx, "Cartogram sizes must be non-negative.");

        // Each region's centroid and image area, matched by Key. The largest value-per-unit-area
        // fixes the shared scale so the biggest region never exceeds its own boundary.
        var geo = new Dictionary<string, (double cx, double cy, double area)>();
        double maxRatio = 0;
        foreach (var f in geometry.Features)
            if (valueByKey.TryGetValue(f.Key.Trim(), out var v) && double.IsFinite(v.Value))
            {
                var (cx, cy, area) = AreaCentroid(f.Rings, px, py);
                if (area <= 0) continue;
                geo[f.Key.Trim()] = (cx, cy, area);
                // Regions whose image area is zero or less are excluded, which keeps this ratio
                // finite.
                maxRatio = Math.Max(maxRatio, v.Value / area);
            }
        // When every value is zero, the fallback of 1 avoids dividing by zero, and every region
        // then scales to nothing.
        if (maxRatio <= 0) maxRatio = 1;

        double vmin = double.MaxValue, vmax = double.MinValue;
        foreach (var f in data.Features)
            if (double.IsFinite(f.Value2)) { vmin = Math.Min(vmin, f.Value2); vmax = Math.Max(vmax, f.Value2); }
        if (vmin > vmax) { vmin = 0; vmax = 1; }
        double range = Math.Max(1e-9, vmax - vmin);

        var sb = new StringBuilder();
        // Faint geography for context.
        foreach (var f in geometry.Features)
        {
            var d = RingsToPath(f.Rings, px, py);
            if (d.Length > 0) sb.Append("<path d=\"").Append(d).Append("\" fill=\"none\" stroke=\"#dbe3ee\" stroke-width=\"0.7\"/>");
        }
        // Each known region scaled so its area is proportional to its value; an undefined
        // colour value gets the undefined fill rather than a colour from the ramp.
        foreach (var f in geometry.Features)
        {
            if (!valueByKey.TryGetValue(f.Key.Trim(), out var v) || !geo.TryGetValue(f.Key.Trim(), out var g)) continue;
            // Because v / area never exceeds maxRatio, the scale is at most 1. For example, with
            // area 400, value 100 (a ratio of 0.25) and maxRatio 0.5, the scale is sqrt(0.5),
            // about 0.707, and the drawn area is halved.
            double scale = Math.Sqrt(v.Value / g.area / maxRatio);
            // Scale each polygon's vertices about its centroid.
            string d = RingsToPathScaled(f.Rings, px, py, g.cx, g.cy, scale);
            if (d.Length == 0) continue;
            string fill = double.IsFinite(v.Value2) ? Svg.Seq((v.Value2 - vmin) / range) : UndefinedFill;
            sb.Append("<path d=\"").Append(d).Append("\" fill=\"").Append(fill).Append("\" stroke=\"#5b6573\" stroke-width=\"0.6\" fill-opacity=\"0.9\"/>");
        }
        sb.Append(RampLegend(ctx, vmin, vmax, (data.Value2Label ?? "Value 2") + " (colour); area proportional to " + data.ValueLabel));
        return sb.ToString();
    }

    /// <summary>A feature's possibly holed outline as an SVG path.</summary>
    private static string RingsToPath(List<double[][]> rings, Func<double, double> px, Func<double, double> py)
    {
        var d = new StringBuilder();
        foreach (var ring in rings)
        {
            // Rings with fewer than three points cannot enclose an area and are skipped. Points
            // with fewer than two coordinates are also skipped.
            if (ring.Length < 3) continue;
            for (int k = 0; k < ring.Length; ++k)
            {
                if (ring[k].Length < 2) continue;
                d.Append(k == 0 ? "M" : "L").Append(Svg.N(px(ring[k][0]))).Append(' ').Append(Svg.N(py(ring[k][1])));
                d.Append(' ');
            }
            // Each ring is closed separately, so holes and extra parts stay in the same path.
            d.Append("Z ");
        }
        return d.ToString();
    }

    /// <summary>
    /// RingsToPath about a centroid, scaling each vertex's offset from (cx,cy) by the given factor.
    /// </summary>
    private static string RingsToPathScaled(List<double[][]> rings, Func<double, double> px, Func<double, double> py,
        double cx, double cy, double scale)
    {
        var d = new StringBuilder();
        foreach (var ring in rings)
        {
            if (ring.Length < 3) continue;
            for (int k = 0; k < ring.Length; ++k)
            {
                if (ring[k].Length < 2) continue;
                double x = cx + (px(ring[k][0]) - cx) * scale;
                double y = cy + (py(ring[k][1]) - cy) * scale;
                d.Append(k == 0 ? "M" : "L").Append(Svg.N(x)).Append(' ').Append(Svg.N(y));
                d.Append(' ');
            }
            d.Append("Z ");
        }
        return d.ToString();
    }

    /// <summary>A feature's centroid plus its image area, both area-weighted rather than vertex-averaged.</summary>
    private static (double cx, double cy, double area) AreaCentroid(List<double[][]> rings, Func<double, double> px, Func<double, double> py)
    {
        double area = 0, wx = 0, wy = 0, sumX = 0, sumY = 0;
        int count = 0;
        foreach (var ring in rings)
        {
            if (ring.Length < 3) continue;
            double a = 0, cx = 0, cy = 0;
            for (int k = 0; k < ring.Length; ++k)
            {
                // The modulo wraps the last vertex back to the first, closing the ring for the
                // shoelace sums.
                var p0 = ring[k]; var p1 = ring[(k + 1) % ring.Length];
                if (p0.Length < 2 || p1.Length < 2) continue;
                double x0 = px(p0[0]), y0 = py(p0[1]), x1 = px(p1[0]), y1 = py(p1[1]);
                double cross = x0 * y1 - x1 * y0;
                a += cross; cx += (x0 + x1) * cross; cy += (y0 + y1) * cross;
                sumX += x0; sumY += y0; count++;
            }
            double ringArea = Math.Abs(a) / 2;
            if (ringArea > 0)
            {
                area += ringArea;
                // Dividing by the signed 3a cancels the winding direction, and each ring's
                // centroid is then weighted by its absolute area.
                wx += cx / (3 * a) * ringArea;
                wy += cy / (3 * a) * ringArea;
            }
        }
        if (area > 0) return (wx / area, wy / area, area);
        // When no ring has area, the plain vertex average is used as the centre and area 0 is
        // reported. Callers that need area treat that as unusable.
        return count > 0 ? (sumX / count, sumY / count, 0) : (0, 0, 0);
    }

    /// <summary>Tercile cut points (33% and 67%) of a value vector.</summary>
    private static double[] Terciles(IEnumerable<double> source)
    {
        var s = source.ToArray();
        Array.Sort(s);
        return [Quantile(s, 1.0 / 3), Quantile(s, 2.0 / 3)];
    }

    /// <summary>Linear-interpolated quantile of an ascending array.</summary>
    private static double Quantile(double[] sorted, double q)
    {
        int n = sorted.Length;
        // An empty input gives 0 and a single value gives itself, so the indexing below always has
        // two valid positions.
        if (n == 0) return 0; if (n == 1) return sorted[0];
        // The position is interpolated between neighbours. For example, n = 5 and q = 2/3 give pos
        // of about 2.67, which is two thirds of the way from sorted[2] to sorted[3].
        double pos = (n - 1) * q;
        int floor = (int)Math.Floor(pos), ceil = (int)Math.Ceiling(pos);
        return sorted[floor] + (sorted[ceil] - sorted[floor]) * (pos - floor);
    }

    private static int TercileClass(double v, double[] t)
    {
        // A value equal to a cut point falls into the lower class.
        if (v <= t[0]) return 0;
        if (v <= t[1]) return 1;
        return 2;
    }

    /// <summary>A min-to-max strip sampled along one axis, with its endpoint labels.</summary>
    private static string RampLegend(PlotBox ctx, double vmin, double vmax, string label)
    {
        var sb = new StringBuilder();
        double ly = ctx.Y1 - 8, lx = ctx.X0;
        // The strip is drawn as 150 one-unit vertical lines, each sampling the ramp from 0 up to
        // just below 1.
        const int n = 150;
        for (int i = 0; i < n; ++i)
            sb.Append(Svg.Line(lx + i, ly - 9, lx + i, ly - 1, Svg.Seq(i / (double)n)));
        sb.Append(Svg.Text(lx, ly + 12, Svg.Fmt(vmin, 0), 10, 400, "#9aa3ad"));
        sb.Append(Svg.Text(lx + n, ly + 12, Svg.Fmt(vmax, 0), 10, 400, "#9aa3ad", "end"));
        sb.Append(Svg.Text(lx + n + 12, ly - 2, label, 10.5, 400, "#5b6573"));
        return sb.ToString();
    }

    /// <summary>A 3x3 cross-scale key for the bivariate palette, high on the top row.</summary>
    private static string BivariateLegend(PlotBox ctx, string label1, string label2)
    {
        var sb = new StringBuilder();
        const double cs = 13;
        double lx = ctx.X0, ly = ctx.Y1 - 3 * cs - 6;
        for (int row = 0; row < 3; ++row)
            for (int col = 0; col < 3; ++col)
            {
                // Rows are flipped so that the high second-variable class appears at the top,
                // matching the c2 * 3 + c1 indexing used for the fill.
                int pr = 2 - row;
                sb.Append(Svg.Rect(lx + col * cs, ly + row * cs, cs - 1, cs - 1, BivariatePalette[pr * 3 + col]));
            }
        sb.Append(Svg.Text(lx, ly + 3 * cs + 12, label1 + " ->", 9.5, 400, "#9aa3ad"));
        sb.Append(Svg.Text(lx + 3 * cs + 8, ly + 3 * cs - 2, label2 + " ^", 9.5, 400, "#9aa3ad"));
        return sb.ToString();
    }

    #endregion

    #region Dimension reduction and clustering

    /// <summary>Dimension-reduction views over the PCA geometry.</summary>
    private string PlotReduction(PlotBox ctx, string type, FigureComputeResult? d)
    {
        if (d?.Pca == null) return CenterNote(ctx, "No data");
        return type switch
        {
            "pca-biplot" => PcaBiplot(ctx, d.Pca),
            "scree" => Scree(ctx, d.Pca),
            "loadings" => LoadingsHeat(ctx, d.Pca),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    /// <summary>Clustering views: a dendrogram or a cluster scatter.</summary>
    private string PlotCluster(PlotBox ctx, string type, FigureComputeResult? d)
    {
        if (type == "dendrogram")
            return d?.Dendrogram?.Root == null ? CenterNote(ctx, "No data") : Dendrogram(ctx, d.Dendrogram);
        return d?.Cluster == null ? CenterNote(ctx, "No data") : ClusterScatter(ctx, d.Cluster);
    }

    #endregion
}
