using System;
using System.Collections.Generic;
using System.  Globalization;
using System.Linq;

using static Renbetra.Figures.Rendering.Svg;
namespace Renbetra.Figures.Rendering;

/// <summary>SVG renderer for research-statistics figures, which arrive as already structured data sets, not raw vectors.</summary>
public sealed partial class FigureRenderer
{
  /// <summary>
  /// Draws each node as an arc sized by its row total. Inside that arc, each node's ribbon ends are
  /// sized by its outgoing flow to each partner.
  /// </summary>
  private static string Chord(PlotBox ctx, NetworkResult d)
  {
    List<string> nodes = d.Nodes;
    int n = nodes.Count;
    if (n == 0 || d.Matrix.Count < n) { return CenterNote(ctx, "No data"); }
    List<List<double>> m = d.Matrix;
    double cx = (ctx.X0 + ctx.X1) / 2.0;
    double cy = (ctx.Y0 + ctx.Y1) / 2.0;
    // The label budget is at most a third of the width, and never below 40.
    double outer = Math.Max(40.0, Math.Min((ctx.X1 - ctx.X0) / 3.0, (ctx.X1 - ctx.X0) / 2.0 - 20.0 - SymbolLegendHeight));
    double labelSpace = 0.0;
    // Each label's width is capped at outer, matching the Fit call below, so one long name cannot
    // shrink the circle to its 40 px floor.
    foreach (string lab in nodes) { labelSpace = Math.Max(labelSpace, Math.Min(outer, FigureLayout.TextWidth(lab, 12.0, 600.0))); }
    double r = Math.Max(40.0, Math.Min((ctx.X1 - ctx.X0) / 2.0 - labelSpace - 20.0, (ctx.Y1 - ctx.Y0) / 2.0 - 22.0));
    double ir = r - 11.0;
    double[] rowTot = new double[n];
    double total = 0.0;
    for (int i = 0; i < n; i++)
    {
      double s = 0.0;
      for (int j = 0; j < n; j++) { s += m[i][j]; }
      rowTot[i] = s;
      total += s;
    }
    // A zero or negative grand total would make every arc share divide by zero.
    if (total <= 0.0) { return CenterNote(ctx, "No flows to draw."); }
    const double Gap = 0.05;
    // Each node takes a fixed 0.05 rad gap, and the rest of the circle is shared by flow. For
    // example, with 4 nodes the span is 2π − 0.2 ≈ 6.083 rad.
    double span = (2.0 * Math.PI) - (Gap * n);
    double start = -Math.PI / 2.0;
    (double, double)[] arc = new (double, double)[n];
    (double, double)[][] chordSplit = new (double, double)[n][];
    for (int i = 0; i < n; i++)
    {
      // This node's arc length is in proportion to its share of all flow.
      double a0 = span * rowTot[i] / total;
      double a1 = start;
      double a2 = start + a0;
      arc[i] = (a1, a2);
      chordSplit[i] = new (double, double)[n];
      double cursor = a1;
      for (int j = 0; j < n; j++)
      {
        // A node with no outgoing flow gets zero-width slices, which avoids 0/0.
        double share = rowTot[i] > 0.0 ? a0 * m[i][j] / rowTot[i] : 0.0;
        // Slices are laid end to end in target order, so together they fill the arc exactly.
        chordSplit[i][j] = (cursor, cursor + share);
        cursor += share;
      }
      // The next arc starts after this one plus the fixed gap.
      start = a2 + Gap;
    }
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    for (int i = 0; i < n; i++)
    {
      // Starting at j = i visits each unordered pair once. One ribbon joins i's slice for j with
      // j's slice for i. When j == i, a self-loop joins two ends of one slice.
      for (int j = i; j < n; j++)
      {
        // A pair with no flow in either direction is skipped, since both of its ends would have
        // zero width.
        if (m[i][j] == 0.0 && m[j][i] == 0.0) { continue; }
        (double ia, double ib) = chordSplit[i][j];
        (double ja, double jb) = chordSplit[j][i];
        (double x1, double y1) = Polar(ir, ia);
        (double x2, double y2) = Polar(ir, ib);
        (double x3, double y3) = Polar(ir, ja);
        (double x4, double y4) = Polar(ir, jb);
        // The ribbon runs along i's slice, curves through the centre to j's slice, runs along it,
        // and curves back. It takes i's colour.
        sb.Append($"<path d=\"M{N(x1)} {N(y1)} A{N(ir)} {N(ir)} 0 0 1 {N(x2)} {N(y2)} Q {N(cx)} {N(cy)} {N(x3)} {N(y3)} A{N(ir)} {N(ir)} 0 0 1 {N(x4)} {N(y4)} Q {N(cx)} {N(cy)} {N(x1)} {N(y1)} Z\" fill=\"{Pal[i % Pal.Length]}\" fill-opacity=\"0.42\"/>");
      }
    }
    for (int i = 0; i < n; i++)
    {
      (double sweepStart, double sweepEnd) = arc[i];
      (double xA, double yA) = Polar(r, sweepStart);
      (double xB, double yB) = Polar(r, sweepEnd);
      // SVG needs the large-arc flag for any sweep over π, or it draws the short way round.
      int large = sweepEnd - sweepStart > Math.PI ? 1 : 0;
      sb.Append($"<path d=\"M{N(xA)} {N(yA)} A{N(r)} {N(r)} 0 {large} 1 {N(xB)} {N(yB)}\" fill=\"none\" stroke=\"{Pal[i % Pal.Length]}\" stroke-width=\"10\"/>");
      double mid = (sweepStart + sweepEnd) / 2.0;
      (double lx, double ly) = Polar(r + 15.0, mid);
      // Labels close to vertical stay centred. Otherwise the anchor flips so the text grows away
      // from the circle.
      string anchor = Math.Cos(mid) < -0.15 ? "end" : Math.Cos(mid) > 0.15 ? "start" : "middle";
      sb.Append(Text(lx, ly + 4.0, FigureLayout.Fit(nodes[i], outer, 12.0, 600), 12.0, 600, "#5b6573", anchor));
    }
    return sb.ToString();

    (double X, double Y) Polar(double radius, double angle) => (cx + (radius * Math.Cos(angle)), cy + (radius * Math.Sin(angle)));
  }

