using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Components.MetadataForms;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using Serilog;

namespace ZentaNex.Blazor.Components.Variables;

/// <summary>
/// The editor for one variable: its description, its storage details, and
/// both value label sets.
/// </summary>
/// <remarks>
/// Every edit persists as it is made. There is no Save step.
/// </remarks>
public partial class VariableMetadataEditor : ComponentBase
{
    private const int MaxValuesToSeed = 10;
    private const int MaxSetsToResolve = 100;

    private MetadataForm? form;

    [Parameter] public required VariableRowModel Row { get; set; }
    [Parameter] public required DataFrameContext DataFrameContext { get; set; }

    /// <summary>The appraisal view's shared collaboration handle.</summary>
    [CascadingParameter(Name = "LivePresence")]
    public ILivePresence? Live { get; set; }

    [Parameter] public Guid OrgId { get; set; }
    [Parameter] public Guid RecordId { get; set; }
    [Parameter] public required List<string> Languages { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }

    [Inject] public required ICatalogClient CatalogClient { get; set; }
    [Inject] public required ValueLabelCache LabelCache { get; set; }
    [Inject] public required IValueLabelSetHost SetHost { get; set; }
    [Inject] public required EditService EditService { get; set; }
    [Inject] public required IEditMetadataPropertyService Edits { get; set; }
    [Inject] public IDialogService? DialogService { get; set; }
    [Inject] public Services.IToastService? ToastService { get; set; }
    [Inject] public required IJSRuntime JS { get; set; }

    /// <summary>
    /// The set actions stay disabled while the set context is loading or
    /// while a set is being created.
    /// </summary>
    private bool ActionsDisabled => _loading || _pendingAction is not null;

    /// <summary>
    /// Applies another collaborator's change to this variable's open
    /// description form.
    /// </summary>
    public async Task ApplyRemoteAsync(CatalogRecordChangeEvent change)
    {
        // Events for other entities, or those arriving before the form has rendered, are ignored.
        if (form is null || change.EntityId != Column.Id)
        {
            return;
        }

        // The author is looked up only when the event names one. An unknown or absent author falls
        // back to Guid.Empty and a generic name, so the form can still attribute the change.
        var author = change.ChangedByUserId is { } changedBy
            ? Live?.Person(changedBy)
            : null;
        var authorId = author?.UserId ?? Guid.Empty;
        var authorName = author?.Name ?? "A collaborator";

        // A property change is applied only when the merge accepts it for this entity version. An
        // event older than what the form already holds must not overwrite newer text.
        if (change.Property is { } property &&
            MetadataEventMerge.Accept(Column, property.Value.Uri, change.EntityVersion))
        {
            await form.ApplyRemoteChangeAsync(property, authorId, authorName);
        }

        // Removals are checked one predicate at a time, so some can be applied while others are
        // rejected. A null list counts as no removals.
        foreach (var predicate in change.RemovedPredicates ?? [])
        {
            if (MetadataEventMerge.Accept(Column, predicate, change.EntityVersion))
            {
                await form.ApplyRemoteRemovalAsync(
                    predicate, authorId, authorName);
            }
        }

        if (change.EntityVersion is { } version)
        {
            // Math.Max keeps the local version from moving backwards when change events arrive out
            // of order. An older event never lowers a version that a newer one has already raised.
            Column.Version = Math.Max(Column.Version, version);
        }
    }

    private MetadataContext Context => DataFrameContext.MetadataContext;

    private Guid FrameId => DataFrameContext.Frame.Id;

    private EntityResponse Column =>
        Row.Column ??
        throw new InvalidOperationException("The variable's full column entity has not been loaded.");

    private string CurrentName => Column.GetName(Context);

    private string StorageType => Column.GetDataType(Context).ToString();

    /// <summary>
    /// The first configured language is primary. With no languages configured it falls back to
    /// "en".
    /// </summary>
    private string PrimaryLanguage => Languages is { Count: > 0 } ? Languages[0] : "en";

    /// <summary>The value label set on the column itself.</summary>
    private EntityResponse? ValueSet => Row.LabelSet;

    /// <summary>The paired missing-value flag column, when the variable has one.</summary>
    private EntityResponse? _flagColumn;

    private bool HasFlagColumn => _flagColumn is not null;

