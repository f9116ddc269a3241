using System.Globalization;
using System.Text;
using Renbetra.Figures.Rendering;

namespace Renbetra.Figures.Rendering;

/// <summary>SVG drawing primitives shared by the figures: the colour scheme and series palette, number formatting, round tick computation, word wrapping, and the markup of text, lines, rectangles, circles, legends and the y-axis of a <see cref="PlotBox"/>.</summary>
public static class Svg
{
    public const string Ink = "#1f2630";
    public const string Sub = "#5b6573";
    public const string Faint = "#9aa3ad";
    public const string Grid = "#d6dfe9";
    public const string Axis = "#cdd3da";
    public const string Link = "#0f6cbd";
    public const string Font = "'Source Sans 3', system-ui, sans-serif";
    public const string Undefined = "–";
    public const string UndefinedFill = "#e5e9ee";
    public const string ClipEnd = "</g>";
    /// <summary>Fill of every other table row, the corner radius of a table and the fill of a statistic card.</summary>
    public const string RowAlt = "#e2e8f0";
    public const double Radius = 4;
    public const string BandFill2 = "#f7f9fb";

    /// <summary>Open a group clipped to a rounded rectangle: emits a <c>clipPath</c> whose id is built from the geometry,
    /// then a <c>g</c> that uses it. Close the group with <see cref="ClipEnd"/>.</summary>
    public static string ClipBegin(double x, double y, double w, double h, double rx)
    {
        // The id comes from the geometry alone, so two clips with the same rectangle share one id
        // and a single clipPath serves both; a different rectangle gets a different id.
        var id = "clip-" + Token(x) + "-" + Token(y) + "-" + Token(w) + "-" + Token(h) + "-" + Token(rx);
        return "<clipPath id=\"" + id + "\"><rect x=\"" + N(x) + "\" y=\"" + N(y) + "\" width=\"" + N(w) + "\" height=\"" + N(h) + "\" rx=\"" + N(rx) + "\"/></clipPath>"
        + "<g clip-path=\"url(#" + id + ")\">";
    }

    /// <summary>
    /// Dots and minus signs are replaced so the token stays usable inside an id and a url(#...)
    /// reference; for example -12.5 becomes m12p5.
    /// </summary>
    private static string Token(double v) => N(v).Replace('.', 'p').Replace('-', 'm');

