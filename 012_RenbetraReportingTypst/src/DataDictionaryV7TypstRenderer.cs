/*
 * Turns a physical instance's metadata and variable statistics into Typst markup for a data
 * dictionary. Build collects the output in a string by calling Write. Write emits the document
 * preamble and then calls AppendBody, which a caller can also use on its own to append this
 * document into a larger one. AppendBody writes the title banner and document info table, then
 * walks every variable of every logical record, looks up its statistic by composite id, and hands
 * both to AppendVariable. Rows for the info tables are collected as key/value pairs through AddRow
 * and turned into two-column tables by InfoTable, while the frequency and summary tables are built
 * directly from the statistic.
 */
using System.Globalization;
using System.Text;
using Ixvoria.Renbetra.Model;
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
/// Builds the "v7" variant of the data dictionary. It leads with a document
/// metadata table and then writes one section per variable.
/// <para>
/// Each variable section holds an information table, an optional weight table,
/// a category frequency table (or the codelist name when there are too many
/// categories) and a summary statistics table.
/// </para>
/// </summary>
public static class DataDictionaryV7TypstRenderer
{
    /// <summary>
    /// One stroke and one shade are shared by the info, frequency and summary tables, so changing
    /// either one restyles all three tables together.
    /// </summary>
    private const string TableStroke = "0.5pt + rgb(\"#D3D3D3\")";

    // A light shade for table header cells.
    private const string Shade = "rgb(\"#F5F5F5\")";

    /// <summary>
    /// Renders into an in-memory StringWriter through Write, so it produces the same text that
    /// Write would send to any other TextWriter.
    /// </summary>
    public static string Build(PhysicalInstance physicalInstance, DocumentTheme theme, TypstExportOptions options)
    {
        var writer = new StringWriter();
        Write(writer, physicalInstance, theme, options);
        return writer.ToString();
    }

    public static void Write(TextWriter output, PhysicalInstance physicalInstance, DocumentTheme theme, TypstExportOptions options)
    {
        var context = new ItemRenderContext(theme, options);
        // The title falls back from the best Dublin Core title, to the display label, to the
        // localized default. AppendBody repeats the same chain, so the preamble and the banner
        // show the same text.
        var title = FirstNonEmpty(context.Best(physicalInstance.DublinCoreMetadata.Title), physicalInstance.DisplayLabel, ReportingStrings.DataDictionary);

        DocumentShell.Preamble(output, theme, options, title);

        // The full v7 document body.
        AppendBody(output, physicalInstance, theme, options);
    }

    /// <summary>
    /// Writes the v7 document content — starting at the "set page(header …)"
    /// rule, which assumes the document preamble has already been emitted — so
    /// the result can be appended to a larger, multi-document document.
    /// </summary>
    internal static void AppendBody(TextWriter output, PhysicalInstance physicalInstance, DocumentTheme theme, TypstExportOptions options, string? outlineEntry = null)
    {
        // A fresh context is built here so that AppendBody also works when it is called without
        // Write. The cancellation token and the category limit used below both come from this
        // context.
        var context = new ItemRenderContext(theme, options);
        // This culture formats every frequency, percentage and statistic in the variable tables.
        // The variable count in the info table uses the thread's current culture instead.
        var culture = VariablePresenter.StatisticCulture();
        var title = FirstNonEmpty(context.Best(physicalInstance.DublinCoreMetadata.Title), physicalInstance.DisplayLabel, ReportingStrings.DataDictionary);

        // The page header and footer are only set for the PDF target.
        if (options.Target == TypstOutputFormat.Pdf)
        {
            // A repeating page header with the report title, and a footer.
            output.WriteLine("#set page(header: " + DocumentShell.V7Header(theme, title) + ",");
            // The footer is given an empty string, so no extra text is passed into it.
            output.WriteLine("  footer: " + DocumentShell.V7Footer(theme, string.Empty) + ")");
        }

        output.WriteLine();
        // A blank or null outlineEntry makes the bookmark use the title. A combined document can
        // pass its own outline text while the banner keeps the title.
        output.WriteLine(TypstWriter.Bookmark(1, string.IsNullOrWhiteSpace(outlineEntry) ? title : outlineEntry!));
        output.WriteLine(TypstWriter.Heading(1, TypstWriter.V7Banner(theme, title, 20, 0)));
        AppendDocumentInfoTable(output, physicalInstance, context, title);

        // The variables of every logical record, with their statistics looked
        // up by composite id.
        var variables = physicalInstance.DataRelationships
            .SelectMany(x => x.LogicalRecords)
            .SelectMany(x => x.VariablesInRecord);

        var statisticsLookup = DataDictionaryTypstRenderer.BuildStatisticsLookup(physicalInstance);

        // Variables are visited in source order: data relationship, then logical record, then
        // position within the record. The query is lazy, so it is enumerated here separately from
        // the count in the info table.
        foreach (var variable in variables)
        {
            // Cancellation is checked before each variable. Anything already written to output
            // stays there when the exception is thrown.
            context.CancellationToken.ThrowIfCancellationRequested();
            // A variable with no matching statistic gets null. AppendVariable then writes only the
            // heading and the information table for it.
            statisticsLookup.TryGetValue(variable.CompositeId, out var variableStatistic);
            AppendVariable(output, theme, context, culture, variable, variableStatistic);
        }
    }

