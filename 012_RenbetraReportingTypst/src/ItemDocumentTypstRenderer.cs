/*
 * Turns one item into a complete Typst document: a preamble, a page wrapper with running header
 * and footer for non-HTML targets, a title block whose style depends on the target and theme, the
 * item body drawn by the renderer registered for its type, and then optional appendices. Build is
 * a synchronous wrapper that blocks on WriteAsync and returns the written text. The
 * ItemRenderContext is shared state: WriteAsync sets its summary flags, visited mark, level and
 * header suppression, and the appendix step reads the dataset and instrument collections held on
 * the same context.
 */
using System.Text;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Renders one item — a study unit, instrument, dataset and so on — together
/// with the ones it's usefully shown alongside, as a Typst document.
/// </summary>
public static class ItemDocumentTypstRenderer
{
    /// <summary>Builds a Typst document for a single item.</summary>
    public static string Build(
        IVersionable item,
        DocumentTheme theme,
        TypstExportOptions options,
        ItemRenderContext context)
    {
        // Writes into an in-memory buffer and blocks until WriteAsync completes, so the returned
        // string holds the whole document, appendices included.
        StringWriter output = new();
        WriteAsync(output, item, theme, options, context).GetAwaiter().GetResult();
        return output.ToString();
    }

    /// <summary>Builds a Typst document for a single item, and all of the items attached to it.</summary>
    public static async System.Threading.Tasks.Task WriteAsync(
        TextWriter output,
        IVersionable item,
        DocumentTheme theme,
        TypstExportOptions options,
        ItemRenderContext context)
    {
        // Rejects a null item before anything reads its ItemType.
        if (item == null)
        {
            throw new ArgumentNullException(nameof(item));
        }

        // Groups and study units show datasets and instruments in summary form.
        if (item.ItemType == DdiItemType.Group || item.ItemType == DdiItemType.SubGroup ||
            item.ItemType == DdiItemType.StudyUnit)
        {
            // These flags are set on the caller's context and are not reset here, so a context
            // reused for another item keeps summarising.
            context.SummarizeDatasets = true;
            context.SummarizeInstruments = true;
        }

        // If the pool has no label for the type, the generic metadata string is used so the
        // eyebrow, bookmark and header always have text.
        string typeLabel = ItemFormatPool.Instance.GetLabelForItemType(item.ItemType);
        if (string.IsNullOrWhiteSpace(typeLabel))
        {
            typeLabel = ReportingStrings.Metadata;
        }

        // The title may be null; each later use falls back to typeLabel when it is blank, while
        // the masthead is a plain-text form shortened by Truncate with a limit of 48.
        string? title = TitleOf(item, context);
        string masthead = RenderFormat.Truncate(TypstRichText.Plain(string.IsNullOrWhiteSpace(title) ? typeLabel : title), 48);
        bool isHtml = options.Target == TypstOutputFormat.Html;

        DocumentShell.Preamble(output, theme, options, string.IsNullOrWhiteSpace(title) ? typeLabel : title);

        if (!isHtml)
        {
            // The header is suppressed on the first page, where the masthead and title block
            // already appear; the footer shows the type label alone when there is no title,
            // otherwise "masthead — type label".
            string headerTypst = DocumentShell.SuppressOnFirstPage(
                DocumentShell.RunningHeader(theme, masthead, typeLabel));
            string footerTypst = DocumentShell.RunningFooter(
                theme,
                string.IsNullOrWhiteSpace(title) ? typeLabel : $"{masthead} — {typeLabel}");
            // Opens the page block; its closing bracket is written after the item body is flushed.
            output.WriteLine($"#page(header: {headerTypst}, footer: {footerTypst})[");
        }

        if (isHtml)
        {
            // HTML output gets its own style, an escaped eyebrow paragraph and a level-one heading
            // instead of the Typst masthead.
            output.WriteLine(HtmlFragments.Style());
            output.WriteLine(HtmlFragments.Paragraph(TypstWriter.Escape(typeLabel), "eyebrow"));
            output.WriteLine(HtmlFragments.H1(string.IsNullOrWhiteSpace(title) ? typeLabel : title!));
        }
        else if (theme.IsV7)
        {
            output.WriteLine(DocumentShell.Masthead(theme, options, typeLabel));
            output.WriteLine(TypstWriter.Bookmark(1, string.IsNullOrWhiteSpace(title) ? typeLabel : title!));

            output.WriteLine($"#block(below: 6pt)[#text(font: \"{theme.MonoFont}\", size: 9pt, fill: {theme.MutedColor}, tracking: 1.3pt)[#upper[{TypstWriter.Escape(typeLabel)}]]]");

            output.WriteLine(TypstWriter.Heading(1, TypstWriter.V7Banner(
                theme, string.IsNullOrWhiteSpace(title) ? typeLabel : title!, 20, 0)));
            output.WriteLine("#v(4pt)");
        }
        else
        {
            output.WriteLine(DocumentShell.Masthead(theme, options, typeLabel));
            output.WriteLine(TypstWriter.Bookmark(1, string.IsNullOrWhiteSpace(title) ? typeLabel : title!));

            StringBuilder hero = new();
            // Justification and hyphenation are turned off so the caption and title are not
            // stretched or split; when there is no title the caption itself becomes the level-one
            // heading so the document still has one.
            hero.Append("#block(width: 100%)[#set par(justify: false, spacing: 0pt); #set text(hyphenate: false);");
            string caption = $"#text(font: \"{theme.MonoFont}\", size: 9pt, fill: {theme.AccentColor}, tracking: 1.3pt, bottom-edge: \"bounds\")[#upper[{TypstWriter.Escape(typeLabel)}]]";
            hero.Append(' ').Append(string.IsNullOrWhiteSpace(title)
                ? TypstWriter.Heading(1, caption)
                : caption);
            if (!string.IsNullOrWhiteSpace(title))
            {
                hero.Append("#v(20pt)");
                hero.Append(' ').Append(TypstWriter.Heading(1,
                    $"#text(size: 24pt, weight: 700, top-edge: \"cap-height\")[{TypstRichText.Inline(title!)}]"));
            }

            hero.Append(']');
            output.WriteLine(hero.ToString());
            output.WriteLine("#v(20pt)");
        }

        ItemMarkupWriter writer = new(output, context);
        // The root is marked visited and populated before its renderer runs;
        // SuppressNextItemHeader is set because the title block above already heads the document,
        // and Level starts at 1.
        context.MarkVisited(item);
        await context.EnsurePopulatedAsync(item).ConfigureAwait(false);
        context.SuppressNextItemHeader = true;
        context.Level = 1;
        await context.Renderers.Resolve(item.ItemType).RenderAsync(item, writer).ConfigureAwait(false);
        // Pending writer output is flushed before the page block is closed so it stays inside the
        // page wrapper.
        writer.FlushPending();

        if (!isHtml)
        {
            output.WriteLine("]");
        }

        // Appendices are written after the page block closes and after rendering, because they
        // read the collections on the context.
        await AppendAppendicesAsync(output, theme, options, context).ConfigureAwait(false);
    }

