using System.Globalization;
using System.Text;
using Renbetra.Catalog.Reports.Themes;
using Renbetra.Data.CommandContracts.Options;

namespace Renbetra.Catalog.Reports.Rendering;

/// <summary>
/// The page furniture shared by every full report: wordmark masthead, running head, and
/// footer. Built once here instead of being pasted into each template.
/// </summary>
public static class DocumentShell
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>The paper keyword Typst's <c>page</c> rule accepts.</summary>
    public static string PaperKeyword(PaperSize size) => size switch
    {
        PaperSize.Letter => "us-letter",
        PaperSize.Legal => "us-legal",
        PaperSize.A4 => "a4",
        PaperSize.Tabloid => "us-tabloid",
        PaperSize.Ledger => "us-ledger",
        PaperSize.A0 => "a0",
        PaperSize.A1 => "a1",
        PaperSize.A2 => "a2",
        PaperSize.A3 => "a3",
        PaperSize.A5 => "a5",
        PaperSize.A6 => "a6",
        _ => "us-letter",
    };

    /// <summary>
    /// The <c>set</c> rules that go above the report proper. Kept separate so a template
    /// can still carry its own preamble without this class needing to know about it.
    /// </summary>
    public static void Preamble(
        StringBuilder sb, DocumentTheme t, PdfExportOptions options, string title)
    {
        // Typst takes a dictionary of sides, e.g. (x: 0.83in, top: 0.85in, bottom: 0.85in) for
        // Monograph.
        string margin =
            $"(x: {In(t.MarginX)}, top: {In(t.MarginTop)}, bottom: {In(t.MarginBottom)})";

        // The title sits inside a string literal, so it needs literal escaping here rather than
        // markup escaping.
        sb.AppendLine($"#set document(title: \"{TypstWriter.EscapeLiteral(title)}\")");
        sb.AppendLine(
            $"#set page(paper: \"{PaperKeyword(options.PaperSize)}\", margin: {margin}, " +
            $"fill: {t.PaperColor})");
        // Fonts come from theme constants and are interpolated without escaping, so a font name
        // must not contain a double quote.
        sb.AppendLine(
            $"#set text(font: \"{t.BodyFont}\", size: 10.5pt, fill: {t.InkColor}, " +
            "spacing: 150%)");
        sb.AppendLine("#set par(justify: true)");
        sb.AppendLine();
    }

    /// <summary>
    /// The wordmark masthead: mark and organization on the left, caption or an optional
    /// badge on the right. When a badge is given it replaces <paramref name="rightCaption"/>.
    /// </summary>
    public static string Masthead(
        DocumentTheme t, PdfExportOptions options, string rightCaption, string? rightBadge = null)
    {
        // A blank or whitespace-only organization name prints a placeholder rather than leaving
        // the masthead empty.
        string org = string.IsNullOrWhiteSpace(options.OrganizationName)
            ? "Organization Name"
            : options.OrganizationName!;

        string wordmark;
        // The logo is only used when the file exists at render time; otherwise an outlined LOGO
        // box of about the same height stands in.
        if (!string.IsNullOrWhiteSpace(options.LogoPath) && File.Exists(options.LogoPath!))
        {
            // The path goes into a Typst string literal, so quotes and backslashes (as in Windows
            // paths) must be literal-escaped.
            wordmark = "#box(height: 32pt)[#image(\"" +
                       TypstWriter.EscapeLiteral(options.LogoPath!) + "\", height: 32pt)]";
        }
        else
        {
            wordmark =
                $"#box(width: 33pt, height: 33pt, stroke: 1pt + {t.AccentColor}, radius: 5pt, " +
                $"inset: 0pt)[#align(center + horizon)[#text(font: \"{t.MonoFont}\", size: 8pt, " +
                $"fill: {t.AccentColor})[LOGO]]]";
        }

        string wordmarkBlock =
            "#grid(columns: (auto, auto), column-gutter: 12pt, align: horizon, " +
            $"[{wordmark}], [{TypstWriter.Mono(t, org, 11.0, t.MutedColor)}])";

        // A non-blank badge takes the place of the caption entirely, and its text is upper-cased
        // and set on an accent fill.
        string right = string.IsNullOrWhiteSpace(rightBadge)
            ? $"#text(font: \"{t.MonoFont}\", size: 11pt, fill: {t.MutedColor})[{TypstWriter.Escape(rightCaption)}]"
            : $"#box(fill: {t.AccentColor}, inset: (x: 10pt, y: 8pt), radius: 3pt)" +
              $"[#text(font: \"{t.MonoFont}\", size: 9pt, fill: {t.PaperColor}, tracking: 0.8pt)" +
              $"[#upper[{TypstWriter.Escape(rightBadge)}]]]";

        return $"#grid(columns: (1fr, auto), align: horizon, [{wordmarkBlock}], [{right}]) " +
               $"#v(6pt) #line(length: 100%, stroke: 0.5pt + {t.RuleColor}) #v(14pt)";
    }

    /// <summary>
    /// The running head: an accent label on the left, a muted label on the right, and a rule
    /// beneath.
    /// </summary>
    public static string RunningHeader(DocumentTheme t, string leftAccent, string right) =>
        "[#text(font: \"" + t.MonoFont + "\", size: 9pt)[#text(fill: " + t.AccentColor + ")[" +
        TypstWriter.Escape(leftAccent) + "] #h(1fr) #text(fill: " + t.MutedColor + ")[" +
        TypstWriter.Escape(right) + "]] #v(1pt) #line(length: 100%, stroke: 0.5pt + " +
        t.RuleColor + ")]";

    /// <summary>
    /// The header is wrapped in context so the page counter can be read per page; page 1 gets no
    /// header, leaving the masthead alone there.
    /// </summary>
    public static string SuppressOnFirstPage(string header) =>
        "context { if counter(page).get().first() > 1 { " + header + " } }";

    /// <summary>
    /// The footer with a left label, then page number, with the citation beneath.
    /// </summary>
    public static string RunningFooter(DocumentTheme t, PdfExportOptions options, string left) =>
        $"[#line(length: 100%, stroke: 0.5pt + {t.RuleColor}) #v(1pt) " +
        $"#text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(left)} " +
        $"#h(1fr) #context counter(page).display(){CitationLine(options)}]]";

    /// <summary>
    /// A footer that prints fixed left and right labels instead of a page number.
    /// </summary>
    public static string StaticFooter(
        DocumentTheme t, PdfExportOptions options, string left, string right) =>
        $"[#line(length: 100%, stroke: 0.5pt + {t.RuleColor}) #v(4pt) " +
        $"#text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(left)} " +
        $"#h(1fr) {TypstWriter.Escape(right)}{CitationLine(options)}]]";

    /// <summary>
    /// The footer argument for the <c>page</c> rule. <c>footer-descent</c> lifts the footer
    /// when a citation line follows it.
    /// </summary>
    public static string FooterArgument(PdfExportOptions options, string footer) =>
        string.IsNullOrWhiteSpace(options.Citation)
            ? $"footer: {footer}"
            : $"footer: {footer}, footer-descent: 30% - 11pt";

    /// <summary>The closing citation printed at the end of the body.</summary>
    public static string ClosingCitation(DocumentTheme t, PdfExportOptions options) =>
        string.IsNullOrWhiteSpace(options.Citation)
            ? string.Empty
            : $"#text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.MutedColor})" +
              $"[{TypstWriter.Escape(options.Citation!)}]";

    /// <summary>
    /// The citation goes on its own centred line under the footer row; this is why FooterArgument
    /// reduces footer-descent when a citation is present.
    /// </summary>
    private static string CitationLine(PdfExportOptions options) =>
        string.IsNullOrWhiteSpace(options.Citation)
            ? string.Empty
            : " #linebreak() #h(1fr) " + TypstWriter.Escape(options.Citation!) + " #h(1fr)";

    /// <summary>
    /// Uses invariant culture so a comma decimal separator never appears in the Typst lengths.
    /// </summary>
    private static string In(double inches) => inches.ToString("0.###", Inv) + "in";
}
