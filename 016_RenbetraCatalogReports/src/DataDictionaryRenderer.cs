/*
 * Turns a data frame's metadata into Typst markup for a data dictionary and returns it as one
 * string. Build either renders a lone data file itself or hands off to BuildForDataset, which
 * groups sections per data file in the tree. Both paths first gather keywords and one VariableInfo
 * per column. They then append to a single StringBuilder in a fixed order: preamble, cover, front
 * matter, variable pages. Each Append method opens a #page and closes it with "]", so pages are
 * appended whole and one after another. Coded columns become frequency tables; other columns
 * become statistic grids, histograms and missing-value tables.
 */
using System.Collections.Concurrent;
using System.Text;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Catalog.Reports.Rendering;
using Renbetra.Catalog.Reports.Themes;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace Renbetra.Catalog.Reports;

/// <summary>
/// Renders a data frame as a data dictionary: cover, front matter with a file summary, then the
/// variables, each with a value-label frequency table or summary statistics and case counts.
/// </summary>
public static class DataDictionaryRenderer
{
    /// <summary>
    /// Returns the Typst source for the whole document. A frame goes to BuildForDataset if it
    /// describes a dataset, has no data file, carries additional frames or has members. Only a lone
    /// data file is rendered here, with its title, abstract and variables taken from the frame
    /// itself.
    /// </summary>
    public static string Build(
        DataFrameContext df,
        DocumentTheme theme,
        PdfExportOptions options,
        ConcurrentDictionary<string, SummaryStatistics> columnStatistics)
    {
        var ctx = df.MetadataContext;
        var language = options.Language;

        // Registry documents either describe a Dataset (which can carry a whole tree of data
        // files) or are a data file on their own (dataset absent, or committed before its
        // dataset). Datasets document their descriptive entity and list every file; a data
        // file behaves exactly as it always has.
        if (df.DescribesDataset || !df.HasDataFile || df.AdditionalFrames.Count > 0 || df.Members.Count > 0)
        {
            return BuildForDataset(df, theme, options, columnStatistics);
        }

        // Blank and whitespace-only candidates are skipped, so a title of "  " falls through to
        // the first label, then to the fixed text.
        var title = FirstNonEmpty(
            df.Frame.GetTitle(ctx)?.GetValueOrDefault(language),
            df.Frame.GetFirstLabel(ctx, ""),
            "Data Dictionary");

        var description = df.Frame.GetDescription(ctx)?.GetValueOrDefault(language) ?? "";
        var keywords = BuildKeywords(df, ctx);
        // columnStatistics is checked by column name before a column's own metadata statistics, so
        // a caller can supply statistics computed elsewhere.
        var variables = BuildVariables(df, ctx, language, columnStatistics);

        // Keep the running header short enough to fit beside the page number.
        var runningId = title.Length > 48 ? title[..48] : title;

        var sb = new StringBuilder();
        // The preamble has to come first; every call after it appends one complete page.
        DocumentShell.Preamble(sb, theme, options, title);
        AppendCover(sb, theme, options, title, variables.Count, df.RecordCount);
        AppendFrontMatter(sb, theme, options, title, runningId, description, keywords,
            variables.Count, df.RecordCount);
        AppendVariablePages(sb, theme, options, title, runningId, variables);

        return sb.ToString();
    }

