/*
 * Writes a data dictionary as two tables, one of variables and one of value labels, through a CSV
 * or Excel writer, and reports the files it produced. ExportDataDictionaryAsync gets the output
 * paths from TargetFiles first and then runs WriteAsync. If writing fails, every expected path is
 * deleted and the exception is rethrown; otherwise each path is returned with its size on disk.
 * WriteAsync writes each table's header before its rows and emits the rows language by language.
 */
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Commands.Utility;

namespace ZentaNex.Commands.DataDictionary;

public enum TabularFormat
{
    Csv,
    Excel
}

public class ExportDataDictionaryAsTabular
{

    private const string VariablesTableName = "Variables";
    private const string ValueLabelsTableName = "Value Labels";

    /// <summary>
    /// For Excel the target is the whole result. For CSV the base name without its extension goes
    /// to PackageLayout.CsvDictionaryFiles, and each name that comes back is placed in the target's
    /// directory, so for out/dict.csv the names land under out. A path with no directory part gives
    /// an empty directory, and the names stay relative.
    /// </summary>
    public static IReadOnlyList<string> TargetFiles(string targetFileName, TabularFormat format)
    {
        if (format == TabularFormat.Excel) return [targetFileName];
        var directory = Path.GetDirectoryName(targetFileName) ?? string.Empty;
        return Renbetra.Data.CommandContracts.Options.PackageLayout.CsvDictionaryFiles(
            Path.GetFileNameWithoutExtension(targetFileName))
            .Select(name => Path.Combine(directory, name)).ToList();
    }

    public async Task<IReadOnlyList<DatasetExportFile>> ExportDataDictionaryAsync(
        DataFrameContext context,
        MetadataExportOptions options,
        TabularFormat format,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Worked out before writing so the catch block knows which paths to remove even when the
        // writer fails partway.
        var files = TargetFiles(options.TargetFileName, format);
        try
        {
            await WriteAsync(context, options.TargetFileName, format, cancellationToken);
        }
        catch
        {
            // Every expected path is removed, whether or not it was created, and the bare throw
            // rethrows the original exception unchanged.
            foreach (var file in files)
                File.Delete(file);
            throw;
        }
        return files.Select(file => new DatasetExportFile(file, new FileInfo(file).Length)).ToArray();
    }

