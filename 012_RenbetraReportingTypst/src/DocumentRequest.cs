using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Renbetra.Reporting.Typst.Addins;
using Renbetra.Reporting.Typst.ItemRenderers;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Everything needed to generate one document: the root item, the repository
/// client, the options, the named options, the extra items, the builder that
/// shapes the document, and the renderers that choose how each item is drawn.
/// </summary>
public sealed class DocumentRequest
{
    /// <summary>The root item.</summary>
    public IVersionable Item { get; set; } = null!;

    /// <summary>The client used to populate the item's graph.</summary>
    public RepositoryClientBase Client { get; set; } = null!;

    /// <summary>Output options for the document.</summary>
    public TypstExportOptions Options { get; set; } = null!;

    /// <summary>Named option values.</summary>
    public IReadOnlyDictionary<string, string>? OptionValues { get; set; }

    /// <summary>Extra items to include in the document.</summary>
    public Collection<IVersionable>? RelatedItems { get; set; }

    /// <summary>The document builder.</summary>
    public IDocumentationBuilder? Builder { get; set; }

    /// <summary>Receives progress updates. May be <see langword="null"/>.</summary>
    public IProgress<DocumentProgress>? Progress { get; set; }

    /// <summary>The item renderers.</summary>
    public ItemRendererRegistry? Renderers { get; set; }

    /// <summary>An overriding document title.</summary>
    public string? Title { get; set; }
}