    /// <summary>
    /// Rows are added in a fixed order, but AddRow drops blank values. The table therefore holds
    /// only the metadata that is actually present.
    /// </summary>
    private static void AppendDocumentInfoTable(TextWriter output, PhysicalInstance physicalInstance, ItemRenderContext context, string title)
    {
        var rows = new List<KeyValuePair<string, string>>();
        var metadata = physicalInstance.DublinCoreMetadata;

        // Dublin Core metadata.
        AddRow(rows, ReportingStrings.Title, context.Best(metadata.Title));
        AddRow(rows, ReportingStrings.Subtitle, context.Best(metadata.SubTitle));
        AddRow(rows, ReportingStrings.AlternateTitle, context.Best(metadata.AlternateTitle));
        AddRow(rows, ReportingStrings.Description, context.Best(metadata.Description));
        // Names are joined with a bare comma, while formats and subjects below use ", ". An empty
        // list joins to an empty string, and that row is dropped.
        AddRow(rows, ReportingStrings.Creator, string.Join(",", metadata.Creators.Select(x => x.Name.Best)));
        AddRow(rows, ReportingStrings.Publisher, string.Join(",", metadata.Publishers.Select(x => x.Name.Best)));
        AddRow(rows, ReportingStrings.Contributor, string.Join(",", metadata.Contributors.Select(x => x.Name.Best)));
        AddRow(rows, ReportingStrings.Format, context.Best(metadata.Format));
        AddRow(rows, ReportingStrings.Type, context.Best(metadata.Type));
        AddRow(rows, ReportingStrings.License, context.Best(metadata.License));
        AddRow(rows, ReportingStrings.Coverage, context.Best(metadata.Coverage));
        // A null date gives a null value, so the row is dropped. Marking it literal escapes the
        // text instead of parsing it as rich text.
        AddRow(rows, ReportingStrings.PublicationDate, metadata.Date?.ToString(), literal: true);
        AddRow(rows, ReportingStrings.Copyright, context.Best(metadata.Rights));
        AddRow(rows, ReportingStrings.AccessRights, context.Best(metadata.AccessRights));
        AddRow(rows, ReportingStrings.Relation, context.Best(metadata.Relation));
        AddRow(rows, ReportingStrings.Source, context.Best(metadata.Source));

        // File identification.
        foreach (var fileIdentification in physicalInstance.FileIdentifications)
        {
            // Each file identification with a non-blank name adds its own row. Several files
            // therefore repeat the File name key.
            var fileName = DataDictionaryTypstRenderer.GetFileName(fileIdentification);
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                AddRow(rows, ReportingStrings.FileName, fileName, literal: true);
            }
        }

        // Blank format codes are filtered out first. When none remain, the join is empty and no
        // File format row appears.
        AddRow(rows, ReportingStrings.FileFormat, string.Join(", ",
            physicalInstance.Formats.Where(x => !CodeValue.IsNullOrWhiteSpace(x)).Select(x => x.Value)));

        if (physicalInstance.FileStructure is not null)
        {
            if (physicalInstance.FileStructure.CaseQuantity.HasValue)
            {
                AddRow(rows, ReportingStrings.CaseQuantity, physicalInstance.FileStructure.CaseQuantity.ToString(), literal: true);
            }
        }

