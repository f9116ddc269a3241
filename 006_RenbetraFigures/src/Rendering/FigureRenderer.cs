using System.Text;
using Renbetra.Figures;

namespace Renbetra.Figures.Rendering;

/// <summary>
/// Renders the SVG for a figure from its definition plus computed data.
/// </summary>
public sealed partial class FigureRenderer
{
    // ---- Wordmark drawn beside the credit line, in its own geometry; placed with a
    // translate and scale.
    private const string LogoPaths =
        "<path d=\"M603.86,686.6215l181.686,-0.083l-0.067,-9.213l-171.034,0.007c" +
        "-4.345,2.054 -8.01,5.278 -10.585,9.289z\" fill=\"#5b7fa3\"/><path " +
        "d=\"M785.614,696.1745l-185.446,0.111c-0.212,1.336 -0.354,2.698 -0.354,4.094h" +
        "-0.002l0.002,0.068v0.054c0.015,1.707 0.201,3.374 0.54,4.98l185.333,-0.105z\" " +
        "fill=\"#a3b18a\"/><path d=\"M785.753,715.0155l-181.16,0.081c2.98,4.152 7.173" +
        ",7.354 12.055,9.115l169.17,0.007z\" fill=\"#e6a57e\"/><path " +
        "d=\"M564.644,700.3355c0,0.125 0.003,0.261 0.003,0.423c0.252,33.335 27.33,60" +
        ".163 60.612,60.163c0.144,0 0.284,0 0.427,0l173.409,-0.391l0.408,-28.651l-" +
        "174.146,-0.061h-0.063v0c-17.305,0 -31.384,-13.929 -31.549,-31.253c-0.003,-0" +
        ".118 0,-0.18 0,-0.189c0,-17.312 13.94,-31.4 31.278,-31.562l174.215,-0.032l" +
        "0.137,-29.103l-174.562,0.031c-33.34,0.255 -60.169,27.334 -60.169,60.625z\" " +
        "fill=\"#482b2c\"/>";

    // ---- Layout constants.
    private const double LabelSize = 11.5, LeftLabelGap = 8.0, CanvasEdge = 30.0, DendrogramInset = 96.0;
    private const double SymbolMaxRadius = 19.0, SymbolLegendHeight = 60.0;
    private const string Separator = "-";
    private const double BubbleMinRadius = 3.0, BubbleMaxRadius = 14.0;

    internal const string UndefinedFill = "#e5e9ee", UndefinedText = "–";

    // Growth cap for plots that ask for more room.
    private const double MaxGrowth = 2000.0;

    private const double TableHeaderHeight = 30.0, CrosstabRowHeight = 30.0,
                         CrosstabHeaderRowHeight = 26.0, CrosstabWrappedHeaderRowHeight = 38.0,
                         SummaryRowHeight = 30.0, FreqRowHeight = 36.0,
                         ChiSquareRowHeight = 40.0, ChiSquareStatsBand = 40.0,
                         RegressionRowHeight = 33.0, AnovaRowHeight = 34.0,
                         HistogramPanelHeight = 150.0;
    private const double FitCardsBand = 96.0, AnovaCardMinWidth = 96.0, AnovaCardHeight = 46.0, AnovaCardGap = 8.0;
    // A Pearson correlation matrix is a square grid of fixed-size cells.
    private const double CorrCell = 48.0;

    /// <summary>Renders a full figure artifact string given the pieces.</summary>
    public static string Render(FigureRenderInput input)
        => new FigureRenderer().RenderFigure(input);

