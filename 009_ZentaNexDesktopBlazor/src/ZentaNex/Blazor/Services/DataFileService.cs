using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.ViewConfiguration;
using ZentaNex.Commands;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.FluentUI.AspNetCore.Components;
using Serilog;
using System.Collections.Concurrent;
using System.Text.Json;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// Holds the open-document state, summary statistics, and save logic for the currently opened data file.
/// </summary>
public class DataFileService
{
    private readonly CurationStateStore _curationStateStore;
    private readonly ProfileLibraryService? _profileLibrary;
    private readonly IDatasetsLicenseContext? _license;
    private CancellationTokenSource? statisticsCancellation;
    private Task? statisticsTask;
    private Func<Action, Task>? dispatch;

    /// <summary>
    /// With no license context or no current license, the feature is allowed.
    /// </summary>
    public bool CanChooseMetadataProfiles =>
        _license?.Current is not { } license
            || DatasetsEditionFeatures.CanChooseMetadataProfiles(license.Edition);

    private bool UsesCustomProfiles =>
        _license?.Current is not { } license
            || DatasetsEditionFeatures.CanCustomizeProfilesAndVocabularies(license.Edition);

    /// <summary>
    /// Constructs the service, recording the per-document state store so the save
    /// flow can push the in-memory curation state into the export graph.
    /// </summary>
    /// <param name="curationStateStore">The shared curation-state store.</param>
    /// <param name="profileLibrary">Optional library of reusable metadata profiles (null when unused).</param>
    /// <param name="license">The active edition, used for library-profile management.</param>
    public DataFileService(
        IPreferencesService prefService,
        MetadataContext metadataContext,
        ICatalogClient catalogClient,
        LocalEntityStore localEntityStore,
        LibraryService libraryService,
        IDialogService dialogService,
        ProgressService progressService,
        CurationStateStore curationStateStore,
        ProfileLibraryService? profileLibrary = null,
        IDatasetsLicenseContext? license = null)
    {
        _curationStateStore = curationStateStore;
        _profileLibrary = profileLibrary;
        _license = license;
        PrefService = prefService;
        MetadataContext = metadataContext;
        CatalogClient = catalogClient;
        LocalEntityStore = localEntityStore;
        LibraryService = libraryService;
        DialogService = dialogService;
        ProgressService = progressService;

        StatisticsFailures = Array.Empty<StatisticsBatchFailure>();
        VariablesByValueLabels = new Dictionary<EntityResponse, List<EntityResponse>>();
        ColumnStatistics = new ConcurrentDictionary<string, SummaryStatistics>();
    }

    // Services

    public IPreferencesService PrefService { get; init; }
    public MetadataContext MetadataContext { get; init; }
    public ICatalogClient CatalogClient { get; init; }
    public LocalEntityStore LocalEntityStore { get; init; }
    public LibraryService LibraryService { get; init; }
    public IDialogService DialogService { get; init; }
    public ProgressService ProgressService { get; init; }

    /// <summary>
    /// Returns the set of all entity IDs referenced by properties on entities
    /// currently in the local store.
    /// </summary>
    public HashSet<Guid> GetReferencedEntityIds()
    {
        var referenced = new HashSet<Guid>();
        foreach (var entity in LocalEntityStore.GetAll())
        {
            foreach (var prop in entity.Properties)
            {
                if (prop.Value is PropertyEntityReference singleRef && singleRef.Value is Guid r)
                {
                    referenced.Add(r);
                }
                else if (prop.Value is PropertyEntityReferenceCollection refCollection && refCollection.Values != null)
                {
                    foreach (var item in refCollection.Values)
                    {
                        if (item.Value is Guid itemId)
                        {
                            referenced.Add(itemId);
                        }
                    }
                }
            }
        }
        return referenced;
    }

    // File state subscriptions

    /// <summary>
    /// Fires after the data file is successfully loaded.
    /// </summary>
    public event EventHandler? FileOpened;

    /// <summary>
    /// Fires after the data file is closed.
    /// </summary>
    public event EventHandler? FileClosed;

    /// <summary>
    /// Fires at the start of saving.
    /// </summary>
    public event EventHandler? FileSaving;

    /// <summary>
    /// Async handlers invoked before the synchronous <see cref="FileSaving"/> notification.
    /// </summary>
    public event Func<Task>? FileSavePreparing;

    /// <summary>
    /// Fires after a successful save.
    /// </summary>
    public event EventHandler? FileSaved;

