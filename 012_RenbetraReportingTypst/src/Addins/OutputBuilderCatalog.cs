using System.Text.RegularExpressions;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// The output builders one run offers.
/// </summary>
/// <remarks>
/// This holds the documentation builders and report builders that were found; the built-in documentation builder is
/// offered beside them. It provides what the interfaces need: a choice per item, a format for an explicit choice, and a
/// default.
/// </remarks>
public sealed class OutputBuilderCatalog
{
    /// <summary>
    /// A catalogue containing nothing but the built-in documentation builder.
    /// </summary>
    public static OutputBuilderCatalog Empty { get; } = new(Array.Empty<IDocumentationBuilder>(), null);

    /// <summary>
    /// Creates a catalogue from the builders found.
    /// </summary>
    /// <param name="documentationBuilders">The documentation builders; or <see langword="null" />.</param>
    /// <param name="reportBuilders">The report builders; or <see langword="null" />.</param>
    /// <exception cref="System.ArgumentException">
    /// A builder is <see langword="null" />, has an empty or invalid id, or has an id already offered.
    /// </exception>
    public OutputBuilderCatalog(
        IEnumerable<IDocumentationBuilder>? documentationBuilders,
        IEnumerable<IReportBuilder>? reportBuilders = null)
        : this(documentationBuilders, reportBuilders, null, throwOnInvalid: true)
    {
    }

    /// <summary>
    /// Accepted builders in the order found; rejected ones are never added.
    /// </summary>
    private readonly List<IDocumentationBuilder> documentationBuilders = new();
    private readonly List<IReportBuilder> reportBuilders = new();

    private OutputBuilderCatalog(
        IEnumerable<IDocumentationBuilder>? documentationBuilders,
        IEnumerable<IReportBuilder>? reportBuilders,
        Action<IOutputBuilder, string>? rejected,
        bool throwOnInvalid)
    {
        // One set of ids covers both kinds, so a report builder cannot reuse a documentation
        // builder's id, with any case.
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Documentation builders are added first, so when two ids clash it is the report builder
        // that is refused.
        Add(documentationBuilders, this.documentationBuilders, ids, rejected, throwOnInvalid);
        Add(reportBuilders, this.reportBuilders, ids, rejected, throwOnInvalid);
    }

    /// <summary>
    /// Creates a catalogue from builders that were found, without throwing.
    /// </summary>
    /// <param name="documentationBuilders">The documentation builders; or <see langword="null" />.</param>
    /// <param name="reportBuilders">The report builders; or <see langword="null" />.</param>
    /// <param name="rejected">
    /// Called with each builder that is invalid or conflicts, in the order found; or <see langword="null" />.
    /// Documentation builders are considered before report builders.
    /// </param>
    /// <remarks>
    /// A defective builder is left out rather than refusing every other. The rejections are reported, for what to do
    /// about them is the caller's.
    /// </remarks>
    public static OutputBuilderCatalog Create(
        IEnumerable<IDocumentationBuilder>? documentationBuilders,
        IEnumerable<IReportBuilder>? reportBuilders,
        Action<IOutputBuilder, string>? rejected = null) =>
        new(documentationBuilders, reportBuilders, rejected, throwOnInvalid: false);

    /// <summary>
    /// The built-in documentation builder.
    /// </summary>
    public static IDocumentationBuilder BuiltIn => BuiltInDocumentationBuilder.Instance;

    /// <summary>
    /// The documentation builders, in the order they were found.
    /// </summary>
    public IReadOnlyList<IDocumentationBuilder> DocumentationBuilders => documentationBuilders;

    /// <summary>
    /// The report builders, in the order they were found.
    /// </summary>
    public IReadOnlyList<IReportBuilder> ReportBuilders => reportBuilders;

