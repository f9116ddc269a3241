/*
 * Turns a PhysicalInstance into Typst markup written to a TextWriter. Write picks one of three
 * paths: the HTML target, a delegate for V7 themes, or the default PDF layout of preamble, cover
 * page, front-matter page and one page of variable blocks. AppendAppendix emits the same body
 * without a preamble, under an "Appendix" outline entry, with bookmarks shifted one level deeper
 * so several data files can share one output. Every path takes its variables from
 * BuildVariableInfos. That method walks variables in logical-record order, joins each to its
 * statistic by composite id, and decides whether the variable shows a frequency table or summary
 * statistics plus missing-value frequencies. Each entry point builds its own ItemRenderContext
 * from the theme and options, and no state is kept between calls.
 */
using System.Globalization;
using System.Text;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.ItemRenderers;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Builds a complete Typst document for the Data Dictionary (Physical Instance): cover, front matter
/// (abstract, keywords, file summary), then one section per variable in <see cref="LogicalRecord"/>
/// order. On the HTML target the same model is emitted as scrolling HTML elements.
/// </summary>
public static class DataDictionaryTypstRenderer
{
    /// <summary>
    /// Buffers Write into a StringWriter and returns the text, so it takes the same HTML, V7 and
    /// PDF branches.
    /// </summary>
    public static string Build(PhysicalInstance physicalInstance, DocumentTheme theme, TypstExportOptions options)
    {
        var writer = new StringWriter();
        Write(writer, physicalInstance, theme, options);
        return writer.ToString();
    }

    public static void Write(
        TextWriter output,
        PhysicalInstance physicalInstance,
        DocumentTheme theme,
        TypstExportOptions options)
    {
        // Only physicalInstance is checked here; theme and options are dereferenced without a null
        // check.
        if (physicalInstance == null) throw new ArgumentNullException(nameof(physicalInstance));

        // The target is tested before the theme version, so a V7 theme still gets the generic HTML
        // output on the HTML target.
        if (options.Target == TypstOutputFormat.Html)
        {
            WriteHtml(output, physicalInstance, theme, options);
            return;
        }

        if (theme.IsV7)
        {
            DataDictionaryV7TypstRenderer.Write(output, physicalInstance, theme, options);
            return;
        }

        // This context serves only to resolve the title for the preamble; AppendPdfBody builds its
        // own context from the same theme and options.
        var context = new ItemRenderContext(theme, options);
        var title = TitleOf(physicalInstance, context);
        DocumentShell.Preamble(output, theme, options, title);
        AppendPdfBody(output, physicalInstance, theme, options);
    }

    /// <summary>
    /// Appends this data file's body as an appendix element (its own TOC entry) with no
    /// preamble — many data files can share one output.
    /// </summary>
    public static void AppendAppendix(
        TextWriter output,
        PhysicalInstance physicalInstance,
        DocumentTheme theme,
        TypstExportOptions options)
    {
        var context = new ItemRenderContext(theme, options);
        var title = TitleOf(physicalInstance, context);
        // The title fills the {0} slot of the localized appendix format; the result becomes the
        // level-1 bookmark on the cover.
        var outlineEntry = string.Format(ReportingStrings.Appendix0, title);

        if (options.Target == TypstOutputFormat.Html)
        {
            // The HTML branch ignores outlineEntry and formats the same appendix heading itself
            // inside AppendHtmlBody.
            AppendHtmlBody(output, physicalInstance, theme, options, asAppendix: true);
            return;
        }

        if (theme.IsV7)
        {
            DataDictionaryV7TypstRenderer.AppendBody(output, physicalInstance, theme, options, outlineEntry);
            return;
        }

        // A shift of 1 moves the front-matter and variable bookmarks from level 1 to 2, and
        // variable bookmarks from 2 to 3, nesting them under the cover's appendix bookmark.
        AppendPdfBody(output, physicalInstance, theme, options, bookmarkShift: 1, outlineEntry: outlineEntry);
    }

