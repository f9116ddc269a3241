namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// A report builder that declares no options of its own.
/// </summary>
public abstract class ReportBuilderBase : IReportBuilder
{
    /// <inheritdoc />
    public abstract string Id { get; }

    /// <inheritdoc />
    public abstract string Name { get; }

    /// <inheritdoc />
    public abstract bool SupportsItem(Ixvoria.Renbetra.Model.IVersionable item);

    /// <inheritdoc />
    public virtual bool IsCacheable(Ixvoria.Renbetra.Model.IVersionable item) => true;

    /// <inheritdoc />
    public abstract IReadOnlyList<OutputFormat> GetFormats(Ixvoria.Renbetra.Model.IVersionable item);

    /// <inheritdoc />
    public virtual string? Description => null;

    /// <inheritdoc />
    public virtual string? Category => null;

    /// <summary>
    /// One shared empty list serves every builder that declares no options.
    /// </summary>
    private static readonly IReadOnlyList<OptionField> NoOptions = Array.Empty<OptionField>();

    /// <inheritdoc />
    public virtual IReadOnlyList<OptionField> DescribeOptions(Ixvoria.Renbetra.Model.IVersionable item) => NoOptions;

    /// <inheritdoc />
    public abstract Task WriteAsync(ReportContext context, CancellationToken cancellationToken);
}

/// <summary>
/// A report builder with a typed options class.
/// </summary>
/// <typeparam name="TOptions">The options class.</typeparam>
/// <remarks>
/// The options are described from a fresh options object, and the values the context carries are applied to a fresh
/// one before the report is written. A boolean the context does not mention keeps its value.
/// </remarks>
public abstract class ReportBuilderBase<TOptions> : ReportBuilderBase
    where TOptions : class, new()
{
    /// <inheritdoc />
    public sealed override IReadOnlyList<OptionField> DescribeOptions(Ixvoria.Renbetra.Model.IVersionable item) =>
        OptionFields.Describe(CreateOptions(item));

    /// <inheritdoc />
    public sealed override Task WriteAsync(ReportContext context, CancellationToken cancellationToken)
    {
        // A fresh object per run, so values applied in one run never carry over into another.
        var options = CreateOptions(context.Item);
        // False keeps a boolean's default when it is absent; Resolve already gives every field an
        // explicit value.
        OptionFields.Apply(options, context.OptionValues, absentBooleansAreFalse: false);
        return WriteAsync(context, options, cancellationToken);
    }

    /// <summary>
    /// Creates the options object the report is given.
    /// </summary>
    /// <param name="item">The item the report is about.</param>
    /// <returns>A fresh options object; by default one made with its parameterless constructor.</returns>
    protected virtual TOptions CreateOptions(Ixvoria.Renbetra.Model.IVersionable item) => new TOptions();

    /// <summary>
    /// Writes the report, its options already supplied.
    /// </summary>
    protected abstract Task WriteAsync(ReportContext context, TOptions options, CancellationToken cancellationToken);
}
