/*
 * Writes a metadata validation report as Typst: a preamble, a page wrapper with running header and
 * footer for non-HTML targets, a masthead and title block stamped with the generation time, then
 * one section per check name. Results are grouped by ValidationCheckName, and LINQ GroupBy keeps
 * groups in the order each name first appears. Each section states how many applicable results
 * passed and lists the applicable ones that failed, with item type, label and message. Build wraps
 * Write and returns the text.
 */
using System.Text;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Renders metadata validation results as a document: one section per quality
/// check, with the checks that applied and the items that failed.
/// </summary>
public static class MetadataValidationTypstRenderer
{
    /// <summary>Builds the validation report document.</summary>
    public static string Build(
        IReadOnlyList<MetadataValidationResult> results,
        string? title,
        DocumentTheme theme,
        TypstExportOptions options)
    {
        StringWriter output = new();
        Write(output, results, title, theme, options);
        return output.ToString();
    }

    /// <summary>Writes the validation report document.</summary>
    public static void Write(
        TextWriter output,
        IReadOnlyList<MetadataValidationResult> results,
        string? title,
        DocumentTheme theme,
        TypstExportOptions options)
    {
        // A null list is rejected; an empty list still yields the header and title block, just
        // with no sections.
        if (results == null)
        {
            throw new ArgumentNullException(nameof(results));
        }

        // A blank title falls back to the report name, which also fills the header caption
        // whatever title is given.
        string documentTitle = string.IsNullOrWhiteSpace(title) ? ReportingStrings.MetadataValidationReport : title!;
        string masthead = RenderFormat.Truncate(documentTitle, 48);
        bool isHtml = options.Target == TypstOutputFormat.Html;

        DocumentShell.Preamble(output, theme, options, documentTitle);
        if (!isHtml)
        {
            string headerTypst = DocumentShell.SuppressOnFirstPage(
                DocumentShell.RunningHeader(theme, masthead, ReportingStrings.MetadataValidationReport));
            string footerTypst = DocumentShell.RunningFooter(theme, documentTitle);
            output.WriteLine($"#page(header: {headerTypst}, footer: {footerTypst})[");
        }

        // Unlike the item document, the masthead and hero block are written for every target, HTML
        // included.
        output.WriteLine(DocumentShell.Masthead(theme, options, ReportingStrings.MetadataValidationReport));

        StringBuilder hero = new();
        hero.Append("#block(width: 100%)[#set par(justify: false, spacing: 0pt); #set text(hyphenate: false);");
        hero.Append($" #text(font: \"{theme.MonoFont}\", size: 9pt, fill: {theme.AccentColor}, tracking: 1.3pt, bottom-edge: \"bounds\")[#upper[{TypstWriter.Escape(ReportingStrings.MetadataValidationReport)}]]");
        hero.Append("#v(20pt)");
        hero.Append(' ').Append(TypstWriter.Heading(1,
            $"#text(size: 24pt, weight: 700, top-edge: \"cap-height\")[{TypstWriter.EscapeBreakable(documentTitle)}]"));
        hero.Append("#v(10pt)");
        // The timestamp comes from local DateTime.Now, so two runs of the same results never
        // produce identical output.
        hero.Append($" #text(size: 10pt, style: \"italic\", fill: {theme.MutedColor})[{TypstWriter.Escape(string.Format(ReportingStrings.Generated0, RenderFormat.GeneratedOn(DateTime.Now)))}]");
        hero.Append(']');
        output.WriteLine(hero.ToString());
        output.WriteLine("#v(20pt)");

        foreach (IGrouping<string, MetadataValidationResult> grouping in results.GroupBy(x => x.ValidationCheckName))
        {
            List<MetadataValidationResult> checks = grouping.ToList();
            // For three results under one name, two applicable with one valid and one not
            // applicable, totalApplicable is 2 and passed is 1; not-applicable results are neither
            // counted nor listed.
            int totalApplicable = checks.Count(x => x.IsApplicable);
            int passed = checks.Count(x => x.IsApplicable && x.IsValid);

            // HTML gets a plain level-one heading; paged output gets a bookmark plus a level-two
            // themed section header.
            if (isHtml)
            {
                output.WriteLine("#heading(level: 1)[" + TypstWriter.Escape(grouping.Key) + "]");
            }
            else
            {
                output.WriteLine(TypstWriter.Bookmark(1, grouping.Key));
                output.WriteLine(TypstWriter.Heading(2, TypstWriter.SectionHeader(theme, grouping.Key)));
            }

            string summary = totalApplicable > 0
                ? string.Format(ReportingStrings._0N0of1N0ItemsPassedThisQualityCheck, passed, totalApplicable)
                : ReportingStrings.ThisQualityCheckDidNotApplyToAnyItems;
            output.WriteLine("#block(width: 100%, below: 8pt)[#text(size: 11pt)[" + TypstWriter.Escape(summary) + "]]");

            List<MetadataValidationResult> failed = checks.Where(x => x.IsApplicable && !x.IsValid).ToList();
            if (failed.Count > 0)
            {
                output.WriteLine("#block(below: 4pt)[#text(size: 11pt, weight: 600)[" + TypstWriter.Escape(ReportingStrings.FailedChecks) + "]]");
                // Each failure becomes an escaped content block, so labels and messages cannot
                // break the markup, and the blocks are joined as arguments to one list call.
                IEnumerable<string> items = failed.Select(badResult =>
                {
                    string itemTypeName = ItemFormatPool.Instance.GetLabelForItemType(badResult.RelatedItem.ItemType);
                    return "[" + TypstWriter.Escape($"{itemTypeName}: {badResult.RelatedItem.DisplayLabel}. {badResult.Message}.") + "]";
                });
                output.WriteLine("#list(indent: 6pt, spacing: 8pt, " + string.Join(", ", items) + ")");
            }

            output.WriteLine("#v(14pt)");
        }

        if (!isHtml)
        {
            // Closes the page block opened for non-HTML targets.
            output.WriteLine("]");
        }
    }
}
