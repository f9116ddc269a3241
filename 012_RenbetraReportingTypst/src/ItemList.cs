using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;

namespace Renbetra.Reporting.Typst;

/// <summary>Extra items to append to the document, each with its own Dublin Core metadata.</summary>
public class ItemList
{
    /// <summary>
    /// Unlike the items, the metadata and citation can be replaced wholesale.
    /// </summary>
    public string? PersistentId { get; set; }

    public DublinCore DublinCoreMetadata { get; set; } = new();

    public string? UserCitation { get; set; }

    /// <summary>
    /// Read-only reference; callers add or remove items and can observe changes.
    /// </summary>
    public ObservableCollection<IVersionable> Items { get; } = new();
}