    /// <summary>The value label set on the paired flag column.</summary>
    private EntityResponse? _missingSet;

    private IReadOnlyDictionary<Guid, int>? _usage;

    private bool IsNumeric => MeasureTaxonomy.IsNumeric(Row.Measure);

    private IReadOnlyList<CategoryStatistic> ValidCategories =>
        Row.Stats?.ValidCategoryStatistics ?? [];

    private IReadOnlyDictionary<string, long> ValidRecordCounts =>
        RecordCounts(ValidCategories);

    private IReadOnlyDictionary<string, long> MissingRecordCounts =>
        RecordCounts(Row.InvalidCategories);

    /// <summary>
    /// The number of records for each notation, keyed by notation.
    /// </summary>
    private static IReadOnlyDictionary<string, long> RecordCounts(
        IEnumerable<CategoryStatistic> categories)
    {
        var counts = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var category in categories)
        {
            // Keys are compared ordinally, so notations differing only in case stay separate. If a
            // notation repeats, its last frequency wins.
            counts[category.Notation] = (long)category.Frequency;
        }

        return counts;
    }

    /// <summary>
    /// The valid values actually present in the data, most frequent first.
    /// </summary>
    private IReadOnlyList<CategoryStatistic> DataValues =>
        ValidCategories.OrderByDescending(category => category.Frequency).ToList();

    /// <summary>
    /// Distinct value counts stay far above <see cref="MaxValuesToSeed"/>
    /// for continuous variables. They describe a distribution, not a
    /// coding scheme that can be seeded wholesale.
    /// </summary>
    private bool CanSeedFromData => ValidCategories.Count is > 0 and
        <= MaxValuesToSeed;

    private IReadOnlyList<(string Notation, long Frequency)> UnlabeledValues =>
        ValueSet is null
            ? Array.Empty<(string, long)>()
            : ValueLabelSets.Unlabeled(ValueSet, ValidCategories);

    private IReadOnlyList<(string Notation, long Frequency)> UnlabeledMissing =>
        _missingSet is null
            ? Array.Empty<(string, long)>()
            : ValueLabelSets.Unlabeled(_missingSet, Row.InvalidCategories);

    private int ValueLabelCount => ValueSet is null
        ? 0
        : ValueLabelSets.Count(ValueSet, Context);

    private int MissingLabelCount => _missingSet is null
        ? 0
        : ValueLabelSets.Count(_missingSet, Context);

    /// <summary>
    /// How many other columns in this frame use the set, or -1 while that
    /// is not known.
    /// </summary>
    private int OtherUsers(EntityResponse? set) => set is not null && _usage is not null
        ? Math.Max(0, _usage.GetValueOrDefault(set.Id) - 1)
        : -1;

    private string DistinctText =>
        Row.ValueLabelsByNotation is { Count: > 0 } resolved
            ? StatFormatting.Count(resolved.Count)
            : Row.Stats?.ValidCategoryStatistics is { Count: > 0 } valid
                ? StatFormatting.Count(valid.Count)
                : "–";

    private string ValidNText => Row.ValidCount is long validCount
        ? StatFormatting.Count(validCount)
        : "–";

    private string? _loadError;
    private string? _actionError;
    private string? _pendingAction;
    private Guid _loadedFor;
    private bool _loading;
    private bool _valuesUnlocked;
    private bool _missingUnlocked;

    protected override async Task OnParametersSetAsync()
    {
        // Blazor calls this on every parameter update. State is reset and reloaded only when the
        // editor switches to a different row, so re-renders of the same row keep unlocks and
        // errors.
        if (_loadedFor == Row.Id)
        {
            return;
        }

        _loadedFor = Row.Id;
        _flagColumn = null;
        _missingSet = null;
        _usage = null;
        _addedSets.Clear();
        _valuesUnlocked = false;
        _missingUnlocked = false;
        _loadError = null;
        _actionError = null;
        _pendingAction = null;
        await LoadSetContextAsync();
    }

    /// <summary>
    /// Everything the set cards need that the appraisal grid did not load:
    /// the paired flag column with its set, and how many columns in this
    /// frame use each set.
    /// </summary>
    private async Task LoadSetContextAsync()
    {
        var rowId = Row.Id;
        _loading = true;
        try
        {
            // Usage is a whole-frame statistic, so it loads alongside the
            // flag-column resolution rather than one query per card.
            var usageTask = LabelCache.GetSetUsageAsync(
                OrgId, RecordId, FrameId);

            var (flagColumn, missingSet) = await ResolveFlagColumnAsync();
            var usage = await usageTask;

            // The row ID was captured before the awaits. If it no longer matches, the results
            // belong to the previous variable and are dropped.
            if (Row.Id != rowId)
            {
                // The editor was reopened on another variable while this
                // loaded; those results must not land on it.
                return;
            }

            _flagColumn = flagColumn;
            _missingSet = missingSet;
            _usage = usage;
        }
        catch (Exception ex)
        {
            Log.Warning(
                ex,
                "Could not load value label context for variable {VariableId}",
                rowId);
            // An error from a superseded load is logged but not shown on the new row.
            if (Row.Id == rowId)
            {
                _loadError = "The value label sets could not be fully loaded. Editing them is unavailable until you reopen this variable.";
            }
        }
        finally
        {
            // The loading flag is cleared only for the row that started the load. A load for a
            // newer row owns the flag and clears it itself.
            if (Row.Id == rowId)
            {
                _loading = false;
            }
        }
    }

    /// <summary>
    /// The paired missing-value flag column and the set its Value Labels
    /// Id points to. The flag column is looked up by name in the frame
    /// context first, then through the cache's flag-column index.
    /// </summary>
    private async Task<(EntityResponse? FlagColumn, EntityResponse? MissingSet)>
        ResolveFlagColumnAsync()
    {
        var flagNames = Column.GetMissingValuesColumnNames(Context) ?? [];
        if (flagNames.Count == 0)
        {
            return (null, null);
        }

        EntityResponse? flagColumn = null;
        // The first listed flag name that the frame context resolves wins. Later names are not
        // tried.
        foreach (var name in flagNames)
        {
            flagColumn = DataFrameContext.GetColumnByName(name);
            if (flagColumn is not null)
            {
                break;
            }
        }

        // Only when no name resolves locally is the cache's flag-column index consulted. The
        // entity is then fetched by its ID. Again, the first name found wins.
        if (flagColumn is null)
        {
            var resolved = await LabelCache.GetFlagColumnsAsync(
                OrgId, RecordId, FrameId);
            foreach (var name in flagNames)
            {
                if (resolved.TryGetValue(
                    name, out var info))
                {
                    flagColumn = await CatalogClient.GetEntityByIdAsync(
                        OrgId, RecordId, info.ColumnId);
                    break;
                }
            }
        }

        // A variable whose flag names match no column is treated as having no flag column. The
        // missing-values section is then hidden.
        if (flagColumn is null)
        {
            return (null, null);
        }

        EntityResponse? missingSet = null;
        if (flagColumn.GetValueLabelsIdentifier(Context) is { } setId)
        {
            missingSet = await ResolveSetAsync(setId);
        }

        return (flagColumn, missingSet);
    }

    /// <summary>
    /// Resolves a set by its ID: from the sets added this session, then
    /// from the frame context, and otherwise by fetching it from the catalog.
    /// </summary>
    private async Task<EntityResponse?> ResolveSetAsync(Guid setId)
    {
        // This order matters: sets added this session are checked first because the frame context
        // does not list them. The catalog is only called when neither local source has the set.
        return
            // A set added in this session is not in the frame context yet;
            // see _addedSets.
            _addedSets.FirstOrDefault(added => added.Id == setId) ??
            DataFrameContext.GetValueLabelsById(setId) ??
            (await CatalogClient.GetEntitiesByIdsAsync(
                OrgId, RecordId, [setId])).FirstOrDefault();
    }

    /// <summary>
    /// A description-panel edit has been saved; re-render so the section
    /// counts follow it.
    /// </summary>
    private void OnPropertyEdited() => StateHasChanged();

    /// <summary>
    /// Scrolls the named section into view.
    /// </summary>
    private async Task ScrollTo(string sectionId)
    {
        try
        {
            _jsModule ??= await JS.InvokeAsync<IJSObjectReference>(
                "import", "./_content/ZentaNex.Blazor/js/variablesView.js");
            await _jsModule.InvokeVoidAsync("scrollToSection", sectionId);
        }
        catch (JSException ex)
        {
            // Scrolling is an affordance; the section is on screen either way.
            Log.Debug(
                ex,
                "Could not scroll to section {SectionId}",
                sectionId);
        }
    }

    private IJSObjectReference? _jsModule;

    /// <summary>Which of the column's two label sets a card or action edits.</summary>
    private enum SetRole
    {
        Values,
        MissingValues
    }

    /// <summary>
    /// Value label sets added to the frame this session. The frame context
    /// is built when the record loads, so it does not list them yet.
    /// </summary>
    private readonly List<EntityResponse> _addedSets = [];

    private void OnSetItemsChanged(SetRole role)
    {
        var set = SetFor(role);
        if (set is null)
        {
            return;
        }

        var items = ValueLabelEditHelpers.GetOrCreateValuesProperty(set);
        PersistProperty(set, items, () => { });
        // The cache entry is dropped after the edit, so later label lookups read the edited items.
        LabelCache.Invalidate(set.Id);
        StateHasChanged();
    }

    /// <summary>
    /// Adds a label for a value in the data that the set does not have,
    /// keeping the set ordered by its notation type.
    /// </summary>
    private void AddUnlabeled(SetRole role, string notation)
    {
        var set = SetFor(role);
        if (set is null)
        {
            return;
        }

        var items = ValueLabelEditHelpers.GetOrCreateValuesProperty(set);
        items.Values ??= [];
        // A notation that is already labelled is left alone, so a repeated click never adds a
        // duplicate item.
        if (items.Values.Any(item => ValueLabelEditHelpers.GetNotation(item) == notation))
        {
            return;
        }

        // The insert runs inside the edit command, so the change is recorded and saved as one
        // edit. It is not applied to the items beforehand.
        PersistProperty(set, items, () =>
            ValueLabelSets.InsertInOrder(items, NewItem(notation, set)));
        LabelCache.Invalidate(set.Id);
    }

    private void SortByValue(SetRole role)
    {
        var set = SetFor(role);
        if (set is null)
        {
            return;
        }

        var items = ValueLabelEditHelpers.GetOrCreateValuesProperty(set);
        PersistProperty(set, items, () => ValueLabelSets.SortByNotation(items));
        LabelCache.Invalidate(set.Id);
    }

    private InlineEntity NewItem(string notation, EntityResponse set)
    {
        var item = ValueLabelEditHelpers.CreateValueLabel(
            notation, ValueLabelEditHelpers.GetNotationType(set));
        var label = item.Properties.Select(property => property.Value)
            .OfType<PropertyLangStringCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#label");
        if (label is not null)
        {
            // The label starts empty in the primary language.
            label.Values = new Dictionary<string, string>
            {
                [PrimaryLanguage] = string.Empty
            };
        }

        return item;
    }

    private void PersistProperty(
        EntityResponse entity,
        MetapropertyBase property,
        Action apply)
    {
        _actionError = null;
        var command = Edits.EditPropertyValue(entity, property, apply);
        EditService.Execute(command);
        if (command is ISavableEditCommand { SaveCompletion: { } save })
        {
            // The save is watched without being awaited, so the UI stays responsive. A failure
            // surfaces later through _actionError.
            _ = WatchSaveAsync(save);
        }
    }

    private async Task WatchSaveAsync(Task save)
    {
        try
        {
            await save;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save value labels for variable {VariableId}", Row.Id);
            // A conflict needs a reload rather than a retry, so it gets its own message.
            _actionError = Edits is IMetadataEditRecovery recovery &&
                recovery.IsConflict(ex)
                ? "The value labels were not saved because they changed on the server. Reopen this variable to load the current labels."
                : "The value labels could not be saved. Try the edit again.";
            // The failure can be observed after the originating event has finished. The re-render
            // is therefore marshalled back through InvokeAsync.
            await InvokeAsync(StateHasChanged);
        }
    }

    /// <summary>
    /// Creates a set labelled with the values found in the data, in
    /// notation order.
    /// </summary>
    private Task CreateFromDataAsync(SetRole role)
    {
        var notations = role == SetRole.Values
            ? ValidCategories
                .OrderBy(category => category.Notation, ValueLabelSets.NotationOrder)
                .Select(category => category.Notation)
            : Row.InvalidCategories
                .OrderBy(category => category.Notation, ValueLabelSets.NotationOrder)
                .Select(category => category.Notation);
        return CreateSetAsync(role, notations);
    }

    private Task CreateEmptyAsync(SetRole role) =>
        CreateSetAsync(role, Array.Empty<string>());

    private async Task CreateSetAsync(SetRole role, IEnumerable<string> notations)
    {
        // The first label names the set. A variable with a blank label falls back to its name.
        var label = Column.GetFirstLabel(Context, "");
        var ownerName = string.IsNullOrWhiteSpace(label) ? CurrentName : label;
        // For example, a variable labelled "Age group" yields "Age group" and "Age group missing
        // values".
        var setName = role == SetRole.Values ? ownerName : ownerName + " missing values";

        // A missing-value set notates the flag column, which shares the
        // variable's storage type in practice but is not guaranteed to.
        var owningColumn = role == SetRole.Values ? Column : _flagColumn ?? Column;
        var set = ValueLabelSets.Create(
            setName,
            PrimaryLanguage,
            owningColumn.GetDataType(Context),
            notations);

        await AddAndAssignAsync(role, set);
    }

    /// <summary>Opens the picker over existing value label sets.</summary>
    private async Task ChangeSetAsync(SetRole role)
    {
        // Without a dialog service, the picker cannot open and the action does nothing.
        if (DialogService is null)
        {
            return;
        }

        var current = SetFor(role);
        var records = role == SetRole.Values
            ? ValidRecordCounts
            : MissingRecordCounts;
        var model = new ValueLabelSetPickerDialog.Model
        {
            VariableName = CurrentName,
            ScopeName = SetHost.ScopeName,
            Candidates = LoadCandidatesAsync(),
            DataNotations = records.Keys.ToList(),
            RecordCounts = records,
            CurrentSetId = current?.Id,
            AccentColor = role == SetRole.Values ? Row.ColorVar : null,
        };

        var dialogResult = await DialogService.ShowDialogAsync<ValueLabelSetPickerDialog>(
            new DialogOptions
            {
                Class = "lib-dialog",
                Modal = true,
                Width = "900px",
                Parameters = { ["Content"] = model }
            });
        // Cancelling the dialog, or closing it without a result, leaves the assignment unchanged.
        if (dialogResult.Cancelled)
        {
            return;
        }

        var result = dialogResult.GetValue<ValueLabelSetPickerDialog.Result>();
        if (result is null)
        {
            return;
        }

        // Copying applies both when the user asks for a copy and for any Library set.
        if (result.Copy || result.IsLibrary)
        {
            // A Library definition is never assigned directly: the column
            // gets its own copy, so editing it relabels nothing else.
            var copy = ValueLabelSets.Copy(
                result.Set,
                CopyName(result.Set),
                PrimaryLanguage,
                result.Set.GetValueLabelLookup(Context),
                Context);
            await AddAndAssignAsync(role, copy);
        }
        else
        {
            await AssignAsync(role, result.Set);
        }
    }

    /// <summary>
    /// Lists the picker's candidates; a failure is logged and passed on to
    /// the dialog.
    /// </summary>
    private async Task<ValueLabelSetPickerDialog.CandidateList> LoadCandidatesAsync()
    {
        try
        {
            return await BuildCandidatesAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not list value label sets for frame {FrameId}", FrameId);
            throw;
        }
    }

    private async Task<ValueLabelSetPickerDialog.CandidateList> BuildCandidatesAsync()
    {
        // Sets the frame context holds, plus the ones added this session.
        var frameSets = DataFrameContext.ValueLabels
            .Concat(
                _addedSets.Where(added =>
                    DataFrameContext.GetValueLabelsById(added.Id) is null))
            .ToList();
        // Further sets the frame lists or its columns use, most used first,
        // are fetched from the catalog up to MaxSetsToResolve.
        var usage = _usage ?? new Dictionary<Guid, int>();
        var held = frameSets.Select(set => set.Id).ToHashSet();
        // Any ID the frame already holds is excluded. The rest are deduplicated and ordered by
        // usage, so if the list is truncated, the least used sets are the ones dropped.
        var elsewhere = FrameSetIds()
            .Concat(usage.Keys)
            .Where(id => !held.Contains(id))
            .Distinct()
            .OrderByDescending(id => usage.GetValueOrDefault(id))
            .ToList();
        // For example, 130 further IDs fetch 100 sets and report 30 as omitted. With 100 or fewer
        // IDs, omitted is 0.
        var omitted = Math.Max(0, elsewhere.Count - MaxSetsToResolve);
        // When there are no further IDs, no catalog call is made.
        if (elsewhere.Count > 0)
        {
            var resolved = await CatalogClient.GetEntitiesByIdsAsync(
                OrgId, RecordId, elsewhere.Take(MaxSetsToResolve).ToList());
            // Only value label sets: the IDs can point at other kinds of
            // entity as well.
            frameSets.AddRange(resolved.Where(set =>
                set.ShapeUri == "https://datadocumentation.org/ns/datadoc#ValueLabels"));
        }

        // Prefetching all sets first lets the per-set label lookups below be served from the
        // cache.
        await LabelCache.PrefetchAsync(OrgId, RecordId, frameSets);

        var candidates = new List<ValueLabelSetPickerDialog.ValueLabelSetCandidate>();
        foreach (var set in frameSets)
        {
            // A set whose labels cannot be resolved still appears, with an empty lookup.
            var labels = await LabelCache.GetLabelsAsync(OrgId, RecordId, set)
                ?? new Dictionary<string, string>();
            candidates.Add(new(
                set,
                false,
                usage.GetValueOrDefault(set.Id),
                labels));
        }

        // Library sets follow the frame's own.
        foreach (var set in SetHost.GetLibrarySets())
        {
            // Library sets carry no frame usage, so their count is 0.
            candidates.Add(new(
                set,
                true,
                0,
                set.GetValueLabelLookup(Context)));
        }

        return new(candidates, omitted);
    }

    /// <summary>
    /// The IDs of the sets listed in the frame's own value-labels collection.
    /// </summary>
    private IEnumerable<Guid> FrameSetIds() =>
        DataFrameContext.Frame.Properties
            .Select(property => property.Value)
            .OfType<PropertyEntityReferenceCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#valueLabels")
            ?.Values
            ?.Where(reference => reference.Value.HasValue)
            .Select(reference => reference.Value!.Value)
        ?? Array.Empty<Guid>();

    /// <summary>
    /// Replaces the set with a copy that belongs to this variable alone.
    /// </summary>
    private async Task MakeCopyAsync(SetRole role)
    {
        var source = SetFor(role);
        if (source is null)
        {
            return;
        }

        // A set without editable items has no labels of its own to copy, so
        // the labels resolved for this variable, or from the cache, go in.
        var labels = ValueLabelSets.HasEditableItems(source)
            ? null
            : (role == SetRole.Values
                ? Row.ValueLabelsByNotation
                : Row.MissingValueLabelsByNotation)
              ?? await LabelCache.GetLabelsAsync(OrgId, RecordId, source);
        var copy = ValueLabelSets.Copy(
            source,
            CopyName(source),
            PrimaryLanguage,
            labels,
            Context);
        await AddAndAssignAsync(role, copy);
    }

    private string CopyName(EntityResponse source) =>
        ValueLabelSets.DisplayName(source, Context) + " (" + CurrentName + ")";

    private Task RemoveSetAsync(SetRole role) => AssignAsync(role, null);

    private async Task SaveToLibraryAsync(SetRole role)
    {
        var set = SetFor(role);
        if (set is null)
        {
            return;
        }

        try
        {
            await SetHost.SaveToLibraryAsync(set);
            ToastService?.ShowSuccess(
                "Saved \"" + ValueLabelSets.DisplayName(set, Context) + "\" to the Library");
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not save value label set {SetId} to the library", set.Id);
            _actionError = "The set could not be saved to the Library.";
        }
    }

    private async Task OpenInLibraryAsync(SetRole role)
    {
        var set = SetFor(role);
        if (set is not null)
        {
            await SetHost.OpenInLibraryAsync(set.Id);
        }
    }

    /// <summary>
    /// Adds the set to the frame through the host, then assigns it to the
    /// column.
    /// </summary>
    private async Task AddAndAssignAsync(SetRole role, EntityResponse set)
    {
        // One set is created at a time.
        if (_pendingAction is not null)
        {
            return;
        }

        var rowId = Row.Id;
        _actionError = null;
        _pendingAction = "Creating the value label set…";

        try
        {
            var added = await SetHost.AddSetAsync(OrgId, RecordId, DataFrameContext, set);
            // If the user moved to another variable meanwhile, the new set stays added to the
            // frame. It is not assigned to the wrong column.
            if (Row.Id != rowId)
            {
                return;
            }

            // The added set is recorded before it is assigned, so ResolveSetAsync and the picker
            // can find it before the frame context knows it.
            _addedSets.Add(added);
            await AssignAsync(role, added);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not add a value label set to frame {FrameId}", FrameId);
            if (Row.Id == rowId)
            {
                _actionError = "The value label set could not be created.";
            }
        }
        finally
        {
            if (Row.Id == rowId)
            {
                _pendingAction = null;
                StateHasChanged();
            }
        }
    }

    /// <summary>
    /// Sets or clears the Value Labels Id on the column, creating the
    /// reference if there is none.
    /// </summary>
    private async Task AssignAsync(SetRole role, EntityResponse? set)
    {
        // A missing-value assignment needs the flag column. Without one, nothing is changed.
        var column = role == SetRole.Values ? Column : _flagColumn;
        if (column is null)
        {
            return;
        }

        var identifier = column.Properties
            .Select(property => property.Value)
            .OfType<PropertyEntityReference>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#valueLabelsIdentifier");
        // A column with no reference property yet gets one. The edit command then always has a
        // property to change.
        if (identifier is null)
        {
            identifier = new PropertyEntityReference("https://datadocumentation.org/ns/datadoc#valueLabelsIdentifier");
            column.Properties.Add(new EntityProperty
            {
                Etag = string.Empty,
                UserEditable = true,
                Value = identifier,
            });
        }

        var target = identifier;
        // The old ID is captured before the edit runs, because the usage move below needs both the
        // old and the new set.
        var previous = target.Value;
        PersistProperty(column, target, () =>
        {
            target.Value = set?.Id;
            // The shape is cleared together with the ID, so a removed reference points at nothing.
            target.ShapeUri = set is null
                ? null
                : "https://datadocumentation.org/ns/datadoc#ValueLabels";
        });

        if (role == SetRole.Values)
        {
            Row.ReplaceLabelSet(set);
            // A newly assigned set starts locked again.
            _valuesUnlocked = false;
        }
        else
        {
            _missingSet = set;
            _missingUnlocked = false;
        }

        if (set is not null)
        {
            // Labels for the assigned set must not resolve from a stale
            // cache entry.
            LabelCache.Invalidate(set.Id);
        }

        // Move the usage count to the newly assigned set; when there is no
        // cached usage to move, read it again.
        _usage = LabelCache.MoveSetUsage(FrameId, previous, set?.Id);
        StateHasChanged();

        if (_usage is null)
        {
            try
            {
                _usage = await LabelCache.GetSetUsageAsync(OrgId, RecordId, FrameId);
            }
            catch (Exception ex)
            {
                // A failed refresh leaves usage unknown, so the other-users count shows -1 rather
                // than failing the assignment.
                Log.Warning(ex, "Could not refresh value label set usage for frame {FrameId}", FrameId);
            }

            StateHasChanged();
        }
    }

    /// <summary>The set a role edits: the column's, or the flag column's missing-value set.</summary>
    private EntityResponse? SetFor(SetRole role) => role == SetRole.Values ? ValueSet : _missingSet;

    /// <summary>
    /// Closes the editor, first refreshing the row's resolved labels from
    /// the sets it edited.
    /// </summary>
    public async Task CloseAsync()
    {
        // Both sets are invalidated before their labels are read, so the row receives labels that
        // reflect this session's edits rather than cached ones.
        if (ValueSet is not null)
        {
            LabelCache.Invalidate(ValueSet.Id);
        }

        if (_missingSet is not null)
        {
            LabelCache.Invalidate(_missingSet.Id);
        }

        // New edits should not stay invisible until the next catalog reload.
        try
        {
            var valueLabels = ValueSet is null
                ? null
                : await LabelCache.GetLabelsAsync(OrgId, RecordId, ValueSet);
            var missingLabels = _missingSet is null
                ? null
                : await LabelCache.GetLabelsAsync(OrgId, RecordId, _missingSet);
            Row.ApplyLabels(valueLabels, missingLabels);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not refresh value labels for variable {VariableId}", Row.Id);
        }

        await OnClose.InvokeAsync();
    }
}
