using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BlazorDatasheet.Core.Data;
using BlazorDatasheet.Core.Util;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Components.Dialogs;
using ZentaNex.Blazor.Components.Tabs.Edit;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Components.Wizard;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using Serilog;

namespace ZentaNex.Blazor.Components.MetadataForms;

public partial class MetadataForm : ComponentBase, IDisposable
{
    private ILivePresence? _live;
    private string? _editingUri;
    private bool _wasReadOnly;
    private string? _lastRequestedPropertyUri;
    private string? _requestedFieldUri;

    private Guid _lastEntityId;
    private Task? _relativeTimeTask;
    private bool _disposed;
    private bool _needsAuthentication;
    private string? _recoveryError;
    private Guid _restoredEntityId;
    public const string RequiredFieldsTopic = "Required fields";

    [Inject] public required EditService EditService { get; set; }
    [Inject] public required MetadataContext MetadataContext { get; set; }
    [Inject] public required IEditMetadataPropertyService EditMetadataPropertyService { get; set; }
    [Inject] public IDialogService? DialogService { get; set; }
    [Inject] public ZentaNex.Blazor.Services.IToastService? ToastService { get; set; }

    [Parameter] public CatalogRecord? CatalogRecord { get; set; }
    [Parameter] public required EntityResponse Entity { get; set; }
    [Parameter] public bool IsAlwaysFullWidth { get; set; }
    [Parameter] public required List<string> ConfiguredLanguages { get; set; }
    [Parameter] public string? SelectedTopic { get; set; }
    [Parameter] public string? RequestedPropertyUri { get; set; }
    [Parameter] public EventCallback<string?> TopicRequested { get; set; }
    [Parameter] public EventCallback PropertyEdited { get; set; }
    [Parameter] public EventCallback PropertySaved { get; set; }
    [Parameter] public EventCallback<HashSet<string>> RemoteChangedUrisChanged { get; set; }
    [Parameter] public EventCallback<UnsavedFieldText> UnsavedTextKept { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    [CascadingParameter(Name = "MetadataReadOnly")] public bool InheritedReadOnly { get; set; }
    [CascadingParameter(Name = "LivePresence")] public ILivePresence? Live { get; set; }
    private bool IsReadOnly => ReadOnly || InheritedReadOnly;

    private string? ReadOnlyPlaceholder => IsReadOnly ? "Not set" : null;

    private string ContainerCssClass => (Embedded ? "metaform-embedded" : "metaform-col")
        + (IsReadOnly ? " metaform-view-only" : string.Empty);

    /// <summary>
    /// True when the form is rendered as a small block inside another editor.
    /// </summary>
    [Parameter] public bool Embedded { get; set; }

    [Parameter] public IEditMetadataPropertyService? EditServiceOverride { get; set; }
    private IEditMetadataPropertyService Edits
        => EditServiceOverride ?? EditMetadataPropertyService;

    /// <summary>
    /// Optional override for the edit-history sink.
    /// </summary>
    [Parameter] public EditService? EditHistoryOverride { get; set; }
    private EditService History => EditHistoryOverride ?? EditService;

    private IReadOnlyList<LevelOfMeasurement> LevelOfMeasurementOptions
    {
        get
        {
            // Only data columns have their levels narrowed by the derived measure. Other shapes
            // offer every level.
            if (Entity.ShapeUri != "https://datadocumentation.org/ns/datadoc#DataColumn")
            {
                return Enum.GetValues<LevelOfMeasurement>();
            }

            var measure = MeasureTaxonomy.Derive(Entity, MetadataContext);

            if (MeasureTaxonomy.IsCategorical(measure))
            {
                return
                [
                    LevelOfMeasurement.Nominal,
                    LevelOfMeasurement.Ordinal,
                ];
            }

            if (MeasureTaxonomy.IsNumeric(measure))
            {
                return
                [
                    LevelOfMeasurement.Interval,
                    LevelOfMeasurement.Ratio,
                ];
            }

            // A data column whose measure is neither categorical nor numeric offers no level.
            return [];
        }
    }

    private bool IsDataColumnName(MetapropertyBase property)
        => Entity.ShapeUri == "https://datadocumentation.org/ns/datadoc#DataColumn"
            && property.Uri == "https://datadocumentation.org/ns/datadoc#name";

    // Read-only facts on a distribution tab.
    private bool IsFileFact(MetapropertyBase property)
        => Entity.ShapeUri == "http://www.w3.org/ns/dcat#Distribution"
            && property.Uri is "https://datadocumentation.org/ns/datadoc#fileType"
                or "https://datadocumentation.org/ns/datadoc#fileSize"
                or "https://datadocumentation.org/ns/datadoc#uploadedAt";

    private static string FileFactText(MetapropertyBase property)
    {
        if (property is PropertyInt64 { Value: { } size })
        {
            return StatFormatting.Bytes(size);
        }

        // Falls back to the raw text when the timestamp does not parse. A value without an offset
        // is read as UTC.
        if (property is PropertyIso8601 { Value.OriginalString: { Length: > 0 } value })
        {
            return DateTimeOffset.TryParse(
                value,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal,
                out var moment)
                    ? moment.ToLocalTime().ToString("g")
                    : value;
        }

        return MetadataValueSummary.Text(property, fullWidth: false);
    }

    public int MdSize
    {
        get
        {
            if (IsAlwaysFullWidth)
                return 12;

            return 6;
        }
    }

    /// <summary>
    /// With several languages configured, the input takes half the width.
    /// </summary>
    public int MdSizeForMultilingual =>
        ConfiguredLanguages.Count > 1 ? 6 : 12;

    /// <summary>
    /// An empty or null language list counts as defaulting.
    /// </summary>
    private static bool DefaultsToFileLanguages(PropertyStringCollection property)
        => property.Uri == "http://purl.org/dc/terms/language"
            && (property.Values is null || property.Values.Count == 0);

    protected override async Task OnParametersSetAsync()
    {
        // Runs once per entity id. The id is recorded before the await, so a second parameter set
        // during the restore does not start another restore for the same entity.
        if (_restoredEntityId == Entity.Id
            || this.Edits is not IMetadataEditRecovery recovery)
        {
            return;
        }

        var entity = Entity;
        _restoredEntityId = entity.Id;

        try
        {
            var drafts = await recovery.RestoreDraftAsync(entity);

            // The restore is awaited, so the form may have been disposed or switched to another
            // entity meanwhile. Drafts for a stale entity must not be written into the current
            // one.
            if (_disposed || Entity.Id != entity.Id)
            {
                return;
            }

            foreach (var draft in drafts)
            {
                var property = entity.Properties
                    .FirstOrDefault(p => p.Value.Uri == draft.Value.Uri);

                // Drafts for properties that are missing or no longer user-editable are dropped.
                if (property is not { UserEditable: true })
                {
                    continue;
                }

                // Copies the server value and etag before the draft overwrites them, so a conflict
                // can still show what the server holds.
                var latest = new EntityProperty
                {
                    Value = property.Value,
                    Etag = property.Etag,
                    UserEditable = true
                };

                property.Value = draft.Value;
                property.Etag = draft.Etag;
                // A restored draft is marked Error, so it counts as unsaved. Retry, discard and
                // the sign-in checkpoint all pick it up.
                _saveState[draft.Value.Uri] = new FieldSaveState
                {
                    Status = FieldSaveStatus.Error
                };

                // A different etag means the server value changed after the draft was taken. That
                // is recorded as a conflict against the copy made above.
                if (draft.Etag != latest.Etag)
                {
                    _conflicts[draft.Value.Uri] = ConflictWith(latest);
                }
            }

            if (drafts.Count > 0)
            {
                _recoveryError =
                    "Your unsaved draft was restored. Review conflicts, then retry saving or discard it.";
                // Rebuilds only when something was restored, because the draft values replaced
                // property instances that the view models hold.
                BuildViewModels();
            }
        }
        catch (Exception ex)
        {
            _recoveryError = "The saved draft could not be restored. Retry before leaving this page.";
            Log.Warning(ex, "Could not restore metadata draft");
        }
    }

    private async Task SignInAsync()
    {
        if (this.Edits is not IMetadataEditRecovery recovery)
        {
            return;
        }

        try
        {
            // Checkpoints only Queued and Error fields before leaving for sign-in, so their edits
            // can be restored afterwards. The draft is saved before SignInAsync, so a failed save
            // is reported before the page is left.
            await recovery.SaveDraftAsync(Entity,
                [.. _saveState.Where(p => p.Value.Status is FieldSaveStatus.Queued or FieldSaveStatus.Error).Select(p => p.Key)]);
            await recovery.SignInAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not checkpoint metadata draft before authentication");
            _recoveryError = "Your draft could not be stored in this browser. Copy your edits before signing in.";
        }
    }

    private async Task DiscardDraftAsync()
    {
        // Refuses to discard while any save is in flight, so a finishing save cannot clash with
        // the reload of server values.
        if (this.Edits is not IMetadataEditRecovery recovery
            || _saveState.Values.Any(p => p.Status == FieldSaveStatus.Saving))
        {
            return;
        }

        var entityId = Entity.Id;

        try
        {
            var latest = await recovery.ReadLatestAsync(Entity);

            // If the latest data cannot be read, or the form has moved on, every draft and state
            // is kept as it was.
            if (latest is null || _disposed || Entity.Id != entityId)
            {
                return;
            }

            // Iterates a copy of the keys, because applying incoming properties may touch
            // _saveState. Fields the server no longer returns still have their draft removed.
            foreach (var uri in _saveState.Keys.ToList())
            {
                var incoming = latest.Properties.FirstOrDefault(p => p.Value.Uri == uri);
                if (incoming is not null)
                {
                    ApplyIncomingProperty(incoming);
                }

                await recovery.RemoveDraftPropertyAsync(Entity.Id, uri);
            }

            // State is cleared only after every draft property is removed. If any step throws, the
            // catch keeps the draft and its status.
            _saveState.Clear();
            _conflicts.Clear();
            _recoveryError = null;
            _needsAuthentication = false;
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not reload metadata to discard the draft");
            _recoveryError = "The current metadata could not be loaded. Your draft has been kept.";
        }
    }

    protected override void OnInitialized()
    {
        _relativeTimeTask = UpdateRelativeTimesAsync();

        if (Edits is IMetadataEditRecovery recovery)
        {
            // The checkpoint reads Entity and _saveState when it is invoked, not when it is
            // registered, so it always stores the current unsaved fields.
            recovery.RegisterCheckpoint(_editorRegistrationId,
                () => recovery.SaveDraftAsync(Entity,
                    [.. _saveState.Where(p => p.Value.Status is FieldSaveStatus.Queued or FieldSaveStatus.Error).Select(p => p.Key)]));
        }
    }

    private async Task UpdateRelativeTimesAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            // Ticks every 15 seconds until _lifetime is cancelled. Cancellation ends the loop
            // through the filtered catch below.
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
            {
                await InvokeAsync(async () =>
                {
                    // Rendering is skipped when there are no remote marks, so an idle form does
                    // not re-render every tick.
                    if (!_disposed && _remoteChanges.Count > 0)
                    {
                        await ForgetOldRemoteChangesAsync(DateTime.UtcNow);
                        StateHasChanged();
                    }
                });
            }
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
        {
            // The editor is closed.
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not update metadata collaboration times");
        }
    }

