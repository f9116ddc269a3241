using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>
/// Emits source blocks that the static templates can't know ahead of time: variable
/// names, labels, categories, and per-file statistics.
/// </summary>
public static class TypstWriter
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    #region Text

    /// <summary>
    /// Escape text for a Typst content position (inside <c>[...]</c>).
    /// <para>
    /// <c>#</c> is the one character that turns a content block back into code, and
    /// <c>$</c> opens math; the rest are Typst markup characters. Everything else is left
    /// intact so study texts like "e.g.", "percent (%)", and en dashes don't grow backslashes.
    /// </para>
    /// </summary>
    public static string Escape(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var sb = new StringBuilder(value.Length);

        // The last character kept, so a '.' after a digit or at a line start can be escaped.
        char previous = '\0';

        foreach (var ch in value)
        {
            // Control characters other than newline, carriage return and tab are dropped instead
            // of escaped, since content markup has no escape for them.
            if (char.IsControl(ch) && ch is not '\n' and not '\r' and not '\t')
            {
                continue;
            }

            var escapeNow = ch is '#' or '$' or '*' or '_' or '`' or '<' or '>' or '@' or '['
                || ch is ']' or '\\' or '~' or '+' or '-' or '/' or '='
                // `1.` at the start of a text line is an ordered-list item, so a "1.Male"
                // label parses as a list instead of rendering as itself; `(` likewise opens
                // a code expression when the text starts a content block.
                || (ch == '.' && previous is >= '0' and <= '9')
                || ContinuesExpression(ch, previous);

            if (escapeNow)
            {
                sb.Append('\\');
            }

            sb.Append(ch);
            // Only characters that were kept update previous, so a dropped control character
            // between a digit and '.' still leaves the '.' escaped.
            previous = ch;
        }

        return sb.ToString();
    }

    private static bool ContinuesExpression(char c, char previous)
    {
        // previous is '\0' only before the first kept character, so a '(' or '.' at the very start
        // of the text or just after a line break is escaped.
        return (c == '(' || c == '.') && previous is '\0' or '\n' or '\r';
    }

    /// <summary>
    /// Escape text whose content is a URL, a file path, or a filename, and which should be
    /// allowed to break mid-word when Typst wraps it.
    /// <para>
    /// <see cref="Escape"/> leaves every letter and separator alone, and Typst never breaks a
    /// word except at a hyphen, so a long path in a table cell can run off the page. A
    /// zero-width space after the path punctuation (<c>/ . _ - \</c>) and every 12th plain
    /// character gives the line breaker somewhere to go without changing what's drawn.
    /// </para>
    /// <para>
    /// Don't use this for text written into a <c>"..."</c> string parameter; use
    /// <see cref="EscapeLiteral"/> there, since a zero-width space would change the string's value.
    /// </para>
    /// </summary>
    public static string EscapeBreakable(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        // The extra 8 is only initial capacity; the builder grows as zero-width spaces are added.
        var sb = new StringBuilder(value.Length + 8);
        var run = 0;
        var previous = '\0';

        foreach (var ch in value)
        {
            var needsEscape = ch is '#' or '$' or '*' or '_' or '`' or '<' or '>' or '@' or '['
                || ch is ']' or '\\' or '~' or '+' or '-' or '/' or '='
                || (ch == '.' && previous is >= '0' and <= '9')
                || ContinuesExpression(ch, previous);

            if (needsEscape)
            {
                sb.Append('\\');
            }

            sb.Append(ch);
            previous = ch;

            // The zero-width space goes after the escaped character, never between the backslash
            // and the character it escapes.
            if (ch is '/' or '.' or '_' or '-' or '\\')
            {
                // Resetting run here means a path like "a/b/c" gets breaks only at its separators
                // and no extra ones.
                sb.Append('\u200B');
                run = 0;
            }
            else if (char.IsWhiteSpace(ch))
            {
                // Whitespace is already a break opportunity, so the plain-character count starts
                // over there.
                run = 0;
            }
            else if (++run >= 12)
            {
                sb.Append('\u200B');
                run = 0;
            }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Escape text that goes inside a Typst string literal (<c>"..."</c>). Backslashes and
    /// quotes are backslash-escaped; control characters and the line/paragraph separators
    /// become <c>\u{...}</c> escapes.
    /// </summary>
    public static string EscapeLiteral(string? value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "";
        }

        var sb = new StringBuilder(value.Length);

        foreach (var ch in value)
        {
            // A backslash or quote left bare would end the literal early or start an escape
            // sequence.
            if (ch is '\\' or '"')
            {
                sb.Append('\\').Append(ch);
            }
            else if (char.IsControl(ch) || ch is '\u2028' or '\u2029')
            {
                sb.Append("\\u{").Append(((int)ch).ToString("x", Inv)).Append('}');
            }
            else
            {
                sb.Append(ch);
            }
        }

        return sb.ToString();
    }

    /// <summary>A monospace run.</summary>
    public static string Mono(DocumentTheme t, string text, double size, string? fill = null, int weight = 400)
    {
        // The fill and weight arguments are left out when they have their default values, so Typst
        // applies its own defaults.
        var fillArg = fill is null ? "" : $", fill: {fill}";
        var weightArg = weight == 400 ? "" : $", weight: {weight}";
        return $"#text(font: \"{t.MonoFont}\", size: {F(size)}pt{weightArg}{fillArg})[{Escape(text)}]";
    }

    /// <summary>
    /// An eyebrow: small uppercase tracked text in the theme's accent colour.
    /// </summary>
    public static string Eyebrow(DocumentTheme t, string text, string? bottomEdge = null)
    {
        // An optional bottom edge for the text run.
        var edge = bottomEdge is null ? "" : $", bottom-edge: \"{bottomEdge}\"";

        return $"#text(font: \"{t.MonoFont}\", size: 8pt, fill: {t.AccentColor}, tracking: 1.4pt{edge})" +
               $"[#upper[{TypstRichText.Inline(text)}]]";
    }

    /// <summary>
    /// A grey banner block, ruled above and below, around already-built Typst content.
    /// </summary>
    public static string V7BannerContent(DocumentTheme t, string content, int abovePt)
        => $"#block(width: 100%, breakable: false, above: {abovePt}pt, below: 4pt, fill: {Rgb("757575")}, " +
           $"stroke: (top: 1pt + {Rgb("595959")}, bottom: 1pt + {Rgb("595959")}), inset: (x: 5pt, y: 5pt))[{content}]";

    public static string V7Banner(DocumentTheme t, string text, int sizePt, int abovePt = 14)
    {
        return
            $"#block(width: 100%, breakable: false, above: {abovePt}pt, below: 4pt, fill: {Rgb("757575")}, " +
            $"stroke: (top: 1pt + {Rgb("595959")}, bottom: 1pt + {Rgb("595959")}), inset: (x: 5pt, y: 5pt))" +
            $"[#text(font: (\"{t.BodyFont}\", \"Libertinus Serif\"), size: {sizePt}pt, weight: 300, fill: white, kerning: false)[{TypstRichText.Inline(text)}]]";
    }

    /// <summary>A section header: a kicker eyebrow over a trailing hairline, with 20pt of
    /// room above and 10pt below.</summary>
    public static string SectionHeader(DocumentTheme t, string text)
    {
        return
            "#block(width: 100%, above: 20pt, below: 10pt)[#stack(spacing: 4pt, " +
            $"[{Eyebrow(t, text, "bounds")}], [#line(length: 100%, stroke: 0.5pt + {t.RuleColor})])]";
    }

    /// <summary>
    /// A section label: an eyebrow in a full-width block with 8pt of room below.
    /// </summary>
    public static string SectionLabel(DocumentTheme t, string text)
        => "#block(width: 100%, above: 0pt, below: 8pt)[" + Eyebrow(t, text, null) + "]";

    /// <summary>
    /// An invisible heading for the document outline: nothing is drawn while the bookmark
    /// is still registered.
    /// </summary>
    public static string Bookmark(int level, string title)
    {
        // The title is reduced to plain text before escaping, so the outline entry carries no
        // styling markup.
        return $"#place(hide(heading(level: {level})[{Escape(TypstRichText.Plain(title))}]))";
    }

    /// <summary>
    /// A logical heading at <paramref name="level"/> (clamped to 1..6) whose content is Typst
    /// markup. <c>bookmarked: false</c> keeps it out of the outline, where the
    /// <see cref="Bookmark"/>s stand in for it.
    /// </summary>
    public static string Heading(int level, string content)
    {
        // Example: level 0 becomes 1 and level 9 becomes 6.
        var l = level < 1 ? 1 : level > 6 ? 6 : level;
        return $"#heading(level: {l}, bookmarked: false)[{content}]";
    }

    #endregion

    #region Emboxed data

    /// <summary>A code or keyword rendered as a bordered tag. The registry theme fills it;
    /// the other themes outline it.</summary>
    public static string Chip(DocumentTheme t, string text)
    {
        // Theme checks run in order, so a theme flagged as both registry and V7 gets the registry
        // style.
        if (t.IsRegistry)
        {
            return $"#box(fill: {t.TrackColor}, inset: (x: 9pt, y: 4pt), radius: 4pt)[" +
                   $"#text(size: 11pt, fill: {t.AccentColor}, weight: 500)[{Escape(text)}]]";
        }

        if (t.IsV7)
        {
            return $"#box(stroke: 0.5pt + {t.RuleColor}, inset: (x: 9pt, y: 5pt), radius: 3pt)[" +
                   $"#text(size: 10pt, fill: {t.MutedColor})[{Escape(text)}]]";
        }

        return $"#box(stroke: 0.5pt + {Rgb("D6CCBC")}, inset: (x: 9pt, y: 6pt), radius: 9pt)[" +
               $"#text(size: 11pt, fill: {Rgb("6B6256")})[{Escape(text)}]]";
    }

    /// <summary>Multiple chips joined with the natural space a flow row would give them.</summary>
    public static string Chips(DocumentTheme t, IEnumerable<string> values)
    {
        var chips = values.Select(v => Chip(t, v));
        // below: 0pt keeps the chip row from adding space before whatever follows it.
        return "#block(below: 0pt)[" + string.Join(" ", chips) + "]";
    }

    public sealed class FrequencyRow(string code, string label, string count, double percent, bool isInvalid = false)
    {
        public string Code { get; } = code;
        public string Label { get; } = label;
        public string Count { get; } = count;
        public double Percent { get; } = percent;
        public bool IsInvalid { get; } = isInvalid;
    }

    /// <summary>
    /// A frequency distribution: value, label, a track and a bar, count, and (when
    /// <paramref name="includePercent"/>) the percentage, repeating the header on every
    /// page the table runs onto.
    /// <para>
    /// The label column is a fixed 150pt so long labels wrap there, and the bar fills a
    /// <c>1fr</c> track scaled to the largest percentage.
    /// </para>
    /// </summary>
    public static string FrequencyTable(
        DocumentTheme t, IReadOnlyList<FrequencyRow> rows, bool includePercent = true)
    {
        if (rows.Count == 0)
        {
            // An empty block stands in for an empty table so the caller can still place something
            // there.
            return "#block[]";
        }

        // Bars are scaled relative to the largest percentage and not to 100, so the biggest
        // category always fills its track.
        var max = rows.Max(r => r.Percent);

        if (max <= 0)
        {
            // When every percentage is zero or less this avoids dividing by zero, and every bar
            // comes out at zero width.
            max = 1;
        }

        // Which row is the first invalid category (-1 when none is)?
        // Header is row 0, so the boundary is y == boundary + 1.
        var invalidIndex = -1;
        // Only the first invalid row matters, because the heavier rule marks where the valid
        // categories stop.
        for (var i = 0; i < rows.Count; i++)
        {
            if (rows[i].IsInvalid)
            {
                invalidIndex = i;
                break;
            }
        }

        var cells = new StringBuilder();
        cells.Append("table.header(");
        cells.Append($"[{ColumnHeading(t, ReportingStrings.Value)}], ");
        // The label heading spans two columns so it also sits over the bar column, which has no
        // heading of its own.
        cells.Append($"table.cell(colspan: 2)[{ColumnHeading(t, ReportingStrings.Label)}], ");
        cells.Append($"[{ColumnHeading(t, ReportingStrings.Frequency)}]");

        if (includePercent)
        {
            cells.Append($", [{ColumnHeading(t, ReportingStrings.PercentOfTotal)}]");
        }

        cells.Append("),\n");

        foreach (var row in rows)
        {
            // The track is the theme's track colour; the ink is the accent at 82%, or the
            // muted colour for invalid categories.
            var width = Clamp(row.Percent / max, 0, 1) * 100;
            var fill = row.IsInvalid ? $"{t.MutedColor}.transparentize(45%)" : $"{t.AccentColor}.transparentize(18%)";
            var numberFill = row.IsInvalid ? t.MutedColor : t.AccentColor;
            var prose = row.IsInvalid ? t.MutedColor : t.InkColor;

            var bar =
                $"#box(width: 100%, height: 9pt, radius: 1pt, fill: {t.TrackColor})" +
                $"[#box(width: {F(width)}%, height: 100%, radius: 1pt, fill: {fill})]";

            cells.Append($"[{Mono(t, row.Code, 11, numberFill, 600)}], ");
            cells.Append($"[#text(size: 11pt, fill: {prose})[{TypstRichText.Inline(row.Label)}]], ");
            cells.Append($"[{bar}], ");
            cells.Append($"[{Mono(t, row.Count, 10.5, prose)}]");

            if (includePercent)
            {
                // The percentage is always shown with two decimals, so 7 becomes "7.00%".
                cells.Append($", [{Mono(t, F2(row.Percent) + "%", 10.5, t.MutedColor)}]");
            }

            cells.Append(",\n");
        }

        // Hairline-only rows (no vertical dividers), with a heavier muted rule above the
        // first invalid category when valid ones precede it.
        var strokeFunction = invalidIndex > 0
            ? $"(x, y) => if y == {invalidIndex + 1} {{ (top: 1pt + {t.MutedColor}) }} " +
              $"else if y > 0 {{ (top: 0.5pt + {t.RuleColor}) }}"
            : $"(x, y) => if y > 0 {{ (top: 0.5pt + {t.RuleColor}) }}";

        string columns, alignment;

        if (includePercent)
        {
            // The columns and alignment lists must match the number of cells in each row: five
            // with the percentage, four without.
            columns = "(auto, 150pt, 1fr, auto, auto)";
            alignment = "(left + horizon, left + horizon, horizon, right + horizon, right + horizon)";
        }
        else
        {
            columns = "(auto, 150pt, 1fr, auto)";
            alignment = "(left + horizon, left + horizon, horizon, right + horizon)";
        }

        // The bar column's 1fr takes the remaining width, and a 10pt gutter separates the
        // columns.
        return
            $"#table(\n  columns: {columns},\n  column-gutter: 10pt,\n  inset: (x: 0pt, y: 7pt),\n  " +
            $"align: {alignment},\n  stroke: {strokeFunction},\n  {cells}\n)";
    }

    /// <summary>A column heading in the theme's own small mono uppercase.</summary>
    public static string ColumnHeading(DocumentTheme t, string text)
    {
        return $"#text(font: \"{t.MonoFont}\", size: 8pt, fill: {t.MutedColor})" +
               $"[#upper[{Escape(text)}]]";
    }

    /// <summary>
    /// A small-multiples histogram: a 60pt strip, one top-rounded accent bar per bin scaled
    /// to the tallest bin.
    /// </summary>
    public static string Histogram(DocumentTheme t, IReadOnlyList<double> bins)
    {
        if (bins.Count == 0)
        {
            return "#block[]";
        }

        // As in FrequencyTable, the tallest bin sets the 100% height, and a zero or negative
        // maximum falls back to 1.
        var max = bins.Max();

        if (max <= 0)
        {
            max = 1;
        }

        var columns = string.Join(", ", bins.Select(b =>
            $"[#rect(width: 100%, height: {F(Clamp(b / max, 0, 1) * 100)}%, radius: (top: 1.5pt), stroke: none, fill: {t.AccentColor}.transparentize(22%))]"));

        // Writing (1fr,) * count gives one equal column per bin. The trailing comma keeps it an
        // array when there is a single bin.
        return $"#box(width: 100%, height: 60pt)[#grid(columns: (1fr,) * {bins.Count}, column-gutter: 2pt, rows: 60pt, align: bottom, {columns})]";
    }

    #endregion

    #region Statistics

    public sealed class StatPair(string label, string value, bool accent = false)
    {
        public string Label { get; } = label;
        public string Value { get; } = value;
        public bool Accent { get; } = accent;
    }

    /// <summary>A label/value stat block on a table so the values right-align in a column.</summary>
    public static string StatGrid(DocumentTheme t, IReadOnlyList<StatPair> pairs)
    {
        if (pairs.Count == 0)
        {
            return "#block[]";
        }

        var rows = new StringBuilder();

        foreach (var pair in pairs)
        {
            var fill = pair.Accent ? t.AccentColor : t.InkColor;
            // Labels use Escape while values go through Mono, which escapes its own text.
            rows.Append($"[#text(size: 12pt, fill: {t.MutedColor})[{Escape(pair.Label)}]], ");
            rows.Append($"[{Mono(t, pair.Value, 12, fill)}],\n");
        }

        return $"#table(\n  columns: (auto, auto),\n  column-gutter: 18pt,\n  row-gutter: 6pt,\n  inset: 0pt,\n  stroke: none,\n  align: (left, right),\n  {rows}\n)";
    }

    /// <summary>
    /// A two-column grid of name and value with faint dotted row rules. The rules use
    /// <c>stroke: (paint:, thickness:, dash:)</c>.
    /// </summary>
    public static string DottedRowTable(
        DocumentTheme t,
        IEnumerable<(string Name, string Value)> rows)
    {
        // The name column takes the remaining width; the value column is sized to its content.
        var body = new StringBuilder();

        foreach (var (name, value) in rows)
        {
            // Name and value are inserted as raw content without escaping, so callers must pass
            // markup that has already been escaped or built.
            body.AppendLine($"  [{name}], [{value}],");
            // An hline after every row, including the last, so the table also ends with a dotted
            // rule.
            body.AppendLine($"  table.hline(stroke: (paint: {t.RuleColor}, thickness: 0.5pt, dash: \"dotted\")),");
        }

        return $"#table(columns: (1fr, auto), inset: (x: 0pt, y: 6pt), align: horizon, stroke: none,\n{body})";
    }

    #endregion

    #region Helpers

    private static double Clamp(double value, double min, double max) => value < min ? min : value > max ? max : value;

    /// <summary>A CSS colour string as a Typst color expression, for inline mixed styling.</summary>
    public static string Rgb(string hex) => DocumentTheme.Rgb(hex);

    /// <summary>Format a number for an arbitrary pt size (font sizes may be fractional).</summary>
    public static string F(double value) => value.ToString("0.##", Inv);

    /// <summary>
    /// Always gives exactly two decimals, unlike F, which drops trailing zeros.
    /// </summary>
    public static string F2(double value) => value.ToString("0.00", Inv);

    /// <summary>
    /// Example: 1234567 becomes "1,234,567", with invariant-culture group separators.
    /// </summary>
    public static string Int(long value) => value.ToString("N0", Inv);

    #endregion
}
