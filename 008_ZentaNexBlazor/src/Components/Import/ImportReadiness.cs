/*
 * Decides whether an import may start and what status line to show. It also fingerprints reader
 * options so the caller can tell when the file must be read again, and summarizes rows and columns
 * for the ready message. Separately, it counts and resets option changes against a default set
 * built for the same file and language. Evaluate relies on the blocking diagnostics in the
 * inspection content, matched by frame index and code, and on the caller's reading, stale,
 * password and target flags. ChangedOptionCount and ResetToDefaults both measure against the same
 * private Defaults builder, so they agree on what counts as a default.
 */
using System.Text.Json;
using Renbetra.Data;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Components.Import;

/// <summary>
/// CanImport is true only on the Ready path of Evaluate. Every other phase carries false with an
/// explanatory Text.
/// </summary>
public sealed record ImportStatus(ImportPhase Phase, bool CanImport, string Text);

public static class ImportReadiness
{
    /// <summary>
    /// Diagnostic codes compared with string equality, which is ordinal and case-sensitive, against
    /// DatasetImportDiagnostic.Code.
    /// </summary>
    public const string ColumnSelectionRequired = "ColumnSelectionRequired";
    public const string FrameNotReadable = "FrameNotReadable";

    /// Changes to these ask the reader again.
    public static string Fingerprint(ImportOptions options, int passwordVersion)
    {
        // Delimited-text fingerprints ignore passwordVersion. Column overrides are also left out,
        // so editing them alone does not change the fingerprint.
        if (options is CsvImportOptions csv)
        {
            return DetectionSettings(csv);
        }
        // Serializing with the runtime type includes properties of derived option classes.
        // Appending the password version, for example "…|pw3", changes the fingerprint after a new
        // password even when no option changed.
        return JsonSerializer.Serialize(options, options.GetType()) + "|pw" + passwordVersion;
    }

    /// The delimited-text settings that decide how the reader detects the file.
    /// A column list is not part of it.
    private static string DetectionSettings(CsvImportOptions options) => string.Join("|",
    [
        options.Delimiter,
        options.EncodingName ?? "",
        options.HasHeaderRow,
        options.TrimWhitespace,
        options.TreatEmptyStringsAsSystemMissing,
        options.TreatNullStringAsMissing,
        string.Join(",", options.MissingValueTokens),
        string.Join(",", options.WeakMissingValueTokens),
        options.DetectCategoricalText,
        options.DetectBooleanText,
        options.MaximumCategoricalValues,
        options.PreferDecimalToDouble
    ]);

    /// <summary>
    /// Checks run in a fixed priority and the first match wins. For example, a pending password
    /// hides an inspection error, and a read in progress hides a missing table selection.
    /// </summary>
    public static ImportStatus Evaluate(DataImportOptions content, bool reading, bool stale, bool passwordRequired, bool targetExists)
    {
        // Only the file name appears in messages. For example, a full path ending in "survey.csv"
        // is shown as "survey.csv".
        string fileName = Path.GetFileName(content.Options.SourceFileName);
        if (passwordRequired)
        {
            return new ImportStatus(ImportPhase.PasswordRequired, false,
                "Waiting for the password. Language and destination can be set meanwhile.");
        }

        if (content.InspectionError is not null)
        {
            return new ImportStatus(ImportPhase.Blocked, false, fileName + " could not be read.");
        }

        // Either flag reports Reading before any selection or diagnostic check, so diagnostics
        // from the previous read are not judged against new options.
        if (reading || stale)
        {
            return new ImportStatus(ImportPhase.Reading, false, "Reading " + fileName + " again with the new options…");
        }

        if (content.SelectedDataset is null)
        {
            return new ImportStatus(ImportPhase.NoTable, false, "Select a table to import.");
        }

        // Diagnostics whose Frame is null never equal this index, so file-wide blocking
        // diagnostics do not trigger the unreadable or decision checks.
        int frame = content.SelectedIndex;
        if (IsUnreadable(content, frame))
        {
            return new ImportStatus(ImportPhase.FrameUnreadable, false, "This table cannot be imported. Choose another table.");
        }

        if (NeedsDecision(content, frame))
        {
            return new ImportStatus(ImportPhase.DecisionNeeded, false,
                "A decision is needed before import: some columns cannot be read.");
        }

        if (string.IsNullOrWhiteSpace(content.OutputOptions.TargetFileName))
        {
            return new ImportStatus(ImportPhase.NoTarget, false, "Choose where to save the Parquet file.");
        }

        // An existing target without Overwrite reuses the NoTarget phase, with different text.
        if (targetExists && !content.OutputOptions.Overwrite)
        {
            return new ImportStatus(ImportPhase.NoTarget, false, "A file with that name exists. Allow replacing it to continue.");
        }

        // The only outcome with CanImport true.
        return new ImportStatus(ImportPhase.Ready, true, ReadySummary(content));
    }

