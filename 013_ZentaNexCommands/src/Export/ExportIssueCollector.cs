using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Gathers the issues an exporter raises while it builds a document, in the order they are raised:
/// what a standard requires and the source lacks, what would improve the document, and notes on
/// what the export left out.
/// </summary>
public sealed class ExportIssueCollector
{
    private readonly List<ExportIssue> items = new();

    /// <summary>The issues raised so far.</summary>
    public IReadOnlyList<ExportIssue> Items => items;

    /// <summary>Something the format requires and the dataset does not give.</summary>
    public void Required(string message, string? fieldUri = null, string? option = null) =>
        items.Add(new ExportIssue(ExportIssueLevel.Required, message, fieldUri, option));

    /// <summary>Something the document is better for, and that the dataset does not give.</summary>
    public void Recommended(string message, string? fieldUri = null, string? option = null) =>
        items.Add(new ExportIssue(ExportIssueLevel.Recommended, message, fieldUri, option));

    /// <summary>A fact about how the document was written.</summary>
    public void Note(string message, string? fieldUri = null, string? option = null) =>
        items.Add(new ExportIssue(ExportIssueLevel.Note, message, fieldUri, option));
}
