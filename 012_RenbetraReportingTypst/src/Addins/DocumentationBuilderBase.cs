using Ixvoria.Renbetra.Model;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// A base for documentation builders, with defaults for the optional
/// members: PDF output only and no options.
/// </summary>
public abstract class DocumentationBuilderBase : IDocumentationBuilder, IOutputBuilder
{
    private static readonly IReadOnlyList<OptionField> NoOptions = [];
    /// <summary>
    /// A builder must override GetFormats to offer HTML.
    /// </summary>
    private static readonly IReadOnlyList<OutputFormat> PdfOnly = [OutputFormat.Pdf];

    public abstract string Id { get; }

    public abstract string Name { get; }

    public virtual string? Description => null;

    public virtual string? Category => null;

    public abstract bool SupportsItem(IVersionable item);

    public virtual bool IsDefaultFor(IVersionable item) => false;

    /// <summary>
    /// Output is assumed to depend only on the item, so it may be cached; override this when it
    /// also depends on other state.
    /// </summary>
    public virtual bool IsCacheable(IVersionable item) => true;

    public virtual IReadOnlyList<OutputFormat> GetFormats(IVersionable item) => PdfOnly;

    public virtual IReadOnlyList<OptionField> DescribeOptions(IVersionable item) => NoOptions;

    public abstract Task BuildAsync(DocumentationBuildContext context, CancellationToken cancellationToken);
}
