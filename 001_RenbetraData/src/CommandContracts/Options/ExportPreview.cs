namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The output of rendering an export in memory, for the preview panel and for
/// save and copy; the summary drives the panel's data consequences line.
/// </summary>
public sealed record ExportPreview(string Text, string Syntax, IReadOnlyList<ExportIssue> Issues, ExportSummary Summary);