    /// <summary>
    /// Document a Dataset that may carry a whole tree of data files. Sections are grouped per
    /// file; a file committed under another version of the dataset is headed with that version.
    /// </summary>
    private static string BuildForDataset(
        DataFrameContext df,
        DocumentTheme theme,
        PdfExportOptions options,
        ConcurrentDictionary<string, SummaryStatistics> columnStatistics)
    {
        // The title, abstract and descriptive sections come from the descriptive entity, while
        // variables and counts come from every data file in the tree. The cover and front matter
        // therefore show totals across all files.
        var ctx = df.MetadataContext;
        var language = options.Language;
        var dataset = df.DescriptiveEntity;

        var title = FirstNonEmpty(
            dataset.GetTitle(ctx)?.GetValueOrDefault(language),
            dataset.GetFirstLabel(ctx, ""),
            "Data Dictionary");

        var description = dataset.GetDescription(ctx)?.GetValueOrDefault(language) ?? "";
        var keywords = BuildKeywords(df, ctx);
        // For example, a 60-character title is cut to its first 48 characters, and a 48-character
        // title is kept whole.
        var runningId = title.Length > 48 ? title[..48] : title;

        var files = new List<(string Title, List<VariableInfo> Variables, long RecordCount)>();
        // Each entry pairs the dataset version that holds the file with the file's frame. A file
        // held by df itself compares equal to df and keeps its bare title.
        foreach (var (version, frame) in df.DataFilesInTree)
        {
            // The file name from the distribution is preferred, then the frame's title and first
            // label, then the fixed "Data file".
            var fileTitle = FirstNonEmpty(
                frame.Distribution?.GetFileName(ctx),
                frame.Frame.GetTitle(ctx)?.GetValueOrDefault(language),
                frame.Frame.GetFirstLabel(ctx, ""),
                "Data file");

            // A file committed under an earlier version heads its section with that version,
            // so summaries of different times are never read as one file.
            if (version != df)
            {
                // For example, a version titled "Wave A" holding "people.csv" heads its section
                // "Wave A: people.csv".
                fileTitle = FirstNonEmpty(
                                version.DescriptiveEntity.GetTitle(ctx)?.GetValueOrDefault(language),
                                version.DescriptiveEntity.GetFirstLabel(ctx, ""),
                                "Dataset") + ": " + fileTitle;
            }

            // A fresh empty cache is passed here, so TryGetValue in BuildVariables never finds an
            // entry. Each file's statistics therefore come from its column metadata, and the
            // caller's columnStatistics plays no part in this path.
            files.Add((fileTitle, BuildVariables(frame, ctx, language, new ConcurrentDictionary<string, SummaryStatistics>()), frame.RecordCount));
        }

        // The totals add up over all files. With no files both are 0, and the front matter then
        // states that the dataset has no data files.
        var variableCount = files.Sum(@file => @file.Variables.Count);
        var recordCount = files.Sum(@file => @file.RecordCount);

        var sb = new StringBuilder();
        DocumentShell.Preamble(sb, theme, options, title);
        // Passing a file count adds a leading tile on the cover. The kind reads "Dataset series"
        // when df has members.
        AppendCover(sb, theme, options, title, variableCount, recordCount,
            files.Count, df.Members.Count > 0 ? "Dataset series" : "Dataset");

        // The Dataset's descriptive sections; related entities are labelled unless they are
        // part of the data file structure itself.
        var descriptive = MetadataRecordRenderer.DescriptiveSections(
            dataset, ctx, theme, language, description,
            id =>
            {
                // The labeller returns null for an id that does not resolve, or whose entity has
                // one of the listed dataset, distribution or data-structure shapes. For any other
                // entity it returns the display label.
                var entity = df.GetEntityById(id);
                return entity is null || entity.ShapeUri is
                        "http://www.w3.org/ns/dcat#Dataset" or
                        "http://www.w3.org/ns/dcat#Distribution" or
                        "https://datadocumentation.org/ns/datadoc#DataFrame" or
                        "https://datadocumentation.org/ns/datadoc#DataColumn" or
                        "https://datadocumentation.org/ns/datadoc#ValueLabel" or
                        "https://datadocumentation.org/ns/datadoc#ValueLabels" or
                        "https://datadocumentation.org/ns/datadoc#Figure"
                    ? null
                    : entity.GetDisplayLabel(ctx);
            });

        // Each file becomes a summary row: its title beside text such as "12 variables, 3400
        // cases", with the numbers in RenderFormat.Count's format.
        AppendFrontMatter(sb, theme, options, title, runningId, description, keywords,
            variableCount, recordCount, files.Select(@file => (@file.Title, Rendering.RenderFormat.Count(@file.Variables.Count) + " variables, " + Rendering.RenderFormat.Count(@file.RecordCount) + " cases")).ToList(),
            descriptive);

        // One block of variable pages is written per file, in tree order, each headed with the
        // file's title. The record count is not needed here.
        foreach (var (fileTitle, variables, _) in files)
        {
            AppendVariablePages(sb, theme, options, title, runningId, variables, fileTitle);
        }

        return sb.ToString();
    }

    // ── Assembly: Typst pages ──────────────────────────────────────────

