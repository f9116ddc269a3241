using System.IO;
using System.Linq;
using System.Text;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>
/// Reports share one shape: a PDF document (paper margins, color fills) with a masthead,
/// running headers and footers. These pieces are that shape, isolated from any particular
/// report model so new reports reuse them.
/// </summary>
public static class DocumentShell
{
    /// <summary>Token replaced by the escaped document title in a cover page.</summary>
    public const string CoverPageTitleToken = "{{title}}";

    /// <summary>Typst paper keyword for a paper size.</summary>
    public static string PaperKeyword(PdfPaperSize size)
        => size == PdfPaperSize.A4 ? "a4" : "us-letter";

    /// <summary>
    /// Typst text arguments setting the document's <c>lang</c> (and <c>region</c>) from an
    /// IETF-style tag, e.g. <c>lang: "en", region: "US"</c>; null when the tag carries no
    /// recognizable language.
    /// </summary>
    public static string? TextLanguage(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            return null;
        }

        // Both separators are accepted, so "en_US" and "en-US" give the same result; the first
        // subtag is always the language.
        var tags = language.Trim().Split('-', '_');
        var lang = tags[0].ToLowerInvariant();
        // A primary subtag must be two or three ASCII letters; anything else, such as "x" or
        // "1234", yields no language setting at all.
        if (lang.Length < 2 || lang.Length > 3 || !IsAsciiLetters(lang))
        {
            return null;
        }

        var arguments = "lang: \"" + lang + "\"";
        // Only the first two-letter subtag becomes the region: "zh-Hant-TW" gives lang "zh",
        // region "TW", skipping the four-letter script.
        for (var i = 1; i < tags.Length; i++)
        {
            // Region is the 2-letter subtag; 4-letter scripts come before it.
            if (tags[i].Length == 2 && IsAsciiLetters(tags[i]))
            {
                arguments += ", region: \"" + tags[i].ToUpperInvariant() + "\"";
                break;
            }
        }

