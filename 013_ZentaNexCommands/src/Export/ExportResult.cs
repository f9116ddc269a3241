using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Commands.Export;

/// <summary>The outcome of a metadata export: the files written and the issues of the document.</summary>
public sealed record ExportResult(IReadOnlyList<DatasetExportFile> Files, IReadOnlyList<ExportIssue> Issues);