    private static void AppendCover(
        StringBuilder sb, DocumentTheme t, PdfExportOptions options,
        string title, int variableCount, long recordCount,
        int? fileCount = null, string kind = "Statistical data file")
    {
        // Writes the cover page with a static footer stamped with the local time from
        // DateTime.Now, a large centred title, the document kind and a row of count tiles.
        var footer = DocumentShell.StaticFooter(t, options, "Data Dictionary", "Generated " + RenderFormat.GeneratedOn(DateTime.Now));

        // The tiles default to Variables and Cases. A non-null fileCount inserts a tile at the
        // front, labelled "Data file" for exactly 1 and "Data files" otherwise, e.g. for 3.
        var tiles = new List<(string Value, string Label)>
        {
            (RenderFormat.Count(variableCount), "Variables"),
            (RenderFormat.Count(recordCount), "Cases")
        };
        if (fileCount is { } files)
        {
            tiles.Insert(0, (RenderFormat.Count(files), files == 1 ? "Data file" : "Data files"));
        }

        // The bracket opened here is closed by the last of the two "]" lines below. The other one
        // closes the centred alignment.
        sb.AppendLine(
            $"#page({DocumentShell.FooterArgument(options, footer)})[");
        sb.AppendLine(DocumentShell.Masthead(t, options, "Data Dictionary"));
        sb.AppendLine("#v(60pt)");
        // The font size shrinks with title length: over 48 characters gives 26pt, 29 to 48 gives
        // 34pt, and 28 or fewer gives 42pt. For example, a 35-character title gets 34pt.
        var fontSize = title.Length > 48 ? 26 : title.Length > 28 ? 34 : 42;
        sb.AppendLine("#align(center)[");
        sb.AppendLine(
            $"  #block(width: 90%)[#align(center)[#text(size: {fontSize}pt, weight: 700)[{TypstWriter.EscapeBreakable(title)}]]]");
        sb.AppendLine("  #v(16pt)");
        // The registry theme shows the kind as plain muted text. Any other theme shows it larger
        // and in italics, with a short accent rule below.
        if (t.IsRegistry)
        {
            sb.AppendLine($"  #text(size: 16pt, fill: {t.MutedColor})[{kind}]");
        }
        else
        {
            sb.AppendLine($"  #text(size: 18pt, fill: {t.MutedColor}, style: \"italic\")[{kind}]");
            sb.AppendLine($"  #v(22pt) #line(length: 64pt, stroke: 2pt + {t.AccentColor})");
        }
        sb.AppendLine("  #v(30pt)");
        sb.AppendLine(StatTiles(t, tiles));
        sb.AppendLine("]");
        sb.AppendLine("]");
        sb.AppendLine();
    }

    /// <summary>
    /// Writes one front-matter page: an optional abstract, keyword chips and descriptive markup,
    /// then the summary and a reading note. A non-null files list marks the dataset layout and
    /// changes both the summary content and the page arrangement.
    /// </summary>
    private static void AppendFrontMatter(
        StringBuilder sb, DocumentTheme t, PdfExportOptions options, string title,
        string runningId, string abstractText, IReadOnlyList<string> keywords,
        int variableCount, long recordCount, IReadOnlyList<(string Title, string Meta)>? files = null,
        string? descriptive = null)
    {
        var runningHeader = DocumentShell.RunningHeader(t, runningId, "Front matter");
        var runningFooter = DocumentShell.RunningFooter(t, options, title + " — Data Dictionary");

        sb.AppendLine(
            $"#page(header: {runningHeader}, {DocumentShell.FooterArgument(options, runningFooter)})[");

        // An abstract that is empty or whitespace-only leaves out the whole Abstract section,
        // spacing included.
        if (!string.IsNullOrWhiteSpace(abstractText))
        {
            sb.AppendLine(TypstWriter.SectionHeader(t, "Abstract"));
            sb.AppendLine($"#block(width: 100%)[#text(size: 11pt)[{TypstWriter.Escape(abstractText)}]]");
            sb.AppendLine("#v(20pt)");
        }

        if (keywords.Count > 0)
        {
            sb.AppendLine(TypstWriter.SectionHeader(t, "Keywords"));
            sb.AppendLine(TypstWriter.Chips(t, keywords));
            sb.AppendLine("#v(20pt)");
        }

        // The Dataset's own descriptive sections, where it carries any.
        if (!string.IsNullOrWhiteSpace(descriptive))
        {
            // The descriptive markup is inserted as given, without escaping, because it is already
            // Typst produced by MetadataRecordRenderer.
            sb.AppendLine(descriptive);
        }

        var summary = new List<(string, string)>
        {
            ("Variables", RenderFormat.Count(variableCount)),
            ("Cases", RenderFormat.Count(recordCount))
        };

        var summaryColumn = TypstWriter.SectionHeader(t, "File summary") + " " + FileSummaryTable(t, summary);

        if (files is not null)
        {
            // With a file list, the per-file table replaces the variable and case totals entirely.
            // An empty list gives a one-line note instead of an empty table.
            summaryColumn = files.Count == 0
                ? TypstWriter.SectionHeader(t, "Data files") +
                  " #text(size: 11pt)[This dataset has no data files.]"
                : TypstWriter.SectionHeader(t, "Data files") + " " + FileSummaryTable(t, files);
        }

        var readingColumn =
            TypstWriter.SectionHeader(t, "Reading this document") + " "
            + "#text(size: 11pt)[Each variable lists its storage type, the count of valid and invalid cases, "
            + "and its range. Coded variables show a full value-label frequency table; continuous variables "
            + "show distribution and summary statistics.]";

        // The dataset layout stacks the summary above the reading note. The single-file layout
        // sets them side by side in two equal columns.
        if (files is not null)
        {
            sb.AppendLine(summaryColumn);
            sb.AppendLine("#v(20pt)");
            sb.AppendLine(readingColumn);
        }
        else
        {
            sb.AppendLine($"#grid(columns: (1fr, 1fr), column-gutter: 26pt, align: top, [{summaryColumn}], [{readingColumn}])");
        }

        sb.AppendLine("]");
        sb.AppendLine();
    }