    /// <summary>
    /// The documentation builders that produce a documentation item for the item.
    /// </summary>
    /// <param name="item">The item; or <see langword="null" />.</param>
    /// <returns>
    /// Those that say they apply, by name; or none when the item is <see langword="null" />. The built-in builder is not
    /// among them.
    /// </returns>
    public IReadOnlyList<IDocumentationBuilder> FindDocumentationBuilders(
        Ixvoria.Renbetra.Model.IVersionable item)
    {
        // The results are sorted by name, ignoring case, so how builders were found does not
        // change the order shown.
        return item is null
            ? Array.Empty<IDocumentationBuilder>()
            : documentationBuilders.Where(builder => builder.SupportsItem(item))
                                   .OrderBy(builder => builder.Name, StringComparer.OrdinalIgnoreCase)
                                   .ToList();
    }

    /// <summary>
    /// The documentation builder with an id.
    /// </summary>
    /// <param name="id">The id; or <see langword="null" />.</param>
    /// <returns>The builder; or <see langword="null" /> when there is none with that id.</returns>
    /// <remarks>
    /// This asks only for an id; whether an item is then acceptable for it is <see cref="Resolve" />'s to decide.
    /// </remarks>
    public IDocumentationBuilder? FindDocumentationBuilder(string? id)
    {
        // A blank id matches no builder instead of matching one whose id happens to be blank.
        return string.IsNullOrWhiteSpace(id)
            ? null
            : documentationBuilders.FirstOrDefault(builder =>
                string.Equals(builder.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The builder an interface selects for an item when nothing was chosen.
    /// </summary>
    /// <param name="item">The item; or <see langword="null" />.</param>
    /// <returns>
    /// The first documentation builder that applies to the item and declares itself the default for it; or
    /// <see langword="null" /> where none does.
    /// </returns>
    public IDocumentationBuilder? DefaultFor(Ixvoria.Renbetra.Model.IVersionable item) =>
        FindDocumentationBuilders(item).FirstOrDefault(builder => builder.IsDefaultFor(item));

    /// <summary>
    /// Resolves the documentation builder a statement refers to.
    /// </summary>
    /// <param name="item">The item the statement acts on; or <see langword="null" />.</param>
    /// <param name="requestedId">The id the statement wrote; <see langword="null" /> or empty when it wrote none.</param>
    /// <param name="notFound">
    /// Set to <see langword="true" /> when an id was written that names no documentation builder able to take the item.
    /// </param>
    /// <returns>
    /// The builder to run; or <see langword="null" /> for the built-in builder.
    /// </returns>
    /// <remarks>
    /// Where no id was written, the result is <see cref="DefaultFor" />.
    /// </remarks>
    public IDocumentationBuilder? Resolve(
        Ixvoria.Renbetra.Model.IVersionable? item,
        string? requestedId,
        out bool notFound)
    {
        notFound = false;

        // With no id written, the item's default applies, which may also be null, meaning the
        // built-in builder; notFound stays false.
        if (string.IsNullOrWhiteSpace(requestedId))
            return DefaultFor(item!);

        // The built-in id is checked before the lookup and is never in the list, since Check
        // refuses any builder that claims it.
        if (string.Equals(requestedId, BuiltIn.Id, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        var builder = FindDocumentationBuilder(requestedId);
        // A known id that does not take the item counts as not found, the same as an unknown id.
        if (builder is null || item is null || !builder.SupportsItem(item))
        {
            notFound = true;
            return null;
        }

        return builder;
    }

    /// <summary>
    /// The builders an interface offers for an item, the built-in builder first.
    /// </summary>
    /// <param name="item">The item.</param>
    /// <returns>The built-in builder, then the documentation builders that apply, by name.</returns>
    /// <remarks>
    /// A report builder is not included.
    /// </remarks>
    public IReadOnlyList<IDocumentationBuilder> Choices(Ixvoria.Renbetra.Model.IVersionable item)
    {
        // The built-in builder is always first, even for a null item, so an interface always has a
        // choice.
        var choices = new List<IDocumentationBuilder> { BuiltIn };
        choices.AddRange(FindDocumentationBuilders(item));
        return choices;
    }

    /// <summary>
    /// The report builders that produce a report for an item.
    /// </summary>
    /// <param name="item">The item; or <see langword="null" />.</param>
    /// <returns>Those that say they apply, by category and then by name; or none when the item is <see langword="null" />.</returns>
    public IReadOnlyList<IReportBuilder> FindReportBuilders(Ixvoria.Renbetra.Model.IVersionable? item)
    {
        // A null category sorts as empty, so uncategorised reports come before the categorised
        // ones.
        return item is null
            ? Array.Empty<IReportBuilder>()
            : reportBuilders.Where(builder => builder.SupportsItem(item))
                            .OrderBy(builder => builder.Category ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                            .ThenBy(builder => builder.Name, StringComparer.OrdinalIgnoreCase)
                            .ToList();
    }

    /// <summary>
    /// The report builder with an id.
    /// </summary>
    /// <param name="id">The id; or <see langword="null" />.</param>
    /// <returns>The builder; or <see langword="null" /> when there is none with that id.</returns>
    public IReportBuilder? FindReportBuilder(string? id) =>
        string.IsNullOrWhiteSpace(id)
            ? null
            : reportBuilders.FirstOrDefault(builder =>
                string.Equals(builder.Id, id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Resolves a chosen report and one of its formats.
    /// </summary>
    /// <param name="item">The item; or <see langword="null" />.</param>
    /// <param name="reportId">The report builder id; <see langword="null" /> or empty when no builder was chosen.</param>
    /// <param name="formatId">The format id; <see langword="null" /> or empty when no format was chosen.</param>
    /// <param name="format">Set to the chosen format when one is resolved; otherwise <see langword="null" />.</param>
    /// <returns>
    /// The builder; or <see langword="null" /> when the builder is unknown, does not apply to the item, or produces no such
    /// format.
    /// </returns>
    /// <remarks>
    /// With no format chosen the builder's first format is used.
    /// </remarks>
    public IReportBuilder? ResolveReport(
        Ixvoria.Renbetra.Model.IVersionable? item,
        string? reportId,
        string? formatId,
        out OutputFormat? format)
    {
        format = null;

        var builder = FindReportBuilder(reportId);
        // An unknown builder, a null item or an item the builder does not take all give null with
        // no format.
        if (builder is null || item is null || !builder.SupportsItem(item))
            return null;

        // A format the builder does not give leaves both the format and the builder null, so a
        // caller never gets a builder without a format.
        format = FindFormat(builder, item, formatId);
        return format is null ? null : builder;
    }

    /// <summary>
    /// The document formats a builder gives for an item.
    /// </summary>
    /// <param name="builder">The builder; or <see langword="null" />.</param>
    /// <param name="item">The item; or <see langword="null" />.</param>
    /// <returns>
    /// The builder's formats without <see langword="null" /> entries or duplicates; or none when either is
    /// <see langword="null" /> or the builder gives none.
    /// </returns>
    public static IReadOnlyList<OutputFormat> FormatsOf(
        IOutputBuilder? builder,
        Ixvoria.Renbetra.Model.IVersionable? item)
    {
        if (builder is null || item is null)
            return NoFormats;

        var formats = builder.GetFormats(item);
        // Distinct uses OutputFormat's id equality, so two formats with the same id keep only the
        // first.
        return formats is null ? NoFormats : formats.Where(format => format is not null).Distinct().ToList();
    }

    /// <summary>
    /// The builder's format with an id.
    /// </summary>
    /// <param name="builder">The builder; or <see langword="null" />.</param>
    /// <param name="item">The item whose formats are asked for; or <see langword="null" />.</param>
    /// <param name="formatId">The id; <see langword="null" /> or empty for the builder's first format.</param>
    /// <returns>The format; or <see langword="null" /> when there is none.</returns>
    public static OutputFormat? FindFormat(
        IOutputBuilder? builder,
        Ixvoria.Renbetra.Model.IVersionable? item,
        string? formatId)
    {
        var formats = FormatsOf(builder, item);
        // A blank id picks the first format, so a builder's first listed format is its default.
        return string.IsNullOrWhiteSpace(formatId)
            ? formats.FirstOrDefault()
            : formats.FirstOrDefault(format =>
                string.Equals(format.Id, formatId, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Whether a builder gives a format for an item; the test that refuses a format the chosen builder does not give.
    /// </summary>
    /// <param name="builder">The builder; or <see langword="null" />.</param>
    /// <param name="item">The item; or <see langword="null" />.</param>
    /// <param name="format">The format; or <see langword="null" />.</param>
    /// <returns>
    /// <see langword="true" /> when the builder's formats for the item name one with the same id; otherwise
    /// <see langword="false" />.
    /// </returns>
    public static bool Produces(
        IOutputBuilder? builder,
        Ixvoria.Renbetra.Model.IVersionable? item,
        OutputFormat? format) =>
        format is not null &&
        FormatsOf(builder, item).Contains(format);

    /// <summary>
    /// The directory an output builder was loaded from. The place for a resource a builder's template imports.
    /// </summary>
    /// <param name="builder">The builder; or <see langword="null" />.</param>
    /// <returns>The directory; or <see langword="null" /> for a builder that was not loaded from one.</returns>
    public static string? DirectoryOf(IOutputBuilder? builder)
    {
        if (builder is null)
            return null;
        try
        {
            // An assembly loaded from bytes has an empty location, which is reported as no
            // directory.
            string location = builder.GetType().Assembly.Location;
            return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
        }
        catch (System.NotSupportedException)
        {
            // Location can throw for some dynamic assemblies; that also means no directory.
            return null;
        }
    }

    private static void Add<TBuilder>(
        IEnumerable<TBuilder>? candidates,
        List<TBuilder> accepted,
        HashSet<string> ids,
        Action<IOutputBuilder, string>? rejected,
        bool throwOnInvalid)
        where TBuilder : class, IOutputBuilder
    {
        if (candidates is null)
            return;

        foreach (var builder in candidates)
        {
            // The failure text is worked out before deciding to throw, so both paths give the same
            // message.
            string? failure = Check(builder, ids, throwOnInvalid);
            if (failure is null)
            {
                accepted.Add(builder);
                continue;
            }

            if (throwOnInvalid)
                throw new System.ArgumentException(failure, "builders");
            // Without throwing, a bad builder is skipped and the rest still load.
            rejected?.Invoke(builder, failure);
        }
    }

    /// <summary>
    /// What is wrong with a builder being offered, or <see langword="null" /> when there is nothing.
    /// </summary>
    /// <returns>
    /// A reason to refuse the builder; or <see langword="null" /> when its id is valid and not already offered.
    /// </returns>
    private static string? Check(IOutputBuilder? builder, HashSet<string> ids, bool throwOnInvalid)
    {
        if (builder is null)
            return "A builder cannot be null.";

        string id;
        try
        {
            // Id is a property of a builder that is loaded in, and may throw; in throwing mode
            // that exception passes through unchanged.
            id = builder.Id;
        }
        catch (System.Exception exception) when (!throwOnInvalid)
        {
            return $"The builder '{builder.GetType().FullName}' could not state its id: {exception.Message}";
        }

        // A null id is caught by the blank test before the pattern would be matched against it.
        if (string.IsNullOrWhiteSpace(id) || !IdPattern.IsMatch(id))
        {
            return $"The builder '{builder.GetType().FullName}' has an invalid id '{id}'. " +
                   "Ids use letters, digits, '.', '_', and '-'.";
        }

        // The built-in builder's id always resolves to the built-in builder, so another builder cannot take it.
        if (string.Equals(id, BuiltIn.Id, StringComparison.OrdinalIgnoreCase) || !ids.Add(id))
            return $"The builder id '{id}' is already in use.";

        return null;
    }

    /// <summary>
    /// Unlike a format id, a builder id allows capital letters, and ids are compared without case.
    /// </summary>
    private static readonly Regex IdPattern = new("^[A-Za-z0-9._-]+$", RegexOptions.CultureInvariant);

    private static readonly IReadOnlyList<OutputFormat> NoFormats = Array.Empty<OutputFormat>();
}