    /// A blocking diagnostic on the frame that asks for a column selection.
    public static bool NeedsDecision(DataImportOptions content, int frame) =>
        content.Diagnostics.Any(item => item.Blocking
            && item.Frame == frame
            && item.Code == ColumnSelectionRequired);

    /// <summary>
    /// A blocking FrameNotReadable diagnostic on this frame index. Evaluate tests it before
    /// NeedsDecision, so an unreadable frame never reports a column decision.
    /// </summary>
    public static bool IsUnreadable(DataImportOptions content, int frame) =>
        content.Diagnostics.Any(item => item.Blocking
            && item.Frame == frame
            && item.Code == FrameNotReadable);

    private static string ReadySummary(DataImportOptions content)
    {
        DataFrameEntity dataset = content.SelectedDataset!;
        // A negative RecordCount means the count is unknown. Otherwise N0 adds group separators in
        // the current culture, for example 12345 becomes "12,345 rows" in English cultures.
        string rows = dataset.RecordCount >= 0 ? $"{dataset.RecordCount:N0} rows" : "row count not known";
        string columns;
        int frame = content.SelectedIndex;
        // Column counts come from the reader's selection only for these options with an in-range
        // frame. Any other case falls back to the selected dataset's own columns.
        if (content.Options is SasquatchImportOptions options
            && frame >= 0
            && frame < content.Sources.Count)
        {
            DatasetSourceFrame source = content.Sources[frame];
            int selected = IncludedColumns(options, source).Count;
            // For example, 8 selected out of 10 gives "8 of 10 columns", and 10 of 10 gives "10
            // columns".
            columns = selected == source.Columns.Count
                ? $"{selected:N0} columns"
                : $"{selected:N0} of {source.Columns.Count:N0} columns";
        }
        else
        {
            // Columns with IsFlaggedMissingValues set are excluded from the count.
            columns = $"{dataset.Columns.Count(column => !column.IsFlaggedMissingValues):N0} columns";
        }
        return $"Ready to import: {rows}, {columns}.";
    }

    /// What the reader will actually import from a frame: the reader's own
    /// selection when there is one, otherwise every supported column.
    public static HashSet<int> IncludedColumns(SasquatchImportOptions options, DatasetSourceFrame frame) =>
        options.ColumnsByFrame.TryGetValue(frame.Index, out int[]? indexes)
            ? indexes.ToHashSet()
            : frame.Columns.Where(column => column.Supported).Select(column => column.Index).ToHashSet();

    /// Re-keys a reader-side selection (keyed by file identity) by where each file
    /// stands in this inspection. Files the inspection no longer names are dropped;
    /// what remains keeps only supported columns, sorted and free of duplicates.
    public static Dictionary<int, int[]> ProjectColumnSelections(
        IReadOnlyDictionary<string, int[]> byIdentity,
        IReadOnlyList<DatasetSourceFrame> sources)
    {
        Dictionary<int, int[]> projected = [];
        foreach (DatasetSourceFrame source in sources)
        {
            // A source with no entry under its Identity gets no key, so IncludedColumns later
            // falls back to every supported column of that frame.
            if (byIdentity.TryGetValue(source.Identity, out int[]? indexes))
            {
                // For example, [5, 2, 2, 9] with column 9 unsupported becomes [2, 5]. If nothing
                // survives, the key maps to an empty array, and IncludedColumns returns an empty
                // set rather than falling back.
                projected[source.Index] = indexes
                    .Where(index => source.Columns.Any(column => column.Index == index && column.Supported))
                    .Distinct()
                    .Order()
                    .ToArray();
            }
        }
        return projected;
    }

    /// Properties allowed to differ from defaults without being reported as changed.
    private static readonly HashSet<string> UncountedOptions = new(StringComparer.Ordinal)
    {
        nameof(ImportOptions.SourceFileName),
        nameof(ImportOptions.DefaultSourceLanguage),
        nameof(SasquatchImportOptions.Format),
        nameof(SasquatchImportOptions.ColumnsByFrame),
        nameof(SasquatchImportOptions.PasswordIsEncoded),
        nameof(CsvImportOptions.ColumnOverrides)
    };

