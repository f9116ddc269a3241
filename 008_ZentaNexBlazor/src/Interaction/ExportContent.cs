using Renbetra.Catalog.Domain;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Progress;
using Renbetra.Data.CommandContracts.Services;

namespace ZentaNex.Blazor.Interaction;

/// <summary>
/// Content for one file-writing view of the export dialog: the format's extension, label
/// and file filters, the source file name, the target path, and the overwrite choice.
/// </summary>
public abstract class ExportContent
{
    /// <summary>
    /// Gets the file extension the format writes, without the dot.
    /// </summary>
    public abstract string Extension { get; }

    /// <summary>
    /// Gets the format's display label.
    /// </summary>
    public abstract string FormatLabel { get; }

    /// <summary>
    /// Gets the file filters the save picker offers for the content's current format.
    /// </summary>
    public abstract (string Name, string[] Extensions)[] FileFilters { get; }

    /// <summary>
    /// Gets the name of the file the content was exported from.
    /// </summary>
    public required string SourceFileName { get; init; }

    /// <summary>
    /// Gets or sets the output path.
    /// </summary>
    public required string TargetFileName { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether an existing file at the target path may be
    /// overwritten.
    /// </summary>
    public bool Overwrite { get; set; }
}

/// <summary>
/// One column of a dataset export's preview — its 1-based position, name, labels by
/// language, data type, the count of value labels and whether the column is followed by
/// a companion missing-values column.
/// </summary>
/// <param name="Index">The 1-based position of the column.</param>
/// <param name="Name">The column's name.</param>
/// <param name="Labels">The column's labels by language tag.</param>
/// <param name="DataType">The column's data type.</param>
/// <param name="ValueLabelCount">The number of value labels the column has.</param>
/// <param name="HasMissingCompanion">
/// Whether the column is followed by a companion missing-values column.
/// </param>
public sealed record ExportColumnInfo(
    int Index,
    string Name,
    IReadOnlyDictionary<string, string> Labels,
    DataType DataType,
    int ValueLabelCount,
    bool HasMissingCompanion);

/// <summary>
/// Content for writing one dataset: the export settings, the columns and row count shown
/// in the preview, and the callbacks that prepare and write the export.
/// </summary>
public sealed class DataExportContent : ExportContent
{
    /// <summary>
    /// Gets the export settings: the target format, row filter and column selection.
    /// </summary>
    public required DatasetExportSettings Settings { get; init; }

    /// <summary>
    /// Gets the dataset name used for a Feather export, if any.
    /// </summary>
    public string? FeatherDatasetName { get; init; }

    /// <summary>
    /// Gets the dataset's columns in export order.
    /// </summary>
    public required IReadOnlyList<ExportColumnInfo> Columns { get; init; }

    /// <summary>
    /// Gets the dataset's row count.
    /// </summary>
    public required long RowCount { get; init; }

    /// <summary>
    /// Gets the callback that prepares the export report for the given settings.
    /// </summary>
    public required Func<
        DatasetExportSettings,
        CancellationToken,
        Task<DatasetExportReport>> Prepare { get; init; }

    /// <summary>
    /// Gets the callback that writes the dataset to the given path, reporting progress.
    /// </summary>
    public required Func<
        string,
        IProgress<DatasetProgress>,
        CancellationToken,
        Task<DatasetExportResult>> Write { get; init; }

    /// <summary>
    /// Gets the optional companion CSVW option; null when the export offers none.
    /// </summary>
    public CsvwExportContent? Csvw { get; init; }

    /// <summary>
    /// Gets a value indicating whether the companion CSVW pass applies: the option exists,
    /// is enabled, and the target is CSV.
    /// </summary>
    public bool WritesCsvw
        => Csvw is { Enabled: true } && Settings.Target == DatasetExportTarget.Csv;

    /// <summary>
    /// Gets the chosen target format's file extension, without the dot.
    /// </summary>
    public override string Extension => Settings.Extension;

    /// <summary>
    /// Gets the chosen target format's display label.
    /// </summary>
    public override string FormatLabel => ExportFormatNames.Label(Settings.Target);

    /// <summary>
    /// Gets the chosen target format's file filters for the save picker.
    /// </summary>
    public override (string Name, string[] Extensions)[] FileFilters
        => ExportFormatNames.FileFilters(Settings.Target);
}

/// <summary>
/// Content for the dataset export's companion CSVW pass.
/// </summary>
public sealed class CsvwExportContent
{
    /// <summary>
    /// The display label of the companion CSVW format.
    /// </summary>
    public const string FormatLabel = "CSV on the Web";

    /// <summary>
    /// Gets or sets a value indicating whether the CSVW companion was requested.
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// Not read by the content itself.
    /// </summary>
    public bool ShowFirst { get; init; }

