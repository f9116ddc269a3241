namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// An advisory emitted by a data-table export.
/// </summary>
/// <param name="Level">The severity of the issue.</param>
/// <param name="Message">Human-readable explanation.</param>
/// <param name="FieldUri">Affected variable, when the issue is variable-specific.</param>
/// <param name="OptionName">Export option associated with the issue.</param>
public sealed record ExportIssue(
    ExportIssueLevel Level,
    string Message,
    string? FieldUri = null,
    string? OptionName = null);
