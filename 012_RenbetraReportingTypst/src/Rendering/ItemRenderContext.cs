using System.Collections.ObjectModel;

using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

using Renbetra.Reporting.Typst.ItemRenderers;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>
/// Shared rendering state passed to <see cref="IItemRenderer"/> instances.
/// </summary>
/// <remarks>Exposed for contributors writing custom renderers; it is not part
/// of the document-export pipeline itself.</remarks>
public class ItemRenderContext
{
    /// <summary>
    /// Progress is reported every 25 items, so a sink sees a report at 25, 50, 75 and so on, never
    /// after each item; a run of 24 items reports nothing.
    /// </summary>
    private const int ProgressInterval = 25;

    /// <summary>
    /// Keys are the composite id as text, so two instances with the same id count as one visit even
    /// when they are different objects.
    /// </summary>
    private readonly HashSet<string> visited = [];

    /// <summary>Creates a context for the given theme and options.</summary>
    public ItemRenderContext(DocumentTheme theme, TypstExportOptions options)
    {
        Theme = theme;
        Options = options;
        // The token is copied once here; setting the property later does not change
        // Options.CancellationToken.
        CancellationToken = options.CancellationToken;
    }

    /// <summary>The document theme.</summary>
    public DocumentTheme Theme { get; }

    /// <summary>The effective export options.</summary>
    public TypstExportOptions Options { get; }

    /// <summary>The repository client, for lazy loading.</summary>
    public RepositoryClientBase? Client { get; set; }

    /// <summary>The complete set of related items, resolved as external references.</summary>
    public Collection<IVersionable>? RelatedItems { get; set; }

    /// <summary>The registry used to render nested items.</summary>
    public ItemRendererRegistry Renderers { get; set; } = ItemRendererRegistry.Default;

    /// <summary>The export cancellation token.</summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>The coarse progress sink, if any.</summary>
    public IProgress<DocumentProgress>? Progress { get; set; }

    /// <summary>Running count of items rendered.</summary>
    public int ItemsRendered { get; private set; }

    internal void OnItemRendered()
    {
        ItemsRendered++;

        // A null sink still lets the count advance, so attaching one mid-run resumes at the next
        // multiple of the interval.
        if (Progress is not null && ItemsRendered % ProgressInterval == 0)
        {
            Progress.Report(new DocumentProgress(DocumentPhase.Rendering, ItemsRendered, null));
        }
    }

    /// <summary>The current nesting level of the content being rendered. 1 is
    /// the top level.</summary>
    public int Level { get; set; } = 1;

    /// <summary>The level to render a section at. This is one level deeper
    /// than the clamped <see cref="Level"/>, capped at 6 so that nesting
    /// simply stops rather than erroring.</summary>
    public int SectionLevel => ClampedLevel < 6 ? ClampedLevel + 1 : 6;

    /// <summary>When true, the category alias is shown alongside the label
    /// inside the variable's own tables.</summary>
    public bool ShowCodes => Options.ShowCodes;

    /// <summary>Decimal places for scale values and computed statistics.</summary>
    public int DecimalPositions => Options.DecimalPositions;

    /// <summary>Variables with more categories than this are summarized
    /// instead of listing every value.</summary>
    public int MaxFrequencyCategories => Options.MaxFrequencyCategories;

    /// <summary>Items collected for the per-dataset appendix sections.</summary>
    public List<PhysicalInstance> CollectedDatasets { get; } = [];

    /// <summary>Instruments collected for the per-instrument appendix sections.</summary>
    public List<Instrument> CollectedInstruments { get; } = [];
    /// <summary>
    /// Datasets and instruments share one id set, so an instrument whose composite id matches a
    /// collected dataset is never added.
    /// </summary>
    private readonly HashSet<string> collected = [];

    /// <summary>When true, the header of the next rendered item is suppressed.</summary>
    public bool SuppressNextItemHeader { get; set; }
    /// <summary>Adds a dataset to the appendix, once.</summary>
    public void CollectDataset(PhysicalInstance? dataset)
    {
        // The set is checked before the list, so a repeated dataset leaves the appendix order set
        // by its first occurrence.
        if (dataset is not null && collected.Add(dataset.CompositeId.ToString()))
        {
            CollectedDatasets.Add(dataset);
        }
    }

    /// <summary>Adds an instrument to the appendix, once.</summary>
    public void CollectInstrument(Instrument? instrument)
    {
        if (instrument is not null && collected.Add(instrument.CompositeId.ToString()))
        {
            CollectedInstruments.Add(instrument);
        }
    }

    /// <summary>When true, datasets are summarized with a count instead of
    /// expanding their variables.</summary>
    public bool SummarizeDatasets { get; set; }

    /// <summary>As <see cref="SummarizeDatasets"/>, for instruments.</summary>
    public bool SummarizeInstruments { get; set; }

    /// <summary>The current nesting level, clamped to Typst's maximum.</summary>
    public int ClampedLevel => Level < 1 ? 1 : Level > 6 ? 6 : Level;

    /// <summary>Marks an item as visited.</summary>
    /// <returns>False if the item was already visited.</returns>
    public bool MarkVisited(IVersionable? item)
    {
        // A null item reports as already visited, so callers skip it rather than render it.
        if (item is null)
        {
            return false;
        }

        return visited.Add(item.CompositeId.ToString());
    }

    /// <summary>
    /// Kept apart from the visited set so loading an item does not mark it rendered, and rendering
    /// does not stop loading.
    /// </summary>
    private readonly HashSet<string> populationAttempted = [];

    /// <summary>
    /// Populates an item from the repository if it is not already populated.
    /// </summary>
    public Task EnsurePopulatedAsync(IVersionable? item)
    {
        // Items that are not VersionableBase cannot report IsPopulated, so they are returned as
        // they are.
        if (Client is null || item is not VersionableBase versionable || versionable.IsPopulated)
        {
            return Task.CompletedTask;
        }

        // Attempted at most once per item, so a failing population is not
        // requested again for the same item.
        if (!populationAttempted.Add(versionable.CompositeId.ToString()))
        {
            return Task.CompletedTask;
        }

        // The id is recorded before the call, so a fault or cancellation still counts as the one
        // attempt.
        return Client.PopulateItemAsync(versionable, CancellationToken);
    }


    /// <summary>Selects the label to use, preferring the configured
    /// language and audience.</summary>
    /// <param name="text">The multilingual text.</param>
    public string? Best(MultilingualString? text) => Best(text, Options.Language, Options.Audience);

    /// <summary>Selects the label, honouring the given language and audience.</summary>
    /// <remarks>
    /// Audience-specific text is preferred; when it is absent, the text for
    /// the language is used, and failing that the best available text.
    /// </remarks>
    internal static string? Best(MultilingualString? text, string? language, string? audience)
    {
        if (text is null)
        {
            return null;
        }

        if (!string.IsNullOrEmpty(audience))
        {
            // Passing true to GetString is taken to require an audience match; with no language
            // configured the current culture is used.
            var inAudience = text.GetString(language ?? MultilingualString.CurrentCulture, audience, true);

            if (!string.IsNullOrEmpty(inAudience))
            {
                return inAudience;
            }
        }

        if (!string.IsNullOrEmpty(language))
        {
            var inLanguage = text.GetString(language);

            if (!string.IsNullOrEmpty(inLanguage))
            {
                return inLanguage;
            }
        }

        // Reached when nothing matched the audience or language, and also when both are empty.
        return text.Best;
    }
}