    protected override void OnParametersSet()
    {
        // When the editor turns read-only while a field is being edited,
        // hand its typed text back so it is not lost.
        if (IsReadOnly && !_wasReadOnly && Entity.Id == _lastEntityId
            && _editingUri is { } editingUri
            && _typed.GetValueOrDefault(editingUri) is { } draft
            && !string.IsNullOrWhiteSpace(draft))
        {
            var name = PropertyViewModels.FirstOrDefault(vm => vm.Property.Uri == editingUri)?.Label
                ?? "a field";
            // Fire-and-forget, because OnParametersSet is synchronous.
            _ = UnsavedTextKept.InvokeAsync(new UnsavedFieldText(editingUri, name, draft));
        }

        // Must be updated every time, so the hand-back fires only on the transition into read-only
        // and not on each later render.
        _wasReadOnly = IsReadOnly;

        // When a new entity is loaded, clear save state and rebuild view models
        if (Entity.Id != _lastEntityId)
        {
            _lastEntityId = Entity.Id;
            _saveState.Clear();
            _remoteChanges.Clear();
            _conflicts.Clear();
            _flashing.Clear();
            _saveGeneration.Clear();
            _needsAuthentication = false;
            _recoveryError = null;
            _editingUri = null;
            _typed.Clear();
            _lastRequestedPropertyUri = null;
            _requestedFieldUri = null;
            _fieldElements.Clear();
            // Tells the parent that the remote-changed set is now empty.
            _ = NotifyRemoteChangedAsync();
        }

        MetadataContext.Apply(Entity);

        BuildViewModels();

        // Resolved only when the requested URI changes, so a later render does not pull focus back
        // to the field.
        if (RequestedPropertyUri != _lastRequestedPropertyUri)
        {
            _lastRequestedPropertyUri = RequestedPropertyUri;
            _requestedFieldUri = null;

            if (RequestedPropertyUri is not null)
            {
                var equivalents = MetadataContext.GetEquivalentProperties(
                    Namespaces.NormalizeUrl(RequestedPropertyUri));

                // Matches through equivalent properties after URL normalisation, so a request by
                // an alias still finds the field. If no active field matches, the result is null
                // and nothing is focused.
                _requestedFieldUri = ActiveFields
                    .FirstOrDefault(vm => equivalents.Contains(
                        Namespaces.NormalizeUrl(vm.Property.Uri),
                        StringComparer.Ordinal))
                    ?.Property.Uri;
            }
        }

        // Embedded inner editors don't carry the parent form's tab context —
        // talking to the presence hub from them would overwrite the outer
        // editor's "currently editing" status. Only the parent form is
        // allowed to stake that claim.
        var live = Embedded ? null : Live;
        // Switches subscription only when the presence instance changes. This avoids subscribing
        // twice and drops the handler from the old instance.
        if (!ReferenceEquals(_live, live))
        {
            if (_live is not null)
            {
                _live.Changed -= OnLiveChanged;
            }

            _live = live;

            if (_live is not null)
            {
                _live.Changed += OnLiveChanged;
            }
        }

        ReportFocus();
    }