    private static async Task WriteAsync(
        DataFrameContext context,
        string targetFileName,
        TabularFormat format,
        CancellationToken cancellationToken)
    {
        // The writer is disposed when the method exits, including when a write or a cancellation
        // throws before FinishAsync.
        using var writer = format switch
        {
            TabularFormat.Csv => (ITabularWriter)new CsvTabularWriter(targetFileName),
            TabularFormat.Excel => new ExcelTabularWriter(targetFileName),
            _ => throw new NotSupportedException($"Unsupported format: {format}"),
        };
        // The Dataset column appears only when the context has members. The File column appears
        // whenever there is a Dataset column, the context describes a dataset, it has no data file
        // of its own, or it has additional frames. The same two flags gate the headers and the
        // rows of both tables, which keeps every row aligned with its header.
        var byDataset = context.Members.Count > 0;
        var byFile = byDataset || context.DescribesDataset || !context.HasDataFile ||
            context.AdditionalFrames.Count > 0;
        // Each data file is paired with a display name: its distribution's file name, else the
        // frame's first label, else an empty string. It also gets the label of the entity it sits
        // under in the tree.
        var files = context.DataFilesInTree.Select(item => (
            file: item.Item2,
            name: item.Item2.Distribution?.GetFileName(item.Item2.MetadataContext) ?? item.Item2.Frame.GetFirstLabel(item.Item2.MetadataContext, ""),
            dataset: item.Item1.DescriptiveEntity.GetFirstLabel(item.Item1.MetadataContext, "")
        )).ToList();

        writer.AddTable(VariablesTableName);
        if (byDataset) writer.WriteField(VariablesTableName, "Dataset");
        if (byFile) writer.WriteField(VariablesTableName, "File");
        writer.WriteField(VariablesTableName, "ID");
        writer.WriteField(VariablesTableName, "Language");
        writer.WriteField(VariablesTableName, "Name");
        writer.WriteField(VariablesTableName, "Label");
        writer.WriteField(VariablesTableName, "Type");
        writer.WriteField(VariablesTableName, "Value Labels ID");

        await writer.NextRecordAsync(VariablesTableName);

        var languagesList = context.Frame.GetLanguages(context.MetadataContext);
        // A null or empty language list falls back to the single language en, so the loops below
        // still run once.
        var languages = languagesList is { Count: > 0 } ? languagesList.ToArray() : new[] { "en" };

        // Language is the outer loop, so rows come grouped by language. With en and de and three
        // columns, the three en rows come first, then the three de rows.
        foreach (var lang in languages)
        {
            foreach (var (variable, fileName, datasetName) in files.SelectMany(
                         file => file.file.Columns.Select(column => (column, fileName: file.name, datasetName: file.dataset))))
            {
                cancellationToken.ThrowIfCancellationRequested();

                // A column for which GetIsFlaggedMissingValues is true gets no row in any
                // language.
                if (variable.GetIsFlaggedMissingValues(context.MetadataContext)) continue;

                string? label = null;
                // TryGetValue leaves label null when the column has no label in this language, and
                // that is written as an empty cell.
                variable.GetLabel(context.MetadataContext)?.TryGetValue(lang, out label);

                if (byDataset) writer.WriteField(VariablesTableName, datasetName);
                if (byFile) writer.WriteField(VariablesTableName, fileName);
                writer.WriteField(VariablesTableName, variable.Id.ToString());
                writer.WriteField(VariablesTableName, lang);
                writer.WriteField(VariablesTableName, variable.GetName(context.MetadataContext));
                writer.WriteField(VariablesTableName, label ?? "");
                writer.WriteField(VariablesTableName, variable.GetDataType(context.MetadataContext).ToString());
                writer.WriteField(VariablesTableName, variable.GetValueLabelsIdentifier(context.MetadataContext)?.ToString() ?? "");

                await writer.NextRecordAsync(VariablesTableName);
            }
        }

        writer.AddTable(ValueLabelsTableName);
        if (byDataset) writer.WriteField(ValueLabelsTableName, "Dataset");
        if (byFile) writer.WriteField(ValueLabelsTableName, "File");
        writer.WriteField(ValueLabelsTableName, "Set ID");
        writer.WriteField(ValueLabelsTableName, "Language");
        writer.WriteField(ValueLabelsTableName, "Set Name");
        writer.WriteField(ValueLabelsTableName, "Set Label");
        writer.WriteField(ValueLabelsTableName, "Value");
        writer.WriteField(ValueLabelsTableName, "Label");
        writer.WriteField(ValueLabelsTableName, "Label ID");

        await writer.NextRecordAsync(ValueLabelsTableName);

        foreach (var lang in languages)
        {
            foreach (var (vlSet, fileName, datasetName) in files.SelectMany(
                         file => file.file.ValueLabels.Select(@set => (set: @set, fileName: file.name, datasetName: file.dataset))))
            {
                string? setLabel = null;
                vlSet.GetLabel(context.MetadataContext)?.TryGetValue(lang, out setLabel);

                // A set with no entries for this language adds no rows. Cancellation is checked
                // for each label row, not for each set.
                var lookup = vlSet.GetValueLabelLookup(context.MetadataContext, lang);
                foreach (var kvp in lookup)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var key = kvp.Key;
                    var value = kvp.Value;

                    if (byDataset) writer.WriteField(ValueLabelsTableName, datasetName);
                    if (byFile) writer.WriteField(ValueLabelsTableName, fileName);
                    writer.WriteField(ValueLabelsTableName, vlSet.Id.ToString());
                    writer.WriteField(ValueLabelsTableName, lang);
                    writer.WriteField(ValueLabelsTableName, vlSet.GetName(context.MetadataContext) ?? "");
                    writer.WriteField(ValueLabelsTableName, setLabel ?? "");
                    writer.WriteField(ValueLabelsTableName, key);
                    writer.WriteField(ValueLabelsTableName, value ?? "");
                    // Label ID is always written empty, which keeps each row as wide as the
                    // header.
                    writer.WriteField(ValueLabelsTableName, "");

                    await writer.NextRecordAsync(ValueLabelsTableName);
                }
            }
        }

        await writer.FinishAsync();
    }
}