    /// <summary>A number as the renderer writes them.</summary>
    public static string N(double v) => double.IsNaN(v) || double.IsInfinity(v) ? "0" : v.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>Escape a string for an SVG text node.</summary>
    public static string Esc(string s) => (s ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    /// <summary>Format a tick or value: <c>ToString("N")</c> under the invariant culture with <paramref name="d"/> decimals (0 from 100 up, else 1, when not given), a trailing <c>.0</c> dropped, <see cref="Undefined"/> for a non-finite value.</summary>
    public static string Fmt(double n, int? d = null)
    {
        if (!double.IsFinite(n)) return Undefined;
        // From 100 up no decimals are shown, so 1234.5 gives "1,235", while 12.34 gives "12.3".
        var decimals = d ?? (Math.Abs(n) >= 100 ? 0 : 1);
        var s = n.ToString("N" + decimals, CultureInfo.InvariantCulture);
        // For example, 12.04 with one decimal gives "12.0", which becomes "12"; with two decimals
        // "12.04" stays as it is.
        return s.EndsWith(".0", StringComparison.Ordinal) ? s[..^2] : s;
    }

    /// <summary>Format a count with digit grouping under the invariant culture.</summary>
    public static string Int(long n) => n.ToString("N0", CultureInfo.InvariantCulture);

    /// <summary>The round number near <c>x</c>: with <c>round</c> the exponent-scaled value is rounded to 1/2/5/10, without it raised to the next of them.</summary>
    public static double NiceNum(double x, bool round)
    {
        // Zero or a negative span has no logarithm, so 1 is returned as a usable step.
        if (x <= 0) return 1;
        var e = Math.Floor(Math.Log10(x));
        var f = x / Math.Pow(10, e);
        // With round the cut points are the midpoints 1.5, 3 and 7; without it each value is
        // raised to the next bound, so 2.1 becomes 5.
        var nf = round
            ? (f < 1.5 ? 1 : f < 3 ? 2 : f < 7 ? 5 : 10)
            : (f <= 1 ? 1 : f <= 2 ? 2 : f <= 5 ? 5 : 10);
        return nf * Math.Pow(10, e);
    }

    /// <summary>Evenly spaced round ticks covering <c>min</c>..<c>max</c>: the step is <c>NiceNum(NiceNum(max-min,false)/(n-1),true)</c>, stepped from <c>Math.Floor(min/step)*step</c> to <c>Math.Ceiling(max/step)*step</c>, each tick rounded to six decimals.</summary>
    public static List<double> Ticks(double min, double max, int n = 5)
    {
        var ticks = new List<double>();
        // An empty or inverted range is widened to one unit, so a constant series still gets
        // ticks.
        if (max <= min) max = min + 1;
        // The span is rounded up first, then divided into n-1 intervals and rounded to the nearest
        // 1/2/5/10. For 0..87 with n=5, NiceNum(87,false)=100, 100/4=25, and NiceNum(25,true)=20,
        // which gives ticks 0,20,...,100.
        var step = NiceNum(NiceNum(max - min, false) / (n - 1), true);
        // This guards a step that is not positive, which could otherwise make the loop below run
        // without end.
        if (step <= 0) step = 1;
        var start = Math.Floor(min / step) * step;
        var end = Math.Ceiling(max / step) * step;
        // The half-step slack keeps the final tick at end even when repeated addition lands a hair
        // above it, and rounding to six decimals removes drift such as 0.30000000000000004.
        for (var v = start; v <= end + step * 0.5; v += step) ticks.Add(Math.Round(v * 1_000_000) / 1_000_000);
        return ticks;
    }

    /// <summary>The round ticks of <c>min</c>..<c>max</c> that fall <i>within</i> that range, up to a tiny tolerance.</summary>
    public static List<double> TicksWithin(double min, double max, int n = 5)
    {
        // The tolerance scales with the span, so ticks that miss min or max by a rounding error
        // are kept, while ticks that Ticks extended beyond the range are dropped.
        var tol = Math.Max(Math.Abs(max - min), 1e-9) * 1e-9;
        return Ticks(min, max, n).Where(v => v >= min - tol && v <= max + tol).ToList();
    }

    /// <summary>Greedy word wrap at <c>max</c> characters; words split on white space and joined with single spaces.</summary>
    public static List<string> Wrap(string text, int max)
    {
        var lines = new List<string>();
        var cur = "";
        foreach (var word in (text ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
        {
            // A single word longer than max is never split; it gets a line of its own that is over
            // length.
            if ((cur + " " + word).Trim().Length > max)
            {
                if (cur.Length > 0) lines.Add(cur);
                cur = word;
            }
            else cur = (cur + " " + word).Trim();
        }
        if (cur.Length > 0) lines.Add(cur);
        return lines;
    }

    /// <summary>An SVG <c>text</c> element: <c>size</c> 12, <c>weight</c> 400, <c>fill</c> ink and <c>anchor</c> <c>start</c> by default, optional font style and letter-spacing.</summary>
    public static string Text(double x, double y, string s, double size = 12, int weight = 400, string? fill = null, string anchor = "start", string? style = null, double? ls = null)
    {
        fill ??= Ink;
        var b = new StringBuilder();
        b.Append("<text x=\"").Append(N(x)).Append("\" y=\"").Append(N(y)).Append("\" font-family=\"").Append(Font).Append("\" font-size=\"").Append(N(size))
            .Append("\" font-weight=\"").Append(weight).Append("\" fill=\"").Append(fill).Append("\" text-anchor=\"").Append(anchor).Append('"');
        if (style is not null) b.Append(" font-style=\"").Append(style).Append('"');
        if (ls is not null) b.Append(" letter-spacing=\"").Append(N(ls.Value)).Append('"');
        b.Append('>').Append(Esc(s)).Append("</text>");
        return b.ToString();
    }

    /// <summary>An SVG <c>line</c>: <c>stroke</c>, <c>strokeWidth</c> 1, optional dash.</summary>
    public static string Line(double x1, double y1, double x2, double y2, string stroke, double w = 1, string? dash = null)
    {
        var b = new StringBuilder();
        b.Append("<line x1=\"").Append(N(x1)).Append("\" y1=\"").Append(N(y1)).Append("\" x2=\"").Append(N(x2)).Append("\" y2=\"").Append(N(y2))
            .Append("\" stroke=\"").Append(stroke).Append("\" stroke-width=\"").Append(N(w)).Append('"');
        if (dash is not null) b.Append(" stroke-dasharray=\"").Append(dash).Append('"');
        return b.Append("/>").ToString();
    }

    /// <summary>An SVG <c>rect</c>, floored at zero width/height; <c>rx</c> adds rounded corners.</summary>
    public static string Rect(double x, double y, double w, double h, string fill, double? rx = null)
    {
        var b = new StringBuilder();
        b.Append("<rect x=\"").Append(N(x)).Append("\" y=\"").Append(N(y)).Append("\" width=\"").Append(N(Math.Max(0, w))).Append("\" height=\"").Append(N(Math.Max(0, h))).Append("\" fill=\"").Append(fill).Append('"');
        if (rx.HasValue) b.Append(" rx=\"").Append(N(rx.Value)).Append('"');
        return b.Append("/>").ToString();
    }

    /// <summary>A filled <c>circle</c>, with an optional stroke.</summary>
    public static string Circle(double cx, double cy, double r, string fill, string? stroke = null, double strokeWidth = 1)
    {
        var b = new StringBuilder();
        b.Append("<circle cx=\"").Append(N(cx)).Append("\" cy=\"").Append(N(cy)).Append("\" r=\"").Append(N(r)).Append("\" fill=\"").Append(fill).Append('"');
        if (stroke is not null) b.Append(" stroke=\"").Append(stroke).Append("\" stroke-width=\"").Append(N(strokeWidth)).Append('"');
        return b.Append("/>").ToString();
    }

    /// <summary>A one-row colour legend: per item a 10 px rounded swatch, then its label in <see cref="Sub"/> at size 11.5, each item advancing by its name's length times 6.6 plus 20; returns the markup and the row's width.</summary>
    public static (string Fragment, double Width) Legend(IReadOnlyList<(string Name, string Colour)> items, double x, double y)
    {
        var b = new StringBuilder();
        var xx = x;
        foreach (var feat in items)
        {
            var colour = feat.Colour;
            // The width is a fixed per-character estimate, not measured text, so "Total" (5 chars)
            // advances by 53 px.
            var w = feat.Name.Length * 6.6 + 20;
            b.Append("<rect x=\"").Append(N(xx)).Append("\" y=\"").Append(N(y - 8)).Append("\" width=\"10\" height=\"10\" rx=\"2\" fill=\"").Append(colour).Append("\"/>");
            b.Append(Text(xx + 15, y + 1, feat.Name, 11.5, 400, Sub));
            xx += w;
        }
        // The row's width is the sum of the advances and includes the trailing 20 px gap after the
        // last item.
        return (b.ToString(), xx - x);
    }

    /// <summary>The y-axis of a <see cref="PlotBox"/>: a grid line and a right-aligned <see cref="Faint"/> 11 px tick label per <paramref name="tk"/> value (<paramref name="suffix"/> after it), each value mapped through <paramref name="scale"/>, and the vertical axis line on the plot's left.</summary>
    public static string AxesY(PlotBox ctx, Func<double, double> scale, IReadOnlyList<double> tk, string? suffix = null)
    {
        var b = new StringBuilder();
        foreach (var v in tk)
        {
            var y = scale(v);
            // The label sits 8 px left of the plot and 3.5 px lower so that it is roughly centred
            // vertically on its grid line.
            b.Append(Line(ctx.X0, y, ctx.X1, y, Grid)).Append(Text(ctx.X0 - 8, y + 3.5, Fmt(v) + suffix, 11, 400, Faint, "end"));
        }
        return b.Append(Line(ctx.X0, ctx.Y0, ctx.X0, ctx.Y1, Axis)).ToString();
    }

    /// <summary>Whether an rgb()/#hex fill is "dark": relative luminance below 0.217.</summary>
    public static bool IsDarkFill(string fill)
    {
        if (!TryParseRgb(fill, out var r, out var g, out var b)) return false;
        // These are the sRGB linearisation and Rec. 709 luminance weights. Fills the parser does
        // not recognise count as not dark.
        return 0.2126 * Linear(r) + 0.7152 * Linear(g) + 0.0722 * Linear(b) < 0.217;
    }

    private static double Linear(int channel)
    {
        var v = channel / 255.0;
        // This is the sRGB transfer curve, linear below 0.04045 and a 2.4 power above it.
        return v <= 0.04045 ? v / 12.92 : Math.Pow((v + 0.055) / 1.055, 2.4);
    }

    private static bool TryParseRgb(string fill, out int r, out int g, out int b)
    {
        r = g = b = 0;
        // Only the six-digit #rrggbb form is read; shorthand #rgb and alpha forms fall through and
        // return false. A non-hex digit throws instead of returning false.
        if (fill.StartsWith('#') && fill.Length == 7)
        {
            r = Convert.ToInt32(fill.Substring(1, 2), 16);
            g = Convert.ToInt32(fill.Substring(3, 2), 16);
            b = Convert.ToInt32(fill.Substring(5, 2), 16);
            return true;
        }
        if (fill.StartsWith("rgb(", StringComparison.Ordinal) && fill.EndsWith(')'))
        {
            // Only three integer components are accepted, so rgba() or percentage values are
            // rejected.
            var parts = fill[4..^1].Split(',');
            if (parts.Length == 3
                && int.TryParse(parts[0].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out r)
                && int.TryParse(parts[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out g)
                && int.TryParse(parts[2].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out b))
                return true;
        }
        return false;
    }

    /// <summary>A sequential fill: the light/deep stops (<c>#eaf3fb</c> → <c>#0a4e8c</c>) interpolated at <c>t</c> clamped to 0..1 and rounded, <see cref="UndefinedFill"/> for an undefined t.</summary>
    public static string Seq(double t)
    {
        // NaN maps to the neutral undefined fill, and infinities are clamped to an end stop below.
        if (double.IsNaN(t)) return UndefinedFill;
        t = Math.Max(0, Math.Min(1, t));
        var a = new[] { 234, 243, 251 };
        var b = new[] { 10, 78, 140 };
        // At t=0.5 the red channel is 234+(10-234)*0.5=122, so the result is rgb(122,161,196).
        var r = (int)Math.Round(a[0] + (b[0] - a[0]) * t);
        var g = (int)Math.Round(a[1] + (b[1] - a[1]) * t);
        var bl = (int)Math.Round(a[2] + (b[2] - a[2]) * t);
        return $"rgb({r},{g},{bl})";
    }

    /// <summary>The eight-colour series palette.</summary>
    public static readonly string[] Pal = ["#41637d", "#c47a57", "#6b9a82", "#94697f", "#c2a25e", "#6f6597", "#4f8f8c", "#a9697a"];
}