    /// <summary>
    /// Fires when document metadata (languages, profiles) are updated.
    /// </summary>
    public event EventHandler? FileSettingsChanged;

    /// <summary>
    /// Incremented on every document open or close. Async operations capture the value when
    /// they start and check it before mutating state — a mismatch means the document was
    /// replaced while the work was in flight.
    /// </summary>
    public long DocumentGeneration { get; private set; }

    /// <summary>
    /// The statistics failures from the last (or in-progress) computation.
    /// Empty when all batches succeeded or no computation is running.
    /// </summary>
    public IReadOnlyList<StatisticsBatchFailure> StatisticsFailures { get; private set; }

    // State

    /// <summary>
    /// The catalog record for the open file.
    /// </summary>
    public CatalogRecord? CatalogRecord { get; set; }
    /// <summary>
    /// Entity-based data context wrapping the current dataset frame.
    /// </summary>
    public DataFrameContext? DataFrameContext { get; set; }
    /// <summary>
    /// The root DatasetEntity loaded from the companion DDI-XML metadata file.
    /// Null for workspaces without embedded metadata.
    /// </summary>
    public DatasetEntity? MetadataRootEntity { get; set; }
    /// <summary>
    /// Associated Parquet file name.
    /// </summary>
    public string? ParquetFileName { get; set; }
    /// <summary>
    /// Source file name when the workspace was imported from another file; otherwise null.
    /// A non-null value shows the import/export notice.
    /// </summary>
    public string? ImportedFromFileName { get; set; }
    /// <summary>
    /// After a save and reopen, holds the checksum of the Parquet file as written to disk.
    /// </summary>
    public FileChecksum? ParquetChecksum { get; set; }
    /// <summary>
    /// View options for the data file.
    /// </summary>
    public SummaryStatisticsViewOptions? DataFileConfiguration { get; set; }
    /// <summary>
    /// Lookup of all value label entities keyed by entity Id.
    /// </summary>
    public Dictionary<Guid, EntityResponse>? ValueLabelsById { get; set; }
    /// <summary>
    /// Maps code-list entities to the variables that reference them.
    /// </summary>
    public Dictionary<EntityResponse, List<EntityResponse>> VariablesByValueLabels { get; }
    /// <summary>
    /// Computed summary statistics keyed by column name.
    /// </summary>
    public ConcurrentDictionary<string, SummaryStatistics> ColumnStatistics { get; }
    /// <summary>
    /// Lookup of all non-system data columns keyed by name.
    /// </summary>
    public Dictionary<string, EntityResponse>? ColumnsByName { get; set; }

    // Document management

    /// <summary>
    /// Returns the languages declared on the DataFrame, falling back to "en"
    /// when the file has no language declarations.
    /// </summary>
    public List<string> GetLanguages()
    {
        var fromContext = DataFrameContext?.Frame.GetLanguages(MetadataContext);
        if (fromContext == null || fromContext.Count <= 0)
        {
            return ["en"];
        }
        return fromContext.ToList();
    }

    /// <summary>
    /// Sets the document's languages, writing the value into the DataFrame's
    /// language metadata property.
    /// </summary>
    public void SetLanguages(IReadOnlyList<string> languages)
    {
        // An empty list is ignored rather than clearing the languages. GetLanguages would report
        // "en" anyway in that case.
        if (this.DataFrameContext == null || languages.Count == 0)
        {
            return;
        }

        // The catalog record gets its own copy, so later edits to one list do not change the
        // other.
        var target = languages.ToList();

        const string languagesUri = "https://datadocumentation.org/ns/datadoc#languages";
        var existing = this.DataFrameContext.Frame.Properties
            .Select(property => property.Value)
            .OfType<PropertyStringCollection>()
            .FirstOrDefault(property => property.Uri == languagesUri);

        if (existing != null)
        {
            existing.Values = target;
        }
        else
        {
            this.DataFrameContext.Frame.Properties.Add(new EntityProperty
            {
                Etag = "",
                Value = new PropertyStringCollection(languagesUri) { Values = target }
            });
        }

        if (this.CatalogRecord != null)
        {
            this.CatalogRecord.Languages = target.ToList();
        }

        NotifyFileSettingsChanged();
    }