    /// <summary>
    /// Gets the callback that describes what the companion pass would write.
    /// </summary>
    public required Func<CancellationToken, Task<ExportPreview>> Describe { get; init; }
}

/// <summary>
/// One format an export offers, carrying its key, label, preferred file extension, and
/// family label.
/// </summary>
/// <param name="Key">The key the selector records.</param>
/// <param name="Label">The label the selector shows.</param>
/// <param name="Extension">The preferred extension, without the dot.</param>
/// <param name="FamilyLabel">The label the format reports as its format label.</param>
public sealed record ExportFormatChoice(
    string Key,
    string Label,
    string Extension,
    string FamilyLabel);

/// <summary>
/// Content for a metadata export: the export options, the offered formats and the chosen
/// one, and the callbacks that preview and write the export.
/// </summary>
public sealed class MetadataExportContent : ExportContent
{
    /// <summary>
    /// Gets the metadata export options.
    /// </summary>
    public required MetadataExportOptions Options { get; init; }

    /// <summary>
    /// Gets the formats the export offers.
    /// </summary>
    public required IReadOnlyList<ExportFormatChoice> Formats { get; init; }

    /// <summary>
    /// Gets or sets the key of the chosen format.
    /// </summary>
    public required string FormatKey { get; set; }

    /// <summary>
    /// Gets the callback that previews the export.
    /// </summary>
    public required Func<CancellationToken, Task<ExportPreview>> Preview { get; init; }

    /// <summary>
    /// Gets the callback that writes a previewed export to the given path.
    /// </summary>
    public required Func<
        ExportPreview,
        string,
        CancellationToken,
        Task<IReadOnlyList<DatasetExportFile>>> Write { get; init; }

    /// <summary>
    /// Gets the chosen format.
    /// </summary>
    public ExportFormatChoice Format
        => Formats.First(choice => choice.Key == FormatKey);

    /// <summary>
    /// Format throws when FormatKey matches none of Formats, so FormatKey must always name an
    /// offered key before the extension, label or format is read.
    /// </summary>
    public override string Extension => Format.Extension;

    /// <summary>
    /// Reports the family label, not the selector label, so formats of one family share a format
    /// label.
    /// </summary>
    public override string FormatLabel => Format.FamilyLabel;

    /// <summary>
    /// Filters come from the options rather than the chosen format, so they need not narrow to the
    /// selected key.
    /// </summary>
    public override (string Name, string[] Extensions)[] FileFilters
        => MetadataExportFormats.FileFilters(Options);
}

/// <summary>
/// Content for a data dictionary export: the dictionary format, the offered formats and
/// the chosen one, the document options, the citation, and the callbacks that summarize
/// and write the export.
/// </summary>
public sealed class DictionaryExportContent : ExportContent
{
    /// <summary>
    /// Gets or sets the data dictionary format.
    /// </summary>
    public required DataDictionaryFormat Format { get; set; }

    /// <summary>
    /// Gets the formats the export offers.
    /// </summary>
    public required IReadOnlyList<ExportFormatChoice> Formats { get; init; }

    /// <summary>
    /// Gets or sets the key of the chosen format.
    /// </summary>
    public required string FormatKey { get; set; }

    /// <summary>
    /// Gets the PDF document options.
    /// </summary>
    public required PdfExportOptions Document { get; init; }

    /// <summary>
    /// Gets the citation for the output, if any.
    /// </summary>
    public OutputCitation? Citation { get; init; }

    /// <summary>
    /// Gets the callback that builds the export summary.
    /// </summary>
    public required Func<ExportSummary> Summarize { get; init; }

    /// <summary>
    /// Gets the callback that writes the export to the given path, reporting progress.
    /// </summary>
    public required Func<
        string,
        IProgress<DatasetProgress>,
        CancellationToken,
        Task<IReadOnlyList<DatasetExportFile>>> Write { get; init; }

    /// <summary>
    /// Gets the chosen format.
    /// </summary>
    public ExportFormatChoice Choice
        => Formats.First(choice => choice.Key == FormatKey);

    /// <summary>
    /// Choice throws when FormatKey names no offered format; keep FormatKey and Formats in step.
    /// </summary>
    public override string Extension => Choice.Extension;

    public override string FormatLabel => Choice.FamilyLabel;

    /// <summary>
    /// Filters follow the dictionary Format, not the chosen key, so Format and FormatKey are set
    /// independently and can disagree.
    /// </summary>
    public override (string Name, string[] Extensions)[] FileFilters
        => MetadataExportFormats.FileFilters(Format);
}

/// <summary>
/// The outcome a closed export dialog hands to its caller: the written files and the
/// field to open, if any.
/// </summary>
/// <param name="Files">The written files.</param>
/// <param name="OpenFieldUri">The field to open, or null when none was chosen.</param>
public sealed record ExportDialogOutcome(
    IReadOnlyList<DatasetExportFile> Files,
    string? OpenFieldUri);