    private void OnLiveChanged() => InvokeAsync(() =>
    {
        if (!_disposed)
        {
            StateHasChanged();
        }
    });

    private IReadOnlyList<LivePerson> EditorsOf(string uri)
        => _live?.InField(Entity.Id, uri) ?? [];

    private void ReportFocus()
    {
        if (_live is null)
        {
            return;
        }

        // A read-only form reports no focused field, even if _editingUri is still set.
        var field = IsReadOnly || _editingUri is null
            ? null
            : PropertyViewModels.FirstOrDefault(vm => vm.Property.Uri == _editingUri);

        // In the required-fields view no topic is reported, because that view is not a real topic.
        var topic = field?.Topic ?? (IsRequiredFieldsView ? null : SelectedTopic);
        _live.ReportMetadataFocus(Entity.Id, topic, field?.Property.Uri, field?.Label);
    }

    /// <summary>Remove remote change callouts older than <see cref="RemoteMarkLifetime"/>.</summary>
    public async Task<bool> ForgetOldRemoteChangesAsync(DateTime nowUtc)
    {
        // A mark expires once its age reaches RemoteMarkLifetime, so an age exactly equal to the
        // lifetime is removed. Returns false without notifying when nothing expired.
        var expired = _remoteChanges
            .Where(pair => nowUtc - pair.Value.Timestamp >= RemoteMarkLifetime)
            .Select(pair => pair.Key)
            .ToList();

        if (expired.Count == 0)
        {
            return false;
        }

        foreach (var uri in expired)
        {
            _remoteChanges.Remove(uri);
        }

        await NotifyRemoteChangedAsync();
        return true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Focus waits until the field element has been rendered and registered, and the request
        // stays pending until then. It is cleared before the await, so a failed focus is not
        // retried.
        if (_requestedFieldUri is { } uri && _fieldElements.TryGetValue(uri, out var element))
        {
            _requestedFieldUri = null;

            try
            {
                await element.FocusAsync();
            }
            catch (Exception ex)
            {
                Log.Debug(ex, "Could not focus requested metadata field {PropertyUri}", uri);
            }
        }
    }