        // Variable count across every data file / logical record.
        var count = physicalInstance.DataRelationships
            .SelectMany(x => x.LogicalRecords)
            .SelectMany(x => x.VariablesInRecord)
            .Count();
        // "N0" uses the current culture, so a count of 1234 shows as 1,234 where the group
        // separator is a comma.
        AddRow(rows, ReportingStrings.VariableCount, count.ToString("N0"), literal: true);

        // Subjects and keywords.
        var coverage = physicalInstance.Coverage?.TopicalCoverage;
        // Coverage is null-checked, so an instance without topical coverage simply gets no subject
        // or keyword rows.
        if (coverage is not null)
        {
            if (coverage.Subjects.Count > 0)
            {
                AddRow(rows, ReportingStrings.Subjects, string.Join(", ", coverage.Subjects.Select(x => x.Value)));
            }

            if (coverage.Keywords.Count > 0)
            {
                AddRow(rows, ReportingStrings.Keywords, string.Join(", ", coverage.Keywords.Select(x => x.Value)));
            }
        }

        // With no rows, InfoTable returns an empty string and only a blank line is written.
        output.WriteLine(InfoTable(rows));
    }

    /// <summary>
    /// For each variable it writes, in order: bookmark, banner heading, information table, optional
    /// weight table, then either a frequency table or the codelist name, and finally the summary
    /// table.
    /// </summary>
    private static void AppendVariable(
        TextWriter output,
        DocumentTheme theme,
        ItemRenderContext context,
        CultureInfo culture,
        Variable variable,
        VariableStatistic? statistic)
    {
        // The heading name falls back from the display label to the best item name, then to an
        // empty string.
        var name = variable.DisplayLabel;
        if (string.IsNullOrWhiteSpace(name))
        {
            name = context.Best(variable.ItemName) ?? string.Empty;
        }

        output.WriteLine(TypstWriter.Bookmark(2, name));
        output.WriteLine(TypstWriter.Heading(2, TypstWriter.V7Banner(theme, name, 15, 14)));

        var rows = new List<KeyValuePair<string, string>>();
        AddRow(rows, ReportingStrings.Type, VariablePresenter.TypeLabel(variable), literal: false);

        if (!string.IsNullOrWhiteSpace(variable.MeasurementUnit))
        {
            AddRow(rows, ReportingStrings.MeasurementUnit, variable.MeasurementUnit, literal: false);
        }

        AddRow(rows, ReportingStrings.Description, context.Best(variable.Description));

        // When the multilingual question text ("qstnLit") is present it is
        // shown with the custom fields. Otherwise fall back to the source
        // questions themselves.
        var questionText = variable.GetCustomFieldMultilingualStringValue("qstnLit")?.Best;
        if (string.IsNullOrWhiteSpace(questionText))
        {
            foreach (var question in variable.SourceQuestions)
            {
                AddRow(rows, context.Best(question.ItemName), context.Best(question.QuestionText));
            }

            foreach (var questionGrid in variable.SourceQuestionGrids)
            {
                AddRow(rows, context.Best(questionGrid.ItemName), context.Best(questionGrid.QuestionText));
            }
        }

        if (variable.Concept is not null)
        {
            AddRow(rows, ReportingStrings.Concept, context.Best(variable.Concept.Label));
        }

        AddRow(rows, ReportingStrings.AnalysisUnit, variable.AnalysisUnit);
        AddRow(rows, ReportingStrings.ResponseUnit, variable.ResponseUnit);

        // Custom field rows always come after the fixed rows, so they appear at the bottom of the
        // information table.
        AddCustomFieldRows(rows, variable);

        output.WriteLine(InfoTable(rows));

        // The weight goes in its own one-row table rather than in the information table.
        if (statistic?.WeightVariable is not null)
        {
            var weightRows = new List<KeyValuePair<string, string>>();
            AddRow(weightRows, ReportingStrings.Weight, statistic.WeightVariable.DisplayLabel);
            output.WriteLine(InfoTable(weightRows));
        }

        if (statistic is not null && statistic.HasCategoryStatistics())
        {
            // The comparison is strict. With a limit of 50, 50 categories still get a frequency
            // table, but 51 show only the codelist name.
            if (statistic.UnfilteredCategoryStatistics.Count > context.MaxFrequencyCategories)
            {
                // Too many categories for a frequency table — show only the
                // codelist.
                var codes = statistic.VariableReference?.CodeRepresentation?.Codes;
                // When the codelist has no non-blank label, nothing is written for the categories
                // at all.
                if (codes?.Label.Best is string label && !string.IsNullOrWhiteSpace(label))
                {
                    // The heading text is escaped, while the codelist label goes through inline
                    // rich-text rendering.
                    output.WriteLine($"#block(above: 8pt, below: 8pt)[#text(weight: 700)[{TypstWriter.Escape(DdiItemStrings.CodeListScheme_Singular)}] #linebreak() {TypstRichText.Inline(label)}]");
                }
            }
            else
            {
                output.WriteLine(FrequencyTable(statistic, culture));
            }
        }

        if (statistic is not null && statistic.HasSummaryStatistics())
        {
            output.WriteLine(SummaryTable(statistic, context, culture));
        }
    }

    /// <summary>
    /// Known custom fields are shown with a friendly label; everything else is
    /// listed with its raw name.
    /// </summary>
    private static void AddCustomFieldRows(List<KeyValuePair<string, string>> rows, IVersionable item)
    {
        // Lookups use the dictionary's default comparer, so names must match exactly. Any name not
        // listed here is shown as it stands.
        var labels = new Dictionary<string, string>
        {
            { "qstnLit", ReportingStrings.QuestionText },
            { "backward", ReportingStrings.BackwardSkip },
            { "forward", ReportingStrings.ForwardSkip },
            { "preQTxt", ReportingStrings.PreQuestionText },
            { "postQText", ReportingStrings.PostQuestionText },
            { "ivuInstr", ReportingStrings.InterviewerInstructions }
        };

        // Only the first field of each defined type is kept. Later fields with the same type id
        // are skipped, and fields with no type or an empty id are never deduplicated.
        var seenTypes = new List<Guid>();

        foreach (var customField in item.CustomFields)
        {
            // Fields without a title or without a value produce no row.
            if (customField.Title is null || !customField.HasValue)
            {
                continue;
            }

            var customFieldName = customField.Title.Best;
            // The name check is case-sensitive, so only titles containing "ODBC" in exactly that
            // case are skipped. The duplicate check and friendly-name mapping below work on this
            // raw name.
            if (string.IsNullOrWhiteSpace(customFieldName) || customFieldName.Contains("ODBC"))
            {
                continue;
            }

            // A defined type that has already been rendered would be a
            // duplicate row; unbound custom fields (no type) always show.
            if (customField.DefinedTypeId.HasValue
                && customField.DefinedTypeId.Value != Guid.Empty)
            {
                if (seenTypes.Contains(customField.DefinedTypeId.Value))
                {
                    continue;
                }

                seenTypes.Add(customField.DefinedTypeId.Value);
            }

            // A value type not handled in the switch leaves this null, and AddRow then drops the
            // row.
            var fieldValue = (string?)null;
            switch (customField.ValueType)
            {
                case CustomFieldType.String:
                case CustomFieldType.XhtmlString:
                    fieldValue = customField.StringValue;
                    break;
                case CustomFieldType.MultilingualString:
                    fieldValue = customField.MultilingualStringValue?.Best;
                    break;
                case CustomFieldType.Number:
                    fieldValue = customField.NumberValue?.ToString();
                    break;
                case CustomFieldType.Uri:
                    fieldValue = customField.UriValue?.ToString();
                    break;
                case CustomFieldType.Date:
                    // Dates use a fixed year-month-day pattern rather than the culture's format.
                    fieldValue = customField.DateValue?.ToString("yyyy-MM-dd");
                    break;
                case CustomFieldType.Boolean:
                    fieldValue = customField.BooleanValue.ToString();
                    break;
            }

            if (labels.TryGetValue(customFieldName, out var friendlyName))
            {
                customFieldName = friendlyName;
            }

            // Custom field values are not marked literal, so they are rendered as rich text
            // blocks.
            AddRow(rows, customFieldName, fieldValue);
        }
    }

    /// <summary>
    /// Builds a table with either four columns (group, value, label, frequency) or six, adding
    /// percent of total and percent of valid. Categories are split into a Valid group and a Missing
    /// group using the variable's defined missing values.
    /// </summary>
    private static string FrequencyTable(VariableStatistic statistic, CultureInfo culture)
    {
        var variable = statistic.VariableReference;
        var codes = variable?.GatherAllCodes() ?? new List<Code>();
        var allMissingValues = variable?.GetAllDefinedMissingValues() ?? new List<string>();
        var formatCode = variable?.GetNumericFormatCode();

        var canDoPercentage = statistic.CanDoPercentage();
        // When percentages are possible, the total is Valid plus Invalid: for example, 90 valid
        // and 10 invalid give 100. Otherwise the total is 0 and no percentage columns are written.
        var total = canDoPercentage
            ? statistic.Valid!.Value + statistic.Invalid!.Value
            : 0d;
        // This is the denominator for percent of valid. It is 0 when Valid is null, which leaves
        // those cells blank.
        var valid = statistic.Valid.GetValueOrDefault();

        var buckets = statistic.UnfilteredCategoryStatistics.OrderBy(x => x.CategoryValue, new NaturalSortComparer<string>()).ToList();
        // The two filters are exact opposites, so each bucket lands in exactly one group and keeps
        // the sorted order.
        var validBuckets = buckets.Where(x => !allMissingValues.ValueIsInMissing(x.CategoryValue)).ToList();
        var missingBuckets = buckets.Where(x => allMissingValues.ValueIsInMissing(x.CategoryValue)).ToList();

        var cells = new StringBuilder();

        // Header row — an empty cell spanning the group, value and label
        // columns, then the frequency and percentage column names.
        cells.Append("table.header(table.cell(colspan: 3)[],");
        cells.Append($" [#text(weight: 700)[{TypstWriter.Escape(ReportingStrings.Frequency)}]],");
        if (canDoPercentage)
        {
            cells.Append($" [#text(weight: 700)[{TypstWriter.Escape(ReportingStrings.PercentOfTotal)}]],");
            cells.Append($" [#text(weight: 700)[{TypstWriter.Escape(ReportingStrings.PercentOfValid)}]],");
        }

        // Every cell ends with a comma, and Typst accepts the trailing comma before the closing
        // parenthesis.
        cells.AppendLine("),");

        AppendGroup(cells, ReportingStrings.Valid, validBuckets, codes, formatCode, culture, canDoPercentage, total, valid, false);

        // The valid total row shows a fixed "100%" as its percent of valid.
        if (canDoPercentage && validBuckets.Count > 0)
        {
            AppendTotalRow(cells, statistic.Valid!.Value, total, "100%", culture, canDoPercentage);
        }

        AppendGroup(cells, ReportingStrings.Missing, missingBuckets, codes, formatCode, culture, canDoPercentage, total, valid, true);

        // The missing total gets an empty percent-of-valid cell, matching the blank cells in the
        // missing rows.
        if (canDoPercentage && missingBuckets.Count > 0)
        {
            // No total-of-valid share for the missing rows.
            AppendTotalRow(cells, statistic.Invalid!.Value, total, string.Empty, culture, canDoPercentage);
        }

        // Fixed column widths.
        var widths = canDoPercentage ? "(2cm, 3cm, 5cm, 2cm, 2cm, 2cm)" : "(2cm, 3cm, 5cm, 2cm)";
        // Text columns are left-aligned and the numeric columns are right-aligned, and every cell
        // aligns to the top because group cells span several rows.
        var alignment = canDoPercentage ? "(left + top, left + top, left + top, right + top, right + top, right + top)" : "(left + top, left + top, left + top, right + top)";

        // The header row and the first three columns are shaded. The doubled braces produce
        // literal Typst braces inside the interpolated string. The columns total 16cm with
        // percentages and 12cm without.
        return $"#block(above: 8pt, below: 8pt)[#table(\n  columns: {widths},\n  stroke: {TableStroke},\n  inset: (x: 4pt, y: 3pt),\n  align: {alignment},\n  fill: (x, y) => if y == 0 or x <= 2 {{ {Shade} }},\n  {cells}\n)]";
    }

    /// <summary>
    /// Writes one table row per bucket. An empty list writes nothing, not even the group label
    /// cell.
    /// </summary>
    private static void AppendGroup(
        StringBuilder cells,
        string groupLabel,
        List<CategoryStatistics> buckets,
        List<Code> codes,
        string? formatCode,
        CultureInfo culture,
        bool canDoPercentage,
        double total,
        double valid,
        bool isMissing)
    {
        for (var i = 0; i < buckets.Count; i++)
        {
            var bucket = buckets[i];

            if (i == 0)
            {
                // The group label is written only with the first row and spans all of the group's
                // rows. The later rows supply one cell fewer.
                cells.Append($"table.cell(rowspan: {buckets.Count})[{TypstWriter.Escape(groupLabel)}],");
            }

            var value = VariablePresenter.FormatCategoryValue(bucket.CategoryValue, formatCode, culture);
            // Labels are looked up only when codes exist. A value with no matching code gets an
            // empty label.
            var label = codes.Count > 0
                ? bucket.CategoryValue.GetLabelForCategoryValue(codes) ?? string.Empty
                : string.Empty;

            cells.Append($" [{TypstWriter.Escape(value)}],");
            cells.Append($" [{TypstRichText.Inline(label)}],");
            // The "#,#" pattern has no required digit, so a frequency of 0 gives an empty cell. A
            // frequency of 1234 gives 1,234 where the group separator is a comma.
            cells.Append($" [{TypstWriter.Escape(string.Format(culture, "{0:#,#}", bucket.Frequency))}],");

            if (canDoPercentage)
            {
                // The percent format multiplies by 100 and keeps up to two decimals. For example,
                // 25 out of a total of 80 is 0.3125, shown as 31.25%. A zero total shows 0%.
                var percentOfTotal = string.Format(culture, "{0:0.##%}", total > 0 ? bucket.Frequency / total : 0);
                cells.Append($" [{TypstWriter.Escape(percentOfTotal)}],");

                // Percent of valid cases — blank for the missing rows.
                var percentOfValid = !isMissing && valid > 0
                    ? string.Format(culture, "{0:0.##%}", bucket.Frequency / valid)
                    : string.Empty;
                cells.Append($" [{TypstWriter.Escape(percentOfValid)}],");
            }

            cells.AppendLine();
        }
    }

    /// <summary>
    /// The first two cells are left empty, so the Total label falls in the label column and the
    /// count sits under Frequency.
    /// </summary>
    private static void AppendTotalRow(StringBuilder cells, double count, double total, string percentOfValid, CultureInfo culture, bool canDoPercentage)
    {
        cells.Append($"[], [], [{TypstWriter.Escape(ReportingStrings.Total)}],");
        cells.Append($" [{TypstWriter.Escape(count.ToString("N0", culture))}],");

        if (canDoPercentage)
        {
            var percentOfTotal = string.Format(culture, "{0:0.##%}", total > 0 ? count / total : 0);
            cells.Append($" [{TypstWriter.Escape(percentOfTotal)}],");
            cells.Append($" [{TypstWriter.Escape(percentOfValid)}],");
        }

        cells.AppendLine();
    }

    /// <summary>
    /// Builds a horizontal table with one 2.5cm column per available statistic: a header row of
    /// names and a single row of values.
    /// </summary>
    private static string SummaryTable(VariableStatistic statistic, ItemRenderContext context, CultureInfo culture)
    {
        var variable = statistic.VariableReference;
        var rows = new List<KeyValuePair<string, string>>();

        if (statistic.Valid.HasValue)
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.Valid, Format(statistic.Valid.Value)));
        }

        if (statistic.Invalid.HasValue)
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.Invalid, Format(statistic.Invalid.Value)));
        }

        // When the numeric minimum or maximum is missing or NaN, the user attribute string is used
        // unformatted. Clip later shortens long values.
        if (statistic.Minimum.HasValue && !double.IsNaN(statistic.Minimum.Value))
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.Minimum, Format(statistic.Minimum.Value)));
        }
        else if (!string.IsNullOrWhiteSpace(statistic.GetUserAttribute("Minimum")?.Value))
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.Minimum, statistic.GetUserAttribute("Minimum")!.Value));
        }

        if (statistic.Maximum.HasValue && !double.IsNaN(statistic.Maximum.Value))
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.Maximum, Format(statistic.Maximum.Value)));
        }
        else if (!string.IsNullOrWhiteSpace(statistic.GetUserAttribute("Maximum")?.Value))
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.Maximum, statistic.GetUserAttribute("Maximum")!.Value));
        }

        // Mean and standard deviation have no attribute fallback, so a NaN value drops the column.
        if (statistic.Mean.HasValue && !double.IsNaN(statistic.Mean.Value))
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.Mean, Format(statistic.Mean.Value)));
        }

        if (statistic.StandardDeviation.HasValue && !double.IsNaN(statistic.StandardDeviation.Value))
        {
            rows.Add(new KeyValuePair<string, string>(ReportingStrings.StdDev, Format(statistic.StandardDeviation.Value)));
        }

        // With no statistics, the caller writes only a blank line.
        if (rows.Count == 0)
        {
            return string.Empty;
        }

        var headerCells = string.Join(", ", rows.Select(s => "[#text(weight: 700)[" + TypstWriter.Escape(s.Key) + "]]"));
        var valueCells = string.Join(", ", rows.Select(s => "[" + TypstWriter.Escape(Clip(s.Value)) + "]"));

        // This local function captures the variable, the context's decimal positions and the
        // culture, so every numeric cell is formatted the same way.
        string Format(double value)
        {
            return VariablePresenter.FormatStatistic(value, variable, context.DecimalPositions, culture);
        }

        // In Typst, "(2.5cm,) * n" repeats the one-element array, giving n equal columns.
        return $"#block(above: 8pt, below: 8pt)[#table(\n  columns: (2.5cm,) * {rows.Count},\n  stroke: {TableStroke},\n  inset: (x: 4pt, y: 3pt),\n  align: left + horizon,\n  fill: (x, y) => if y == 0 {{ {Shade} }},\n  {headerCells},\n  {valueCells},\n)]";
    }

    /// <summary>
    /// A two-column metadata table with a bordered, padded layout.
    /// </summary>
    private static string InfoTable(List<KeyValuePair<string, string>> rows)
    {
        if (rows.Count == 0)
        {
            return string.Empty;
        }

        var cells = new StringBuilder();
        foreach (var row in rows)
        {
            // Only the key is escaped here, because AddRow has already escaped or
            // rich-text-rendered the value. Escaping it again would double-escape the value.
            cells.AppendLine($"[{TypstWriter.Escape(row.Key)}], [{row.Value}],");
        }

        // The columns are fixed at 2in for keys and 4.5in for values, whatever the content.
        return $"#block(above: 4pt, below: 8pt)[#table(\n  columns: (2in, 4.5in),\n  stroke: {TableStroke},\n  inset: (x: 4pt, y: 3.5pt),\n  align: left + horizon,\n  {cells}\n)]";
    }

    /// <summary>
    /// Adds a row — empty values are skipped entirely. Values are rendered as
    /// block content, so any rich text they contain keeps its emphasis;
    /// identifiers and dates are escaped rather than parsed (they are literal).
    /// </summary>
    private static void AddRow(List<KeyValuePair<string, string>> rows, string key, string? value, bool literal = false)
    {
        // A blank key also drops the row. This applies, for example, to a source question without
        // an item name.
        if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        // Literal values are escaped as plain text. Others are parsed as rich text so that their
        // emphasis is kept.
        rows.Add(new KeyValuePair<string, string>(key, literal ? TypstWriter.Escape(value) : TypstRichText.Block(value)));
    }

    /// <summary>
    /// Values under 13 characters are returned unchanged. Longer ones reach the slice with end
    /// equal to 10, so they keep 9 characters plus "...": a 20-character value becomes 12
    /// characters.
    /// </summary>
    private static string Clip(string text)
    {
        // In case the maximum or minimum is a full date.
        if (text.Length < 13)
        {
            return text;
        }

        var end = Math.Min(10, text.Length);
        return text[..(end - 1)] + "...";
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, or an empty string when there is
    /// none. For example, a null title and a blank label fall through to the third argument.
    /// </summary>
    private static string FirstNonEmpty(params string?[] values)
    {
        return values.FirstOrDefault(v => !string.IsNullOrWhiteSpace(v)) ?? string.Empty;
    }
}