    /// <summary>
    /// Writes every variable block of one file inside a single #page call. Its running header names
    /// the file, or reads "Variables" when fileTitle is null.
    /// </summary>
    private static void AppendVariablePages(
        StringBuilder sb, DocumentTheme t, PdfExportOptions options, string title,
        string runningId, List<VariableInfo> variables, string? fileTitle = null)
    {
        var runningHeader = DocumentShell.RunningHeader(t, runningId, fileTitle ?? "Variables");
        var runningFooter = DocumentShell.RunningFooter(t, options, title + " — Data Dictionary");

        sb.AppendLine(
            $"#page(header: {runningHeader}, {DocumentShell.FooterArgument(options, runningFooter)})[");

        // The section header and the empty-file note appear only in the dataset layout. A single
        // file with no variables gets a page that carries only its header and footer.
        if (fileTitle is not null)
        {
            sb.AppendLine(TypstWriter.SectionHeader(t, fileTitle));
            if (variables.Count == 0)
            {
                sb.AppendLine("#text(size: 11pt)[This file has no variables.]");
            }
        }

        foreach (var variable in variables)
        {
            sb.AppendLine(RenderVariable(t, variable));
        }

        sb.AppendLine("]");
        sb.AppendLine();
    }

    /// <summary>
    /// Builds one variable's block. The stats line and the visualisation are shared, and the theme
    /// chooses between a bordered card and a plain heading layout. Both use breakable: false, which
    /// keeps a variable's block from splitting across pages.
    /// </summary>
    private static string RenderVariable(DocumentTheme t, VariableInfo v)
    {
        var stats =
            $"Valid {TypstWriter.Escape(v.Valid)}  #h(14pt) " +
            $"Invalid {TypstWriter.Escape(v.Invalid)}  #h(14pt) " +
            $"Range {TypstWriter.Escape(v.Range)}";

        // A coded variable shows every category, valid and invalid, in one frequency table. Other
        // variables get a statistic grid and possibly a histogram.
        var viz = v.IsCoded
            ? TypstWriter.FrequencyTable(t, v.Frequencies)
            : NumericViz(t, v);

        // Categorical missing values are their own category, already shown in the (highlighted)
        // frequency table above. Numeric missing values have no category to fall into, so they
        // are listed here for continuous variables.
        if (!v.IsCoded && v.MissingFrequencies.Count > 0)
        {
            var mlabel =
                $"#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: {t.MutedColor})[#upper[Missing values]]";
            viz = $"{viz} #v(14pt) {mlabel} #v(6pt) {TypstWriter.FrequencyTable(t, v.MissingFrequencies)}";
        }

        // The note uses a fixed colour rather than a theme colour, and is left out when blank.
        var note = string.IsNullOrWhiteSpace(v.Note)
            ? ""
            : $"#text(size: 11pt, style: \"italic\", fill: {TypstWriter.Rgb("6B6256")})[{TypstWriter.Escape(v.Note)}] #v(10pt)";

        if (t.IsRegistry)
        {
            var typeChip =
                $"#box(fill: {t.InkColor}, inset: (x: 8pt, y: 3pt), radius: 4pt)" +
                $"[#text(font: \"{t.MonoFont}\", size: 9.5pt, fill: white)[{TypstWriter.Escape(v.Type)}]]";

            // The registry card has a shaded top band with the name, label and a dark type chip,
            // separated by a rule from a body with stats, note and visualisation.
            return
                $"#block(breakable: false, below: 16pt)[\r\n" +
                $"  #box(width: 100%, stroke: 0.5pt + {t.RuleColor}, radius: 8pt, clip: true)[\r\n" +
                $"    #block(fill: {t.SurfaceColor}, inset: (x: 16pt, y: 12pt), width: 100%, above: 0pt, below: 0pt)[\r\n" +
                $"      #grid(columns: (auto, 1fr, auto), column-gutter: 12pt, align: horizon,\r\n" +
                $"        [{TypstWriter.Mono(t, v.Name, 14, t.AccentColor, 600)}],\r\n" +
                $"        [#text(size: 14pt, weight: 600)[{TypstWriter.Escape(v.Label)}]],\r\n" +
                $"        [{typeChip}])\r\n" +
                $"    ]\r\n" +
                $"    #block(inset: (x: 16pt, y: 13pt), width: 100%, above: 0pt, below: 0pt, stroke: (top: 0.5pt + {t.RuleColor}))[\r\n" +
                $"      #text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[{stats}] #v(10pt)\r\n" +
                $"      {note}{viz}\r\n" +
                $"    ]\r\n" +
                $"  ]\r\n" +
                $"]";
        }

        // The report layout sets the name and label bottom-aligned on one row, and folds the type
        // into the front of the stats line.
        return
            $"#block(breakable: false, below: 24pt)[\r\n" +
            $"  #grid(columns: (auto, 1fr), column-gutter: 12pt, align: bottom,\r\n" +
            $"    [{TypstWriter.Mono(t, v.Name, 15, t.AccentColor, 600)}],\r\n" +
            $"    [#text(size: 16pt, weight: 600)[{TypstWriter.Escape(v.Label)}]])\r\n" +
            $"  #v(4pt)\r\n" +
            $"  #text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[Type: {TypstWriter.Escape(v.Type)}  #h(14pt) {stats}] #v(12pt)\r\n" +
            $"  {note}{viz}\r\n" +
            $"]";
    }