    /// <summary>
    /// Toggles a metadata profile's active state and persists the choice on the
    /// catalog record so it survives a round-trip through save/load.
    /// </summary>
    public void SetMetadataProfileActive(DcTap profile, bool isActive)
    {
        // The always-on baseline profile can't be toggled, and Free has no picker at all.
        if (this.CatalogRecord == null || profile.Slug == null || profile == MetadataContext.DataDocProfile || !CanChooseMetadataProfiles)
        {
            return;
        }

        if (isActive) MetadataContext.SetActive(profile);
        else MetadataContext.SetInactive(profile);
        // SetActive and SetInactive may leave ActiveProfiles out of order. The list is re-sorted
        // to follow the order of Profiles, so profiles always apply in a stable order.
        MetadataContext.ActiveProfiles.Sort((left, right) =>
            MetadataContext.Profiles.IndexOf(left).CompareTo(MetadataContext.Profiles.IndexOf(right)));

        // An empty stored list means all profiles are active. It is expanded to every known slug
        // before this one is removed, so turning one off does not also drop the others.
        var slugs = this.CatalogRecord.ActiveMetadataProfiles.Count > 0
            ? this.CatalogRecord.ActiveMetadataProfiles.ToList()
            : MetadataContext.Profiles.Select(item => item.Slug).OfType<string>().ToList();
        // Remove then Add means a slug is never stored twice, and re-activating a profile moves
        // its slug to the end.
        slugs.Remove(profile.Slug);
        if (isActive) slugs.Add(profile.Slug);
        this.CatalogRecord.ActiveMetadataProfiles = slugs;

        // Re-apply so the change is live, not just recorded for the next save.
        if (this.CatalogRecord.RootEntity != null)
        {
            MetadataContext.Apply(this.CatalogRecord.RootEntity);
        }
        NotifyFileSettingsChanged();
    }

    /// <summary>
    /// Re-syncs the metadata actually in use with the shared library: matches active
    /// custom profiles to library entries by slug (pairs renamed since the file was
    /// created) and picks up profiles added to the library since then. Call each time
    /// a picker opens, so the list reflects the library's current state.
    /// </summary>
    public void RefreshLibraryProfiles()
    {
        if (_profileLibrary == null || MetadataContext.Profiles.Count == 0)
        {
            return;
        }

        // Slug-matched refresh can only change a custom profile's definition (never
        // which ones exist), so compare those before/after — not the whole list,
        // whose built-ins would otherwise make the check trivially reapply.
        var activeCustom = MetadataContext.ActiveProfiles
            .Where(profile => profile.Slug != null && !_profileLibrary.IsBuiltIn(profile.Slug))
            .Select(profile => _profileLibrary.ResolveCustomSlug(profile.Slug!) ?? profile.Slug!)
            .ToList();

        AddLibraryProfiles();

        // Re-activate custom profiles by slug (after a slug match the stored object
        // is a fresh instance).
        foreach (var profile in MetadataContext.Profiles.Where(profile =>
                     activeCustom.Contains(profile.Slug!, StringComparer.OrdinalIgnoreCase)))
        {
            MetadataContext.SetActive(profile);
        }
        MetadataContext.ActiveProfiles.Sort((left, right) =>
            MetadataContext.Profiles.IndexOf(left).CompareTo(MetadataContext.Profiles.IndexOf(right)));

        if (this.CatalogRecord != null)
        {
            this.CatalogRecord.ActiveMetadataProfiles = ResolveLibrarySlugs(this.CatalogRecord.ActiveMetadataProfiles);
            // Re-apply only when custom profiles were active, since only those can have changed.
            if (activeCustom.Count > 0 && this.CatalogRecord.RootEntity != null)
            {
                MetadataContext.Apply(this.CatalogRecord.RootEntity);
            }
        }
        NotifyFileSettingsChanged();
    }

    /// <summary>
    /// Reloads the library's custom profiles, re-activates the record's profiles,
    /// and applies them to the root entity.
    /// </summary>
    public void ReapplyMetadataProfiles()
    {
        if (this.CatalogRecord == null || MetadataContext.Profiles.Count == 0)
        {
            return;
        }

        ApplyRecordProfiles(this.CatalogRecord);

        MetadataContext.ActiveProfiles.Sort((left, right) =>
            MetadataContext.Profiles.IndexOf(left).CompareTo(MetadataContext.Profiles.IndexOf(right)));
        if (this.CatalogRecord.RootEntity != null)
        {
            MetadataContext.Apply(this.CatalogRecord.RootEntity);
        }

        NotifyFileSettingsChanged();
    }