    private void BuildViewModels()
    {
        var metapropertyBases = Entity.Properties
            .Where(p => p.UserEditable)
            .Select(p => p.Value)
            .Where(IsFormEditable)
            .ToList();

        // Index existing view models by property URI so we can reuse them.
        var existingModels = PropertyViewModels.ToDictionary(vm => vm.Property.Uri);

        PropertyViewModels = metapropertyBases.Select(prop =>
        {
            // A view model is reused only while it wraps the same property instance. A replaced
            // value, such as a restored draft or an incoming change, gets a new view model.
            if (existingModels.TryGetValue(prop.Uri, out var existing) && ReferenceEquals(existing.Property, prop))
            {
                return existing;
            }

            var viewModel = new MetadataPropertyViewModel(prop,
                MetadataContext.GetMetapropertyInfo(Entity.ShapeUri, prop.Uri));

            if (prop is PropertyEntityReference or PropertyEntityReferenceCollection)
            {
                viewModel.ReferenceShapeUris = MetadataContext.GetReferenceTargetShapeUris(Entity.ShapeUri, prop.Uri);
            }

            return viewModel;
        }).ToList();
    }

    /// <summary>
    /// Summary statistics property types have no editing surface.
    /// </summary>
    public static bool IsFormEditable(MetapropertyBase property)
        => property is not PropertySummaryStatistics and not PropertySummaryStatisticsCollection;