    /// <summary>
    /// Data dictionaries and instrument specifications that were collected while
    /// rendering, each in their own appendix, when the options ask for them.
    /// </summary>
    private static async System.Threading.Tasks.Task AppendAppendicesAsync(
        TextWriter output,
        DocumentTheme theme,
        TypstExportOptions options,
        ItemRenderContext context)
    {
        if (options.IncludeDataDictionaries)
        {
            foreach (PhysicalInstance dataset in context.CollectedDatasets)
            {
                // Each collected dataset is populated before its data dictionary appendix is
                // written.
                await context.EnsurePopulatedAsync(dataset).ConfigureAwait(false);
                DataDictionaryTypstRenderer.AppendAppendix(output, dataset, theme, options);
            }
        }

        if (options.IncludeInstrumentSpecifications)
        {
            // Languages are computed once and shared by every instrument appendix.
            IReadOnlyList<string> languages = TypstDocumentGenerator.GetLanguages(options);
            foreach (Instrument instrument in context.CollectedInstruments)
            {
                await context.EnsurePopulatedAsync(instrument).ConfigureAwait(false);
                SurveySpecificationTypstRenderer.AppendAppendix(output, instrument, languages, theme, options);
            }
        }
    }

    internal static string? TitleOf(IVersionable item, ItemRenderContext context)
        => TitleOf(item, context.Options.Language, context.Options.Audience);

    /// <summary>
    /// A non-blank DisplayLabel wins; otherwise a Dublin Core title is chosen by Best for the
    /// language and audience; items with neither interface yield null.
    /// </summary>
    internal static string? TitleOf(IVersionable item, string? language, string? audience)
    {
        if (item is IDescribable describable && !string.IsNullOrWhiteSpace(describable.DisplayLabel))
        {
            return describable.DisplayLabel;
        }

        if (item is IDublinCoreDescribable dublinCore)
        {
            return ItemRenderContext.Best(dublinCore.DublinCoreMetadata.Title, language, audience);
        }

        return null;
    }

}
