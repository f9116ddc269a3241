using Ixvoria.Renbetra.Model;
using System.Globalization;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// Everything a documentation builder is given to produce its document.
/// </summary>
/// <remarks>
/// It makes no decision: it is an item, a chosen format, values for its options keyed by their names, the host
/// program's services, and the means to report progress.
/// </remarks>
public abstract class OutputContext
{
    /// <summary>
    /// Creates a context.
    /// </summary>
    internal OutputContext(
        IVersionable item,
        OutputFormat format,
        IReadOnlyDictionary<string, string>? optionValues,
        string? title,
        string? addinDirectory,
        IProgress<DocumentProgress>? progress)
    {
        Item = item;
        Format = format;
        // A missing dictionary becomes an empty one, so GetOption never has to check for null.
        OptionValues = optionValues ?? new Dictionary<string, string>();
        Title = title;
        AddinDirectory = addinDirectory;
        // A missing progress sink becomes one that discards reports, so builders may report
        // without checking.
        Progress = progress ?? NullProgress.Instance;
    }

    /// <summary>
    /// The host program's access to the repository.
    /// </summary>
    public abstract RepositoryClientBase Client { get; }

    /// <summary>
    /// The items related to the item.
    /// </summary>
    public abstract IReadOnlyList<IVersionable> RelatedItems { get; }

    /// <summary>
    /// The language being rendered for; or <see langword="null" /> where there is none.
    /// </summary>
    public abstract string? Language { get; }

    /// <summary>
    /// The audience being rendered for; <see langword="null" /> or empty where there is none.
    /// </summary>
    public abstract string? Audience { get; }

    /// <summary>
    /// The token that signals the run has been cancelled.
    /// </summary>
    public abstract CancellationToken CancellationToken { get; }

    /// <summary>
    /// The best of the available texts for the language being rendered for.
    /// </summary>
    /// <param name="text">The text; or <see langword="null" />.</param>
    /// <returns>The text; or <see langword="null" /> where it offers nothing.</returns>
    public abstract string? Best(MultilingualString? text);

    /// <summary>
    /// Populates <paramref name="item" /> if it has not been, so that its statements are available.
    /// </summary>
    /// <param name="item">The item; or <see langword="null" />.</param>
    public abstract System.Threading.Tasks.Task EnsurePopulatedAsync(IVersionable? item);

    /// <summary>
    /// The item being rendered.
    /// </summary>
    public IVersionable Item { get; }

    /// <summary>
    /// The format being produced for it.
    /// </summary>
    public OutputFormat Format { get; }

    /// <summary>
    /// The values of the builder's options, keyed by their names. Boolean, integer and choice options arrive in the
    /// form <see cref="OptionFields" /> reads.
    /// </summary>
    public IReadOnlyDictionary<string, string> OptionValues { get; }

    /// <summary>
    /// The title of the document; or <see langword="null" />.
    /// </summary>
    public string? Title { get; set; }

    /// <summary>
    /// The directory the builder's own assembly was loaded from; or <see langword="null" />.
    /// </summary>
    public string? AddinDirectory { get; }

    /// <summary>
    /// Where progress is reported as rendering proceeds. Never <see langword="null" />; a builder may always report.
    /// </summary>
    public IProgress<DocumentProgress> Progress { get; }

    /// <summary>
    /// The value of the named option; or <see langword="null" /> when there is none.
    /// </summary>
    /// <param name="name">The option name; or <see langword="null" />.</param>
    public string? GetOption(string? name) => name is null || !OptionValues.TryGetValue(name, out var value) ? null : value;

    /// <summary>
    /// Whether a boolean option is on; <see langword="false" /> where it was not given.
    /// </summary>
    /// <param name="name">The option name; or <see langword="null" />.</param>
    public bool GetBooleanOption(string? name) => OptionFields.ParseBoolean(GetOption(name)) ?? false;

    /// <summary>
    /// The value of an integer option, or <paramref name="fallback" /> where it was not given or is not a number.
    /// </summary>
    /// <param name="name">The option name; or <see langword="null" />.</param>
    /// <param name="fallback">The value to use; defaults to zero.</param>
    public int GetIntegerOption(string? name, int fallback = 0) =>
        int.TryParse(GetOption(name), NumberStyles.Integer, CultureInfo.InvariantCulture, out int number)
            ? number
            : fallback;

    /// <summary>How many documents have been rendered so far.</summary>
    internal virtual int ItemsRendered => 0;

    /// <summary>
    /// Reports a message about what is being rendered now; <see cref="Progress" /> is the channel and this is
    /// how a builder uses it.
    /// </summary>
    /// <param name="message">The message; or <see langword="null" />.</param>
    public void ReportProgress(string? message) =>
        Progress.Report(new DocumentProgress(DocumentPhase.Rendering, ItemsRendered, message));

    /// <summary>
    /// A sink that takes every report and does nothing with it.
    /// </summary>
    private sealed class NullProgress : IProgress<DocumentProgress>
    {
        public static readonly NullProgress Instance = new();

        public void Report(DocumentProgress value)
        {
        }
    }
}