    /// <summary>
    /// For text types, whitespace-only values count as empty. Collections count as filled when at
    /// least one value is not blank.
    /// </summary>
    public static bool IsFilled(MetapropertyBase property) => property switch
    {
        PropertyString p => !string.IsNullOrWhiteSpace(p.Value),
        PropertyLangString p => !string.IsNullOrWhiteSpace(p.Value),
        PropertyUrl p => !string.IsNullOrWhiteSpace(p.Value),
        PropertyStringCollection p => p.Values?.Any(value => !string.IsNullOrWhiteSpace(value)) == true,
        PropertyLangStringCollection p => p.Values?.Values.Any(value => !string.IsNullOrWhiteSpace(value)) == true,
        PropertyUrlCollection p => p.Values?.Any(value => !string.IsNullOrWhiteSpace(value)) == true,
        _ => !property.IsEmpty,
    };

    private bool IsRequiredFieldsView => SelectedTopic == RequiredFieldsTopic;

    /// <summary>
    /// The required-fields view shows mandatory fields from every topic. A null topic shows all
    /// fields.
    /// </summary>
    public IEnumerable<MetadataPropertyViewModel> ActiveFields => IsRequiredFieldsView
        ? PropertyViewModels.Where(vm => vm.IsMandatory)
        : PropertyViewModels.Where(vm => SelectedTopic is null || vm.Topic == SelectedTopic);

    public int ActiveFilledCount => ActiveFields.Count(vm => IsFilled(vm.Property));
    public int ActiveTotalCount => ActiveFields.Count();

    private RemoteEditInfo? GetRemote(string uri)
        => _remoteChanges.TryGetValue(uri, out var info) ? info : null;

    private FieldSaveState? GetSave(string uri)
        => _saveState.TryGetValue(uri, out var state) ? state : null;
}
