/*
 * Turns a figure definition and its computed results into one SVG string. RenderFigure lays out
 * the framed panel: title, weighting badge, description, plot box, basis line, footnote, source,
 * credit mark and byline. RenderPlot then sends the plot box to one drawing method per chart,
 * table or map, chosen by the type's family. Margins, canvas growth and table widths are worked
 * out before drawing by measuring the same labels, axis plans and legends the drawers later use,
 * so ComputeMargins, LeftLabels, LegendItems, BottomAxisLabels, PreferredPlotWidth and
 * PreferredPlotHeight must stay in step with the drawing methods. The only per-instance state is
 * the normal-overlay flag, which is set at the start of each render.
 */
using System.Globalization;
using System.Text;
using Renbetra.Figures;
using static Renbetra.Figures.Rendering.Svg;
using static Renbetra.Figures.Rendering.FigureLayout;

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
    /// <summary>
    /// SymbolLegendHeight also serves as a plain 60 px spacing. Chord subtracts it when it bounds
    /// the label radius, and NetSummary keeps it free to the right of the flow bars, so changing it
    /// moves both.
    /// </summary>
    private const double SymbolMaxRadius = 19.0, SymbolLegendHeight = 60.0;
    private const string Separator = "-";
    /// <summary>
    /// BubbleMaxRadius (14) is reused as a general offset. It is the gap between the description
    /// and the plot rule, the lift of the top-right legend, a caption offset under several plots
    /// and a padding inside the PCA and cluster scatters.
    /// </summary>
    private const double BubbleMinRadius = 3.0, BubbleMaxRadius = 14.0;

    /// <summary>
    /// These mark a value that is not finite. The cartogram fills a region with UndefinedFill when
    /// that region's colour value is undefined.
    /// </summary>
    internal const string UndefinedFill = "#e5e9ee", UndefinedText = "–";

    // Growth cap for plots that ask for more room.
    private const double MaxGrowth = 2000.0;

    /// <summary>
    /// These heights are also reused as offsets outside their tables. FreqRowHeight (36) is the
    /// left inset of all panel text, CrosstabHeaderRowHeight (26) is the title line step and the
    /// badge padding, and AnovaRowHeight (34) sets how far captions sit below several plots.
    /// Editing one of them therefore shifts unrelated parts of the figure.
    /// </summary>
    private const double TableHeaderHeight = 30.0, CrosstabRowHeight = 30.0,
                         CrosstabHeaderRowHeight = 26.0, CrosstabWrappedHeaderRowHeight = 38.0,
                         SummaryRowHeight = 30.0, FreqRowHeight = 36.0,
                         ChiSquareRowHeight = 40.0, ChiSquareStatsBand = 40.0,
                         RegressionRowHeight = 33.0, AnovaRowHeight = 34.0,
                         HistogramPanelHeight = 150.0;
    /// <summary>
    /// AnovaCardHeight sets the height of the model-fit and group-mean cards. It also sets the
    /// footer room left under the correlation matrix.
    /// </summary>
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
        // The histogram drawers read this field directly instead of taking it as a parameter, so
        // it must be set before RenderPlot runs. The static Render builds a fresh instance for
        // each figure, so one figure's option does not carry over to the next.
        normalOverlay = input.Definition.Options.NormalOverlay;

        // A chromeless figure skips the framing and does not grow the canvas. It uses only the
        // given width and height.
        if (input.Chromeless)
        {
            return RenderChromelessFigure(input);
        }

        // Both dimensions are mutable locals because the preferred plot width, title wrapping and
        // preferred plot height can each enlarge them before anything is drawn.
        int canvasW = input.Width;
        int canvasH = input.Height;
        FigureAnnotations notes = input.Annotations;

        // A plot type that asks for more room than the base canvas provides widens the
        // figure, up to the growth cap.
        {
            // This first margin pass only tells how wide the plot would be on the base canvas. The
            // right edge of canvasW − 34 matches the plot box built below. For example, a canvas
            // of 800 with a 120 px left margin gives a base plot width of 800 − 34 − 120 = 646. A
            // preferred width of 900 then widens the canvas by 254 px, to 1054.
            PlotMargins baseline = ComputeMargins(input, 78.0, canvasW - 34, canvasW);
            double basePlotWidth = canvasW - 34 - baseline.Left;
            double? wantWidth = (PreferredPlotWidth(input.Definition.Type, input.Data));
            if (wantWidth is { } w && w > basePlotWidth)
            {
                // The growth is rounded up and capped at MaxGrowth. The margins are computed again
                // further down at the new width, because a wider plot can change the bottom-axis
                // plan and the legend height.
                canvasW += (int)Math.Ceiling(Math.Min(w - basePlotWidth, MaxGrowth));
            }
        }

        // A blank title falls back to a fixed placeholder, so the panel always has a heading line.
        // The other annotations fall back to empty, which hides their rows.
        string titleText = string.IsNullOrWhiteSpace(notes.Title) ? "Untitled figure" : notes.Title!;
        string descText = notes.Description ?? "";
        string footText = notes.Footnote ?? "";
        string sourceText = string.IsNullOrWhiteSpace(notes.Source) ? "" : notes.Source!;
        string bylineText = notes.Byline ?? "";
        string alt = notes.Alt ?? "";
        // The badge text and both of its colours switch together on input.Weighted.
        string weightText = input.Weighted ? "Weighted by " + input.WeightLabel : "Unweighted";
        string weightColor = input.Weighted ? "#0f6cbd" : "#9aa3ad";
        string weightFill = input.Weighted ? "#eaf2fb" : "#f1f3f5";
        // The badge width is estimated without measuring the text: 26 px of padding plus 5.95 px
        // per character. For example, "Unweighted" (10 characters) gives 26 + 59.5 = 85.5 px. The
        // badge is then right-aligned 36 px from the canvas edge.
        double weightWidth = CrosstabHeaderRowHeight + weightText.Length * 5.95;
        double weightX = canvasW - 36 - weightWidth;
        double titleTop = 56.0;

        // The panel is read at a glance: a prominent title and a quieter thesis.
        double titleMaxW = weightX - FreqRowHeight;
        // The title wraps to at most three lines at 21 px bold and never shrinks.
        List<string> titleWrap = FigureLayout.WrapToWidth(titleText, titleMaxW - 12.0, 21.0, 3, 700);
        // Each extra title line adds 26 px, and the canvas grows by the same amount so the plot
        // keeps its height. A three-line title, for example, adds 52 px.
        double titleExtra = (titleWrap.Count - 1) * CrosstabHeaderRowHeight;
        canvasH += (int)Math.Ceiling(titleExtra);
        // The badge is placed against the first title line and does not move when the title wraps.
        double weightBadgeY = titleTop - 17.0;
        // The description is wrapped by Svg.Wrap with a limit of 92 and cut to two lines. It can
        // therefore take at most 32 px.
        List<string> descLines = string.IsNullOrEmpty(descText) ? new List<string>() : Svg.Wrap(descText, 92);
        if (descLines.Count > 2) descLines = descLines.GetRange(0, 2);
        double descTop = titleTop + titleExtra;
        // The plot starts below the title block, an 8 px gap, 16 px per description line and a 14
        // px gap. For example, one title line and two description lines give 56 + 8 + 32 + 14 =
        // 110.
        double plotTop = descTop + 8.0 + (descLines.Count * 16) + BubbleMaxRadius;

        // The footnote is wrapped with a limit of 104 and cut to two lines, in the same way as the
        // description.
        List<string> footLines = string.IsNullOrEmpty(footText) ? new List<string>() : Svg.Wrap(footText, 104);
        if (footLines.Count > 2) footLines = footLines.GetRange(0, 2);
        // The panel states what the figure is actually drawn from: the rows it counted and
        // the rows it set aside, followed by anything else the run noted.
        string? basis = BasisLine(input.Data);
        // The lower band holds 30 px, then 15 px per footnote line, then 16 px, then 15 px more
        // when a basis line shows. A basis line with a two-line footnote, for example, needs 30 +
        // 30 + 16 + 15 = 91 px below the plot.
        double basisBlock = basis is null ? 0 : 15;
        double legendBlockH = 30.0 + footLines.Count * 15.0 + 16.0 + basisBlock;

        // This is the final margin pass, on the possibly widened canvas. It supplies the left edge
        // and the top and bottom overhangs used for the plot box.
        PlotMargins margins = ComputeMargins(input, 78.0, canvasW - 34, canvasW);
        // This is the height left for the plot after the header, the top overhang, the bottom
        // overhang and the lower band. It is compared with the plot type's preferred height.
        double plotHeight = canvasH - legendBlockH - margins.Bottom - (plotTop + margins.Top);
        double? wantHeight = PreferredPlotHeight(input.Definition.Type, input.Data);
        if (wantHeight is { } wh && wh > plotHeight)
        {
            // Growing the height here comes after the title growth, so a wrapped title is not
            // counted twice.
            canvasH += (int)Math.Ceiling(Math.Min(wh - plotHeight, MaxGrowth));
        }

        double plotBottom = canvasH - legendBlockH;
        // The box spans from the left margin to 34 px inside the right edge, and from below the
        // header and top overhang down to the bottom overhang. The full canvas size is carried
        // along so that captions and axes can clamp to it.
        PlotBox ctx = new PlotBox(margins.Left, plotTop + margins.Top, canvasW - 34, plotBottom - margins.Bottom, canvasW, canvasH);

        StringBuilder sb = new StringBuilder();
        // Width, height and viewBox are the same numbers, so one user unit equals one pixel in
        // every coordinate computed here.
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(canvasW)
          .Append("\" height=\"").Append(canvasH).Append("\" viewBox=\"0 0 ").Append(canvasW)
          .Append(' ').Append(canvasH)
          .Append("\" font-family=\"").Append("'Source Sans 3', system-ui, sans-serif").Append("\">");
        sb.Append(Svg.Rect(0, 0, canvasW, canvasH, "#e9eef4"));

        // The title wraps beside the weighting badge rather than shrinking, so it keeps
        // one size at any figure width.
        for (int i = 0; i < titleWrap.Count; i++)
        {
            // Wrapped title lines sit 26 px apart with their baselines starting at y = 56.
            sb.Append(Svg.Text(FreqRowHeight, titleTop + i * CrosstabHeaderRowHeight, titleWrap[i], 21.0, 700, "#1f2630", "start"));
        }

        // The mode badge is anchored to the top right and clears the title.
        sb.Append(Svg.Rect(weightX, weightBadgeY, weightWidth, 21.0, weightFill, 10));
        // The badge dot and its text share the badge colour, so the weighted and unweighted states
        // differ in every part of the badge.
        sb.Append(Svg.Circle(weightX + 13, weightBadgeY + 10.5, 3, weightColor, null, 1));
        sb.Append(Svg.Text(weightX + 22, weightBadgeY + 14.5, weightText, 10.5, 700, weightColor, "start"));

        for (int i = 0; i < descLines.Count; i++)
        {
            // Description lines sit 16 px apart, starting 20 px below the end of the title block.
            sb.Append(Svg.Text(FreqRowHeight, descTop + 20.0 + i * 16, descLines[i], 13.0, 400, "#5b6573", "start"));
        }

        // Two hairline rules span the panel between the 36 px insets, one at the plot top and one
        // at the plot bottom. They frame whatever RenderPlot draws.
        sb.Append(Svg.Line(FreqRowHeight, plotTop, canvasW - 36, plotTop, "#cfd9e4"));

        // The plot is wrapped in its own group so its markup stays apart from the framing
        // elements.
        sb.Append("<g>").Append(RenderPlot(ctx, input)).Append("</g>");

        sb.Append(Svg.Line(FreqRowHeight, plotBottom, canvasW - 36, plotBottom, "#cfd9e4"));

        // The basis line comes first, 18 px below the plot rule. The footnote follows, moved down
        // by the basis block when the basis line is shown.
        double lastY = plotBottom + 18.0;
        if (basis is not null)
        {
            // The basis text is fitted to canvasW − 72, the width between the two 36 px insets.
            sb.Append(Svg.Text(FreqRowHeight, lastY, FigureLayout.Fit(basis, canvasW - 72, 10.5, 400), 10.5, 400, "#9aa3ad", "start"));
            lastY += basisBlock;
        }

        for (int i = 0; i < footLines.Count; i++)
        {
            // Only the first footnote line is prefixed with "Note: ". Continuation lines line up
            // with the note text under that label.
            sb.Append(Svg.Text(FreqRowHeight, lastY + i * 15, (i == 0 ? "Note: " : "") + footLines[i], 11.0, 400, "#9aa3ad", "start", "italic"));
        }

        // The lower block: the source on the left, the credit and its mark on the right,
        // and a byline above the source.
        double creditY = canvasH - 14;
        // A citation with blank text counts as no citation. Its mark, credit and note are then all
        // left out.
        FigureCitation? citation = string.IsNullOrWhiteSpace(input.Citation?.Text) ? null : input.Citation;
        bool hasNote = !string.IsNullOrWhiteSpace(citation?.Note);
        // When the citation has a note, the note takes the bottom row and the credit text moves up
        // 16 px, into the byline's row.
        double creditTextY = hasNote ? creditY - 16.0 : creditY;
        // The credit is right-aligned by computing its left x. The measured width is multiplied by
        // CreditWidthScale, which makes the default citation text measure exactly 114 px.
        double creditX = canvasW - 36 - (citation is null ? 0.0 : Math.Round(FigureLayout.TextWidth(citation.Text, 11.0, 600) * CreditWidthScale));
        // This is the width the scaled wordmark takes. The mark is placed to end 6 px left of the
        // credit text, and this width decides how much room the source and byline must leave
        // before it.
        double markWidth = 19.258438;
        double markRight = creditX - 6.0;
        double sourceLimit = canvasW - 36;
        double bylineLimit = canvasW - 36;
        // Three cases fix how far the source and byline may run. With a note, the byline shares
        // the credit's raised row, so it stops 12 px before the mark, while the source shares the
        // bottom row with the note and stops 12 px before the note. With a citation but no note,
        // the source shares the credit's row and stops before the mark. With no citation, both run
        // to canvasW − 36.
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
            // The "Source: " label is semibold at x = 36, and the source text starts at x = 82.
            sb.Append(Svg.Text(FreqRowHeight, creditY, "Source: ", LabelSize, 600, "#5b6573", "start"));
            // The source text is fitted to 92% of the room up to its limit. For example, a limit
            // of 700 allows (700 − 82) × 0.92 ≈ 568.6 px.
            sb.Append(Svg.Text(82.0, creditY, FigureLayout.Fit(sourceText, (sourceLimit - 82.0) * 0.92, LabelSize, 400), LabelSize, 400, "#0f6cbd", "start"));
        }

        if (citation is not null)
        {
            sb.Append(Svg.Text(creditX, creditTextY, citation.Text, 11.0, 600, "#5b6573", "start"));
            // The transforms apply from right to left. The inner translate moves the path
            // geometry's own offset to the origin, scale(0.082) shrinks it, and the outer
            // translate puts its top-left at the reserved spot, 10 px above the credit baseline.
            sb.Append("<g transform=\"translate(").Append(Svg.N(markRight - markWidth)).Append(',').Append(Svg.N(creditTextY - 10.0))
              .Append(") scale(").Append(Svg.N(0.082)).Append(") translate(-564.644,-639.6795)\">").Append(LogoPaths).Append("</g>");
            if (hasNote)
            {
                // The note is right-aligned to the same edge as the plot rules.
                sb.Append(Svg.Text(canvasW - 36, creditY, citation.Note, 10.5, 400, "#9aa3ad", "end"));
            }
        }

        if (bylineText.Length > 0)
        {
            // The byline sits 16 px above the bottom row. It is fitted to 92% of the width from x
            // = 36 to its limit, which ends before the mark when the credit has been raised into
            // this row.
            sb.Append(Svg.Text(FreqRowHeight, creditY - 16.0, FigureLayout.Fit("By " + bylineText, (bylineLimit - FreqRowHeight) * 0.92, 10.5, 400), 10.5, 400, "#9aa3ad", "start"));
        }

        if (alt.Length > 0)
        {
            // The alt text becomes the SVG's title element. Svg.Esc escapes the text before it is
            // written into the markup.
            sb.Append("<title>").Append(Svg.Esc(alt)).Append("</title>");
        }

        sb.Append("</svg>");
        return sb.ToString();
    }

    // What the run actually counted: the rows used, the rows set aside, the weight sum,
    // then anything else the run noted. Null when nothing shows.
    private static string? BasisLine(FigureComputeResult? data)
    {
        // A failed or missing run shows no basis line, so no zero counts appear over an error
        // note.
        if (data is null || data.Error is not null) return null;

        var parts = new List<string>();
        // The count part appears only when at least one row was used or excluded. A run with notes
        // but no counts shows just the notes.
        if (data.RowsUsed > 0 || data.RowsExcluded > 0)
        {
            string n = "n = " + Svg.Int(data.RowsUsed) + " rows used, " + Svg.Int(data.RowsExcluded) + " excluded";
            // The weight sum is added only when it exists and is finite, at one decimal.
            if (data.WeightSum is { } ws && double.IsFinite(ws))
                n += ", weights sum to " + Svg.Fmt(ws, 1);
            parts.Add(n);
        }
        parts.AddRange(data.Notes);
        // The parts are joined with "; ". For example, 1200 rows used, 35 excluded and one note
        // make one line of two parts, and nothing at all gives null so the panel reserves no row.
        return parts.Count > 0 ? string.Join("; ", parts) : null;
    }

    // A bare plot: no title, notes or credit around it.
    private string RenderChromelessFigure(FigureRenderInput input)
    {
        int w = input.Width, h = input.Height;
        string alt = input.Annotations.Alt ?? "";
        // The bare plot keeps a 20 px right gutter, and its top margin starts from zero because
        // there is no header.
        PlotMargins margins = ComputeMargins(input, 78.0, w - 20, w);
        // The plot box runs from the computed top overhang down to the bottom overhang. The full
        // width and height are passed for clamping.
        PlotBox ctx = new PlotBox(margins.Left, margins.Top, w - 20, h - margins.Bottom, w, h);
        StringBuilder sb = new StringBuilder();
        sb.Append("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"").Append(w)
          .Append("\" height=\"").Append(h).Append("\" viewBox=\"0 0 ").Append(w)
          .Append(' ').Append(h)
          .Append("\" font-family=\"").Append("'Source Sans 3', system-ui, sans-serif").Append("\">");
        sb.Append(Svg.Rect(0, 0, w, h, "#e9eef4"));
        // Only the background, the plot and the optional alt title are emitted. There is no rule,
        // note or credit.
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

    /// <summary>
    /// Returns the left gutter and the room the plot's marks need above and below the plot box.
    /// Everything is measured from the data before drawing, using the same label, axis and legend
    /// lists the drawers use.
    /// </summary>
    private static PlotMargins ComputeMargins(FigureRenderInput input, double minLeft, double right, int canvasWidth)
    {
        string type = input.Definition.Type;
        // A result that carries an error is treated as no data, so no labels are measured from a
        // failed run.
        FigureComputeResult? d = input.Data is { Error: null } ok ? ok : null;

        var (overhangUp, overhangDown) = PlotOverhang(type);

        // The left margin fits the widest row label at the label size, from the floor up
        // to 42% of the canvas.
        var (labels, labelWeight) = LeftLabels(type, d);
        // The widest left label is measured at the label size and at the weight the drawer uses
        // for that type.
        double widest = 0.0;
        foreach (string label in labels)
        {
            widest = Math.Max(widest, FigureLayout.TextWidth(label, LabelSize, labelWeight));
        }
        double maxLeft = Math.Max(minLeft, canvasWidth * 0.42);
        // The left margin is 30 + widest + 8, clamped between the floor and 42% of the canvas. On
        // an 800 px canvas with a 78 px floor, a widest label of 150 gives 188, and a widest label
        // of 400 is capped at 336.
        double left = Math.Min(maxLeft, Math.Max(minLeft, 30.0 + widest + 8.0));

        // Rotated bottom-axis labels reach left of the plot; the margin widens for them and
        // the axis is planned again at the new width.
        FigureLayout.CategoryAxisPlan? xAxis = PlanBottomAxis(type, d, right - left);
        // A rotated axis can reach left of the first slot. The margin then widens to 10 +
        // LeftReach, still within the cap, and the axis is planned again because the narrower plot
        // changes each slot width.
        if (xAxis is not null && xAxis.Rotated)
        {
            left = Math.Min(maxLeft, Math.Max(left, 30.0 + xAxis.LeftReach - 20.0));
            xAxis = PlanBottomAxis(type, d, right - left);
        }
        if (xAxis is not null)
        {
            // The bottom overhang grows to fit the planned axis height plus 6 px when that is
            // taller than the type's default.
            overhangDown = Math.Max(overhangDown, xAxis.Height + 6.0);
        }

        // A legend above the plot adds its height to the top overhang.
        List<(string Text, string Color)> legendItems = LegendItems(type, d);
        if (legendItems.Count > 0)
        {
            // The legend height minus 16 is added to the top overhang. A one-row legend therefore
            // adds its height less one row step.
            overhangUp += FigureLayout.LegendHeight(legendItems, right - left) - 16.0;
        }

        // These margins are offsets from the plot-box edges. The caller adds them to the header
        // and lower-band positions.
        return new PlotMargins(left, overhangUp, overhangDown);
    }

    /// <summary>
    /// Dispatches on the type's family. Every branch returns markup for the same plot box, and a
    /// family with no drawer gets a centred note.
    /// </summary>
    private string RenderPlot(PlotBox ctx, FigureRenderInput input)
    {
        // An error result shows its message in place of the plot, before any family is checked.
        if (input.Data is { Error: not null } error)
        {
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

        // Each result slot is read from the shared compute result. A family whose slot is null
        // ends in its wrapper's "No data" note.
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

    /// <summary>
    /// The note is centred in the plot box in a muted 13 px face. Every empty or unavailable case
    /// uses it.
    /// </summary>
    private static string CenterNote(PlotBox ctx, string message)
    {
        double cx = (ctx.X0 + ctx.X1) / 2;
        double cy = (ctx.Y0 + ctx.Y1) / 2;
        return Svg.Text(cx, cy, message, 13, 400, "#9aa3ad", "middle");
    }

    // ---- Bars and columns
    private string BarLike(PlotBox ctx, string type, CubeResult d)
    {
        // A missing category list or matrix shows the "No data" note instead of an empty axis.
        if (d.Cats is null || d.Cats.Count == 0 || d.Matrix is null || d.Matrix.Count == 0)
            return CenterNote(ctx, "No data");

        // Bar types are drawn horizontally, and every other type in these families as vertical
        // columns.
        bool horiz = type.StartsWith("bars", StringComparison.Ordinal);
        string mode;
        // Likert measures stack as part to whole; a one-series tally reports each category
        // as its own measure, so the single type's rendering is forced.
        if (type.Contains("stacked") || type == "likert") mode = "stacked";
        else if (type.Contains("grouped")) mode = "grouped";
        else mode = "single";
        // A single-measure cube is always drawn in single mode, whatever the type asks. BarVariant
        // repeats this rule for the legend sizing and must agree with it.
        if (d.Single && mode != "single") mode = "single";

        // The axis range starts from 0 at both ends, so the value axis always includes zero even
        // when every value is positive.
        string unit = d.Unit ?? "";
        List<string> cats = d.Cats;
        List<string> series = d.Series ?? new List<string>();
        double minV = 0.0, maxV = 0.0;

        // A cell outside the matrix reads as NaN. Every drawing loop skips non-finite cells.
        double cellValue(int i, int s)
        {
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
                // A stacked row adds up its positive parts and its negative parts separately. For
                // example, 3, −2 and 4 give an extent of −2 to 7, not a net 5.
                foreach (double v in row) { if (double.IsFinite(v)) { if (v >= 0.0) posT += v; else negT += v; } }
                maxV = Math.Max(maxV, posT);
                minV = Math.Min(minV, negT);
            }
            else if (mode == "single")
            {
                // Single mode reads only the first cell of each row. A row with no cells counts as
                // 0, and a non-finite value adds nothing to the range.
                double v = 0 < row.Count ? row[0] : 0.0;
                if (!double.IsFinite(v)) continue;
                maxV = Math.Max(maxV, v); minV = Math.Min(minV, v);
            }
            else
            {
                // Grouped mode widens the range to every finite cell of the row.
                foreach (double v in row) { if (!double.IsFinite(v)) continue; maxV = Math.Max(maxV, v); minV = Math.Min(minV, v); }
            }
        }

        // The first and last ticks set the axis bottom and top. Without ticks, the range falls
        // back to the data extent, with 1 as the top when there is no positive value.
        List<double> ticks = Svg.Ticks(minV, maxV, 5);
        double bottom = ticks.Count > 0 ? ticks[0] : Math.Min(minV, 0.0);
        double top = ticks.Count > 0 ? ticks[^1] : (maxV > 0.0 ? maxV : 1.0);
        // A flat range is widened by 1 so the span used as a divisor below is never zero.
        if (top <= bottom) top = bottom + 1.0;
        double span = top - bottom;

        StringBuilder sb = new StringBuilder();
        if (!horiz)
        {
            // This maps values to y, with the bottom tick at the plot's bottom edge and the top
            // tick at its top edge.
            Func<double, double> sy = v => ctx.Y1 - (v - bottom) / span * (ctx.Y1 - ctx.Y0);
            double zero = sy(0.0);
            sb.Append(Svg.AxesY(ctx, sy, ticks, unit));
            // A zero line is drawn only when the axis goes below zero, where it separates negative
            // columns from positive ones.
            if (bottom < 0.0)
            {
                sb.Append(Svg.Line(ctx.X0, zero, ctx.X1, zero, "#cdd3da"));
            }
            // Each category gets an equal slot across the plot width.
            double bw = (ctx.X1 - ctx.X0) / cats.Count;

            // Builds a column between two values. Using the minimum y and the absolute height
            // means a negative value still makes a rect with positive height.
            string column(double px, double from, double to, double pw, string fill, double? radius)
            {
                double pf = sy(from), pt = sy(to);
                return Svg.Rect(px, Math.Min(pf, pt), pw, Math.Abs(pt - pf), fill, radius);
            }

            for (int i = 0; i < cats.Count; i++)
            {
                double x = ctx.X0 + i * bw;
                if (mode == "single")
                {
                    double v = cellValue(i, 0);
                    // A single column takes 56% of its slot, centred, with 2 px rounded corners.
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
                    // Positive and negative parts stack from zero on separate running totals. For
                    // example, 3, −2 and 4 give segments 0–3, 0 to −2 and 3–7.
                    double pos = 0.0, neg = 0.0;
                    for (int s = 0; s < series.Count; s++)
                    {
                        double v = cellValue(i, s);
                        if (!double.IsFinite(v)) continue;
                        if (v >= 0.0) { sb.Append(column(wx, pos, pos + v, w, Svg.Pal[s % 8], null)); pos += v; }
                        else { sb.Append(column(wx, neg, neg + v, w, Svg.Pal[s % 8], null)); neg += v; }
                    }
                }
                else
                {
                    // The grouped columns share 78% of the slot. Each series gets an equal part
                    // minus a 1 px gap on each side. A 100 px slot with three series gives 26 px
                    // parts, each drawn 24 px wide.
                    int m = series.Count;
                    double group = bw * 0.78;
                    double gx = x + (bw - group) / 2;
                    double sub = m > 0 ? group / m : group;
                    for (int s = 0; s < m; s++)
                    {
                        double v = cellValue(i, s);
                        if (!double.IsFinite(v)) continue;
                        sb.Append(column(gx + s * sub + 1, 0, v, sub - 2, Svg.Pal[s % 8], 1.5));
                    }
                }
            }
            // Category labels are centred in their slots along the plot bottom.
            sb.Append(CategoryAxis(ctx, cats, false, i => ctx.X0 + i * bw + bw / 2, ctx.Y1));
        }
        else
        {
            // A ruled backdrop, then the bars on top of it.
            Func<double, double> sx = v => ctx.X0 + (v - bottom) / span * (ctx.X1 - ctx.X0);
            double zero = sx(0.0);
            // Horizontal bars put their value ticks on the x axis. Each tick gets a vertical grid
            // line and a label 15 px below the plot, followed by the unit.
            foreach (double tick in ticks)
            {
                double gx = sx(tick);
                sb.Append(Svg.Line(gx, ctx.Y0, gx, ctx.Y1, "#d6dfe9"));
                sb.Append(Svg.Text(gx, ctx.Y1 + 15, Svg.Fmt(tick) + unit, 11.0, 400, "#9aa3ad", "middle"));
            }
            sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, "#cdd3da"));

            if (bottom < 0.0)
            {
                // A vertical zero line is drawn only when the axis goes below zero.
                sb.Append(Svg.Line(zero, ctx.Y0, zero, ctx.Y1, "#cdd3da"));
            }

            // Each category gets an equal row of the plot height.
            double bh = (ctx.Y1 - ctx.Y0) / cats.Count;

            // Builds a horizontal bar between two values. The minimum x and absolute width handle
            // negative values, as the vertical helper does.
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
                // The row label is truncated to the left gutter measured in ComputeMargins,
                // because the gutter cannot grow at this point.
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

    /// <summary>
    /// Each Plot wrapper in this section turns a missing result into the "No data" note. The drawer
    /// it calls can then assume a non-null result.
    /// </summary>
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
        // Summary-family types each need their own result slot. When that slot is null, the type
        // shows "No data" and does not fall through to another drawer.
        return type switch
        {
            "summary" => d.Summary is not null ? SummaryStats(ctx, d.Summary) : CenterNote(ctx, "No data"),
            "ci" => d.Summary is not null ? CiPlot(ctx, d.Summary) : CenterNote(ctx, "No data"),
            "anova" => d.Anova is not null ? AnovaTable(ctx, d.Anova) : CenterNote(ctx, "No data"),
            "freq" => d.Freq is not null ? FreqTable(ctx, d.Freq) : CenterNote(ctx, "No data"),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    // <summary>
    // Turns a <see cref="FigureComputeResult"/> into SVG markup.
    // </summary>
    // ---------------------------------------------------------------------
    // Stats plots
    // ---------------------------------------------------------------------

    private string PlotStats(PlotBox ctx, string type, FigureComputeResult? d)
    {
        if (d is null) return CenterNote(ctx, "No data");
        // Correlation and scatter matrices both read MultiVar, and the regression table and forest
        // plot both read Regression. One result can therefore feed two figure types.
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
        // A distribution with no groups shows "No data". Any type not listed here is drawn as a
        // histogram.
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
        // Only groups with counts and at least two bin edges rising from first to last are drawn.
        // A degenerate group is dropped instead of drawn with a zero-width range.
        var groups = d.Groups.Where(g => g.Counts.Count > 0 && g.BinEdges.Count >= 2 && g.BinEdges[^1] > g.BinEdges[0]).ToList();
        if (groups.Count == 0) return CenterNote(ctx, "No data");

        // The largest count across all groups sets one count scale, so the small-multiple panels
        // can be compared directly.
        long maxCount = 0;
        foreach (var g in groups)
            foreach (var c in g.Counts)
                if (c > maxCount) maxCount = c;

        // A single panel gets five ticks and multiple panels get four. The top tick is the scale
        // maximum, and 1 stands in when it is zero.
        var ticks = Svg.Ticks(0, maxCount, groups.Count == 1 ? 5 : 4);
        double top = ticks[^1];
        if (top <= 0) top = 1;

        var sb = new StringBuilder();

        // One group fills the whole plot box with a full y axis and a caption. This branch returns
        // early.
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

        // Panels fill up to three columns, row by row. For example, five groups give three columns
        // and two rows.
        int n = groups.Count;
        int cols = Math.Min(n, 3);
        int rows = (int)Math.Ceiling((double)n / cols);
        double pw = (ctx.X1 - ctx.X0) / cols;
        double ph = (ctx.Y1 - ctx.Y0) / rows;

        for (int idx = 0; idx < n; idx++)
        {
            var g = groups[idx];
            int r = idx / cols, c = idx % cols;
            // Each panel is inset 10 px between columns. It leaves 24 px above for its title and
            // 22 px below for its value ticks.
            var panel = ctx with
            {
                X0 = ctx.X0 + c * pw + (c == 0 ? 0 : 10),
                X1 = ctx.X0 + (c + 1) * pw - 10,
                Y0 = ctx.Y0 + r * ph + 24,
                Y1 = ctx.Y0 + (r + 1) * ph - 22,
            };
            // Each panel maps counts to its own height but with the shared top, so equal counts
            // stand at equal relative heights.
            Func<double, double> sc = v => panel.Y1 - (v / top) * (panel.Y1 - panel.Y0);

            foreach (var tv in ticks)
            {
                sb.Append(Svg.Line(panel.X0, sc(tv), panel.X1, sc(tv), Svg.Grid, 1));
                // Count labels are drawn only in the first column. The other columns show grid
                // lines only.
                if (c == 0)
                    sb.Append(Svg.Text(panel.X0 - 8, sc(tv) + 3.5, Svg.Fmt(tv), 10, 400, Svg.Faint, "end"));
            }
            sb.Append(Svg.Line(panel.X0, panel.Y0, panel.X0, panel.Y1, Svg.Axis, 1));

            // Titled panels put the mean label inside the panel instead of above it, so it does
            // not collide with the group title.
            sb.Append(HistogramPanel(panel, g, sc, 3, titled: true));
            sb.Append(Svg.Text(panel.X0, panel.Y0 - 8,
                FigureLayout.Fit(g.Label + "  (n=" + g.N + ")", panel.X1 - panel.X0, LabelSize, 600),
                LabelSize, 600, Svg.Ink));
        }

        var gl = string.IsNullOrEmpty(d.GroupLabel) ? "group" : d.GroupLabel;
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2,
            ctx.Y1 + AnovaRowHeight, d.ValueLabel + " by " + gl + "   (shared bins" + (normalOverlay ? ", normal fit)" : ")"), LabelSize));
        return sb.ToString();
    }

    /// <summary>Draws one panel's bars plus mean marker (and normal overlay when enabled).</summary>
    private string HistogramPanel(PlotBox box, DistributionGroup g, Func<double, double> sc, int valueTicks, bool titled = false)
    {
        // binW is the average bin width, (hi − lo) / b. The normal overlay uses it to turn density
        // into expected counts per bin.
        int b = g.Counts.Count;
        double lo = g.BinEdges[0], hi = g.BinEdges[^1];
        double binW = (hi - lo) / b;
        // Maps a value onto the panel width, from the first bin edge to the last.
        Func<double, double> xOf = v => box.X0 + ((v - lo) / (hi - lo)) * (box.X1 - box.X0);

        var sb = new StringBuilder();
        // The bin count is bounded by the edges too, so a count without a matching edge pair is
        // not drawn.
        int n = Math.Min(b, g.BinEdges.Count - 1);
        for (int i = 0; i < n; i++)
        {
            double x0 = xOf(g.BinEdges[i]), x1 = xOf(g.BinEdges[i + 1]);
            double by = sc(g.Counts[i]);
            // Each bar is inset 1 px on each side, leaving a 2 px gap between neighbouring bins.
            sb.Append(Svg.Rect(x0 + 1, by, x1 - x0 - 2, box.Y1 - by, Svg.Pal[0], rx: 2));
        }

        // The value ticks are chosen within the bin range and drawn with 4 px stubs below the
        // panel.
        foreach (var tv in Svg.TicksWithin(lo, hi, valueTicks))
        {
            sb.Append(Svg.Line(xOf(tv), box.Y1, xOf(tv), box.Y1 + 4, Svg.Axis, 1));
            sb.Append(Svg.Text(xOf(tv), box.Y1 + 16, Svg.Fmt(tv, 0), 10.5, 400, Svg.Faint, "middle"));
        }

        double mean = g.Mean, sd = g.Sd;
        // The overlay is drawn only when the flag is on and the standard deviation is positive,
        // because a zero sd would divide by zero in z.
        if (normalOverlay && sd > 0)
        {
            var path = new StringBuilder();
            for (int s = 0; s <= 60; s++)
            {
                double xv = lo + (hi - lo) * s / 60.0;
                double z = (xv - mean) / sd;
                // The normal density is multiplied by N and the bin width, which gives an expected
                // count per bin on the same scale as the bars. For example, N = 200, binW = 5 and
                // sd = 10 give about 0.0399 × 200 × 5 ≈ 39.9 at the mean.
                double pdf = Math.Exp(-0.5 * z * z) / (sd * Math.Sqrt(2 * Math.PI)) * g.N * binW;
                // The curve is sampled at 61 evenly spaced points across the bin range.
                path.Append(s == 0 ? "M" : "L").Append(Svg.N(xOf(xv))).Append(' ').Append(Svg.N(sc(pdf))).Append(' ');
            }
            sb.Append("<path d=\"").Append(path).Append("\" fill=\"none\" stroke=\"").Append(Svg.Ink).Append("\" stroke-width=\"1.6\" stroke-dasharray=\"5 4\" opacity=\"0.75\"/>");
        }

        // A non-finite mean draws neither the mean line nor its label.
        if (double.IsFinite(mean))
        {
            sb.Append(Svg.Line(xOf(mean), box.Y0, xOf(mean), box.Y1, Svg.Pal[1], 1.6));
            string note = "mean " + Svg.Fmt(mean, 1);
            if (titled)
            {
                // In titled panels the label sits in a white box at the panel top. Its centre is
                // clamped so the box stays inside the panel even when the mean is near an edge.
                double w = FigureLayout.TextWidth(note, 10, 700) + 8;
                double x = Math.Clamp(xOf(mean), box.X0 + w / 2, box.X1 - w / 2);
                sb.Append(Svg.Rect(x - w / 2, box.Y0 + 2, w, 14, "rgba(255,255,255,0.85)", rx: 3));
                sb.Append(Svg.Text(x, box.Y0 + 13, note, 10, 700, Svg.Pal[1], "middle"));
            }
            else
            {
                // An untitled panel puts the mean label 4 px above the panel, centred on the line.
                sb.Append(Svg.Text(xOf(mean), box.Y0 - 4, note, 10, 700, Svg.Pal[1], "middle"));
            }
        }

        return sb.ToString();
    }

    private string Boxplot(PlotBox ctx, DistributionResult d)
    {
        // Every group shares one y range, padded 12% beyond the overall minimum and maximum.
        var (ymin, ymax) = DistRange(d, 0.12);
        var ticks = Svg.TicksWithin(ymin, ymax, 5);
        Func<double, double> sy = v => ctx.Y1 - ((v - ymin) / (ymax - ymin)) * (ctx.Y1 - ctx.Y0);

        var sb = new StringBuilder();
        foreach (var tv in ticks)
        {
            sb.Append(Svg.Line(ctx.X0, sy(tv), ctx.X1, sy(tv), Svg.Grid, 1));
            sb.Append(Svg.Text(ctx.X0 - 8, sy(tv) + 3.5, Svg.Fmt(tv, 1), 11, 400, Svg.Faint, "end"));
        }
        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, Svg.Axis, 1));

        int n = d.Groups.Count;
        // Each group gets an equal column. The box is half that column wide but never more than 54
        // px.
        double bwid = (ctx.X1 - ctx.X0) / n;
        string stroke = Svg.Pal[0];
        for (int k = 0; k < n; k++)
        {
            var g = d.Groups[k];
            double cx = ctx.X0 + k * bwid + bwid / 2;
            double bw = Math.Min(54, bwid * 0.5);
            double bx = cx - bw / 2;

            // Whiskers run from the box edges to the whisker ends, with 18 px caps.
            sb.Append(Svg.Line(cx, sy(g.WhiskerHi), cx, sy(g.Q3), Svg.Axis, 1.4));
            sb.Append(Svg.Line(cx, sy(g.Q1), cx, sy(g.WhiskerLo), Svg.Axis, 1.4));
            sb.Append(Svg.Line(cx - 9, sy(g.WhiskerHi), cx + 9, sy(g.WhiskerHi), Svg.Axis, 1.4));
            sb.Append(Svg.Line(cx - 9, sy(g.WhiskerLo), cx + 9, sy(g.WhiskerLo), Svg.Axis, 1.4));

            // The box is drawn twice: a translucent fill, then a raw rect carrying the stroke with
            // no fill, so the outline sits above the fill.
            sb.Append(Svg.Rect(bx, sy(g.Q3), bw, sy(g.Q1) - sy(g.Q3), "rgba(15,108,189,0.22)", rx: 3));
            sb.Append("<rect x=\"").Append(Svg.N(bx)).Append("\" y=\"").Append(Svg.N(sy(g.Q3))).Append("\" width=\"").Append(Svg.N(bw))
              .Append("\" height=\"").Append(Svg.N(sy(g.Q1) - sy(g.Q3))).Append("\" fill=\"none\" stroke=\"").Append(stroke).Append("\" stroke-width=\"1.5\" rx=\"3\"/>");
            sb.Append(Svg.Line(bx, sy(g.Median), bx + bw, sy(g.Median), stroke, 2.2));

            // Outliers are drawn as hollow circles on the group's centre line.
            foreach (var o in g.Outliers)
                sb.Append(Svg.Circle(cx, sy(o), 2.6, "none", Svg.Pal[7], 1.3));

            {
                // The mean is a white diamond of radius 4 px, drawn over the box and median line.
                double my = sy(g.Mean);
                sb.Append("<path d=\"M").Append(Svg.N(cx)).Append(' ').Append(Svg.N(my - 4)).Append(" L")
                  .Append(Svg.N(cx + 4)).Append(' ').Append(Svg.N(my)).Append(" L").Append(Svg.N(cx)).Append(' ')
                  .Append(Svg.N(my + 4)).Append(" L").Append(Svg.N(cx - 4)).Append(' ').Append(Svg.N(my))
                  .Append(" Z\" fill=\"#fff\" stroke=\"").Append(stroke).Append("\" stroke-width=\"1.3\"/>");
            }
        }

        // Group labels are centred under their boxes.
        sb.Append(CategoryAxis(ctx, d.Groups.Select(g => g.Label).ToList(), spanning: false,
            xOf: i => ctx.X0 + i * bwid + bwid / 2, ctx.Y1));
        // The key in the top right explains the marks, and adds a weighted prefix when the
        // quartiles and mean are weighted.
        sb.Append(Svg.Text(ctx.X1, ctx.Y0 - 6,
            (d.Weighted ? "weighted quartiles and mean - " : "") + "box = IQR - line = median - diamond mean - circle outlier",
            10, 400, Svg.Faint, "end"));
        return sb.ToString();
    }

    private string Violin(PlotBox ctx, DistributionResult d)
    {
        // Violins share the boxplot's padded y range, so the density curves and inner boxes use
        // one scale.
        var (ymin, ymax) = DistRange(d, 0.12);
        double maxDensity = 0;
        foreach (var g in d.Groups)
            foreach (var v in g.KdeY)
                if (v > maxDensity) maxDensity = v;
        // The widest density of all groups sets the horizontal scale, so violin widths compare
        // across groups. A zero maximum is replaced by 1.
        if (maxDensity <= 0) maxDensity = 1;

        var ticks = Svg.TicksWithin(ymin, ymax, 5);
        Func<double, double> sy = v => ctx.Y1 - ((v - ymin) / (ymax - ymin)) * (ctx.Y1 - ctx.Y0);

        var sb = new StringBuilder();
        foreach (var tv in ticks)
        {
            sb.Append(Svg.Line(ctx.X0, sy(tv), ctx.X1, sy(tv), Svg.Grid, 1));
            sb.Append(Svg.Text(ctx.X0 - 8, sy(tv) + 3.5, Svg.Fmt(tv, 1), 11, 400, Svg.Faint, "end"));
        }
        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, Svg.Axis, 1));

        int n = d.Groups.Count;
        double bwid = (ctx.X1 - ctx.X0) / n;
        for (int k = 0; k < n; k++)
        {
            var g = d.Groups[k];
            double cx = ctx.X0 + k * bwid + bwid / 2;
            // The half width is 42% of the column and never more than 46 px.
            double halfMax = Math.Min(bwid * 0.42, 46);
            string col = Svg.Pal[k % 8];

            // Only matched pairs of density x and y are used. A group with neither gets just its
            // inner box.
            int len = Math.Min(g.KdeX.Count, g.KdeY.Count);
            if (len > 0)
            {
                // The outline runs down the right side in sample order, back up the left side in
                // reverse, and closes, which makes a shape symmetric about the column centre.
                var path = new StringBuilder();
                for (int i = 0; i < len; i++)
                {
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

            // A thin box from Q1 to Q3 and a whisker line sit inside the violin, with a white dot
            // at the median.
            sb.Append(Svg.Line(cx, sy(g.WhiskerLo), cx, sy(g.WhiskerHi), "#33414e", 1.2));
            sb.Append(Svg.Rect(cx - 2.4, sy(g.Q3), 4.8, sy(g.Q1) - sy(g.Q3), "#33414e", rx: 1));
            sb.Append(Svg.Circle(cx, sy(g.Median), 2.6, "#fff", null, 1));
        }

        sb.Append(CategoryAxis(ctx, d.Groups.Select(g => g.Label).ToList(), spanning: false,
            xOf: i => ctx.X0 + i * bwid + bwid / 2, ctx.Y1));
        return sb.ToString();
    }

    private string Ridgeline(PlotBox ctx, DistributionResult d)
    {
        // Ridgelines use the values as x, padded 10%.
        var (xmin, xmax) = DistRange(d, 0.1);
        double maxDensity = 0;
        foreach (var g in d.Groups)
            foreach (var v in g.KdeY)
                if (v > maxDensity) maxDensity = v;
        if (maxDensity <= 0) maxDensity = 1;

        double px0 = ctx.X0;
        Func<double, double> sx = v => px0 + ((v - xmin) / (xmax - xmin)) * (ctx.X1 - px0);

        int n = d.Groups.Count;
        // Each group gets an equal row under an 18 px top band.
        double rowH = (ctx.Y1 - ctx.Y0 - 18) / n;
        // Each bump may rise twice its row height, so a ridge can overlap the rows above it.
        double bumpH = rowH * 2.0;

        var sb = new StringBuilder();
        foreach (var tv in Svg.TicksWithin(xmin, xmax, 5))
        {
            sb.Append(Svg.Line(sx(tv), ctx.Y0, sx(tv), ctx.Y1, Svg.Grid, 1));
            sb.Append(Svg.Text(sx(tv), ctx.Y1 + 16, Svg.Fmt(tv, 1), 10.5, 400, Svg.Faint, "middle"));
        }

        for (int k = 0; k < n; k++)
        {
            var g = d.Groups[k];
            // The baseline of row k is the bottom of that row, so the first ridge rises into the
            // top band.
            double base_ = ctx.Y0 + 18 + (k + 1) * rowH;
            string col = Svg.Pal[k % 8];

            int len = Math.Min(g.KdeX.Count, g.KdeY.Count);
            if (len > 0)
            {
                var path = new StringBuilder();
                // The shape starts on the baseline at the first x, rises through each density
                // point and drops back to the baseline at the last x before closing.
                path.Append('M').Append(Svg.N(sx(g.KdeX[0]))).Append(' ').Append(Svg.N(base_)).Append(' ');
                for (int i = 0; i < len; i++)
                {
                    double h = (g.KdeY[i] / maxDensity) * bumpH;
                    path.Append('L').Append(Svg.N(sx(g.KdeX[i]))).Append(' ').Append(Svg.N(base_ - h)).Append(' ');
                }
                path.Append('L').Append(Svg.N(sx(g.KdeX[len - 1]))).Append(' ').Append(Svg.N(base_)).Append(" Z");
                sb.Append("<path d=\"").Append(path).Append("\" fill=\"").Append(col).Append("\" fill-opacity=\"0.62\" stroke=\"").Append(col).Append("\" stroke-width=\"1.3\"/>");
            }

            // The group label sits at the left, just above its baseline.
            sb.Append(Svg.Text(ctx.X0 - 8, base_ - 3, LeftLabel(ctx, g.Label, 600), LabelSize, 600, "#5b6573", "end"));
        }

        var groupLabel = d.GroupLabel ?? "";
        // The caption names the value and the grouping. A null group label leaves the text after
        // "by" empty.
        sb.Append(BottomCaption(ctx, (px0 + ctx.X1) / 2,
            ctx.Y1 + AnovaRowHeight, d.ValueLabel + " - density by " + groupLabel, LabelSize));
        return sb.ToString();
    }

    private static (double lo, double hi) DistRange(DistributionResult d, double padFrac)
    {
        // The range spans every group's minimum and maximum. With no groups it falls back to 0..1.
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        foreach (var g in d.Groups) { if (g.Min < lo) lo = g.Min; if (g.Max > hi) hi = g.Max; }
        if (double.IsInfinity(lo) || double.IsInfinity(hi)) { lo = 0; hi = 1; }
        // The range is padded by a fraction of its span on each side. For example, 2..10 with 0.12
        // gives a 0.96 pad and so 1.04..10.96. A zero span uses a pad of 1.
        double pad = (hi - lo) * padFrac;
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
        // A curve needs at least two points to form a line and an area.
        if (d.Curve.Count < 2) return CenterNote(ctx, "No data");
        var valLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "value" : d.ValueLabel;

        // The chart is square, using the smaller side of the plot box so that both axes share one
        // scale.
        double sz = Math.Min(ctx.X1 - ctx.X0, ctx.Y1 - ctx.Y0);
        double ox = ctx.X0;
        double Sx(double r) => ox + r * sz;
        double Sy(double u) => ctx.Y1 - u * sz;
        double vt = ctx.Y1 - sz;

        var sb = new StringBuilder();
        // Grid lines and labels are drawn at the quarters, with each fraction shown as a whole
        // percentage from 0 to 100.
        foreach (var t in new[] { 0.0, 0.25, 0.5, 0.75, 1.0 })
        {
            sb.Append(Svg.Line(Sx(t), vt, Sx(t), ctx.Y1, Svg.Grid, 1));
            sb.Append(Svg.Line(ox, Sy(t), ox + sz, Sy(t), Svg.Grid, 1));
            var lab = ((int)Math.Round(t * 100)).ToString();
            sb.Append(Svg.Text(Sx(t), ctx.Y1 + 15, lab, 10, 400, Svg.Faint, "middle"));
            sb.Append(Svg.Text(ox - 7, Sy(t) + 3.5, lab, 10, 400, Svg.Faint, "end"));
        }
        sb.Append(Svg.Line(ox, ctx.Y1, ox + sz, ctx.Y1, Svg.Axis, 1));
        sb.Append(Svg.Line(ox, vt, ox, ctx.Y1, Svg.Axis, 1));
        // The dashed diagonal is the line of equal shares that the curve is compared with.
        sb.Append(Svg.Line(Sx(0), Sy(0), Sx(1), Sy(1), "#9aa7b4", 1.6, "5 4"));

        var area = new StringBuilder();
        // The curve path is built once. It is stroked on its own and also closed into the shaded
        // area.
        for (int i = 0; i < d.Curve.Count; i++)
        {
            var cp = d.Curve[i];
            area.Append(i == 0 ? "M" : "L").Append(Svg.N(Sx(cp.Pop))).Append(' ').Append(Svg.N(Sy(cp.Val))).Append(' ');
        }
        // The area is closed from the curve's end to (1,1) and then back to (0,0) along the
        // diagonal, so the fill is the gap between curve and diagonal.
        var path = area + "L" + Svg.N(Sx(1)) + " " + Svg.N(Sy(1)) + " L" + Svg.N(Sx(0)) + " " + Svg.N(Sy(0)) + " Z";
        sb.Append("<path d=\"").Append(path).Append("\" fill=\"").Append(Svg.Pal[0]).Append("\" fill-opacity=\"0.10\"/>");
        sb.Append("<path d=\"").Append(area).Append("\" fill=\"none\" stroke=\"").Append(Svg.Pal[0]).Append("\" stroke-width=\"2.6\"/>");

        // The Gini readout is placed at fixed fractions, (0.62, 0.30), to the right of and below
        // the diagonal.
        sb.Append(Svg.Text(Sx(0.62), Sy(0.30), "Gini = " + Svg.Fmt(d.OverallGini, 3), 13, 700, Svg.Ink));
        sb.Append(Svg.Text(Sx(0.62), Sy(0.30) + 16, "area / total = inequality", 10, 400, Svg.Faint));

        sb.Append(BottomCaption(ctx, ox + sz / 2,
            ctx.Y1 + 32, "Cumulative share of population (%)", 11));
        // The y-axis title is rotated −90° about a point 36 px left of the axis, at the vertical
        // middle of the square.
        double ayx = ox - FreqRowHeight, ayy = vt + sz / 2;
        sb.Append("<text x=\"").Append(Svg.N(ayx)).Append("\" y=\"").Append(Svg.N(ayy))
          .Append("\" font-family=\"").Append(Svg.Font).Append("\" font-size=\"11\" fill=\"").Append("#5b6573")
          .Append("\" text-anchor=\"middle\" transform=\"rotate(-90 ").Append(Svg.N(ayx)).Append(' ').Append(Svg.N(ayy)).Append(")\">")
          .Append(Svg.Esc("Cumulative share of " + valLabel.ToLowerInvariant() + " (%)")).Append("</text>");
        return sb.ToString();
    }

    private static string GiniBars(PlotBox ctx, ConcentrationResult d)
    {
        // With no groups, the overall Gini becomes a single "Overall" row.
        var items = d.Groups.Count > 0
            ? d.Groups
            : [new ConcentrationGroup { Label = "Overall", Gini = d.OverallGini }];
        var gl = string.IsNullOrWhiteSpace(d.GroupLabel) ? "group" : d.GroupLabel;
        var valLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "value" : d.ValueLabel;

        double overall = d.OverallGini;
        // The scale runs to 18% beyond the largest finite Gini, the overall one included.
        double max = Math.Max(double.IsFinite(overall) ? overall : 0,
            items.Where(x => double.IsFinite(x.Gini)).Select(x => x.Gini).DefaultIfEmpty(0).Max()) * 1.18;
        // The lambda reads max each time it is called, so the fallback on the next line still
        // applies. The scale leaves 50 px at the right for value labels.
        Func<double, double> sx = v => ctx.X0 + (v / max) * ((ctx.X1 - ctx.X0) - 50);
        if (max <= 0) max = 1;

        var sb = new StringBuilder();
        foreach (var tv in Svg.TicksWithin(0, max, 5))
        {
            sb.Append(Svg.Line(sx(tv), ctx.Y0, sx(tv), ctx.Y1, Svg.Grid, 1));
            sb.Append(Svg.Text(sx(tv), ctx.Y1 + 15, Svg.Fmt(tv, 2), 10.5, 400, Svg.Faint, "middle"));
        }

        double rowH = (ctx.Y1 - ctx.Y0) / items.Count;
        for (int i = 0; i < items.Count; i++)
        {
            var g = items[i];
            double cy = ctx.Y0 + i * rowH + rowH / 2;
            double bh = Math.Min(22, rowH * 0.5);
            sb.Append(Svg.Text(ctx.X0 - 8, cy + 4, LeftLabel(ctx, g.Label, 400), LabelSize, 400, "#5b6573", "end"));
            // A group with an undefined Gini shows a dash and no bar.
            if (!double.IsFinite(g.Gini))
            {
                sb.Append(Svg.Text(ctx.X0 + 8, cy + 4, "–", 11, 700, Svg.Faint));
                continue;
            }
            sb.Append(Svg.Rect(ctx.X0, cy - bh / 2, sx(g.Gini) - ctx.X0, bh, Svg.Pal[0], rx: 3));
            sb.Append(Svg.Text(sx(g.Gini) + 8, cy + 4, Svg.Fmt(g.Gini, 3), 11, 700, Svg.Ink));
        }

        // The dashed overall line is drawn only when groups exist, because otherwise the single
        // bar already is the overall value.
        if (d.Groups.Count > 0 && double.IsFinite(overall))
        {
            sb.Append(Svg.Line(sx(overall), ctx.Y0, sx(overall), ctx.Y1, Svg.Ink, 1.4, "4 3"));
            sb.Append(Svg.Text(sx(overall), ctx.Y0 - 4, "national " + Svg.Fmt(overall, 3), 10, 700, Svg.Ink, "middle"));
        }

        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2,
            ctx.Y1 + 32, "Gini coefficient of " + valLabel.ToLowerInvariant() + ", by " + gl, 11));
        return sb.ToString();
    }

    // <summary>
    // Quantile charts, together with the left-axis, bottom-axis and legend helpers
    // that the chart renderers share.
    // </summary>
    private static string DecileShare(PlotBox ctx, QuantileResult d)
    {
        // Decile shares are read as percentages. The scale runs to 18% above the largest share.
        var deciles = d.OverallDeciles;
        if (deciles.Length == 0) return CenterNote(ctx, "No data");
        var valueLabel = string.IsNullOrWhiteSpace(d.ValueLabel) ? "value" : d.ValueLabel;
        var max = deciles.Max() * 1.18;
        var ticks = Svg.Ticks(0, max, 5);
        var top = ticks[^1];
        // The local function reads top when it is called, so the zero guard on the next line still
        // applies.
        double Sc(double v) => ctx.Y1 - (v / top) * (ctx.Y1 - ctx.Y0);
        if (top <= 0) top = 1;
        var sb = new StringBuilder();
        foreach (var t in ticks)
        {
            sb.Append(Svg.Line(ctx.X0, Sc(t), ctx.X1, Sc(t), "#d6dfe9", 1));
            sb.Append(Svg.Text(ctx.X0 - 8, Sc(t) + 3.5, $"{Svg.Fmt(t, 0)}%", 10.5, 400, "#9aa3ad", "end"));
        }
        sb.Append(Svg.Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, "#cdd3da", 1));
        // The width is split into ten equal slots, one per decile, and each bar is 62% of its
        // slot.
        var slot = (ctx.X1 - ctx.X0) / 10.0;
        for (var i = 0; i < 10; i++)
        {
            var v = deciles[i];
            var x = ctx.X0 + i * slot;
            var w = slot * 0.62;
            var bx = x + (slot - w) / 2.0;
            sb.Append(Svg.Rect(bx, Sc(v), w, ctx.Y1 - Sc(v), Svg.Pal[0], 2));
            sb.Append(Svg.Text(x + slot / 2.0, ctx.Y1 + 15, "D" + (i + 1), 10, 400, "#5b6573", "middle"));
        }
        // The dashed reference sits at 10, the share each decile would have under equality.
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
        // The axis runs 2 units beyond the lowest P10 and the highest P90. A flat range is widened
        // by 1.
        var lo = groups.Min(x => x.P10) - 2.0;
        var hi = groups.Max(x => x.P90) + 2.0;
        if (hi <= lo) hi = lo + 1;
        // The scale leaves 50 px on the right.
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
            // Each row is a grey P10–P90 bar with hollow end markers and a filled median dot. The
            // colours match the legend entries.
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
        // Rows with a finite P90/P10 ratio come first, in descending order of that ratio.
        // Non-finite rows follow.
        var rows = d.Groups.Select(g => (Label: g.Label, Mid: g.R9010, Tail: g.R9050))
            .OrderBy(x => double.IsFinite(x.Mid) ? 0 : 1).ThenByDescending(x => x.Mid).ToList();
        // The scale runs to 16% above the largest finite ratio of either kind. A local function
        // reads max when called, so the zero guard below still applies.
        var max = rows.SelectMany(x => new[] { x.Mid, x.Tail }).Where(double.IsFinite).DefaultIfEmpty(0).Max() * 1.16;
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
            // Each row holds two bars: P90/P10 above the centre line and P90/P50 below it. Each
            // bar is at most 11 px, or 26% of the row.
            var barH = Math.Min(11, rowH * 0.26);
            // A non-finite ratio shows a dash instead of its bar.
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
        // The labels and weights here must match what each drawer passes to LeftLabel, because
        // ComputeMargins sizes the left gutter from them.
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
                // Loadings rows are the variable labels, as in LoadingsHeat.
                return (data.Pca?.VarLabels.ToList() ?? empty, 400);
            case "ridgeline":
                return (data.Distribution?.Groups.Select(g => g.Label).ToList() ?? empty, 600);
            case "flow-matrix":
            case "sankey":
            case "transition":
                // Sankey labels are semibold when drawn, so they are measured at weight 600. The
                // matrix types use 400.
                return (data.Network?.Sources ?? empty, type == "sankey" ? 600 : 400);
            case "ci":
                return (data.Summary?.Groups.Select(g => g.Label).ToList() ?? empty, 600);
            case "forest":
                // The forest plot measures the same filtered terms it draws, with the intercept
                // left out.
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
        // These entries must match the legends the drawers show, because ComputeMargins adds their
        // height to the top overhang.
        var items = new List<(string Label, string Colour)>();
        if (data is null) return items;
        var family = FigureTypes.FamilyOf(type);
        switch (family)
        {
            case "column":
            case "bar":
                var cube = data.Cube;
                // Bar legends follow BarVariant, so single bars and single-measure cubes reserve
                // no legend room.
                if (cube is not null && !cube.Single && BarVariant(type, cube) != "single") Palette(cube.Series, items);
                break;
            case "line":
                // Small multiples title their panels instead of drawing a legend. Other line types
                // show a legend only for more than one series.
                if (type == "line-multiples") break;
                var line = data.Cube;
                if (line?.Series is { Count: > 1 }) Palette(line.Series, items);
                break;
            case "point":
                // Scatter groups are listed in order of first appearance, which is the same order
                // Scatter colours them in.
                if (data.Scatter is not null) Palette(ScatterGroups(data.Scatter), items);
                break;
        }
        switch (type)
        {
            case "cagr-arrow":
                if (data.Trend is not null)
                {
                    // The arrow legend's start and end labels fall back to "Start" and "End" when
                    // there are no time labels.
                    items.Add((data.Trend.TimeLabels.Count > 0 ? data.Trend.TimeLabels[0] : "Start", "#9aa7b4"));
                    items.Add((data.Trend.TimeLabels.Count > 0 ? data.Trend.TimeLabels[^1] : "End", Svg.Pal[2]));
                }
                break;
            case "ma":
                var trend = data.Trend;
                if (trend?.Series is { Count: > 0 })
                {
                    // The moving-average legend names the series label, then the value label, then
                    // "Value", exactly as MovingAvg does.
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
        // Colours are given by position and cycle through the palette. The same label list gives
        // the same colours wherever it is used.
        for (var i = 0; i < labels.Count; i++) items.Add((labels[i], Svg.Pal[i % Svg.Pal.Length]));
    }

    private static string BarVariant(string type, CubeResult d)
    {
        // This mirrors BarLike's mode choice, including the single-measure override, so the legend
        // sizing agrees with the bars drawn.
        var variant = type.Contains("stacked", StringComparison.Ordinal) || type == "likert" ? "stacked"
            : type.Contains("grouped", StringComparison.Ordinal) ? "grouped" : "single";
        return d.Single && variant != "single" ? "single" : variant;
    }

    private static List<string> ScatterGroups(ScatterResult d)
    {
        var groups = new List<string>();
        // The result keeps only distinct non-null groups, in the order they first appear.
        foreach (var p in d.Points) if (p.Group is not null && !groups.Contains(p.Group)) groups.Add(p.Group);
        return groups;
    }

    private static List<RegressionTerm> ForestTerms(RegressionResult d)
    {
        var terms = new List<RegressionTerm>();
        foreach (var t in d.Terms)
        {
            // Intercept terms are recognised by name after trimming and lower-casing, so
            // "(Intercept)" and "_cons" are both dropped.
            var key = t.Name.Trim().ToLowerInvariant();
            if (key is not ("(intercept)" or "intercept" or "const" or "_cons")) terms.Add(t);
        }
        // If every term is an intercept, all terms are kept, so the forest plot is never left
        // empty.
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
        // The category families return their category labels. Line types are spanning, so the
        // labels sit on slot edges instead of slot centres.
        var empty = new List<string>();
        if (data is null) return (empty, false, 0);
        switch (FigureTypes.FamilyOf(type))
        {
            case "column":
                return (data.Cube?.Cats ?? empty, false, 0);
            case "line":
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
            // The indexed and multi-series trend charts narrow their plot by the end-label gutter.
            // Their axis is planned on the width left after it.
            case "trend-multi": return (data.Trend?.TimeLabels ?? empty, true, data.Trend is null ? 0 : TrendGutter(data.Trend));
            case "dendrogram":
                var leaves = new List<string>();
                if (data.Dendrogram?.Root is not null) CollectLeaves(data.Dendrogram.Root, leaves);
                // The dendrogram gutter of 96 matches its own drawing width, which starts 86 px
                // right of X0 and ends 10 px short of X1.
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
        // The widest series label is measured at the 10.5 px bold size the end labels use.
        const double markSize = 10.5;
        var width = 0.0;
        foreach (var s in d.Series) width = Math.Max(width, FigureLayout.TextWidth(s.Label, markSize, 700));
        // The gutter is that width plus BubbleMaxRadius, clamped to 58–170 px. For example, an 80
        // px label gives 94.
        return Math.Clamp(width + BubbleMaxRadius, 58.0, 170.0);
    }

    private static void CollectLeaves(DendroNode node, List<string> leaves)
    {
        // A node without a left child is a leaf. Leaves are collected left to right, and a missing
        // label reads as empty.
        if (node.Left is null) { leaves.Add(node.Label ?? ""); return; }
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
        // A chart with no bottom labels has no axis plan, so it adds no bottom overhang beyond its
        // default.
        var (labels, spanning, gutter) = BottomAxisLabels(type, data);
        if (labels.Count == 0) return null;
        // The plot width minus the gutter is never taken as less than 1, so the slot width stays
        // positive.
        return FigureLayout.PlanCategoryAxis(labels, SlotWidth(Math.Max(1, plotWidth - gutter), labels.Count, spanning), LabelSize);
    }

    private static double SlotWidth(double width, int count, bool spanning)
    {
        // Centred labels divide the width by the count. Spanning labels divide by the gaps between
        // them, which is one fewer. For 600 px and four labels, that is 150 versus 200, and a lone
        // spanning label gets the whole width.
        if (!spanning) return width / Math.Max(1, count);
        return count > 1 ? width / (count - 1) : width;
    }

    /// <summary>
    /// Draws the category axis at <paramref name="axisY"/>. Labels are planned by
    /// <see cref="FigureLayout" /> to fit the slot each one is given.
    /// </summary>
    private static string CategoryAxis(PlotBox ctx, IReadOnlyList<string> labels, bool spanning, Func<int, double> xOf, double axisY)
    {
        // The axis is planned again from the plot width at draw time. It matches the plan
        // ComputeMargins made when the gutter is the same.
        var width = ctx.X1 - ctx.X0;
        // Labels are drawn with the left canvas bound at 8 px and the right bound 12 px before the
        // canvas width.
        return FigureLayout.DrawCategoryAxis(FigureLayout.PlanCategoryAxis(labels, SlotWidth(width, labels.Count, spanning), LabelSize), xOf, axisY, 8, ctx.W - 12, Svg.Sub);
    }

    /// <summary>
    /// Bottom caption centred on <paramref name="centerX"/>, shrunk if needed so it stays
    /// inside the plot area. The caller centres it within the plot gutter, but a wide
    /// caption (a long bar-chart value label with no category labels) must not run past
    /// either edge of the graphic.
    /// </summary>
    private static string BottomCaption(PlotBox ctx, double centerX, double y, string text, double size = 11, string? fill = null)
    {
        // The caption may be up to twice its distance from the nearer canvas edge, less 8 px, and
        // never more than the canvas width minus 16. At a width of 800 with the centre at 300, the
        // room is min(2 × 292, 784) = 584.
        var room = Math.Min(2.0 * Math.Min(centerX - 8, ctx.W - 8 - centerX), ctx.W - 16);
        return Svg.Text(centerX, y, FigureLayout.Fit(text, room, size), size, 400, fill ?? "#5b6573", "middle");
    }

    /// <summary>
    /// Places a legend just above the plot's right edge. The entry rows are raised by the
    /// radius of the largest mark, so no entry can sit on top of a mark at that edge.
    /// </summary>
    private static string LegendTopRight(PlotBox ctx, IReadOnlyList<(string Label, string Colour)> items)
    {
        // An empty legend adds no markup at all.
        if (items.Count == 0) return string.Empty;
        // LegendBlock may wrap the entries into several rows within the plot width. It returns the
        // content, its width and its row count.
        var (content, width, rows) = FigureLayout.LegendBlock(items, ctx.X1 - ctx.X0, LabelSize);
        // The first row sits BubbleMaxRadius above the plot top, and each extra row moves the
        // block up 16 px.
        var y = ctx.Y0 - BubbleMaxRadius - (rows - 1) * 16;
        var sb = new StringBuilder();
        // The block is right-aligned by translating its left edge to the plot's right edge minus
        // its width.
        sb.Append("<g transform=\"translate(").Append(Svg.N(ctx.X1 - width)).Append(',').Append(Svg.N(y)).Append(")\">")
            .Append(content).Append("</g>");
        return sb.ToString();
    }

    // <summary>
    // Renders figure data into SVG markup.
    // </summary>
    private sealed partial class LineAreaScope
    {
        /// <summary>
        /// LineArea fills d and cats before any helper is called. bottom2 and span2 are set only
        /// after the ticks are known, so ValueY is valid only from then on.
        /// </summary>
        public CubeResult d = null!;

        public PlotBox ctx;

        public List<string> cats = null!;

        public double bottom2;

        public double span2;

        /// <summary>A cell of the [category][series] matrix; a missing cell reads as NaN.</summary>
        public double ValueAt(int i, int s) =>
            i < d.Matrix.Count && s < d.Matrix[i].Count ? d.Matrix[i][s] : double.NaN;

        /// <summary>Series <paramref name="s"/> across the categories, in category order.</summary>
        public List<double> SeriesValues(int s) => Enumerable.Range(0, cats.Count).Select(i => ValueAt(i, s)).ToList();

        /// <summary>Categories sit on slot edges from X0 to X1; a lone category sits at X0.</summary>
        public double CatX(int i) => ctx.X0 + i * (ctx.X1 - ctx.X0) / Math.Max(1, cats.Count - 1);

        /// <summary>The value scale, bottom2 at Y1 up to bottom2 + span2 at Y0.</summary>
        public double ValueY(double v) =>
            span2 == 0 ? (ctx.Y0 + ctx.Y1) / 2 : ctx.Y1 - (v - bottom2) / span2 * (ctx.Y1 - ctx.Y0);
    }

    #region Area and line families

    private string LineArea(PlotBox ctx, string type, CubeResult d)
    {
        // The helpers are reached through the scope, so the scale methods can be passed to the
        // path builders as delegates.
        var a = new LineAreaScope { d = d, ctx = ctx };
        a.cats = a.d.Cats;
        var ss = a.d.Series;
        // A missing or empty category list or series list shows "No data".
        if (a.cats == null || a.cats.Count == 0 || ss == null || ss.Count == 0)
            return CenterNote(a.ctx, "No data");
        bool stacked = type == "area-stacked";
        bool multiples = type == "line-multiples";
        // Only "area" and "area-stacked" fill areas. Every other type in the family, multiples
        // included, is drawn as lines.
        string kind = type == "area" || type == "area-stacked" ? "area" : "line";
        var sb = new StringBuilder();
        if (multiples)
        {
            // Small multiples: one panel per series, each keeping the full category axis and
            // sharing a y scale, so shapes compare side by side instead of overlapping.
            int n = ss.Count;
            // Panels fill up to three columns, row by row, as the histograms do.
            int cols = Math.Min(n, 3);
            int rows = (int)Math.Ceiling((double)n / cols);
            double cellW = (a.ctx.X1 - a.ctx.X0) / cols;
            double cellH = (a.ctx.Y1 - a.ctx.Y0) / rows;
            const double th = 26, bh = 22;
            // The shared range starts at 0, so every panel includes zero. It then takes in every
            // finite value of every series.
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
            // The four ticks give one bottom and top for all panels, so panel shapes compare
            // directly.
            var tks = Svg.Ticks(lo0, hi0, 4);
            double bottom = tks[0];
            double top2 = tks[tks.Count - 1];
            double span = top2 - bottom;
            for (int s = 0; s < n; s++)
            {
                int r = s / cols, c = s % cols;
                // Each panel is inset 6 px at the left and 10 px at the right. It leaves 26 px
                // above for its title and 22 px below for the end labels.
                double px0 = a.ctx.X0 + c * cellW + 6, px1 = a.ctx.X0 + (c + 1) * cellW - 10;
                double py0 = a.ctx.Y0 + r * cellH + th, py1 = a.ctx.Y0 + (r + 1) * cellH - bh;
                // A single category is divided by 1, which puts it at the panel's left edge.
                int denomMult = a.cats.Count == 1 ? 1 : a.cats.Count - 1;
                double PrefMultX(int i) => px0 + i * (px1 - px0) / denomMult;
                // A zero span puts every value at the panel's middle height instead of dividing by
                // zero.
                double PrefMultY(double v) => span == 0 ? (py0 + py1) / 2 : py1 - (v - bottom) / span * (py1 - py0);
                double py = PrefMultY(0.0);
                sb.Append(Svg.Line(px0, py1, px1, py1, "#cdd3da"));
                sb.Append(Svg.Line(px0, py0, px0, py1, "#d6dfe9"));
                // A zero line is drawn when the shared range goes below zero.
                if (bottom < 0) sb.Append(Svg.Line(px0, py, px1, py, "#cdd3da"));
                string col = Svg.Pal[s % 8];
                var ys = a.SeriesValues(s);
                // The area shape is filled down to the panel's zero line, not to its bottom edge.
                if (kind == "area") sb.Append("<path d=\"").Append(AreaPath(ys, PrefMultX, PrefMultY, py)).Append("\" fill=\"").Append(col).Append("\" fill-opacity=\"0.16\"/>");
                sb.Append("<path d=\"").Append(PolyPath(ys, PrefMultX, PrefMultY)).Append("\" fill=\"none\" stroke=\"").Append(col).Append("\" stroke-width=\"2\"/>");
                for (int k = 0; k < ys.Count; ++k)
                    if (double.IsFinite(ys[k]))
                        sb.Append(Svg.Circle(PrefMultX(k), PrefMultY(ys[k]), 2.6, col));
                double w = px1 - px0;
                // Each panel is titled with its series name. Only the first and last category
                // names are shown, each fitted to half the panel width.
                sb.Append(Svg.Text(px0, py0 - 8, FigureLayout.Fit(ss[s], w, 12, 600), 12, 600, "#1f2630"));
                sb.Append(Svg.Text(px0, py1 + 15, FigureLayout.Fit(a.cats[0], w / 2 - 4, 9.5, 400), 9.5, 400, "#9aa3ad"));
                sb.Append(Svg.Text(px1, py1 + 15, FigureLayout.Fit(a.cats[a.cats.Count - 1], w / 2 - 4, 9.5, 400), 9.5, 400, "#9aa3ad", "end"));
            }
            return sb.ToString();
        }
        double lo = 0, hi = 0;
        // A stacked area's range is set by its running totals. The running sum stops at the first
        // non-finite value of a category, so later series do not widen the range from it.
        if (stacked && kind == "area")
        {
            for (int i = 0; i < a.cats.Count; ++i)
            {
                double acc = 0;
                for (int s = 0; s < ss.Count; ++s)
                {
                    acc += a.ValueAt(i, s);
                    if (!double.IsFinite(acc)) break;
                    hi = Math.Max(hi, acc);
                    lo = Math.Min(lo, acc);
                }
            }
        }
        else
        {
            // Unstacked charts take their range from every finite value. Zero is always included,
            // because lo and hi start at 0.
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
        var ticks = Svg.Ticks(lo, hi, 5);
        // The first tick is the bottom of the value scale and the span reaches to the last tick.
        // Setting these makes ValueY usable.
        a.bottom2 = ticks[0];
        double top = ticks[ticks.Count - 1];
        a.span2 = top - a.bottom2;
        // The pixel y of zero is the baseline for unstacked areas, and the zero line is drawn
        // there when the range is negative.
        double basePy = a.ValueY(0);
        sb.Append(Svg.AxesY(a.ctx, a.ValueY, ticks, null));
        if (a.bottom2 < 0) sb.Append(Svg.Line(a.ctx.X0, basePy, a.ctx.X1, basePy, "#cdd3da"));
        // Category labels sit on slot edges, so the first and last categories fall on the plot
        // edges.
        sb.Append(CategoryAxis(a.ctx, a.cats, true, a.CatX, a.ctx.Y1));
        if (stacked && kind == "area")
        {
            // Each stacked band runs from the previous series' totals up to the new ones. The
            // clone keeps the lower edge fixed while cur is built.
            var prev = new double[a.cats.Count];
            for (int s = 0; s < ss.Count; ++s)
            {
                var po = prev.Clone() as double[];
                var cur = new double[a.cats.Count];
                for (int i = 0; i < a.cats.Count; ++i)
                    cur[i] = prev[i] + a.ValueAt(i, s);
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
        // A single series needs no legend, which matches LegendItems.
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
        // The boundary file is checked before the data, so a missing file shows its own prompt
        // even when there are values.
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
        // The bounding box is taken from every point that has at least two coordinates, across all
        // rings of all features.
        double minLon = double.MaxValue, maxLon = double.MinValue, minLat = double.MaxValue, maxLat = double.MinValue;
        foreach (var f in geometry.Features)
            foreach (var ring in f.Rings)
                foreach (var p in ring)
                    if (p.Length >= 2)
                    {
                        minLon = Math.Min(minLon, p[0]); maxLon = Math.Max(maxLon, p[0]);
                        minLat = Math.Min(minLat, p[1]); maxLat = Math.Max(maxLat, p[1]);
                    }
        // No usable point leaves the box inverted. The caller then gets ok = false and draws a
        // note instead.
        if (minLon > maxLon || minLat > maxLat)
            return (_ => 0, _ => 0, false);
        // A span is never taken as less than 1e-9, so a single-point or flat layer does not divide
        // by zero.
        double lonSpan = Math.Max(1e-9, maxLon - minLon), latSpan = Math.Max(1e-9, maxLat - minLat);
        // The drawing area gives up 36 px of width and 36 px plus the legend height of height.
        double w = ctx.X1 - ctx.X0 - FreqRowHeight, h = ctx.Y1 - ctx.Y0 - FreqRowHeight - legendH;
        // One scale for both axes keeps the shape's aspect. The smaller fit wins, and the map is
        // then centred horizontally.
        double scale = Math.Min(w / lonSpan, h / latSpan);
        double drawW = lonSpan * scale;
        double ox = ctx.X0 + (ctx.X1 - ctx.X0 - drawW) / 2;
        double oy = ctx.Y0 + 18;
        double Px(double lon) => ox + (lon - minLon) * scale;
        // Latitude is measured down from the maximum, so north is drawn at the top, starting 18 px
        // below the plot top.
        double Py(double lat) => oy + (maxLat - lat) * scale;
        return (Px, Py, true);
    }

    /// <summary>Indexes the cube's features by boundary key for join lookups.</summary>
    private static Dictionary<string, MapFeatureValue> ValueIndex(MapResult data)
    {
        var dict = new Dictionary<string, MapFeatureValue>();
        // Keys are trimmed, and a later feature with the same key replaces an earlier one.
        foreach (var f in data.Features) dict[f.Key.Trim()] = f;
        return dict;
    }

    /// <summary>Choropleth (fill colour) and graduated symbol (circle size) share the projection.</summary>
    private static string MapPlot(PlotBox ctx, MapResult data, FigureGeometry geometry, bool symbol)
    {
        // Graduated symbols keep 60 px free for the size legend, and the choropleth ramp keeps 30
        // px.
        var (px, py, ok) = MapProjector(ctx, geometry, symbol ? 60 : 30);
        if (!ok) return CenterNote(ctx, "The GeoJSON file has no drawable polygons.");
        var valueByKey = ValueIndex(data);
        // The value range uses finite values only. With none, it falls back to 0..1, and a flat
        // range is widened to 1e-9 so normalising never divides by zero.
        double vmin = double.MaxValue, vmax = double.MinValue;
        foreach (var f in data.Features)
            if (double.IsFinite(f.Value)) { vmin = Math.Min(vmin, f.Value); vmax = Math.Max(vmax, f.Value); }
        if (vmin > vmax) { vmin = 0; vmax = 1; }
        double range = Math.Max(1e-9, vmax - vmin);
        var sb = new StringBuilder();
        foreach (var feat in geometry.Features)
        {
            // A feature counts as having data only when its trimmed key matches and its value is
            // finite.
            bool has = valueByKey.TryGetValue(feat.Key.Trim(), out var v) && double.IsFinite(v.Value);
            var d = RingsToPath(feat.Rings, px, py);
            // A feature with no drawable ring is skipped entirely, in both modes.
            if (d.Length == 0) continue;
            if (symbol)
            {
                // In symbol mode every region is drawn in one pale fill, and the circles drawn
                // afterwards carry the data.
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
            // The radius grows with the square root of value over the maximum, scaled by 8 and
            // offset by 2.5. The maximum gets 10.5 px, a quarter of it 6.5 px, and zero or less
            // 2.5 px.
            double Pm(double x) => Math.Sqrt(Math.Max(0, x) / sizeMax) * 8 + 2.5;
            foreach (var feat in geometry.Features)
            {
                if (!valueByKey.TryGetValue(feat.Key.Trim(), out var v) || !double.IsFinite(v.Value)) continue;
                var (cx, cy, _) = AreaCentroid(feat.Rings, px, py);
                // Each circle sits at its feature's area centroid. String replacement adds a
                // fill-opacity attribute to the element Svg.Circle returns.
                sb.Append(Svg.Circle(cx, cy, Pm(v.Value), Svg.Pal[0], "#fff").Replace("/>", " fill-opacity=\"0.72\"/>"));
            }
            // The size legend stands at the plot's bottom left and shows the maximum, its half and
            // its quarter at their radii.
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
        // Tercile cut points are taken separately for each variable, over finite values only.
        var terc1 = Terciles(data.Features.Select(f => f.Value).Where(double.IsFinite));
        var terc2 = Terciles(data.Features.Select(f => f.Value2).Where(double.IsFinite));
        var sb = new StringBuilder();
        foreach (var feat in geometry.Features)
        {
            var d = RingsToPath(feat.Rings, px, py);
            if (d.Length == 0) continue;
            string fill = "#e8ebef";
            // A region gets a class only when both of its values are finite. Otherwise it keeps
            // the neutral fill.
            if (valueByKey.TryGetValue(feat.Key.Trim(), out var v) && double.IsFinite(v.Value) && double.IsFinite(v.Value2))
            {
                int c1 = TercileClass(v.Value, terc1), c2 = TercileClass(v.Value2, terc2);
                // The second variable picks the palette row and the first picks the column, so
                // index 8 means high on both.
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
        // A negative size cannot give an area, so the whole map is refused with a note.
        if (data.Features.Exists(f => double.IsFinite(f.Value) && f.Value < 0))
            return CenterNote(ctx, "Cartogram sizes must be non-negative.");

        // Each region's centroid and image area, matched by Key. The largest value-per-unit-area
        // fixes the shared scale so the biggest region never exceeds its own boundary.
        var geo = new Dictionary<string, (double cx, double cy, double area)>();
        double maxRatio = 0;
        // Only regions with a finite value and a positive image area take part in scaling.
        foreach (var f in geometry.Features)
            if (valueByKey.TryGetValue(f.Key.Trim(), out var v) && double.IsFinite(v.Value))
            {
                var (cx, cy, area) = AreaCentroid(f.Rings, px, py);
                if (area <= 0) continue;
                geo[f.Key.Trim()] = (cx, cy, area);
                // maxRatio is the largest value per pixel of area. Scaling every region against it
                // leaves the densest region at its true size and shrinks all others.
                maxRatio = Math.Max(maxRatio, v.Value / area);
            }
        // With no positive ratio, 1 is used, which keeps the later division defined.
        if (maxRatio <= 0) maxRatio = 1;

        // The colour range comes from the finite second values alone, with the same fallbacks as
        // the choropleth.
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
            // Only regions that both match a value and have a measured area are scaled. Others
            // stay as faint outlines.
            if (!valueByKey.TryGetValue(f.Key.Trim(), out var v) || !geo.TryGetValue(f.Key.Trim(), out var g)) continue;
            // The linear factor is the square root of the area ratio. For example, area 1000,
            // value 50 and maxRatio 0.1 give sqrt(0.5) ≈ 0.707, which shrinks the area to 500, the
            // value over maxRatio.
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
            // Rings with fewer than three points are skipped, because they cannot enclose an area.
            if (ring.Length < 3) continue;
            for (int k = 0; k < ring.Length; ++k)
            {
                if (ring[k].Length < 2) continue;
                // The first point of a ring starts a subpath and the rest draw lines to it. Each
                // ring is closed with Z.
                d.Append(k == 0 ? "M" : "L").Append(Svg.N(px(ring[k][0]))).Append(' ').Append(Svg.N(py(ring[k][1])));
                d.Append(' ');
            }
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
                // Each vertex is projected first and then moved toward or away from the given
                // centre by the scale. A factor of 1 reproduces RingsToPath.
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
            // The shoelace sums for each ring: a is twice the signed area, and cx and cy are the
            // area-weighted coordinate sums.
            double a = 0, cx = 0, cy = 0;
            for (int k = 0; k < ring.Length; ++k)
            {
                var p0 = ring[k]; var p1 = ring[(k + 1) % ring.Length];
                // Points with fewer than two coordinates are skipped, but they still count in the
                // wrap-around pairing.
                if (p0.Length < 2 || p1.Length < 2) continue;
                double x0 = px(p0[0]), y0 = py(p0[1]), x1 = px(p1[0]), y1 = py(p1[1]);
                double cross = x0 * y1 - x1 * y0;
                a += cross; cx += (x0 + x1) * cross; cy += (y0 + y1) * cross;
                // Vertex sums are kept as a fallback for shapes with no area.
                sumX += x0; sumY += y0; count++;
            }
            // The ring centroid is cx/(3a). Each ring's centroid is weighted by its absolute area.
            // For the square (0,0)…(10,10), a = 200, giving area 100 and centroid (5,5).
            double ringArea = Math.Abs(a) / 2;
            if (ringArea > 0)
            {
                area += ringArea;
                wx += cx / (3 * a) * ringArea;
                wy += cy / (3 * a) * ringArea;
            }
        }
        // Zero total area falls back to the plain mean of the vertices with area 0. With no
        // vertices at all, the result is the origin.
        if (area > 0) return (wx / area, wy / area, area);
        return count > 0 ? (sumX / count, sumY / count, 0) : (0, 0, 0);
    }

    /// <summary>Tercile cut points (33% and 67%) of a value vector.</summary>
    private static double[] Terciles(IEnumerable<double> source)
    {
        // The values are sorted into a copy, and the one-third and two-thirds quantiles are the
        // cut points.
        var s = source.ToArray();
        Array.Sort(s);
        return [Quantile(s, 1.0 / 3), Quantile(s, 2.0 / 3)];
    }

    /// <summary>Linear-interpolated quantile of an ascending array.</summary>
    private static double Quantile(double[] sorted, double q)
    {
        int n = sorted.Length;
        // An empty array gives 0 and a single value gives itself.
        if (n == 0) return 0; if (n == 1) return sorted[0];
        // The quantile interpolates between neighbours at position (n − 1)q. For five values at q
        // = 1/3, the position is 1.333, one third of the way from the second value to the third.
        double pos = (n - 1) * q;
        int floor = (int)Math.Floor(pos), ceil = (int)Math.Ceiling(pos);
        return sorted[floor] + (sorted[ceil] - sorted[floor]) * (pos - floor);
    }

    private static int TercileClass(double v, double[] t)
    {
        // A value equal to a cut point falls in the lower class.
        if (v <= t[0]) return 0;
        if (v <= t[1]) return 1;
        return 2;
    }

    /// <summary>A min-to-max strip sampled along one axis, with its endpoint labels.</summary>
    private static string RampLegend(PlotBox ctx, double vmin, double vmax, string label)
    {
        // The strip stands 8 px above the plot bottom at the left edge.
        var sb = new StringBuilder();
        double ly = ctx.Y1 - 8, lx = ctx.X0;
        const int n = 150;
        // The strip is 150 one-pixel lines, each coloured for i/150. Its last line is coloured for
        // 149/150, not 1.
        for (int i = 0; i < n; ++i)
            sb.Append(Svg.Line(lx + i, ly - 9, lx + i, ly - 1, Svg.Seq(i / (double)n)));
        sb.Append(Svg.Text(lx, ly + 12, Svg.Fmt(vmin, 0), 10, 400, "#9aa3ad"));
        sb.Append(Svg.Text(lx + n, ly + 12, Svg.Fmt(vmax, 0), 10, 400, "#9aa3ad", "end"));
        // The label starts 12 px past the strip's end.
        sb.Append(Svg.Text(lx + n + 12, ly - 2, label, 10.5, 400, "#5b6573"));
        return sb.ToString();
    }

    /// <summary>A 3x3 cross-scale key for the bivariate palette, high on the top row.</summary>
    private static string BivariateLegend(PlotBox ctx, string label1, string label2)
    {
        var sb = new StringBuilder();
        const double cs = 13;
        // The key is 3 × 3 cells of 13 px with a 1 px gap, standing just above the plot bottom.
        double lx = ctx.X0, ly = ctx.Y1 - 3 * cs - 6;
        for (int row = 0; row < 3; ++row)
            for (int col = 0; col < 3; ++col)
            {
                // The top row shows the high class of the second variable, so pr counts down as
                // row counts up. This matches the index used in BivariateMap.
                int pr = 2 - row;
                sb.Append(Svg.Rect(lx + col * cs, ly + row * cs, cs - 1, cs - 1, BivariatePalette[pr * 3 + col]));
            }
        // The first variable's arrow runs along the bottom, and the second variable's label is
        // placed beside the key.
        sb.Append(Svg.Text(lx, ly + 3 * cs + 12, label1 + " ->", 9.5, 400, "#9aa3ad"));
        sb.Append(Svg.Text(lx + 3 * cs + 8, ly + 3 * cs - 2, label2 + " ^", 9.5, 400, "#9aa3ad"));
        return sb.ToString();
    }

    #endregion

    #region Dimension reduction and clustering

    /// <summary>Dimension-reduction views over the PCA geometry.</summary>
    private string PlotReduction(PlotBox ctx, string type, FigureComputeResult? d)
    {
        // Every reduction view needs the PCA result. A missing one shows "No data" before the type
        // is checked.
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
        // The dendrogram needs a root node. Every other cluster type draws the cluster scatter.
        if (type == "dendrogram")
            return d?.Dendrogram?.Root == null ? CenterNote(ctx, "No data") : Dendrogram(ctx, d.Dendrogram);
        return d?.Cluster == null ? CenterNote(ctx, "No data") : ClusterScatter(ctx, d.Cluster);
    }

    #endregion

    // <summary>
    // Renders every figure type as a self-contained SVG.
    // </summary>
    // --- PCA biplot: scores as points, variables as loading arrows (equal axis scales) ---
    private static string PcaBiplot(PlotBox ctx, PcaResult p)
    {
        // A biplot needs both scores and loadings.
        if (p.Scores.Count == 0 || p.Loadings.Length == 0) return CenterNote(ctx, "No data");
        double v1 = p.ExplainedPct.Length > 0 ? p.ExplainedPct[0] : 0;
        double v2 = p.ExplainedPct.Length > 1 ? p.ExplainedPct[1] : 0;
        // The score extents are the largest absolute score on each component, plus 12%. They are
        // never below 1e-9.
        double max1 = Math.Max(1e-9, p.Scores.Max(s => Math.Abs(s.PC1))) * 1.12;
        double max2 = Math.Max(1e-9, p.Scores.Max(s => Math.Abs(s.PC2))) * 1.12;
        double cx = (ctx.X0 + ctx.X1) / 2, cy = (ctx.Y0 + ctx.Y1) / 2;
        const double pad = FigureRenderer.BubbleMaxRadius;
        // The drawing is centred in the plot box, with a BubbleMaxRadius pad on each side.
        double rx = (ctx.X1 - ctx.X0) / 2 - pad, ry = (ctx.Y1 - ctx.Y0) / 2 - pad;   // square data space
        // One pixels-per-unit value serves both axes, so distances read the same in every
        // direction. The tighter fit of the two wins.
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
            // A missing first or second loading reads as 0.
            double l1 = p.Loadings[v].Length > 0 ? p.Loadings[v][0] : 0, l2 = p.Loadings[v].Length > 1 ? p.Loadings[v][1] : 0;
            double tx = Sx(l1 * arrow), ty = Sy(l2 * arrow);
            s.Append(Svg.Line(cx, cy, tx, ty, "#1f2630", 1.6));
            // Arrow barbs.
            s.Append("<path d=\"M").Append(Svg.N(tx)).Append(' ').Append(Svg.N(ty))
                .Append(" L").Append(Svg.N(tx - (tx - cx) * 0.12 - (ty - cy) * 0.06)).Append(' ').Append(Svg.N(ty - (ty - cy) * 0.12 + (tx - cx) * 0.06))
                .Append(" M").Append(Svg.N(tx)).Append(' ').Append(Svg.N(ty))
                .Append(" L").Append(Svg.N(tx - (tx - cx) * 0.12 + (ty - cy) * 0.06)).Append(' ').Append(Svg.N(ty - (ty - cy) * 0.12 - (tx - cx) * 0.06))
                .Append("\" stroke=\"").Append("#1f2630").Append("\" stroke-width=\"1.4\" fill=\"none\"/>");
            // The tips and fitted labels are collected so all labels can be placed together after
            // every arrow is drawn.
            tips.Add((tx, ty)); texts.Add(FigureLayout.Fit(v < p.VarLabels.Length ? p.VarLabels[v] : "", 110, 10, 700));
        }
        var widths = texts.Select(t => FigureLayout.TextWidth(t, 10, 700)).ToList();
        // Labels are placed within the plot, up to 8 px before the canvas edge and starting below
        // the top pad. The result is read by index, in arrow order.
        var labels = FigureLayout.PlacePointLabels(tips, widths, 10.5, ctx.X0 + 2, ctx.W - 8, ctx.Y0 + FigureRenderer.BubbleMaxRadius, ctx.Y1 - 2);
        for (int k = 0; k < labels.Count; k++)
            s.Append(Svg.Text(labels[k].X, labels[k].Y, texts[k], 10, 700, "#1f2630", labels[k].Anchor));

        // A legend appears only when the PCA result names groups.
        if (p.Groups.Length > 0)
        {
            var items = new List<(string, string)>(); FigureRenderer.Palette(p.Groups, items);
            s.Append(FigureRenderer.LegendTopRight(ctx, items));
        }
        s.Append(Svg.Text(ctx.X1, cy - 6, $"PC1 - {Svg.Fmt(v1, 0)}% var", 10, 400, "#9aa3ad", "end"));
        s.Append(Svg.Text(cx + 6, ctx.Y0 + 10, $"PC2 - {Svg.Fmt(v2, 0)}%", 10, 400, "#9aa3ad", "start"));
        // The footnote sits BubbleMaxRadius below the plot, at its left edge.
        s.Append(Svg.Text(ctx.X0, ctx.Y1 + FigureRenderer.BubbleMaxRadius, "Equal axis scales; points are standardized scores, arrows the loadings (correlation with each component)", 10, 400, "#9aa3ad", "start"));
        return s.ToString();
    }

    // --- PCA scree plot: per-component variance share (bars) + cumulative line ---
    private static string Scree(PlotBox ctx, PcaResult p)
    {
        double[] expl = p.ExplainedPct;
        if (expl.Length == 0) return CenterNote(ctx, "No data");
        // The left scale runs to 16% above the largest share, and the ticks fix its top.
        double ymax = expl.Max() * 1.16;
        var eticks = Svg.Ticks(0, ymax, 5); double top = eticks[^1];
        if (top <= 0) top = 1;                                        // degenerate: all variance in one component
        // Two scales share the plot height. Bars use the share ticks, and the cumulative line uses
        // a fixed 0–100% scale that does not depend on the data.
        double Sc(double v) => ctx.Y1 - v / top * (ctx.Y1 - ctx.Y0);                 // variance-share scale (left axis)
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
            // Each bar is 56% of its component's slot, centred, with its value printed 6 px above
            // it.
            double v = expl[i], bx = ctx.X0 + i * bw, md = bw * 0.56, left = bx + (bw - md) / 2;
            s.Append(Svg.Rect(left, Sc(v), md, ctx.Y1 - Sc(v), Svg.Pal[0], 2));
            s.Append(Svg.Text(bx + bw / 2, Sc(v) - 6, $"{Svg.Fmt(v, 0)}%", 10.5, 700, "#1f2630", "middle"));
            s.Append(Svg.Text(bx + bw / 2, ctx.Y1 + 15, $"PC{i + 1}", 10.5, 400, "#5b6573", "middle"));
            // The cumulative point is plotted at the slot centre, after this component's share has
            // been added.
            cum += v; pts.Add((bx + bw / 2, cum));
        }
        s.Append(Svg.Line(ctx.X1, ctx.Y0, ctx.X1, ctx.Y1, "#cdd3da", 1));
        // The right axis labels are drawn at fixed percentages in the cumulative line's colour.
        foreach (var _x in new[] { 0, 25, 50, 75, 100 })
            s.Append(Svg.Text(ctx.X1 + 8, Sc2(_x) + 3.5, $"{(int)_x}%", 10.5, 400, Svg.Pal[1], "start"));
        // Cumulative line + markers in category-2.
        var d = new StringBuilder();
        // The cumulative line and its markers use the second palette colour, and the "cumulative"
        // tag is placed by the last point.
        for (int i = 0; i < pts.Count; i++) d.Append(i == 0 ? "M" : "L").Append(Svg.N(pts[i].x)).Append(' ').Append(Svg.N(Sc2(pts[i].y))).Append(' ');
        s.Append($"<path d=\"{d}\" fill=\"none\" stroke=\"{Svg.Pal[1]}\" stroke-width=\"2\"/>");
        foreach (var (x, y) in pts) s.Append(Svg.Circle(x, Sc2(y), 3, Svg.Pal[1], null, 1));
        s.Append(Svg.Text(pts[^1].x - 6, Sc2(pts[^1].y) + FigureRenderer.BubbleMaxRadius, "cumulative", 10, 700, Svg.Pal[1], "end"));
        s.Append(FigureRenderer.BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2, ctx.Y1 + 32, "Variance explained by principal component"));
        return s.ToString();
    }

    // --- PCA loadings heatmap: variables x the first components, diverging cells ---
    private static string LoadingsHeat(PlotBox ctx, PcaResult p)
    {
        string[] vars = p.VarLabels;
        if (vars.Length == 0 || p.Loadings.Length == 0) return CenterNote(ctx, "No data");
        // At most three components are shown. Rows stop at the shorter of the labels and the
        // loadings.
        int n = Math.Min(vars.Length, p.Loadings.Length), comps = Math.Min(3, p.Loadings[0].Length);
        // The row height divides by every label, not only the drawn rows. The space left over is 8
        // px above the legend strip.
        double x0 = ctx.X0, w = (ctx.X1 - x0) / Math.Max(1, comps), rowH = (ctx.Y1 - ctx.Y0 - 8) / vars.Length;
        var s = new StringBuilder();
        for (int c = 0; c < comps; c++) s.Append(Svg.Text(x0 + c * w + w / 2, ctx.Y0 - 6, $"PC{c + 1}", 11, 700, "#5b6573", "middle"));
        for (int i = 0; i < n; i++)
        {
            s.Append(Svg.Text(ctx.X0 - 8, ctx.Y0 + i * rowH + rowH / 2 + 4, LeftLabel(ctx, vars[i], 400), 11, 400, "#5b6573", "end"));
            for (int c = 0; c < comps; c++)
            {
                // Cells whose loading exceeds 0.5 in absolute value get white text, because their
                // fill is darker.
                double v = p.Loadings[i][c]; bool light = Math.Abs(v) > 0.5;
                s.Append(Svg.Rect(x0 + c * w + 2, ctx.Y0 + i * rowH + 2, w - 4, rowH - 4, Div(v), 3));
                s.Append(Svg.Text(x0 + c * w + w / 2, ctx.Y0 + i * rowH + rowH / 2 + 4, Sgn(v, 2), LabelSize, 700, light ? "#fff" : "#1f2630", "middle"));
            }
        }
        // Diverging legend strip.
        double ly = ctx.Y1 + 6, lw = 150, steps = lw;
        // The legend strip is 150 one-pixel lines running from −1 to just below +1.
        for (int i = 0; i < lw; i++) { double t = -1 + 2.0 * i / steps; s.Append(Svg.Line(x0 + i, ly, x0 + i, ly + 8, Div(t))); }
        s.Append(Svg.Text(x0, ly + 21, "-1", 10, 400, "#9aa3ad", "start")); s.Append(Svg.Text(x0 + lw, ly + 21, "+1", 10, 400, "#9aa3ad", "end"));
        s.Append(Svg.Text(x0 + lw / 2, ly + 21, "loading", 10, 400, "#9aa3ad", "middle"));
        return s.ToString();
    }

    // --- Dendrogram: linkage tree over the leaves, height axis on the left ---
    private static string Dendrogram(PlotBox ctx, DendrogramResult d)
    {
        // Leaves are gathered left to right by the local Collect, which fixes both their x
        // positions and the axis label order.
        var root = d.Root; var leaves = new List<DendroNode>(); Collect(root);
        int n = leaves.Count; if (n == 0) return CenterNote(ctx, "No data");
        // The height scale runs to 5% above the root's height, and never below 1e-9.
        double maxH = Math.Max(1e-9, root.Height) * 1.05;
        // The drawing starts 86 px right of X0 and ends 10 px short of X1. Its width matches the
        // 96 px gutter BottomAxisLabels reserves for this type.
        double x0 = ctx.X0 + 96 - 10, topY = ctx.Y0 + 10, botLab = ctx.Y1 - 6;
        double w = ctx.X1 - x0 - 10;
        double Y(double h) => botLab - h / maxH * (botLab - topY);
        var lx = new Dictionary<DendroNode, double>();
        // Leaves are spread evenly from x0 to x0 + w. A single leaf sits at the middle.
        for (int i = 0; i < n; i++) lx[leaves[i]] = x0 + (n == 1 ? 0.5 : (double)i / (n - 1)) * w;
        // An inner node sits at the mean x of its two children, computed again on each call.
        double Child(DendroNode node) => node.Left is null ? lx[node] : (Child(node.Left!) + Child(node.Right!)) / 2;
        var s = new StringBuilder();
        foreach (var tv in Svg.TicksWithin(0, maxH, 4))
        {
            // Height grid lines start 40 px into the plot, leaving room at the left for their
            // labels and the rotated title.
            s.Append(Svg.Line(ctx.X0 + 40, Y(tv), ctx.X1, Y(tv), "#d6dfe9")); s.Append(Svg.Text(ctx.X0 + 36, Y(tv) + 3.5, Svg.Fmt(tv, 1), 10, 400, "#9aa3ad", "end"));
        }
        // Axis title ("Linkage distance"): rotated -90 degrees beside the height axis.
        double ptx = ctx.X0 + FigureRenderer.BubbleMaxRadius, pty = (topY + botLab) / 2;
        const string ptf = "'Source Sans 3', system-ui, sans-serif";
        s.Append($"<text x=\"{Svg.N(ptx)}\" y=\"{Svg.N(pty)}\" font-family=\"{ptf}\" font-size=\"10.5\" fill=\"#5b6573\" text-anchor=\"middle\" transform=\"rotate(-90 {Svg.N(ptx)} {Svg.N(pty)})\">Linkage distance</text>");
        // Branches: solid step lines, pixel-aligned.
        void DrawB(DendroNode node)
        {
            if (node.Left is null) return;
            var a = node.Left!; var b = node.Right!;
            // Each joint is a step: up from the left child to the node's height, across, and down
            // to the right child.
            double x1 = Child(a), x2 = Child(b), yn = Y(node.Height);
            s.Append("<path d=\"M").Append(Svg.N(x1)).Append(' ').Append(Svg.N(Y(a.Height))).Append(" L").Append(Svg.N(x1)).Append(' ').Append(Svg.N(yn))
             .Append(" L").Append(Svg.N(x2)).Append(' ').Append(Svg.N(yn)).Append(" L").Append(Svg.N(x2)).Append(' ').Append(Svg.N(Y(b.Height))).Append('\"')
             .Append(" stroke=\"#1f2630\" stroke-width=\"1.2\" fill=\"none\" shape-rendering=\"crispEdges\"/>");
            // The recursion draws every inner node. Leaves return at once.
            DrawB(a); DrawB(b);
        }
        DrawB(root);
        for (int i = 0; i < n; i++)
            s.Append(Svg.Circle(lx[leaves[i]], botLab, 4, Svg.Pal[i % Svg.Pal.Length]));
        // The leaf labels use a box narrowed to the drawing width and are spanning, so each label
        // sits under its leaf dot.
        var cat = FigureRenderer.CategoryAxis(ctx with { X0 = x0, X1 = x0 + w }, leaves.Select(l => l.Label ?? "").ToList(), true, i => lx[leaves[i]], botLab);
        s.Append(cat);
        s.Append(Svg.Text(ctx.X1, ctx.Y0 - 2, "Average linkage - standardized indicators", 10, 400, "#9aa3ad", "end"));
        return s.ToString();

        void Collect(DendroNode node)
        {
            if (node.Left is null) { leaves.Add(node); return; }
            Collect(node.Left!); Collect(node.Right!);
        }
    }

    // --- Two-variable clustering scatter: PC1 vs PC2 with k-means centroids ---
    private static string ClusterScatter(PlotBox ctx, ClusterResult c)
    {
        if (c.Points.Count == 0) return CenterNote(ctx, "No data");
        // Each axis gets its own scale from its own largest absolute value plus 12%. Unlike the
        // biplot, the two axes can differ.
        double xmax = Math.Max(1e-9, c.Points.Max(p => Math.Abs(p.PC1))) * 1.12;
        double ymax = Math.Max(1e-9, c.Points.Max(p => Math.Abs(p.PC2))) * 1.12;
        double cx = (ctx.X0 + ctx.X1) / 2, cy = (ctx.Y0 + ctx.Y1) / 2;
        const double pad = FigureRenderer.BubbleMaxRadius;
        double rx = (ctx.X1 - ctx.X0) / 2 - pad, ry = (ctx.Y1 - ctx.Y0) / 2 - pad;
        double Sx(double v) => cx + v / xmax * rx;
        double Sy(double v) => cy - v / ymax * ry;
        var s = new StringBuilder();
        s.Append(Svg.Line(ctx.X0, cy, ctx.X1, cy, "#d6dfe9")); s.Append(Svg.Line(cx, ctx.Y0, cx, ctx.Y1, "#d6dfe9"));
        foreach (var p in c.Points)
            s.Append($"<circle cx=\"{Svg.N(Sx(p.PC1))}\" cy=\"{Svg.N(Sy(p.PC2))}\" r=\"3.6\" fill=\"{Svg.Pal[p.Cluster % Svg.Pal.Length]}\" fill-opacity=\"0.62\"/>");
        // Centroids: cluster-colored X carrying a cluster-colored dashed halo.
        for (int i = 0; i < c.Centroids.Count; i++)
        {
            // Each centroid is drawn from its first two coordinates as a cross with a dashed 13 px
            // halo in its cluster colour.
            var ct = c.Centroids[i]; double px = Sx(ct[0]), py = Sy(ct[1]); string fill = Svg.Pal[i % Svg.Pal.Length];
            s.Append($"<path d=\"M{Svg.N(px - 6)} {Svg.N(py - 6)} L{Svg.N(px + 6)} {Svg.N(py + 6)} M{Svg.N(px + 6)} {Svg.N(py - 6)} L{Svg.N(px - 6)} {Svg.N(py + 6)}\" stroke=\"{fill}\" stroke-width=\"3\" stroke-linecap=\"round\"/>");
            s.Append(Svg.Circle(px, py, 13, "none", fill, 1.4).Replace("/>", " stroke-dasharray=\"3 3\"/>"));
        }
        // The legend has K entries, which match the point colours by index.
        s.Append(FigureRenderer.LegendTopRight(ctx, Enumerable.Range(0, c.K).Select(i => ($"Cluster {i + 1}", Svg.Pal[i % Svg.Pal.Length])).ToList()));
        s.Append(Svg.Text(ctx.X1, cy - 6, "PC1", 10, 400, "#9aa3ad", "end"));
        s.Append(Svg.Text(cx + 6, ctx.Y0 + 10, "PC2", 10, 400, "#9aa3ad", "start"));
        // The caption names the variable count and retained variance only when variables are
        // reported.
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
        "flow-matrix" => FlowMatrix(ctx, d, normalize: false),
        "transition" => FlowMatrix(ctx, d, normalize: true),
        "net-summary" => NetSummary(ctx, d),
        _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet.")
    };

    private static Dictionary<string, int> NodeIndex(NetworkResult d)
    {
        var idx = new Dictionary<string, int>();
        // A node name that appears twice keeps its last index.
        for (int i = 0; i < d.Nodes.Count; i++) idx[d.Nodes[i]] = i;
        return idx;
    }

    // --- Two-column Sankey: source totals -> target totals, paths sized by flow ---
    private static string Sankey(PlotBox ctx, NetworkResult d)
    {
        var left = d.Sources; var right = d.Targets;
        // A Sankey needs sources, targets and a positive total flow.
        if (left.Count == 0 || right.Count == 0 || d.TotalFlow <= 0) return CenterNote(ctx, "No data");
        var ni = NodeIndex(d);
        // Flows are looked up through the node index by name. The source and target lists must
        // name nodes of the matrix.
        double Flow(int si, int tj) => d.Matrix[ni[left[si]]][ni[right[tj]]];
        double[] sourceTot = new double[left.Count], targetTot = new double[right.Count];
        // Node totals are summed from the drawn flows only, so source and target columns stack the
        // same flows.
        for (int i = 0; i < left.Count; i++) for (int j = 0; j < right.Count; j++) { double v = Flow(i, j); sourceTot[i] += v; targetTot[j] += v; }
        double total = Math.Max(1e-9, d.TotalFlow);
        double top = ctx.Y0 + 18, bot = ctx.Y1;
        int maxCount = Math.Max(left.Count, right.Count);
        double nodeGap = 14;
        // The scale in pixels per unit of flow leaves a 14 px gap between nodes in the taller
        // column. For example, 400 px, three nodes and a total of 100 give (400 − 28)/100 = 3.72.
        double scale = (bot - top - nodeGap * (maxCount - 1)) / total;
        // The target column reserves the widest target name plus a gap.
        double targetNameW = 0;
        foreach (var t in right) targetNameW = Math.Max(targetNameW, FigureLayout.TextWidth(t, 11, 600));
        // The target label column is the widest target name plus 8 px, but never more than 30% of
        // the plot width.
        double colW = Math.Min(targetNameW + 8, (ctx.X1 - ctx.X0) * 0.3);
        double bx0 = ctx.X0, bx1 = ctx.X1 - 13 - colW;
        // Both columns are stacked with the same scale, so a flow has the same thickness at both
        // of its ends.
        var sourceStack = StackNodes(sourceTot, scale, nodeGap, top, bot, left.Count);
        var targetStack = StackNodes(targetTot, scale, nodeGap, top, bot, right.Count);
        var s = new StringBuilder();
        for (int i = 0; i < left.Count; i++)
        {
            for (int j = 0; j < right.Count; j++)
            {
                // Only positive flows are drawn. Each one moves both node cursors down by its
                // height, so ribbons stack in target order at a source and in source order at a
                // target.
                double v = Flow(i, j); if (v <= 0) continue;
                double h = v * scale;
                double sy = sourceStack[i].cursor; sourceStack[i].cursor += h;
                double ty = targetStack[j].cursor; targetStack[j].cursor += h;
                // Ribbons run between the inner edges of the 13 px node bars, and both control
                // points sit at the horizontal middle.
                double xs = bx0 + 13, xt = bx1, mid = (xs + xt) / 2;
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
            // Source labels are fitted to the left gutter that ComputeMargins sized from the
            // source names.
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
        // The stack height is the scaled strength plus gaps between nodes. It is centred in the
        // available height.
        double totalH = strengths.Sum() * scale + nodeGap * (count - 1);
        double y = topY + (botY - topY - totalH) / 2;           // centre the node stack
        var result = new (double top, double height, double cursor)[count];
        for (int i = 0; i < count; i++)
        {
            double h = strengths[i] * scale;
            // Each node starts its cursor at its own top, and Sankey moves the cursor down as it
            // lays ribbons.
            result[i] = (y, h, y);   // (top, height, running cursor) - cursor starts at the top; height added per path
            y = y + h + nodeGap;
        }
        return result;
    }

    // <summary>SVG renderer for research-statistics figures, which arrive as already structured data sets, not raw vectors.</summary>
  /// <summary>
  /// Draws each node as an arc sized by its row total. Inside that arc, each node's ribbon ends are
  /// sized by its outgoing flow to each partner.
  /// </summary>
  private static string Chord(PlotBox ctx, NetworkResult d)
  {
    List<string> nodes = d.Nodes;
    int n = nodes.Count;
    // A chord diagram needs nodes and at least one matrix row per node.
    if (n == 0 || d.Matrix.Count < n) { return CenterNote(ctx, "No data"); }
    List<List<double>> m = d.Matrix;
    double cx = (ctx.X0 + ctx.X1) / 2.0;
    double cy = (ctx.Y0 + ctx.Y1) / 2.0;
    // The outer bound limits label width to a third of the plot width, or half of it less 80 px,
    // and is never below 40.
    double outer = Math.Max(40.0, Math.Min((ctx.X1 - ctx.X0) / 3.0, (ctx.X1 - ctx.X0) / 2.0 - 20.0 - SymbolLegendHeight));
    double labelSpace = 0.0;
    foreach (string lab in nodes) { labelSpace = Math.Max(labelSpace, Math.Min(outer, FigureLayout.TextWidth(lab, 12.0, 600))); }
    // The ring radius leaves the widest label plus 20 px on each side and 22 px vertically, and is
    // never below 40. Ribbon ends sit 11 px inside the ring.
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
    // A matrix that sums to zero or less has nothing to draw, so a note is shown instead.
    if (total <= 0.0) { return CenterNote(ctx, "No flows to draw."); }
    const double Gap = 0.05;
    // A gap of 0.05 rad follows each node. With four nodes, 2π − 0.2 rad is shared out in
    // proportion to the row totals.
    double span = (2.0 * Math.PI) - (Gap * n);
    // Arcs start at the top and run with increasing angle. Because y grows downward, they go
    // clockwise on screen.
    double start = -Math.PI / 2.0;
    (double, double)[] arc = new (double, double)[n];
    (double, double)[][] chordSplit = new (double, double)[n][];
    for (int i = 0; i < n; i++)
    {
      double a0 = span * rowTot[i] / total;
      double a1 = start;
      double a2 = start + a0;
      arc[i] = (a1, a2);
      chordSplit[i] = new (double, double)[n];
      double cursor = a1;
      for (int j = 0; j < n; j++)
      {
        // Each node's arc is split among its partners in proportion to its outgoing flows, in node
        // order. A node with a zero total gets zero-width splits.
        double share = rowTot[i] > 0.0 ? a0 * m[i][j] / rowTot[i] : 0.0;
        chordSplit[i][j] = (cursor, cursor + share);
        cursor += share;
      }
      start = a2 + Gap;
    }
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    for (int i = 0; i < n; i++)
    {
      // Each unordered pair is visited once, self-flows included. The ribbon joins i's split
      // toward j with j's split toward i.
      for (int j = i; j < n; j++)
      {
        // A pair with no flow either way draws no ribbon.
        if (m[i][j] == 0.0 && m[j][i] == 0.0) { continue; }
        (double ia, double ib) = chordSplit[i][j];
        (double ja, double jb) = chordSplit[j][i];
        (double x1, double y1) = Polar(ir, ia);
        (double x2, double y2) = Polar(ir, ib);
        (double x3, double y3) = Polar(ir, ja);
        (double x4, double y4) = Polar(ir, jb);
        // The large-arc flag is set when a split spans more than π, so the arc takes the long way
        // round.
        int largeI = ib - ia > Math.PI ? 1 : 0, largeJ = jb - ja > Math.PI ? 1 : 0;
        // The ribbon follows i's split along the inner circle, curves through the centre to j's
        // split, follows that split, and curves back. It is coloured by i.
        sb.Append($"<path d=\"M{N(x1)} {N(y1)} A{N(ir)} {N(ir)} 0 {largeI} 1 {N(x2)} {N(y2)} Q {N(cx)} {N(cy)} {N(x3)} {N(y3)} A{N(ir)} {N(ir)} 0 {largeJ} 1 {N(x4)} {N(y4)} Q {N(cx)} {N(cy)} {N(x1)} {N(y1)} Z\" fill=\"{Pal[i % Pal.Length]}\" fill-opacity=\"0.42\"/>");
      }
    }
    for (int i = 0; i < n; i++)
    {
      (double sweepStart, double sweepEnd) = arc[i];
      (double xA, double yA) = Polar(r, sweepStart);
      (double xB, double yB) = Polar(r, sweepEnd);
      int large = sweepEnd - sweepStart > Math.PI ? 1 : 0;
      // Each node's arc is drawn as a 10 px stroke on the outer radius.
      sb.Append($"<path d=\"M{N(xA)} {N(yA)} A{N(r)} {N(r)} 0 {large} 1 {N(xB)} {N(yB)}\" fill=\"none\" stroke=\"{Pal[i % Pal.Length]}\" stroke-width=\"10\"/>");
      double mid = (sweepStart + sweepEnd) / 2.0;
      (double lx, double ly) = Polar(r + 15.0, mid);
      // Labels on the left are end-anchored, labels on the right start-anchored, and labels near
      // the top or bottom centred.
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
    // The name column takes at most 160 px or 32% of the width, and four equal columns share the
    // rest.
    double nameWidth = Math.Min(160.0, width * 0.32);
    double colWidth = (width - nameWidth) / cols.Length;
    double headerRowHeight = 28.0;
    // Rows are at most 30 px and shrink so all of them fit below the header.
    double rowHeight = Math.Min(30.0, ((ctx.Y1 - (ctx.Y0 + headerRowHeight)) / metrics.Count));
    // The type size is the smaller of the size that fits the row height and the size that fits the
    // widest formatted number plus 20 px into a column.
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
      // Odd rows get a pale band.
      if (i % 2 == 1) { sb.Append(Rect(ctx.X0, y, ctx.X1 - ctx.X0, rowHeight, "#f2f6fb")); }
      NetworkNodeMetric m = metrics[i];
      sb.Append(Text(ctx.X0 + 12.0, y + (rowHeight / 2.0) + 4.0, FigureLayout.Fit(m.Label, nameWidth - 20.0, typeSize, 400), typeSize, 400, "#1f2630", "start"));
      double[] cells = { m.InStrength, m.OutStrength, m.NetFlow, m.PageRank };
      for (int c = 0; c < cols.Length; c++)
      {
        string text = c == 3 ? Fmt(cells[c], 3) : Fmt(cells[c], 0);
        // Net flow is coloured by sign. A positive net flow gets a plus sign, and zero shows no
        // sign.
        string color = c == 2 ? (cells[c] >= 0.0 ? Pal[2] : Pal[1]) : "#5b6573";
        sb.Append(Text(ctx.X0 + nameWidth + (c * colWidth) + colWidth - 10.0, y + (rowHeight / 2.0) + 4.0, (c == 2 && cells[c] > 0.0 ? "+" : "") + text, typeSize, c == 3 ? 600 : 400, color, "end"));
      }
    }
    return sb.ToString();
  }

  private static string FlowMatrix(PlotBox ctx, NetworkResult d, bool normalize)
  {
    List<string> rows = d.Sources;
    List<string> cols = d.Targets;
    if (rows.Count == 0 || cols.Count == 0) { return CenterNote(ctx, "No data"); }
    Dictionary<string, int> ni = NodeIndex(d);
    // A 54 px column at the right holds the row totals.
    double marginX = 54.0;
    double left = ctx.X0;
    double w = ctx.X1 - left - marginX;
    double cw = w / cols.Count;
    // Column headers wrap to at most two lines. The tallest header sets the header height, at 12
    // px per line plus 12 px.
    List<List<string>> wrapped = cols.Select(c => FigureLayout.WrapToWidth(c, cw - 6.0, 10.5, 2, 600)).ToList();
    int headerLines = wrapped.Max(h => h.Count);
    const double HeaderLineHeight = 12.0;
    double headerHeight = 12.0 + (headerLines * HeaderLineHeight);
    double top = ctx.Y0 + headerHeight;
    // The row height shares out what remains, keeping 26 px below the table.
    double rh = (ctx.Y1 - top - CrosstabHeaderRowHeight) / rows.Count;
    double[] rowTot = new double[rows.Count];
    double maxv = 0.0;
    for (int i = 0; i < rows.Count; i++)
    {
      for (int j = 0; j < cols.Count; j++)
      {
        // Row totals and the largest cell are taken from the raw values, before any normalising.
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
        // Header lines are aligned at the bottom, so the last line of every header shares one
        // baseline 8 px above the grid.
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
        // A transition matrix shows each cell as a share of its row, with zero for a row that sums
        // to zero. A flow matrix shades each cell relative to the largest cell.
        double val = normalize ? (rowTot[i] > 0.0 ? raw / rowTot[i] : 0.0) : raw;
        string fill = Seq(normalize ? val : (maxv > 0.0 ? raw / maxv : 0.0));
        sb.Append(Rect(left + (j * cw) + 1.0, top + (i * rh) + 1.0, cw - 2.0, rh - 2.0, fill, 3.0));
        // Zero cells are shaded but left without text.
        if (raw > 0.0)
        {
          string txt = normalize ? Fmt(val * 100.0, 0) + "%" : Fmt(raw, 0);
          // Cell text turns white on dark fills.
          sb.Append(Text(left + (j * cw) + (cw / 2.0), top + (i * rh) + (rh / 2.0) + 4.0, txt, 10.5, 400, IsDarkFill(fill) ? "#fff" : "#1f2630", "middle"));
        }
      }
      sb.Append(Text(left + w + (marginX / 2.0), top + (i * rh) + (rh / 2.0) + 4.0, Fmt(rowTot[i], 0), 10.5, 600, "#9aa3ad", "middle"));
    }
    // The transition caption prefers the test note. Without one, it prints chi-square and the p
    // text.
    string caption = normalize ? $"Row-normalized transition probabilities - {d.TestNote ?? $"chi2 = {Fmt(d.Chi2, 1)}, {FpText(d.P)}"}" : $"{d.FromLabel ?? "Source"} to {d.ToLabel ?? "target"} flows - total {Fmt(d.TotalFlow, 0)}";
    sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2.0, ctx.Y1 + 32.0, caption, 11.0));
    return sb.ToString();

    double Pr(int i, int j)
    {
      // A row or column name missing from the node list reads as zero flow.
      if (!ni.TryGetValue(rows[i], out int r) || !ni.TryGetValue(cols[j], out int c)) { return 0.0; }
      return d.Matrix[r][c];
    }
  }

  private static string NetSummary(PlotBox ctx, NetworkResult d)
  {
    int n = d.Nodes.Count;
    // Edges are links with positive weight. Density counts only those between distinct nodes, over
    // the n(n − 1) ordered pairs. For example, 5 nodes and 8 such links give 8/20 = 0.4.
    int edges = d.Links.Count(l => l.Weight > 0.0);
    int some = d.Links.Count(l => l.Weight > 0.0 && l.From != l.To);
    // With fewer than two nodes the density is NaN, which formats as undefined.
    double den = n > 1 ? (double)some / (n * (n - 1)) : double.NaN;
    NetworkNodeMetric? top = d.Metrics.OrderByDescending(m => m.PageRank).FirstOrDefault();
    (string, double)[] cards = { ("Nodes", n), ("Edges", edges), ("Total flow", d.TotalFlow), ("Density (no self-loops)", den) };
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    const double CardHeight = 70.0;
    const double CardGutter = 12.0;
    const double BelowCardGap = 26.0;
    // Four cards with three 12 px gutters fill the plot width exactly, because the card width is
    // (width − 36)/4.
    double cardWidth = (ctx.X1 - ctx.X0 - FreqRowHeight) / cards.Length;
    for (int i = 0; i < cards.Length; i++)
    {
      double x = ctx.X0 + (i * (cardWidth + CardGutter));
      sb.Append(Rect(x, ctx.Y0, cardWidth, CardHeight, "#eef3f9", 8.0));
      // Density shows three decimals. The other cards are whole numbers.
      sb.Append(Text(x + BubbleMaxRadius, ctx.Y0 + 30.0, i == 3 ? Fmt(cards[i].Item2, 3) : Fmt(cards[i].Item2, 0), 22.0, 800, "#1f2630", "start"));
      sb.Append(Text(x + BubbleMaxRadius, ctx.Y0 + 52.0, cards[i].Item1, 11.0, 600, "#5b6573", "start"));
    }
    double topY = ctx.Y0 + CardHeight + BelowCardGap;
    sb.Append(Text(ctx.X0, topY, "Top flows", 12.0, 700, "#1f2630", "start"));
    if (top != null) { sb.Append(Text(ctx.X1, topY, $"Most central: {top.Label} (PageRank {Fmt(top.PageRank, 3)})", 11.0, 400, "#5b6573", "end")); }
    const double LabelBarGap = 10.0;
    const double FlowsBelowHeading = 22.0;
    const double FlowRowHeight = 26.0;
    // The six heaviest links are listed, with ties broken by source and then target index.
    List<NetworkLink> list = d.Links.OrderByDescending(l => l.Weight).ThenBy(l => l.From).ThenBy(l => l.To).Take(6).ToList();
    double q = list.Count > 0 ? list.Max(l => l.Weight) : 1.0;
    // Bars start 220 px in, with labels fitted before them. They are scaled to the heaviest listed
    // link across the width left after the 60 px gap.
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
    // A non-finite p shows as a dash, and anything below 0.001 shows as "p < 0.001".
    if (!double.IsFinite(p)) { return "p = –"; }
    return p < 0.001 ? "p < 0.001" : "p = " + Fmt(p, 3);
  }

  private string Donut(PlotBox ctx, CubeResult d)
  {
    if (d.Cats.Count == 0) { return CenterNote(ctx, "No data"); }
    List<string> cats = new List<string>();
    List<double> vals = new List<double>();
    double total = 0.0;
    for (int i = 0; i < d.Cats.Count; i++)
    {
      // Only the first cell of each category is used. Categories whose value is missing or not
      // finite are dropped before shares are taken.
      double raw = i < d.Matrix.Count && d.Matrix[i].Count > 0 ? d.Matrix[i][0] : double.NaN;
      if (!double.IsFinite(raw)) { continue; }
      cats.Add(d.Cats[i]);
      vals.Add(raw);
      total += raw;
    }
    if (cats.Count == 0) { return CenterNote(ctx, "No data"); }
    // A zero total is replaced by 1 so the shares stay defined. Every slice then has zero angle.
    if (total == 0.0) { total = 1.0; }
    List<(string, string)> sw = new List<(string, string)>();
    Palette(cats, sw);
    (string legend, double legendSize, int legendRows) = FigureLayout.LegendBlock(sw, ctx.X1 - ctx.X0, LabelSize);
    double lg = (legendRows * 16.0) + 6.0;
    double widest = 0.0;
    // The widest label is measured with "100%" attached, which is the longest a percentage can
    // make it.
    for (int i = 0; i < cats.Count; i++) { widest = Math.Max(widest, FigureLayout.TextWidth($"{cats[i]} 100%", 11.0, 400)); }
    double cx = (ctx.X0 + ctx.X1) / 2.0;
    double cy = ((ctx.Y0 + lg) + ctx.Y1) / 2.0;
    // The radius leaves room for that label on each side and for the legend above, and is never
    // below 30 px. The hole is 58% of it.
    double r = Math.Max(30.0, Math.Min((ctx.X1 - ctx.X0) / 2.0 - widest - 20.0, (ctx.Y1 - ctx.Y0 - lg) / 2.0 - 16.0));
    double ir = r * 0.58;
    // The centre caption is the unit, or the value label when the unit is empty.
    string unit = string.IsNullOrEmpty(d.Unit) ? d.ValueLabel : d.Unit;
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    List<(double, double)> slices = new List<(double, double)>();
    double start = -Math.PI / 2.0;
    for (int i = 0; i < cats.Count; i++)
    {
      double p = vals[i] / total;
      double end = start + (p * Math.PI * 2.0);
      slices.Add(((start + end) / 2.0, p));
      // A slice of the whole circle cannot be drawn as one arc, because its ends coincide. It
      // becomes two full rings with even-odd fill.
      if (p >= 1.0 - 1.0E-9)
      {
        sb.Append($"<path fill-rule=\"evenodd\" d=\"{FullRing(cx, cy, r)} {FullRing(cx, cy, ir)}\" fill=\"{Pal[i % 8]}\"/>");
      }
      else
      {
        // The large-arc flag is set for slices over half the circle, on both the outer and the
        // inner arc.
        int large = p > 0.5 ? 1 : 0;
        double ox1 = cx + (r * Math.Cos(start));
        double oy1 = cy + (r * Math.Sin(start));
        double ox2 = cx + (r * Math.Cos(end));
        double oy2 = cy + (r * Math.Sin(end));
        double ix = cx + (ir * Math.Cos(end));
        double iy = cy + (ir * Math.Sin(end));
        double ix2 = cx + (ir * Math.Cos(start));
        double iy2 = cy + (ir * Math.Sin(start));
        // The slice runs clockwise on the outer arc, then back counter-clockwise on the inner arc.
        sb.Append($"<path d=\"M{N(ox1)} {N(oy1)} A{N(r)} {N(r)} 0 {large} 1 {N(ox2)} {N(oy2)} L{N(ix)} {N(iy)} A{N(ir)} {N(ir)} 0 {large} 0 {N(ix2)} {N(iy2)} Z\" fill=\"{Pal[i % 8]}\"/>");
      }
      start = end;
    }
    double leaderStart = r + 18.0;
    List<int> right = new List<int>();
    List<int> left = new List<int>();
    // Slices whose middle angle points left are labelled on the left, and the others on the right.
    for (int i = 0; i < slices.Count; i++) { (Math.Cos(slices[i].Item1) < 0.0 ? left : right).Add(i); }
    double[] y = new double[slices.Count];
    foreach (List<int> side in new[] { right, left })
    {
      // Each side's wanted label positions are spread out by Repel with 13 px spacing. They are
      // kept between just below the legend and the plot bottom, and returned in input order.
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
      // A leader line is drawn only when a label moved more than 3 px from its natural spot.
      if (Math.Abs(y[i] - py) > 3.0) { sb.Append(Line(cx + ((r + 3.0) * c), cy + ((r + 3.0) * Math.Sin(a)), px - (anchor == "end" ? -3.0 : 3.0), y[i] - 3.0, "#cdd3da", 1.0)); }
      // Percentages are rounded half up. A share of 0.125, for example, shows as 13%.
      int whole = (int)Math.Floor((p * 100.0) + 0.5);
      sb.Append(Text(px, y[i], $"{cats[i]} {whole.ToString(CultureInfo.InvariantCulture)}%", 11.0, 400, "#5b6573", anchor));
    }
    // The centre shows the total of the drawn values at one decimal, with the unit beneath it.
    sb.Append(Text(cx, cy - 4.0, Fmt(total, 1), 22.0, 700, "#1f2630", "middle"));
    sb.Append(Text(cx, cy + BubbleMaxRadius, unit, 11.0, 400, "#9aa3ad", "middle"));
    sb.Append($"<g transform=\"translate({N(ctx.X0)},{N(ctx.Y0 + 10.0)})\">{legend}</g>");
    return sb.ToString();
  }

  private static string FullRing(double cx, double cy, double r)
  {
    string start = $"{N(cx - r)} {N(cy)}";
    string end = $"{N(cx + r)} {N(cy)}";
    string size = $"{N(r)} {N(r)}";
    // A full circle is two half arcs from right to left and back, because a single arc with equal
    // ends would draw nothing.
    return $"M{end} A{size} 0 1 1 {start} A{size} 0 1 1 {end} Z";
  }

  private string Heatmap(PlotBox ctx, HeatResult d)
  {
    // A cell outside the matrix reads as NaN.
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
    // Columns share the full width equally. Rows share the height, less 6 px left above the colour
    // bar.
    double cw = (ctx.X1 - left) / c1;
    const double HeatmapColorbarGap = 6.0;
    double rh = (ctx.Y1 - ctx.Y0 - HeatmapColorbarGap) / r1;
    // The colour range comes from finite cells only. With none it is 0..1, and a flat range is
    // widened by 1.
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
    if (double.IsInfinity(min)) { min = 0.0; max = 1.0; }
    if (max <= min) { max = min + 1.0; }
    string unit = d.ValueLabel;
    System.Text.StringBuilder sb = new System.Text.StringBuilder();
    for (int j = 0; j < c1; j++)
    {
      List<string> hd = FigureLayout.WrapToWidth(d.ColLabels[j], cw - 4.0, 11.0, 2, 400);
      for (int k = 0; k < hd.Count; k++)
      {
        double ty = ctx.Y0 - 6.0 - ((hd.Count - 1 - k) * 13.0);
        sb.Append(Text(left + (j * cw) + (cw / 2.0), ty, hd[k], 11.0, 400, "#5b6573", "middle"));
      }
    }
    // Decimals depend on the largest magnitude: none from 100 up, one from 10 up, two below that.
    // For example, 57.3 gives one decimal.
    double mag = Math.Max(Math.Abs(min), Math.Abs(max));
    int dec = mag >= 100.0 ? 0 : mag >= 10.0 ? 1 : 2;
    for (int i = 0; i < r1; i++)
    {
      sb.Append(Text(ctx.X0 - 8.0, ctx.Y0 + (i * rh) + (rh / 2.0) + 4.0, LeftLabel(ctx, d.RowLabels[i], 400), LabelSize, 400, "#5b6573", "end"));
      for (int j = 0; j < c1; j++)
      {
        double v = At(i, j);
        // Finite cells are shaded by their fraction of the range. Non-finite cells pass NaN to
        // Svg.Seq.
        string fill = Seq(double.IsFinite(v) ? (v - min) / (max - min) : double.NaN);
        sb.Append(Rect(left + (j * cw) + 2.0, ctx.Y0 + (i * rh) + 2.0, cw - 4.0, rh - 4.0, fill, 3.0));
        string s = Fmt(v, dec);
        // A value is printed only when rows are at least 14 px tall and the text fits in the cell
        // less 8 px.
        if (rh >= BubbleMaxRadius && FigureLayout.TextWidth(s, 12.0, 600) <= cw - 8.0) { sb.Append(Text(left + (j * cw) + (cw / 2.0), ctx.Y0 + (i * rh) + (rh / 2.0) + 4.0, s, 12.0, 600, IsDarkFill(fill) ? "#fff" : "#1f2630", "middle")); }
      }
    }
    double rampX = left;
    // The 140 px ramp sits 22 px below the plot, with min, unit and max beneath it.
    double rampY = ctx.Y1 + 22.0;
    const int RampWidth = 140;
    for (int i = 0; i < RampWidth; i++) { sb.Append(Line(rampX + i, rampY, rampX + i, rampY + 8.0, Seq(i / (double)RampWidth), 1.0)); }
    sb.Append(Text(rampX, rampY + 22.0, Fmt(min, 0), 10.0, 400, "#9aa3ad", "start"));
    sb.Append(Text(rampX + RampWidth, rampY + 22.0, Fmt(max, 0), 10.0, 400, "#9aa3ad", "end"));
    sb.Append(Text(rampX + (RampWidth / 2.0), rampY + 22.0, unit, 10.0, 400, "#9aa3ad", "middle"));
    return sb.ToString();
  }

    // <summary>
    // Renders figures to SVG.
    // </summary>
    /// <summary>
    /// Draws a cross-tab as a table: nested column-category headers, nested row-category cells, one
    /// value per leaf cell, then an "All" column of row totals and an "All" row of column totals
    /// with the grand total in the corner.
    /// </summary>
    private string Crosstab(PlotBox ctx, CrosstabResult d)
    {
        // Builds the leaf paths as a Cartesian product, with the first dimension outermost. For
        // example, Sex [M, F] × Year [2020, 2021] gives M/2020, M/2021, F/2020, F/2021.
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

        // The key joins a path's first level + 1 parts with '|'. Neighbouring leaves with equal
        // keys share one merged header at that level.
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

        // A cell outside the value grid reads as NaN.
        double Val(int r, int c)
        {
            if (r < 0 || r >= d.Values.Count) return double.NaN;
            var row = d.Values[r];
            return c < 0 || c >= row.Count ? double.NaN : row[c];
        }

        // An unavailable margin shows a dash instead of a misleading zero.
        string Margin(double v, bool available) => available ? Svg.Fmt(v, DecimalsFor(d.MeasureLabel)) : "–";

        if (d.Values.Count == 0) return CenterNote(ctx, "No data");

        var rows = Product(d.RowDims);
        var cols = Product(d.ColDims);
        // Totals are shown only when their count matches the leaf rows or columns. Otherwise every
        // margin in that direction shows a dash.
        var showRt = d.RowTotals.Count == rows.Count;
        var showCt = d.ColTotals.Count == cols.Count;
        var hLevels = Math.Max(d.ColDims.Count, 1);
        var vLevels = Math.Max(d.RowDims.Count, 1);
        var x0 = ctx.X0;
        var x1 = ctx.X1;
        var y0 = ctx.Y0;
        var y1 = ctx.Y1;
        var totalW = x1 - x0;
        // The row header takes at least 120 px, or what its labels need, but never more than 46%
        // of the width. Its columns split that width evenly.
        var rowHead = Math.Min(totalW * 0.46, Math.Max(120, CrosstabRowHeaderNeed(d)));
        var vColW = rowHead / vLevels;
        var times = cols.Count;
        // The data width is split among the leaf columns plus the "All" column.
        var denom = times + 1;
        var dataW = totalW - rowHead;
        var colW_ = dataW / denom;

        // Column level rows grow when a category name has to wrap onto two lines.
        var headerWraps = HeadersWrap(CrosstabHeaders(d), colW_, 11);
        var headerLevelHeight = headerWraps ? CrosstabWrappedHeaderRowHeight : CrosstabHeaderRowHeight;
        var headerHeight = hLevels * headerLevelHeight;
        var dy0 = y0 + headerHeight;
        var dAvail = y1 - dy0;
        // Rows are at most 30 px, and room is kept for the total row.
        var rowH = Math.Min(30, dAvail / (Math.Max(rows.Count, 1) + 1));
        var total = rows.Count + 1;

        // The body type is the smaller of the size that fits the row height and the size that fits
        // the widest formatted cell into a column.
        var bodyType = Math.Min(RowTypeSize(rowH, 11), FitTypeSize(11, Widest(CrosstabCells(d, DecimalsFor(d.MeasureLabel)), 11, 600) + 20, colW_));

        var sb = new StringBuilder();

        var bottom = dy0 + total * rowH;
        // The clip group opened here is closed by the bare </g> after the grid lines. The outer
        // border is drawn outside it so its rounded corners are not clipped.
        sb.Append(Svg.ClipBegin(x0, y0, totalW, bottom - y0, 4));
        sb.Append(Svg.Rect(x0, y0, totalW, headerHeight, "#dde5ee"));

        // Column variable levels.
        for (int r = 0; r < d.ColDims.Count; r++)
        {
            // At each column level, runs of leaves sharing a key become one cell spanning their
            // columns. Its label is wrapped to the spanned width.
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
                var hlines = FigureLayout.WrapToWidth(cols[ri][r], w - 8, 11, headerWraps ? 2 : 1, 600);
                // Wrapped lines are centred vertically in the header cell, 13 px apart.
                var yh0 = y + headerLevelHeight / 2 + 4 - (hlines.Count - 1) * 13.0 / 2;
                for (int i = 0; i < hlines.Count; i++)
                    sb.Append(Svg.Text(x + w / 2, yh0 + i * 13, hlines[i], 11, 600, "#1f2630", "middle"));
                ri = rj;
            }
        }
        // Without column dimensions, the only data column is headed by the measure name.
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
            // Each row-dimension column is headed by its dimension's name, placed at the bottom of
            // the header.
            var name = r < d.RowDims.Count ? d.RowDims[r].Name : "";
            sb.Append(Svg.Text(x + 9, y0 + headerHeight - 8, FigureLayout.Fit(name, vColW - BubbleMaxRadius, 10.5, 600), 10.5, 600, "#5b6573", "start"));
        }

        // Body band fill / top borders, row cells, value cells, grand-total row and column.
        for (int r = 0; r < rows.Count; r++)
        {
            // Odd body rows get a band across the data columns only, and each row gets a top rule.
            var y = dy0 + (double)r * rowH;
            if (r % 2 == 1) sb.Append(Svg.Rect(x0 + rowHead, y, dataW, rowH, "#e2e8f0"));
            sb.Append(Svg.Line(x0 + rowHead, y, x1, y, "#d6dfe9"));
        }

        // Each row level merges runs of leaves that share a key, as the column headers do. The
        // outer level is shaded and bold when the rows are nested.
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
                if (d.RowDims.Count > 1 && r == 0) sb.Append(Svg.Rect(x, y, vColW, h, "#dde5ee"));
                sb.Append(StrokeRect(x, y, vColW, h, "none", "#d6dfe9"));
                var bold = r == 0 && d.RowDims.Count > 1;
                sb.Append(Svg.Text(x + 9, y + h / 2 + 4, FigureLayout.Fit(rows[ri][r], vColW - BubbleMaxRadius, bodyType, bold ? 600 : 400), bodyType, bold ? 600 : 400, bold ? "#1f2630" : "#5b6573", "start"));
                ri = rj;
            }
        }
        // Without row dimensions, the single row is labelled "All".
        if (d.RowDims.Count == 0)
            sb.Append(Svg.Text(x0 + 9, dy0 + rowH / 2 + 4, "All", bodyType, 600, "#5b6573", "start"));

        for (int r = 0; r < rows.Count; r++)
        {
            var y = dy0 + (double)r * rowH;
            for (int c = 0; c < cols.Count; c++)
            {
                var v = Val(r, c);
                // Values are right-aligned 10 px inside each cell, using the measure's decimals.
                sb.Append(Svg.Text(x0 + rowHead + (double)c * colW_ + colW_ - 10, y + rowH / 2 + 4, Svg.Fmt(v, DecimalsFor(d.MeasureLabel)), bodyType, 400, "#5b6573", "end"));
            }
            sb.Append(Svg.Rect(tx, y, colW_, rowH, "rgba(15,108,189,0.04)"));
            // Row totals sit in a lightly tinted "All" cell.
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
        sb.Append(Svg.Text(tx + colW_ - 10, gy + rowH / 2 + 4, Margin(d.GrandTotal, showRt && showCt), bodyType, 600, Svg.Pal[0], "end"));

        var yEnd = gy + rowH;

        // Full grid lines across the whole table.
        for (int i = 0; i <= denom; i++)
            sb.Append(Svg.Line(x0 + rowHead + i * colW_, y0, x0 + rowHead + i * colW_, yEnd, "#d6dfe9"));
        // Rules divide the row-header columns. The last one, at the data edge, is darker.
        for (int r = 0; r <= vLevels; r++)
        {
            var col = r == vLevels ? "#cdd3da" : "#d6dfe9";
            sb.Append(Svg.Line(x0 + r * vColW, y0, x0 + r * vColW, yEnd, col));
        }
        sb.Append(Svg.Line(x0, dy0, x1, dy0, "#cdd3da"));
        sb.Append("</g>");

        // The rounded outline is drawn after the clip closes, so its border sits above every cell.
        sb.Append("<rect x=\"").Append(Svg.N(x0)).Append("\" y=\"").Append(Svg.N(y0)).Append("\" width=\"").Append(Svg.N(totalW)).Append("\" height=\"").Append(Svg.N(yEnd - y0)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");


        return sb.ToString();
    }

    private string Scatter(PlotBox ctx, string type, ScatterResult d)
    {
        if (d.Points.Count == 0) return CenterNote(ctx, "No data");
        var bubble = type == "bubble";
        var sb = new StringBuilder();

        // Extents come from every point. Sizes count only where given, and the largest sets the
        // bubble scale.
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
        // Each axis is padded 8% of its span, or 1 when the span is zero. For example, x from 10
        // to 20 becomes 9.2 to 20.8.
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

        // Ticks are chosen within the padded ranges, which keeps them inside the plot.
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
        // The y-axis title is rotated about a point 42 px left of the plot, at its vertical
        // middle.
        var yAxisX = ctx.X0 - 42;
        var yAxisY = (ctx.Y0 + ctx.Y1) / 2;
        sb.Append("<text x=\"").Append(Svg.N(yAxisX)).Append("\" y=\"").Append(Svg.N(yAxisY)).Append("\" font-family=\"").Append("'Source Sans 3', system-ui, sans-serif").Append("\" font-size=\"11.5\" fill=\"").Append("#5b6573").Append("\" text-anchor=\"middle\" transform=\"rotate(-90 ").Append(Svg.N(yAxisX)).Append(' ').Append(Svg.N(yAxisY)).Append(")\">").Append(Svg.Esc(d.YLabel)).Append("</text>");

        // Groups are listed in order of first appearance. Colours and legend follow that order, as
        // ScatterGroups does for the legend sizing.
        var groups = new List<string>();
        foreach (var p in d.Points)
            if (p.Group != null && !groups.Contains(p.Group)) groups.Add(p.Group);

        if (d.Fit != null)
        {
            var slope = d.Fit.Slope;
            var intercept = d.Fit.Intercept;
            // The fit line is drawn across the padded x range from the intercept and slope, and R²
            // is printed at the top left.
            sb.Append(Svg.Line(cx_(xmin), cy_(intercept + slope * xmin), cx_(xmax), cy_(intercept + slope * xmax), "#1f2630", 1.6, "5 4"));
            sb.Append(Svg.Text(ctx.X0 + 6, ctx.Y0 + 12, "R2 = " + Sgn(d.Fit.R2, 3), 11, 600, "#1f2630", "start"));
        }

        var sizeMax_ = sizeMax > 0 ? sizeMax : 1;
        // A bubble's radius is 4 plus 16 times the square root of its size over the largest size.
        // The largest gives 20 px and a quarter of it 12 px.
        double Radius(double v) => 4 + Math.Sqrt(v / sizeMax_) * 16;

        foreach (var p in d.Points)
        {
            // A point with no group takes the first colour.
            var index = p.Group != null ? groups.IndexOf(p.Group) : 0;
            if (index < 0) index = 0;
            var col = Svg.Pal[index % 8];
            // A bubble without a size is drawn at 3 px. Plain scatter points are 4.2 px.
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
            // The size legend stands against the right edge, below the group legend band.
            var sizeLegendW = CrosstabWrappedHeaderRowHeight + FigureLayout.TextWidth(Svg.Fmt(sizeMax_), 10, 400) + 4;
            sb.Append(SizeLegend(ctx.X1 - sizeLegendW, ctx.Y0 + 28 + 22, d.SizeLabel ?? "Size", SizeLegendEntries(sizeMax_, Radius)));
        }

        return sb.ToString();
    }

    // ===== Pairwise correlation matrix =====
    private string CorrMatrix(PlotBox ctx, MultiVarResult d)
    {
        int k = d.Labels.Count;
        if (k == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        double left = ctx.X0;                            // small label sits at the left margin
        // The matrix starts 72 px down, leaving room for the rotated column labels.
        double y0 = ctx.Y0 + 72;
        // The matrix is square, with its side bounded by the width and by the height minus the
        // footer.
        double side = Math.Min(ctx.X1 - left, ctx.Y1 - AnovaCardHeight - y0);   // square matrix leaving the footer its room
        double c = side / k;

        for (int j = 0; j < k; j++)
        {
            double x = left + j * c + c / 2;
            double y = y0 - 9;
            // Column labels are rotated −40° about their anchor, just above each column's centre,
            // and fitted to 96 px.
            s.Append("<text x=\"").Append(Svg.N(x)).Append("\" y=\"").Append(Svg.N(y)).Append("\" font-family=\"").Append(Svg.Font).Append("\" font-size=\"10.5\" font-weight=\"600\" fill=\"").Append(Svg.Sub).Append("\" text-anchor=\"start\" transform=\"rotate(-40 ").Append(Svg.N(x)).Append(' ').Append(Svg.N(y)).Append(")\">")
                .Append(Svg.Esc(FigureLayout.Fit(d.Labels[j], 96, 10.5, 600))).Append("</text>");
        }

        // Wider entries earn a second line so the Pearson value isn't clipped.
        double valueSz = Math.Min(13.0, c * 0.28);
        double subSz = Math.Min(11.0, c * 0.22);
        // Stars are shown only when cells are at least 34 px.
        bool starsFit = c >= AnovaRowHeight;
        for (int i = 0; i < k; i++)
        {
            double y = y0 + i * c;
            s.Append(Svg.Text(left - 8, y + c / 2 + 4, LeftLabel(ctx, d.Labels[i], 600), 11, 600, Svg.Sub, "end"));
            for (int j = 0; j < k; j++)
            {
                double x = left + j * c;
                // The diagonal is always 1. Off-diagonal cells read the matrix.
                double r = i == j ? 1 : d.R[i][j];
                string fill = Div(r);
                bool dark = Svg.IsDarkFill(fill);
                s.Append(Svg.Rect(x + 1.5, y + 1.5, c - 3, c - 3, fill, 4));
                string stars = i != j && starsFit ? Stars(d.P[i][j]) : "";
                // When stars follow, the value moves up so the two lines fit the cell.
                double valueY = y + c / 2 + (stars.Length > 0 ? -1 : valueSz * 0.35);
                s.Append(Svg.Text(x + c / 2, valueY, i == j ? "1.00" : Sgn(r, 2), valueSz, 600, dark ? "#fff" : "#1f2630", "middle"));
                if (stars.Length > 0)
                    s.Append(Svg.Text(x + c / 2, y + c / 2 + subSz + 2, stars, subSz, 600, dark ? "rgba(255,255,255,.9)" : Svg.Sub, "middle"));
            }
        }

        // The legend runs 168 px from −1 to just below +1, 26 px below the matrix.
        double legY = y0 + side + CrosstabHeaderRowHeight;
        double barX = left;
        int barN = 168;
        for (int i = 0; i < barN; i++)
        {
            double r = -1 + 2.0 * i / barN;
            s.Append(Svg.Line(barX + i, legY, barX + i, legY + 8, Div(r), 1.0, null));
        }
        s.Append(Svg.Text(barX, legY + 21, "-1", 10, 400, Svg.Faint, "start"));
        s.Append(Svg.Text(barX + barN, legY + 21, "+1", 10, 400, Svg.Faint, "end"));
        s.Append(Svg.Text(barX + barN / 2, legY + 21, "Pearson r", 10, 400, Svg.Faint, "middle"));
        s.Append(Svg.Text(ctx.X1, legY + 21, "* p<.05    ** p<.01    *** p<.001    (n=" + Svg.Int(d.N) + ")", 10.5, 400, Svg.Faint, "end"));
        return s.ToString();
    }

    // ===== Scatter matrix =====
    private string Splom(PlotBox ctx, MultiVarResult d)
    {
        // At most four variables are shown, and never more than there are columns.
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
            // Each variable's range is taken from its column. An empty column uses 0..1.
            foreach (double v in col) { if (v < lo) lo = v; if (v > hi) hi = v; }
            if (double.IsInfinity(lo)) { lo = 0; hi = 1; }
            range.Add(new[] { lo, hi });
        }

        // The grid is square and centred horizontally in the plot box.
        double side = Math.Min(ctx.X1 - ctx.X0, ctx.Y1 - ctx.Y0);
        double c = side / k;
        double left = ctx.X0 + (ctx.X1 - ctx.X0 - side) / 2;
        double top = ctx.Y0;

        for (int i = 0; i < k; i++)
        {
            for (int j = 0; j < k; j++)
            {
                double x = left + j * c, y = top + i * c;
                s.Append("<rect x=\"").Append(Svg.N(x + 1.5)).Append("\" y=\"").Append(Svg.N(y + 1.5)).Append("\" width=\"").Append(Svg.N(c - 3)).Append("\" height=\"").Append(Svg.N(c - 3)).Append("\" fill=\"#fff\" stroke=\"").Append(Svg.Grid).Append("\" stroke-width=\"1\" rx=\"3\"/>");
                // Diagonal cells name the variable, wrapped to at most three lines and centred.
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
                    int n2 = Math.Min(cvx.Count, cvy.Count);
                    for (int q = 0; q < n2; q++)
                    {
                        // A variable with no spread puts every point at the middle of the cell.
                        double px = x + pad + (dx == 0 ? .5 : (cvx[q] - rx[0]) / dx) * (c - 2 * pad);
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
        s.Append(Svg.Text(left, top + side + 18, "Lower: scatter   -   Upper: Pearson r   -   n=" + Svg.Int(d.N), 10.5, 400, Svg.Faint, "start"));
        return s.ToString();
    }

    // ===== Multiple regression: coefficient table =====
    private string RegressionTable(PlotBox ctx, RegressionResult d)
    {
        int nt = d.Terms.Count;
        if (nt == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        double left = ctx.X0, right = ctx.X1, w = right - left, y0 = ctx.Y0;
        // The model is written as the dependent variable followed by its predictors, fitted to the
        // width.
        string eq = FigureLayout.Fit(d.DepLabel + "  ~  " + string.Join("  +  ", d.PredLabels), w, 12, 600);
        s.Append(Svg.Text(left, y0 + 4, eq, 12, 600, Svg.Sub, "start"));

        double top = y0 + 22;
        double nameW = w * 0.4;
        double dataStart = 30;
        // The name column is 40% of the width. Four equal data columns share the rest after 30 px.
        double dataW = (w - nameW - dataStart) / 4;
        double hdr = 30;
        // Rows are between 16 and 33 px and leave 96 px for the model-fit band.
        double cav = Math.Clamp((ctx.Y1 - (top + hdr) - 96) / nt, 16, RegressionRowHeight);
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
            s.Append(Svg.Line(left, ry, right, ry, Svg.Grid, 1, null));
            // The first term is drawn in a muted italic. Names are fitted to the name column.
            s.Append(Svg.Text(left + 12, ry + cav / 2 + 4, FigureLayout.Fit(t.Name, nameW - 20, rsz + .5, 400), rsz + .5, 400, i == 0 ? Svg.Sub : "#1f2630", "start", i == 0 ? "italic" : null));
            string[] cv = new[] { Sgn(t.B, 3), Sgn(t.Se, 3), Sgn(t.T, 2), Fpfmt(t.P) };
            for (int j = 0; j < 4; j++)
                s.Append(Svg.Text(left + nameW + j * dataW + dataW - 10, ry + cav / 2 + 4, cv[j], rsz, j == 0 ? 600 : 400, j == 0 ? "#1f2630" : Svg.Sub, "end"));
            string st = Stars(t.P);
            // Stars sit at the far right edge, in the accent colour.
            if (st.Length > 0) s.Append(Svg.Text(right - 6, ry + cav / 2 + 4, st, rsz + .5, 600, Svg.Pal[0], "end"));
        }
        double byRow = top + hdr + nt * cav;
        s.Append(Svg.Line(left, top + hdr, right, top + hdr, "#cdd3da", 1, null));
        // The clip group is closed before the outline, so the rounded border is drawn whole.
        s.Append("</g>");
        s.Append("<rect x=\"").Append(Svg.N(left)).Append("\" y=\"").Append(Svg.N(top)).Append("\" width=\"").Append(Svg.N(w)).Append("\" height=\"").Append(Svg.N(byRow - top)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");

        double mfTop = byRow + CrosstabHeaderRowHeight;
        s.Append(Svg.Text(left, mfTop - 7, "MODEL FIT", 9.5, 800, "#9aa3ad", "start", null, 0.7));
        int p = d.PredLabels.Count;
        // Residual degrees of freedom are N − p − 1. For example, 500 observations and 3
        // predictors give 496.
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
            // Fit cards split the width equally. Every card but the first is inset 4 px on both
            // sides.
            s.Append(Svg.Rect(cx + (i != 0 ? 4 : 0), mfTop, cw - (i != 0 ? 8 : 4), AnovaCardHeight, Svg.BandFill2, 6));
            s.Append(Svg.Text(cx + cw / 2, mfTop + 20, cells[i].V, 15, 700, "#1f2630", "middle"));
            s.Append(Svg.Text(cx + cw / 2, mfTop + FreqRowHeight, cells[i].L, 10, 400, Svg.Faint, "middle"));
        }
        s.Append(Svg.Text(right, mfTop + 64, "Significance: * p<.05   ** p<.01   *** p<.001", 10.5, 400, Svg.Faint, "end"));
        return s.ToString();
    }

    // ===== Multiple regression: standardized coefficients with 95% CIs =====
    private string Forest(PlotBox ctx, RegressionResult d)
    {
        var tms = ForestTerms(d);
        if (tms.Count == 0) return CenterNote(ctx, "No data");
        var s = new StringBuilder();
        // The range starts at 0, so zero is always inside, and widens to every CI end, padded 18%
        // each side.
        double lo = 0, hi = 0;
        foreach (var t in tms) { if (t.CiLo < lo) lo = t.CiLo; if (t.CiHi > hi) hi = t.CiHi; }
        double pad = (hi - lo) * 0.18;
        lo -= pad; hi += pad;
        if (hi <= lo) hi = lo + 1;

        double left = ctx.X0, right = ctx.X1, y0 = ctx.Y0;
        s.Append(Svg.Text(left, y0 + 2, FigureLayout.Fit("Standardized OLS - " + d.DepLabel + "   -   beta with 95% CI", right - left, LabelSize, 600), LabelSize, 600, Svg.Sub, "start"));

        // A 168 px gutter at the right holds the readouts.
        const double menuW = 168;               // right gutter for the inline beta [CI] readouts
        double px0 = left, px1 = right - menuW;
        double Sx(double v) => px0 + (v - lo) / (hi - lo) * (px1 - px0);

        double top = y0 + 30;
        double plotH = ctx.Y1 - 40 - top;
        foreach (double tk in Svg.TicksWithin(lo, hi, 5))
        {
            double x = Sx(tk);
            s.Append(Svg.Line(x, top, x, top + plotH, Svg.Grid, 1, null));
            s.Append(Svg.Text(x, top + plotH + 16, Sgn(tk, 2), 10.5, 400, Svg.Faint, "middle"));
        }
        s.Append(Svg.Line(Sx(0), top, Sx(0), top + plotH, "#cdd3da", 1.4, null));

        double rowH = plotH / tms.Count;
        for (int i = 0; i < tms.Count; i++)
        {
            var t = tms[i];
            double y = top + i * rowH + rowH / 2;
            // A term is highlighted only when its interval lies entirely on one side of zero.
            string col = t.CiLo > 0 || t.CiHi < 0 ? Svg.Pal[0] : Svg.Faint;   // significant bars pop
            s.Append(Svg.Text(left - 8, y + 4, LeftLabel(ctx, t.Name, 600), LabelSize, 600, "#1f2630", "end"));
            s.Append(Svg.Line(Sx(t.CiLo), y, Sx(t.CiHi), y, col, 2.2, null));
            s.Append(Svg.Line(Sx(t.CiLo), y - 5, Sx(t.CiLo), y + 5, col, 2.0, null));
            s.Append(Svg.Line(Sx(t.CiHi), y - 5, Sx(t.CiHi), y + 5, col, 2.0, null));
            s.Append(Svg.Circle(Sx(t.BetaStd), y, 5.5, col, null, 1.0));
            string st = Stars(t.P);
            // The readout gives beta, its interval and any stars.
            string readout = Sgn(t.BetaStd, 2) + " [" + Sgn(t.CiLo, 2) + ", " + Sgn(t.CiHi, 2) + "]" + (st.Length > 0 ? " " + st : "");
            s.Append(Svg.Text(px1 + 12, y + 4, readout, 10.5, 400, Svg.Sub, "start"));
        }
        s.Append(Svg.Text(px1 + 12, top - 8, "beta  [95% CI]", 9.5, 700, Svg.Faint, "start"));
        s.Append(Svg.Text(left, ctx.Y1 - 2, "CI excluding 0 => significant   -   * p<.05  ** p<.01  *** p<.001", 10.5, 400, Svg.Faint, "start"));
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
        // Row and column totals are summed from the observed counts.
        for (int i = 0; i < nr; i++) for (int j2 = 0; j2 < nc; j2++) { double v = d.Observed[i][j2]; rowTot[i] += v; colTot[j2] += v; }

        double left = ctx.X0, right = ctx.X1, w = right - left;
        // The row header takes at most 116 px or 20% of the width. The remaining columns hold each
        // category plus a total.
        double rowsHdrW = Math.Min(116, w * .2);
        int nCol = nc + 1;
        double colW = (w - rowsHdrW) / nCol;
        var headLines = d.ColLabels.Select(c => FigureLayout.WrapToWidth(c, colW - 6, 11, 2, 600)).ToList();
        // If any header wraps, the header band grows from 30 to 44 px.
        double headLineH = headLines.Max(h => h.Count) > 1 ? 44 : 30;
        double y0 = ctx.Y0;
        double top = y0 + headLineH;

        double dataHdr = 40;
        // Rows are at most 40 px and leave room for the total row and the result line.
        double cav = Math.Min(40, (ctx.Y1 - dataHdr - top) / (nr + 1));
        // Rows of 32 px or more also show the expected count under the observed one.
        bool pair = cav >= 32;
        string Count(double v) => ChiCount(v);
        // The cell type fits both the row height and the widest count.
        double cellSz = Math.Min(RowTypeSize(cav, LabelSize), FitTypeSize(LabelSize, Widest(ChiSquareCells(d), 13, 400) + BubbleMaxRadius, colW));
        s.Append(Svg.ClipBegin(left, y0, w, headLineH + (nr + 1) * cav, Svg.Radius));
        s.Append(Svg.Rect(left, y0, w, headLineH, "#dde5ee", null));
        s.Append(Svg.Text(left + 11, y0 + headLineH / 2 + 4, FigureLayout.Fit(d.RowVar, rowsHdrW - 16, 10.5, 600), 10.5, 600, Svg.Sub, "start"));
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
            s.Append(Svg.Line(left, y, right, y, Svg.Grid, 1, null));
            s.Append(Svg.Text(left + 11, y + cav / 2 + 4, FigureLayout.Fit(d.RowLabels[i], rowsHdrW - 16, cellSz, 400), cellSz, 400, "#1f2630", "start"));
            for (int j = 0; j < nc; j++)
            {
                double cx = left + rowsHdrW + j * colW;
                double obs = d.Observed[i][j], exp = d.Expected[i][j];
                // The shading is the standardized residual divided by 3, so ±3 saturates. For
                // example, observed 30 against expected 20 gives 10/4.47 ≈ 2.24, shaded at 0.75. A
                // zero expected count gives no shading.
                double std = exp > 0 ? (obs - exp) / Math.Sqrt(exp) : 0;
                string fill = Div(std / 3);
                bool dark = Svg.IsDarkFill(fill);
                s.Append(Svg.Rect(cx + 1.5, y + 1.5, colW - 3, cav - 3, fill, 3));
                string countTxt = Count(obs);
                // The count is drawn 1.5 px larger unless that would overflow the cell. Then it is
                // drawn 1 px smaller than the base size.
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
        s.Append(Svg.Text(left + 11, totY + cav / 2 + 4, "Total", cellSz, 600, Svg.Sub, "start"));
        for (int j = 0; j < nc; j++)
            s.Append(Svg.Text(left + rowsHdrW + j * colW + colW / 2, totY + cav / 2 + 4, Count(colTot[j]), cellSz + .5, 600, "#1f2630", "middle"));
        s.Append(Svg.Text(left + rowsHdrW + nc * colW + colW / 2, totY + cav / 2 + 4, Count(d.N), cellSz + 1, 600, Svg.Pal[0], "middle"));

        for (int j = 0; j <= nCol; j++)
        {
            var x = left + rowsHdrW + j * colW;
            s.Append(Svg.Line(x, y0, x, totY + cav, Svg.Grid, 1, null));
        }
        s.Append(Svg.Line(left + rowsHdrW, y0, left + rowsHdrW, totY + cav, "#cdd3da", 1, null));
        s.Append(Svg.Line(left, totY, right, totY, "#cdd3da", 1, null));
        s.Append(Svg.Line(left, top, right, top, "#cdd3da", 1, null));
        s.Append("</g>");
        s.Append("<rect x=\"").Append(Svg.N(left)).Append("\" y=\"").Append(Svg.N(y0)).Append("\" width=\"").Append(Svg.N(w)).Append("\" height=\"").Append(Svg.N(totY + cav - y0)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");
        double bot = totY + cav + CrosstabHeaderRowHeight;
        // A test note replaces the computed result line when one is given.
        if (d.TestNote != null)
            s.Append(Svg.Text(left, bot, FigureLayout.Fit(d.TestNote, w * .7, LabelSize, 600), LabelSize, 600, Svg.Sub, "start"));
        else
        {
            string st = Stars(d.P);
            string res = "chi-square = " + Svg.Fmt(d.Chi2, 2) + ", df = " + Svg.Int(d.Df) + ", N = " + Count(d.N) + ", p = " + Fpfmt(d.P) + (st.Length > 0 ? "  " + st : "");
            s.Append(Svg.Text(left, bot, res, 12, 600, "#1f2630", "start"));
        }
        s.Append(Svg.Text(right, bot, "shading = standardized residual", 10.5, 400, Svg.Faint, "end"));
        return s.ToString();
    }

    // ===== Group summary statistics =====
    private string SummaryStats(PlotBox ctx, SummaryResult d)
    {
        if (d.Groups.Count == 0) return CenterNote(ctx, "No data");
        string ml = d.MeasureLabel;
        string gl = string.IsNullOrEmpty(d.GroupLabel) ? "Group" : d.GroupLabel;
        // The eight statistic columns, with their decimals and the bold mean, must line up
        // one-to-one with SummaryColumns and SummaryHeads.
        var stats = new (string Label, Func<SummaryGroup, double> F, int Dp, bool Bold)[] {
            ("n", g => g.N, 0, false), ("Mean", g => g.Mean, 2, true), ("SD", g => g.Sd, 2, false),
            ("Median", g => g.Median, 2, false), ("Q1", g => g.Q1, 2, false), ("Q3", g => g.Q3, 2, false),
            ("Min", g => g.Min, 1, false), ("Max", g => g.Max, 1, false)
        };
        double left = ctx.X0, right = ctx.X1, w = right - left, y0 = ctx.Y0;
        var s = new StringBuilder();
        string capLine = "Measure: " + ml + "   -   grouped by " + gl + (d.Weighted ? "   -   weighted (n counts rows)" : "");
        s.Append(Svg.Text(left, y0 + 2, FigureLayout.Fit(capLine, w, LabelSize, 600), LabelSize, 600, Svg.Sub, "start"));

        double top = y0 + 24;
        // The name column takes at most 120 px or 18% of the width. Rows are at most 30 px.
        double nameW = Math.Min(120, w * .18);
        double hdrH = 30;
        int ng = d.Groups.Count;
        double rowsAvailable = ctx.Y1 - (top + hdrH);
        double choice = Math.Min(30, rowsAvailable / ng);           // data-row choice
        // Stat columns are sized to their own widest content: a small spread stays
        // small instead of inheriting fixed secondary-region space.
        var summaryCells = SummaryColumns(d);
        // Each stat column gets the width its widest value or header needs. LayColumns shrinks all
        // of them evenly when they exceed the room.
        var layout = LayColumns(ColumnNeeds(summaryCells, SummaryHeads, LabelSize, 20), left + nameW, w - nameW);
        double[] x = layout.Item1;
        // The type shrinks with the column scale, but not below 7 px, and never exceeds what the
        // row height allows.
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
            s.Append(Svg.Line(left, y, right, y, Svg.Grid, 1, null));
            s.Append(Svg.Text(left + 12, y + choice / 2 + 4, FigureLayout.Fit(g.Label, nameW - 16, ptSz, 400), ptSz, 400, "#1f2630", "start"));
            for (int k = 0; k < stats.Length; k++)
            {
                double v = stats[k].F(g);
                s.Append(Svg.Text(x[k] - 10, y + choice / 2 + 4, Sgn(v, stats[k].Dp), ptSz, stats[k].Bold ? 600 : 400, stats[k].Bold ? "#1f2630" : Svg.Sub, "end"));
            }
        }
        double bottom = top + hdrH + ng * choice;
        s.Append(Svg.Line(left, top + hdrH, right, top + hdrH, "#cdd3da", 1, null));
        s.Append(Svg.Line(left, bottom - choice, right, bottom - choice, "#cdd3da", 1, null));
        s.Append(Svg.Line(left + nameW, top, left + nameW, bottom, Svg.Grid, 1, null));
        s.Append("</g>");
        s.Append("<rect x=\"").Append(Svg.N(left)).Append("\" y=\"").Append(Svg.N(top)).Append("\" width=\"").Append(Svg.N(w)).Append("\" height=\"").Append(Svg.N(bottom - top)).Append("\" fill=\"none\" stroke=\"").Append("#cdd3da").Append("\" stroke-width=\"1\" rx=\"4\"/>");
        return s.ToString();
    }

    // <summary>
    // Renders a row of <see cref="FigureComputeResult"/> into SVG: data tables, descriptive stats,
    // ANOVA tables and charts.
    // </summary>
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
        // Groups are listed by mean, highest first.
        List<SummaryGroup> groups = d.Groups.OrderByDescending(g => g.Mean).ToList();
        double lo = double.PositiveInfinity, hi = double.NegativeInfinity;
        // The axis range covers every finite interval end and every mean, so a group without an
        // interval still fits.
        foreach (SummaryGroup g in groups)
        {
            if (g.CiLo < lo && double.IsFinite(g.CiLo))
            {
                lo = g.CiLo;
            }

            if (g.CiHi > hi && double.IsFinite(g.CiHi))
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
        double xmin = lo - pad;
        double xmax = hi + pad;
        List<double> ticks = Svg.TicksWithin(xmin, xmax, 5);

        double left = ctx.X0, right = ctx.X1, rowTop = ctx.Y0;
        double plotTop = rowTop + AnovaRowHeight;
        double axisBottom = ctx.Y1 - 24;
        double plotX0 = left;
        // A 150 px gutter at the right holds the text readouts.
        double plotX1 = right - 150;
        double range = xmax - xmin;

        // A zero range puts every mark at the plot's left edge.
        double Px(double v) => plotX0 + ((range == 0 ? 0 : (v - xmin) / range) * (plotX1 - plotX0));

        double labW = right - left;
        StringBuilder sb = new();
        {
            // The caption says when the interval is weighted.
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
            // A group whose interval is not finite shows only its mean dot.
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
        // N is one more than the total degrees of freedom. For example, 2 and 97 give 100.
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

        // The card band's height depends on the panel width, so the table rows get only what is
        // left above it.
        double needH = AnovaCardsBand(d.Groups.Count, width);

        // Shrink the rows (and their type) to the space left above the means band.
        double rowH = Math.Clamp((ctx.Y1 - (top + headH) - needH) / 3.0, 16, AnovaRowHeight);
        double[] needs = ColumnNeeds(AnovaColumns(d), AnovaHeads, LabelSize);
        // The term column keeps what the measured columns and a 30 px star gutter leave, but never
        // less than 100 px.
        double avail = Math.Max(100, width - needs.Sum() - head);
        (double[] counts, double countScale) = LayColumns(needs, left + avail, width - avail - head);

        // The type fits the row height and the column scale, and is never below 7 px.
        double typePx = Math.Min(RowTypeSize(rowH, LabelSize), Math.Max(7, LabelSize * countScale));

        string[] heads = AnovaHeads;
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

        // The between-groups row is the only one that shows F, p and stars. The total row is bold.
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
                // The F value is bold on the between-groups row.
                int cellWeight = c == 3 && header ? 600 : 400;
                sb.Append(Svg.Text(counts[c] - 10, y + (rowH / 2) + 4, cells[c], typePx, cellWeight, "#5b6573", "end"));
            }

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
        // Cards per row are the panel width divided by 96 and floored, capped by the group count,
        // and at least one. Each row of cards is 54 px tall.
        int cards = Math.Max(1, Math.Min(d.Groups.Count, (int)Math.Floor(width / 96)));
        int rowsCount = AnovaCardRows(d.Groups.Count, width);
        double cw = width / cards;
        for (int g = 0; g < d.Groups.Count; g++)
        {
            AnovaGroup grp = d.Groups[g];
            int column = g % cards;
            double x = left + (column * cw);
            double y = cy + ((g / cards) * 54);
            string mean = Sgn(grp.Mean, 2);
            // The mean shrinks when it is too wide for its card.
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

        // The significance key sits 64 px below the top of the last card row.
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
        // Whole counts show no decimals, and weighted counts show one.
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
        // The caption reports the full category count when more categories exist than are shown.
        if (d.CategoryCount > k)
        {
            caption += $"   -   {Svg.Int(d.CategoryCount)} categories";
        }

        sb.Append(Svg.Text(left, rowTop + 2, FigureLayout.Fit(caption, width, LabelSize, 600), LabelSize, 600, "#5b6573"));

        double top = rowTop + 24;
        // Fixed columns follow the label column: 80 px for count, 84 px for percent, 84 px for
        // cumulative percent and a 14 px gap. The bar fills the rest of the width.
        double labelW = Math.Min(150, width * 0.24);
        double countW = 80;
        double percentW = 84;
        double cumW = 84;
        double barX = left + labelW + countW + percentW + cumW + 14;
        double headH = 30;
        // Rows are at most 36 px and leave 40 px below the table, with room for the total row.
        double rowH = Math.Min(FreqRowHeight, (ctx.Y1 - 40 - (top + headH)) / (k + 1));
        double typePx = RowTypeSize(rowH, LabelSize);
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
            // Each bar shows the count's share of N, drawn over a grey full-width track.
            double share = total > 0 ? cat.Count / total : 0;
            sb.Append(Svg.Rect(barX, y + (rowH / 2) - (barH / 2), barW, barH, "#d6dfe9", 3));
            sb.Append(Svg.Rect(barX, y + (rowH / 2) - (barH / 2), barW * share, barH, Svg.Pal[0], 3));
        }

        double totalY = top + headH + (k * rowH);
        sb.Append(Svg.Rect(left, totalY, width, rowH, "#d2dce7"));
        sb.Append(Svg.Text(left + 12, totalY + (rowH / 2) + 4, "Total", typePx, 600, "#5b6573"));
        sb.Append(Svg.Text(left + labelW + countW - 12, totalY + (rowH / 2) + 4, Count(total), typePx, 600, Svg.Pal[0], "end"));
        // The total row always reads 100% and leaves the cumulative column blank.
        sb.Append(Svg.Text(left + labelW + countW + percentW - 12, totalY + (rowH / 2) + 4, "100%", typePx, 600, "#5b6573", "end"));

        double bottom = totalY + rowH;
        sb.Append(Svg.Line(left, top + headH, right, top + headH, "#cdd3da"));
        sb.Append(Svg.Line(left, totalY, right, totalY, "#cdd3da"));
        sb.Append("</g>");
        sb.Append($"<rect x=\"{Svg.N(left)}\" y=\"{Svg.N(top)}\" width=\"{Svg.N(width)}\" height=\"{Svg.N(bottom - top)}\" fill=\"none\" stroke=\"#cdd3da\" stroke-width=\"1\" rx=\"4\"/>");

        return sb.ToString();
    }

    /// <summary>
    /// The number of card rows is the groups divided by the cards per row, rounded up. For example,
    /// a 360 px panel holds three per row, so five groups need two rows.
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
        // A failed or missing run gives no preference, so the canvas keeps its size.
        if (data is null || data.Error is not null)
        {
            return null;
        }

        switch (type)
        {
            case "regression" when data.Regression is { Terms.Count: > 0 } d:
                // A regression needs 52 px, 33 px per term and 96 px for the fit cards. Five
                // terms, for example, give 313.
                return 52 + (d.Terms.Count * RegressionRowHeight) + 96;
            case "anova" when data.Anova is { Groups.Count: > 0 } a:
                // AnovaCardsBand owns the card layout, which depends on the width.
                return 156 + AnovaCardsBand(a.Groups.Count, PreferredPlotWidth(type, data) ?? 600);
            case "chi-square" when data.ChiSquare is { RowLabels.Count: > 0 } cs:
                // rows taller than the regression table's (40 vs 33px) for the denser
                // observed-counts table.
                return 44 + ((cs.RowLabels.Count + 1) * 40) + 40;
            case "table" when data.Crosstab is { Values.Count: > 0 } d:
                // A crosstab needs its header levels, at the two-line height if any header would
                // wrap at 100 px, plus 30 px per leaf row and total row.
                int tableLayers = Math.Max(d.ColDims.Count, 1);
                double tableHeaderRowHeight =
                    HeadersWrap(CrosstabHeaders(d), 100, 11)
                        ? CrosstabWrappedHeaderRowHeight
                        : CrosstabHeaderRowHeight;
                return (tableLayers * tableHeaderRowHeight) + ((CrosstabLeafRows(d) + 1) * 30);
            case "corr-matrix" when data.MultiVar is { Labels.Count: > 0 } mv:
                return 72 + (mv.Labels.Count * CorrCell) + AnovaCardHeight;
            case "histogram" when data.Distribution is { Groups.Count: > 1 } d:
                // Multiple histograms take 150 px per row of three panels. Five groups, for
                // example, give 300.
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
                // The network summary always asks for the same fixed height, whatever its data.
                return 282;
            default:
                return null;
        }
    }

    /// <summary>
    /// The type size is half the row height, kept between 8 px and the natural size. A 20 px row
    /// gives 10.
    /// </summary>
    private static double RowTypeSize(double rowH, double natural) =>
        Math.Clamp(rowH * 0.5, 8, natural);

    /// <summary>Scale type down to the available width when the text needs more than that.</summary>
    private static double FitTypeSize(double natural, double needed, double available)
    {
        // Type is scaled down in proportion when the text needs more room than it has, and never
        // below 7 px. For example, natural 11 with 120 needed and 90 available gives 8.25.
        if (needed > 0 && needed > available)
        {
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
        // A header needs at least its widest word, and at least half its full width plus 6 px.
        // This is the width at which a two-line wrap is balanced.
        double need = 0;
        foreach (string label in labels)
        {
            double full = FigureLayout.TextWidth(label, size, 600);
            double widestWord = Widest(label.Split(' ', StringSplitOptions.RemoveEmptyEntries), size, 600);
            need = Math.Max(need, Math.Max(widestWord, (full / 2) + 6));   // halves as balanced as a 2-way wrap
        }

        // The need is capped before 18 px of padding is added. For example, a full width of 80 and
        // a widest word of 45 give 46, then 64.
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
            // Cells are measured semibold at the given size, and headers at 11 px, before the
            // padding is added.
            needs[c] = Math.Max(Widest(columns[c], size, 600), FigureLayout.TextWidth(heads[c], 11, 600)) + pad;
        }

        return needs;
    }

    /// <summary>Per-column right edges (proportional to need) and the matching column scale.</summary>
    private static (double[] Ends, double Scale) LayColumns(double[] needs, double left, double available)
    {
        // Columns are never widened, only shrunk evenly when their total exceeds the room. For
        // example, needs of 50 and 70 in 100 px give a scale of 0.833, with ends at +41.7 and
        // +100.
        double total = needs.Sum();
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
        // Matching is by substring, in the order below, and the first matching group wins. For
        // example, "satisfaction rate" matches the first group and gets one decimal.
        string lower = (name ?? string.Empty).ToLowerInvariant();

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
        // The order must match SummaryHeads and the stat array in SummaryStats, because these
        // lists measure those columns.
        Func<SummaryGroup, string>[] cells =
        [
            g => Sgn(g.N, 0), g => Sgn(g.Mean, 2), g => Sgn(g.Sd, 2), g => Sgn(g.Median, 2),
            g => Sgn(g.Q1, 2), g => Sgn(g.Q3, 2), g => Sgn(g.Min, 1), g => Sgn(g.Max, 1),
        ];
        return cells.Select(cell => d.Groups.Select(cell).ToList()).ToArray();
    }

    private static List<string>[] AnovaColumns(AnovaResult d)
    {
        // The column lists are ragged: three rows of df and SS, two of MS, one each of F and p.
        // They hold exactly the cells the table draws.
        int dfw = d.DfBetween + d.DfWithin;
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
        // Every term yields its four formatted cells, exactly as RegressionTable prints them.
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

        // The grand total is measured as well, because its cell shares a column width with the
        // counts.
        yield return ChiCount(d.N);
    }

    // crosstab axis helpers
    private static int CrosstabLeafRows(CrosstabResult d)
    {
        // Leaf rows are the product of the category counts, with an empty dimension counted as
        // one. For example, two and three categories give 6.
        int leaves = 1;
        foreach (CrosstabDim dim in d.RowDims)
        {
            leaves *= Math.Max(dim.Cats.Count, 1);
        }

        return leaves;
    }

    private static int CrosstabLeafCols(CrosstabResult d)
    {
        // Leaf columns are counted the same way as leaf rows.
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
        // A table with no row dimension still has one column, labelled "All".
        int cols = Math.Max(d.RowDims.Count, 1);
        double need = 0;
        for (int c = 0; c < cols; c++)
        {
            IEnumerable<string> texts = c < d.RowDims.Count ? d.RowDims[c].Cats.Append(d.RowDims[c].Name) : ["All"];
            // Each column is sized to its widest category or dimension name plus 18 px, clamped to
            // 100–200 px.
            need += Math.Clamp(Widest(texts, 11, 600) + 18, 100, 200);
        }

        return need;
    }

    /// <summary>Header text of every exhibited data column, in exhibit order.</summary>
    private static IEnumerable<string> CrosstabHeaders(CrosstabResult d)
    {
        // Every category of every column dimension is yielded once, not every leaf combination.
        // The headers that would be drawn are measured in that way.
        foreach (CrosstabDim col in d.ColDims)
        {
            foreach (string cat in col.Cats)
            {
                yield return cat;
            }
        }

        // Without column dimensions, the only header is the measure's name.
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

        // Margins and the grand total are measured as well, because they share the data columns'
        // width.
        foreach (double v in d.RowTotals.Concat(d.ColTotals).Append(d.GrandTotal))
        {
            yield return Svg.Fmt(v, decimals);
        }
    }

    /// <summary>True when any header overruns its (laid-out) column and so wraps to two lines.</summary>
    private static bool HeadersWrap(IEnumerable<string> headers, double columnWidth, double size) =>
        headers.Any(h => FigureLayout.TextWidth(h, size, 600) > columnWidth - 8);

    // <summary>
    // Renders a computed figure result to an SVG string.
    // </summary>
    /// <summary>
    /// Plot-area width for a figure's CURRENT data, or null when the figure
    /// provides no basis for one (which leaves the width alone).
    /// </summary>
    private static double? PreferredPlotWidth(string type, FigureComputeResult data)
    {
        // A failed or missing run gives no preference, which leaves the width alone.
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
                        // The summary table needs a 120 px name column plus each stat column's
                        // need.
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
                        // The four stat columns are sized to the widest formatted cell or header,
                        // plus 20 px.
                        double statsW = Math.Max(Widest(RegressionCells(r), FigureRenderer.LabelSize, 600), Widest(headers, 11d, 600)) + 20d;
                        // The table gives 40% to names and 60% less 30 px to the stats. The
                        // preferred width is whichever part is larger when scaled up. For example,
                        // a 200 px name need gives 500, and 70 px stats give (280 + 30)/0.6 ≈
                        // 516.7.
                        return Math.Max(Math.Min(220d, Widest(r.Terms.Select(t => t.Name), 12d, 400) + 24d) / 0.40d,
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
                        // ANOVA needs its term column, its measured columns and the 30 px star
                        // gutter.
                        return AnovaTermNeed(r) + ColumnNeeds(cols, AnovaHeads, FigureRenderer.LabelSize, 20d).Sum() + 30d;
                    }
                    break;
                }

            case "freq":
                {
                    var r = data.Freq;
                    if (r is not null && r.Categories is { Count: > 0 })
                    {
                        // The frequency table needs a label column of up to 150 px, the fixed 80,
                        // 84 and 84 px columns, a 14 px gap and 120 px for the bars.
                        return Math.Min(FigureRenderer.HistogramPanelHeight, Widest(r.Categories.Select(c => c.Label), FigureRenderer.LabelSize, 400) + 28d) + 80d + 84d + 84d + FigureRenderer.BubbleMaxRadius + 120d;
                    }
                    break;
                }

            case "chi-square":
                {
                    var r = data.ChiSquare;
                    if (r is not null && r.RowLabels is { Count: > 0 })
                    {
                        double cellW = Math.Max(Widest(ChiSquareCells(r), 13d, 400) + FigureRenderer.BubbleMaxRadius, HeaderNeed(r.ColLabels.Append("Total"), 11d, 100d));
                        // The chi-square table needs a 116 px row header plus equal columns for
                        // each category and the total. Each column is sized to the widest count or
                        // header.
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
                        double cw = Math.Max(Widest(CrosstabCells(r, measureDecimals), 11d, 600) + 20d, HeaderNeed(CrosstabHeaders(r).Append("All"), 11d, 100d));
                        // A crosstab needs its row-header columns plus one equal column per leaf
                        // column and one for "All".
                        return CrosstabRowHeaderNeed(r) + (CrosstabLeafCols(r) + 1) * cw;
                    }
                    break;
                }

            case "centrality":
                {
                    var r = data.Network;
                    if (r is not null && r.Metrics is { Count: > 0 })
                    {
                        // Centrality needs a name column of at most 160 px plus four columns, each
                        // sized to the widest formatted metric or header.
                        double numW = Math.Max(Widest(r.Metrics.SelectMany(m => new[] { Fmt(m.InStrength, 0), Fmt(m.OutStrength, 0), "+" + Fmt(m.NetFlow, 0), Fmt(m.PageRank, 3) }), FigureRenderer.LabelSize, 600), Widest(new[] { "In", "Out", "Net", "PageRank" }, 11d, 600)) + 20d;
                        return Math.Min(160d, Widest(r.Metrics.Select(m => m.Label), FigureRenderer.LabelSize, 400) + 32d) + 4d * numW;
                    }
                    break;
                }

            case "corr-matrix":
                {
                    var r = data.MultiVar;
                    if (r is not null && r.Labels is { Count: > 0 })
                    {
                        // A correlation matrix asks for 48 px per variable.
                        return r.Labels.Count * FigureRenderer.CorrCell;
                    }
                    break;
                }
        }

        return null;
    }
    /// <summary>
    /// Computed once per process, this scale makes the default citation text measure exactly 114
    /// px, and other credits scale with it. For example, if the default measured 100 px, the scale
    /// would be 1.14.
    /// </summary>
    private static readonly double CreditWidthScale = 114d / TextWidth(FigureCitation.Default.Text, 11d, 600);

    // Two-variable trend charts: lines, point markers and repelled end labels.

    private string Trend(PlotBox ctx, string type, TrendResult d)
    {
        // Trend types need both series and time labels.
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
        // Change types need at least one series.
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
        // Axis labels get one decimal when the top is 20 or less, and whole numbers otherwise.
        int decimals = ymax <= 20d ? 1 : 0;
        foreach (double tick in Svg.TicksWithin(ymin, ymax, 5))
        {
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

        // The last non-NaN index of each series fixes where its end label wants to sit.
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

        // Only series with at least one value get an end label. Repel spaces them 13 px apart
        // within the plot, in input order.
        var labelled = Enumerable.Range(0, seriesValues.Count).Where(ri => lastValid[ri] >= 0).ToList();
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

            // A series with no values draws its path but no label.
            int slot = labelled.IndexOf(si);
            if (slot >= 0)
            {
                // Labels stand after the last time slot, even for a series that ended earlier.
                double endX = sx(catCount - 1);
                double labelY = placed[slot];
                // A short leader joins the label to its line when repelling moved it more than 2
                // px.
                if (Math.Abs(labelY - desired[si]) > 2d)
                {
                    sb.Append(Svg.Line(endX + 4d, desired[si], endX + 7d, labelY, colour, 1d, null));
                }
                // Labels are fitted to the gutter width the caller passes.
                string text = FigureLayout.Fit(si < labels.Count ? labels[si] : "", labelWidth, 10.5, 700);
                sb.Append(Svg.Text(endX + 8d, labelY + 4d, text, 10.5, 700, colour, "start", null, null));
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Returns the first non-NaN value, or NaN when there is none. Infinities count as values.
    /// </summary>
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

    /// <summary>
    /// Returns the last non-NaN value, or NaN when there is none.
    /// </summary>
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

        // The range always includes the base of 100.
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

        // The range is padded by 3 and rounded out to even numbers. For example, 92.5 to 118
        // becomes 88 to 122.
        double ymin = Math.Floor((lo - 3d) / 2d) * 2d;
        double ymax = Math.Ceiling((hi + 3d) / 2d) * 2d;
        if (ymax <= ymin)
        {
            ymax = ymin + 1d;
        }

        // The plot's right edge gives up the end-label gutter, the same gutter BottomAxisLabels
        // used to plan this axis.
        double gutter = TrendGutter(d);
        PlotBox p = ctx;
        p.X1 = ctx.X1 - gutter;
        // The time slots span the plot width. A single label sits at the left edge.
        int seg = Math.Max(1, timeLabels.Count - 1);
        Func<int, double> sx = ci => p.X0 + (double)ci / seg * (p.X1 - p.X0);
        Func<double, double> sy = v => p.Y1 - (v - ymin) / (ymax - ymin) * (p.Y1 - p.Y0);

        var sb = new StringBuilder();
        sb.Append(TrendAxes(p, ymin, ymax, ""));
        sb.Append(CategoryAxis(p, timeLabels, true, sx, p.Y1));
        // The dashed line marks the base of 100 and names the first time label.
        sb.Append(Svg.Line(p.X0, sy(100d), p.X1, sy(100d), "#cdd3da", 1.2, "4 4"));
        sb.Append(Svg.Text(p.X1, sy(100d) - 5d, "base = 100 (" + timeLabels[0] + ")", 10d, 400, "#9aa3ad", "end", null, null));
        // End labels get the gutter less 12 px.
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

        // The range is padded 8%, using the same padding rule as the arrow plot.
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
        // Only finite values count. With none, the range is 0..1.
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

        if (double.IsInfinity(lo))
        {
            return (0d, 1d);
        }

        // A flat range is padded by the larger of 1 and the fraction of its value. For example,
        // all values at 50 with 0.08 give 46..54.
        double pad = (hi - lo) * padFraction;
        if (pad == 0d)
        {
            pad = Math.Max(1d, Math.Abs(hi) * padFraction);
        }
        return (lo - pad, hi + pad);
    }

    // Moving average on one measure.

    private string MovingAvg(PlotBox ctx, TrendResult d)
    {
        // Only the first series is drawn, with its raw values and its moving average.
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
        // A series with no values shows "No data" instead of an infinite range.
        if (double.IsInfinity(lo))
        {
            return CenterNote(ctx, "No data");
        }

        // The range is widened by 0.4 and rounded out to integers. For example, 3.2 to 7.9 becomes
        // 2 to 9.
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

        // About six time labels are shown. For example, 25 points give a step of 5, labelling 0,
        // 5, 10, 15 and 20.
        int step = Math.Max(1, (int)Math.Ceiling((count - 1) / 5d));
        for (int i = 0; i < count; i += step)
        {
            string label = i < d.TimeLabels.Count ? d.TimeLabels[i] : "";
            sb.Append(Svg.Text(sx(i), ctx.Y1 + 16d, label, 10.5, 400, "#9aa3ad", "middle", null, null));
        }

        // Raw values are drawn faint and thin, and the average is drawn thick in the second
        // palette colour.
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

        // The left inset fits the widest series label, clamped to 60–200 px. The right side keeps
        // 44 px for the final ranks.
        double inset = Math.Clamp(widestLabel + 16d, 60d, 200d);
        Func<int, double> sx = ci => ctx.X0 + inset + (double)ci / seg * (ctx.X1 - ctx.X0 - inset - 44d);
        // Rank 1 is at the top. Ranks spread evenly over the plot height, with 14 px kept at each
        // end.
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
                // A rank below 1 marks a missing wave. It lifts the pen, so the next rank starts a
                // new subpath.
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

            // A series with no valid rank draws nothing, not even a label.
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
                // The name sits left of the first wave at the first valid rank, and the final rank
                // sits right of the last wave.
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
        // Series with a NaN change are left out. The rest are listed from the largest change to
        // the smallest.
        var rows = new List<(string Label, double Change)>();
        foreach (TrendSeries series in d.Series)
        {
            if (!double.IsNaN(series.Change))
            {
                rows.Add((series.Label, series.Change));
            }
        }
        rows.Sort((a, b) => b.Change.CompareTo(a.Change));

        double largest = 0d;
        foreach (var row in rows)
        {
            largest = Math.Max(largest, Math.Abs(row.Change));
        }

        // The scale limit is the largest absolute change rounded up to a tenth. For example, 0.34
        // gives 0.4, and zero gives 1.
        double lim = Math.Ceiling(largest * 10d) / 10d;
        if (lim <= 0d)
        {
            lim = 1d;
        }

        // The zero axis sits 30 px right of centre. Each half reaches to 56 px before the right
        // edge.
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

        double rowH = (ctx.Y1 - ctx.Y0) / rows.Count;
        for (int k = 0; k < rows.Count; k++)
        {
            var (label, change) = rows[k];
            double y = ctx.Y0 + k * rowH + rowH / 2d;
            double barH = Math.Min(22d, rowH * 0.5);
            string colour = change >= 0d ? Svg.Pal[2] : Svg.Pal[7];
            // Positive bars grow right from zero and negative bars left, each coloured by
            // direction.
            double barX = change >= 0d ? mid : sx(change);
            double barW = Math.Abs(sx(change) - mid);
            sb.Append(Svg.Rect(barX, y - barH / 2d, barW, barH, colour, 3d));
            // Labels are fitted to the space between the plot's left edge and the negative half.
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
            // Each row takes the first and last valid values of its series, so missing waves at
            // either end are skipped.
            rows.Add((series.Label, FirstValid(series.Values), LastValid(series.Values), series.Cagr));
        }

        // The range spans the first and last values, padded 8%, and 70 px are kept for the rate
        // labels.
        var (lo, hi) = PaddedRange(rows.SelectMany(r => new[] { r.First, r.Last }), 0.08);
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
            // A series with no valid ends keeps its label but draws no arrow.
            if (double.IsNaN(first) || double.IsNaN(last))
            {
                continue;
            }

            bool rising = last >= first;
            string colour = rising ? Svg.Pal[2] : Svg.Pal[7];
            double tipX = sx(last);
            double dir = rising ? 1 : -1;
            // The shaft stops 8 px short of the tip, and the head is 9 px deep, pointing in the
            // direction of change.
            sb.Append(Svg.Line(sx(first), y, tipX - dir * 8d, y, colour, 2.6, null));
            sb.Append("<path d=\"M").Append(Svg.N(tipX)).Append(' ').Append(Svg.N(y))
              .Append(" L").Append(Svg.N(tipX - dir * 9d)).Append(' ').Append(Svg.N(y - 5d))
              .Append(" L").Append(Svg.N(tipX - dir * 9d)).Append(' ').Append(Svg.N(y + 5d))
              .Append(" Z\" fill=\"").Append(colour).Append("\"/>");
            sb.Append("<circle cx=\"").Append(Svg.N(sx(first))).Append("\" cy=\"").Append(Svg.N(y)).Append("\" r=\"3.5\" fill=\"#9aa7b4\"/>");
            // The growth rate is shown as a signed percentage with one decimal. For example,
            // 0.0234 gives "+2.3%".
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

    /// <summary>
    /// The index is second-variable class × 3 + first-variable class, so the last entry is high on
    /// both.
    /// </summary>
    private static readonly string[] BivariatePalette = { "#e8e8e8", "#ace4e4", "#5ac8c8", "#dfb0d6", "#a5add3", "#5698b9", "#be64ac", "#8c62aa", "#3b4994" };
    /// <summary>
    /// The colour and label arrays are parallel. A unit's quadrant, clamped to 0..3, picks the same
    /// position in both.
    /// </summary>
    private static readonly string[] QuadrantColours = { "#c0392b", "#2166ac", "#e8896b", "#6fa8d6" };
    private static readonly string[] QuadrantLabels = { "High-High", "Low-Low", "High-Low", "Low-High" };

    // Summary statistics table.

    private static readonly string[] SummaryHeads = { "n", "Mean", "SD", "Median", "Q1", "Q3", "Min", "Max" };

    // ANOVA tables.

    private static readonly string[] AnovaHeads = { "df", "SS", "MS", "F", "p" };

    // ---- Paths: a polyline, an area down to a baseline and a band between two edges. A
    // non-finite value breaks the line, so a gap stays a gap.
    private static string PolyPath(IReadOnlyList<double> ys, Func<int, double> x, Func<double, double> y)
    {
        // The pen lifts at each non-finite value, so the next finite point starts a new subpath.
        // For example, [1, NaN, 3, 4] gives one lone point followed by a two-point segment.
        var sb = new StringBuilder();
        bool pen = false;
        for (int i = 0; i < ys.Count; i++)
        {
            if (!double.IsFinite(ys[i])) { pen = false; continue; }
            sb.Append(pen ? " L" : (sb.Length > 0 ? " M" : "M")).Append(Svg.N(x(i))).Append(' ').Append(Svg.N(y(ys[i])));
            pen = true;
        }
        return sb.ToString();
    }

    private static string AreaPath(IReadOnlyList<double> ys, Func<int, double> x, Func<double, double> y, double baseY)
    {
        var sb = new StringBuilder();
        // Each run of finite values becomes its own closed area. It drops from the baseline at the
        // run's first x and returns to the baseline at its last x.
        int i = 0;
        while (i < ys.Count)
        {
            if (!double.IsFinite(ys[i])) { i++; continue; }
            int start = i;
            sb.Append(sb.Length > 0 ? " M" : "M").Append(Svg.N(x(i))).Append(' ').Append(Svg.N(baseY));
            for (; i < ys.Count && double.IsFinite(ys[i]); i++)
                sb.Append(" L").Append(Svg.N(x(i))).Append(' ').Append(Svg.N(y(ys[i])));
            sb.Append(" L").Append(Svg.N(x(i - 1))).Append(' ').Append(Svg.N(baseY)).Append(" Z");
        }
        return sb.ToString();
    }

    private static string BandPath(IReadOnlyList<double> lower, IReadOnlyList<double> upper, Func<int, double> x, Func<double, double> y)
    {
        // The band uses only indices where both edges are finite. It runs along the upper edge and
        // back along the lower edge, joining directly across any skipped index.
        var idx = Enumerable.Range(0, Math.Min(lower.Count, upper.Count))
            .Where(i => double.IsFinite(lower[i]) && double.IsFinite(upper[i])).ToList();
        if (idx.Count == 0) return "";
        var sb = new StringBuilder();
        foreach (int i in idx)
            sb.Append(sb.Length > 0 ? " L" : "M").Append(Svg.N(x(i))).Append(' ').Append(Svg.N(y(upper[i])));
        for (int k = idx.Count - 1; k >= 0; k--)
            sb.Append(" L").Append(Svg.N(x(idx[k]))).Append(' ').Append(Svg.N(y(lower[idx[k]])));
        return sb.Append(" Z").ToString();
    }

    // ---- Number formats and the diverging colour scale of the statistics tables.

    /// <summary><paramref name="v"/> with exactly <paramref name="dp"/> decimals and digit grouping;
    /// the undefined mark for a non-finite value.</summary>
    private static string Sgn(double v, int dp) =>
        double.IsFinite(v) ? v.ToString("N" + dp, CultureInfo.InvariantCulture) : Svg.Undefined;

    /// <summary>A p-value to three decimals, or "&lt; 0.001" below that.</summary>
    private static string Fpfmt(double p) =>
        !double.IsFinite(p) ? Svg.Undefined : p < 0.001 ? "< 0.001" : p.ToString("0.000", CultureInfo.InvariantCulture);

    /// <summary>Significance stars: * p&lt;.05, ** p&lt;.01, *** p&lt;.001.</summary>
    private static string Stars(double p) =>
        !double.IsFinite(p) ? "" : p < 0.001 ? "***" : p < 0.01 ? "**" : p < 0.05 ? "*" : "";

    /// <summary>A diverging fill for <paramref name="t"/> in −1..1: warm for negative, neutral at
    /// zero, blue for positive; clamped outside the range, the undefined fill for NaN.</summary>
    private static string Div(double t)
    {
        // NaN gets the undefined fill, and other values are clamped to −1..1.
        if (double.IsNaN(t)) return Svg.UndefinedFill;
        t = Math.Max(-1, Math.Min(1, t));
        int[] mid = { 244, 243, 241 };
        int[] end = t < 0 ? new[] { 178, 84, 50 } : new[] { 10, 78, 140 };
        double a = Math.Abs(t);
        // Each channel moves from the neutral mid colour toward the end colour in proportion to
        // |t|. For example, t = 0.5 gives rgb(127,160,190), because Math.Round sends halves to
        // even.
        int C(int k) => (int)Math.Round(mid[k] + (end[k] - mid[k]) * a);
        return $"rgb({C(0)},{C(1)},{C(2)})";
    }

    // ---- Size legend of proportional symbols: nested circles on one baseline.

    /// <summary>The legend values: the largest size, its half and its quarter, with their radii.</summary>
    private static List<(double Value, double Radius)> SizeLegendEntries(double max, Func<double, double> radius) =>
        new[] { max, max / 2, max / 4 }.Select(v => (v, radius(v))).ToList();

    /// <summary>Nested circles standing on <paramref name="y"/> from <paramref name="x"/>, each
    /// labelled at its top, with the title above the largest.</summary>
    private static string SizeLegend(double x, double y, string title, List<(double Value, double Radius)> entries)
    {
        // With no entries there is no legend.
        if (entries.Count == 0) return "";
        double rMax = entries.Max(e => e.Radius);
        // All circles share one centre line and stand on the same baseline, largest first, so
        // smaller ones nest inside.
        double cx = x + rMax;
        var sorted = entries.OrderByDescending(e => e.Radius).ToList();
        // Labels keep 11 px apart even where the circles' tops nearly meet.
        double[] labelY = FigureLayout.Repel(sorted.Select(e => y - 2 * e.Radius).ToList(), 11, y - 2 * rMax, y);
        var sb = new StringBuilder();
        for (int i = 0; i < sorted.Count; i++)
        {
            var (value, r) = sorted[i];
            sb.Append(Svg.Circle(cx, y - r, r, "none", Svg.Faint));
            // A dotted leader joins each circle's top to its label, right of the largest circle.
            sb.Append(Svg.Line(cx, y - 2 * r, cx + rMax + 4, labelY[i], Svg.Faint, 0.8, "2 2"));
            sb.Append(Svg.Text(cx + rMax + 6, labelY[i] + 3.5, Svg.Fmt(value), 10, 400, Svg.Sub, "start"));
        }
        sb.Append(Svg.Text(x, y - 2 * rMax - 8, title, 10.5, 400, Svg.Sub, "start"));
        return sb.ToString();
    }

    // ---- Comparison family: every type of it is listed as unavailable, and nothing computes it.
    private static string Compare(PlotBox ctx, string type, CompareResult d) =>
        CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet.");

    // ---- Spatial statistics: the Moran scatter and the quadrant map.
    private static string PlotSpatial(PlotBox ctx, string type, SpatialResult? d)
    {
        // Spatial types need at least one unit.
        if (d is null || d.Units.Count == 0) return CenterNote(ctx, "No data");
        return type switch
        {
            "moran" => MoranScatter(ctx, d),
            "lisa" => QuadrantMap(ctx, d),
            _ => CenterNote(ctx, FigureTypes.LabelOf(type) + " is not available yet."),
        };
    }

    /// <summary>
    /// The legend pairs each quadrant label with its colour by position.
    /// </summary>
    private static List<(string Label, string Colour)> QuadrantLegend() =>
        QuadrantLabels.Select((label, i) => (label, QuadrantColours[i])).ToList();

    /// <summary>Standardized values against their spatial lag; with row-standardized weights
    /// Moran's I is the slope of the lag on the value, drawn through the origin.</summary>
    private static string MoranScatter(PlotBox ctx, SpatialResult d)
    {
        // Only units with finite values and lags are plotted.
        var units = d.Units.Where(u => double.IsFinite(u.Z) && double.IsFinite(u.Lag)).ToList();
        if (units.Count == 0) return CenterNote(ctx, "No data");
        // Both axes share one symmetric extent: the largest absolute value or lag plus 10%, and at
        // least 1.1.
        double ext = Math.Max(1, units.Max(u => Math.Max(Math.Abs(u.Z), Math.Abs(u.Lag)))) * 1.1;
        var ticks = Svg.TicksWithin(-ext, ext, 5);
        double Sx(double v) => ctx.X0 + (v + ext) / (2 * ext) * (ctx.X1 - ctx.X0);
        double Sy(double v) => ctx.Y1 - (v + ext) / (2 * ext) * (ctx.Y1 - ctx.Y0);
        var sb = new StringBuilder();
        sb.Append(Svg.AxesY(ctx, Sy, ticks));
        foreach (double t in ticks)
            sb.Append(Svg.Text(Sx(t), ctx.Y1 + 16, Svg.Fmt(t), 10.5, 400, Svg.Faint, "middle"));
        sb.Append(Svg.Line(ctx.X0, Sy(0), ctx.X1, Sy(0), Svg.Axis)).Append(Svg.Line(Sx(0), ctx.Y0, Sx(0), ctx.Y1, Svg.Axis));
        foreach (var u in units)
            sb.Append(Svg.Circle(Sx(u.Z), Sy(u.Lag), 4, QuadrantColours[Math.Clamp(u.Quadrant, 0, 3)], "#fff"));
        // The slope line is clipped to the square's edge on whichever axis it meets first.
        double reach = Math.Abs(d.MoranI) > 1 ? ext / Math.Abs(d.MoranI) : ext;
        if (double.IsFinite(d.MoranI))
            sb.Append(Svg.Line(Sx(-reach), Sy(-reach * d.MoranI), Sx(reach), Sy(reach * d.MoranI), Svg.Ink, 1.6, "5 4"));
        sb.Append(Svg.Text(ctx.X0 + 6, ctx.Y0 + 12, "Moran's I = " + Sgn(d.MoranI, 3), 11, 600, Svg.Ink, "start"));
        sb.Append(Svg.Text(ctx.X0 + 6, ctx.Y0 + 27, "Spatial lag over " + d.WeightsLabel, 10, 400, Svg.Faint, "start"));
        sb.Append(BottomCaption(ctx, (ctx.X0 + ctx.X1) / 2, ctx.Y1 + 34, d.ValueLabel + " (standardized)"));
        sb.Append(LegendTopRight(ctx, QuadrantLegend()));
        return sb.ToString();
    }

    /// <summary>Each unit at its longitude and latitude, coloured by its Moran quadrant.</summary>
    private static string QuadrantMap(PlotBox ctx, SpatialResult d)
    {
        // Units without finite coordinates are left off the map.
        var units = d.Units.Where(u => double.IsFinite(u.Lat) && double.IsFinite(u.Lon)).ToList();
        if (units.Count == 0) return CenterNote(ctx, "No data");
        double minLon = units.Min(u => u.Lon), maxLon = units.Max(u => u.Lon);
        double minLat = units.Min(u => u.Lat), maxLat = units.Max(u => u.Lat);
        // Spans are never taken as less than 1e-9, so a single unit does not divide by zero.
        double lonSpan = Math.Max(1e-9, maxLon - minLon), latSpan = Math.Max(1e-9, maxLat - minLat);
        const double pad = 24;
        // One scale for both axes keeps the map's aspect ratio, as MapProjector does.
        double scale = Math.Min((ctx.X1 - ctx.X0 - 2 * pad) / lonSpan, (ctx.Y1 - ctx.Y0 - 2 * pad) / latSpan);
        // The points are centred in both directions after the shared scale, with latitude measured
        // down from the top.
        double ox = (ctx.X0 + ctx.X1 - lonSpan * scale) / 2, oy = (ctx.Y0 + ctx.Y1 - latSpan * scale) / 2;
        var sb = new StringBuilder();
        sb.Append(Svg.Rect(ctx.X0, ctx.Y0, ctx.X1 - ctx.X0, ctx.Y1 - ctx.Y0, "#eef3f9", 4));
        foreach (var u in units)
        {
            double x = ox + (u.Lon - minLon) * scale, y = oy + (maxLat - u.Lat) * scale;
            sb.Append(Svg.Circle(x, y, 6, QuadrantColours[Math.Clamp(u.Quadrant, 0, 3)], "#fff", 1.2));
            // Named regions are labelled; units that are single rows carry only their position.
            if (d.RegionLabel is not null) sb.Append(Svg.Text(x + 9, y + 4, FigureLayout.Fit(u.Label, 120, 10), 10, 400, Svg.Sub, "start"));
        }
        sb.Append(Svg.Text(ctx.X0 + 6, ctx.Y1 + 16, "Moran's I = " + Sgn(d.MoranI, 3) + " - " + d.WeightsLabel, 10.5, 400, Svg.Sub, "start"));
        sb.Append(LegendTopRight(ctx, QuadrantLegend()));
        return sb.ToString();
    }

    /// <summary>
    /// The field starts true but is overwritten at the start of every RenderFigure call.
    /// </summary>
    private bool normalOverlay = true;
}
