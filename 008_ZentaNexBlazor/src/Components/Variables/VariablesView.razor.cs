using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.AspNetCore.Components.Web.Virtualization;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using System.Net.Http;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Components.MetadataForms;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using RegularIcons = Microsoft.FluentUI.AspNetCore.Components.Icons.Regular;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// The Variables view: a virtualised, per-file variable catalogue over the frame's columns,
/// with a search and filter toolbar, a removable Explore rail and an inline variable profile
/// and editor.
///
/// Columns arrive a page at a time from the DataColumn search and stream in through
/// <see cref="Virtualize{T}"/>. Each row's full column and labels are loaded after its window
/// renders. Measure, summaries and group counts are returned by the search itself.
/// </summary>
public class VariablesView : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// The row window most recently loaded by the virtualiser. It keeps its entries while a
    /// refresh is in flight, so the previous window stands in until the new one lands.
    /// </summary>
    private List<VariableRowModel> lastWindow = [];

    /// <summary>
    /// Remote-edit marks, keyed by the edited variable, kept here rather than on the rows so a
    /// catalogue refresh rebuilding them cannot lose the sitting mark.
    /// </summary>
    private readonly Dictionary<Guid, RemoteEditInfo> _rowMarks = [];

    /// <summary>
    /// Saved position of the virtualised list, captured before a profile or the editor opens
    /// and restored once rows re-render, so the user lands back on the row they left.
    /// </summary>
    private ListPosition _listPosition = new();

    /// <summary>
    /// The query generation the loaded window belongs to.
    /// </summary>
    private long _windowGeneration = -1;

    /// <summary>
    /// Replaced on every query reset and cancelled on dispose; its token ties searches, detail
    /// loads and the mark timer to the current query.
    /// </summary>
    private CancellationTokenSource _listCancellation = new();

    private readonly List<VariableRowModel> _selection = [];
    private string _exploreSize = "420px";

    /// <summary>
    /// Free-text search debounced at 300ms.
    /// </summary>
    private string _query = string.Empty;
    private string _sortKey = "index_asc";

    /// <summary>
    /// Matching-variable counts by MeasureGroup name.
    /// </summary>
    private Dictionary<string, int> _groupCounts = [];

    /// <summary>
    /// Every row the view has materialised, by variable id, stable across refreshes.
    /// </summary>
    private readonly Dictionary<Guid, VariableRowModel> _rowCache = [];
    /// <summary>
    /// Ids whose details are being fetched, so overlapping windows do not fetch the same row twice.
    /// </summary>
    private readonly HashSet<Guid> _detailsInFlight = [];

    /// <summary>
    /// Set once the component is disposed; late continuations check it before touching state.
    /// </summary>
    private bool liveDisposed;
    private VariableMetadataEditor? editor;
    private string? liveError;

    /// <summary>
    /// The sub-view of a variable on this page that was last passed up
    /// (<see cref="OnSubViewChanged"/>).
    /// </summary>
    private SubViewTarget? _reportedSubView;

    public readonly record struct SubViewTarget(Guid VariableId, bool Editing);

    /// <summary>
    /// Captured scroll position: the row <see cref="Id"/> at the top, its <see cref="Index"/>
    /// and its fractional <see cref="Offset"/>.
    /// </summary>
    public sealed record ListPosition(Guid? Id = null, int Index = 0, double Offset = 0);

    private Virtualize<VariableRowModel>? _virtualize;

    /// <summary>
    /// The row whose metadata editor is open.
    /// </summary>
    private VariableRowModel? _editRow;

    /// <summary>
    /// The collaboration view currently subscribed to, taken from <see cref="Live"/>.
    /// </summary>
    private ILivePresence? _live;

    /// <summary>
    /// The variable form last reported as open, altered only on a change.
    /// </summary>
    private (Guid Id, bool Editing)? _reportedOpen;
    private bool _expiringMarks;

    /// <summary>
    /// The row whose profile is shown.
    /// </summary>
    private VariableRowModel? _profileRow;
    private bool _subViewOpen;
    private ElementReference _listElement;
    private IJSObjectReference? _jsModule;
    private bool _windowReady;
    private int _windowStart;
    /// <summary>
    /// Bumped on each query reset; the virtualiser is keyed on it, and async work captured under an
    /// older value is discarded.
    /// </summary>
    private long _queryGeneration;
    /// <summary>
    /// Increases with each window request; only the newest request may write the loaded window.
    /// </summary>
    private long _requestSequence;
    /// <summary>
    /// Bumped on each open, close or scope change, so a slower navigation that finishes late does
    /// not override a newer one.
    /// </summary>
    private long _navigationGeneration;
    private (Guid OrgId, Guid RecordId, Guid FrameId) _scope;
    private bool _restoreScrollPending;
    private bool _refreshOnReturn;
    private bool _exploreOpen;
    private MeasureGroup? _groupFilter;
    private int _found;
    private bool _loadedOnce;

    private static readonly (MeasureGroup? Group, string Label)[] PillGroups =
    [
        (null, "All"),
        (MeasureGroup.Numeric, "Numeric"),
        (MeasureGroup.Categorical, "Categorical"),
        (MeasureGroup.Date, "Date"),
        (MeasureGroup.Text, "Text"),
    ];

    private static readonly (string Key, string Label)[] SortSegments =
    [
        ("index_asc", "File"),
        ("name_asc", "Name"),
        ("missing_desc", "Missing"),
    ];

    /// <summary>
    /// The catalogue model's change to one of this frame's variables, applied to its row and
    /// to the open editor.
    /// </summary>
    public async Task ApplyCatalogChangeAsync(CatalogRecordChangeEvent change)
    {
        if (liveDisposed || change.CatalogRecordId != RecordId || change.OrganizationId != OrgId)
            return;

        var frame = FrameId;
        var record = RecordId;
        var org = OrgId;

        // Only rows already materialised take the per-row path; changes to any other entity fall
        // through to the list-level check below.
        if (change.EntityId is { } entityId && _rowCache.TryGetValue(entityId, out var row))
        {
            // The row's full column must be loaded before the change can merge onto it.
            await EnsureFullColumnAsync(row);
            // The frame, record and org captured above must still match after the await, or the
            // change belongs to a scope this view has already left.
            if (liveDisposed || frame != FrameId || record != RecordId || org != OrgId)
                return;

            // The open editor owns the variable's form: it applies the event itself.
            if (ReferenceEquals(_editRow, row) && editor is not null)
            {
                // The editor applies the change to its own form, so the row is not merged here and
                // the list is not refreshed.
                await editor.ApplyRemoteAsync(change);
                return;
            }

            // Stops when the merge reports no change, so an event that changes nothing does not
            // mark the row or reload the list.
            if (row.Column is null || !MetadataEventMerge.Apply(row.Column, change))
                return;

            if (row.Column is { } mergedColumn)
            {
                // Name and label are read back from the merged column, since the change may have
                // altered either.
                row.Name = mergedColumn.GetName(DataFrameContext.MetadataContext);
                row.Label = mergedColumn.GetFirstLabel(DataFrameContext.MetadataContext);
                row.ApplyFullColumn(mergedColumn, row.LabelSet, DataFrameContext.MetadataContext);
            }
            MarkChangedBy(row, change.ChangedByUserId);

            // With the editor open, the list refreshes when it closes.
            if (_editRow is null)
                await RefreshAsync();
            await InvokeAsync(StateHasChanged);
            return;
        }

        // A derived Measure can flip from an entity's snapshot alone, and a variable added to
        // the frame or whose file crossed into a terminal state changes the list itself.
        if (change.EntityId == FrameId
            && change.Property?.Value is PropertyEntityReferenceCollection
            || change.FileProcessingStatus?.Status is
                FileProcessingStatus.Failed)
        {
            await RefreshCatalogAsync();
        }
    }

    /// <summary>
    /// Brings every loaded variable of the current window back from the catalogue at its
    /// current version, then refreshes the list.
    /// </summary>
    public async Task RefreshCatalogAsync()
    {
        var frame = FrameId;
        var record = RecordId;
        var org = OrgId;
        // Each value-label set's cached lookup is dropped once, however many rows share it.
        var reloadedSets = new HashSet<Guid>();
        // A copy is iterated because the awaits below can let a new window replace lastWindow.
        foreach (var row in lastWindow.ToArray())
        {
            if (!row.FullLoaded)
                continue;

            var current = await CatalogClient.GetEntityByIdAsync(org, record, row.Id);
            if (liveDisposed || frame != FrameId || record != RecordId || org != OrgId)
                return;
            // Equal versions still reload: a file state change can move a derived Measure
            // without the variable's own versioned snapshot changing at all.
            if (row.Column is not null && current.Version < row.Column.Version)
                continue;

            // The open editor holds this variable's form: replaying the set properties and the
            // removed ones from this response through it keeps the editor instead of
            // discarding its form wholesale.
            if (ReferenceEquals(_editRow, row) && editor is not null)
            {
                // Each property arrives as its own set event, then each predicate missing from the
                // snapshot as a removal event, so the editor sees the same event stream a live
                // edit would produce.
                foreach (var property in current.Properties)
                {
                    await editor.ApplyRemoteAsync(new CatalogRecordChangeEvent
                    {
                        Kind = CatalogRecordChangeKind.EntityPropertyUpserted,
                        OrganizationId = OrgId,
                        CatalogRecordId = RecordId,
                        EntityId = row.Id,
                        EntityVersion = current.Version,
                        ChangedAt = current.UpdatedAt,
                        Property = property,
                    });
                }
                foreach (var removedPredicate in MetadataEventMerge.RemovedInSnapshot(row.Column, current))
                {
                    await editor.ApplyRemoteAsync(new CatalogRecordChangeEvent
                    {
                        Kind = CatalogRecordChangeKind.EntityPropertiesRemoved,
                        OrganizationId = OrgId,
                        CatalogRecordId = RecordId,
                        EntityId = row.Id,
                        EntityVersion = current.Version,
                        ChangedAt = current.UpdatedAt,
                        RemovedPredicates = [removedPredicate],
                    });
                }
            }
            else
            {
                // The value-label set is read anew and its cached lookup dropped, since a curation
                // fix, its undo or the Library may have changed the set's labels.
                var labelSet = current.GetValueLabelsIdentifier(DataFrameContext.MetadataContext) is { } setId
                    ? (await CatalogClient.GetEntitiesByIdsAsync(org, record, [setId])).FirstOrDefault()
                    : null;
                row.ApplyFullColumn(current, labelSet, DataFrameContext.MetadataContext);
                if (labelSet is not null && reloadedSets.Add(labelSet.Id))
                    LabelCache.Invalidate(labelSet.Id);
                row.ApplyLabels(labelSet is null ? null : await LabelCache.GetLabelsAsync(org, record, labelSet),
                    row.MissingValueLabelsByNotation);
            }
            // CompleteSnapshot runs on both paths, so the column records this version whether the
            // editor or ApplyFullColumn took the update.
            MetadataEventMerge.CompleteSnapshot(row.Column, current.Version);
            row.Name = row.Column.GetName(DataFrameContext.MetadataContext);
            row.Label = row.Column.GetFirstLabel(DataFrameContext.MetadataContext);
        }
        await RefreshAsync();
        await InvokeAsync(StateHasChanged);
    }

    [Parameter]
    public required DataFrameContext DataFrameContext { get; set; }

    [Parameter]
    public Guid OrgId { get; set; }

    [Parameter]
    public Guid RecordId { get; set; }

    /// <summary>
    /// The editor's display languages; empty defers to the frame's own locked languages.
    /// </summary>
    [Parameter]
    public List<string>? Languages { get; set; }

    /// <summary>
    /// Raised when a profile or the editor replaces the list, and when the list comes back.
    /// </summary>
    [Parameter]
    public EventCallback<bool> OnEditorOpenChanged { get; set; }

    /// <summary>
    /// Raised whenever what this page is showing of a variable changes: the profile opens or
    /// its metadata form, or both close (null).
    /// </summary>
    [Parameter]
    public EventCallback<SubViewTarget?> OnSubViewChanged { get; set; }

    [Parameter]
    public bool ReadOnly { get; set; }

    /// <summary>
    /// What this page currently shows of a variable, in the same vocabulary a sub-view
    /// transition speaks.
    /// </summary>
    public SubViewTarget? SubView => _editRow is not null
        ? new SubViewTarget(_editRow.Id, Editing: true)
        : _profileRow is not null
            ? new SubViewTarget(_profileRow.Id, Editing: false)
            : null;

    /// <summary>
    /// Passed through to the Explore rail to create a figure from the selection.
    /// </summary>
    [Parameter]
    public EventCallback<ExploreFigureRequest> OnCreateFigure { get; set; }

    [Inject]
    public required ICatalogClient CatalogClient { get; set; }

    [Inject]
    public required ValueLabelCache LabelCache { get; set; }

    [Inject]
    public required IJSRuntime JS { get; set; }

    /// <summary>
    /// The model's collaboration view as an ambient capability: present inside the app shell
    /// (cascaded by the workspace), null otherwise.
    /// </summary>
    [CascadingParameter(Name = "LivePresence")]
    public ILivePresence? Live { get; set; }

    /// <summary>
    /// Live presence on one variable's row.
    /// </summary>
    private IReadOnlyList<LivePerson> EditorsOf(VariableRowModel row) =>
        _live?.OnItem(row.Id, editing: true) ?? [];
    private IReadOnlyList<LivePerson> ReadersOf(VariableRowModel row) =>
        _live?.OnItem(row.Id, editing: false) ?? [];
    private RemoteEditInfo? MarkOf(VariableRowModel row) =>
        _rowMarks.GetValueOrDefault(row.Id);

    private void OnLiveChanged() => InvokeAsync(() =>
    {
        if (!liveDisposed) StateHasChanged();
    });

    /// <summary>
    /// Reports the variable whose form is open (as the collaboration item, with its mode),
    /// or none, so peers can see it. Only on a change.
    /// </summary>
    private void ReportOpenVariable()
    {
        var row = _editRow ?? _profileRow;
        var reported = row is null ? ((Guid Id, bool Editing)?)null : (row.Id, Editing: _editRow is not null);
        if (_live is not null && _reportedOpen != reported)
        {
            _reportedOpen = reported;
            _live.ReportItem(row?.Id, row?.Name, reported?.Editing ?? false);
        }
    }

    /// <summary>
    /// Marks a row as changed by another person and starts letting the marks expire.
    /// </summary>
    private void MarkChangedBy(VariableRowModel row, Guid? userId)
    {
        // Marks only a change whose author has a known presence entry; with no collaboration view
        // or an unknown user, no mark is set.
        if (userId is not { } id || _live?.Person(id) is not { } person)
            return;
        _rowMarks[row.Id] = new RemoteEditInfo { UserId = id, Name = person.Name, Timestamp = DateTime.UtcNow };
        // A single expiry loop serves every mark; later marks join the loop already running.
        if (_expiringMarks) return;
        _expiringMarks = true;
        _ = ExpireMarksAsync();
    }

    /// <summary>
    /// Re-renders the list when any of the sitting marks has aged past its lifetime, and keeps
    /// ticking while there is a mark to age.
    /// </summary>
    private async Task ExpireMarksAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(30));
            // The loop stops once no mark remains, and is cancelled through the list token on
            // dispose; when a query reset replaces that token, a new timer starts on the next
            // mark.
            while (_rowMarks.Count > 0 && await timer.WaitForNextTickAsync(_listCancellation.Token))
            {
                await InvokeAsync(() =>
                {
                    var now = DateTime.UtcNow;
                    foreach (var id in _rowMarks.Where(pair => now - pair.Value.Timestamp
                        >= MetadataForm.RemoteMarkLifetime).Select(pair => pair.Key).ToList())
                    {
                        _rowMarks.Remove(id);
                    }
                    StateHasChanged();
                });
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            // Cleared on every exit, so a later mark can start a new loop.
            _expiringMarks = false;
        }
    }

    /// <summary>
    /// The data frame this catalogue belongs to, the search domain every list query below runs
    /// against.
    /// </summary>
    private Guid FrameId => DataFrameContext.Frame.Id;

    /// <summary>
    /// The list shows only when neither the editor nor a variable profile is open.
    /// </summary>
    private bool ListShown => _editRow is null && _profileRow is null;

    /// <summary>
    /// The editor's languages: the parameter when given, otherwise the frame's locked
    /// languages, with a plain English default rather than an exception when the frame
    /// declares none.
    /// </summary>
    private List<string> EditorLanguages => Languages is { Count: > 0 } explicitLanguages
        ? explicitLanguages
        : DataFrameContext.Frame.GetLanguages(DataFrameContext.MetadataContext) is { Count: > 0 } languages
            ? languages
            : ["en"];

    protected override async Task OnParametersSetAsync()
    {
        // Moves the change subscription whenever the cascaded presence instance is swapped, so the
        // old instance never keeps calling back into this view.
        if (!ReferenceEquals(_live, Live))
        {
            if (_live is not null) _live.Changed -= OnLiveChanged;
            _live = Live;
            if (_live is not null) _live.Changed += OnLiveChanged;
        }

        // The scope can change in place, which must drop every open state and reload the view.
        if (_scope != (OrgId, RecordId, FrameId))
        {
            _scope = (OrgId, RecordId, FrameId);
            // Bumping the navigation generation drops any profile or edit still opening for the
            // old scope.
            _navigationGeneration++;
            ResetQuery();
            // The virtualiser is rebuilt under the new scope key, so the captured reference is
            // dropped until the new one registers.
            _virtualize = null;
            _query = string.Empty;
            _sortKey = "index_asc";
            _groupFilter = null;
            _editRow = null;
            _profileRow = null;
            ReportOpenVariable();
            _reportedSubView = null;
            _groupCounts = [];
            _rowCache.Clear();
            liveError = null;
            _selection.Clear();
            _exploreOpen = false;
            await NotifySubViewAsync();
        }
    }

    /// <summary>
    /// A changed filter, search or sort invalidates the virtualiser's rows and rewinds its
    /// scroll: cancel the superseded requests and start a new query generation.
    /// </summary>
    private void ResetQuery()
    {
        // Cancelling the old token stops in-flight searches, detail loads and the mark timer of
        // the superseded query before a fresh source replaces it.
        _listCancellation.Cancel();
        _listCancellation.Dispose();
        _listCancellation = new CancellationTokenSource();
        // The virtualiser is keyed on this generation, so bumping it remounts the list at the top
        // and discards its cached rows.
        _queryGeneration++;
        _listPosition = new ListPosition();
        _restoreScrollPending = false;
        _windowReady = false;
        _loadedOnce = false;
        _found = 0;
        _refreshOnReturn = false;
        lastWindow = [];
    }

    /// <summary>
    /// The virtualised window query: one DataColumn search page per request, debounced.
    /// </summary>
    private async ValueTask<ItemsProviderResult<VariableRowModel>> LoadRows(
        ItemsProviderRequest request)
    {
        if (!ListShown)
        {
            // While a profile or the editor hides the list, no search runs; the last window is
            // handed back only if the virtualiser asks for the same start index.
            return new ItemsProviderResult<VariableRowModel>(
                _windowStart == request.StartIndex
                    ? lastWindow.Take(request.Count)
                    : [],
                _found);
        }

        // The generation and sequence are captured before the debounce, so any newer query or
        // newer request that starts during the delay makes this one return empty rather than
        // overwrite state.
        var generation = _queryGeneration;
        var sequence = ++_requestSequence;
        using var debounce = CancellationTokenSource.CreateLinkedTokenSource(
            request.CancellationToken, _listCancellation.Token);
        SearchDataColumnsResponse response;
        try
        {
            // A 100ms pause lets rapid scrolling coalesce: each new request bumps the sequence and
            // only the last one proceeds to search.
            await Task.Delay(100, debounce.Token);
            if (generation != _queryGeneration
                || sequence != _requestSequence
                || !ListShown
                || liveDisposed)
            {
                return new ItemsProviderResult<VariableRowModel>([], _found);
            }

            var requestBody = new SearchDataColumnsRequest
            {
                DataFrameId = FrameId,
                Query = string.IsNullOrWhiteSpace(_query) ? "*" : _query.Trim(),
                Offset = request.StartIndex,
                PerPage = Math.Clamp(request.Count, 1, 100),
                SortBy = _sortKey,
                MeasureGroup = _groupFilter,
            };
            response = await CatalogClient.SearchDataColumnsAsync(
                OrgId,
                RecordId,
                FrameId,
                requestBody,
                debounce.Token);
            // Checked again after the search, because a newer query or request may have begun
            // while it was in flight.
            if (debounce.IsCancellationRequested
                || generation != _queryGeneration
                || sequence != _requestSequence
                || liveDisposed)
            {
                return new ItemsProviderResult<VariableRowModel>([], _found);
            }

            liveError = null;
        }
        catch (OperationCanceledException) when (debounce.IsCancellationRequested)
        {
            return new ItemsProviderResult<VariableRowModel>([], _found);
        }
        catch (Exception)
        {
            if (generation != _queryGeneration
                || sequence != _requestSequence
                || liveDisposed)
            {
                return new ItemsProviderResult<VariableRowModel>([], _found);
            }

            liveError = "Variables could not be refreshed. Please retry.";
            await InvokeAsync(StateHasChanged);
            // On failure the previous window is kept only when it belongs to the same query
            // generation and starts at the same index, so a failed refresh does not blank the rows
            // already shown.
            return new ItemsProviderResult<VariableRowModel>(
                _windowGeneration == generation && _windowStart == request.StartIndex
                    ? lastWindow.Take(request.Count)
                    : [],
                _found);
        }

        _found = response.Found;
        _groupCounts = response.GroupCounts;
        _loadedOnce = true;
        // Rows are reused from the cache by id, so loaded details, marks and selection identity
        // survive a reload; only unseen ids get a fresh summary row.
        var rows = response.Hits.Select(hit => _rowCache.TryGetValue(hit.Id, out var row)
            ? row
            : _rowCache[hit.Id] = VariableRowModel.FromSummary(hit)).ToList();

        lastWindow = rows;
        _windowStart = request.StartIndex;
        _windowGeneration = generation;
        _windowReady = true;
        // Details load in the background so the window returns as soon as the summaries are in.
        _ = LoadWindowDetailsAsync(rows);
        await InvokeAsync(StateHasChanged);
        return new ItemsProviderResult<VariableRowModel>(rows, response.Found);
    }

    private async Task LoadWindowDetailsAsync(IReadOnlyList<VariableRowModel> window)
    {
        // Add on the in-flight set both filters and claims in one step, so overlapping windows
        // never fetch the same row twice.
        var rows = window
            .Where(row => !row.FullLoaded && _detailsInFlight.Add(row.Id))
            .ToList();
        if (rows.Count == 0)
            return;

        var metadataContext = DataFrameContext.MetadataContext;
        var org = OrgId;
        var record = RecordId;
        var frame = FrameId;
        var cancellation = _listCancellation.Token;
        try
        {
            var failed = false;
            try
            {
                // Columns and their summary label-set ids go in one batch; sets named only in the
                // full column are fetched in a second pass below.
                var entities = await CatalogClient.GetEntitiesByIdsAsync(
                    org,
                    record,
                    rows.Select(row => row.Id).Concat(rows
                        .Select(row => row.SummaryValueLabelsSetId)
                        .OfType<Guid>())
                        .Distinct()
                        .ToList(),
                    cancellation);
                if (liveDisposed
                    || frame != FrameId
                    || record != RecordId
                    || org != OrgId)
                {
                    return;
                }

                var byId = entities.ToDictionary(entity => entity.Id);
                var setIds = rows.Select(row => byId.TryGetValue(row.Id, out var column)
                        ? column.GetValueLabelsIdentifier(metadataContext)
                        : null)
                    .OfType<Guid>()
                    .Where(id => !byId.ContainsKey(id))
                    .Distinct()
                    .ToList();
                if (setIds.Count > 0)
                {
                    foreach (var entity in await CatalogClient.GetEntitiesByIdsAsync(
                        org,
                        record,
                        setIds,
                        cancellation))
                    {
                        byId[entity.Id] = entity;
                    }
                }

                var loaded = new List<(VariableRowModel Row, EntityResponse Column, EntityResponse? ValueLabels)>();
                foreach (var row in rows)
                {
                    if (!byId.TryGetValue(row.Id, out var column))
                        continue;
                    var setId = column.GetValueLabelsIdentifier(metadataContext);
                    var valueLabelSet = setId.HasValue
                        ? byId.GetValueOrDefault(setId.Value)
                        : null;
                    loaded.Add((row, column, valueLabelSet));
                }

                await LabelCache.PrefetchAsync(org, record,
                    loaded.Select(item => item.ValueLabels).OfType<EntityResponse>().ToList());

                var flagNames = loaded.SelectMany(item =>
                    item.Column.GetMissingValuesColumnNames(metadataContext) ?? []).Distinct().ToList();
                if (flagNames.Count > 0)
                {
                    var flags = await LabelCache.GetFlagColumnsAsync(org, record, frame);
                    await LabelCache.PrefetchAsync(org, record, flagNames
                        .Select(name => flags.GetValueOrDefault(name)?.SetId)
                        .OfType<Guid>()
                        .Distinct()
                        .ToList());
                }

                var valueLabels = new List<IReadOnlyDictionary<string, string>?>();
                var missingValueLabels = new List<IReadOnlyDictionary<string, string>>();
                foreach (var item in loaded)
                {
                    var column = item.Column;
                    var itemValueLabels = item.ValueLabels;
                    valueLabels.Add(itemValueLabels is null
                        ? null
                        : await LabelCache.GetLabelsAsync(org, record, itemValueLabels));
                    missingValueLabels.Add(await LabelCache.GetMissingValueLabelsAsync(org, record, frame,
                        column.GetMissingValuesColumnNames(metadataContext) ?? []));
                }

                if (liveDisposed
                    || frame != FrameId
                    || record != RecordId
                    || org != OrgId)
                {
                    return;
                }

                // valueLabels and missingValueLabels were filled in the same order as loaded, so
                // one index addresses all three lists.
                for (var index = 0; index < loaded.Count; index++)
                {
                    var (row, column, valueLabelSet) = loaded[index];
                    // A row may have been fully loaded by another path while these awaits ran; it
                    // is left as that path set it.
                    if (row.FullLoaded)
                        continue;

                    row.ApplyFullColumn(column, valueLabelSet, metadataContext);
                    row.ApplyLabels(valueLabels[index], missingValueLabels[index]);
                }

                await InvokeAsync(StateHasChanged);
            }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
            {
            }
            catch (Exception)
            {
                failed = true;
            }

            if (failed
                && !liveDisposed
                && frame == FrameId
                && record == RecordId
                && org == OrgId)
            {
                liveError = "Variable statistics could not be loaded. Please retry.";
                await InvokeAsync(StateHasChanged);
            }
        }
        finally
        {
            // Always releases the claimed ids, including on failure or a scope change, so those
            // rows can be fetched again later.
            foreach (var row in rows)
                _detailsInFlight.Remove(row.Id);
        }
    }

    /// <summary>
    /// The pill count, read from the search response's own group histogram rather than a
    /// separate request; the total is the sum over every group.
    /// </summary>
    private int CountFor(MeasureGroup? group) => group is { } gt
        ? _groupCounts.GetValueOrDefault(gt.ToString())
        : _groupCounts.Values.Sum();

    private async Task SetGroupFilter(MeasureGroup? group)
    {
        if (_groupFilter == group)
            return;
        _groupFilter = group;
        ResetQuery();
        await RefreshAsync(resetPosition: true);
    }

    private async Task SetSort(string sortKey)
    {
        if (_sortKey == sortKey)
            return;
        _sortKey = sortKey;
        ResetQuery();
        await RefreshAsync(resetPosition: true);
    }

    private async Task OnSearchChanged(string? value)
    {
        var query = value ?? string.Empty;
        if (_query == query)
            return;
        _query = query;
        ResetQuery();
        await RefreshAsync(resetPosition: true);
    }

    /// <summary>
    /// Reloads the current window while keeping the scroll position; when the list is hidden
    /// the reload waits until it comes back. <paramref name="resetPosition"/> means the caller
    /// has already reset the query, whose new key reloads the list from the top, so only a
    /// render is needed.
    /// </summary>
    private async Task RefreshAsync(bool resetPosition = false)
    {
        // With the list hidden, the reload is deferred and carried out in OnAfterRenderAsync once
        // the list shows again.
        if (!ListShown)
        {
            _refreshOnReturn = true;
            return;
        }

        if (resetPosition)
        {
            await InvokeAsync(StateHasChanged);
            return;
        }

        if (_virtualize is { } targetVirtualize)
        {
            var generation = _queryGeneration;
            // The position is captured before the reload, so the restore can put the same row back
            // at the top.
            await CapturePositionAsync();
            // A query reset during the capture has already remounted the list, so refreshing the
            // old virtualiser would be pointless.
            if (generation != _queryGeneration || !ListShown || liveDisposed)
                return;
            await targetVirtualize.RefreshDataAsync();
            if (generation == _queryGeneration && ListShown && !liveDisposed)
            {
                _restoreScrollPending = true;
                await InvokeAsync(StateHasChanged);
            }
        }
    }

    /// <summary>
    /// Opens the profile of a variable, which may lie outside the current filter and search:
    /// the list is reset so the variable can be found in it, and a variable that is not in
    /// this frame shows an error instead.
    /// </summary>
    public async Task FocusVariableAsync(Guid columnId)
    {
        // Navigating away is refused while the editor is open, so unsaved edits are not dropped
        // silently.
        if (_editRow is not null)
        {
            liveError = "Close the variable editor before navigating to another variable.";
            await InvokeAsync(StateHasChanged);
            return;
        }

        // A variable already in the loaded window opens directly, keeping the current search and
        // scroll.
        if (lastWindow.FirstOrDefault(row => row.Id == columnId) is { } listed)
        {
            await OpenProfile(listed);
            return;
        }

        var column = DataFrameContext.Columns.FirstOrDefault(candidate => candidate.Id == columnId);
        if (column is null)
        {
            // Claims a navigation generation so a newer navigation that starts during the lookup
            // wins over this one.
            var navigation = _navigationGeneration + 1;
            _navigationGeneration = navigation;
            var org = OrgId;
            var record = RecordId;
            var frame = FrameId;
            try
            {
                column = await CatalogClient.GetEntityByIdAsync(org, record, columnId);
            }
            catch (Exception)
            {
                column = null;
            }

            if (navigation != _navigationGeneration
                || liveDisposed
                || _editRow is not null
                || frame != FrameId
                || record != RecordId
                || org != OrgId)
            {
                return;
            }

            // The variable must be a data column whose parent data frame is this frame.
            if (column is null
                || !column.IsDataColumn()
                || column.GetEntityReference(
                    DataFrameContext.MetadataContext,
                    "https://datadocumentation.org/ns/datadoc#parentDataFrame") != frame)
            {
                liveError = "The linked variable could not be opened from this data frame.";
                StateHasChanged();
                return;
            }
        }

        // The query is reset before the filter fields change, so the remounted list is fetched
        // with the new search.
        ResetQuery();
        _navigationGeneration++;
        // The reload is deferred until the profile closes, since the list is hidden while it is
        // open.
        _refreshOnReturn = true;

        // Make the focused variable discoverable in the list, not merely profileable.
        _groupFilter = null;
        _sortKey = "index_asc";
        // Searching by the variable's name clears the filter and sort so the variable appears in
        // the list when the profile closes.
        _query = column.GetName(DataFrameContext.MetadataContext);
        _listPosition = new ListPosition();
        _restoreScrollPending = false;
        // A variable not yet seen gets a summary row built from its column, so the profile can
        // show at once while the full column loads.
        if (!_rowCache.TryGetValue(columnId, out var row))
        {
            var labels = DataFrameContext.MetadataContext;
            var valueLabelCount = column.GetInt32(
                labels,
                "https://datadocumentation.org/ns/datadoc#valueLabelCount");
            var measure = MeasureTaxonomy.Derive(column, labels, valueLabelCount);
            row = VariableRowModel.FromSummary(new DataColumnSummary
            {
                Id = columnId,
                Name = _query,
                Label = column.GetFirstLabel(labels),
                Measure = measure,
                MeasureGroup = MeasureTaxonomy.Group(measure),
                Index = column.GetIndex(labels),
            });
            _rowCache[columnId] = row;
        }

        await ShowProfileAsync(row);
    }

    /// <summary>
    /// Recomputes the statistics of every cached row and reloads the list.
    /// </summary>
    public async Task RefreshStatisticsAsync()
    {
        var labels = DataFrameContext.MetadataContext;
        foreach (var row in _rowCache.Values)
            row.RefreshStats(labels);
        await RefreshAsync();
        await InvokeAsync(StateHasChanged);
    }

    private bool IsSelected(VariableRowModel row) => _selection.Contains(row);

    /// <summary>
    /// Eight variables is the Explore selection cap.
    /// </summary>
    private bool SelectionFull => _selection.Count >= 8;

    private void ToggleExplore() => _exploreOpen = !_exploreOpen;

    private void CloseExplore() => _exploreOpen = false;

    /// <summary>
    /// Remembers the dragged-to width of the Explore rail for the rest of the session, since a
    /// FluentMultiSplitter that is torn down with the rail loses its own pane sizes. Pane 1 is
    /// the rail; what the user sized is its share.
    /// </summary>
    private void OnExploreResized(FluentMultiSplitterResizeEventArgs args)
    {
        // The event can report either pane: with 35 reported for pane 0, the rail's share is 65.
        var railPercent = args.PaneIndex == 1 ? args.NewSize : 100 - args.NewSize;
        // Sizes of 0 or 100 percent are ignored, so a collapsed pane does not become the
        // remembered size.
        if (railPercent > 0 && railPercent < 100)
        {
            // Invariant culture keeps a dot as the decimal separator in the CSS size, whatever the
            // user's locale.
            _exploreSize = railPercent.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) + "%";
        }
    }

    /// <summary>
    /// Toggles a variable in the Explore selection: removing is always allowed, adding is a
    /// no-op at the 8-variable cap so a violating click degrades silently rather than failing.
    /// </summary>
    private async Task ToggleSelectionAsync(VariableRowModel row)
    {
        // Remove doubles as the toggle test: a row already selected is taken out and nothing else
        // happens.
        if (_selection.Remove(row))
            return;
        if (SelectionFull)
            return;
        _selection.Add(row);
        // Adding a variable opens the rail, and the full column is loaded because the rail works
        // on it.
        _exploreOpen = true;
        try
        {
            await EnsureFullColumnAsync(row);
        }
        catch (Exception)
        {
            if (!liveDisposed)
                liveError = "The variable could not be loaded. Please retry.";
        }
        if (!liveDisposed)
            StateHasChanged();
    }

    private void RemoveFromSelection(VariableRowModel row) => _selection.Remove(row);

    private void ReorderSelection(IReadOnlyList<VariableRowModel> order)
    {
        _selection.Clear();
        _selection.AddRange(order);
    }

    private void ClearSelection() => _selection.Clear();

    /// <summary>
    /// Reads the virtualised list's current scroll position from its DOM: the row nearest the
    /// top edge and its fractional overshoot, so a restore after any remount puts the same
    /// (half-)row at the top again. A no-op when there are no rows to anchor on.
    /// </summary>
    private async Task CapturePositionAsync()
    {
        // Captures nothing while the list is hidden or before any window has loaded.
        if (!ListShown || !_windowReady)
            return;

        var generation = _queryGeneration;
        try
        {
            if (await (await GetModuleAsync()).InvokeAsync<ListPosition?>("capturePosition", _listElement)
                is { } position
                && generation == _queryGeneration)
            {
                // The script returns the top row's id; its absolute index is recomputed from the
                // window start, and a row not in the window leaves the saved position as it was.
                var windowIndex = lastWindow.FindIndex(row => row.Id == position.Id);
                if (windowIndex >= 0)
                    _listPosition = position with { Index = _windowStart + windowIndex };
            }
        }
        catch (JSException) { }
    }

    private async Task OpenProfile(VariableRowModel row)
    {
        // Each open claims a new navigation generation, so a later navigation during the position
        // capture wins.
        var navigation = _navigationGeneration + 1;
        _navigationGeneration = navigation;
        await CapturePositionAsync();
        if (navigation != _navigationGeneration || liveDisposed)
            return;
        await ShowProfileAsync(row);
    }

    private async Task ShowProfileAsync(VariableRowModel row)
    {
        // The profile is shown and reported before the full column loads, so it appears with the
        // summary data and fills in afterwards.
        _profileRow = row;
        ReportOpenVariable();
        _restoreScrollPending = false;
        await NotifySubViewAsync();
        await ReportSubViewAsync();
        StateHasChanged();

        try
        {
            await EnsureFullColumnAsync(row);
        }
        catch (Exception)
        {
            // A failure is reported only while this row's profile is still open.
            if (!liveDisposed && ReferenceEquals(_profileRow, row))
            {
                liveError = "The variable could not be loaded. Please retry.";
            }
        }

        if (!liveDisposed && ReferenceEquals(_profileRow, row))
        {
            StateHasChanged();
        }
    }

    private async Task CloseProfile()
    {
        _navigationGeneration++;
        _profileRow = null;
        ReportOpenVariable();
        // The restore runs on the next render, when the list is visible again.
        _restoreScrollPending = true;
        await NotifySubViewAsync();
        await ReportSubViewAsync();
    }

    /// <summary>
    /// Reports the sub-view of whatever this page now shows of a variable, once per change.
    /// Every page-state mutation must converge here (directly or through a helper that calls
    /// it) so the shell is never a step behind.
    /// </summary>
    private async Task ReportSubViewAsync()
    {
        if (SubView != _reportedSubView)
        {
            _reportedSubView = SubView;
            await OnSubViewChanged.InvokeAsync(SubView);
        }
    }

    /// <summary>
    /// Applies a shell-level transition for this page's variables: the profile, the metadata
    /// form over this frame's variable, or back to the list. Idempotent on each step, so the
    /// shell may re-run the same target and establish only the missing state.
    /// </summary>
    public async Task ShowSubViewAsync(SubViewTarget? target)
    {
        // The editor is closed through its own CloseAsync when one is rendered; without a captured
        // editor instance the close handler runs directly.
        if (_editRow is not null
            && target != new SubViewTarget(_editRow.Id, Editing: true))
        {
            if (editor is not null)
                await editor.CloseAsync();
            else
                await OnEditorClosed();
        }

        if (_profileRow is not null
            && _profileRow.Id != target?.VariableId)
        {
            await CloseProfile();
        }

        // Each step checks current state first, so repeating the same target does nothing further.
        if (target is { } wanted
            && SubView != wanted)
        {
            // Another variable goes through the focus path; only the in-place transitions
            // reach the editor directly.
            var focused = _profileRow
                ?? lastWindow.FirstOrDefault(listed => listed.Id == wanted.VariableId);
            // A variable not already at hand, or a wanted profile, goes through
            // FocusVariableAsync, which can locate it outside the current window.
            if (focused is null || !wanted.Editing)
            {
                await FocusVariableAsync(wanted.VariableId);
                focused = _profileRow;
            }
            // The editor opens only once the focused row is the wanted variable; a failed focus
            // leaves the profile path's error.
            if (wanted.Editing && focused?.Id == wanted.VariableId)
                await EnterEdit(focused);
        }

        StateHasChanged();
    }

    private async Task NotifySubViewAsync()
    {
        // OnEditorOpenChanged fires only when the list actually switches between shown and hidden.
        var shown = !ListShown;
        if (shown != _subViewOpen)
        {
            _subViewOpen = shown;
            await OnEditorOpenChanged.InvokeAsync(shown);
        }
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Restores only after the list has been hidden and come back or refreshed, once a
        // virtualiser exists and either a window has loaded or a reload is owed; every other
        // render returns here at once.
        if (!(_restoreScrollPending && ListShown && (_windowReady || _refreshOnReturn) && _virtualize is { } virtualize))
            return;

        // Cleared before any await, so a render that arrives while this restore is in flight does
        // not start a second one.
        _restoreScrollPending = false;
        var generation = _queryGeneration;
        var navigation = _navigationGeneration;
        var cancellation = _listCancellation.Token;
        try
        {
            var module = await GetModuleAsync();
            // Waits on the script module before measuring, so the rows just rendered are in the
            // DOM when the offset is restored.
            await module.InvokeVoidAsync("afterRender", cancellation);
            // Any of these moving during the await means the window or the open view changed
            // underneath, and restoring would land on a stale list.
            if (generation != _queryGeneration
                || navigation != _navigationGeneration
                || !ListShown
                || liveDisposed)
            {
                return;
            }
            if (_refreshOnReturn)
            {
                // Rows may have changed while the list was hidden: reload the window first, then
                // restore the position on the render that follows.
                _refreshOnReturn = false;
                // Reloading first and restoring on the next render keeps the restore working
                // against the refreshed rows rather than the ones loaded before the list was
                // hidden.
                await virtualize.RefreshDataAsync();
                if (generation == _queryGeneration
                    && navigation == _navigationGeneration
                    && ListShown
                    && !liveDisposed)
                {
                    _restoreScrollPending = true;
                    await InvokeAsync(StateHasChanged);
                }
                return;
            }
            if (generation != _queryGeneration
                || navigation != _navigationGeneration
                || !ListShown
                || liveDisposed)
            {
                return;
            }

            var windowIndex = lastWindow.FindIndex(row => row.Id == _listPosition.Id);
            // Falls back to the saved absolute index, clamped to the found range: with 40 matches
            // a saved index of 57 becomes 39, and with no matches it becomes 0.
            var index = windowIndex >= 0
                ? _windowStart + windowIndex
                : Math.Clamp(_listPosition.Index, 0, Math.Max(0, _found - 1));
            // When the remembered row is not in the loaded window, scroll the virtualiser to its
            // index first; then land at the remembered fractional offset.
            if (windowIndex < 0)
            {
                // Virtualize has no scroll-to-item: the script scrolls to the row's place (ItemSize
                // 59 px a row) and waits a frame, so the virtualiser loads the window around it.
                await module.InvokeVoidAsync("scrollToIndex", cancellation, _listElement, index, 59);
                await module.InvokeVoidAsync("afterRender", cancellation);
            }
            if (generation == _queryGeneration
                && navigation == _navigationGeneration
                && ListShown
                && !liveDisposed)
            {
                // The row index is passed relative to the window start, so with the window
                // starting at 200 and the anchor at 203 the script gets 3.
                await module.InvokeVoidAsync("restoreOffset", cancellation, _listElement, _listPosition.Id,
                    index - _windowStart, _listPosition.Offset);
            }
        }
        catch (OperationCanceledException) { }
        catch (JSException) { }
    }

    /// <summary>
    /// Retry reloads the open profile's column and then the loaded window from the catalogue.
    /// </summary>
    private async Task RetryAsync()
    {
        liveError = null;
        try
        {
            if (_profileRow is { } profiledRow)
                await EnsureFullColumnAsync(profiledRow);
            await RefreshCatalogAsync();
        }
        catch (Exception)
        {
            if (!liveDisposed)
                liveError = "Variables could not be refreshed. Please retry.";
        }
    }

    private async Task<IJSObjectReference> GetModuleAsync()
    {
        // The script module is imported once and reused until dispose.
        _jsModule ??= await JS.InvokeAsync<IJSObjectReference>(
            "import", "./_content/ZentaNex.Blazor/js/variablesView.js");
        return _jsModule;
    }

    /// <summary>
    /// Loads the row's full column, then opens its metadata editor. Does nothing when the view
    /// is read-only.
    /// </summary>
    private async Task EnterEdit(VariableRowModel row)
    {
        if (ReadOnly)
            return;

        // Entering edit claims a navigation generation, and the capture, load and opening below
        // all check it.
        var navigation = _navigationGeneration + 1;
        _navigationGeneration = navigation;
        var generation = _queryGeneration;
        await CapturePositionAsync();
        try
        {
            await EnsureFullColumnAsync(row);
            // A newer navigation or a query reset during the load abandons the edit.
            if (navigation != _navigationGeneration
                || generation != _queryGeneration
                || liveDisposed)
            {
                return;
            }
            _editRow = row;
            ReportOpenVariable();
            await NotifySubViewAsync();
            await ReportSubViewAsync();
        }
        catch (Exception)
        {
            if (!liveDisposed && navigation == _navigationGeneration)
                liveError = "The variable could not be loaded for editing. Please retry.";
        }
    }

    /// <summary>
    /// Leaves the editor, synchronising the row from the edited column and restoring the
    /// scroll position.
    /// </summary>
    private async Task OnEditorClosed()
    {
        var row = _editRow;
        // The row's name, label and statistics are rebuilt from the edited column before the list
        // shows it again.
        if (row is { Column: { } column })
        {
            var labels = DataFrameContext.MetadataContext;
            row.Name = column.GetName(labels);
            row.Label = column.GetFirstLabel(labels);
            row.ApplyFullColumn(column, row.LabelSet, labels);
        }

        _navigationGeneration++;
        _editRow = null;
        ReportOpenVariable();
        // The restore is queued only if the list shows now; a profile still open keeps it hidden.
        _restoreScrollPending = ListShown;

        // Reload the window (without resetting the scroll) as the list comes back into view,
        // so it shows the saved metadata.
        _refreshOnReturn = true;
        await NotifySubViewAsync();
        await ReportSubViewAsync();
    }

    /// <summary>
    /// Loads the variable's full column resource (its metadata document: the profile's
    /// Missing values and every property beyond the summary) and its value-label set (the
    /// summary carries only the set's identity). Once per row.
    /// </summary>
    private async Task EnsureFullColumnAsync(VariableRowModel row)
    {
        // Returns at once for a loaded row; exceptions from the fetches pass to the caller.
        if (row.FullLoaded)
            return;

        var metadataContext = DataFrameContext.MetadataContext;
        var org = OrgId;
        var record = RecordId;
        var frame = FrameId;

        var column = await CatalogClient.GetEntityByIdAsync(org, record, row.Id);
        // The scope is checked after every await, since the view may have moved to another frame
        // meanwhile.
        if (liveDisposed || frame != FrameId || record != RecordId || org != OrgId)
            return;

        EntityResponse? valueLabels = null;
        var valueLabelsId = column.GetValueLabelsIdentifier(metadataContext);
        if (valueLabelsId.HasValue)
        {
            valueLabels = (await CatalogClient
                .GetEntitiesByIdsAsync(org, record, [valueLabelsId.Value]))
                .FirstOrDefault();
        }
        if (liveDisposed || frame != FrameId || record != RecordId || org != OrgId)
            return;

        row.ApplyFullColumn(column, valueLabels, metadataContext);

        var valueLabelsByCode = row.LabelSet is not null
            ? await LabelCache.GetLabelsAsync(org, record, row.LabelSet)
            : null;
        var missingValueLabels = await LabelCache.GetMissingValueLabelsAsync(
            org,
            record,
            frame,
            column.GetMissingValuesColumnNames(metadataContext) ?? []);
        if (liveDisposed
            || frame != FrameId
            || record != RecordId
            || org != OrgId)
        {
            return;
        }
        row.ApplyLabels(valueLabelsByCode, missingValueLabels);
    }

    public async ValueTask DisposeAsync()
    {
        // Set first, so any continuation still running stops before touching state.
        liveDisposed = true;
        if (_live is not null)
        {
            _live.Changed -= OnLiveChanged;
            // Clears this view's open item from presence if one was reported.
            if (_reportedOpen is not null) _live.ReportItem(null, null, false);
        }
        _navigationGeneration++;
        // Cancels the list token so searches, detail loads and the mark timer stop.
        _listCancellation.Cancel();
        _listCancellation.Dispose();
        if (_jsModule is not null)
        {
            try { await _jsModule.DisposeAsync(); }
            catch (JSDisconnectedException) { }
        }
    }

    /// <summary>
    /// The page: an error banner, then the editor, the profile or the list (which stays in the
    /// DOM, hidden, while a variable is open so its scroll position survives).
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "vv-view");

        if (liveError is not null)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "role", "alert");
            builder.AddContent(4, liveError);
            builder.AddContent(5, " ");
            builder.OpenComponent<FluentButton>(6);
            builder.AddComponentParameter(7, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, RetryAsync));
            builder.AddComponentParameter(8, "ChildContent", (RenderFragment)(retry => retry.AddContent(9, "Retry")));
            builder.CloseComponent();
            builder.CloseElement();
        }

        if (_editRow is not null)
        {
            // The region key couples scope and row id, so switching variables or scope builds a
            // new editor rather than reusing the previous form.
            builder.OpenComponent<StableRenderRegion>(10);
            builder.AddComponentParameter(11, "Value", _editRow);
            builder.AddComponentParameter(12, "Context", _scope);
            builder.AddComponentParameter(13, "ChildContent", (RenderFragment)(region =>
            {
                region.OpenComponent<VariableMetadataEditor>(14);
                region.AddComponentParameter(15, "Row", _editRow);
                region.AddComponentParameter(16, "DataFrameContext", DataFrameContext);
                region.AddComponentParameter(17, "OrgId", OrgId);
                region.AddComponentParameter(18, "RecordId", RecordId);
                region.AddComponentParameter(19, "Languages", EditorLanguages);
                region.AddComponentParameter(20, "OnClose", EventCallback.Factory.Create(this, OnEditorClosed));
                region.AddComponentReferenceCapture(21, value => editor = (VariableMetadataEditor)value);
                region.CloseComponent();
            }));
            builder.SetKey((_scope, _editRow.Id));
            builder.CloseComponent();
        }
        else if (_profileRow is not null)
        {
            builder.OpenElement(22, "div");
            builder.AddAttribute(23, "class", "vv-editor vv-profile-page");

            builder.OpenElement(24, "div");
            builder.AddAttribute(25, "class", "vv-editor-crumbs");
            builder.OpenComponent<FluentButton>(26);
            builder.AddComponentParameter(27, "Appearance", ButtonAppearance.Primary);
            builder.AddComponentParameter(28, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseProfile));
            builder.AddComponentParameter(29, "ChildContent", (RenderFragment)(back =>
            {
                back.OpenComponent<FluentIcon<RegularIcons.Size16.ArrowLeft>>(30);
                back.AddComponentParameter(31, "Value", new RegularIcons.Size16.ArrowLeft());
                back.AddComponentParameter(32, "Slot", "start");
                back.AddComponentParameter(33, "Color", Color.Neutral);
                back.CloseComponent();
                back.AddMarkupContent(34, " Variables ");
            }));
            builder.CloseComponent();
            builder.AddMarkupContent(35, "<span class=\"vv-editor-crumbs-sep\"></span>");

            builder.OpenElement(36, "div");
            builder.AddAttribute(37, "class", "vv-editor-path");
            builder.OpenComponent<FluentIcon<RegularIcons.Size16.TableSimple>>(38);
            builder.AddComponentParameter(39, "Value", new RegularIcons.Size16.TableSimple());
            builder.AddComponentParameter(40, "Color", Color.Custom);
            builder.AddComponentParameter(41, "CustomColor", "var(--status-success)");
            builder.CloseComponent();
            builder.OpenElement(42, "span");
            builder.AddAttribute(43, "class", "vv-editor-path-file");
            builder.AddContent(44, DataFrameContext.FirstLabel);
            builder.CloseElement();
            builder.AddMarkupContent(45,
                "<span class=\"vv-editor-path-slash\">/</span>"
                + "<span class=\"vv-editor-path-mid\">Variables</span>"
                + "<span class=\"vv-editor-path-slash\">/</span>");
            builder.OpenElement(46, "span");
            builder.AddAttribute(47, "class", "vv-editor-path-var");
            builder.AddAttribute(48, "style", "--measure-color: " + _profileRow.ColorVar + ";");
            builder.AddMarkupContent(49, "<span class=\"vv-type-dot\"></span>");
            builder.OpenElement(50, "span");
            builder.AddAttribute(51, "class", "vv-mono");
            builder.AddContent(52, _profileRow.Name);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();

            builder.AddMarkupContent(53,
                "<span class=\"vv-editor-crumbs-spacer\"></span>"
                + "<span class=\"vv-editor-crumbs-hint\">Variable profile</span>");
            builder.CloseElement();

            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "class", "vv-editor-body");
            builder.OpenElement(56, "div");
            builder.AddAttribute(57, "class", "vv-editor-column");

            builder.OpenElement(58, "div");
            builder.AddAttribute(59, "class", "vv-card vv-preview");
            builder.AddAttribute(60, "style", "--measure-color: " + _profileRow.ColorVar + ";");
            builder.OpenElement(61, "span");
            builder.AddAttribute(62, "class", "vv-type-tile");
            builder.OpenComponent<FluentIcon<Icon>>(63);
            builder.AddComponentParameter(64, "Value", MeasureVisuals.Icon(_profileRow.Measure));
            builder.AddComponentParameter(65, "Width", "16px");
            builder.AddComponentParameter(66, "Color", Color.Custom);
            builder.AddComponentParameter(67, "CustomColor", _profileRow.ColorVar);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(68, "div");
            builder.AddAttribute(69, "class", "vv-preview-main");
            builder.OpenElement(70, "div");
            builder.AddAttribute(71, "class", "vv-preview-name vv-mono");
            builder.AddContent(72, _profileRow.Name);
            builder.CloseElement();
            if (!string.IsNullOrEmpty(_profileRow.Label))
            {
                builder.OpenElement(73, "div");
                builder.AddAttribute(74, "class", "vv-preview-label");
                builder.AddAttribute(75, "title", _profileRow.Label);
                builder.AddContent(76, _profileRow.Label);
                builder.CloseElement();
            }
            builder.OpenElement(77, "div");
            builder.AddAttribute(78, "class", "vv-preview-dist");
            builder.OpenComponent<InlineDistribution>(79);
            builder.AddComponentParameter(80, "Row", _profileRow);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenElement(81, "div");
            builder.AddAttribute(82, "class", "vv-preview-type");
            builder.OpenComponent<TypeTag>(83);
            builder.AddComponentParameter(84, "Measure", _profileRow.Measure);
            builder.CloseComponent();
            builder.CloseElement();

            builder.OpenElement(85, "div");
            builder.AddAttribute(86, "class", "vv-preview-meter");
            builder.OpenComponent<CompletenessMeter>(87);
            builder.AddComponentParameter(88, "Row", _profileRow);
            builder.CloseComponent();
            builder.CloseElement();
            builder.CloseElement();

            builder.OpenComponent<VariableProfile>(89);
            builder.AddComponentParameter(90, "Row", _profileRow);
            builder.AddComponentParameter(91, "ShowEdit", !ReadOnly);
            builder.AddComponentParameter(92, "OnEdit", EventCallback.Factory.Create(this, () => EnterEdit(_profileRow!)));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
        }

        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "class", "vv-browser");
        // The list stays mounted but hidden while a variable is open, so the virtualiser keeps its
        // rows and scroll.
        builder.AddAttribute(95, "hidden", !ListShown);
        if (_exploreOpen)
        {
            builder.OpenComponent<FluentMultiSplitter>(96);
            builder.AddComponentParameter(97, "Orientation", Orientation.Horizontal);
            builder.AddComponentParameter(98, "BarSize", "4");
            builder.AddComponentParameter(99, "Class", "vv-split");
            builder.AddComponentParameter(100, "Style", "flex: 1; min-height: 0; height: 100%;");
            builder.AddComponentParameter(101, "OnResize",
                EventCallback.Factory.Create<FluentMultiSplitterResizeEventArgs>(this, OnExploreResized));
            builder.AddComponentParameter(102, "ChildContent", (RenderFragment)(split =>
            {
                split.OpenComponent<FluentMultiSplitterPane>(103);
                split.AddComponentParameter(104, "Min", "320px");
                split.AddComponentParameter(105, "ChildContent", (RenderFragment)(pane =>
                {
                    pane.OpenElement(106, "div");
                    pane.AddAttribute(107, "class", "vv-main");
                    pane.AddContent(108, ListContent);
                    pane.CloseElement();
                }));
                split.CloseComponent();

                split.OpenComponent<FluentMultiSplitterPane>(109);
                split.AddComponentParameter(110, "Size", _exploreSize);
                split.AddComponentParameter(111, "Min", "300px");
                split.AddComponentParameter(112, "Max", "65%");
                split.AddComponentParameter(113, "ChildContent", (RenderFragment)(pane =>
                {
                    pane.OpenComponent<ExploreRail>(114);
                    pane.AddComponentParameter(115, "DataFrameContext", DataFrameContext);
                    pane.AddComponentParameter(116, "OrgId", OrgId);
                    pane.AddComponentParameter(117, "RecordId", RecordId);
                    pane.AddComponentParameter(118, "Selection", (IReadOnlyList<VariableRowModel>)_selection);
                    pane.AddComponentParameter(119, "OnRemove",
                        EventCallback.Factory.Create<VariableRowModel>(this, RemoveFromSelection));
                    pane.AddComponentParameter(120, "OnReorder",
                        EventCallback.Factory.Create<IReadOnlyList<VariableRowModel>>(this, ReorderSelection));
                    pane.AddComponentParameter(121, "OnClear", EventCallback.Factory.Create(this, ClearSelection));
                    pane.AddComponentParameter(122, "OnClose", EventCallback.Factory.Create(this, CloseExplore));
                    pane.AddComponentParameter(123, "OnOpenProfile",
                        EventCallback.Factory.Create<VariableRowModel>(this, OpenProfile));
                    pane.AddComponentParameter(124, "OnCreateFigure",
                        EventCallback.Factory.Create<ExploreFigureRequest>(this, OnCreateFigure));
                    pane.CloseComponent();
                }));
                split.CloseComponent();
            }));
            builder.CloseComponent();
        }
        else
        {
            builder.OpenElement(125, "div");
            builder.AddAttribute(126, "class", "vv-main");
            builder.AddContent(127, ListContent);
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// The toolbar (search, type pills, sort and the Explore toggle) over the virtualised list.
    /// </summary>
    private RenderFragment ListContent => builder =>
    {
        builder.OpenElement(200, "div");
        builder.AddAttribute(201, "class", "vv-toolbar");

        builder.OpenComponent<FluentTextInput>(202);
        builder.AddComponentParameter(203, "TextInputType", TextInputType.Search);
        builder.AddComponentParameter(204, "Value", _query);
        builder.AddComponentParameter(205, "ValueChanged", EventCallback.Factory.Create<string>(this, OnSearchChanged));
        builder.AddComponentParameter(206, "Immediate", true);
        builder.AddComponentParameter(207, "ImmediateDelay", 300);
        builder.AddComponentParameter(208, "Placeholder", "Search variables…");
        builder.AddComponentParameter(209, "Class", "toolbar-search");
        builder.CloseComponent();

        builder.OpenElement(210, "div");
        builder.AddAttribute(211, "class", "filter-pills");
        foreach (var (group, label) in PillGroups)
        {
            var active = _groupFilter == group;
            builder.OpenComponent<FluentButton>(212);
            builder.AddComponentParameter(213, "Class", "filter-pill " + (active ? "active" : ""));
            builder.AddComponentParameter(214, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => SetGroupFilter(group)));
            builder.AddComponentParameter(215, "ChildContent", (RenderFragment)(pill =>
            {
                pill.AddContent(216, label);
                pill.OpenElement(217, "span");
                pill.AddAttribute(218, "class", "vv-pill-count");
                pill.AddContent(219, StatFormatting.Count(CountFor(group)));
                pill.CloseElement();
            }));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.AddMarkupContent(220, "<div class=\"toolbar-spacer\"></div>");

        builder.OpenElement(221, "div");
        builder.AddAttribute(222, "class", "segmented");
        foreach (var (key, label) in SortSegments)
        {
            var active = _sortKey == key;
            builder.OpenComponent<FluentButton>(223);
            builder.AddComponentParameter(224, "Class", "segment " + (active ? "active" : ""));
            builder.AddComponentParameter(225, "onclick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => SetSort(key)));
            builder.AddComponentParameter(226, "ChildContent", (RenderFragment)(segment => segment.AddContent(227, label)));
            builder.CloseComponent();
        }
        builder.CloseElement();

        builder.OpenComponent<FluentButton>(228);
        builder.AddComponentParameter(229, "Class", "explore-toggle " + (_exploreOpen ? "active" : ""));
        builder.AddComponentParameter(230, "Title", _exploreOpen ? "Hide the Explore rail" : "Show the Explore rail");
        builder.AddComponentParameter(231, "aria-pressed", _exploreOpen ? "true" : "false");
        builder.AddComponentParameter(232, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleExplore));
        builder.AddComponentParameter(233, "ChildContent", (RenderFragment)(toggle =>
        {
            toggle.OpenComponent<FluentIcon<RegularIcons.Size16.PanelRight>>(234);
            toggle.AddComponentParameter(235, "Value", new RegularIcons.Size16.PanelRight());
            toggle.AddComponentParameter(236, "Slot", "start");
            toggle.AddComponentParameter(237, "Color", Color.Neutral);
            toggle.CloseComponent();
            toggle.AddMarkupContent(238, " Explore ");
            if (_selection.Count > 0)
            {
                toggle.OpenElement(239, "span");
                toggle.AddAttribute(240, "class", "vv-explore-badge");
                toggle.AddContent(241, _selection.Count);
                toggle.CloseElement();
            }
        }));
        builder.CloseComponent();

        builder.CloseElement();

        builder.OpenElement(242, "div");
        builder.AddAttribute(243, "class", "vv-list");
        builder.AddElementReferenceCapture(244, value => _listElement = value);

        builder.OpenElement(245, "div");
        builder.AddAttribute(246, "class", "vv-list-header");
        builder.AddMarkupContent(247, "<span></span>");
        builder.OpenElement(248, "span");
        builder.AddAttribute(249, "class", "vv-list-header-variable");
        builder.AddMarkupContent(250, " Variable ");
        if (_selection.Count > 0 && !_exploreOpen)
        {
            builder.OpenElement(251, "button");
            builder.AddAttribute(252, "type", "button");
            builder.AddAttribute(253, "class", "vv-explore-link vv-header-selection");
            builder.AddAttribute(254, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ClearSelection));
            builder.AddMarkupContent(255, "Clear ");
            builder.AddContent(256, _selection.Count);
            builder.AddMarkupContent(257, " selected");
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.AddMarkupContent(258,
            "<span>Type</span><span>Distribution</span><span>Summary</span><span>Valid</span><span></span>");
        builder.CloseElement();

        RenderFragment<VariableRowModel> itemContent = row => item =>
        {
            item.OpenComponent<StableRenderRegion>(259);
            item.AddComponentParameter(260, "Value", row);
            // Context gathers everything the row displays beyond the row object, so the region
            // re-renders the row only when one of these changes.
            item.AddComponentParameter(261, "Context", (
                row.Revision,
                IsSelected(row),
                SelectionFull,
                ReadOnly,
                LivePerson.Key(EditorsOf(row)),
                LivePerson.Key(ReadersOf(row)),
                MarkOf(row)?.Age(DateTime.UtcNow)));
            item.AddComponentParameter(262, "ChildContent", (RenderFragment)(region =>
            {
                region.OpenComponent<VariableRow>(263);
                region.AddComponentParameter(264, "Row", row);
                region.AddComponentParameter(265, "Editors", EditorsOf(row));
                region.AddComponentParameter(266, "Readers", ReadersOf(row));
                region.AddComponentParameter(267, "ChangedBy", MarkOf(row));
                region.AddComponentParameter(268, "OnOpen", EventCallback.Factory.Create(this, () => OpenProfile(row)));
                region.AddComponentParameter(269, "OnEdit", EventCallback.Factory.Create(this, () => EnterEdit(row)));
                region.AddComponentParameter(270, "ShowEdit", !ReadOnly);
                region.AddComponentParameter(271, "Selected", IsSelected(row));
                region.AddComponentParameter(272, "SelectionDisabled", SelectionFull);
                region.AddComponentParameter(273, "OnToggleSelect",
                    EventCallback.Factory.Create(this, () => ToggleSelectionAsync(row)));
                region.SetKey(row.Id);
                region.CloseComponent();
            }));
            item.SetKey(row.Id);
            item.CloseComponent();
        };

        RenderFragment<PlaceholderContext> placeholder = _ => item =>
            item.AddMarkupContent(274, "<div class=\"vv-row-wrap vv-row-placeholder\"></div>");

        builder.OpenComponent<Virtualize<VariableRowModel>>(275);
        builder.AddComponentParameter(276, "ItemsProvider", new ItemsProviderDelegate<VariableRowModel>(LoadRows));
        // Virtualize in ASP.NET Core 10 has no initial index or item comparer: a remounted list
        // starts at its top, and a remembered position is restored after render (OnAfterRenderAsync).
        // The item size should stay in line with the row height in the stylesheet, or scrolling to
        // an index and position restores drift.
        builder.AddComponentParameter(279, "ItemSize", 59f);
        builder.AddComponentParameter(280, "OverscanCount", 6);
        builder.AddComponentParameter(281, "MaxItemCount", 100);
        builder.AddComponentParameter(282, "ItemContent", itemContent);
        builder.AddComponentParameter(283, "Placeholder", placeholder);
        // Keying on scope and query generation remounts the virtualiser for every new query,
        // discarding the previous query's rows and scroll.
        builder.SetKey((_scope, _queryGeneration));
        builder.AddComponentReferenceCapture(284, value => _virtualize = (Virtualize<VariableRowModel>)value);
        builder.CloseComponent();

        // The empty message waits for a first completed search, so it never shows before results
        // have arrived.
        if (_loadedOnce && _found == 0)
        {
            builder.OpenElement(285, "div");
            builder.AddAttribute(286, "class", "vv-empty");
            builder.OpenComponent<FluentIcon<RegularIcons.Size20.Search>>(287);
            builder.AddComponentParameter(288, "Value", new RegularIcons.Size20.Search());
            builder.AddComponentParameter(289, "Width", "28px");
            builder.AddComponentParameter(290, "Color", Color.Neutral);
            builder.CloseComponent();
            builder.AddMarkupContent(291, "<span class=\"vv-empty-text\">No variables match your filters.</span>");
            builder.CloseElement();
        }

        builder.CloseElement();
    };
}
