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

/// <summary>
/// A builder whose options are described from an instance of
/// <typeparamref name="TOptions"/> and applied to a fresh instance from the
/// values the host hands back before each build.
/// </summary>
public abstract class DocumentationBuilderBase<TOptions> : DocumentationBuilderBase
    where TOptions : class, new()
{
    /// <summary>
    /// The options are described from a fresh instance, so the defaults shown in the host are those
    /// from CreateOptions.
    /// </summary>
    public sealed override IReadOnlyList<OptionField> DescribeOptions(IVersionable item)
        => OptionFields.Describe(CreateOptions(item));

    public sealed override Task BuildAsync(DocumentationBuildContext context, CancellationToken cancellationToken)
    {
        // A new instance is made for each build, so values from one build never carry over to the
        // next; values the host doesn't send keep their defaults.
        TOptions options = CreateOptions(context.Item);
        OptionFields.Apply(options, context.OptionValues, absentBooleansAreFalse: false);
        return BuildAsync(context, options, cancellationToken);
    }

    protected virtual TOptions CreateOptions(IVersionable item) => new();

    protected abstract Task BuildAsync(
        DocumentationBuildContext context,
        TOptions options,
        CancellationToken cancellationToken);
}
