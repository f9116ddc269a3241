/*
 * Turns an item list into Typst markup for a codebook, either returned as a string by Build or
 * streamed to a writer by WriteAsync. Build runs WriteAsync to completion into an in-memory
 * writer. WriteAsync writes the document preamble. For targets other than HTML it then adds a
 * cover page and opens a page block with a running header and footer, closing it at the end. It
 * then writes a citation section, followed by one section per item type, skipping variables and
 * represented variables.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst;

public static class CodebookTypstRenderer
{
    public static string Build(
        ItemList itemList,
        Themes.DocumentTheme theme,
        TypstExportOptions options,
        ItemRenderContext context)
    {
        var builder = new StringWriter();
        // Blocks until the whole document has been written, so the caller receives the finished
        // text.
        WriteAsync(builder, itemList, theme, options, context).GetAwaiter().GetResult();
        return builder.ToString();
    }

    public static async Task WriteAsync(
        TextWriter output,
        ItemList itemList,
        Themes.DocumentTheme theme,
        TypstExportOptions options,
        ItemRenderContext context)
    {
        ArgumentNullException.ThrowIfNull(itemList);

        var title = context.Best(itemList.DublinCoreMetadata.Title);
        if (string.IsNullOrWhiteSpace(title))
        {
            title = ReportingStrings.Codebook;
        }

        // The running header gets the plain-text title truncated with a limit of 48, while the
        // footer and cover use the full title.
        var runningTitle = RenderFormat.Truncate(TypstRichText.Plain(title), 48);
        var isHtml = options.Target == DocumentGeneration.TypstOutputFormat.Html;
        DocumentShell.Preamble(output, theme, options, title);

        // HTML output gets no cover and no page wrapper; the bracket opened here is closed under
        // the same check at the end.
        if (!isHtml)
        {
            AppendCover(output, theme, options, title, itemList);
            var header = DocumentShell.RunningHeader(theme, runningTitle, ReportingStrings.Codebook);
            var footer = DocumentShell.RunningFooter(theme, title + " — " + ReportingStrings.Codebook);
            output.WriteLine($"#page(header: {header}, footer: {footer})[");
        }

        var writer = new ItemMarkupWriter(output, context);

        writer.SectionTitle(ReportingStrings.Citation);
        writer.Citation(itemList.DublinCoreMetadata, true);
        writer.KeyValue(ReportingStrings.PersistentID, itemList.PersistentId);
        writer.KeyValue(ReportingStrings.Citation, itemList.UserCitation);
        writer.FlushPending();

        // GroupBy yields types in order of their first appearance, with items in list order inside
        // each group.
        foreach (var group in itemList.Items.GroupBy(x => x.ItemType))
        {
            if (group.Key == DdiItemType.Variable || group.Key == DdiItemType.RepresentedVariable)
            {
                continue;
            }

            // Physical instances are captioned with the singular label; every other type uses the
            // plural.
            var caption = group.Key == DdiItemType.PhysicalInstance
                ? DdiItemType.GetLabelForItemType(group.Key)
                : DdiItemType.GetPluralLabelForItemType(group.Key);
            writer.SectionTitle(caption);

            foreach (var item in group)
            {
                await writer.NestedItemAsync(item).ConfigureAwait(false);
            }
        }

        writer.FlushPending();
        if (!isHtml)
        {
            output.WriteLine("]");
        }
    }

    private static void AppendCover(
        TextWriter output,
        Themes.DocumentTheme t,
        TypstExportOptions options,
        string title,
        ItemList itemList)
    {
        var footer = DocumentShell.StaticFooter(t, ReportingStrings.Codebook, string.Format(ReportingStrings.Generated0, RenderFormat.GeneratedOn(DateTime.Now)));
        output.WriteLine("#page(footer: " + footer + ")[");
        output.WriteLine(DocumentShell.Masthead(t, options, ReportingStrings.Codebook, null));
        output.WriteLine("#v(60pt)");
        // Plain title length picks the size: over 48 chars gives 26pt, 29–48 gives 34pt, up to 28
        // gives 42pt; e.g. 30 chars gives 34pt.
        var titleSize = TypstRichText.Plain(title).Length > 48 ? 26 : TypstRichText.Plain(title).Length > 28 ? 34 : 42;
        output.WriteLine("#align(center)[");
        output.WriteLine("  #block(width: 90%)[#align(center)[" +
            TypstWriter.Heading(1, "#text(size: " + titleSize + "pt, weight: 700)[" + TypstRichText.Inline(title, null, false, true) + "]") +
            "]]");
        output.WriteLine("  #v(30pt)");
        output.WriteLine("  " + TypstWriter.Mono(t, RenderFormat.Count(itemList.Items.Count), 30, t.InkColor, 400) +
            " #v(4pt) #text(font: \"" + t.MonoFont + "\", size: 10pt, fill: " + t.MutedColor + ")[#upper[" + TypstWriter.Escape(ReportingStrings.Items) + "]]");
        // Closes the centred block, then the cover page opened above.
        output.WriteLine("]");
        output.WriteLine("]");
        output.WriteLine();
    }
}
