using System.Collections.Generic;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Express export settings with predictable closed-world defaults.
/// </summary>
public sealed class DatasetExportSettings
{
    /// <summary>
    /// Language used for metadata selection.
    /// </summary>
    public string Language { get; set; } = "en";

    /// <summary>
    /// Dataset name used by SAV/ZSAV and other container formats.
    /// </summary>
    public string DatasetName { get; set; } = "DATA";

    /// <summary>
    /// Export target.
    /// </summary>
    public DatasetExportTarget Target { get; set; }

    /// <summary>
    /// Whether to overwrite an existing data file.
    /// </summary>
    public bool Overwrite { get; set; }

    /// <summary>
    /// Maximum accepted metadata reference index size.
    /// </summary>
    public int MaximumMetadataBytes { get; set; } = 512 * 1024 * 1024;

    /// <summary>
    /// Maximum temporary workspace size.
    /// </summary>
    public int MaximumWorkingBytes { get; set; } = 64 * 1024 * 1024;

    /// <summary>
    /// Maximum encoded row size.
    /// </summary>
    public int MaximumRowBytes { get; set; } = 64 * 1024 * 1024;

    /// <summary>
    /// Maximum temporary file size.
    /// </summary>
    public long MaximumTemporaryBytes { get; set; } = 64L * 1024 * 1024 * 1024;

    /// <summary>
    /// Encoding name used for string data.
    /// </summary>
    public string? EncodingName { get; set; }

    /// <summary>
    /// Compression mode for container files.
    /// </summary>
    public DatasetExportCompression Compression { get; set; }

    /// <summary>
    /// Emit companion files when a source dialect requires them.
    /// </summary>
    public bool IncludeCompanions { get; set; } = true;

    /// <summary>
    /// Emit a SAS catalog when required.
    /// </summary>
    public bool IncludeSasCatalog { get; set; } = true;

    /// <summary>
    /// Reject metadata omissions that a writer must approximate.
    /// </summary>
    public bool StrictMetadata { get; set; }

    /// <summary>
    /// Reject ambiguous named missing-value conversion.
    /// </summary>
    public bool StrictMissingCodes { get; set; }

    /// <summary>
    /// Keep otherwise unrepresentable literal missing-code columns.
    /// </summary>
    public bool KeepUnrepresentableMissingColumns { get; set; }

    /// <summary>
    /// Column-level overrides keyed by zero-based column index.
    /// </summary>
    public Dictionary<int, DatasetExportColumn> Columns { get; set; } = [];

    /// <summary>
    /// CSV delimiter.
    /// </summary>
    public char CsvDelimiter { get; set; } = ',';

    /// <summary>
    /// Emit a CSV header record.
    /// </summary>
    public bool IncludeHeaders { get; set; } = true;

    /// <summary>
    /// CSV newline sequence.
    /// </summary>
    public string CsvNewLine { get; set; } = "\r\n";

    /// <summary>
    /// Null atom emitted in CSV output.
    /// </summary>
    public string CsvNull { get; set; } = "";

    /// <summary>
    /// Emit a UTF-8 byte-order mark.
    /// </summary>
    public bool CsvBom { get; set; }

    /// <summary>
    /// Worksheet name for single-sheet workbooks.
    /// </summary>
    public string WorksheetName { get; set; } = "Data";

    /// <summary>
    /// Split workbook output at worksheet row/column boundaries.
    /// </summary>
    public bool SplitWorksheets { get; set; } = true;

    /// <summary>
    /// Give missing cells a distinct style.
    /// </summary>
    public bool ShadeMissingCells { get; set; } = true;

    /// <summary>
    /// Reject values that cannot round-trip through Excel's numeric model.
    /// </summary>
    public bool RejectExcelPrecisionLoss { get; set; }

    /// <returns>An independent settings snapshot.</returns>
    public DatasetExportSettings Snapshot()
        => System.Text.Json.JsonSerializer.Deserialize<DatasetExportSettings>(
            System.Text.Json.JsonSerializer.Serialize(this))!;