    private void ApplyRecordProfiles(CatalogRecord record)
    {
        AddLibraryProfiles();

        record.ActiveMetadataProfiles = ResolveLibrarySlugs(record.ActiveMetadataProfiles);

        // Without the profile picker the record's stored choice is ignored and the context
        // defaults are used. The stored list itself is still resolved and kept.
        var activeSlugs = CanChooseMetadataProfiles
            ? record.ActiveMetadataProfiles
            : MetadataContext.DefaultActiveProfileSlugs.ToList();

        foreach (var profile in MetadataContext.Profiles)
        {
            // An empty slug list activates every profile.
            if (activeSlugs.Count == 0 || (profile.Slug != null && activeSlugs.Contains(profile.Slug)))
            {
                MetadataContext.SetActive(profile);
            }
            else
            {
                MetadataContext.SetInactive(profile);
            }
        }
    }

    private void AddLibraryProfiles()
    {
        if (_profileLibrary == null)
        {
            return;
        }

        // All non-built-in profiles are removed, ToList copies the sequence first so removing
        // during iteration is allowed. Library customs are then re-added, which keeps Profiles
        // free of duplicate or stale custom entries.
        foreach (var custom in MetadataContext.Profiles.Where(profile => !_profileLibrary.IsBuiltIn(profile.Slug)).ToList())
        {
            MetadataContext.SetInactive(custom);
            MetadataContext.Profiles.Remove(custom);
        }

        // Editions without customization keep only the built-ins, so stored custom slugs then
        // match nothing.
        if (UsesCustomProfiles)
        {
            MetadataContext.Profiles.AddRange(_profileLibrary.Custom);
        }
    }

