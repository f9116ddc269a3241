using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// Memoizes the code -> label lookups built from value-label sets for the lifetime of a
/// <see cref="DataBrowserState"/> (one browser pane, i.e. one frame). Columns that share
/// a value-label set share one cached lookup and one catalog call, instead of each
/// column's flyout re-fetching the same set.
///
/// Also caches per-frame column metadata probed by the column header flyout: which
/// columns are MissingValues samples, and how many columns each value-label set
/// serves.
///
/// Not thread-safe; intended to be used on the Blazor renderer thread only.
/// </summary>
public sealed class ValueLabelCache(
    ICatalogClient    catalogClient,
    MetadataContext   context)
{
    private ICatalogClient          _catalogClient = catalogClient;
    private MetadataContext         _context       = context;
    /// <summary>
    /// This is the maximum number of set lookups kept in the memo. Per-frame maps and in-flight
    /// tasks are not counted against it.
    /// </summary>
    private const int Capacity = 256;

    private sealed class Entry
    {
        public required Guid                                            SetId  { get; init;  }
        public          IReadOnlyDictionary<string, string>?            Labels { get; set;    }
    }

    private readonly LinkedList<Entry>                                                 _recency    = [];
    private readonly Dictionary<Guid, LinkedListNode<Entry>>                           _byId       = [];
    private readonly Dictionary<Guid, Task<IReadOnlyDictionary<string, string>>>       _inFlight   = [];
    private readonly Dictionary<Guid, Task<IReadOnlyDictionary<string, FlagColumnInfo>>> _flagSetsByFrame = [];
    private readonly Dictionary<Guid, Task<IReadOnlyDictionary<Guid, int>>>            _usageByFrame   = [];
    private readonly Dictionary<Guid, Task<IReadOnlyDictionary<string, Guid>>>         _columnSetsByFrame = [];

    /// <summary>Evict a set's cached lookup so the next <see cref="GetLabelsAsync"/> rebuilds it.</summary>
    public void Invalidate(Guid setId)
    {
        // Removes only the memoized lookup. A fetch still in flight for the set is left running,
        // and it stores its result when it completes.
        if (_byId.Remove(setId, out var node))
        {
            _recency.Remove(node);
        }
    }

    /// <summary>
    /// Apply a completed move of a column between value-label sets to the cached
    /// per-frame usage counts, instead of re-paging the whole frame's columns. Updates a
    /// cached usage result when one is present (moved successfully) and always drops the
    /// memoized column -> set and flag-column maps for the frame. Both set ids are
    /// nullable: a null <paramref name="fromSetId"/> means the column had no set before
    /// (e.g. creating a brand-new one), and a null <paramref name="toSetId"/> means the
    /// column no longer has one.
    /// </summary>
    /// <returns>
    /// The fresh usage map when the cache held a completed load for this frame, otherwise
    /// <see langword="null"/> (usage had not been loaded this session, for example when
    /// this session created the target set itself). Callers that want the cached count to
    /// reflect the edit can use the returned map instead of issuing another catalog
    /// request.
    /// </returns>
    public IReadOnlyDictionary<Guid, int>? MoveSetUsage(Guid frameId, Guid? fromSetId, Guid? toSetId)
    {
        // Both maps are dropped whatever the usage state is, because the moved column's set id in
        // them is now stale.
        _flagSetsByFrame.Remove(frameId);
        _columnSetsByFrame.Remove(frameId);

        // A load that is still running or has failed is not patched, because its result could come
        // back without the move included. It is dropped, and the next read refetches.
        if (!_usageByFrame.TryGetValue(frameId, out var usageTask) || !usageTask.IsCompletedSuccessfully)
        {
            // Nothing loaded to correct this session (e.g. the move created a new set, so
            // usage was never fetched for the frame). A later load will fetch fresh counts.
            _usageByFrame.Remove(frameId);
            return null;
        }

        // Copies the result rather than changing the completed task's dictionary, which earlier
        // callers may still hold.
        var counts = new Dictionary<Guid, int>(usageTask.Result);

        // Moving a column to the set it is already in leaves the counts alone, but the column and
        // flag maps are still dropped above.
        if (fromSetId != toSetId)
        {
            if (fromSetId is { } from && counts.TryGetValue(from, out var fromCount))
            {
                // A set whose last column moves away is removed instead of kept at zero, which
                // matches a fresh load where unused sets never show up. For example, {A:1, B:2}
                // with A to B becomes {B:3}.
                if (fromCount > 1)
                {
                    counts[from] = fromCount - 1;
                }
                else
                {
                    counts.Remove(from);
                }
            }

            if (toSetId is { } to)
            {
                // A target missing from the map, such as a newly created set, starts at 0 and
                // becomes 1.
                counts[to] = counts.GetValueOrDefault(to) + 1;
            }
        }

        // Swap in an already-completed task carrying the corrected counts.
        _usageByFrame[frameId] = Task.FromResult<IReadOnlyDictionary<Guid, int>>(counts);
        return counts;
    }

    /// <summary>
    /// Returns the frame's flag columns along with their column ids and value-label set
    /// IDs. Cached per <paramref name="dataFrameId"/>.
    /// </summary>
    public Task<IReadOnlyDictionary<string, FlagColumnInfo>> GetFlagColumnsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        CancellationToken cancellationToken = default)
        => GetFlagColumnSetsAsync(organizationId, catalogRecordId, dataFrameId, cancellationToken);

    /// <summary>
    /// Returns how many columns of the frame each value-label set serves, keyed by set
    /// id. Cached per <paramref name="dataFrameId"/>.
    /// </summary>
    public Task<IReadOnlyDictionary<Guid, int>> GetSetUsageAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        CancellationToken cancellationToken = default)
    {
        if (_usageByFrame.TryGetValue(dataFrameId, out var cached))
        {
            return cached;
        }

        var task = LoadSetUsageAsync(organizationId, catalogRecordId, dataFrameId, cancellationToken);
        if (!task.IsFaulted && !task.IsCanceled)
        {
            _usageByFrame[dataFrameId] = task;
        }
        return task;
    }

    private async Task<IReadOnlyDictionary<Guid, int>> LoadSetUsageAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        CancellationToken cancellationToken)
    {
        try
        {
            var usage = new Dictionary<Guid, int>();
            var seen = new HashSet<Guid>();
            // Two passes: an unfiltered search and then a flag-columns-only one. A column returned
            // by both passes is counted once for its set.
            foreach (var flagColumnsOnly in new[] { false, true })
            {
                await foreach (var column in PageColumnsAsync(
                    organizationId, catalogRecordId, dataFrameId, flagColumnsOnly, cancellationToken))
                {
                    if (column.ValueLabelsSetId is { } setId && seen.Add(column.Id))
                    {
                        usage[setId] = usage.GetValueOrDefault(setId) + 1;
                    }
                }
            }
            return usage;
        }
        catch
        {
            // Drops the memoized task on failure or cancellation so the next call retries instead
            // of replaying the same exception for the life of the pane.
            _usageByFrame.Remove(dataFrameId);
            throw;
        }
    }

    /// <summary>
    /// Enumerates the frame's data columns one page at a time, so frames with more columns
    /// than one page holds are still fully visited instead of silently truncated.
    /// </summary>
    private async IAsyncEnumerable<DataColumnSummary> PageColumnsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        bool flagColumnsOnly,
        [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken cancellationToken)
    {
        var offset = 0;
        while (true)
        {
            var resp = await _catalogClient.SearchDataColumnsAsync(
                organizationId,
                catalogRecordId,
                dataFrameId,
                new SearchDataColumnsRequest
                {
                    DataFrameId      = dataFrameId,
                    Query            = "*",
                    FlagColumnsOnly  = flagColumnsOnly,
                    Offset           = offset,
                    PerPage          = 250,
                },
                cancellationToken);

            foreach (var column in resp.Hits)
            {
                yield return column;
            }

            offset += resp.Hits.Count;
            // Stops on an empty page as well as at the reported total, so a total that grows or is
            // wrong cannot make the loop spin forever. With 600 found and 250 per page, this takes
            // offsets 0, 250 and 500 and ends at 600.
            if (resp.Hits.Count == 0 || offset >= resp.Found)
            {
                yield break;
            }
        }
    }

    public Task<IReadOnlyDictionary<string, string>?> GetLabelsAsync(
        Guid                 organizationId,
        Guid                 catalogRecordId,
        EntityResponse       labelSet,
        CancellationToken    cancellationToken = default)
    {
        var setId = labelSet.Id;

        // On a cache hit, the stored lookup is returned as an already-completed task and is marked
        // most recently used.
        if (_byId.TryGetValue(setId, out var node))
        {
            Touch(node);
            return Task.FromResult<IReadOnlyDictionary<string, string>?>(node.Value.Labels);
        }

        // Concurrent callers for the same set share one pending task, so a set is fetched at most
        // once at a time while its load runs.
        if (_inFlight.TryGetValue(setId, out var pending))
        {
            return pending;
        }

        var task = LoadAndCacheAsync(organizationId, catalogRecordId, labelSet, cancellationToken);
        // A load that finishes synchronously has already stored its result and run its finally
        // block; registering it here would leave a stale in-flight entry that nothing ever
        // removes.
        if (!task.IsCompleted)
        {
            _inFlight[setId] = task;
        }
        return task;
    }

    /// <summary>
    /// Looks up labels for the MissingValues value-label set associated with a frame by
    /// probing the value-label set of each named flag column in turn and returning the
    /// first non-empty lookup.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> GetMissingValueLabelsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        IReadOnlyList<string> missingValuesColumnNames,
        CancellationToken cancellationToken = default)
    {
        // An empty name list or an empty frame id returns early, so neither one triggers a
        // frame-wide column search.
        if (missingValuesColumnNames.Count == 0 || dataFrameId == Guid.Empty)
        {
            return null;
        }

        var flagSets = await GetFlagColumnSetsAsync(organizationId, catalogRecordId, dataFrameId, cancellationToken);

        // The names are tried in the order given, and the first non-empty lookup wins. Names that
        // are not flag columns, or that have no set, are skipped.
        foreach (var name in missingValuesColumnNames)
        {
            if (flagSets.TryGetValue(name, out var flagInfo) && flagInfo.SetId is { } flagSetId)
            {
                var labels = await GetLabelsBySetIdAsync(organizationId, catalogRecordId, flagSetId, cancellationToken);
                // An empty lookup counts as not found, so probing goes on to the next column.
                if (labels is not null && labels.Count > 0)
                {
                    return labels;
                }
            }
        }

        return null;
    }

    public async Task<IReadOnlyDictionary<string, string>?> GetLabelsBySetIdAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid setId,
        CancellationToken cancellationToken = default)
    {
        // Cached null lookups are returned as they are, without re-querying the catalog.
        if (_byId.TryGetValue(setId, out var node))
        {
            Touch(node);
            return node.Value.Labels;
        }

        var refs = await _catalogClient.GetEntitiesByIdsAsync(
            organizationId, catalogRecordId, new[] { setId }, cancellationToken);

        // A set id the catalog no longer returns comes back as null and is not stored, so the next
        // call queries again.
        var set = refs.FirstOrDefault();
        return set is null
            ? null
            : await GetLabelsAsync(organizationId, catalogRecordId, set, cancellationToken);
    }

    /// <summary>
    /// Warm the cache for a set of label-set ids in one batched catalog round trip, so a
    /// label event for a column can be handled synchronously without waiting on
    /// per-set fetches. Best-effort: failures leave the cache cold and the caller's
    /// fallback handles it.
    /// </summary>
    public async Task PrefetchAsync(
        Guid                          organizationId,
        Guid                          catalogRecordId,
        IReadOnlyList<Guid>           setIds,
        CancellationToken             cancellationToken = default)
    {
        // Empty ids, ids already cached and ids already being fetched are filtered out before the
        // batch, so a set is not fetched twice alongside a per-set load.
        var uncached = setIds
            .Where(id => id != Guid.Empty && !_byId.ContainsKey(id) && !_inFlight.ContainsKey(id))
            .Distinct()
            .ToList();

        if (uncached.Count == 0)
        {
            return;
        }

        try
        {
            var sets = await _catalogClient.GetEntitiesByIdsAsync(
                organizationId, catalogRecordId, uncached, cancellationToken);
            // Hands over to the overload that takes entities, which filters again, because a
            // per-set load may have started or finished during the await above.
            await PrefetchAsync(organizationId, catalogRecordId, sets, cancellationToken);
        }
        catch
        {
            // Prefetch is an optimisation; ignore so the UI falls back to per-set fetches.
        }
    }

    /// <summary>
    /// Resolve and cache value-label sets already in hand (eg. from a search response).
    /// Sets that are neither cached nor in flight have their items fetched in one batched
    /// catalog round trip and each gets a memoized lookup. Scoped to the loaded result
    /// set rather than the whole frame.
    /// </summary>
    public async Task PrefetchAsync(
        Guid                                                  organizationId,
        Guid                                                  catalogRecordId,
        IReadOnlyList<EntityResponse>                         loadedSets,
        CancellationToken                                     cancellationToken = default)
    {
        // DistinctBy keeps the first response for each id, so duplicate sets in the input build
        // only one lookup.
        var sets = loadedSets
            .Where(set => !_byId.ContainsKey(set.Id) && !_inFlight.ContainsKey(set.Id))
            .DistinctBy(set => set.Id)
            .ToList();

        if (sets.Count == 0)
        {
            return;
        }

        try
        {
            // Only round-trip for the items of sets not already cached.
            var allIds = sets
                .SelectMany(ItemIds)
                .Distinct()
                .ToList();

            var itemsById = new Dictionary<Guid, EntityResponse>();
            // Even with no item ids, each set is still stored below, from its attributes or its
            // own label, or as null.
            if (allIds.Count > 0)
            {
                var items = await _catalogClient.GetEntitiesByIdsAsync(
                    organizationId, catalogRecordId, allIds, cancellationToken);

                foreach (var item in items)
                {
                    itemsById[item.Id] = item;
                }
            }

            // Results go into the memo through Store but are never placed in _inFlight, so a
            // GetLabelsAsync call for the same set made during this await starts its own fetch.
            foreach (var set in sets)
            {
                // If any earlier step throws, no set from this batch is stored, and the catch
                // leaves them all uncached.
                Store(set.Id, BuildLabels(set, itemsById));
            }
        }
        catch
        {
            // Prefetch is an optimisation; ignore so the UI falls back to per-set fetches.
        }
    }

    /// <summary>
    /// Resolves the label lookup for a specific column on a given frame. Looks up the
    /// column's <c>ValueLabelsSetId</c> via the per-frame column memo, then reuses the
    /// existing set-keyed cache.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, string>?> GetColumnLabelsAsync(
        Guid                                            organizationId,
        Guid                                            catalogRecordId,
        Guid                                            dataFrameId,
        string                                          columnName,
        CancellationToken                               cancellationToken = default)
    {
        // Returns null before paging the frame when there is no frame id or no column name.
        if (dataFrameId == Guid.Empty || string.IsNullOrEmpty(columnName))
        {
            return null;
        }

        var columnSets = await GetColumnSetsAsync(organizationId, catalogRecordId, dataFrameId, cancellationToken);
        if (!columnSets.TryGetValue(columnName, out var setId))
        {
            return null;
        }

        return await GetLabelsBySetIdAsync(organizationId, catalogRecordId, setId, cancellationToken);
    }

    /// <summary>
    /// Returns a map of column name to its value-label set id, across the frame's
    /// data columns. Cached per <paramref name="dataFrameId"/>.
    /// </summary>
    private Task<IReadOnlyDictionary<string, Guid>> GetColumnSetsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        CancellationToken cancellationToken)
    {
        // If the load faults, LoadColumnSetsAsync removes this entry so a later call can retry.
        if (_columnSetsByFrame.TryGetValue(dataFrameId, out var cached))
        {
            return cached;
        }

        var task = LoadColumnSetsAsync(organizationId, catalogRecordId, dataFrameId, cancellationToken);
        if (!task.IsFaulted && !task.IsCanceled)
        {
            _columnSetsByFrame[dataFrameId] = task;
        }
        return task;
    }

    /// <summary>
    /// Returns a map of flag column name to its column id and value-label set id. Flag
    /// columns are discovered by the flag-columns-only search filter.
    /// Cached per <paramref name="dataFrameId"/>.
    /// </summary>
    private Task<IReadOnlyDictionary<string, FlagColumnInfo>> GetFlagColumnSetsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        CancellationToken cancellationToken)
    {
        // If the load faults, LoadFlagColumnSetsAsync removes this entry so a later call can
        // retry.
        if (_flagSetsByFrame.TryGetValue(dataFrameId, out var cached))
        {
            return cached;
        }

        var task = LoadFlagColumnSetsAsync(organizationId, catalogRecordId, dataFrameId, cancellationToken);
        if (!task.IsFaulted && !task.IsCanceled)
        {
            _flagSetsByFrame[dataFrameId] = task;
        }
        return task;
    }

    /// <summary>
    /// Builds the column name to value-label set id map from the frame's data columns.
    /// </summary>
    private async Task<IReadOnlyDictionary<string, Guid>> LoadColumnSetsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        CancellationToken cancellationToken)
    {
        try
        {
            // The comparison is ordinal, so column names have to match exactly, including case.
            var map = new Dictionary<string, Guid>(StringComparer.Ordinal);

            await foreach (var column in PageColumnsAsync(
                organizationId, catalogRecordId, dataFrameId, flagColumnsOnly: false, cancellationToken))
            {
                // Columns with no set are left out, so a lookup for one of them misses and
                // GetColumnLabelsAsync returns null.
                if (column.ValueLabelsSetId is { } setId)
                {
                    map[column.Name] = setId;
                }
            }

            return map;
        }
        catch
        {
            _columnSetsByFrame.Remove(dataFrameId);
            throw;
        }
    }

    private async Task<IReadOnlyDictionary<string, FlagColumnInfo>> LoadFlagColumnSetsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        Guid dataFrameId,
        CancellationToken cancellationToken)
    {
        try
        {
            var map = new Dictionary<string, FlagColumnInfo>(StringComparer.Ordinal);

            await foreach (var column in PageColumnsAsync(
                organizationId, catalogRecordId, dataFrameId, flagColumnsOnly: true, cancellationToken))
            {
                // Flag columns are stored even when they have no set, so callers can still get the
                // column id. A later duplicate name overwrites an earlier one.
                map[column.Name] = new FlagColumnInfo(column.Id, column.ValueLabelsSetId);
            }

            return map;
        }
        catch
        {
            _flagSetsByFrame.Remove(dataFrameId);
            throw;
        }
    }

    /// <param name="ColumnId">The column's id in the catalog.</param>
    /// <param name="SetId">The column's current value-label set, or <see langword="null"/> when it has none.</param>
    public sealed record FlagColumnInfo(Guid ColumnId, Guid? SetId);

    private async Task<IReadOnlyDictionary<string, string>?> LoadAndCacheAsync(
        Guid                                                  organizationId,
        Guid                                                  catalogRecordId,
        EntityResponse                                        labelSet,
        CancellationToken                                     cancellationToken)
    {
        try
        {
            var refs = ItemIds(labelSet);

            var itemsById = new Dictionary<Guid, EntityResponse>();
            if (refs.Count > 0)
            {
                var items = await _catalogClient.GetEntitiesByIdsAsync(
                    organizationId, catalogRecordId, refs, cancellationToken);

                foreach (var item in items)
                {
                    itemsById[item.Id] = item;
                }
            }

            var lookup = BuildLabels(labelSet, itemsById);

            // A null lookup is stored too, so a set that has no labels resolves from the cache
            // instead of round-tripping again.
            Store(labelSet.Id, lookup);
            return lookup;
        }
        finally
        {
            // Runs on success and on failure, so a faulted or cancelled load is not handed out
            // again to later callers; the next request starts a fresh fetch.
            _inFlight.Remove(labelSet.Id);
        }
    }

    /// <summary>
    /// Fetch the full <see cref="EntityResponse"/> for every item referenced by the
    /// given value-label sets, in one round trip. Also used where only the item
    /// attributes — not the memoized code -> label lookup — are needed, eg. MissingValue
    /// status detection.
    /// </summary>
    public async Task<IReadOnlyList<EntityResponse>> GetItemsAsync(
        Guid organizationId,
        Guid catalogRecordId,
        IEnumerable<EntityResponse> labelSets,
        CancellationToken cancellationToken = default)
    {
        var allIds = labelSets
            .SelectMany(ItemIds)
            .Distinct()
            .ToList();

        // Returns early when there is nothing to fetch, so no request is sent with an empty id
        // list.
        if (allIds.Count == 0)
        {
            return Array.Empty<EntityResponse>();
        }

        return await _catalogClient.GetEntitiesByIdsAsync(
            organizationId, catalogRecordId, allIds, cancellationToken);
    }

    private List<Guid> ItemIds(EntityResponse labelSet)
    {
        var refs = labelSet.GetEntityReferences(_context,
            "https://datadocumentation.org/ns/datadoc#values");

        if (refs is null)
        {
            return [];
        }

        // Null references are dropped and duplicate ids are collapsed, so the batch request names
        // each item once.
        return refs
            .Where(r => r.Value.HasValue)
            .Select(r => r.Value!.Value)
            .Distinct()
            .ToList();
    }

    private IReadOnlyDictionary<string, string>? BuildLabels(
        EntityResponse                            labelSet,
        IReadOnlyDictionary<Guid, EntityResponse> itemsById)
    {
        var lookup = new Dictionary<string, string>();

        var refs = labelSet.GetEntityReferences(_context,
            "https://datadocumentation.org/ns/datadoc#values");

        if (refs is not null)
        {
            foreach (var r in refs)
            {
                // References with no id, items the catalog did not return, items with no notation
                // code, and items with no label are all skipped, not failed.
                if (r.Value is not { } itemId)
                {
                    continue;
                }

                if (!itemsById.TryGetValue(itemId, out var item))
                {
                    continue;
                }

                var code = item.GetString(_context,
                    "https://datadocumentation.org/ns/datadoc#notation");

                if (string.IsNullOrEmpty(code))
                {
                    continue;
                }

                // Only the first label value is used. The code does not show which language comes
                // first when there are several.
                if (item.GetLabel(_context) is not { } labels || labels.Values.FirstOrDefault() is not { } label)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(label))
                {
                    // If two items share a code, the later one replaces the earlier one.
                    lookup[code] = label;
                }
            }
        }

        // The fallbacks are tried in order: item-based pairs, then pairs from the set's own
        // attributes, then the set's own label map.
        if (lookup.Count > 0)
        {
            return lookup;
        }

        var fromAttributes = labelSet.GetValueLabelLookup(_context, null);
        if (fromAttributes.Count > 0)
        {
            return fromAttributes;
        }

        // No items and no attribute-derived pairs — fall back to the set's own label.
        if (labelSet.GetLabel(_context) is { Count: > 0 } ownLabel)
        {
            // Copies the set's label map, so the cached lookup is independent of that map.
            return new Dictionary<string, string>(ownLabel);
        }

        return null;
    }

    private void Store(Guid setId, IReadOnlyDictionary<string, string>? labels)
    {
        // Overwrites an existing entry in place and marks it recent, so it keeps exactly one node
        // in both _byId and _recency.
        if (_byId.TryGetValue(setId, out var node))
        {
            node.Value.Labels = labels;
            Touch(node);
            return;
        }

        var entry = new Entry { SetId = setId, Labels = labels };
        node = _recency.AddFirst(entry);
        _byId[setId] = node;

        // Evicts from the least recently used end until the count is back at Capacity. Because
        // each store adds one entry, at most one is removed per call.
        while (_byId.Count > Capacity && _recency.Last is { } last)
        {
            _recency.RemoveLast();
            _byId.Remove(last.Value.SetId);
        }
    }

    private void Touch(LinkedListNode<Entry> node)
    {
        // Skips the remove and re-add when the node is already at the front.
        if (!ReferenceEquals(_recency.First, node))
        {
            _recency.Remove(node);
            _recency.AddFirst(node);
        }
    }
}