    /// Continuous variables: a small histogram figure beside the statistics column, captioned
    /// with range labels that name their units ("2010–2015" against days, not the underlying
    /// 14610–16436).
    private static string NumericViz(DocumentTheme t, VariableInfo v)
    {
        // With no histogram bars only the statistic grid is returned. Otherwise the figure takes
        // the remaining width and the grid sits at its right.
        var stats = TypstWriter.StatGrid(t, v.Statistics);

        if (v.Histogram.Count == 0)
        {
            return stats;
        }

        var histogram = TypstWriter.Histogram(t, v.Histogram);
        var axis =
            $"#text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[{TypstWriter.Escape(v.MinLabel)} " +
            $"#h(1fr) {TypstWriter.Escape(v.HistogramCaption)} #h(1fr) {TypstWriter.Escape(v.MaxLabel)}]";
        // HistogramNote is set only for calendar columns, and only when
        // TemporalSummary.DescribeOutside returns text, so most figures carry no extra line.
        var outside = v.HistogramNote.Length == 0
            ? ""
            : $" #v(3pt) #text(size: 9.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(v.HistogramNote)}]";
        var figure = $"#block(width: 100%)[{histogram} #v(6pt) #line(length: 100%, stroke: 0.5pt + {t.RuleColor}) #v(5pt) {axis}{outside}]";

        return $"#grid(columns: (1fr, auto), column-gutter: 30pt, align: bottom, [{figure}], [{stats}])";
    }

    /// File summary, as a definition list. Registry gets a bordered, shaded table; the report
    /// theme gets dotted-leader rows.
    private static string FileSummaryTable(DocumentTheme t, IReadOnlyList<(string Label, string Value)> rows)
    {
        // Each row contributes two cells, a muted label and a monospaced value, to a two-column
        // table. The trailing comma after the last cell is accepted in Typst arguments.
        if (t.IsRegistry)
        {
            var registry = new StringBuilder();
            foreach (var (label, value) in rows)
            {
                registry.Append($"[#text(size: 12.5pt, fill: {t.MutedColor})[{TypstWriter.Escape(label)}]], [{TypstWriter.Mono(t, value, 12)}],\n");
            }

            return
                $"#box(radius: 8pt, clip: true)[\r\n" +
                $"  #table(\r\n" +
                $"    columns: (auto, 1fr),\r\n" +
                $"    stroke: 0.5pt + {t.RuleColor},\r\n" +
                $"    inset: (x: 14pt, y: 8pt),\r\n" +
                $"    align: (left + horizon, right + horizon),\r\n" +
                $"    fill: white,\r\n" +
                $"    {registry}\r\n" +
                $"  )\r\n" +
                $"]";
        }

        // The report theme stacks one unbreakable block per row, each with a dotted bottom rule
        // and its value pushed to the right.
        var report = new StringBuilder();
        report.AppendLine("#stack(spacing: 0pt,");
        foreach (var (label, value) in rows)
        {
            report.AppendLine(
                $"  block(width: 100%, breakable: false, inset: (y: 6pt), stroke: (bottom: (paint: {t.RuleColor}, thickness: 0.5pt, dash: \"dotted\")))[#grid(columns: (1fr, auto), align: horizon, " +
                $"[#text(size: 13pt, fill: {t.MutedColor})[{TypstWriter.Escape(label)}]], " +
                $"[{TypstWriter.Mono(t, value, 12)}])],");
        }

        report.AppendLine(")");
        return report.ToString();
    }