    /// <summary>
    /// Native file suffix for the chosen target.
    /// </summary>
    public string Extension => Target switch
    {
        DatasetExportTarget.Sas7bdat => "sas7bdat",
        DatasetExportTarget.Xport5 or DatasetExportTarget.Xport8 => "xpt",
        DatasetExportTarget.Sav => "sav",
        DatasetExportTarget.Zsav => "zsav",
        DatasetExportTarget.Stata118 or DatasetExportTarget.Stata119 => "dta",
        DatasetExportTarget.Csv => "csv",
        DatasetExportTarget.Feather => "feather",
        _ => "xlsx"
    };
}

/// <summary>
/// Per-column requested physical representation.
/// </summary>
public sealed class DatasetExportColumn
{
    /// <summary>
    /// Fixed SAS/XPT byte width for text.
    /// </summary>
    public int? StringWidth { get; set; }

    /// <summary>
    /// SAS display format name.
    /// </summary>
    public string? Format { get; set; }

    /// <summary>
    /// SAS input format name.
    /// </summary>
    public string? Informat { get; set; }

    /// <summary>
    /// SAS display format width.
    /// </summary>
    public int? FormatWidth { get; set; }

    /// <summary>
    /// SAS display format decimal digits.
    /// </summary>
    public int? FormatDecimals { get; set; }

    /// <summary>
    /// Stata storage type (byte, int, long, float, double, or str#).
    /// </summary>
    public string? StataStorageType { get; set; }

    /// <summary>
    /// SPSS print type.
    /// </summary>
    public int? SpssPrintType { get; set; }

    /// <summary>
    /// SPSS print width.
    /// </summary>
    public int? SpssPrintWidth { get; set; }

    /// <summary>
    /// SPSS print decimals.
    /// </summary>
    public int? SpssPrintDecimals { get; set; }

    /// <summary>
    /// SPSS write type.
    /// </summary>
    public int? SpssWriteType { get; set; }

    /// <summary>
    /// SPSS write width.
    /// </summary>
    public int? SpssWriteWidth { get; set; }

    /// <summary>
    /// SPSS write decimals.
    /// </summary>
    public int? SpssWriteDecimals { get; set; }
}

/// <summary>
/// A diagnostic with machine-readable code and human message.
/// </summary>
/// <param name="Code">Stable diagnostic code.</param>
/// <param name="Message">Localized diagnostic message.</param>
/// <param name="Blocking">Whether the export cannot proceed.</param>
/// <param name="Column">Optional zero-based column index.</param>
/// <param name="Count">Observation count for the diagnostic.</param>
public sealed record DatasetExportDiagnostic(
    string Code,
    string Message,
    bool Blocking = false,
    int? Column = null,
    long Count = 1);

/// <summary>
/// Explains how a coded missing value was represented.
/// </summary>
/// <param name="Column">Zero-based column index.</param>
/// <param name="SourceKind">Kind of source missing declaration.</param>
/// <param name="Source">Source value or range.</param>
/// <param name="TargetKind">Target missing representation kind.</param>
/// <param name="Target">Representation assigned by the run.</param>
public sealed record DatasetMissingCodeAssignment(
    int Column,
    string SourceKind,
    string Source,
    string TargetKind,
    string Target);

/// <summary>
/// Aggregated export dry-run output.
/// </summary>
/// <param name="CanWrite">Whether the requested dialect accepted the metadata.</param>
/// <param name="Diagnostics">Warnings or blocking diagnostics.</param>
/// <param name="MissingAssignments">Resolved named-missing assignments.</param>
public sealed record DatasetExportReport(
    bool CanWrite,
    IReadOnlyList<DatasetExportDiagnostic> Diagnostics,
    IReadOnlyList<DatasetMissingCodeAssignment> MissingAssignments);

/// <summary>
/// A generated native file.
/// </summary>
/// <param name="FileName">Full or relative output path.</param>
/// <param name="Length">File byte count.</param>
public sealed record DatasetExportFile(string FileName, long Length);

/// <summary>
/// Export operation result including row count and generated files.
/// </summary>
/// <param name="RowCount">Rows encoded.</param>
/// <param name="Files">Generated files.</param>
/// <param name="Report">Export diagnostics.</param>
public sealed record DatasetExportResult(
    long RowCount,
    IReadOnlyList<DatasetExportFile> Files,
    DatasetExportReport Report);