  private static string CentralityTable(PlotBox ctx, NetworkResult d)
  {
    // Rows are sorted by PageRank, highest first.
    List<NetworkNodeMetric> metrics = d.Metrics.OrderByDescending(m => m.PageRank).ToList();
    if (metrics.Count == 0) { return CenterNote(ctx, "No data"); }
    string[] cols = { "In", "Out", "Net", "PageRank" };
    double width = ctx.X1 - ctx.X0;
    double nameWidth = Math.Min(160.0, width * 0.32);
    double colWidth = (width - nameWidth) / cols.Length;
    double headerRowHeight = 28.0;
    double rowHeight = Math.Min(30.0, ((ctx.Y1 - (ctx.Y0 + headerRowHeight)) / metrics.Count));
    // The type size must fit both the row height and the widest cell text. The "+" is counted
    // because positive Net values are shown with it.
    double typeSize = Math.Min(RowTypeSize(rowHeight, LabelSize), FitTypeSize(LabelSize, Widest(metrics.SelectMany(m => new[] { Fmt(m.InStrength, 0), Fmt(m.OutStrength, 0), "+" + Fmt(m.NetFlow, 0), Fmt(m.PageRank, 3) }), LabelSize, 600) + 20.0, colWidth));
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    sb.Append(Rect(ctx.X0, ctx.Y0, ctx.X1 - ctx.X0, headerRowHeight, "#dde5ee", 4.0));
    sb.Append(Text(ctx.X0 + 12.0, ctx.Y0 + (headerRowHeight / 2.0) + 4.0, "Node", 11.0, 600, "#1f2630", "start"));
    for (int c = 0; c < cols.Length; c++)
    {
      sb.Append(Text(ctx.X0 + nameWidth + (c * colWidth) + colWidth - 10.0, ctx.Y0 + (headerRowHeight / 2.0) + 4.0, cols[c], 11.0, 600, "#1f2630", "end"));
    }
    for (int i = 0; i < metrics.Count; i++)
    {
      double y = ctx.Y0 + headerRowHeight + (i * rowHeight);
      if (i % 2 == 1) { sb.Append(Rect(ctx.X0, y, ctx.X1 - ctx.X0, rowHeight, "#f2f6fb")); }
      NetworkNodeMetric m = metrics[i];
      sb.Append(Text(ctx.X0 + 12.0, y + (rowHeight / 2.0) + 4.0, FigureLayout.Fit(m.Label, nameWidth - 20.0, typeSize, 400), typeSize, 400, "#1f2630", "start"));
      double[] cells = { m.InStrength, m.OutStrength, m.NetFlow, m.PageRank };
      for (int c = 0; c < cols.Length; c++)
      {
        string text = c == 3 ? Fmt(cells[c], 3) : Fmt(cells[c], 0);
        // Net is coloured by sign, with zero counted as positive. All other columns stay grey.
        string color = c == 2 ? (cells[c] >= 0.0 ? Pal[2] : Pal[1]) : "#5b6573";
        sb.Append(Text(ctx.X0 + nameWidth + (c * colWidth) + colWidth - 10.0, y + (rowHeight / 2.0) + 4.0, (c == 2 && cells[c] > 0.0 ? "+" : "") + text, typeSize, c == 3 ? 600 : 400, color, "end"));
      }
    }
    return sb.ToString();
  }