    private List<string> ResolveLibrarySlugs(List<string> slugs)
    {
        if (_profileLibrary == null)
        {
            return slugs;
        }

        // Two stored slugs can resolve to the same library slug, for example an old and a new
        // name. Distinct keeps just one, compared case-sensitively.
        return slugs
            .Select(slug => _profileLibrary.ResolveCustomSlug(slug) ?? slug)
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    private void NotifyFileSettingsChanged()
    {
        try
        {
            FileSettingsChanged?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in FileSettingsChanged event handlers");
        }
    }

    /// <summary>
    /// Runs async preparation before the synchronous <see cref="FileSaving"/> notification.
    /// </summary>
    public async Task NotifyFileSavingAsync()
    {
        if (FileSavePreparing != null)
        {
            // Handlers are awaited one by one in subscription order. An exception from one stops
            // the rest and skips FileSaving, unlike the synchronous events, which are logged and
            // swallowed.
            foreach (var handler in FileSavePreparing.GetInvocationList().Cast<Func<Task>>())
            {
                await handler();
            }
        }

        NotifyFileSaving();
    }

    /// <summary>
    /// Safely raises the FileSaving event from outside
    /// </summary>
    public void NotifyFileSaving()
    {
        try
        {
            FileSaving?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in FileSaving event handlers");
        }
    }

    /// <summary>
    /// Safely raises the FileSaved event from outside
    /// </summary>
    public void NotifyFileSaved()
    {
        try
        {
            FileSaved?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in FileSaved event handlers");
        }
    }

    /// <summary>
    /// Sets up the state of a newly opened document and starts computing its summary statistics.
    /// </summary>
    /// <param name="parquetFileName">The path of the saved Parquet data file, including name and file type.</param>
    /// <param name="catalogRecord">The catalog record representing the dataset document.</param>
    /// <param name="dataFrameContext">The logical layout of the data document, including columns and references to metadata.</param>
    public async Task OpenDataFile(
        CatalogRecord catalogRecord,
        DataFrameContext dataFrameContext,
        IReadOnlyList<EntityResponse> entityGraph,
        DatasetEntity datasetEntity,
        string sourceFileName,
        string parquetFileName,
        Func<Action, Task> dispatch)
    {
        // The previous document's statistics run is cancelled and awaited before the generation is
        // bumped. Otherwise its late publishes could land in the state being set up for this file.
        await CancelStatisticsAsync();
        var generation = DocumentGeneration + 1;
        DocumentGeneration = generation;
        this.dispatch = dispatch;
        ColumnStatistics.Clear();
        StatisticsFailures = Array.Empty<StatisticsBatchFailure>();

        Log.Information("Initializing data structures for {fileName}", Path.GetFileName(parquetFileName));
        this.CatalogRecord = catalogRecord;
        this.DataFrameContext = dataFrameContext;
        MetadataRootEntity = datasetEntity;
        ParquetFileName = parquetFileName;
        // The source file is "imported" when it is a different file from the working Parquet
        // (v1/v2 workspaces, and v3 workspaces that were imported from Parquet/Arrow/SPSS/SAS).
        ImportedFromFileName = string.Equals(sourceFileName, parquetFileName, StringComparison.OrdinalIgnoreCase)
            ? null
            : sourceFileName;
        this.DataFileConfiguration = new SummaryStatisticsViewOptions();
        VariablesByValueLabels.Clear();

        LocalEntityStore.ReplaceAll(entityGraph);

        Log.Debug("Initializing metadata profiles");
        MetadataContext.LoadEmbedded();
        ApplyRecordProfiles(catalogRecord);

        await Task.Run(() =>
        {
            ValueLabelsById = dataFrameContext.ValueLabels.ToDictionary(x => x.Id);

            var columnsByName = new Dictionary<string, EntityResponse>();
            foreach (var col in dataFrameContext.Columns)
            {
                // TryAdd keeps the first column when names repeat, so later duplicates are
                // unreachable by name.
                columnsByName.TryAdd(col.GetName(MetadataContext), col);
            }
            ColumnsByName = columnsByName;

            Log.Debug("Mapping variables to value labels");
            // Flag columns are skipped as owners. Their value labels are credited to the data
            // column they belong to, so a set used only by a flag column still lists the data
            // column.
            foreach (var dataColumn in dataFrameContext.Columns.Where(x => !x.GetIsFlaggedMissingValues(MetadataContext)))
            {
                var dataColumns = new List<EntityResponse> { dataColumn };
                var missingValuesColumnNames = dataColumn.GetMissingValuesColumnNames(MetadataContext) ?? [];
                foreach (var missingValuesColumnName in missingValuesColumnNames)
                {
                    if (ColumnsByName.TryGetValue(missingValuesColumnName, out var missingValuesColumn))
                    {
                        dataColumns.Add(missingValuesColumn);
                    }
                }

                foreach (var dataColumnForLabels in dataColumns)
                {
                    var valueLabelsId = dataColumnForLabels.GetValueLabelsIdentifier(MetadataContext);
                    if (valueLabelsId.HasValue && ValueLabelsById.TryGetValue(valueLabelsId.Value, out var valueLabelSet))
                    {
                        // A column may reach the same set through itself and through its flag
                        // column, so it can appear twice in that set's list.
                        VariablesByValueLabels.TryAdd(valueLabelSet, new List<EntityResponse>());
                        VariablesByValueLabels[valueLabelSet].Add(dataColumn);
                    }
                }
            }
        });

        await _curationStateStore.LoadAsync(parquetFileName);

        // FileOpened fires before statistics start. Unlike the other events, an exception from a
        // handler here propagates to the caller and statistics are not started.
        FileOpened?.Invoke(this, EventArgs.Empty);

        StartStatistics();
    }

    /// <summary>
    /// Stops any running summary-statistics computation and waits for it to finish.
    /// Safe to call when none is running.
    /// </summary>
    public async Task CancelStatisticsAsync()
    {
        // The fields are copied to locals first, because an awaited continuation could otherwise
        // observe a newer run's source or task. Calling this when nothing is running is a no-op.
        var cancellation = statisticsCancellation;
        var task = statisticsTask;
        if (cancellation != null)
        {
            await cancellation.CancelAsync();
        }

        if (task != null)
        {
            // Awaiting the task does not throw on cancellation, because StartStatistics catches
            // everything inside the task.
            await task;
        }
    }

    /// <summary>
    /// Cancels the current computation and starts a fresh one over the open file.
    /// </summary>
    public async Task RetryStatisticsAsync()
    {
        await CancelStatisticsAsync();
        if (this.DataFrameContext != null)
        {
            StartStatistics();
        }
    }

    /// <summary>
    /// Starts computing summary statistics in the background, publishing each
    /// finished column through the dispatcher as it arrives.
    /// </summary>
    private void StartStatistics()
    {
        if (DataFrameContext == null || MetadataRootEntity == null || ParquetFileName == null || dispatch == null)
        {
            return;
        }

        // These values are captured now so the background work keeps using this document's frame,
        // path and dispatcher even if the fields are replaced or cleared later.
        var generation = DocumentGeneration;
        var context = DataFrameContext;
        var parquetPath = ParquetFileName;
        var publish = dispatch;
        var results = new ConcurrentDictionary<string, SummaryStatistics>();

        var cancellation = new CancellationTokenSource();
        // The previous source is disposed here, but only after callers have cancelled it and
        // awaited its task through CancelStatisticsAsync.
        statisticsCancellation?.Dispose();
        statisticsCancellation = cancellation;

        StatisticsFailures = Array.Empty<StatisticsBatchFailure>();
        ProgressService.SetWorkingWithMessage("Computing statistics");

        // Declared before construction so the progress callback can read its changed columns.
        StatisticsComputer? computer = null;
        computer = new StatisticsComputer(
            parquetPath,
            MetadataRootEntity.DataFrames.First().Columns,
            results,
            async (rowStart, rowEnd, processed, total, message) =>
            {
                await PublishChangedColumnsAsync();
                await publish(() =>
                {
                    // Progress from a computation that was replaced or cancelled must not touch
                    // the progress bar. Both the document generation and the token source identity
                    // are checked, because a retry keeps the generation but swaps the source.
                    if (generation != DocumentGeneration || statisticsCancellation != cancellation)
                    {
                        return;
                    }
                    ProgressService.UpdateStatisticsProgress(rowStart, rowEnd, processed, total, message);
                });
            });

        statisticsTask = Task.Run(async () =>
        {
            try
            {
                var result = await computer.Compute(cancellation.Token);

                await PublishChangedColumnsAsync();
                await publish(() =>
                {
                    if (generation != DocumentGeneration || statisticsCancellation != cancellation)
                    {
                        return;
                    }
                    StatisticsFailures = result.Failures;
                });
            }
            catch (Exception) when (cancellation.IsCancellationRequested)
            {
                // The column pass was cancelled (document closed or retried).
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Error while computing statistics for {File}", parquetPath);
                await publish(() =>
                {
                    if (generation != DocumentGeneration || statisticsCancellation != cancellation)
                    {
                        return;
                    }
                    // A whole-run failure is reported as a single batch failure with no columns.
                    // This lets the UI show it through the same list as per-batch failures.
                    StatisticsFailures = [new StatisticsBatchFailure([], "statistics", ex.Message)];
                });
            }
            finally
            {
                await publish(() =>
                {
                    // The check is inverted here: SetDone runs only when this run is still
                    // current. A run cancelled by a retry therefore leaves the replacement run's
                    // "working" state in place.
                    if (generation == DocumentGeneration && statisticsCancellation == cancellation)
                    {
                        ProgressService.SetDone();
                    }
                });
            }
        });

        // Copies the statistics of columns finished since the last call and publishes them
        // into ColumnStatistics and each column's summary statistics property.
        async Task PublishChangedColumnsAsync()
        {
            // Each finished column's statistics go through a JSON serialize/deserialize round
            // trip, so the dispatched object is separate from the one the computer may still be
            // mutating in the shared results dictionary. ChangedColumns is cleared only after the
            // snapshot is taken, and names not yet present in results are dropped.
            var snapshot = computer!.ChangedColumns
                .Where(results.ContainsKey)
                .ToDictionary(
                    name => name,
                    name => JsonSerializer.Deserialize<SummaryStatistics>(JsonSerializer.Serialize(results[name]))!);
            computer.ChangedColumns.Clear();

            await publish(() =>
            {
                // This runs later on the dispatcher, so the document may have been closed or the
                // computation restarted since the snapshot was taken. Stale statistics are
                // discarded instead of being written into the new document.
                if (generation != DocumentGeneration || statisticsCancellation != cancellation)
                {
                    return;
                }

                foreach (var (name, statistics) in snapshot)
                {
                    var column = context.GetColumnByName(name);
                    if (column == null)
                    {
                        continue;
                    }

                    ColumnStatistics[name] = statistics;
                    var property = column.Properties
                        .Select(item => item.Value)
                        .OfType<PropertySummaryStatisticsCollection>()
                        .FirstOrDefault(item => item.Uri == "https://datadocumentation.org/ns/datadoc#summaryStatistics");
                    if (property != null)
                    {
                        property.Values = [statistics];
                    }
                }
            });
        }
    }

    /// <summary>
    /// Returns the DataFrame pointed to by the main DatasetEntity as a JSON string.
    /// </summary>
    /// <returns>The serialized DataFrame entity as a JSON string.</returns>
    public string? GetDataFrameJson()
    {
        if (MetadataRootEntity == null || DataFrameContext == null || CatalogRecord?.RootEntity == null)
        {
            return null;
        }

        var allEntities = LocalEntityStore.GetAll();
        var existingIds = allEntities.Select(e => e.Id).ToHashSet();
        var referencedIds = GetReferencedEntityIds();
        // Library entities that are referenced but not in the local store are added only to this
        // save's list, so the serialized graph resolves every reference.
        foreach (var entity in LibraryService.GetAll())
        {
            if (referencedIds.Contains(entity.Id) && !existingIds.Contains(entity.Id))
            {
                allEntities.Add(entity);
            }
        }

        // The source description on the root entity can have changed since load, so re-map it.
        DataFrameEntityConverter.SyncContextToDatasetEntity(DataFrameContext, CatalogRecord.RootEntity, MetadataRootEntity, allEntities);
        DataFrameEntityConverter.MirrorTitleToSingleTable(MetadataRootEntity, CatalogRecord.RootEntity, MetadataContext);
        return MetadataDocumentSerializer.Serialize(MetadataRootEntity);
    }

    /// <summary>
    /// Releases all open-document state.
    /// </summary>
    public async Task CloseDataFileAsync()
    {
        // The generation is bumped before cancelling. In-flight dispatched callbacks then already
        // see a mismatch and do nothing while the task is being awaited.
        var generation = DocumentGeneration + 1;
        DocumentGeneration = generation;

        await CancelStatisticsAsync();
        statisticsCancellation?.Dispose();
        statisticsCancellation = null;
        statisticsTask = null;

        ColumnStatistics.Clear();
        StatisticsFailures = Array.Empty<StatisticsBatchFailure>();
        ValueLabelsById = null;
        ColumnsByName = null;
        VariablesByValueLabels.Clear();
        DataFileConfiguration = null;
        _curationStateStore.Reset();

        ProgressService.SetDone();

        // Document fields are cleared only after the statistics task has ended, so the background
        // work never reads them half-reset.
        CatalogRecord = null;
        DataFrameContext = null;
        MetadataRootEntity = null;
        ParquetFileName = null;
        ImportedFromFileName = null;
        ParquetChecksum = null;

        LocalEntityStore.Clear();

        try
        {
            FileClosed?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Error in FileClosed event handlers");
        }
    }

    /// <summary>
    /// Adds a value label set entity to the DataFrame context, ValueLabelsById, and the local entity store
    /// so it is available for variable editing and participates in save.
    /// </summary>
    public void AddValueLabelSet(EntityResponse set)
    {
        if (DataFrameContext == null)
        {
            throw new InvalidOperationException("No data file is open.");
        }

        if (LocalEntityStore.GetById(set.Id) == null)
        {
            LocalEntityStore.Add(set);
        }

        if (DataFrameContext.GetValueLabelsById(set.Id) == null)
        {
            // If ValueLabels is not a mutable List, a new context is built with the added set.
            // Holders of the old DataFrameContext instance will not see the addition.
            if (DataFrameContext.ValueLabels is List<EntityResponse> mutableList)
            {
                mutableList.Add(set);
            }
            else
            {
                var copy = DataFrameContext with
                {
                    ValueLabels = [.. DataFrameContext.ValueLabels, set]
                };
                DataFrameContext = copy;
            }
        }

        // ValueLabelsById can be null before the first open or after close, so it is created on
        // demand here.
        ValueLabelsById ??= new Dictionary<Guid, EntityResponse>();
        ValueLabelsById[set.Id] = set;
    }

    /// <summary>
    /// Returns the flag column for the given data column, or null when the catalog has no flag
    /// column or it cannot be found in the loaded frame.
    /// </summary>
    public EntityResponse? GetFlagColumn(EntityResponse dataColumn)
    {
        var missingValuesColumnNames = dataColumn.GetMissingValuesColumnNames(MetadataContext);
        if (missingValuesColumnNames == null || missingValuesColumnNames.Count == 0)
        {
            return null;
        }

        if (ColumnsByName == null)
        {
            return null;
        }

        // Only the first missing-values column name is used. A name not in ColumnsByName yields
        // null.
        ColumnsByName.TryGetValue(missingValuesColumnNames[0], out var flagColumn);
        return flagColumn;
    }

}