    private static string TitleOf(PhysicalInstance physicalInstance, ItemRenderContext context)
    {
        // Takes the first identification whose derived name is not blank, or null when none yields
        // one.
        var fileName = physicalInstance.FileIdentifications
            .Select(f => GetFileName(f))
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));

        // Priority is the Dublin Core title in the context's best language, then the file name,
        // then the generic label. For example, with no title and a Path of "data/survey.sav" the
        // title is "survey.sav".
        return FirstNonEmpty(context.Best(physicalInstance.DublinCoreMetadata.Title), fileName, ReportingStrings.DataDictionary);
    }

    private static void AppendPdfBody(
        TextWriter output,
        PhysicalInstance physicalInstance,
        DocumentTheme theme,
        TypstExportOptions options,
        int bookmarkShift = 0,
        string? outlineEntry = null)
    {
        var context = new ItemRenderContext(theme, options);
        var title = TitleOf(physicalInstance, context);
        var description = context.Best(physicalInstance.DublinCoreMetadata.Description) ?? string.Empty;
        var keywords = BuildKeywords(physicalInstance);
        var variables = BuildVariableInfos(physicalInstance, context);
        // Falls back to 0 when there is no FileStructure or when CaseQuantity has no value.
        var recordCount = physicalInstance.FileStructure?.CaseQuantity ?? 0;
        // The running header gets the plain-text title cut to 48 characters, the same threshold
        // the cover uses for its smallest title size.
        var runningId = RenderFormat.Truncate(TypstRichText.Plain(title), 48);

        // The order is fixed: each of the three calls writes its own complete #page block, so the
        // cover always precedes front matter and the variable pages.
        AppendCover(output, theme, options, title, variables.Count, recordCount, outlineEntry);
        AppendFrontMatter(output, theme, title, runningId, description, keywords, variables.Count, recordCount, bookmarkShift);
        AppendVariablePages(output, theme, title, runningId, variables, bookmarkShift);
    }

    private static void WriteHtml(
        TextWriter output,
        PhysicalInstance physicalInstance,
        DocumentTheme theme,
        TypstExportOptions options)
    {
        var context = new ItemRenderContext(theme, options);
        var title = TitleOf(physicalInstance, context);
        DocumentShell.Preamble(output, theme, options, title);
        // AppendHtmlBody writes no style, so only this standalone path emits the HTML style
        // fragment.
        output.WriteLine(HtmlFragments.Style());
        AppendHtmlBody(output, physicalInstance, theme, options, asAppendix: false);
    }

    /// <summary>
    /// The HTML-target document body as flowable elements (no preamble or style) — the unit spliced
    /// per data file.
    /// </summary>
    private static void AppendHtmlBody(
        TextWriter output,
        PhysicalInstance physicalInstance,
        DocumentTheme theme,
        TypstExportOptions options,
        bool asAppendix)
    {
        var context = new ItemRenderContext(theme, options);
        // The file name is resolved again here, apart from TitleOf, because the summary table
        // shows it as a row of its own.
        var fileName = physicalInstance.FileIdentifications
            .Select(f => GetFileName(f))
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n));
        var title = TitleOf(physicalInstance, context);
        var description = context.Best(physicalInstance.DublinCoreMetadata.Description) ?? string.Empty;
        var variables = BuildVariableInfos(physicalInstance, context);
        var recordCount = physicalInstance.FileStructure?.CaseQuantity ?? 0;

        // An appendix gets a level-1 Typst heading and places its variables at level 2. A
        // standalone document uses the H1 fragment and places its variables at level 1.
        if (asAppendix)
            output.WriteLine("#heading(level: 1)[" + TypstWriter.Escape(string.Format(ReportingStrings.Appendix0, title)) + "]");
        else
            output.WriteLine(HtmlFragments.H1(title));

        if (!string.IsNullOrWhiteSpace(description))
            output.WriteLine(TypstRichText.Block(description, null, true));

        // Cells alternate label and value to fill the two-column table. The file-name pair appears
        // only when a name is known, and the last pair has no trailing separator.
        var summary = new StringBuilder();
        if (!string.IsNullOrWhiteSpace(fileName))
            summary.Append($"[{TypstWriter.Escape(ReportingStrings.FileName)}], [{TypstWriter.Escape(fileName)}], ");

        summary.Append($"[{TypstWriter.Escape(ReportingStrings.Variables)}], [{TypstWriter.Escape(RenderFormat.Count(variables.Count))}], ");
        summary.Append($"[{TypstWriter.Escape(ReportingStrings.Cases)}], [{TypstWriter.Escape(RenderFormat.Count(recordCount))}]");
        output.WriteLine("#html.elem(\"div\", attrs: (class: \"file-summary\"))[#table(columns: (auto, auto), " + summary + ")]");

        AppendVariableBlocksHtml(output, variables, asAppendix ? 2 : 1);
    }

    public static void AppendVariableBlocksHtml(TextWriter output, List<VariableInfo> variables, int headingLevel)
    {
        foreach (var variable in variables)
            AppendVariableHtml(output, variable, headingLevel);
    }

    private static void AppendVariableHtml(TextWriter output, VariableInfo v, int headingLevel)
    {
        // Clamps the level to 1..5. The missing-values subheading below also caps at 5, so at
        // level 5 it shares the variable heading's level.
        var level = Math.Min(Math.Max(headingLevel, 1), 5);
        // Shows the name alone when the label is blank or matches the name exactly
        // (case-sensitive). Otherwise it shows "Name — Label", for example "AGE — Age in years".
        var sectionTitle = string.IsNullOrWhiteSpace(v.Label) || string.Equals(v.Name, v.Label, StringComparison.Ordinal)
            ? v.Name
            : $"{v.Name} — {v.Label}";
        output.WriteLine($"#heading(level: {level})[{TypstRichText.Inline(sectionTitle, null, true, false)}]");

        var meta = HtmlFragments.HeaderRow(ReportingStrings.Type, ReportingStrings.Valid, ReportingStrings.Invalid, ReportingStrings.Range)
          + $"[{TypstWriter.Escape(v.Type)}], [{TypstWriter.Escape(v.Valid)}], [{TypstWriter.Escape(v.Invalid)}], [{TypstWriter.Escape(v.Range)}]";
        output.WriteLine(HtmlFragments.ClassedTable("meta", "(auto, auto, auto, auto)", meta));

        if (!string.IsNullOrWhiteSpace(v.Note))
            output.WriteLine(TypstRichText.Block(v.Note, null, true));

        var culture = VariablePresenter.StatisticCulture();
        // A coded variable's frequency table already includes its missing buckets, so the method
        // returns before the statistics and missing-value sections.
        if (v.IsCoded)
        {
            output.WriteLine(HtmlFragments.FrequencyTable(v.Frequencies, true, culture));
            return;
        }

        if (v.Statistics.Count > 0)
            output.WriteLine(HtmlFragments.StatTable(v.Statistics));

        // Only non-coded variables reach this point; their missing categories get a separate table
        // under a subheading one level deeper.
        if (v.MissingFrequencies.Count > 0)
        {
            output.WriteLine($"#heading(level: {Math.Min(level + 1, 5)})[{TypstWriter.Escape(ReportingStrings.MissingValues)}]");
            output.WriteLine(HtmlFragments.FrequencyTable(v.MissingFrequencies, true, culture));
        }
    }

    private static void AppendCover(
        TextWriter output,
        DocumentTheme t,
        TypstExportOptions options,
        string title,
        int variableCount,
        long recordCount,
        string? outlineEntry = null)
    {
        // The footer embeds the current local time, so two runs over the same input produce
        // different text.
        var footer = DocumentShell.StaticFooter(t, ReportingStrings.DataDictionary, string.Format(ReportingStrings.Generated0, RenderFormat.GeneratedOn(DateTime.Now)));
        var tiles = new List<StatTile>
        {
            new(RenderFormat.Count(variableCount), ReportingStrings.Variables),
            new(RenderFormat.Count(recordCount), ReportingStrings.Cases)
        };

        output.WriteLine($"#page(footer: {footer})[");

        // Written only in appendix mode. This level-1 bookmark is the parent that the shifted
        // front-matter and variable bookmarks nest under.
        if (!string.IsNullOrWhiteSpace(outlineEntry))
            output.WriteLine(TypstWriter.Bookmark(1, outlineEntry));

        output.WriteLine(DocumentShell.Masthead(t, options, ReportingStrings.DataDictionary, null));
        output.WriteLine("#v(60pt)");

        // Scale the title down for long titles so it never overflows a page.
        var titleLength = TypstRichText.Plain(title).Length;
        // Three size tiers by plain-text length: more than 48 characters gives 26pt, 29 to 48
        // gives 34pt, and up to 28 gives 42pt. A 30-character title, for example, renders at 34pt.
        var titleSize = titleLength > 48 ? 26 : titleLength > 28 ? 34 : 42;

        output.WriteLine("#align(center)[");
        output.WriteLine("  #block(width: 90%)[#align(center)[" + TypstWriter.Heading(1, $"#text(size: {titleSize}pt, weight: 700)[{TypstRichText.Inline(title)}]") + "]]");
        output.WriteLine("  #v(16pt)");
        // Registry themes get a plain subtitle; other themes get an italic, larger subtitle
        // followed by a short accent-colored rule.
        if (t.IsRegistry)
        {
            output.WriteLine($"  #text(size: 16pt, fill: {t.MutedColor})[{TypstWriter.Escape(ReportingStrings.StatisticalDataFile)}]");
        }
        else
        {
            output.WriteLine($"  #text(size: 18pt, fill: {t.MutedColor}, style: \"italic\")[{TypstWriter.Escape(ReportingStrings.StatisticalDataFile)}]");
            output.WriteLine("  #v(22pt) #line(length: 64pt, stroke: 2pt + " + t.AccentColor + ")");
        }

        output.WriteLine("  #v(30pt)");
        output.WriteLine(StatTiles(t, tiles));
        // The first bracket closes the centered alignment opened above, and the second closes the
        // cover page.
        output.WriteLine("]");
        output.WriteLine("]");
        output.WriteLine();
    }

    private static void AppendFrontMatter(
        TextWriter output,
        DocumentTheme t,
        string title,
        string runningId,
        string abstractText,
        IReadOnlyList<string> keywords,
        int variableCount,
        long recordCount,
        int bookmarkShift = 0)
    {
        var header = DocumentShell.RunningHeader(t, runningId, ReportingStrings.FrontMatter);
        var footer = DocumentShell.RunningFooter(t, title + " — " + ReportingStrings.DataDictionary);

        output.WriteLine($"#page(header: {header}, footer: {footer})[");
        // The bookmark sits at level 1 plus the shift, capped at 6, the deepest level passed on
        // here.
        output.WriteLine(TypstWriter.Bookmark(Math.Min(1 + bookmarkShift, 6), ReportingStrings.FrontMatter));

        // Abstract and keywords appear only when present. The file summary and the reading guide
        // that follow are always written side by side in a two-column grid.
        if (!string.IsNullOrWhiteSpace(abstractText))
        {
            output.WriteLine(TypstWriter.Heading(2, TypstWriter.SectionHeader(t, ReportingStrings.Abstract)));
            output.WriteLine("#block(width: 100%)[#text(size: 11pt)[" + TypstRichText.Block(abstractText, null, false) + "]]");
        }

        if (keywords.Count > 0)
        {
            output.WriteLine(TypstWriter.Heading(2, TypstWriter.SectionHeader(t, ReportingStrings.Keywords)));
            output.WriteLine(TypstWriter.Chips(t, keywords));
            output.WriteLine("#v(20pt)");
        }

        // These are the same two counts as the cover tiles, rendered here as table rows through
        // FileSummaryTable.
        var tiles = new List<StatTile>
        {
            new(RenderFormat.Count(variableCount), ReportingStrings.Variables),
            new(RenderFormat.Count(recordCount), ReportingStrings.Cases)
        };

        var fileSummary = TypstWriter.Heading(2, TypstWriter.SectionHeader(t, ReportingStrings.FileSummary)) + " " + FileSummaryTable(t, tiles);
        var howToRead = TypstWriter.Heading(2, TypstWriter.SectionHeader(t, ReportingStrings.ReadingThisDocument))
          + " #text(size: 11pt)[" + TypstWriter.Escape(ReportingStrings.DataDictionaryReadingText) + "]";

        output.WriteLine($"#grid(columns: (1fr, 1fr), column-gutter: 26pt, align: top, [{fileSummary}], [{howToRead}])");
        output.WriteLine("]");
        output.WriteLine();
    }

    private static void AppendVariablePages(
        TextWriter output,
        DocumentTheme t,
        string title,
        string runningId,
        List<VariableInfo> variables,
        int bookmarkShift = 0)
    {
        var header = DocumentShell.RunningHeader(t, runningId, ReportingStrings.Variables);
        var footer = DocumentShell.RunningFooter(t, title + " — " + ReportingStrings.DataDictionary);

        output.WriteLine($"#page(header: {header}, footer: {footer})[");
        output.WriteLine(TypstWriter.Bookmark(Math.Min(1 + bookmarkShift, 6), ReportingStrings.Variables));

        // Variable bookmarks go one level below the "Variables" bookmark (2 plus shift, capped at
        // 6). Headings stay at level 2 whatever the shift, which is why the two levels are passed
        // separately.
        AppendVariableBlocks(output, t, variables, Math.Min(2 + bookmarkShift, 6), 2);

        output.WriteLine("]");
        output.WriteLine();
    }

    public static void AppendVariableBlocks(
        TextWriter output,
        DocumentTheme t,
        List<VariableInfo> variables,
        int bookmarkLevel)
    {
        // Uses one level for both bookmarks and headings.
        AppendVariableBlocks(output, t, variables, bookmarkLevel, bookmarkLevel);
    }

    /// <summary>
    /// Bookmarks and headings are rendered at independent levels.
    /// </summary>
    public static void AppendVariableBlocks(
        TextWriter output,
        DocumentTheme t,
        List<VariableInfo> variables,
        int bookmarkLevel,
        int headingLevel)
    {
        foreach (var variable in variables)
        {
            // The bookmark is written before its block so the outline entry lands at the start of
            // the variable.
            output.WriteLine(TypstWriter.Bookmark(bookmarkLevel, variable.Name));
            output.WriteLine(RenderVariable(t, variable, headingLevel));
        }
    }

    // ---- Rendering ------------------------------------------------------------

    private static string RenderVariable(DocumentTheme t, VariableInfo v, int headingLevel)
    {
        // Valid, Invalid and Range hold "—" when the variable has no statistic, so the line always
        // renders.
        var meta = $"{TypstWriter.Escape(ReportingStrings.Valid)} {TypstWriter.Escape(v.Valid)}"
          + $"  #h(14pt) {TypstWriter.Escape(ReportingStrings.Invalid)} {TypstWriter.Escape(v.Invalid)}"
          + $"  #h(14pt) {TypstWriter.Escape(ReportingStrings.Range)} {TypstWriter.Escape(v.Range)}";

        // Coded variables show their frequency table; all others show the statistics grid, which
        // may be empty.
        var viz = v.IsCoded
          ? TypstWriter.FrequencyTable(t, v.Frequencies)
          : NumericViz(t, v);

        // The missing-values table is appended only for non-coded variables, since coded tables
        // already list missing buckets in their second group.
        if (!v.IsCoded && v.MissingFrequencies.Count > 0)
        {
            var missingLabel = $"#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: {t.MutedColor})[#upper[{TypstWriter.Escape(ReportingStrings.MissingValues)}]]";
            viz = $"{viz} #block(above: 16pt, below: 0pt)[{missingLabel}] "
              + $"#block(above: 3pt, width: 100%)[{TypstWriter.FrequencyTable(t, v.MissingFrequencies)}]";
        }

        // The note uses a fixed color rather than one from the theme, and adds spacing only when a
        // note exists.
        var note = string.IsNullOrWhiteSpace(v.Note)
          ? "" : $"#text(size: 11pt, style: \"italic\", fill: {TypstWriter.Rgb("6B6256")})[{TypstRichText.Inline(v.Note, null, false, false)}] #v(10pt)";

        // More than 18 combined rows lets the block break across pages. For example, 12 frequency
        // rows plus 7 missing rows gives 19, so the value passed as breakable is "true".
        var largeFrequency = v.Frequencies.Count + v.MissingFrequencies.Count > 18;
        var unbreakable = largeFrequency ? "true" : "false";

        // Registry themes get a two-part card and return early; the code after this branch is the
        // default layout.
        if (t.IsRegistry)
        {
            // The numeral carries the accent and a filled pill holds the type note.
            var typePill = $"#box(fill: {t.InkColor}, inset: (x: 8pt, y: 3pt), radius: 4pt)"
              + $"[#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: white)[{TypstWriter.Escape(v.Type)}]]";

            var headingBlock = TypstWriter.Heading(headingLevel,
                $"#block(below: 7pt)[#grid(columns: (auto, 1fr), column-gutter: 12pt, align: horizon,"
                + $" [{TypstWriter.Mono(t, v.Name, 14, t.AccentColor, 600)}],"
                + $" [#text(size: 14pt, weight: 600)[{TypstRichText.Inline(v.Label, null, false, false)}]])]");

            // A stroked card that does not fragment across pages. Variables whose frequency tables
            // themselves outgrow a page opt back into breaking rather than overflow the page.
            return $"#block(breakable: {unbreakable}, below: 16pt, width: 100%, stroke: 0.5pt + {t.RuleColor}, radius: 8pt, clip: true)[\n"
              + $"  #block(fill: {t.SurfaceColor}, inset: (x: 16pt, y: 12pt), width: 100%, above: 0pt, below: 0pt)[\n"
              + $"    {headingBlock}\n"
              + $"    #grid(columns: (1fr, auto), column-gutter: 12pt, align: horizon,\n"
              + $"      [#text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[{meta}]],\n"
              + $"      [{typePill}])\n"
              + $"  ]\n"
              + $"  #block(inset: (x: 16pt, y: 13pt), width: 100%, above: 0pt, below: 0pt, stroke: (top: 0.5pt + {t.RuleColor}))[\n"
              + $"    {note}{viz}\n"
              + $"  ]\n"
              + $"]";
        }

        // In the default layout the type joins the Valid, Invalid and Range line instead of a
        // separate pill.
        var typeLine = TypstWriter.Escape(ReportingStrings.Type) + " — " + TypstWriter.Escape(v.Type);
        var heading = TypstWriter.Heading(headingLevel, $"#block(below: 5pt)[#grid(columns: (auto, 1fr), column-gutter: 12pt, align: bottom,"
          + $" [{TypstWriter.Mono(t, v.Name, 15, t.AccentColor, 600)}],"
          + $" [#text(size: 16pt, weight: 600)[{TypstRichText.Inline(v.Label, null, false, false)}]])]");

        return $"#block(breakable: {unbreakable}, below: 24pt)[\n"
          + $"  {heading}\n"
          + $"  #text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[{typeLine}  #h(14pt) {meta}] #v(12pt)\n"
          + $"  {note}{viz}\n"
          + $"]";
    }

    private static string NumericViz(DocumentTheme t, VariableInfo v)
    {
        // Wraps the statistics grid; coded variables never reach this.
        return TypstWriter.StatGrid(t, v.Statistics);
    }

    private static string FileSummaryTable(DocumentTheme t, IReadOnlyList<StatTile> rows)
    {
        // Registry themes get a rounded, stroked two-column table, with each label muted and each
        // value in mono. Other themes use the dotted-row table.
        if (t.IsRegistry)
        {
            var body = new StringBuilder();
            foreach (var r in rows)
                body.Append($"[#text(size: 12.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(r.Label)}]], [{TypstWriter.Mono(t, r.Value, 12, null, 400)}],\n");

            return $"#box(radius: 8pt, clip: true)[\n"
              + $"  #table(\n"
              + $"    columns: (auto, 1fr),\n"
              + $"    stroke: 0.5pt + {t.RuleColor},\n"
              + $"    inset: (x: 14pt, y: 8pt),\n"
              + $"    align: (left + horizon, right + horizon),\n"
              + $"    fill: white,\n"
              + $"    {body}\n"
              + $"  )\n"
              + $"]";
        }

        return TypstWriter.DottedRowTable(t, rows.Select(row =>
          (
            $"#text(size: 13pt, fill: {t.MutedColor})[{TypstWriter.Escape(row.Label)}]",
            TypstWriter.Mono(t, row.Value, 12, null, 400)
          )));
    }

    private static string StatTiles(DocumentTheme t, IReadOnlyList<StatTile> tiles)
    {
        // One auto-width column per tile, for example "auto, auto" for the two tiles built by the
        // callers.
        var widths = string.Join(", ", Enumerable.Repeat("auto", tiles.Count));

        var cells = new StringBuilder();
        if (t.IsRegistry)
        {
            foreach (var tile in tiles)
            {
                cells.Append($"[#box(fill: white, stroke: 0.5pt + {t.RuleColor}, radius: 6pt, inset: (x: 22pt, y: 16pt))[#align(center)["
                  + $"{TypstWriter.Mono(t, tile.Value, 26, t.InkColor, 500)} #v(4pt) #text(size: 10pt, fill: {t.MutedColor})[#upper[{TypstWriter.Escape(tile.Label)}]]]]], ");
            }

            // Each cell ends with ", ", so the last one leaves a trailing comma, which Typst
            // accepts in argument lists.
            return $"#grid(columns: ({widths}), column-gutter: 14pt, {cells})";
        }
        else
        {
            foreach (var tile in tiles)
            {
                cells.Append($"[#align(center)[{TypstWriter.Mono(t, tile.Value, 30, t.InkColor, 400)} #v(4pt) #text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[#upper[{TypstWriter.Escape(tile.Label)}]]]], ");
            }

            return $"#grid(columns: ({widths}), column-gutter: 56pt, {cells})";
        }
    }

    // ---- Model extraction ------------------------------------------------------

    private static List<string> BuildKeywords(PhysicalInstance physicalInstance)
    {
        var keywords = new List<string>();
        // Coverage or its topical part may be absent; keywords and subjects are pooled into one
        // list.
        var topic = physicalInstance.Coverage?.TopicalCoverage;
        if (topic != null)
        {
            keywords.AddRange(topic.Keywords.Select(x => x.Value));
            keywords.AddRange(topic.Subjects.Select(x => x.Value));
        }

        // Drops blanks, trims, then removes duplicates case-insensitively, keeping the first
        // spelling. For example, "Health" and " health " yield just "Health".
        return keywords
          .Where(k => !string.IsNullOrWhiteSpace(k))
          .Select(k => k.Trim())
          .Distinct(StringComparer.OrdinalIgnoreCase)
          .ToList();
    }

    internal static Dictionary<IdentifierTriple, VariableStatistic> BuildStatisticsLookup(PhysicalInstance physicalInstance)
    {
        var statisticsLookup = new Dictionary<IdentifierTriple, VariableStatistic>();
        // The first statistic for each composite id wins. Later duplicates and statistics without
        // a variable reference are skipped.
        foreach (var stat in physicalInstance.Statistics)
        {
            if (stat.VariableReference != null && !statisticsLookup.ContainsKey(stat.VariableReference.CompositeId))
                statisticsLookup.Add(stat.VariableReference.CompositeId, stat);
        }

        return statisticsLookup;
    }

    public static List<VariableInfo> BuildVariableInfos(PhysicalInstance physicalInstance, ItemRenderContext context)
    {
        var culture = VariablePresenter.StatisticCulture();
        var variables = new List<VariableInfo>();

        // Order follows data relationships, then logical records, then variables in each record. A
        // variable listed in two records therefore produces two entries.
        IEnumerable<Variable> orderedVariables = physicalInstance.DataRelationships
          .SelectMany(x => x.LogicalRecords)
          .SelectMany(x => x.VariablesInRecord);

        var statisticsLookup = BuildStatisticsLookup(physicalInstance);
        foreach (var variable in orderedVariables)
        {
            // Cancellation is checked once per variable, so a long file can stop between
            // variables.
            context.CancellationToken.ThrowIfCancellationRequested();

            // Without a match, statistic stays null and the info keeps its "—" placeholders,
            // IsCoded false and empty lists.
            statisticsLookup.TryGetValue(variable.CompositeId, out var statistic);
            var info = new VariableInfo
            {
                Name = context.Best(variable.ItemName) ?? string.Empty,
                Label = context.Best(variable.Label) ?? string.Empty,
                Note = context.Best(variable.Description) ?? string.Empty,
                Type = VariablePresenter.TypeLabel(variable),
                Valid = "—",
                Invalid = "—",
                Range = "—"
            };

            if (statistic != null)
            {
                // Counts are cast to long before formatting; a missing Valid or Invalid value
                // leaves the "—" placeholder.
                if (statistic.Valid.HasValue) info.Valid = RenderFormat.Count((long)statistic.Valid.Value);
                if (statistic.Invalid.HasValue) info.Invalid = RenderFormat.Count((long)statistic.Invalid.Value);
                info.Range = Range(statistic, variable, context.DecimalPositions, culture);

                var allMissingValues = variable.GetAllDefinedMissingValues();
                // A variable is coded when its category count is at most MaxFrequencyCategories
                // and at least one category is not a defined missing value. With a limit of 20, 25
                // categories gives not coded, and 5 categories that are all missing also gives not
                // coded.
                var isCoded = statistic.UnfilteredCategoryStatistics.Count <= context.MaxFrequencyCategories
                  && statistic.UnfilteredCategoryStatistics.Any(x => !allMissingValues.ValueIsInMissing(x.CategoryValue));
                info.IsCoded = isCoded;

                // Coded variables keep every category. Non-coded variables keep only the
                // missing-value categories, for the separate missing table.
                IEnumerable<CategoryStatistics> ordered = isCoded
                  ? statistic.UnfilteredCategoryStatistics
                  : statistic.UnfilteredCategoryStatistics.Where(x => allMissingValues.ValueIsInMissing(x.CategoryValue));
                // Natural sort orders the string values numerically where possible, so "2" comes
                // before "10".
                var buckets = ordered.OrderBy(x => x.CategoryValue, new NaturalSortComparer<string>()).ToList();

                if (info.IsCoded)
                {
                    info.Frequencies = BuildFrequencies(variable, buckets, allMissingValues, culture);
                }
                else
                {
                    // Non-coded variables get summary statistics and a missing-values table;
                    // Frequencies stays empty.
                    info.Statistics = BuildStatistics(statistic, variable, context.DecimalPositions, culture);
                    info.MissingFrequencies = BuildMissingFrequencies(statistic, variable, buckets, allMissingValues, culture);
                }
            }

            variables.Add(info);
        }

        return variables;
    }

    // Frequency tables show each distinct value file-wide. Percentages are count / total of the
    // listed buckets, so each table sums to 100%; a zero total is floored to 1.
    private static List<TypstWriter.FrequencyRow> BuildFrequencies(
        Variable variable, List<CategoryStatistics> buckets, List<string> allMissingValues, CultureInfo culture)
    {
        // Lists non-missing buckets first and missing buckets second, each in the caller's natural
        // order. Percentages use the total of all listed buckets. For example, buckets 1:30, 2:60
        // and 9 (missing):10 give 30%, 60% and then 10% in the invalid group.
        var codes = variable.GatherAllCodes();
        var format = variable.GetNumericFormatCode();
        var total = buckets.Sum(c => c.Frequency);
        // Flooring the total to 1 avoids dividing by zero; every row then shows 0%.
        if (total <= 0) total = 1;

        var rows = new List<TypstWriter.FrequencyRow>();
        foreach (var invalidGroup in new[] { false, true })
        {
            foreach (var bucket in buckets)
            {
                var isInvalid = allMissingValues.ValueIsInMissing(bucket.CategoryValue);
                if (isInvalid != invalidGroup)
                    continue;

                rows.Add(FrequencyRowFor(variable, codes, format, bucket, total, isInvalid, culture));
            }
        }

        return rows;
    }

    private static List<TypstWriter.FrequencyRow> BuildMissingFrequencies(
        VariableStatistic statistic, Variable variable, List<CategoryStatistics> buckets, List<string> allMissingValues, CultureInfo culture)
    {
        var missing = buckets.Where(x => allMissingValues.ValueIsInMissing(x.CategoryValue)).ToList();
        if (missing.Count == 0)
            return new List<TypstWriter.FrequencyRow>();

        var codes = variable.GatherAllCodes();
        var format = variable.GetNumericFormatCode();
        // Missing percentages are relative to valid cases plus the listed missing counts. For
        // example, Valid 90 and missing 6 and 4 give a total of 100, so the rows show 6% and 4%.
        var total = (statistic.Valid ?? 0) + missing.Sum(c => c.Frequency);
        if (total <= 0) total = 1;

        var rows = new List<TypstWriter.FrequencyRow>();
        foreach (var bucket in missing)
            rows.Add(FrequencyRowFor(variable, codes, format, bucket, total, true, culture));

        return rows;
    }

    private static TypstWriter.FrequencyRow FrequencyRowFor(
        Variable variable, List<Code> codes, string format, CategoryStatistics bucket, double total, bool isInvalid, CultureInfo culture)
    {
        var code = VariablePresenter.FormatCategoryValue(bucket.CategoryValue, format, culture);
        // Code labels are looked up only when the variable has codes. Without a label, the row
        // falls back to the formatted value, or "(blank)" when that is empty.
        var label = codes.Count > 0 ? bucket.CategoryValue.GetLabelForCategoryValue(codes) : null;
        if (string.IsNullOrEmpty(label))
            label = string.IsNullOrEmpty(code) ? "(blank)" : code;

        // The percentage uses the unrounded frequency; only the displayed count is rounded to a
        // whole number.
        var percent = bucket.Frequency / total * 100d;
        return new TypstWriter.FrequencyRow(code, label, RenderFormat.Count((long)Math.Round(bucket.Frequency)), percent, isInvalid);
    }

    private static List<TypstWriter.StatPair> BuildStatistics(
        VariableStatistic statistic, Variable variable, int decimalPositions, CultureInfo culture)
    {
        var stats = new List<TypstWriter.StatPair>();
        // Minimum and maximum prefer the numeric value unless it is absent or NaN, then fall back
        // to the "Minimum"/"Maximum" user attribute shown verbatim. Mean, median and standard
        // deviation are formatted with the variable-aware presenter.
        if (statistic.Minimum is { } min && !double.IsNaN(min))
            stats.Add(new TypstWriter.StatPair(ReportingStrings.Minimum, RenderFormat.Number(min), false));
        else if (statistic.GetUserAttribute("Minimum")?.Value is { } minText && !string.IsNullOrWhiteSpace(minText))
            stats.Add(new TypstWriter.StatPair(ReportingStrings.Minimum, minText, false));
        if (statistic.Maximum is { } max && !double.IsNaN(max))
            stats.Add(new TypstWriter.StatPair(ReportingStrings.Maximum, RenderFormat.Number(max), false));
        else if (statistic.GetUserAttribute("Maximum")?.Value is { } maxText && !string.IsNullOrWhiteSpace(maxText))
            stats.Add(new TypstWriter.StatPair(ReportingStrings.Maximum, maxText, false));
        if (statistic.Mean is { } mean && !double.IsNaN(mean))
            stats.Add(new TypstWriter.StatPair(ReportingStrings.Mean, VariablePresenter.FormatStatistic(mean, variable, decimalPositions, culture), true));
        // The placeholder check hides a median of exactly 0 along with NaN, so a true zero median
        // is also omitted.
        if (statistic.Get(SummaryStatisticType.Median) is { } median && !IsPlaceholderMedian(median))
            stats.Add(new TypstWriter.StatPair(ReportingStrings.Median, VariablePresenter.FormatStatistic(median, variable, decimalPositions, culture), false));
        if (statistic.StandardDeviation is { } sd && !double.IsNaN(sd))
            stats.Add(new TypstWriter.StatPair(ReportingStrings.StdDev, VariablePresenter.FormatStatistic(sd, variable, decimalPositions, culture), false));

        return stats;
    }

    /// <summary>
    /// True for a null-statistic placeholder: NaN or a literal 0. Such a median row is omitted.
    /// </summary>
    private static bool IsPlaceholderMedian(double median) => double.IsNaN(median) || median == 0d;

    private static string? Range(VariableStatistic statistic, Variable variable, int decimalPositions, CultureInfo culture)
    {
        // Both numeric bounds give "min–max" joined by an en dash. Otherwise both user-attribute
        // bounds are joined the same way. A mix of one numeric and one attribute bound yields "—".
        if (statistic.Minimum.HasValue && statistic.Maximum.HasValue &&
            !double.IsNaN(statistic.Minimum.Value) && !double.IsNaN(statistic.Maximum.Value))
        {
            return RenderFormat.Number(statistic.Minimum.Value) + "–" + RenderFormat.Number(statistic.Maximum.Value);
        }

        var min = statistic.GetUserAttribute("Minimum")?.Value;
        var max = statistic.GetUserAttribute("Maximum")?.Value;
        if (!string.IsNullOrWhiteSpace(min) && !string.IsNullOrWhiteSpace(max))
            return min + "–" + max;

        return "—";
    }

    internal static string? GetFileName(DataFileIdentification identification)
    {
        // The name comes from Path first, then Uri, then the human-readable location as given,
        // without path splitting.
        if (identification == null)
            return null;

        if (!string.IsNullOrWhiteSpace(identification.Path))
            return LastPathSegment(identification.Path);

        if (identification.Uri != null)
        {
            var uri = identification.Uri;
            string location;
            if (!uri.IsAbsoluteUri)
                location = Uri.UnescapeDataString(uri.ToString());
            else if (uri.IsFile)
                location = uri.LocalPath;
            else
                location = Uri.UnescapeDataString(uri.AbsolutePath);

            return LastPathSegment(location);
        }

        return identification.HumanReadableLocation?.Best;
    }

    internal static string LastPathSegment(string location)
    {
        if (string.IsNullOrWhiteSpace(location))
            return location;

        // Trailing separators are trimmed first, so "dir/sub/" yields "sub". Both forward and back
        // slashes count as separators.
        var trimmed = location.TrimEnd('/', '\\');
        var index = trimmed.LastIndexOfAny(new[] { '/', '\\' });
        if (index < 0)
            return trimmed;

        return trimmed.Substring(index + 1);
    }

    private static string FirstNonEmpty(params string?[] values)
    {
        // Returns an empty string when every candidate is null or blank.
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }

    /// <summary>
    /// Holds display-ready strings for one variable. Frequencies is filled only when IsCoded is
    /// true, while Statistics and MissingFrequencies are filled only when it is false. The lists
    /// start empty so renderers can test Count without null checks.
    /// </summary>
    public sealed class VariableInfo
    {
        public string Name { get; set; }
        public string Label { get; set; }
        public string? Note { get; set; }
        public string Type { get; set; }
        public string Valid { get; set; }
        public string Invalid { get; set; }
        public string Range { get; set; }
        public bool IsCoded { get; set; }
        public List<TypstWriter.FrequencyRow> Frequencies { get; set; } = new();
        public List<TypstWriter.FrequencyRow> MissingFrequencies { get; set; } = new();
        public List<TypstWriter.StatPair> Statistics { get; set; } = new();
    }

    /// <summary>
    /// A value and label pair shared by the cover's stat tiles and the front-matter file summary
    /// rows.
    /// </summary>
    private sealed class StatTile
    {
        public StatTile(string value, string label)
        {
            Value = value;
            Label = label;
        }

        public string Value { get; }
        public string Label { get; }
    }
}