  /// <summary>
  /// Rows are sources and columns are targets. With normalize, each row is shown as percentage
  /// shares of its own total.
  /// </summary>
  private static string FlowMatrix(PlotBox ctx, NetworkResult d, bool normalize)
  {
    List<string> rows = d.Sources;
    List<string> cols = d.Targets;
    if (rows.Count == 0 || cols.Count == 0) { return CenterNote(ctx, "No data"); }
    Dictionary<string, int> ni = NodeIndex(d);
    double marginX = 54.0;
    double left = ctx.X0;
    double w = ctx.X1 - left - marginX;
    double cw = w / cols.Count;
    // Column headers wrap to at most 2 lines, and the tallest header sets the band height. For
    // example, 2 lines give 12 + 24 = 36.
    List<List<string>> wrapped = cols.Select(c => FigureLayout.WrapToWidth(c, cw - 6.0, 10.5, 2, 600.0)).ToList();
    int headerLines = wrapped.Max(h => h.Count);
    const double HeaderLineHeight = 12.0;
    double headerHeight = 12.0 + (headerLines * HeaderLineHeight);
    double top = ctx.Y0 + headerHeight;
    double rh = (ctx.Y1 - top - CrosstabHeaderRowHeight) / rows.Count;
    double[] rowTot = new double[rows.Count];
    double maxv = 0.0;
    for (int i = 0; i < rows.Count; i++)
    {
      for (int j = 0; j < cols.Count; j++)
      {
        double v = Pr(i, j);
        rowTot[i] += v;
        maxv = Math.Max(maxv, v);
      }
    }
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    const double HeaderBaselineGap = 8.0;
    for (int j = 0; j < cols.Count; j++)
    {
      for (int l = 0; l < wrapped[j].Count; l++)
      {
        // Lines are placed up from a shared baseline, so headers of different line counts all end
        // on the same row.
        double hy = ctx.Y0 + headerHeight - HeaderBaselineGap - ((wrapped[j].Count - 1 - l) * HeaderLineHeight);
        sb.Append(Text(left + (j * cw) + (cw / 2.0), hy, wrapped[j][l], 10.5, 600, "#5b6573", "middle"));
      }
    }
    sb.Append(Text(left + w + (marginX / 2.0), ctx.Y0 + headerHeight - 8.0, "Total", 10.5, 600, "#9aa3ad", "middle"));
    for (int i = 0; i < rows.Count; i++)
    {
      sb.Append(Text(left - 8.0, top + (i * rh) + (rh / 2.0) + 4.0, LeftLabel(ctx, rows[i], 400), 11.0, 400, "#5b6573", "end"));
      for (int j = 0; j < cols.Count; j++)
      {
        double raw = Pr(i, j);
        double val = normalize ? (rowTot[i] > 0.0 ? raw / rowTot[i] : 0.0) : raw;
        // Normalised cells are coloured by their row share. Raw cells are coloured against the
        // largest cell in the whole matrix.
        string fill = Seq(normalize ? val : (maxv > 0.0 ? raw / maxv : 0.0));
        sb.Append(Rect(left + (j * cw) + 1.0, top + (i * rh) + 1.0, cw - 2.0, rh - 2.0, fill, 3.0));
        // Zero cells get a colour but no number, which keeps sparse matrices readable.
        if (raw > 0.0)
        {
          string txt = normalize ? Fmt(val * 100.0, 0) + "%" : Fmt(raw, 0);
          sb.Append(Text(left + (j * cw) + (cw / 2.0), top + (i * rh) + (rh / 2.0) + 4.0, txt, 10.5, 400, IsDarkFill(fill) ? "#fff" : "#1f2630", "middle"));
        }
      }
      sb.Append(Text(left + w + (marginX / 2.0), top + (i * rh) + (rh / 2.0) + 4.0, Fmt(rowTot[i], 0), 10.5, 600, "#9aa3ad", "middle"));
    }
    string caption = normalize ? $"Row-normalized transition probabilities - {d.TestNote ?? $"chi2 = {Fmt(d.Chi2, 1)}, {FpText(d.P)}"}" : $"{d.FromLabel ?? "Source"} to {d.ToLabel ?? "target"} flows - total {Fmt(d.TotalFlow, 0)}";
    sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2.0, ctx.Y1 + 32.0, caption, 11.0));
    return sb.ToString();

    // Source and target labels are mapped to node indices. A label not in the index counts as 0
    // flow.
    double Pr(int i, int j)
    {
      if (!ni.TryGetValue(rows[i], out int r) || !ni.TryGetValue(cols[j], out int c)) { return 0.0; }
      return d.Matrix[r][c];
    }
  }

  private static string NetSummary(PlotBox ctx, NetworkResult d)
  {
    int n = d.Nodes.Count;
    int edges = d.Links.Count(l => l.Weight > 0.0);
    int some = d.Links.Count(l => l.Weight > 0.0 && l.From != l.To);
    // Density counts only positive non-self links against n(n−1) ordered pairs. For example, 8
    // such links among 5 nodes give 8/20 = 0.4. With fewer than 2 nodes density is NaN.
    double den = n > 1 ? (double)some / (n * (n - 1)) : double.NaN;
    NetworkNodeMetric? top = d.Metrics.OrderByDescending(m => m.PageRank).FirstOrDefault();
    (string, double)[] cards = { ("Nodes", n), ("Edges", edges), ("Total flow", d.TotalFlow), ("Density (no self-loops)", den) };
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    const double CardHeight = 70.0;
    const double CardGutter = 12.0;
    const double BelowCardGap = 26.0;
    double cardWidth = (ctx.X1 - ctx.X0 - FreqRowHeight) / cards.Length;
    for (int i = 0; i < cards.Length; i++)
    {
      double x = ctx.X0 + (i * (cardWidth + CardGutter));
      sb.Append(Rect(x, ctx.Y0, cardWidth, CardHeight, "#eef3f9", 8.0));
      sb.Append(Text(x + BubbleMaxRadius, ctx.Y0 + 30.0, i == 3 ? Fmt(cards[i].Item2, 3) : Fmt(cards[i].Item2, 0), 22.0, 800, "#1f2630", "start"));
      sb.Append(Text(x + BubbleMaxRadius, ctx.Y0 + 52.0, cards[i].Item1, 11.0, 600, "#5b6573", "start"));
    }
    double topY = ctx.Y0 + CardHeight + BelowCardGap;
    sb.Append(Text(ctx.X0, topY, "Top flows", 12.0, 700, "#1f2630", "start"));
    if (top != null) { sb.Append(Text(ctx.X1, topY, $"Most central: {top.Label} (PageRank {Fmt(top.PageRank, 3)})", 11.0, 400, "#5b6573", "end")); }
    const double LabelBarGap = 10.0;
    const double FlowsBelowHeading = 22.0;
    const double FlowRowHeight = 26.0;
    // Ties on weight are broken by From and then To, so the top 6 keep a stable order.
    List<NetworkLink> list = d.Links.OrderByDescending(l => l.Weight).ThenBy(l => l.From).ThenBy(l => l.To).Take(6).ToList();
    // Bars are scaled to the heaviest listed flow. An empty list never reaches the division.
    double q = list.Count > 0 ? list.Max(l => l.Weight) : 1.0;
    double x0 = ctx.X0 + 220.0;
    double w = (ctx.X1 - x0) - SymbolLegendHeight;
    for (int i = 0; i < list.Count; i++)
    {
      double y = topY + FlowsBelowHeading + (i * FlowRowHeight);
      string lab = FigureLayout.Fit($"{d.Nodes[list[i].From]} -> {d.Nodes[list[i].To]}", x0 - ctx.X0 - LabelBarGap, LabelSize, 400);
      double barWidth = q > 0.0 ? (list[i].Weight / q) * w : 0.0;
      const double BarTextGap = 7.0;
      const double BarBaselineOffset = 4.0;
      sb.Append(Text(ctx.X0, y + BarBaselineOffset, lab, LabelSize, 400, "#5b6573", "start"));
      sb.Append(Rect(x0, y - 8.0, barWidth, BubbleMaxRadius, Pal[0], 3.0));
      sb.Append(Text(x0 + barWidth + BarTextGap, y + BarBaselineOffset, Fmt(list[i].Weight, 0), 11.0, 700, "#1f2630", "start"));
    }
    return sb.ToString();
  }

  private static string FpText(double p)
  {
    // NaN or infinite p is shown as a dash rather than a number.
    if (!double.IsFinite(p)) { return "p = –"; }
    return p < 0.001 ? "p < 0.001" : "p = " + Fmt(p, 3);
  }

  /// <summary>
  /// Only the first value column of each category is used. Categories without a finite value are
  /// dropped along with their label.
  /// </summary>
  private string Donut(PlotBox ctx, CubeResult d)
  {
    if (d.Cats.Count == 0) { return CenterNote(ctx, "No data"); }
    List<string> cats = new List<string>();
    List<double> vals = new List<double>();
    double total = 0.0;
    for (int i = 0; i < d.Cats.Count; i++)
    {
      double raw = i < d.Matrix.Count && d.Matrix[i].Count > 0 ? d.Matrix[i][0] : double.NaN;
      if (!double.IsFinite(raw)) { continue; }
      cats.Add(d.Cats[i]);
      vals.Add(raw);
      total += raw;
    }
    if (cats.Count == 0) { return CenterNote(ctx, "No data"); }
    // An all-zero total is set to 1 so slice shares come out 0 rather than NaN.
    if (total == 0.0) { total = 1.0; }
    List<(string, string)> sw = new List<(string, string)>();
    Palette(cats, sw);
    (string legend, double legendSize, int legendRows) = FigureLayout.LegendBlock(sw, ctx.X1 - ctx.X0, LabelSize);
    double lg = (legendRows * 16.0) + 6.0;
    double widest = 0.0;
    for (int i = 0; i < cats.Count; i++) { widest = Math.Max(widest, FigureLayout.TextWidth($"{cats[i]} 100%", 11.0, 400.0)); }
    double cx = (ctx.X0 + ctx.X1) / 2.0;
    double cy = ((ctx.Y0 + lg) + ctx.Y1) / 2.0;
    double r = Math.Max(30.0, Math.Min((ctx.X1 - ctx.X0) / 2.0 - widest - 20.0, (ctx.Y1 - ctx.Y0 - lg) / 2.0 - 16.0));
    double ir = r * 0.58;
    string unit = string.IsNullOrEmpty(d.Unit) ? d.ValueLabel : d.Unit;
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    List<(double, double)> slices = new List<(double, double)>();
    double start = -Math.PI / 2.0;
    for (int i = 0; i < cats.Count; i++)
    {
      double p = vals[i] / total;
      double end = start + (p * Math.PI * 2.0);
      slices.Add(((start + end) / 2.0, p));
      // A slice that fills the whole circle cannot be drawn as one arc, because its start and end
      // points coincide. It is drawn instead as two rings, and the evenodd rule punches out the
      // hole.
      if (p >= 1.0 - 1.0E-9)
      {
        sb.Append($"<path fill-rule=\"evenodd\" d=\"{FullRing(cx, cy, r)} {FullRing(cx, cy, ir)}\" fill=\"{Pal[i % 8]}\"/>");
      }
      else
      {
        // The large-arc flag is set for a slice over half the circle, on both the outer and inner
        // edge.
        int large = p > 0.5 ? 1 : 0;
        double ox1 = cx + (r * Math.Cos(start));
        double oy1 = cy + (r * Math.Sin(start));
        double ox2 = cx + (r * Math.Cos(end));
        double oy2 = cy + (r * Math.Sin(end));
        double ix = cx + (ir * Math.Cos(end));
        double iy = cy + (ir * Math.Sin(end));
        double ix2 = cx + (ir * Math.Cos(start));
        double iy2 = cy + (ir * Math.Sin(start));
        // The outer edge is drawn clockwise and the inner edge back counter-clockwise, which
        // closes the ring sector.
        sb.Append($"<path d=\"M{N(ox1)} {N(oy1)} A{N(r)} {N(r)} 0 {large} 1 {N(ox2)} {N(oy2)} L{N(ix)} {N(iy)} A{N(ir)} {N(ir)} 0 {large} 0 {N(ix2)} {N(iy2)} Z\" fill=\"{Pal[i % 8]}\"/>");
      }
      start = end;
    }
    double leaderStart = r + 18.0;
    List<int> right = new List<int>();
    List<int> left = new List<int>();
    // Labels are split by side and spread apart separately, so the left and right columns do not
    // push each other.
    for (int i = 0; i < slices.Count; i++) { (Math.Cos(slices[i].Item1) < 0.0 ? left : right).Add(i); }
    double[] y = new double[slices.Count];
    foreach (List<int> side in new[] { right, left })
    {
      // Labels on each side are pushed at least 13 px apart, and kept between the legend and the
      // bottom of the box.
      double[] ideal = FigureLayout.Repel(side.Select(i => cy + (leaderStart * Math.Sin(slices[i].Item1)) + 4.0).ToList(), 13.0, ctx.Y0 + lg + 10.0, ctx.Y1);
      for (int j = 0; j < side.Count; j++) { y[side[j]] = ideal[j]; }
    }
    for (int i = 0; i < slices.Count; i++)
    {
      (double a, double p) = slices[i];
      double c = Math.Cos(a);
      string anchor = c < -0.1 ? "end" : c > 0.1 ? "start" : "middle";
      double px = cx + (leaderStart * c);
      double py = cy + (leaderStart * Math.Sin(a)) + 4.0;
      // A leader line is drawn only if the label moved more than 3 px from its natural spot.
      if (Math.Abs(y[i] - py) > 3.0) { sb.Append(Line(cx + ((r + 3.0) * c), cy + ((r + 3.0) * Math.Sin(a)), px - (anchor == "end" ? -3.0 : 3.0), y[i] - 3.0, "#cdd3da", 1.0)); }
      // Rounds half up, so 12.5% shows as 13. The shown percentages need not add up to 100.
      int whole = (int)Math.Floor((p * 100.0) + 0.5);
      sb.Append(Text(px, y[i], $"{cats[i]} {whole.ToString(CultureInfo.InvariantCulture)}%", 11.0, 400, "#5b6573", anchor));
    }
    sb.Append(Text(cx, cy - 4.0, Fmt(total, 1), 22.0, 700, "#1f2630", "middle"));
    sb.Append(Text(cx, cy + BubbleMaxRadius, unit, 11.0, 400, "#9aa3ad", "middle"));
    sb.Append($"<g transform=\"translate({N(ctx.X0)},{N(ctx.Y0 + 10.0)})\">{legend}</g>");
    return sb.ToString();
  }

  /// <summary>
  /// Draws the circle as two half-arcs, because SVG does not render an arc whose start and end are
  /// the same point.
  /// </summary>
  private static string FullRing(double cx, double cy, double r)
  {
    string start = $"{N(cx - r)} {N(cy)}";
    string end = $"{N(cx + r)} {N(cy)}";
    string size = $"{N(r)} {N(r)}";
    return $"M{end} A{size} 0 1 1 {start} A{size} 0 1 1 {end} Z";
  }

  private string Heatmap(PlotBox ctx, HeatResult d)
  {
    // Out-of-range indices give NaN, which covers ragged or short matrix rows.
    double At(int i, int j)
    {
      if (i < 0 || i >= d.Matrix.Count) { return double.NaN; }
      List<double> r = d.Matrix[i];
      return j >= 0 && j < r.Count ? r[j] : double.NaN;
    }
    int r1 = d.RowLabels.Count;
    int c1 = d.ColLabels.Count;
    if (r1 == 0 || c1 == 0) { return CenterNote(ctx, "No data"); }
    double left = ctx.X0;
    double cw = (ctx.X1 - left) / c1;
    const double HeatmapColorbarGap = 6.0;
    double rh = (ctx.Y1 - ctx.Y0 - HeatmapColorbarGap) / r1;
    double min = double.PositiveInfinity;
    double max = double.NegativeInfinity;
    for (int i = 0; i < r1; i++)
    {
      for (int j = 0; j < c1; j++)
      {
        double v = At(i, j);
        if (double.IsFinite(v))
        {
          if (v < min) { min = v; }
          if (v > max) { max = v; }
        }
      }
    }
    // With no finite values the scale falls back to 0..1.
    if (double.IsInfinity(min)) { min = 0.0; max = 1.0; }
    // A flat matrix gets a range of 1, so the division below never hits zero.
    if (max <= min) { max = min + 1.0; }
    string unit = d.ValueLabel;
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    for (int j = 0; j < c1; j++)
    {
      List<string> hd = FigureLayout.WrapToWidth(d.ColLabels[j], cw - 4.0, 11.0, 2, 400.0);
      for (int k = 0; k < hd.Count; k++)
      {
        double ty = ctx.Y0 - 6.0 - ((hd.Count - 1 - k) * 13.0);
        sb.Append(Text(left + (j * cw) + (cw / 2.0), ty, hd[k], 11.0, 400, "#5b6573", "middle"));
      }
    }
    double mag = Math.Max(Math.Abs(min), Math.Abs(max));
    // Decimal places depend on the largest magnitude: 0 at 100 or more, 1 at 10 or more, 2 below
    // that.
    int dec = mag >= 100.0 ? 0 : mag >= 10.0 ? 1 : 2;
    for (int i = 0; i < r1; i++)
    {
      sb.Append(Text(ctx.X0 - 8.0, ctx.Y0 + (i * rh) + (rh / 2.0) + 4.0, LeftLabel(ctx, d.RowLabels[i], 400), LabelSize, 400, "#5b6573", "end"));
      for (int j = 0; j < c1; j++)
      {
        double v = At(i, j);
        string fill = Seq(double.IsFinite(v) ? (v - min) / (max - min) : double.NaN);
        sb.Append(Rect(left + (j * cw) + 2.0, ctx.Y0 + (i * rh) + 2.0, cw - 4.0, rh - 4.0, fill, 3.0));
        string s = Fmt(v, dec);
        // A value is printed only when the row is tall enough and the text fits inside the cell.
        if (rh >= BubbleMaxRadius && FigureLayout.TextWidth(s, 12.0, 600.0) <= cw - 8.0) { sb.Append(Text(left + (j * cw) + (cw / 2.0), ctx.Y0 + (i * rh) + (rh / 2.0) + 4.0, s, 12.0, 600, IsDarkFill(fill) ? "#fff" : "#1f2630", "middle")); }
      }
    }
    double rampX = left;
    double rampY = ctx.Y1 + 22.0;
    const int RampWidth = 140;
    // The ramp is 140 one-pixel lines that sample the colour scale from 0 to just under 1.
    for (int i = 0; i < RampWidth; i++) { sb.Append(Line(rampX + i, rampY, rampX + i, rampY + 8.0, Seq(i / (double)RampWidth), 1.0)); }
    sb.Append(Text(rampX, rampY + 22.0, Fmt(min, 0), 10.0, 400, "#9aa3ad", "start"));
    sb.Append(Text(rampX + RampWidth, rampY + 22.0, Fmt(max, 0), 10.0, 400, "#9aa3ad", "end"));
    sb.Append(Text(rampX + (RampWidth / 2.0), rampY + 22.0, unit, 10.0, 400, "#9aa3ad", "middle"));
    return sb.ToString();
  }
}