    /// <summary>
    /// There is one auto-width column per tile; for example, three tiles give "auto, auto, auto".
    /// Registry tiles are bordered boxes, while report tiles are bare text with a wider gutter.
    /// </summary>
    private static string StatTiles(DocumentTheme t, IReadOnlyList<(string Value, string Label)> tiles)
    {
        var columns = string.Join(", ", Enumerable.Repeat("auto", tiles.Count));

        if (t.IsRegistry)
        {
            var registry = new StringBuilder();
            foreach (var (value, label) in tiles)
            {
                registry.Append(
                    $"[#box(fill: white, stroke: 0.5pt + {t.RuleColor}, radius: 6pt, inset: (x: 22pt, y: 16pt))" +
                    $"[#align(center)[{TypstWriter.Mono(t, value, 26, fill: t.InkColor, weight: 500)} #v(4pt) #text(size: 10pt, fill: {t.MutedColor})[#upper[{TypstWriter.Escape(label)}]]]]], ");
            }

            return $"#grid(columns: ({columns}), column-gutter: 14pt, {registry})";
        }

        var report = new StringBuilder();
        foreach (var (value, label) in tiles)
        {
            report.Append(
                $"[#align(center)[{TypstWriter.Mono(t, value, 30, fill: t.InkColor)} #v(4pt) #text(font: \"{t.MonoFont}\", size: 10pt, fill: {t.MutedColor})[#upper[{TypstWriter.Escape(label)}]]]], ");
        }

        return $"#grid(columns: ({columns}), column-gutter: 56pt, {report})";
    }

    // ── Data frame and variable extraction ─────────────────────────────

