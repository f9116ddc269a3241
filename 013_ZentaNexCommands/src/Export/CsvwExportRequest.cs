using Renbetra.Data.Export;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Build a CSVW (CSV on the Web) metadata file for a dataset's own delimited CSV.
/// </summary>
public sealed record CsvwExportRequest(
    string          CsvFileName,
    CsvExportLayout Layout,
    string?         Language = null );