    /// <summary>Renders a full figure artifact string given the pieces; the per-render
    /// state lives on a fresh instance.</summary>
    public string RenderFigure(FigureRenderInput input)
    {
        // The overlay flag is kept on the instance, so each render needs a fresh renderer; the
        // static Render does this for each call.
        normalOverlay = input.Definition.Options.NormalOverlay;

        if (input.Chromeless)
        {
            return RenderChromelessFigure(input);
        }

        int canvasW = input.Width;
        int canvasH = input.Height;
        FigureAnnotations notes = input.Annotations;

        // A plot type that asks for more room than the base canvas provides widens the
        // figure, up to the growth cap.
        {
            // The plot width is measured at the base canvas width before anything else is laid
            // out. The title wrap, the badge position and the margins all depend on canvasW, so
            // they must come after any widening.
            PlotMargins baseline = ComputeMargins(input, 78.0, canvasW - 34, canvasW);
            double basePlotWidth = canvasW - 34 - baseline.Left;
            double? wantWidth = (PreferredPlotWidth(input.Definition.Type, input.Data));
            if (wantWidth is { } w && w > basePlotWidth)
            {
                // Only the shortfall is added, and it is capped at MaxGrowth. For example, a base
                // plot width of 500 and a wanted width of 800 grow the canvas by 300. A wanted
                // width of 3000 grows it by only 2000.
                canvasW += (int)Math.Ceiling(Math.Min(w - basePlotWidth, MaxGrowth));
            }
        }

        string titleText = string.IsNullOrWhiteSpace(notes.Title) ? "Untitled figure" : notes.Title!;
        string descText = notes.Description ?? "";
        string footText = notes.Footnote ?? "";
        string sourceText = string.IsNullOrWhiteSpace(notes.Source) ? "" : notes.Source!;
        string bylineText = notes.Byline ?? "";
        string alt = notes.Alt ?? "";
        string weightText = input.Weighted ? "Weighted by " + input.WeightLabel : "Unweighted";
        string weightColor = input.Weighted ? "#0f6cbd" : "#9aa3ad";
        string weightFill = input.Weighted ? "#eaf2fb" : "#f1f3f5";
        // The badge width is an estimate: 26 px of padding and dot, plus 5.95 px per character.
        // "Unweighted" has 10 characters, so the badge is 26 + 59.5 = 85.5 px wide.
        double weightWidth = CrosstabHeaderRowHeight + weightText.Length * 5.95;
        double weightX = canvasW - 36 - weightWidth;
        double titleTop = 56.0;

        // The panel is read at a glance: a prominent title and a quieter thesis.
        double titleMaxW = weightX - FreqRowHeight;
        List<string> titleWrap = FigureLayout.WrapToWidth(titleText, titleMaxW - 12.0, 21.0, 3, 700);
        double titleExtra = (titleWrap.Count - 1) * CrosstabHeaderRowHeight;
        // Each title line beyond the first adds 26 px, and the canvas grows by that much instead
        // of squeezing the plot. A three-line title adds 52 px.
        canvasH += (int)Math.Ceiling(titleExtra);
        double weightBadgeY = titleTop - 17.0;
        List<string> descLines = string.IsNullOrEmpty(descText) ? new List<string>() : Svg.Wrap(descText, 92);
        // Both the description and the footnote are cut to two lines; anything further is dropped,
        // not shown.
        if (descLines.Count > 2) descLines = descLines.GetRange(0, 2);
        double descTop = titleTop + titleExtra;
        // The plot starts below the description: 8 px, then 16 px per line, then 14 px of
        // breathing room.
        double plotTop = descTop + 8.0 + (descLines.Count * 16) + BubbleMaxRadius;

        List<string> footLines = string.IsNullOrEmpty(footText) ? new List<string>() : Svg.Wrap(footText, 104);
        if (footLines.Count > 2) footLines = footLines.GetRange(0, 2);
        // The panel states what the figure is actually drawn from: the rows it counted and
        // the rows it set aside, followed by anything else the run noted.
        string? basis = BasisLine(input.Data);
        double basisBlock = basis is null ? 0 : 15;
        // The block below the plot has 30 px of base space, 15 px per footnote line, 16 px for the
        // credit row and 15 px if there is a basis line. Two footnote lines with a basis line make
        // 30 + 30 + 16 + 15 = 91.
        double legendBlockH = 30.0 + footLines.Count * 15.0 + 16.0 + basisBlock;

        // The margins are computed again because canvasW may have grown above, which changes the
        // label cap and the axis plan.
        PlotMargins margins = ComputeMargins(input, 78.0, canvasW - 34, canvasW);
        // The available height is what remains after the header, the lower block and the plot's
        // own margins. A type that wants more height makes the canvas grow, up to MaxGrowth again.
        double plotHeight = canvasH - legendBlockH - margins.Bottom - (plotTop + margins.Top);
        double? wantHeight = PreferredPlotHeight(input.Definition.Type, input.Data);
        if (wantHeight is { } wh && wh > plotHeight)
        {
            canvasH += (int)Math.Ceiling(Math.Min(wh - plotHeight, MaxGrowth));
        }

        double plotBottom = canvasH - legendBlockH;
        // The plot box is inset by the margins, and its right edge is always 34 px from the canvas
        // edge.
        PlotBox ctx = new PlotBox(margins.Left, plotTop + margins.Top, canvasW - 34, plotBottom - margins.Bottom, canvasW, canvasH);

        StringBuilder sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(canvasW)
          .Append("\" height=\"").Append(canvasH).Append("\" viewBox=\"0 0 ").Append(canvasW)
          .Append(' ').Append(canvasH)
          .Append("\" font-family=\"").Append("'Source Sans 3', system-ui, sans-serif").Append("\">");
        // This background rectangle is drawn first, so everything else paints over it.
        sb.Append(Svg.Rect(0, 0, canvasW, canvasH, "#e9eef4"));

        // The title wraps beside the weighting badge rather than shrinking, so it keeps
        // one size at any figure width.
        for (int i = 0; i < titleWrap.Count; i++)
        {
            sb.Append(Svg.Text(FreqRowHeight, titleTop + i * CrosstabHeaderRowHeight, titleWrap[i], 21.0, 700, "#1f2630", "start"));
        }

        // The mode badge is anchored to the top right and clears the title.
        sb.Append(Svg.Rect(weightX, weightBadgeY, weightWidth, 21.0, weightFill, 10));
        sb.Append(Svg.Circle(weightX + 13, weightBadgeY + 10.5, 3, weightColor, null, 1));
        sb.Append(Svg.Text(weightX + 22, weightBadgeY + 14.5, weightText, 10.5, 700, weightColor, "start"));

        for (int i = 0; i < descLines.Count; i++)
        {
            sb.Append(Svg.Text(FreqRowHeight, descTop + 20.0 + i * 16, descLines[i], 13.0, 400, "#5b6573", "start"));
        }

        sb.Append(Svg.Line(FreqRowHeight, plotTop, canvasW - 36, plotTop, "#cfd9e4"));

        sb.Append("<g>").Append(RenderPlot(ctx, input)).Append("</g>");

        sb.Append(Svg.Line(FreqRowHeight, plotBottom, canvasW - 36, plotBottom, "#cfd9e4"));

        double lastY = plotBottom + 18.0;
        if (basis is not null)
        {
            sb.Append(Svg.Text(FreqRowHeight, lastY, FigureLayout.Fit(basis, canvasW - 72, 10.5, 400), 10.5, 400, "#9aa3ad", "start"));
            lastY += basisBlock;
        }

        for (int i = 0; i < footLines.Count; i++)
        {
            sb.Append(Svg.Text(FreqRowHeight, lastY + i * 15, (i == 0 ? "Note: " : "") + footLines[i], 11.0, 400, "#9aa3ad", "start", "italic"));
        }

        // The lower block: the source on the left, the credit and its mark on the right,
        // and a byline above the source.
        double creditY = canvasH - 14;
        FigureCitation? citation = string.IsNullOrWhiteSpace(input.Citation?.Text) ? null : input.Citation;
        bool hasNote = !string.IsNullOrWhiteSpace(citation?.Note);
        double creditTextY = hasNote ? creditY - 16.0 : creditY;
        // The credit text is right-aligned by measuring it, and then its left x is placed by that
        // measurement, because the text itself is drawn with a start anchor.
        double creditX = canvasW - 36 - (citation is null ? 0.0 : Math.Round(FigureLayout.TextWidth(citation.Text, 11.0, 600) * CreditWidthScale));
        double markWidth = 19.258438;
        double markRight = creditX - 6.0;
        double sourceLimit = canvasW - 36;
        double bylineLimit = canvasW - 36;
        // When there is a note, it takes the right end of the source row and the credit rises 16
        // px to the byline row. The byline then has to stop before the mark, and the source has to
        // stop before the note. Without a note, the credit shares the source row, so it is the
        // source that stops before the mark.
        if (citation is not null && hasNote)
        {
            bylineLimit = markRight - markWidth - 12.0;
            sourceLimit = canvasW - 36 - FigureLayout.TextWidth(citation.Note, 10.5, 400) - 12.0;
        }
        else if (citation is not null)
        {
            sourceLimit = markRight - markWidth - 12.0;
        }

        if (sourceText.Length > 0)
        {
            sb.Append(Svg.Text(FreqRowHeight, creditY, "Source: ", LabelSize, 600, "#5b6573", "start"));
            // The source value starts at a fixed x of 82 after its label. It is fitted to 92% of
            // the room that is left, which leaves slack for the error in the width estimate.
            sb.Append(Svg.Text(82.0, creditY, FigureLayout.Fit(sourceText, (sourceLimit - 82.0) * 0.92, LabelSize, 400), LabelSize, 400, "#0f6cbd", "start"));
        }

        if (citation is not null)
        {
            sb.Append(Svg.Text(creditX, creditTextY, citation.Text, 11.0, 600, "#5b6573", "start"));
            sb.Append("<g transform=\"translate(").Append(Svg.N(markRight - markWidth)).Append(',').Append(Svg.N(creditTextY - 10.0))
              .Append(") scale(").Append(Svg.N(0.082)).Append(") translate(-564.644,-639.6795)\">").Append(LogoPaths).Append("</g>");
            if (hasNote)
            {
                sb.Append(Svg.Text(canvasW - 36, creditY, citation.Note, 10.5, 400, "#9aa3ad", "end"));
            }
        }

        if (bylineText.Length > 0)
        {
            sb.Append(Svg.Text(FreqRowHeight, creditY - 16.0, FigureLayout.Fit("By " + bylineText, (bylineLimit - FreqRowHeight) * 0.92, 10.5, 400), 10.5, 400, "#9aa3ad", "start"));
        }

        // The alt text becomes an SVG title element; Esc keeps markup in the text from breaking
        // the document.
        if (alt.Length > 0)
        {
            sb.Append("<title>").Append(Svg.Esc(alt)).Append("</title>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    // What the run actually counted: the rows used, the rows set aside, the weight sum,
    // then anything else the run noted. Null when nothing shows.
    private static string? BasisLine(FigureComputeResult? data)
    {
        // An errored run shows its message in the plot area instead, so it has no basis line.
        if (data is null || data.Error is not null) return null;

        var parts = new List<string>();
        // The row count appears only when some rows were used or excluded. The weight sum is added
        // only when it is a finite number.
        if (data.RowsUsed > 0 || data.RowsExcluded > 0)
        {
            string n = "n = " + Svg.Int(data.RowsUsed) + " rows used, " + Svg.Int(data.RowsExcluded) + " excluded";
            if (data.WeightSum is { } ws && double.IsFinite(ws))
                n += ", weights sum to " + Svg.Fmt(ws, 1);
            parts.Add(n);
        }
        parts.AddRange(data.Notes);
        // The parts are joined with semicolons. A run with no counts and no notes yields null, and
        // no space is reserved for the line.
        return parts.Count > 0 ? string.Join("; ", parts) : null;
    }

    // A bare plot: no title, notes or credit around it.
    private string RenderChromelessFigure(FigureRenderInput input)
    {
        int w = input.Width, h = input.Height;
        string alt = input.Annotations.Alt ?? "";
        PlotMargins margins = ComputeMargins(input, 78.0, w - 20, w);
        PlotBox ctx = new PlotBox(margins.Left, margins.Top, w - 20, h - margins.Bottom, w, h);
        StringBuilder sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(w)
          .Append("\" height=\"").Append(h).Append("\" viewBox=\"0 0 ").Append(w)
          .Append(' ').Append(h)
          .Append("\" font-family=\"").Append("'Source Sans 3', system-ui, sans-serif").Append("\">");
        sb.Append(Svg.Rect(0, 0, w, h, "#e9eef4"));
        sb.Append("<g>").Append(RenderPlot(ctx, input)).Append("</g>");
        if (alt.Length > 0)
            sb.Append("<title>").Append(Svg.Esc(alt)).Append("</title>");
        sb.Append("</svg>");
        return sb.ToString();
    }

    // ---- Margins
    // How far the drawn marks of each plot type reach above and below the plot box.
    private static (double Top, double Bottom) PlotOverhang(string type)
        => FigureTypes.FamilyOf(type) switch
        {
            "point" or "compare" or "change" or "concentration" or "quantile" or "spatial-stat" => (26, 42),
            "dist" when type == "histogram" || type == "ridgeline" => (26, 42),
            "reduction" when type == "scree" => (26, 42),
            "reduction" when type == "loadings" => (26, 32),
            "metrics" when type == "flow-matrix" || type == "transition" => (26, 42),
            "matrix" => (40, 50),
            "part" => (26, 30),
            _ => (26, 26),
        };

    private static PlotMargins ComputeMargins(FigureRenderInput input, double minLeft, double right, int canvasWidth)
    {
        string type = input.Definition.Type;
        // Errored data is treated as absent here, so the margins fall back to the empty-data
        // layout.
        FigureComputeResult? d = input.Data is { Error: null } ok ? ok : null;

        var (overhangUp, overhangDown) = PlotOverhang(type);

        // The left margin fits the widest row label at the label size, from the floor up
        // to 42% of the canvas.
        var (labels, labelWeight) = LeftLabels(type, d);
        double widest = 0.0;
        foreach (string label in labels)
        {
            widest = Math.Max(widest, FigureLayout.TextWidth(label, LabelSize, labelWeight));
        }
        double maxLeft = Math.Max(minLeft, canvasWidth * 0.42);
        // The left margin is clamped between minLeft and the larger of minLeft and 42% of the
        // canvas. On an 800 px canvas with a widest label of 100 px: 30 + 100 + 8 = 138, which
        // lies within 78..336.
        double left = Math.Min(maxLeft, Math.Max(minLeft, 30.0 + widest + 8.0));

        // Rotated bottom-axis labels reach left of the plot; the margin widens for them and
        // the axis is planned again at the new width.
        FigureLayout.CategoryAxisPlan? xAxis = PlanBottomAxis(type, d, right - left);
        if (xAxis is not null && xAxis.Rotated)
        {
            // Rotated labels need room equal to their reach beyond 20 px of the inset. Because
            // widening the margin narrows the plot, the axis is planned once more at the final
            // width.
            left = Math.Min(maxLeft, Math.Max(left, 30.0 + xAxis.LeftReach - 20.0));
            xAxis = PlanBottomAxis(type, d, right - left);
        }
        if (xAxis is not null)
        {
            // The axis labels set the bottom overhang only when they are taller than the type's
            // default, plus 6 px.
            overhangDown = Math.Max(overhangDown, xAxis.Height + 6.0);
        }

        // A legend above the plot adds its height to the top overhang.
        List<(string Text, string Color)> legendItems = LegendItems(type, d);
        if (legendItems.Count > 0)
        {
            // The top overhang already allows 16 px for the legend, so only the excess is added.
            overhangUp += FigureLayout.LegendHeight(legendItems, right - left) - 16.0;
        }

        return new PlotMargins(left, overhangUp, overhangDown);
    }

    private string RenderPlot(PlotBox ctx, FigureRenderInput input)
    {
        // A failed computation replaces the whole plot with its message, centred in the box.
        if (input.Data is { Error: not null } error)
        {
            // This message appears in the centre of the plot box.
            return CenterNote(ctx, error.Error!);
        }

        string type = input.Definition.Type;
        string family = FigureTypes.FamilyOf(type);
        CubeResult? cube = input.Data?.Cube;
        HeatResult? heat = input.Data?.Heat;
        CrosstabResult? crosstab = input.Data?.Crosstab;
        DistributionResult? dist = input.Data?.Distribution;
        ScatterResult? scatter = input.Data?.Scatter;
        TrendResult? trend = input.Data?.Trend;

        return family switch
        {
            "column" or "bar" => PlotBars(ctx, type, cube),
            "line" => PlotLineArea(ctx, type, cube),
            "part" => PlotDonut(ctx, cube),
            "matrix" => PlotHeatmap(ctx, heat),
            "table" => PlotCrosstab(ctx, crosstab),
            "dist" => PlotDistribution(ctx, type, dist),
            "summary" => PlotSummary(ctx, type, input.Data),
            "point" => PlotPoints(ctx, type, scatter),
            "stats" => PlotStats(ctx, type, input.Data),
            "tline" => PlotTrend(ctx, type, trend),
            "change" => PlotChange(ctx, type, trend),
            "compare" => PlotCompare(ctx, type, input.Data?.Compare),
            "concentration" => PlotConcentration(ctx, type, input.Data?.Concentration),
            "quantile" => PlotQuantile(ctx, type, input.Data?.Quantiles),
            "reduction" => PlotReduction(ctx, type, input.Data),
            "cluster" => PlotCluster(ctx, type, input.Data),
            "spatial-stat" => PlotSpatial(ctx, type, input.Data?.Spatial),
            "network" => PlotNetwork(ctx, type, input.Data?.Network),
            "metrics" => PlotMetrics(ctx, type, input.Data?.Network),
            "map" => PlotMap(ctx, type, input.Data?.Map, input.Geometry),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    private static string CenterNote(PlotBox ctx, string message)
    {
        double cx = (ctx.X0 + ctx.X1) / 2;
        double cy = (ctx.Y0 + ctx.Y1) / 2;
        return Svg.Text(cx, cy, message, 13, 400, "#9aa3ad", "middle");
    }

    // ---- Bars and columns
    private string BarLike(PlotBox ctx, string type, CubeResult d)
    {
        if (d.Cats is null || d.Cats.Count == 0 || d.Matrix is null || d.Matrix.Count == 0)
            return CenterNote(ctx, "No data");

        // Only type names that begin with "bars" lie horizontal; all other types in this family
        // draw vertical columns.
        bool horiz = type.StartsWith("bars", StringComparison.Ordinal);
        string mode;
        // Likert measures stack as part to whole; a one-series tally reports each category
        // as its own measure, so the single type's rendering is forced.
        if (type.Contains("stacked") || type == "likert") mode = "stacked";
        else if (type.Contains("grouped")) mode = "grouped";
        else mode = "single";
        // Single-series data always renders as single, even when the type asks for stacked or
        // grouped.
        if (d.Single && mode != "single") mode = "single";

        string unit = d.Unit ?? "";
        List<string> cats = d.Cats;
        List<string> series = d.Series ?? new List<string>();
        double minV = 0.0, maxV = 0.0;

        double cellValue(int i, int s)
        {
            // A missing row or cell reads as NaN, and every drawing loop skips NaN, so a ragged
            // matrix leaves gaps instead of failing.
            List<double> cells = i < d.Matrix.Count ? d.Matrix[i] : new List<double>();
            return s < cells.Count ? cells[s] : double.NaN;
        }

        for (int i = 0; i < cats.Count; i++)
        {
            List<double> row = i < d.Matrix.Count ? d.Matrix[i] : new List<double>();
            if (mode == "stacked")
            {
                // Stacked bars stack by signed part: a negative contribution drops below the
                // baseline rather than subtracting from the column.
                // "Single" mode reports one number per category as its own measure, so its
                // axis extent includes negatives directly rather than as a stack sum.
                double posT = 0.0, negT = 0.0;
                foreach (double v in row) { if (double.IsFinite(v)) { if (v >= 0.0) posT += v; else negT += v; } }
                maxV = Math.Max(maxV, posT);
                minV = Math.Min(minV, negT);
            }
            else if (mode == "single")
            {
                // Single mode reads only the first value of each row; a row with no values counts
                // as 0 for the extent.
                double v = 0 < row.Count ? row[0] : 0.0;
                if (!double.IsFinite(v)) continue;
                maxV = Math.Max(maxV, v); minV = Math.Min(minV, v);
            }
            else
            {
                foreach (double v in row) { if (!double.IsFinite(v)) continue; maxV = Math.Max(maxV, v); minV = Math.Min(minV, v); }
            }
        }

        List<double> ticks = Svg.Ticks(minV, maxV, 5);
        // The axis ends are the outer ticks. With no ticks, the fallback keeps 0 in range.
        double bottom = ticks.Count > 0 ? ticks[0] : Math.Min(minV, 0.0);
        double top = ticks.Count > 0 ? ticks[^1] : (maxV > 0.0 ? maxV : 1.0);
        // This keeps the span positive, so the scale functions below never divide by zero.
        // All-zero data gives a 0..1 axis.
        if (top <= bottom) top = bottom + 1.0;
        double span = top - bottom;

        StringBuilder sb = new StringBuilder();
        if (!horiz)
        {
            // The scale maps bottom to the plot's lower edge (Y1) and top to Y0, because SVG y
            // grows downward.
            Func<double, double> sy = v => ctx.Y1 - (v - bottom) / span * (ctx.Y1 - ctx.Y0);
            double zero = sy(0.0);
            sb.Append(Svg.AxesY(ctx, sy, ticks, unit));
            if (bottom < 0.0)
            {
                // A zero line is drawn only when the axis goes below zero, to separate positive
                // from negative bars.
                sb.Append(Svg.Line(ctx.X0, zero, ctx.X1, zero, "#cdd3da"));
            }
            double bw = (ctx.X1 - ctx.X0) / cats.Count;

            string column(double px, double from, double to, double pw, string fill, double? radius)
            {
                double pf = sy(from), pt = sy(to);
                // The height uses the minimum and the absolute value, so negative values still
                // produce a rectangle with a positive height, hanging below zero.
                return Svg.Rect(px, Math.Min(pf, pt), pw, Math.Abs(pt - pf), fill, radius);
            }

            for (int i = 0; i < cats.Count; i++)
            {
                double x = ctx.X0 + i * bw;
                if (mode == "single")
                {
                    double v = cellValue(i, 0);
                    double w = bw * 0.56;
                    double wx = x + (bw - w) / 2;
                    // Skip a non-finite value rather than drawing a NaN-geometry rect.
                    if (double.IsFinite(v))
                        sb.Append(column(wx, 0, v, w, Svg.Pal[0], 2));
                }
                else if (mode == "stacked")
                {
                    double w = bw * 0.56;
                    double wx = x + (bw - w) / 2;
                    double pos = 0.0, neg = 0.0;
                    for (int s = 0; s < series.Count; s++)
                    {
                        double v = cellValue(i, s);
                        if (!double.IsFinite(v)) continue;
                        // The positive and negative running totals are kept apart. Parts 3 and −2
                        // draw 0..3 and 0..−2, not a net bar of 1, which matches the extent
                        // computed above.
                        if (v >= 0.0) { sb.Append(column(wx, pos, pos + v, w, Svg.Pal[s % 8], null)); pos += v; }
                        else { sb.Append(column(wx, neg, neg + v, w, Svg.Pal[s % 8], null)); neg += v; }
                    }
                }
                else
                {
                    int m = series.Count;
                    double group = bw * 0.78;
                    double gx = x + (bw - group) / 2;
                    // An empty series list would divide by zero; the guard avoids that, and the
                    // loop then draws nothing.
                    double sub = m > 0 ? group / m : group;
                    for (int s = 0; s < m; s++)
                    {
                        double v = cellValue(i, s);
                        if (!double.IsFinite(v)) continue;
                        // Each grouped bar is inset 1 px on each side, so neighbouring series keep
                        // a 2 px gap.
                        sb.Append(column(gx + s * sub + 1, 0, v, sub - 2, Svg.Pal[s % 8], 1.5));
                    }
                }
            }
            sb.Append(CategoryAxis(ctx, cats, false, i => ctx.X0 + i * bw, ctx.Y1));
        }
        else
        {
            // A ruled backdrop, then the bars on top of it.
            Func<double, double> sx = v => ctx.X0 + (v - bottom) / span * (ctx.X1 - ctx.X0);
            double zero = sx(0.0);
            foreach (double tick in ticks)
            {
                double gx = sx(tick);
                sb.Append(Svg.Line(gx, ctx.Y0, gx, ctx.Y1, "#d6dfe9"));
                sb.Append(Svg.Text(gx, ctx.Y1 + 15, Svg.Fmt(tick) + unit, 11.0, 400, "#9aa3ad", "middle"));
            }
            sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, "#cdd3da"));

            if (bottom < 0.0)
            {
                sb.Append(Svg.Line(zero, ctx.Y0, zero, ctx.Y1, "#cdd3da"));
            }

            // Each category gets an equal band; bars fill 56% of it and groups fill 78%, centred.
            double bh = (ctx.Y1 - ctx.Y0) / cats.Count;

            Func<double, double, double, double, string, double?, string> bar = (py, from, to, pxw, fill, radius) =>
            {
                double pf = sx(from), pt = sx(to);
                return Svg.Rect(Math.Min(pf, pt), py, Math.Abs(pt - pf), pxw, fill, radius);
            };

            // Three modes, as in the vertical column chart.
            for (int i = 0; i < cats.Count; i++)
            {
                double y = ctx.Y0 + i * bh;
                if (mode == "single")
                {
                    double v = cellValue(i, 0);
                    double w = bh * 0.56;
                    double wy = y + (bh - w) / 2;
                    if (double.IsFinite(v))
                        sb.Append(bar(wy, 0, v, w, Svg.Pal[0], 2));
                }
                else if (mode == "stacked")
                {
                    double w = bh * 0.56;
                    double wy = y + (bh - w) / 2;
                    // As in the column stack above, a negative part stacks below the baseline
                    // rather than subtracting from the bar.
                    double pos = 0.0, neg = 0.0;
                    for (int s = 0; s < series.Count; s++)
                    {
                        double v = cellValue(i, s);
                        if (!double.IsFinite(v)) continue;
                        if (v >= 0.0) { sb.Append(bar(wy, pos, pos + v, w, Svg.Pal[s % 8], null)); pos += v; }
                        else { sb.Append(bar(wy, neg, neg + v, w, Svg.Pal[s % 8], null)); neg += v; }
                    }
                }
                else
                {
                    int m = series.Count;
                    double group = bh * 0.78;
                    double gy = y + (bh - group) / 2;
                    double sub = m > 0 ? group / m : group;
                    for (int s = 0; s < m; s++)
                    {
                        double v = cellValue(i, s);
                        if (!double.IsFinite(v)) continue;
                        sb.Append(bar(gy + s * sub + 1, 0, v, sub - 2, Svg.Pal[s % 8], 1.5));
                    }
                }
                // The labels are right-aligned 8 px left of the axis; the 4 px drop roughly
                // centres the text vertically on the band.
                sb.Append(Svg.Text(ctx.X0 - 8, y + bh / 2 + 4, LeftLabel(ctx, cats[i], 400), LabelSize, 400, "#5b6573", "end"));
            }
        }

        // Grouped and stacked bars split the measure across several series; the legend
        // says what each colour stands for, and single bars need none.
        if (mode != "single")
        {
            var items = new List<(string Text, string Color)>();
            Palette(series, items);
            sb.Append(LegendTopRight(ctx, items));
        }

        return sb.ToString();
    }

    private string PlotBars(PlotBox ctx, string type, CubeResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return BarLike(ctx, type, d);
    }

    private string PlotLineArea(PlotBox ctx, string type, CubeResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return LineArea(ctx, type, d);
    }

    private string PlotDonut(PlotBox ctx, CubeResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Donut(ctx, d);
    }

    private string PlotHeatmap(PlotBox ctx, HeatResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Heatmap(ctx, d);
    }

    private string PlotCrosstab(PlotBox ctx, CrosstabResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Crosstab(ctx, d);
    }

    private string PlotDistribution(PlotBox ctx, string type, DistributionResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Distribution(ctx, type, d);
    }

    private string PlotPoints(PlotBox ctx, string type, ScatterResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Scatter(ctx, type, d);
    }

    private string PlotTrend(PlotBox ctx, string type, TrendResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Trend(ctx, type, d);
    }

    private string PlotChange(PlotBox ctx, string type, TrendResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Change(ctx, type, d);
    }

    private string PlotCompare(PlotBox ctx, string type, CompareResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return Compare(ctx, type, d);
    }

    private string PlotSummary(PlotBox ctx, string type, FigureComputeResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        return type switch
        {
            "summary" => d.Summary is not null ? SummaryStats(ctx, d.Summary) : CenterNote(ctx, "No data"),
            "ci" => d.Summary is not null ? CiPlot(ctx, d.Summary) : CenterNote(ctx, "No data"),
            "anova" => d.Anova is not null ? AnovaTable(ctx, d.Anova) : CenterNote(ctx, "No data"),
            "freq" => d.Freq is not null ? FreqTable(ctx, d.Freq) : CenterNote(ctx, "No data"),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }
}
