using System.Globalization;
using System.Text;
using Renbetra.Catalog.Reports.Themes;

namespace Renbetra.Catalog.Reports.Rendering;

/// <summary>
/// Shared Typst rendering for the package's reports: a single place that knows Typst
/// syntax, so the report templates contain no hard-coded markup and a change to the look
/// lands in one file.
/// </summary>
public static class TypstWriter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private const int WordBreakRunLength = 12;

    // ── Escaping ──────────────────────────────────────────────────────────
    public static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        var sb = new StringBuilder(value.Length);
        foreach (char ch in value)
        {
            // Escapes every character that would otherwise open markup, math, code, labels,
            // references, comments or emphasis in Typst content.
            if (ch is '#' or '[' or ']' or '*' or '_' or '$' or '`' or '\\' or '<' or '>' or '@' or '~' or '/')
            {
                sb.Append('\\');
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Escapes and also permits a line break after breakable characters and inside unusually
    /// long unbroken runs. Use only for identifiers/names, not for ordinary prose.
    /// </summary>
    public static string EscapeBreakable(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";

        var sb = new StringBuilder(value.Length);
        int unbroken = 0; // consecutive chars since an inserted break or authored whitespace

        foreach (char ch in value)
        {
            if (ch is '#' or '[' or ']' or '*' or '_' or '$' or '`' or '\\' or '<' or '>' or '@'
                or '~' or '/')
            {
                sb.Append('\\');
            }

            sb.Append(ch);

            // A zero-width space goes after the separators common in identifiers, so long dotted
            // or snake_case names can wrap.
            bool breakable = ch is '_' or '-' or '.' or '/' or '\\';
            if (breakable)
            {
                sb.Append('\u200B');
                unbroken = 0;
            }
            else if (char.IsWhiteSpace(ch))
            {
                // Authored whitespace already permits a line break.
                unbroken = 0;
            }
            else if (++unbroken >= WordBreakRunLength)
            {
                // Insert a break in a long unbroken run so it wraps rather than writing
                // past the page edge.
                sb.Append('\u200B');
                unbroken = 0;
            }
        }
        return sb.ToString();
    }

    /// <summary>Escapes for use inside a Typst string literal.</summary>
    public static string EscapeLiteral(string? value)
    {
        if (string.IsNullOrEmpty(value)) return "";
        // Backslashes are doubled before quotes are escaped; the reverse order would double the
        // backslashes added for the quotes.
        return value.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }

    // ── Primitives ────────────────────────────────────────────────────────
    /// <summary>Monospace run in the given fill and weight.</summary>
    public static string Mono(
        DocumentTheme t, string text, double size, string? fill = null, int weight = 400)
    {
        // Fill and weight are left out when they are the default, so Typst applies the inherited
        // fill and its normal weight of 400.
        string fillArg = fill != null ? ", fill: " + fill : "";
        string weightArg = weight != 400 ? $", weight: {weight}" : "";
        return $"#text(font: \"{t.MonoFont}\", size: {F(size)}pt{weightArg}{fillArg})[{Escape(text)}]";
    }

    /// <summary>The signature accent eyebrow label.</summary>
    public static string Eyebrow(
        DocumentTheme t, string text, string? bottomEdge = null)
    {
        // bottomEdge is written unescaped into a string literal, so it must be a Typst keyword
        // such as "bounds".
        string edge = bottomEdge != null ? ", bottom-edge: \"" + bottomEdge + "\"" : "";
        return $"#text(font: \"{t.MonoFont}\", size: 8pt, fill: {t.AccentColor}, tracking: 1.4pt{edge})[#upper[{Escape(text)}]]";
    }

    public static string SectionHeader(DocumentTheme t, string text) =>
        $"#block(width: 100%, above: 0pt, below: 10pt)[#stack(spacing: 4pt, " +
        $"[{Eyebrow(t, text, "bounds")}], " +
        $"[#line(length: 100%, stroke: 0.5pt + {t.RuleColor})])]";

    public static string SectionLabel(DocumentTheme t, string text) =>
        "#block(width: 100%, above: 0pt, below: 8pt)[" + Eyebrow(t, text, null) + "]";

    /// <summary>Chip, the form dataset identifiers and abbreviations take.</summary>
    public static string Chip(DocumentTheme t, string text)
    {
        if (t.IsRegistry)
        {
            return $"#box(fill: {t.TrackColor}, inset: (x: 9pt, y: 4pt), radius: 4pt)[#text(size: 11pt, fill: {t.AccentColor}, weight: 500)[{Escape(text)}]]";
        }
        // Monograph chips use fixed outline and text colours that are not theme tokens.
        return $"#box(stroke: 0.5pt + {Rgb("D6CCBC")}, inset: (x: 9pt, y: 6pt), radius: 9pt)[#text(size: 11pt, fill: {Rgb("6B6256")})[{Escape(text)}]]";
    }

    public static string Chips(DocumentTheme t, IEnumerable<string> values)
    {
        IEnumerable<string> chips = values.Select(v => Chip(t, v));
        return "#block(below: 0pt)[" + string.Join(" ", chips) + "]";
    }

    /// <summary>
    /// A row of the frequency table, whose bars are a track with an accent fill whose width
    /// is the share, each bar normalized so the longest fills the track. Missing rows render
    /// as a muted band rather than vanishing.
    /// </summary>
    /// <param name="Code">The coded value in monospace.</param>
    /// <param name="Label">The decoded category label.</param>
    /// <param name="Count">The count, already grouped.</param>
    /// <param name="Percent">The share, 0-100.</param>
    /// <param name="IsInvalid">Whether this is a missing-category row.</param>
    public sealed record FrequencyRow(
        string Code,
        string Label,
        string Count,
        double Percent,
        bool IsInvalid = false);

    public static string FrequencyTable(DocumentTheme t, IReadOnlyList<FrequencyRow> rows)
    {
        // With no rows an empty block is returned, so the caller always gets valid markup.
        if (rows.Count == 0) return "#block[]";

        // Bars are scaled against the largest share instead of 100, e.g. shares 40 and 20 give bar
        // widths of 100% and 50%.
        double max = rows.Max(r => r.Percent);
        // If every share is zero, using 1 as the divisor avoids dividing by zero and leaves all
        // bars empty.
        if (max <= 0) max = 1.0;

        int firstInvalid = -1;
        for (int i = 0; i < rows.Count; i++)
        {
            if (rows[i].IsInvalid)
            {
                firstInvalid = i;
                break;
            }
        }

        StringBuilder cells = new();
        foreach (FrequencyRow row in rows)
        {
            // The clamp keeps a negative share, or one above the maximum, inside the track.
            double relative = Math.Clamp(row.Percent / max, 0.0, 1.0) * 100.0;
            string barFill = row.IsInvalid
                ? t.MutedColor + ".transparentize(45%)"
                : t.AccentColor + ".transparentize(18%)";
            string codeColor = row.IsInvalid ? t.MutedColor : t.AccentColor;
            string labelColor = row.IsInvalid ? t.MutedColor : t.InkColor;
            string barCell =
                $"#box(width: 100%, height: 9pt, radius: 1pt, fill: {t.TrackColor})" +
                $"[#box(width: {F(relative)}%, height: 100%, radius: 1pt, fill: {barFill})]";

            cells.Append($"[{Mono(t, row.Code, 11.0, codeColor, 600)}], ");
            cells.Append($"[#text(size: 11pt, fill: {labelColor})[{Escape(row.Label)}]], ");
            cells.Append($"[{barCell}], ");
            cells.Append($"[{Mono(t, row.Count, 10.5, labelColor)}], ");
            cells.Append($"[{Mono(t, F2(row.Percent) + "%", 10.5, t.MutedColor)}],\n");
        }

        // A heavier rule above the invalid band sets missing data apart from the valid rows.
        string stroke = firstInvalid > 0
            ? $"(x, y) => if y == {firstInvalid} {{ (top: 1pt + {t.MutedColor}) }} else if y > 0 {{ (top: 0.5pt + {t.RuleColor}) }}"
            : "(x, y) => if y > 0 { (top: 0.5pt + " + t.RuleColor + ") }";

        // The five column widths line up with the five cells added per row: code, label, bar,
        // count and percent.
        return $"#grid(\r\n" +
               $"  columns: (18pt, 150pt, 1fr, 44pt, 50pt),\r\n" +
               $"  column-gutter: 10pt,\r\n" +
               $"  inset: (y: 7pt),\r\n" +
               $"  align: (left + horizon, left + horizon, horizon, right + horizon, right + horizon),\r\n" +
               $"  stroke: {stroke},\r\n" +
               $"  {cells}\r\n)";
    }

    /// <summary>A column histogram, normalized to the tallest bin, drawn in the accent tone.</summary>
    public static string Histogram(DocumentTheme t, IReadOnlyList<double> bins)
    {
        if (bins.Count == 0) return "#block[]";
        double max = bins.Max();
        // A zero or negative maximum would make every height undefined, so the divisor falls back
        // to 1 and the columns stay flat.
        if (max <= 0) max = 1.0;

        var cols = bins.Select(b =>
            $"[#rect(width: 100%, height: {F(Math.Clamp(b / max, 0.0, 1.0) * 100.0)}%, " +
            $"radius: (top: 1.5pt), stroke: none, fill: {t.AccentColor}.transparentize(22%))]");

        // One equal-width column per bin, bottom-aligned in a fixed 60pt box, so bar heights are
        // percentages of 60pt.
        return $"#box(width: 100%, height: 60pt)[#grid(columns: (1fr,) * {bins.Count}, " +
               $"column-gutter: 2pt, rows: 60pt, align: bottom, " +
               $"{string.Join(", ", cols)})]";
    }

    public sealed record StatPair(string Label, string Value, bool Accent = false);

    /// <summary>
    /// The statistics block: name and value as a two-column grid.
    /// </summary>
    public static string StatGrid(DocumentTheme t, IReadOnlyList<StatPair> pairs)
    {
        // An empty list returns an empty block rather than a grid with no cells.
        if (pairs.Count == 0) return "#block[]";

        StringBuilder cells = new();
        foreach (StatPair pair in pairs)
        {
            string valueColor = pair.Accent ? t.AccentColor : t.InkColor;
            cells.Append($"[#text(size: 12pt, fill: {t.MutedColor})[{Escape(pair.Label)}]], ");
            cells.Append($"[{Mono(t, pair.Value, 12.0, valueColor)}],\n");
        }
        return $"#grid(\r\n" +
               $"  columns: (auto, auto),\r\n" +
               $"  column-gutter: 18pt,\r\n" +
               $"  row-gutter: 6pt,\r\n" +
               $"  align: (left, right),\r\n" +
               $"  {cells}\r\n)";
    }

    // ── Shared small helpers ──────────────────────────────────────────────
    /// <summary>Hex colour constant as a Typst <c>rgb(...)</c> value.</summary>
    public static string Rgb(string hex) => DocumentTheme.Rgb(hex);

    /// <summary>
    /// F drops trailing zeros, e.g. 12.50 prints "12.5", while F2 always keeps two decimals, so
    /// percentages stay aligned.
    /// </summary>
    public static string F(double value) => value.ToString("0.##", Inv);
    public static string F2(double value) => value.ToString("0.00", Inv);

    public static string Int(long value) => value.ToString("N0", Inv);
}
