using Ixvoria.Renbetra.Model;

namespace Renbetra.Reporting.Typst.Addins;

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
        OptionFields.Apply(options, context.OptionValues);
        return BuildAsync(context, options, cancellationToken);
    }

    protected virtual TOptions CreateOptions(IVersionable item) => new();

    protected abstract Task BuildAsync(
        DocumentationBuildContext context,
        TOptions options,
        CancellationToken cancellationToken);
}