        return arguments;
    }

    private static bool IsAsciiLetters(string value)
    {
        foreach (var c in value)
        {
            // Only ASCII ranges count, so accented or non-Latin letters make the check fail.
            if ((c < 'a' || c > 'z') && (c < 'A' || c > 'Z'))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Writes the document preamble: the title, the page setup for the PDF target, text,
    /// language and paragraph settings, heading rules, and for the PDF target the cover page.
    /// </summary>
    public static void Preamble(
        TextWriter output,
        DocumentTheme t,
        TypstExportOptions options,
        string title)
    {
        // The title is reduced to plain text first, so markup in it can neither break the literal
        // nor leave a blank title undetected.
        var documentTitle = TypstRichText.Plain(title);
        if (string.IsNullOrWhiteSpace(documentTitle))
        {
            documentTitle = Renbetra.Reporting.Typst.Localization.ReportingStrings.Untitled;
        }

        output.WriteLine($"#set document(title: \"{TypstWriter.EscapeLiteral(documentTitle)}\")");
        if (options.Target == TypstOutputFormat.Pdf)
        {
            // Margins are emitted in inches with invariant formatting, e.g. 0.75 becomes "0.75in"
            // and 1.0 becomes "1in".
            var margin = $"(x: {In(t.MarginX)}, top: {In(t.MarginTop)}, bottom: {In(t.MarginBottom)})";
            output.WriteLine($"#set page(paper: \"{PaperKeyword(options.PaperSize)}\", margin: {margin}, fill: {t.PaperColor})");
        }

        // The v7 profile sets smaller, ragged-right text; other themes use 10.5pt and justified
        // paragraphs.
        var size = t.IsV7 ? "10pt" : "10.5pt";
        output.WriteLine($"#set text(font: (\"{t.BodyFont}\", \"Libertinus Serif\"), size: {size}, fill: {t.InkColor}, spacing: 150%)");
        // Language is a separate set rule, emitted only when the tag parses, so an unusable tag
        // leaves Typst's default language.
        var textLanguage = TextLanguage(options.Language);
        if (textLanguage is not null)
        {
            output.WriteLine($"#set text({textLanguage})");
        }

        output.WriteLine(t.IsV7 ? "#set par(justify: false)" : "#set par(justify: true)");
        output.WriteLine("#set heading(numbering: none, outlined: false, bookmarked: true)");
        // Headings that are not bookmarked are shrunk back to body size (level 1 divided by 1.4,
        // level 2 by 1.2) and printed as a plain paragraph in the PDF target.
        if (options.Target == TypstOutputFormat.Pdf)
        {
            output.WriteLine("#show heading.where(bookmarked: false): it => {");
            output.WriteLine("  set text(size: 1em / (if it.level == 1 { 1.4 } else if it.level == 2 { 1.2 } else { 1.0 }), weight: \"regular\")");
            output.WriteLine("  set block(above: auto, below: auto, sticky: false)");
            output.WriteLine("  parbreak()");
            output.WriteLine("  it.body");
            output.WriteLine("}");
        }

        output.WriteLine();
        if (options.Target == TypstOutputFormat.Pdf)
        {
            // The cover comes after all set rules so it inherits the fonts and language, then
            // overrides margins, header and footer on its own page.
            CoverPage(output, options, title);
        }
    }

    /// <summary>
    /// Cover page on its own page without margins, header, footer or numbering: the file is
    /// Typst source, with <see cref="CoverPageTitleToken"/> replaced by the escaped document
    /// title. The numbering reset keeps page 1 the first content page.
    /// </summary>
    public static void CoverPage(TextWriter output, TypstExportOptions options, string title)
    {
        // A missing or unset cover path writes nothing, so the document simply starts with
        // content.
        if (string.IsNullOrWhiteSpace(options.CoverPagePath) || !File.Exists(options.CoverPagePath))
        {
            return;
        }

        var cover = File.ReadAllText(options.CoverPagePath, Encoding.UTF8);
        // The title is escaped for Typst markup here because the cover file is spliced in as
        // source, not as a string literal.
        cover = cover.Replace(CoverPageTitleToken, TypstWriter.Escape(TypstRichText.Plain(title)));
        output.WriteLine("#page(margin: 0pt, header: none, footer: none, numbering: none)[");
        output.WriteLine(cover);
        // Resetting to 0 inside the cover page makes the next page number 1.
        output.WriteLine("#counter(page).update(0)");
        output.WriteLine("]");
        output.WriteLine();
    }

    /// <summary>
    /// Masthead: optional logo and organization name left, caption right;
    /// <paramref name="rightBadge"/> renders the right slot as a filled accent chip.
    /// </summary>
    public static string Masthead(DocumentTheme t, TypstExportOptions options,
        string rightCaption, string? rightBadge = null)
    {
        var hasName = !string.IsNullOrWhiteSpace(options.OrganizationName);
        var hasLogo = !string.IsNullOrWhiteSpace(options.LogoPath) && File.Exists(options.LogoPath!);
        // With both logo and name, the logo is decorative since the name beside it carries the
        // meaning; a lone logo keeps its alt text.
        var left = hasLogo && hasName
            ? $"#grid(columns: (auto, auto), column-gutter: 12pt, align: horizon, "
              + $"[{LogoBox(options, decorative: true)}], "
              + $"[{TypstWriter.Mono(t, options.OrganizationName!, 11, t.MutedColor, 400)}])"
            : hasLogo
                ? LogoBox(options, decorative: false)
                : hasName
                    ? TypstWriter.Mono(t, options.OrganizationName!, 11, t.MutedColor, 400)
                    : string.Empty;
        var right = string.IsNullOrWhiteSpace(rightBadge)
            ? $"#text(font: \"{t.MonoFont}\", size: 11pt, fill: {t.MutedColor})[{TypstWriter.Escape(rightCaption)}]"
            : $"#box(fill: {t.AccentColor}, inset: (x: 10pt, y: 8pt), radius: 3pt)[#text(font: \"{t.MonoFont}\", size: 9pt, fill: {t.PaperColor}, tracking: 0.8pt)[#upper[{TypstWriter.Escape(rightBadge!)}]]]";
        return $"#grid(columns: (1fr, auto), align: horizon, [{left}], [{right}]) "
               + $"#v(6pt) #line(length: 100%, stroke: 0.5pt + {t.RuleColor}) #v(14pt)";
    }

    /// <summary>
    /// Hides a running header/footer on the document's first page.
    /// </summary>
    public static string SuppressOnFirstPage(string header)
        => "context { if counter(page).get().first() > 1 { " + header + " } }";

    /// <summary>
    /// Logo image 32pt high, referenced by its staged asset name. A decorative logo has an
    /// empty alt text and, in the PDF target, is marked as an artifact.
    /// </summary>
    private static string LogoBox(TypstExportOptions options, bool decorative)
    {
        // Backslashes are turned into forward slashes so a Windows-style asset name still resolves
        // as a Typst path.
        var source = TypstRunner.LogoAssetName(options.LogoPath!).Replace('\\', '/');
        var alt = decorative ? string.Empty : Renbetra.Reporting.Typst.Localization.ReportingStrings.Logo;
        var image = $"#box(height: 32pt)[#image(\"{TypstWriter.EscapeLiteral(source)}\", height: 32pt, alt: \"{TypstWriter.EscapeLiteral(alt)}\")]";
        return decorative && options.Target == TypstOutputFormat.Pdf ? $"#pdf.artifact[{image}]" : image;
    }

    /// <summary>
    /// Repeating page header: left accent (mono), right caption, accent-to-muted treatment.
    /// The v7 profile delegates to <see cref="V7Header"/> with the accent as title.
    /// </summary>
    public static string RunningHeader(DocumentTheme t, string leftAccent, string right)
        => t.IsV7 ? V7Header(t, leftAccent) : $"[#text(font: \"{t.MonoFont}\", size: 9pt)[#text(fill: {t.AccentColor})[{TypstWriter.Escape(TypstRichText.Plain(leftAccent))}] #h(1fr) #text(fill: {t.MutedColor})[{TypstWriter.Escape(TypstRichText.Plain(right))}]] #v(1pt) #line(length: 100%, stroke: 0.5pt + {t.RuleColor})]";

    /// <summary>
    /// v7 header: title right-aligned over a full-width 1pt rule.
    /// </summary>
    public static string V7Header(DocumentTheme t, string title)
        => "[#text(size: 10pt)[#align(right)[" + TypstWriter.Escape(TypstRichText.Plain(title)) + "]] #v(3pt, weak: true) #line(length: 100%, stroke: 1pt)]";

    /// <summary>
    /// v7 footer: a full-width 1pt rule over the left caption and page X of Y.
    /// </summary>
    public static string V7Footer(DocumentTheme t, string left)
    {
        var leftCaption = string.IsNullOrWhiteSpace(left)
            ? string.Empty
            : $"#text(size: 8.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(TypstRichText.Plain(left))}]";
        // The localized "0 of 1" pattern is escaped before formatting so that only the inserted
        // counter calls stay live Typst code.
        var pageCaption = string.Format(
            TypstWriter.Escape(Renbetra.Reporting.Typst.Localization.ReportingStrings._0Of1),
            "#counter(page).display()",
            "#counter(page).final().first()");
        // The page caption sits in a context block because the current and final page counters can
        // only be read there.
        return $"[#line(length: 100%, stroke: 1pt) #v(3pt, weak: true) #text(size: 10pt)[{leftCaption} #h(1fr) #context [{pageCaption}]]]";
    }

    /// <summary>Repeating page footer: left caption, page number right.</summary>
    public static string RunningFooter(DocumentTheme t, string left)
        => t.IsV7
            ? V7Footer(t, left)
            : $"[#line(length: 100%, stroke: 0.5pt + {t.RuleColor}) #v(1pt) #text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(TypstRichText.Plain(left))} #h(1fr) #context counter(page).display()]]";

    /// <summary>Repeating page footer with a static right caption instead of the page number.</summary>
    public static string StaticFooter(DocumentTheme t, string left, string right)
        => $"[#line(length: 100%, stroke: 0.5pt + {t.RuleColor}) #v(4pt) #text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(TypstRichText.Plain(left))} #h(1fr) {TypstWriter.Escape(TypstRichText.Plain(right))}]]";

    /// <summary>Typst length in inches.</summary>
    private static string In(double inches)
        => inches.ToString("0.###", Inv) + "in";

    private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;
}