    /// Everything the reader reserves beside the file, the table and the columns.
    public static int ChangedOptionCount(ImportOptions options)
    {
        // Both sides are serialized with the same runtime type, so their property names line up
        // for comparison.
        JsonElement current = JsonSerializer.SerializeToElement(options, options.GetType());
        JsonElement defaults = JsonSerializer.SerializeToElement(Defaults(options), options.GetType());
        int changed = 0;
        foreach (JsonProperty property in current.EnumerateObject())
        {
            if (UncountedOptions.Contains(property.Name))
            {
                continue;
            }
            // Values are compared by raw JSON text, so a reordered token list counts as a change.
            // A property absent from the defaults also counts.
            if (!defaults.TryGetProperty(property.Name, out JsonElement original)
                || original.GetRawText() != property.Value.GetRawText())
            {
                changed++;
            }
        }
        return changed;
    }

    /// Back to what a reader starts from, keeping the file and the file's own language.
    public static void ResetToDefaults(ImportOptions options)
    {
        // Fields are assigned onto the existing instance, so holders of this reference see the
        // reset. SourceFileName and DefaultSourceLanguage are not touched, and neither are the
        // column overrides or the Format, ColumnsByFrame and PasswordIsEncoded properties.
        switch (options)
        {
            case CsvImportOptions csv:
                CsvImportOptions defaults = (CsvImportOptions)Defaults(csv);
                csv.Delimiter = defaults.Delimiter;
                csv.EncodingName = defaults.EncodingName;
                csv.HasHeaderRow = defaults.HasHeaderRow;
                csv.TrimWhitespace = defaults.TrimWhitespace;
                csv.TreatEmptyStringsAsSystemMissing = defaults.TreatEmptyStringsAsSystemMissing;
                csv.TreatNullStringAsMissing = defaults.TreatNullStringAsMissing;
                csv.MissingValueTokens = defaults.MissingValueTokens;
                csv.WeakMissingValueTokens = defaults.WeakMissingValueTokens;
                csv.DetectCategoricalText = defaults.DetectCategoricalText;
                csv.DetectBooleanText = defaults.DetectBooleanText;
                csv.MaximumCategoricalValues = defaults.MaximumCategoricalValues;
                csv.PreferDecimalToDouble = defaults.PreferDecimalToDouble;
                break;
            case SasquatchImportOptions sasquatch:
                SasquatchImportOptions fresh = (SasquatchImportOptions)Defaults(sasquatch);
                sasquatch.ConvertTemporalValues = fresh.ConvertTemporalValues;
                sasquatch.InferIntegerTypes = fresh.InferIntegerTypes;
                sasquatch.DecodeFactors = fresh.DecodeFactors;
                sasquatch.RawValues = fresh.RawValues;
                sasquatch.EncodingName = fresh.EncodingName;
                sasquatch.ScanRowCount = fresh.ScanRowCount;
                sasquatch.IncludeDeletedRows = fresh.IncludeDeletedRows;
                // The spread builds new collections, so later edits to the reset options do not
                // touch the defaults instance.
                sasquatch.CompanionFiles = [.. fresh.CompanionFiles];
                sasquatch.BusinessCalendarFiles = [.. fresh.BusinessCalendarFiles];
                sasquatch.XportRowCountPolicy = fresh.XportRowCountPolicy;
                sasquatch.FloatingPointFormat = fresh.FloatingPointFormat;
                sasquatch.LegacyRepeatedMissingLength = fresh.LegacyRepeatedMissingLength;
                sasquatch.NativeByteOrder = fresh.NativeByteOrder;
                sasquatch.HeaderRowIndex = fresh.HeaderRowIndex;
                sasquatch.FirstRow = fresh.FirstRow;
                sasquatch.LastRow = fresh.LastRow;
                sasquatch.FirstColumn = fresh.FirstColumn;
                sasquatch.LastColumn = fresh.LastColumn;
                sasquatch.RejectInexactValues = fresh.RejectInexactValues;
                break;
            default:
                // Any options type other than these two throws, matching the throw in Defaults.
                throw new NotSupportedException("No defaults are defined for " + options.GetType().Name + ".");
        }
    }

    /// What an option set is measured against: the same file and language, none of
    /// the reader's working choices.
    private static ImportOptions Defaults(ImportOptions options) => options switch
    {
        CsvImportOptions csv => new CsvImportOptions(csv.SourceFileName) { DefaultSourceLanguage = csv.DefaultSourceLanguage },
        SasquatchImportOptions sasquatch => SasquatchImportOptions.FromPath(sasquatch.SourceFileName, sasquatch.DefaultSourceLanguage)
            ?? new SasquatchImportOptions(sasquatch.SourceFileName)
            {
                Format = sasquatch.Format,
                DefaultSourceLanguage = sasquatch.DefaultSourceLanguage
            },
        _ => throw new NotSupportedException("No defaults are defined for " + options.GetType().Name + ".")
    };
}
