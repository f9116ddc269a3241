using System.Globalization;
using System.Linq;
using System.Text;
using Renbetra.Reporting.Typst.Localization;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>
/// Inline HTML element builders for Typst's HTML export, shared by the fragment builders.
/// Captions and data values are escaped with <c>TypstWriter</c>; rich labels pass through
/// <see cref="TypstRichText.Inline"/>.
/// </summary>
public static class HtmlFragments
{
    /// <summary>The single styling rule of a fragment: page palette via <c>html.elem</c>.</summary>
    public static string Style()
        => "#html.elem(\"style\", \"body { font-family: 'Segoe UI', -apple-system, sans-serif; color: #1a1a1a; margin: 2rem auto; max-width: 60rem; padding: 0 1rem; line-height: 1.5; } h1 { font-size: 1.9rem; border-bottom: 2px solid #ccc; padding-bottom: 0.4rem; } h2 { font-size: 1.3rem; margin-top: 2.2rem; border-bottom: 1px solid #ddd; padding-bottom: 0.25rem; } h3 { font-size: 1.05rem; margin-top: 1.6rem; } h4 { font-size: 0.95rem; margin-top: 1.2rem; } table { border-collapse: collapse; margin: 0.75rem 0; } td, th { border: 1px solid #ddd; padding: 0.3rem 0.7rem; } th { background: #f5f5f5; text-align: left; font-weight: 600; } .meta td, .meta th, .file-summary td { border: none; padding: 0.15rem 1.5rem 0.15rem 0; color: #444; background: none; } .freq td:nth-child(3), .freq td:nth-child(4), .freq th:nth-child(3), .freq th:nth-child(4) { text-align: right; } .contents td:last-child { color: #666; text-align: right; } .dashboard { display: flex; flex-wrap: wrap; gap: 2.5rem; margin: 1rem 0 0.5rem; } .dashboard .stat-number { font-size: 1.6rem; font-weight: 600; } .dashboard .stat-label { color: #888; font-size: 0.8rem; letter-spacing: 0.06em; text-transform: uppercase; } .eyebrow { color: #888; font-size: 0.85rem; letter-spacing: 0.06em; text-transform: uppercase; margin-bottom: 0.2rem; } .caption { color: #666; font-size: 0.8rem; letter-spacing: 0.05em; text-transform: uppercase; margin: 1rem 0 0.25rem; } .logic { border-left: 3px solid #999; padding-left: 0.75rem; color: #333; } code { background: #f5f5f5; padding: 0.1rem 0.3rem; }\")";

    /// <summary>Document heading.</summary>
    public static string H1(string text)
        => "#html.elem(\"h1\")[" + TypstRichText.Inline(text, null, true, false) + "]";

    /// <summary>
    /// A paragraph, optionally classed. The content is Typst markup.
    /// </summary>
    public static string Paragraph(string content, string? cssClass = null)
    {
        // The class is inserted unescaped, so callers pass only fixed class names without quotes.
        var attrs = cssClass is null ? string.Empty : ", attrs: (class: \"" + cssClass + "\")";
        return $"#html.elem(\"p\"{attrs})[{content}]";
    }

    /// <summary>
    /// A classed <c>div</c> hosting a Typst <c>#table</c> (the styling targets the div class).
    /// </summary>
    public static string ClassedTable(string cssClass, string columns, string cells)
        => $"#html.elem(\"div\", attrs: (class: \"{cssClass}\"))[#table(columns: {columns},\n{cells})]";

    /// <summary>A header table row (<c>table.header</c>).</summary>
    public static string HeaderRow(params string[] captions)
        => "table.header(" + string.Join(", ", captions.Select(c => "[" + TypstWriter.Escape(c) + "]")) + "),\n";

    /// <summary>
    /// A frequency table for a value-domain summary: Value, Label, Frequency, and optionally
    /// percent of total. Multilingual labels pass through <see cref="TypstRichText.Inline"/>.
    /// </summary>
    public static string FrequencyTable(
        IReadOnlyList<TypstWriter.FrequencyRow> rows, bool includePercent, CultureInfo culture)
    {
        // An empty row list gives an empty string rather than a table holding only a header.
        if (rows.Count == 0)
        {
            return string.Empty;
        }

        var cells = new StringBuilder();
        cells.Append(includePercent
            ? HeaderRow(ReportingStrings.Value, ReportingStrings.Label, ReportingStrings.Frequency, ReportingStrings.PercentOfTotal)
            : HeaderRow(ReportingStrings.Value, ReportingStrings.Label, ReportingStrings.Frequency));
        foreach (var row in rows)
        {
            // Invalid (out-of-domain) rows are italicized, not bolded.
            var code = row.IsInvalid ? "#emph[" + TypstWriter.Escape(row.Code) + "]" : TypstWriter.Escape(row.Code);
            var label = row.IsInvalid ? "#emph[" + TypstRichText.Inline(row.Label, null, true, false) + "]" : TypstRichText.Inline(row.Label, null, true, false);
            cells.Append($"[{code}], [{label}], [{TypstWriter.Escape(row.Count)}],");
            if (includePercent)
            {
                // The percent uses the caller's culture with at most two decimals, e.g. 12.345
                // becomes "12.35%" in en-US and "12,35%" in fr.
                var percent = string.Format(culture, "{0:0.##}%", row.Percent);
                cells.Append($" [{TypstWriter.Escape(percent)}],");
            }

            cells.AppendLine();
        }

        // The column count has to match the number of cells appended per row, three or four, or
        // Typst would wrap cells into the wrong rows.
        var columns = includePercent ? "(auto, auto, auto, auto)" : "(auto, auto, auto)";
        return ClassedTable("freq", columns, cells.ToString());
    }

    /// <summary>
    /// Table of observed statistics: one column per statistic, labels in the header row and
    /// values below.
    /// </summary>
    public static string StatTable(IReadOnlyList<TypstWriter.StatPair> pairs)
    {
        if (pairs.Count == 0)
        {
            return string.Empty;
        }

        // The header has one caption per pair and the values fill exactly one row, because the
        // column count equals the number of pairs.
        var header = HeaderRow(pairs.Select(p => p.Label).ToArray());
        var cells = string.Join(", ", pairs.Select(p => "[" + TypstWriter.Escape(p.Value) + "]"));
        return ClassedTable(
            "stats",
            pairs.Count.ToString(System.Globalization.CultureInfo.InvariantCulture),
            header + cells);
    }
}