    private static List<string> BuildKeywords(DataFrameContext df, MetadataContext ctx)
    {
        var properties = new[] { "http://www.w3.org/ns/dcat#keyword", "http://purl.org/dc/terms/subject" };

        // Credit the study as well as the file: keywords may live on the Dataset as well as
        // the frame. A keyword living under both is shown once.
        IEnumerable<EntityResponse> sources = df.Dataset is null
            ? [df.Frame]
            : [df.Dataset, df.Frame];

        // Each property is read on each source through both the list and the single-string
        // accessors, so one value can be gathered more than once. The filtering below collapses
        // such repeats.
        var raw = new List<string>();
        foreach (var source in sources)
        {
            foreach (var property in properties)
            {
                var values = source.GetStrings(ctx, property);
                if (values != null) raw.AddRange(values);

                var single = source.GetString(ctx, property);
                if (!string.IsNullOrWhiteSpace(single)) raw.Add(single);
            }
        }

        // Blank values are dropped, the rest trimmed and de-duplicated ignoring case, and the
        // first spelling is kept. For example, ["Health", " health ", "Income"] becomes ["Health",
        // "Income"], with dataset keywords ahead of frame keywords.
        return raw
            .Where(k => !string.IsNullOrWhiteSpace(k))
            .Select(k => k.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Builds one VariableInfo per column, in column order, and skips columns flagged as only
    /// marking missing values.
    /// </summary>
    private static List<VariableInfo> BuildVariables(
        DataFrameContext df, MetadataContext ctx, string lang, ConcurrentDictionary<string, SummaryStatistics> columnStatistics)
    {
        var variables = new List<VariableInfo>();

        foreach (var column in df.Columns)
        {
            // Columns that only flag missing values are not documented as variables.
            if (column.GetIsFlaggedMissingValues(ctx)) continue;

            var name = column.GetName(ctx);
            var label = column.GetLabel(ctx)?.GetValueOrDefault(lang) ?? "";
            var note = column.GetDescription(ctx)?.GetValueOrDefault(lang) ?? "";

            // A cached entry under the column name wins over the column's own statistics.
            // Duplicate names would share one cached entry.
            var stats = columnStatistics.TryGetValue(name, out var cached) ? cached : column.GetSummaryStatistics(ctx);
            var validCats = stats?.ValidCategoryStatistics;
            // A column is coded only when it has at least one valid category and no temporal
            // minimum. A calendar column with category statistics is therefore still shown as
            // continuous.
            var isCoded = validCats is not null && validCats.Count > 0 && stats?.TemporalMinimum is null;

            // Valid and Invalid show "—" when the count is absent. Range uses the numeric extent
            // first, then the temporal one.
            var variable = new VariableInfo
            {
                Name = name,
                Label = label,
                Note = note,
                Type = RenderFormat.TypeLabel(column.GetDataType(ctx), isCoded),
                Valid = stats?.ValidCount is { } valid ? RenderFormat.Count(valid) : "—",
                Invalid = stats?.InvalidCount is { } invalid ? RenderFormat.Count(invalid) : "—",
                Range = Range(stats),
                IsCoded = isCoded
            };

            if (isCoded)
            {
                variable.Frequencies = BuildFrequencies(df, ctx, column, stats, lang);
            }
            else if (stats is not null)
            {
                variable.Statistics = BuildStatistics(stats);

                // Only a distribution with at least one non-empty bin earns a figure.
                if (stats.Histogram is { Count: > 0 } bars && bars.Any(b => b > 0))
                {
                    variable.Histogram = bars;

                    // Calendar columns label the axis with dates, not the day counts their
                    // histogram is binned on.
                    var bins = TemporalSummary.ReadBins(stats);
                    // A non-null result marks a calendar column whose bins carry date labels. It
                    // relabels the axis ends from the first and last bins and replaces the default
                    // caption.
                    if (bins is not null)
                    {
                        variable.MinLabel = bins.StartLabel(0);
                        variable.MaxLabel = bins.EndLabel(bins.Count - 1);
                        variable.HistogramCaption = "Valid responses over time";
                        variable.HistogramNote = TemporalSummary.DescribeOutside(stats, bins) ?? "";
                    }
                    else
                    {
                        // Numeric axis ends come from the minimum and maximum, and stay blank when
                        // either is absent.
                        variable.MinLabel = stats.Minimum is { } lo ? RenderFormat.Number(lo) : "";
                        variable.MaxLabel = stats.Maximum is { } hi ? RenderFormat.Number(hi) : "";
                    }
                }

                // Missing codes are gathered for every non-coded column that has statistics,
                // whether or not it gets a histogram.
                variable.MissingFrequencies = BuildMissingFrequencies(df, ctx, column, stats, lang);
            }

            variables.Add(variable);
        }

        return variables;
    }

    // ── Frequencies ────────────────────────────────────────────────────

    private static List<TypstWriter.FrequencyRow> BuildFrequencies(
        DataFrameContext df, MetadataContext ctx, EntityResponse column, SummaryStatistics stats, string lang)
    {
        // The percentage base is the sum of all valid and invalid category frequencies, so the
        // rows add up to about 100%. For example, valid 30 and 50 with invalid 20 give 30%, 50%
        // and 20%.
        var labels = ValueLabelLookup(df, ctx, column, lang);
        var valid = stats.ValidCategoryStatistics ?? [];
        var invalid = stats.InvalidCategoryStatistics ?? [];

        var total = valid.Concat(invalid).Sum(c => c.Frequency);
        // Clamping the total to 1 avoids dividing by zero when every frequency is zero; each row
        // then shows 0%.
        if (total <= 0) total = 1;

        var rows = new List<TypstWriter.FrequencyRow>();

        // Valid rows come first and invalid rows after, each group in the order the statistics
        // list them. Only the invalid rows are flagged.
        foreach (var c in valid)
        {
            rows.Add(FrequencyRowFor(labels, c, total, false));
        }

        foreach (var c in invalid)
        {
            rows.Add(FrequencyRowFor(labels, c, total, true));
        }

        return rows;
    }

    /// Missing codes of a variable without categories, as rows of their own, each measured
    /// against all valid and missing cases.
    private static List<TypstWriter.FrequencyRow> BuildMissingFrequencies(
        DataFrameContext df, MetadataContext ctx, EntityResponse column, SummaryStatistics stats, string lang)
    {
        // With no missing codes the list stays empty, so RenderVariable adds no missing-values
        // section.
        var invalid = stats.InvalidCategoryStatistics ?? [];
        if (invalid.Count == 0) return [];

        var labels = ValueLabelLookup(df, ctx, column, lang);

        // The base counts all valid cases plus missing cases, and a null ValidCount counts as 0.
        // For example, ValidCount 80 with missing frequencies 15 and 5 gives 15% and 5%.
        var total = (stats.ValidCount ?? 0) + invalid.Sum(c => c.Frequency);
        if (total <= 0) total = 1;

        var rows = new List<TypstWriter.FrequencyRow>();

        foreach (var c in invalid)
        {
            rows.Add(FrequencyRowFor(labels, c, total, true));
        }

        return rows;
    }

    /// <summary>
    /// The label is looked up by notation in the value labels, falling back to the notation itself,
    /// or "(blank)" when the notation is empty. The displayed count is rounded with Math.Round's
    /// default to-even rule (12.6 gives 13, 12.5 gives 12), while the percentage uses the unrounded
    /// frequency.
    /// </summary>
    private static TypstWriter.FrequencyRow FrequencyRowFor(
        Dictionary<string, string> labels, CategoryStatistic c, double total, bool isInvalid)
    {
        var label = labels.GetValueOrDefault(c.Notation) ??
                    (string.IsNullOrEmpty(c.Notation) ? "(blank)" : c.Notation);
        var pct = c.Frequency / total * 100.0;

        return new TypstWriter.FrequencyRow(
            c.Notation,
            label,
            RenderFormat.Count((long)Math.Round(c.Frequency)),
            pct,
            isInvalid);
    }

    /// <summary>
    /// Adds rows only for values that are present, in the order Min, Max, temporal Min and Max,
    /// Mean, Median, Std dev. A column with both numeric and temporal extremes gets two Min rows
    /// and two Max rows.
    /// </summary>
    private static List<TypstWriter.StatPair> BuildStatistics(SummaryStatistics stats)
    {
        var rows = new List<TypstWriter.StatPair>();

        if (stats.Minimum is { } min) rows.Add(new TypstWriter.StatPair("Min", RenderFormat.Number(min)));
        if (stats.Maximum is { } max) rows.Add(new TypstWriter.StatPair("Max", RenderFormat.Number(max)));

        // Calendar columns summarise into instants too, rendered in their own shape.
        if (stats.TemporalMinimum is { } tmin) rows.Add(new TypstWriter.StatPair("Min", TemporalSummary.Display(tmin)));
        if (stats.TemporalMaximum is { } tmax) rows.Add(new TypstWriter.StatPair("Max", TemporalSummary.Display(tmax)));

        if (stats.Mean is { } mean) rows.Add(new TypstWriter.StatPair("Mean", RenderFormat.Stat(mean), true));
        if (stats.Median is { } median) rows.Add(new TypstWriter.StatPair("Median", RenderFormat.Stat(median)));
        if (stats.StandardDeviation is { } sd) rows.Add(new TypstWriter.StatPair("Std dev", RenderFormat.Stat(sd)));

        return rows;
    }

    /// <summary>
    /// Returns an empty map when the column names no value-labels id or the id does not resolve.
    /// Otherwise it returns a new dictionary copied from that value-labels entity's lookup for the
    /// language.
    /// </summary>
    private static Dictionary<string, string> ValueLabelLookup(
        DataFrameContext df, MetadataContext ctx, EntityResponse column, string lang)
    {
        var lookup = new Dictionary<string, string>();

        if (column.GetValueLabelsIdentifier(ctx) is not { } valueLabelsId)
        {
            return lookup;
        }

        var valueLabels = df.GetValueLabelsById(valueLabelsId);
        if (valueLabels is null)
        {
            return lookup;
        }

        return new Dictionary<string, string>(valueLabels.GetValueLabelLookup(ctx, lang));
    }

    // ── Formatting ─────────────────────────────────────────────────────

    private static string Range(SummaryStatistics? stats)
    {
        // The numeric extent is tried first and the temporal extent second, each as two formatted
        // ends joined by an en dash. With neither extent complete, the result is "—".
        if (stats?.Minimum is { } min && stats.Maximum is { } max)
        {
            return RenderFormat.Number(min) + "–" + RenderFormat.Number(max);
        }

        // Calendar columns have no numeric extent to show, only a first-to-last span.
        if (stats?.TemporalMinimum is { } tmin && stats.TemporalMaximum is { } tmax)
        {
            return TemporalSummary.Display(tmin) + "–" + TemporalSummary.Display(tmax);
        }

        return "—";
    }

    /// <summary>
    /// Returns the first value that is neither null nor whitespace, or "" when all are blank. Every
    /// caller here ends with a literal, so callers always get text.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? "";
    }

    /// <summary>
    /// The required properties are fixed when BuildVariables constructs the object. The lists and
    /// labels are set afterwards and default to empty, so the renderers test Count and Length
    /// without null checks. The default caption stays unless the column is a calendar column.
    /// </summary>
    private sealed class VariableInfo
    {
        public required string Name { get; init; }
        public required string Label { get; init; }
        public required string Note { get; init; }
        public required string Type { get; init; }
        public required string Valid { get; init; }
        public required string Invalid { get; init; }
        public required string Range { get; init; }
        public required bool IsCoded { get; init; }
        public List<TypstWriter.FrequencyRow> Frequencies { get; set; } = [];
        public List<TypstWriter.FrequencyRow> MissingFrequencies { get; set; } = [];
        public List<TypstWriter.StatPair> Statistics { get; set; } = [];
        public List<double> Histogram { get; set; } = [];
        public string MinLabel { get; set; } = "";
        public string MaxLabel { get; set; } = "";
        public string HistogramCaption { get; set; } = "Distribution of valid responses";
        public string HistogramNote { get; set; } = "";
    }
}
