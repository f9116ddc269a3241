/*
 * Renders one entity's user-editable metadata properties as a form and turns each change into an
 * edit command that is executed on an edit history and tracked per property URI. Changes made by
 * other people arrive through ApplyRemoteChangeAsync and ApplyRemoteRemovalAsync. Such a change is
 * applied at once, unless it would overwrite local work, in which case it is held as a conflict
 * until the user picks "Keep mine and save" or "Use theirs". Several per-URI dictionaries hold
 * save status, remote callouts, conflicts, typed text and highlights, and the row renderer reads
 * them all; a new entity id clears them in OnParametersSet before OnParametersSetAsync restores
 * any stored drafts. When the edit service also implements IMetadataEditRecovery, queued and
 * failed fields are checkpointed, restored and discarded through it. A presence source, when
 * cascaded in, receives focus reports and supplies the names of other editors shown on each row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BlazorDatasheet.Core.Data;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Components.Dialogs;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Model;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Microsoft.JSInterop;
using Serilog;
using ZentaNex.Blazor.Components.Controls;
using Microsoft.AspNetCore.Components.Rendering;
using ZentaNex.Blazor.Utility;
using GeoJSON.Text.Feature;
using System.Buffers;
using Renbetra.Data.CommandContracts;
using ZentaNex.Blazor.Models;
using Renbetra.Figures;
using DialogService = Microsoft.FluentUI.AspNetCore.Components.DialogService;

namespace ZentaNex.Blazor.Components.MetadataForms;

public partial class MetadataForm : ComponentBase, IDisposable
{
    /// <summary>
    /// Presence source this form is currently subscribed to. It is kept separately from the Live
    /// parameter so OnParametersSet can detach the handler from the old instance when the cascaded
    /// value changes, and so Dispose can detach it.
    /// </summary>
    private ILivePresence? _live;
    /// <summary>
    /// URI of the row that holds keyboard focus, set on focusin and cleared on focusout; null when
    /// no row is focused. ReportFocus, WouldLoseLocalWork and the read-only handoff in
    /// OnParametersSet all read it.
    /// </summary>
    private string? _editingUri;
    /// <summary>
    /// Read-only state seen by the previous OnParametersSet, so the typed-text handoff fires once
    /// on the change from editable to read-only and not on every later parameter set.
    /// </summary>
    private bool _wasReadOnly;
    /// <summary>
    /// Last RequestedPropertyUri that was resolved; the request is looked up again only when the
    /// parameter value changes.
    /// </summary>
    private string? _lastRequestedPropertyUri;
    /// <summary>
    /// Field URI still waiting to be focused. It is set when a request resolves and cleared by
    /// OnAfterRenderAsync once the row's element exists and focus has been attempted.
    /// </summary>
    private string? _requestedFieldUri;

    /// <summary>
    /// Entity id that the per-URI dictionaries currently describe; a different Entity.Id in
    /// OnParametersSet triggers the full reset.
    /// </summary>
    private Guid _lastEntityId;
    /// <summary>
    /// Periodic loop started in OnInitialized; it ends when _lifetime is cancelled in Dispose.
    /// </summary>
    private Task? _relativeTimeTask;
    private bool _disposed;
    /// <summary>
    /// When true, the alert banner shows the session-expired text and the "Save draft and sign in"
    /// button, and that text takes precedence over _recoveryError.
    /// </summary>
    private bool _needsAuthentication;
    /// <summary>
    /// Message for the recovery banner; null hides the banner unless _needsAuthentication is set.
    /// </summary>
    private string? _recoveryError;
    /// <summary>
    /// Entity id whose draft restore has already been started, so OnParametersSetAsync restores at
    /// most once per entity even though parameters are set many times.
    /// </summary>
    private Guid _restoredEntityId;
    /// <summary>
    /// SelectedTopic value that switches the form to the mandatory fields of every topic, grouped
    /// under topic headings, instead of the fields of one topic.
    /// </summary>
    public const string RequiredFieldsTopic = "Required fields";

    [Inject] public required EditService EditService { get; set; }
    [Inject] public required MetadataContext MetadataContext { get; set; }
    [Inject] public required IEditMetadataPropertyService EditMetadataPropertyService { get; set; }
    /// <summary>
    /// Both services are optional: without a dialog service the details drawer does nothing, and
    /// without a toast service remote updates produce no toast.
    /// </summary>
    [Inject] public IDialogService? DialogService { get; set; }
    [Inject] public ZentaNex.Blazor.Services.IToastService? ToastService { get; set; }

    [Parameter] public CatalogRecord? CatalogRecord { get; set; }
    /// <summary>
    /// The edited entity. Remote changes, removals and discarded drafts replace or remove entries
    /// of its Properties list in place, so the parent's instance changes with them.
    /// </summary>
    [Parameter] public required EntityResponse Entity { get; set; }
    [Parameter] public bool IsAlwaysFullWidth { get; set; }
    /// <summary>
    /// Each multilingual property gets one input per entry, in this order; more than one entry
    /// switches those inputs to a two-column grid.
    /// </summary>
    [Parameter] public required List<string> ConfiguredLanguages { get; set; }
    [Parameter] public string? SelectedTopic { get; set; }
    /// <summary>
    /// Property to focus after render. It is matched through the metadata context's equivalent
    /// properties, so an equivalent URI can select a field whose own URI differs.
    /// </summary>
    [Parameter] public string? RequestedPropertyUri { get; set; }
    [Parameter] public EventCallback<string?> TopicRequested { get; set; }
    [Parameter] public EventCallback PropertyEdited { get; set; }
    [Parameter] public EventCallback PropertySaved { get; set; }
    /// <summary>
    /// Receives a new set of the URIs that currently carry a remote-change callout, each time that
    /// set changes.
    /// </summary>
    [Parameter] public EventCallback<HashSet<string>> RemoteChangedUrisChanged { get; set; }
    /// <summary>
    /// Receives the focused field's typed, unsaved text when the form turns read-only, so the
    /// parent can keep it.
    /// </summary>
    [Parameter] public EventCallback<UnsavedFieldText> UnsavedTextKept { get; set; }
    [Parameter] public bool ReadOnly { get; set; }
    /// <summary>
    /// Read-only state cascaded from an enclosing form; this component cascades its own combined
    /// state under the same name, so nested forms inherit it.
    /// </summary>
    [CascadingParameter(Name = "MetadataReadOnly")] public bool InheritedReadOnly { get; set; }
    [CascadingParameter(Name = "LivePresence")] public ILivePresence? Live { get; set; }
    /// <summary>
    /// Read-only when either the form's own parameter or the cascaded value says so; every setter
    /// checks this before creating an edit.
    /// </summary>
    private bool IsReadOnly => ReadOnly || InheritedReadOnly;

    /// <summary>
    /// A placeholder appears only in read-only mode, so empty read-only inputs show "Not set" while
    /// empty editable inputs show nothing.
    /// </summary>
    private string? ReadOnlyPlaceholder => IsReadOnly ? "Not set" : null;

    /// <summary>
    /// Embedded and read-only gives "metaform-embedded metaform-view-only"; neither gives
    /// "metaform-col".
    /// </summary>
    private string ContainerCssClass => (Embedded ? "metaform-embedded" : "metaform-col")
        + (IsReadOnly ? " metaform-view-only" : string.Empty);

    /// <summary>
    /// True when the form is rendered as a small block inside another editor.
    /// </summary>
    [Parameter] public bool Embedded { get; set; }

    /// <summary>
    /// When set, this replaces the injected edit service for every setter. The recovery features
    /// test Edits, so an override that does not implement IMetadataEditRecovery turns off draft
    /// restore, checkpoints and discard.
    /// </summary>
    [Parameter] public IEditMetadataPropertyService? EditServiceOverride { get; set; }
    private IEditMetadataPropertyService Edits
        => EditServiceOverride ?? EditMetadataPropertyService;

    /// <summary>
    /// Optional override for the edit-history sink.
    /// </summary>
    [Parameter] public EditService? EditHistoryOverride { get; set; }
    /// <summary>
    /// Edit history that every edit is executed on; the override wins when set, in the same way as
    /// Edits.
    /// </summary>
    private EditService History => EditHistoryOverride ?? EditService;

    /// <summary>
    /// Options for the level-of-measurement selector. Shapes other than a data column get every
    /// enum value. For a data column, the measure derived from the entity narrows the list: a
    /// categorical measure gives Nominal and Ordinal, a numeric one gives Interval and Ratio, and
    /// anything else gives an empty list, which makes the row show read-only text instead of a
    /// selector.
    /// </summary>
    private IReadOnlyList<LevelOfMeasurement> LevelOfMeasurementOptions
    {
        get
        {
            if (Entity.ShapeUri != "https://datadocumentation.org/ns/datadoc#DataColumn")
            {
                return Enum.GetValues<LevelOfMeasurement>();
            }

            var measure = MeasureTaxonomy.Derive(Entity, MetadataContext, null);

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

            return [];
        }
    }

    /// <summary>
    /// A data column's name is shown as read-only monospace text with a note instead of an input,
    /// because it is matched by shape and property URI together.
    /// </summary>
    private bool IsDataColumnName(MetapropertyBase property)
        => Entity.ShapeUri == "https://datadocumentation.org/ns/datadoc#DataColumn"
            && property.Uri == "https://datadocumentation.org/ns/datadoc#name";

    // Read-only facts on a distribution tab.
    private bool IsFileFact(MetapropertyBase property)
        => Entity.ShapeUri == "http://www.w3.org/ns/dcat#Distribution"
            && property.Uri is "https://datadocumentation.org/ns/datadoc#fileType"
                or "https://datadocumentation.org/ns/datadoc#fileSize"
                or "https://datadocumentation.org/ns/datadoc#uploadedAt";

    /// <summary>
    /// Text for a distribution's file facts. A 64-bit value with a value is formatted as a byte
    /// size. An ISO 8601 value with non-empty original text is parsed with invariant culture,
    /// treating text without an offset as UTC, and shown in local time with the short "g" pattern;
    /// text that does not parse is shown unchanged. Other types use the shared value summary, and
    /// an empty result makes the row show "Not set".
    /// </summary>
    private static string FileFactText(MetapropertyBase property)
    {
        if (property is PropertyInt64 { Value: { } size })
        {
            return StatFormatting.Bytes(size);
        }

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

        return MetadataValueSummary.Text(property);
    }

    /// <summary>
    /// Returns 12 when the form is always full width and 6 otherwise.
    /// </summary>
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
    /// Returns 6 when more than one language is configured and 12 for a single language.
    /// </summary>
    public int MdSizeForMultilingual =>
        ConfiguredLanguages.Count > 1 ? 6 : 12;

    /// <summary>
    /// True for the Dublin Core language collection while it holds no values; the row then adds a
    /// hint that names the configured file languages as the effective default.
    /// </summary>
    private static bool DefaultsToFileLanguages(PropertyStringCollection property)
        => property.Uri == "http://purl.org/dc/terms/language"
            && (property.Values is null || property.Values.Count == 0);

    /// <summary>
    /// Restores stored drafts for a newly shown entity. Blazor runs OnParametersSet before this
    /// method, so a new entity's dictionaries have already been cleared when drafts are written
    /// into them. Only drafts whose URI matches a user-editable property are restored: the draft
    /// value and etag replace the property's, the field is marked Error so it counts as unsaved,
    /// and a differing etag opens a conflict with the value that was current before the draft was
    /// applied.
    /// </summary>
    protected override async Task OnParametersSetAsync()
    {
        if (_restoredEntityId == Entity.Id
            || this.Edits is not IMetadataEditRecovery recovery)
        {
            return;
        }

        // The entity is captured and its id recorded before the await, so a second parameter set
        // during the restore does not start another one, and the result can be checked against the
        // entity that was restored.
        var entity = Entity;
        _restoredEntityId = entity.Id;

        try
        {
            var drafts = await recovery.RestoreDraftAsync(entity);

            // After the await the form may have been disposed or switched to another entity; in
            // either case the drafts are dropped rather than written into the wrong state.
            if (_disposed || Entity.Id != entity.Id)
            {
                return;
            }

            foreach (var draft in drafts)
            {
                var property = entity.Properties
                    .FirstOrDefault(p => p.Value.Uri == draft.Value.Uri);

                if (property is not { UserEditable: true })
                {
                    continue;
                }

                // Snapshot of the property's current value and etag, taken before the two
                // assignments below overwrite the same object; the conflict needs it as the
                // "theirs" side.
                var latest = new EntityProperty
                {
                    Value = property.Value,
                    Etag = property.Etag,
                    UserEditable = true
                };

                property.Value = draft.Value;
                property.Etag = draft.Etag;
                // Error status makes this URI part of the next checkpoint and sign-in save,
                // enables Retry on the label, and makes a later remote change for it become a
                // conflict.
                _saveState[draft.Value.Uri] = new FieldSaveState
                {
                    Status = FieldSaveStatus.Error
                };

                // Equal etags mean the stored revision has not moved since the draft was saved, so
                // no conflict is needed; a difference means someone saved in between.
                if (draft.Etag != latest.Etag)
                {
                    _conflicts[draft.Value.Uri] = ConflictWith(latest);
                }
            }

            // Because property.Value now refers to the draft object, BuildViewModels creates fresh
            // view models for the restored rows instead of reusing the old ones.
            if (drafts.Count > 0)
            {
                _recoveryError =
                    "Your unsaved draft was restored. Review conflicts, then retry saving or discard it.";
                BuildViewModels();
            }
        }
        catch (Exception ex)
        {
            _recoveryError = "The saved draft could not be restored. Retry before leaving this page.";
            Log.Warning(ex, "Could not restore metadata draft");
        }
    }

    /// <summary>
    /// Stores the Queued and Error fields as a draft and then signs in. Both calls are in one try,
    /// so if the checkpoint fails the sign-in does not run and the banner tells the user to copy
    /// their edits.
    /// </summary>
    private async Task SignInAsync()
    {
        if (this.Edits is not IMetadataEditRecovery recovery)
        {
            return;
        }

        try
        {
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

    /// <summary>
    /// Throws away local drafts and reloads the stored values. It does nothing while any field is
    /// saving, which also matches the disabled state of the discard button.
    /// </summary>
    private async Task DiscardDraftAsync()
    {
        if (this.Edits is not IMetadataEditRecovery recovery
            || _saveState.Values.Any(p => p.Status == FieldSaveStatus.Saving))
        {
            return;
        }

        var entityId = Entity.Id;

        try
        {
            // Reads the current stored entity; a null result ends the discard silently with the
            // draft and banner kept.
            var latest = await recovery.ReadLatestAsync(Entity);

            if (latest is null || _disposed || Entity.Id != entityId)
            {
                return;
            }

            // Only URIs that have a save state are reloaded. The key list is copied because the
            // awaits below let other handlers change _saveState while the loop runs. A URI missing
            // from the stored entity keeps its local value, but its draft entry is still removed.
            foreach (var uri in _saveState.Keys.ToList())
            {
                var incoming = latest.Properties.FirstOrDefault(p => p.Value.Uri == uri);
                if (incoming is not null)
                {
                    ApplyIncomingProperty(incoming);
                }

                await recovery.RemoveDraftPropertyAsync(entityId, uri);

                // Checked after each removal, because the form may be disposed or switched to
                // another entity during any await of the loop.
                if (_disposed || Entity.Id != entityId)
                {
                    return;
                }
            }

            // With every draft entry removed, all save, conflict and banner state is reset
            // together.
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

    /// <summary>
    /// Starts the callout timer and, when recovery is available, registers a checkpoint under this
    /// instance's id. The callback reads Entity and _saveState when it runs, so it saves the Queued
    /// and Error fields of whatever entity is shown at that moment. Dispose unregisters it.
    /// </summary>
    protected override void OnInitialized()
    {
        _relativeTimeTask = UpdateRelativeTimesAsync();

        if (Edits is IMetadataEditRecovery recovery)
        {
            recovery.RegisterCheckpoint(_editorRegistrationId,
                () => recovery.SaveDraftAsync(Entity,
                    [.. _saveState.Where(p => p.Value.Status is FieldSaveStatus.Queued or FieldSaveStatus.Error).Select(p => p.Key)]));
        }
    }

    /// <summary>
    /// Every 15 seconds, on the renderer's context, expires old remote callouts and re-renders. The
    /// re-render happens whenever any callout exists, even if none expired, so the age shown for
    /// each callout moves forward. With no callouts the tick does nothing.
    /// </summary>
    private async Task UpdateRelativeTimesAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(15));
            while (await timer.WaitForNextTickAsync(_lifetime.Token))
            {
                await InvokeAsync(async () =>
                {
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
            // The field's label names the text for the parent; "a field" stands in when no view
            // model matches the URI.
            var name = PropertyViewModels.FirstOrDefault(vm => vm.Property.Uri == editingUri)?.Label
                ?? "a field";
            // Not awaited, because OnParametersSet is synchronous.
            _ = UnsavedTextKept.InvokeAsync(new UnsavedFieldText(editingUri, name, draft));
        }

        _wasReadOnly = IsReadOnly;

        // When a new entity is loaded, clear save state and rebuild view models
        if (Entity.Id != _lastEntityId)
        {
            // Every per-field dictionary is keyed by property URI alone, so carrying them over
            // would attach the last entity's saves, callouts, conflicts and typed text to fields
            // of the same URI on the new one. The parent is sent an empty callout set.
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
            _ = NotifyRemoteChangedAsync();
        }

        // Runs on every parameter set and before BuildViewModels, which asks the metadata context
        // for property info and reference targets.
        MetadataContext.Apply(Entity);

        BuildViewModels();

        // The request is resolved once per change of RequestedPropertyUri. Normalized URIs are
        // compared ordinally against the equivalents, and the first active field that matches
        // wins; a property outside the current topic is not among ActiveFields, so nothing gets
        // focused.
        if (RequestedPropertyUri != _lastRequestedPropertyUri)
        {
            _lastRequestedPropertyUri = RequestedPropertyUri;
            _requestedFieldUri = null;

            if (RequestedPropertyUri is not null)
            {
                var equivalents = MetadataContext.GetEquivalentProperties(
                    Namespaces.NormalizeUrl(RequestedPropertyUri));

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
        // The subscription is swapped only when the presence instance itself changes; detaching
        // the old handler stops the old source from calling into this form.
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

        // Reported on every parameter set, so a topic change reaches the presence source even when
        // no field focus changed.
        ReportFocus();
    }

    /// <summary>
    /// Presence events may be raised outside the renderer's context; InvokeAsync marshals the
    /// re-render, and the disposed check skips forms already closed.
    /// </summary>
    private void OnLiveChanged() => InvokeAsync(() =>
    {
        if (!_disposed)
        {
            StateHasChanged();
        }
    });

    /// <summary>
    /// Other people currently in this field of this entity, or an empty list when no presence
    /// source is attached.
    /// </summary>
    private IReadOnlyList<LivePerson> EditorsOf(string uri)
        => _live?.InField(Entity.Id, uri) ?? [];

    /// <summary>
    /// Reports where this user is. No field is reported while read-only or when no row is focused.
    /// The topic is the focused field's own topic, otherwise the selected topic; in the
    /// required-fields view an unfocused form reports no topic, because that view is not a real
    /// topic.
    /// </summary>
    private void ReportFocus()
    {
        if (_live is null)
        {
            return;
        }

        var field = IsReadOnly || _editingUri is null
            ? null
            : PropertyViewModels.FirstOrDefault(vm => vm.Property.Uri == _editingUri);

        var topic = field?.Topic ?? (IsRequiredFieldsView ? null : SelectedTopic);
        _live.ReportMetadataFocus(Entity.Id, topic, field?.Property.Uri, field?.Label);
    }

    /// <summary>Remove remote change callouts older than <see cref="RemoteMarkLifetime"/>.</summary>
    public async Task<bool> ForgetOldRemoteChangesAsync(DateTime nowUtc)
    {
        // A callout expires once its age reaches the lifetime. At exactly five minutes old it is
        // removed, at one second less it stays. Keys are collected first because a dictionary
        // cannot be changed while it is enumerated.
        var expired = _remoteChanges
            .Where(pair => nowUtc - pair.Value.Timestamp >= RemoteMarkLifetime)
            .Select(pair => pair.Key)
            .ToList();

        // Returns false and skips the parent notification when nothing expired; the periodic loop
        // re-renders regardless.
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

    /// <summary>
    /// Focuses the requested field once its row element has been captured. A request stays pending
    /// across renders until the row exists. The URI is cleared before the await so a render that
    /// happens during the call does not focus the row twice, and a failure is logged only at debug
    /// level.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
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

    /// <summary>
    /// Rebuilds the row list from the entity's user-editable, form-editable properties, in the
    /// entity's property order. A view model is reused only when both the URI and the property
    /// object are the same as before, so replacing a property object (a remote change, a restored
    /// draft) produces a new view model for that row. Building the lookup requires that no two
    /// current view models share a URI.
    /// </summary>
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
            if (existingModels.TryGetValue(prop.Uri, out var existing) && ReferenceEquals(existing.Property, prop))
            {
                return existing;
            }

            var viewModel = new MetadataPropertyViewModel(prop,
                MetadataContext.GetMetapropertyInfo(Entity.ShapeUri, prop.Uri));

            // Only reference properties need the shapes they may point to; the picker receives
            // them as ReferenceShapeUris.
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
    /// Filled means a text value with a non-whitespace character, or a text collection with at
    /// least one such entry; every other type uses the property's own IsEmpty. A string collection
    /// holding "" and " " counts as not filled.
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

    /// <summary>
    /// The required-fields view is selected by topic name, so a real topic with the same name would
    /// also switch to it.
    /// </summary>
    private bool IsRequiredFieldsView => SelectedTopic == RequiredFieldsTopic;

    /// <summary>
    /// In the required-fields view, the mandatory fields of every topic in view-model order;
    /// otherwise the fields of the selected topic, or all fields when no topic is selected. Group
    /// headings in the render follow this order, so fields of one topic that are not next to each
    /// other get repeated headings.
    /// </summary>
    public IEnumerable<MetadataPropertyViewModel> ActiveFields => IsRequiredFieldsView
        ? PropertyViewModels.Where(vm => vm.IsMandatory)
        : PropertyViewModels.Where(vm => SelectedTopic is null || vm.Topic == SelectedTopic);

    /// <summary>
    /// Example: five active fields of which three are filled render "3 of 5 fields completed" in
    /// the header.
    /// </summary>
    public int ActiveFilledCount => ActiveFields.Count(vm => IsFilled(vm.Property));
    public int ActiveTotalCount => ActiveFields.Count();

    private RemoteEditInfo? GetRemote(string uri)
        => _remoteChanges.TryGetValue(uri, out var info) ? info : null;

    private FieldSaveState? GetSave(string uri)
        => _saveState.TryGetValue(uri, out var state) ? state : null;

    private ConflictInfo GetConflict(string uri) => _conflicts.GetValueOrDefault(uri);

    /// <summary>
    /// Error wins over a remote callout; the remote color class is added only with the callout; the
    /// flash class is independent. A failed save that is also flashing gives "metaform-field error
    /// flash".
    /// </summary>
    private string FieldCssClasses(string uri)
    {
        var css = new List<string> { "metaform-field" };

        if (_saveState.TryGetValue(uri, out var state) && state.Status == FieldSaveStatus.Error)
            css.Add("error");
        else if (_remoteChanges.TryGetValue(uri, out var remote))
        {
            css.Add("remote");
            if (remote.ColorClass is { } color) css.Add(color);
        }

        if (_flashing.Contains(uri)) css.Add("flash");
        return string.Join(' ', css);
    }

    // ── “Editing elsewhere” bookkeeping ──────────────────────────────────

    private void SetEditing(string uri)
    {
        // Reported at once so other people see which field this user is in.
        _editingUri = uri;
        ReportFocus();
    }

    private void NoteTyping(string uri, ChangeEventArgs e)
    {
        // The key is stored even when the event value is not a string (then with a null value);
        // WouldLoseLocalWork tests only that the key exists, so any input event counts as typing.
        _typed[uri] = e.Value as string;
    }

    // Would accepting a remote change silently discard something of our own? A value being
    // typed into the focused field, an open conflict, a save still in flight or a failed
    // save all count.
    private bool WouldLoseLocalWork(string uri) =>
        !IsReadOnly && (_editingUri == uri && _typed.ContainsKey(uri) ||
            _conflicts.ContainsKey(uri) ||
            GetSave(uri)?.Status is FieldSaveStatus.Saving or FieldSaveStatus.Error);

    // While a conflict is on record for the property, an edit is not applied but kept, and
    // replayed if the user resolves the conflict with their own value.
    private bool HeldForChoice(string uri, Action enter)
    {
        // Without an open conflict the caller goes ahead with its edit.
        if (!_conflicts.TryGetValue(uri, out var info)) return false;

        // Held edits accumulate as a multicast delegate and are replayed in the order they were
        // made.
        info.Mine += enter;
        return true;
    }
    // Who made the change a remote draft represents, resolved to a display name now while the
    // person may still be in the room.
    private ConflictInfo ConflictWith(EntityProperty saved)
    {
        // A missing updater id, or a person the presence source does not know, gives an empty id
        // and the name "Someone else".
        var userId = saved.UpdatedByUserId ?? Guid.Empty;
        var person = userId == Guid.Empty ? null : _live?.Person(userId);
        return new ConflictInfo
        {
            Property = saved,
            UserId = person?.UserId ?? Guid.Empty,
            Name = person?.Name ?? "Someone else"
        };
    }
    // ── Save feedback ────────────────────────────────────────────────────

    // Leaving a row forgets the focus and discards the typed text, so the field shows what is
    // actually stored.
    private void ClearEditing(string uri)
    {
        // Acts when this row was the focused one, or when the field's save is in flight or has
        // failed; focusout from any other row is ignored. Because the second case does not check
        // focus, leaving such a row clears focus even if another row had taken it.
        if (_editingUri != uri && GetSave(uri)?.Status is not (FieldSaveStatus.Saving or FieldSaveStatus.Error)) return;

        // Keep the typed value while a conflict for this field is open — the user may want to
        // resolve with "use mine".
        _editingUri = null;
        if (!_conflicts.ContainsKey(uri)) _typed.Remove(uri);
        ReportFocus();
    }

    // ── Local saving ─────────────────────────────────────────────────────

    private void OnEdited(IEditCommand edit, string uri)
    {
        // Committed, so whatever was being typed is now the real value.
        _typed.Remove(uri);
        // The user's own edit supersedes any remote change recorded for the property.
        if (_remoteChanges.Remove(uri))
            _ = NotifyRemoteChangedAsync();
        // A deliberate edit is an answer, so any conflict left on record for this property is
        // settled.
        _conflicts.Remove(uri);
        // Save tracking starts after the conflict and callout are cleared, so the new save is what
        // the row shows.
        TrackSave(uri, edit);
        // Not awaited; notification failures are logged inside.
        _ = NotifyPropertyEditedAsync();
    }

    /// <summary>
    /// Only savable commands with a completion task get save tracking; other edits leave the
    /// field's save state unchanged.
    /// </summary>
    private void TrackSave(string uri, IEditCommand edit)
    {
        if (edit is ISavableEditCommand { SaveCompletion: { } saveTask })
            _ = SavePropertyCoreAsync(uri, saveTask);
    }

    /// <summary>
    /// Missing entries count as 0. ResolveConflictAsync compares this value before and after
    /// replaying held edits to see whether one of them started a save.
    /// </summary>
    private int CurrentGeneration(string uri) => _saveGeneration.GetValueOrDefault(uri);

    // Re-submits the field's current value. Skipped while a conflict is open or a save for
    // the field is still in flight.
    private void RetrySave(MetadataPropertyViewModel model)
    {
        if (_conflicts.ContainsKey(model.Property.Uri) || GetSave(model.Property.Uri)?.Status == FieldSaveStatus.Saving) return;

        // The resave goes through the history like any edit but skips OnEdited, so typed text,
        // remote callouts and the PropertyEdited notification are left as they were.
        var edit = Edits.ResaveProperty(Entity, model.Property);
        History.Execute(edit);
        TrackSave(model.Property.Uri, edit);
    }

    // ── Remote change tracking ───────────────────────────────────────────

    private async Task DismissRemoteAsync(string uri)
    {
        // Nothing is sent or re-rendered when the field had no callout.
        if (_remoteChanges.Remove(uri))
        {
            await NotifyRemoteChangedAsync();
            StateHasChanged();
        }
    }
    // The set is sent as a fresh copy so downstream change detection is not fooled by a
    // mutated-in-place reference; failures are logged rather than surfaced.
    private async Task NotifyRemoteChangedAsync()
    {
        // A new set is created on each call from the keys at that moment.
        try
        {
            // A disposed form no longer notifies its parent.
            if (!_disposed)
                await RemoteChangedUrisChanged.InvokeAsync(new HashSet<string>(_remoteChanges.Keys));
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not notify the metadata navigator");
        }
    }

    private async Task NotifyPropertyEditedAsync()
    {
        try
        {
            if (!_disposed)
                await PropertyEdited.InvokeAsync();
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "Could not notify the metadata editor");
        }
    }

    // ── Field details ────────────────────────────────────────────────────

    // A shared FluentUI drawer over the page rather than help text on each field.
    private async Task OpenDetailsAsync(MetadataPropertyViewModel model)
    {
        // Without a dialog service the details request is ignored.
        if (DialogService is null) return;

        var content = new FieldDetailsPanel.FieldDetailsModel
        {
            Model = model,
            Languages = ConfiguredLanguages
        };

        // Modal drawer aligned to the end edge; the field model and the configured languages reach
        // the panel through its "Content" parameter.
        var options = new DialogOptions
        {
            Modal = true,
            Width = "460px",
            Alignment = DialogAlignment.End,
            Parameters =
            {
                ["Content"] = content,
            }
        };
        options.Header.Title = "Field details";
        // The drawer is read-only, so it only offers a close button.
        options.Footer.PrimaryAction.Label = "Close";
        options.Footer.PrimaryAction.Visible = true;
        options.Footer.SecondaryAction.Label = null;
        options.Footer.SecondaryAction.Visible = false;

        await DialogService.ShowDrawerAsync<FieldDetailsPanel>(options);
    }

    private async Task HandleFieldKeyDownAsync(KeyboardEventArgs e, MetadataPropertyViewModel model)
    {
        if (e.AltKey && string.Equals(e.Key, "i", StringComparison.OrdinalIgnoreCase))
            await OpenDetailsAsync(model);
    }

    // If the user is mid-edit on that field, defer — hold the remote value as a conflict and
    // show the banner; otherwise accept it. A change already present here is ignored.
    public async Task ApplyRemoteChangeAsync(EntityProperty incoming, Guid byUserId, string byName)
    {
        // A change whose etag equals the local property's is already present and is ignored. A
        // property missing locally never matches here, so it is added below.
        var uri = incoming.Value.Uri;
        if (Entity.Properties.FirstOrDefault(p => p.Value.Uri == uri)?.Etag == incoming.Etag)
            return;

        if (WouldLoseLocalWork(uri))
        {
            // Replaces any earlier conflict for the field with the newest remote value while
            // carrying over the held local edits, so a second remote change during an open
            // conflict does not drop them.
            _conflicts[uri] = new ConflictInfo
            {
                Property = incoming,
                UserId = byUserId,
                Name = byName,
                Mine = _conflicts.GetValueOrDefault(uri)?.Mine
            };
            // Remote changes may arrive off the renderer's context, so the re-render is
            // marshalled.
            await InvokeAsync(StateHasChanged);
            return;
        }

        // Replaces the stored property object, which also makes BuildViewModels create a fresh
        // view model for the row.
        ApplyIncomingProperty(incoming);

        _remoteChanges[uri] = new RemoteEditInfo
        {
            UserId = byUserId,
            Name = byName,
            Timestamp = DateTime.UtcNow
        };
        // The field now shows the remote value, so any earlier local save status no longer
        // applies.
        _saveState.Remove(uri);

        // The highlight is rendered before the parent learns of the new callout; clearing it is
        // scheduled separately.
        await FlashAsync(uri);
        await NotifyRemoteChangedAsync();

        // Surfaced as a toast whenever the change list is not showing.
        var field = PropertyViewModels.FirstOrDefault(vm => vm.Property.Uri == uri)?.Label ?? "a field";
        // With no presence source, or one that does not list changes, the update is announced as a
        // toast.
        if (_live?.ListsChanges != true)
            ToastService?.ShowInfo($"{byName} updated {field}");

        await InvokeAsync(StateHasChanged);
    }

    // A removal that would discard local work is held as a conflict, just like a remote edit;
    // otherwise the property is removed from the form.
    public async Task ApplyRemoteRemovalAsync(string uri, Guid byUserId, string byName)
    {
        // Held with a null Property, which tells ResolveConflictAsync that "theirs" means removal
        // and tells the conflict panel to show no remote value.
        if (WouldLoseLocalWork(uri))
        {
            _conflicts[uri] = new ConflictInfo
            {
                Property = null,
                UserId = byUserId,
                Name = byName,
                Mine = _conflicts.GetValueOrDefault(uri)?.Mine
            };
        }
        else
        {
            // The metadata context is refreshed from the entity before the view models are
            // rebuilt, the same order OnParametersSet uses.
            Entity.Properties.RemoveAll(p => p.Value.Uri == uri);
            MetadataContext.Apply(Entity);
            _saveState.Remove(uri);
            BuildViewModels();

            // A removed property still gets a callout, so the parent's navigator can mark the
            // change for five minutes.
            _remoteChanges[uri] = new RemoteEditInfo
            {
                UserId = byUserId,
                Name = byName,
                Timestamp = DateTime.UtcNow
            };

            await NotifyRemoteChangedAsync();
        }

        await InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Replaces the property at its existing index so the row keeps its place, or appends it when
    /// the entity did not have it. The incoming object replaces the old one, so BuildViewModels
    /// treats the row as new.
    /// </summary>
    private void ApplyIncomingProperty(EntityProperty incoming)
    {
        var existingProperty = Entity.Properties.FirstOrDefault(p => string.Equals(p.Value.Uri, incoming.Value.Uri, StringComparison.Ordinal));

        if (existingProperty is not null)
        {
            var index = Entity.Properties.IndexOf(existingProperty);
            Entity.Properties[index] = incoming;
        }
        else
        {
            Entity.Properties.Add(incoming);
        }

        BuildViewModels();
    }

    // Briefly highlights a field that was updated remotely. The clear is a cancellable
    // Task.Delay, so it never fires after the form has been disposed.
    private async Task FlashAsync(string uri)
    {
        // The flash class is rendered at once; the clear runs in the background and is not
        // awaited.
        _flashing.Add(uri);
        await InvokeAsync(StateHasChanged);
        // The entity id is passed along so a clear that finishes after a switch to another entity
        // does not touch the new one.
        _ = ClearFlashAsync(uri, Entity.Id);
    }

    private async Task ClearFlashAsync(string uri, Guid entityId)
    {
        try
        {
            // The highlight lasts 2.4 seconds. Cancelling _lifetime in Dispose ends the delay
            // early, and the filter below swallows only that cancellation.
            await Task.Delay(2400, _lifetime.Token);
            await InvokeAsync(() =>
            {
                if (_disposed || Entity.Id != entityId) return;
                _flashing.Remove(uri);
                StateHasChanged();
            });
        }
        catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
        catch (Exception ex) { Log.Warning(ex, "Could not update metadata highlight"); }
    }

    /// <summary>
    /// Settles an open conflict for the field; without one it returns at once.
    /// </summary>
    private async Task ResolveConflictAsync(string uri, bool useTheirs)
    {
        if (!_conflicts.TryGetValue(uri, out var conflict)) return;

        // The conflict is settled either way, and the typed value is dropped so the chosen
        // value shows.
        _conflicts.Remove(uri);
        // Dropping the typed text makes the field render the chosen value instead of what the user
        // had typed.
        _typed.Remove(uri);

        // For "theirs", the held remote value replaces the property, or the property is removed
        // for a remote removal. The local save status and any stored draft entry for the field are
        // dropped, and a callout credits the other person.
        if (useTheirs)
        {
            // Theirs wins: the held remote value (or removal) is applied.
            if (conflict.Property is not null)
                ApplyIncomingProperty(conflict.Property);
            else
            {
                Entity.Properties.RemoveAll(p => p.Value.Uri == uri);
                MetadataContext.Apply(Entity);
                BuildViewModels();
            }
            _saveState.Remove(uri);

            if (Edits is IMetadataEditRecovery recovery)
            {
                try
                {
                    // A failure here is only logged; the field already shows the remote value.
                    await recovery.RemoveDraftPropertyAsync(Entity.Id, uri);
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not clear discarded metadata checkpoint");
                }
            }

            // The callout takes its name and id from the conflict, so the navigator shows who made
            // the change that was accepted.
            _remoteChanges[uri] = new RemoteEditInfo
            {
                UserId = conflict.UserId,
                Name = conflict.Name,
                Timestamp = DateTime.UtcNow
            };

            await NotifyRemoteChangedAsync();
        }
        else
        {
            // Mine wins. The property takes the remote revision's etag, edits held while the
            // conflict was open are replayed, and if none of them started a save the current
            // value is saved again.
            var prop = Entity.Properties.FirstOrDefault(p => string.Equals(p.Value.Uri, uri, StringComparison.Ordinal));
            // If the property no longer exists locally, nothing is saved and the held edits are
            // dropped.
            if (prop is not null)
            {
                // The etag is set to the remote revision's, or to an empty string after a remote
                // removal, before any save starts, so that save is based on the newest revision.
                prop.Etag = conflict.Property?.Etag ?? string.Empty;
                var generation = CurrentGeneration(uri);
                // Replay works because the conflict was removed above; otherwise each replayed
                // setter would find it in HeldForChoice and be held again.
                conflict.Mine?.Invoke();
                if (CurrentGeneration(uri) == generation)
                {
                    var edit = Edits.ResaveProperty(Entity, prop.Value);
                    History.Execute(edit);
                    TrackSave(uri, edit);
                }
            }
        }

        // The button handlers are awaited through EventCallback; the marshalled re-render also
        // covers calls made outside the renderer's context.
        await InvokeAsync(StateHasChanged);
    }
    // ── Typed setters ────────────────────────────────────────────────────

    private void SetMetadata(PropertyString property, string newValue)
    {
        // Each setter follows the same steps: it stops when read-only, holds the edit while a
        // conflict is open (the held closure calls the same setter with the same arguments, so on
        // replay these checks run again), then creates the typed edit, executes it on the history
        // and records it through OnEdited.
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyString(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyBool property, bool? newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyBool(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyUrl property, string newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyUrl(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyDateTimeOffset property, DateTime? newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        // The picker's DateTime becomes a DateTimeOffset through the standard constructor, which
        // takes the local offset for unspecified or local kinds and zero for UTC; null clears the
        // value.
        var edit = Edits.EditPropertyDateTimeOffset(Entity, property, newValue is null ? null : new DateTimeOffset(newValue.Value));
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyInt32 property, int? newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyInt32(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyInt64 property, long? newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyInt64(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyEntityReference property, EntityResponse? newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyEntityReference(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyEntityReferenceCollection property, List<EntityResponse> newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyEntityReferenceCollection(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyLangStringCollection property, string lang, string newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, lang, newValue))) return;

        // A missing dictionary is created on the property first. The edit then gets a copy with
        // this language set, so the edit holds a new dictionary. For example, existing en "A" plus
        // de "B" gives a new dictionary with both entries, and an existing key is overwritten.
        property.Values ??= new Dictionary<string, string>();
        var dictionary = new Dictionary<string, string>(property.Values)
        {
            [lang] = newValue
        };

        var edit = Edits.EditPropertyLangStringCollection(Entity, property, dictionary);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyIso8601 property, Iso8601TemporalExpression newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyIso8601(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyGeo property, GeoJSON.Text.Feature.Feature? newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyGeo(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    private void SetMetadata(PropertyGeoCollection property, List<GeoJSON.Text.Feature.Feature> newValue)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newValue))) return;

        var edit = Edits.EditPropertyGeoCollection(Entity, property, newValue);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    // Commits a change to a property's value through the edit stack, so it survives undo and
    // reload and is saved like any other edit. Runs the supplied store mutation when the edit
    // is (re)applied.
    private void SaveProperty(MetapropertyBase property, Action apply)
    {
        // Checks only read-only; holding during a conflict is done by SetValue before it calls
        // this.
        if (IsReadOnly) return;

        // The apply action runs when the edit is applied, not here, so the lambdas below assign
        // the captured value only at that point.
        var edit = Edits.EditPropertyValue(Entity, property, apply);
        History.Execute(edit);
        OnEdited(edit, property.Uri);
    }

    // The typed setters below hold an edit while a conflict is open, as SetMetadata does, and
    // otherwise commit it through SaveProperty.
    private void SetValue(MetapropertyBase property, Action apply)
    {
        // The held closure calls SetValue again with the same apply action, so replay makes the
        // same assignment.
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetValue(property, apply))) return;
        SaveProperty(property, apply);
    }

    /// <summary>
    /// Adapters used by the row renderer. Types with a dedicated edit go through SetMetadata; the
    /// rest wrap a plain assignment to Value or Values in SetValue, so both kinds hold edits during
    /// a conflict and commit through the history.
    /// </summary>
    private void SetLocalizedText(PropertyLangStringCollection property, string language, string value) => SetMetadata(property, language, value);
    private void SetLocalizedText(PropertyLangString property, string value) => SetValue(property, () => property.Value = value);
    private void SetDateTimeOffset(PropertyDateTimeOffset property, DateTime? value) => SetMetadata(property, value);
    private void SetInt32(PropertyInt32 property, int? value) => SetMetadata(property, value);
    private void SetInt64(PropertyInt64 property, long? value) => SetMetadata(property, value);
    private void SetDouble(PropertyDouble property, double? value) => SetValue(property, () => property.Value = value);
    private void SetIso8601(PropertyIso8601 property, Iso8601TemporalExpression value) => SetMetadata(property, value);
    // The single-reference picker hands back a list; its first entry is the reference, none clears it.
    private void SetSingleReferences(PropertyEntityReference property, List<EntityResponse> references) => SetMetadata(property, references.FirstOrDefault());
    private void SetGeoFeature(PropertyGeo property, Feature? feature) => SetMetadata(property, feature);
    private void SetGeoFeatures(PropertyGeoCollection property, List<Feature> features) => SetMetadata(property, features);
    private void SetTextValues(PropertyStringCollection property, List<string> values) => SetValue(property, () => property.Values = values);
    private void SetTextValues(PropertyUrlCollection property, List<string> values) => SetValue(property, () => property.Values = values);
    private void SetInt32Values(PropertyInt32Collection property, List<int> values) => SetValue(property, () => property.Values = values);
    private void SetInt64Values(PropertyInt64Collection property, List<long> values) => SetValue(property, () => property.Values = values);
    private void SetDoubleValues(PropertyDoubleCollection property, List<double> values) => SetValue(property, () => property.Values = values);
    private void SetBoolValues(PropertyBoolCollection property, List<bool> values) => SetValue(property, () => property.Values = values);
    private void SetGuidValues(PropertyGuidCollection property, List<Guid> values) => SetValue(property, () => property.Values = values);
    private void SetIso8601Values(PropertyIso8601Collection property, List<Iso8601TemporalExpression> values) => SetValue(property, () => property.Values = values);
    private void SetDataType(PropertyDataType property, DataType? value) => SetValue(property, () => property.Value = value);
    private void SetLevelOfMeasurement(PropertyLevelOfMeasurement property, LevelOfMeasurement? value) => SetValue(property, () => property.Value = value);
    private void SetGeographicRole(PropertyGeographicRole property, GeographicRole? value) => SetValue(property, () => property.Value = value);
    private void SetInlineEntity(PropertyInlineEntity property, InlineEntity? value) => SetValue(property, () => property.Value = value);
    private void SetInlineEntities(PropertyInlineEntityCollection property, List<InlineEntity>? values) => SetValue(property, () => property.Values = values);
    // The single-concept picker hands back a list; its first entry is the concept, none clears it.
    private void SetConcept(PropertyConcept property, List<ConceptValue> values) => SetValue(property, () => property.Value = values.FirstOrDefault());
    private void SetConcepts(PropertyConceptCollection property, List<ConceptValue> values) => SetValue(property, () => property.Values = values);

    // Retry on the label and "Keep mine and save" on the conflict panel: with a conflict open the
    // local value wins and is saved again, otherwise the field's current value is saved again.
    private Task StartManualSave(MetadataPropertyViewModel model)
    {
        // A conflict is settled with the local value and the resolve task is returned so the
        // button awaits it; otherwise a retry is started and the method completes at once.
        if (_conflicts.ContainsKey(model.Property.Uri)) return ResolveConflictAsync(model.Property.Uri, useTheirs: false);
        RetrySave(model);
        return Task.CompletedTask;
    }

    // A finished save lets the parent refresh what it shows from the saved value.
    private Task AfterSaveAsync(string uri) => PropertySaved.InvokeAsync();

    // One item of an inline-entity list, edited by its own embedded form; a nested edit writes
    // the item back so the list's setter runs.
    private RenderFragment InlineItemTemplate(PropertyInlineEntityCollection property, CollectionItemContext<InlineEntity> ctx) => builder =>
    {
        builder.OpenComponent<InlineEntityEditor>(0);
        builder.AddComponentParameter(1, "Entity", ctx.Value);
        builder.AddComponentParameter(2, "ConfiguredLanguages", ConfiguredLanguages);
        builder.AddComponentParameter(3, "Changed", EventCallback.Factory.Create(this, () => ctx.ValueChanged.InvokeAsync(ctx.Value)));
        builder.CloseComponent();
    };

    /// <summary>
    /// When the property has no inline entity yet, an empty one is created and stored on first
    /// render, so the nested editor always has an object. That assignment does not go through the
    /// edit history.
    /// </summary>
    private InlineEntity EnsureInline(PropertyInlineEntity property) =>
        property.Value ??= NewInline(property);

    /// <summary>
    /// A new inline entity gets the property's value shape and an empty property list.
    /// </summary>
    private InlineEntity NewInline(MetapropertyBase property) => new()
    {
        ShapeUri = ResolveInlineShapeUri(property.Uri),
        Properties = new()
    };

    /// <summary>
    /// When the metadata context knows no value shape for the property, the inline entity gets an
    /// empty ShapeUri.
    /// </summary>
    private string ResolveInlineShapeUri(string propertyUri) =>
        MetadataContext.TryGetValueShapeUri(Entity.ShapeUri, propertyUri, out var uri) ? uri : string.Empty;

    // ── Choice conversions ───────────────────────────────────────────────

    private BooleanChoice ConvertNullableBoolToChoice(bool? value) =>
        value switch
        {
            true => BooleanChoice.Yes,
            false => BooleanChoice.No,
            null => BooleanChoice.NotSelected
        };

    /// <summary>
    /// Any choice value outside the three named ones also maps to null, which clears the property.
    /// </summary>
    private bool? ConvertChoiceToNullableBool(BooleanChoice choice) =>
        choice switch
        {
            BooleanChoice.Yes => true,
            BooleanChoice.No => false,
            BooleanChoice.NotSelected => null,
            _ => null
        };

    /// <summary>
    /// Holding uses the choice overload, so replay converts the choice again before calling the
    /// bool setter.
    /// </summary>
    private void SetMetadata(PropertyBool property, BooleanChoice newChoice)
    {
        if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newChoice))) return;
        var nullableBool = ConvertChoiceToNullableBool(newChoice);
        SetMetadata(property, nullableBool);
    }

    private static bool IsValidUrl(string value) =>
        !string.IsNullOrWhiteSpace(value) && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

    public void Dispose()
    {
        // Set first, so callbacks already queued on the renderer see the form as closed.
        _disposed = true;
        if (_live != null) _live.Changed -= OnLiveChanged;
        if (Edits is IMetadataEditRecovery recovery)
            recovery.UnregisterCheckpoint(_editorRegistrationId);
        // Cancelling before disposing ends the periodic loop and any pending highlight clears
        // through their cancellation handlers.
        _lifetime.Cancel();
        _lifetime.Dispose();
    }

    /// <summary>
    /// The picker takes a list, so a set reference becomes a one-item list with the property's
    /// shape and an empty reference becomes an empty list.
    /// </summary>
    private static List<EntityRef> SingleRefList(PropertyEntityReference property) =>
        property.Value.HasValue
            ? [new EntityRef(property.Value, property.ShapeUri)]
            : [];

    /// <summary>
    /// A label "Keywords" gives "Add keywords"; a blank label gives "Add".
    /// </summary>
    private static string AddLabelFor(MetadataPropertyViewModel model) =>
        string.IsNullOrWhiteSpace(model.Label) ? "Add" : $"Add {model.Label.ToLowerInvariant()}";

    /// <summary>Current edit state for each field being saved, keyed by property URI.</summary>
    private readonly Dictionary<string, FieldSaveState> _saveState = new();

    /// <summary>
    /// Remote-change callouts per URI with who made the change and when. They expire after
    /// RemoteMarkLifetime, are replaced by the user's own edit, and their keys are sent to the
    /// parent.
    /// </summary>
    private readonly Dictionary<string, RemoteEditInfo> _remoteChanges = new();

    /// <summary>
    /// Open conflicts per URI. Property holds the remote value, or null for a remote removal; Mine
    /// collects local edits held until the user chooses.
    /// </summary>
    private readonly Dictionary<string, ConflictInfo> _conflicts = new();

    /// <summary>
    /// URIs currently highlighted after a remote update; each entry is removed about 2.4 seconds
    /// after it is added.
    /// </summary>
    private readonly HashSet<string> _flashing = new();

    /// <summary>
    /// Save counter per URI; a missing entry reads as 0 through CurrentGeneration.
    /// </summary>
    private readonly Dictionary<string, int> _saveGeneration = new();

    /// <summary>
    /// Last text seen in each field's inputs, kept until the edit commits, the row loses focus
    /// without an open conflict, or a conflict is resolved.
    /// </summary>
    private readonly Dictionary<string, string> _typed = new();

    /// <summary>
    /// Row element per URI, captured on each render and used to focus a requested field; cleared on
    /// an entity switch so old rows are not targeted.
    /// </summary>
    private readonly Dictionary<string, ElementReference> _fieldElements = new();

    /// <summary>
    /// Cancelled in Dispose to stop the periodic loop and pending highlight clears.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    /// <summary>
    /// One id per form instance, so several forms can register and unregister checkpoints with the
    /// same recovery service without affecting each other.
    /// </summary>
    private readonly Guid _editorRegistrationId = Guid.NewGuid();

    /// <summary>The view model for each form control.</summary>
    public List<MetadataPropertyViewModel> PropertyViewModels { get; set; } = new();

    /// <summary>
    /// Shows a loading placeholder until both the entity and the metadata context are present.
    /// Otherwise it cascades the combined read-only state as "MetadataReadOnly", so nested editors
    /// that take that value inherit it, and renders the header, the recovery banner and one row per
    /// active field.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        if (Entity == null || MetadataContext == null)
        {
            __builder.AddMarkupContent(0, "<div>Loading...</div>");
            return;
        }
        __builder.OpenComponent<CascadingValue<bool>>(1);
        __builder.AddComponentParameter(2, "Name", "MetadataReadOnly");
        __builder.AddComponentParameter(3, "Value", IsReadOnly);
        __builder.AddComponentParameter(4, "ChildContent", (RenderFragment)((__builder2) =>
        {
            __builder2.OpenElement(5, "div");
            __builder2.AddAttribute(6, "class", ContainerCssClass);
            // Embedded forms skip the header. The title is the selected topic or "Metadata", and
            // the subtitle reads, for example, "2 of 4 required fields completed" in the
            // required-fields view.
            if (!Embedded)
            {
                __builder2.OpenElement(7, "div");
                __builder2.AddAttribute(8, "class", "metaform-header");
                __builder2.OpenElement(9, "div");
                __builder2.AddAttribute(10, "style", "min-width: 0;");
                __builder2.OpenElement(11, "div");
                __builder2.AddAttribute(12, "class", "metaform-title");
                __builder2.AddContent(13, string.IsNullOrWhiteSpace(SelectedTopic) ? "Metadata" : SelectedTopic);
                __builder2.CloseElement();
                __builder2.AddMarkupContent(14, "\r\n                    ");
                __builder2.OpenElement(15, "div");
                __builder2.AddAttribute(16, "class", "metaform-subtitle");
                __builder2.AddContent(17, ActiveFilledCount);
                __builder2.AddContent(18, " of ");
                __builder2.AddContent(19, ActiveTotalCount);
                __builder2.AddContent(20, " ");
                __builder2.AddContent(21, IsRequiredFieldsView ? "required fields" : "fields");
                __builder2.AddContent(22, " completed");
                __builder2.CloseElement();
                __builder2.CloseElement();
                __builder2.CloseElement();
            }
            // The session-expired text wins over a recovery error. Sign-in is offered only for an
            // expired session, while discard is offered in both cases and is disabled while any
            // field is saving.
            if (_needsAuthentication || _recoveryError is not null)
            {
                __builder2.OpenElement(23, "div");
                __builder2.AddAttribute(24, "role", "alert");
                __builder2.AddAttribute(25, "style", "padding: 12px;");
                __builder2.OpenElement(26, "p");
                __builder2.AddContent(27, _needsAuthentication
                        ? "Your session has expired. Sign in to save your changes."
                        : _recoveryError);
                __builder2.CloseElement();
                if (_needsAuthentication)
                {
                    __builder2.OpenComponent<FluentButton>(28);
                    __builder2.AddComponentParameter(29, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(SignInAsync)));
                    __builder2.AddAttribute(30, "ChildContent", (RenderFragment)((__builder3) =>
                    {
                        __builder3.AddContent(31, "Save draft and sign in");
                    }));
                    __builder2.CloseComponent();
                }
                __builder2.OpenComponent<FluentButton>(32);
                __builder2.AddComponentParameter(33, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, new Func<Task>(DiscardDraftAsync)));
                __builder2.AddComponentParameter(34, "Disabled", _saveState.Values.Any(p => p.Status == FieldSaveStatus.Saving));
                __builder2.AddAttribute(35, "ChildContent", (RenderFragment)((__builder3) =>
                {
                    __builder3.AddContent(36, "Discard draft and reload");
                }));
                __builder2.CloseComponent();
                __builder2.CloseElement();
            }
            __builder2.OpenElement(37, "div");
            __builder2.AddAttribute(38, "class", Embedded ? "metaform-embedded-fields" : "metaform-scroll");
            string? __currentTopic = null;
            // The required-fields view explains an empty list instead of showing an empty area.
            if (IsRequiredFieldsView && !ActiveFields.Any())
            {
                __builder2.AddMarkupContent(39, "<div class=\"metaform-group-empty\">No active profile requires any field.</div>");
            }
            foreach (MetadataPropertyViewModel propertyModel in ActiveFields)
            {
                string uri = propertyModel.Property.Uri;
                ConflictInfo? conflict = GetConflict(uri);
                // Headings appear only in the required-fields view, one each time the topic
                // differs from the previous row's. The "Go to topic" button appears only when the
                // parent handles TopicRequested.
                if (IsRequiredFieldsView && propertyModel.Topic != __currentTopic)
                {
                    __currentTopic = propertyModel.Topic;
                    string topicName = propertyModel.Topic;
                    __builder2.OpenElement(40, "div");
                    __builder2.AddAttribute(41, "class", "metaform-group");
                    __builder2.SetKey("group:" + topicName);
                    __builder2.OpenElement(42, "span");
                    __builder2.AddAttribute(43, "class", "metaform-group-name");
                    __builder2.AddContent(44, topicName);
                    __builder2.CloseElement();
                    if (TopicRequested.HasDelegate)
                    {
                        __builder2.OpenElement(45, "button");
                        __builder2.AddAttribute(46, "type", "button");
                        __builder2.AddAttribute(47, "class", "metaform-group-link");
                        __builder2.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => TopicRequested.InvokeAsync(topicName)));
                        __builder2.AddContent(49, "Go to topic");
                        __builder2.CloseElement();
                    }
                    __builder2.CloseElement();
                }
                var editors = EditorsOf(uri);
                // Each row is wrapped with its view model and a tuple of the state the row
                // fragment reads: CSS, save status, slowness, callout, conflict, languages,
                // read-only state, other editors and callout age. The key by URI keeps each row
                // matched to its field when rows are added, removed or reordered.
                __builder2.OpenComponent<StableRenderRegion>(50);
                __builder2.AddComponentParameter(51, "Value", propertyModel);
                __builder2.AddComponentParameter(52, "Context", (
                    Css: FieldCssClasses(uri),
                    SaveStatus: GetSave(uri)?.Status,
                    Slow: GetSave(uri)?.Slow,
                    Remote: GetRemote(uri),
                    Conflict: conflict,
                    ConfiguredLanguages,
                    IsReadOnly,
                    Peers: (
                        Editors: LivePerson.Key(editors),
                        PeerAge: GetRemote(uri)?.Age(DateTime.UtcNow))));
                __builder2.AddAttribute(53, "ChildContent", PropertyRow(propertyModel, uri, editors, conflict));
                __builder2.SetKey(uri);
                __builder2.CloseComponent();
            }
            __builder2.CloseElement();
            __builder2.CloseElement();
        }));
        __builder.CloseComponent();
    }

    /// <summary>
    /// Remote-change callouts are dropped once they are this old; the periodic loop checks every 15
    /// seconds, so a callout can stay up to that much longer.
    /// </summary>
    public static readonly TimeSpan RemoteMarkLifetime = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Item editors for the collection rows. A cleared text item becomes an empty string, not null.
    /// </summary>
    private RenderFragment StringItemTemplate(CollectionItemContext<string> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentTextInput>(221);
            __builder4.AddComponentParameter(222, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(223, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(224, "AutoComplete", "off");
            __builder4.AddComponentParameter(225, "Style", "width: 100%;");
            __builder4.AddComponentParameter(226, "Value", ctx.Value);
            __builder4.AddComponentParameter(227, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => ctx.ValueChanged.InvokeAsync(v ?? string.Empty)));
            __builder4.CloseComponent();
        };
    }

    /// <summary>
    /// Same validity rule as a single URL field: the icon turns green and an open-in-new-tab button
    /// appears only for http or https values.
    /// </summary>
    private RenderFragment UrlItemTemplate(CollectionItemContext<string> ctx)
    {
        return (__builder4) =>
        {
            bool isValidUrl = IsValidUrl(ctx.Value);
            __builder4.OpenElement(239, "div");
            __builder4.AddAttribute(240, "class", "metaform-url");
            __builder4.OpenElement(241, "span");
            __builder4.AddAttribute(242, "class", "metaform-url-icon " + (isValidUrl ? "valid" : string.Empty));
            __builder4.OpenComponent<FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Link>>(243);
            __builder4.AddComponentParameter(244, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Link());
            __builder4.AddComponentParameter(245, "Color", (Color?)Color.Custom);
            __builder4.AddComponentParameter(246, "Style", isValidUrl ? "color: var(--status-success);" : "color: var(--neutral-foreground-hint);");
            __builder4.CloseComponent();
            __builder4.CloseElement();
            __builder4.AddMarkupContent(247, "\r\n                                        ");
            __builder4.OpenComponent<FluentTextInput>(248);
            __builder4.AddComponentParameter(249, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(250, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(251, "AutoComplete", "off");
            __builder4.AddComponentParameter(252, "Style", "flex: 1;");
            __builder4.AddComponentParameter(253, "Value", ctx.Value);
            __builder4.AddComponentParameter(254, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) => ctx.ValueChanged.InvokeAsync(v ?? string.Empty)));
            __builder4.CloseComponent();
            if (isValidUrl)
            {
                __builder4.OpenComponent<FluentAnchorButton>(255);
                __builder4.AddComponentParameter(256, "Href", ctx.Value);
                __builder4.AddComponentParameter(257, "Target", (LinkTarget?)LinkTarget.Blank);
                __builder4.AddComponentParameter(258, "Appearance", (ButtonAppearance?)ButtonAppearance.Subtle);
                __builder4.AddComponentParameter(259, "Title", "Open in new tab");
                __builder4.AddAttribute(260, "ChildContent", (RenderFragment)((__builder5) =>
                {
                    __builder5.OpenComponent<FluentIcon<Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Open>>(261);
                    __builder5.AddComponentParameter(262, "Value", new Microsoft.FluentUI.AspNetCore.Components.Icons.Regular.Size16.Open());
                    __builder5.CloseComponent();
                }));
                __builder4.CloseComponent();
            }
            __builder4.CloseElement();
        };
    }

    /// <summary>
    /// A cleared number input reports null, which becomes 0 for the item; the long, double and bool
    /// item editors below do the same with 0L, 0d and false.
    /// </summary>
    private RenderFragment IntegerItemTemplate(CollectionItemContext<int> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentNumberInput<int?>>(269);
            __builder4.AddComponentParameter(270, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(271, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(272, "Style", "width: 100%;");
            __builder4.AddComponentParameter(273, "Value", (int?)ctx.Value);
            __builder4.AddComponentParameter(274, "ValueChanged", EventCallback.Factory.Create<int?>(this, (int? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment LongItemTemplate(CollectionItemContext<long> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentNumberInput<long?>>(281);
            __builder4.AddComponentParameter(282, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(283, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(284, "Style", "width: 100%;");
            __builder4.AddComponentParameter(285, "Value", (long?)ctx.Value);
            __builder4.AddComponentParameter(286, "ValueChanged", EventCallback.Factory.Create<long?>(this, (long? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment DoubleItemTemplate(CollectionItemContext<double> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentNumberInput<double?>>(293);
            __builder4.AddComponentParameter(294, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(295, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(296, "Style", "width: 100%;");
            __builder4.AddComponentParameter(297, "Value", (double?)ctx.Value);
            __builder4.AddComponentParameter(298, "ValueChanged", EventCallback.Factory.Create<double?>(this, (double? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    private RenderFragment BooleanItemTemplate(CollectionItemContext<bool> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<BooleanSegmentedControl>(305);
            __builder4.AddComponentParameter(306, "Value", (bool?)ctx.Value);
            __builder4.AddComponentParameter(307, "ValueChanged", EventCallback.Factory.Create<bool?>(this, (bool? v) => ctx.ValueChanged.InvokeAsync(v.GetValueOrDefault())));
            __builder4.CloseComponent();
        };
    }

    /// <summary>
    /// Text that does not parse as a Guid leaves the item's previous value in place, so a
    /// half-typed Guid is not stored.
    /// </summary>
    private RenderFragment GuidItemTemplate(CollectionItemContext<Guid> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<FluentTextInput>(314);
            __builder4.AddComponentParameter(315, "ReadOnly", IsReadOnly);
            __builder4.AddComponentParameter(316, "Placeholder", ReadOnlyPlaceholder);
            __builder4.AddComponentParameter(317, "AutoComplete", "off");
            __builder4.AddComponentParameter(318, "Style", "width: 100%; font-family: var(--font-monospace, monospace);");
            __builder4.AddComponentParameter(319, "Value", ctx.Value.ToString());
            __builder4.AddComponentParameter(320, "ValueChanged", EventCallback.Factory.Create<string>(this, (string v) =>
                ctx.ValueChanged.InvokeAsync(Guid.TryParse(v, out var guid) ? guid : ctx.Value)));
            __builder4.CloseComponent();
        };
    }

    /// <summary>
    /// The ISO 8601 control's value is passed to the collection item unchanged.
    /// </summary>
    private RenderFragment TemporalItemTemplate(CollectionItemContext<Iso8601TemporalExpression> ctx)
    {
        return (__builder4) =>
        {
            __builder4.OpenComponent<Iso8601Control>(327);
            __builder4.AddComponentParameter(328, "Value", ctx.Value);
            __builder4.AddComponentParameter(329, "ValueChanged", EventCallback.Factory.Create<Iso8601TemporalExpression>(this, (Iso8601TemporalExpression v) => ctx.ValueChanged.InvokeAsync(v)));
            __builder4.CloseComponent();
        };
    }

    /// <summary>
    /// One field row. Focus and input events bubble up from the inner controls, so focusin,
    /// focusout and input on the row element track which field is being edited and what has been
    /// typed. A tabindex of -1 lets OnAfterRenderAsync focus the row from code, and the element is
    /// captured for that on each render.
    /// </summary>
    private RenderFragment PropertyRow(MetadataPropertyViewModel propertyModel, string uri, IReadOnlyList<LivePerson> editors, ConflictInfo? conflict) => builder =>
    {
        builder.OpenElement(54, "div");
        builder.AddAttribute(55, "data-row-anchor", uri);
        builder.AddAttribute(56, "class", FieldCssClasses(uri));
        builder.AddAttribute(57, "tabindex", "-1");
        builder.AddAttribute(58, "onfocusin", EventCallback.Factory.Create<FocusEventArgs>(this, () => SetEditing(uri)));
        builder.AddAttribute(59, "onfocusout", EventCallback.Factory.Create<FocusEventArgs>(this, () => ClearEditing(uri)));
        // Oninput also bubbles up from the inner inputs, so any keystroke in the row notes the
        // typed text for this uri.
        builder.AddAttribute(60, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, e => NoteTyping(uri, e)));
        builder.AddAttribute(61, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, e => HandleFieldKeyDownAsync(e, propertyModel)));
        builder.AddElementReferenceCapture(62, element => _fieldElements[uri] = element);

        builder.OpenComponent<MetadataPropertyLabel>(63);
        builder.AddComponentParameter(64, "Model", propertyModel);
        builder.AddComponentParameter(65, "Remote", GetRemote(uri));
        builder.AddComponentParameter(66, "Save", GetSave(uri));
        builder.AddComponentParameter(67, "OnDismissRemote", EventCallback.Factory.Create(this, () => DismissRemoteAsync(uri)));
        // Retry on the label uses the same path as "Keep mine and save", so with a conflict open
        // it resolves the conflict with the local value.
        builder.AddComponentParameter(68, "OnRetry", EventCallback.Factory.Create(this, () => StartManualSave(propertyModel)));
        builder.AddComponentParameter(69, "OnOpenDetails", EventCallback.Factory.Create(this, () => OpenDetailsAsync(propertyModel)));
        builder.CloseComponent();

        builder.OpenElement(71, "div");
        // The row takes the color class of the first listed other editor, and the tag names
        // everyone editing it.
        builder.AddAttribute(72, "class", "metaform-control " + (editors.Count > 0 ? "editing-by " + editors[0].ColorClass : string.Empty));
        if (editors.Count > 0)
        {
            builder.OpenElement(73, "span");
            builder.AddAttribute(74, "class", "metaform-editing-tag");
            builder.AddContent(75, LivePerson.Sentence(editors, "editing"));
            builder.CloseElement();
        }

        // Distribution file facts are shown as text with a note, whatever their property type, and
        // offer no input.
        if (IsFileFact(propertyModel.Property))
        {
            var text = FileFactText(propertyModel.Property);

            if (text.Length > 0)
            {
                builder.OpenElement(76, "div");
                builder.AddAttribute(77, "class", "metaform-readonly");
                builder.AddContent(78, text);
                builder.CloseElement();
            }
            else
            {
                builder.AddMarkupContent(79, "<div class=\"metaform-readonly-empty\">Not set</div>");
            }

            builder.AddMarkupContent(80, "<div class=\"metaform-readonly-note\">Recorded by the catalog and cannot be edited.</div>");
        }
        else
        {
            // The first matching branch wins, so order matters: for example, the value-label
            // collection branch must come before the general inline-entity collection branch,
            // which would otherwise take it.
            object property = propertyModel.Property;

            // A text property is read-only for a data column name, a picklist when the view model
            // has allowed values, and a free text input otherwise.
            if (property is PropertyString propertyString)
            {
                if (IsDataColumnName(propertyString))
                {
                    builder.OpenElement(81, "div");
                    builder.AddAttribute(82, "class", "metaform-readonly metaform-mono");
                    builder.AddContent(83, propertyString.Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(85, "<div class=\"metaform-readonly-note\">The name comes from the data file and cannot be edited here.</div>");
                }
                else if (propertyModel.PicklistValues.Count > 0)
                {
                    builder.OpenComponent<PicklistSelectControl>(86);
                    builder.AddComponentParameter(87, "Options", propertyModel.PicklistValues);
                    builder.AddComponentParameter(88, "Required", propertyModel.IsMandatory);
                    builder.AddComponentParameter(89, "Placeholder", "Not set");
                    builder.AddComponentParameter(90, "Value", propertyString.Value);
                    builder.AddComponentParameter(91, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetMetadata(propertyString, value)));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<FluentTextInput>(92);
                    builder.AddComponentParameter(93, "ReadOnly", IsReadOnly);
                    builder.AddComponentParameter(94, "Placeholder", ReadOnlyPlaceholder);
                    builder.AddComponentParameter(95, "AutoComplete", "off");
                    builder.AddComponentParameter(96, "Appearance", TextInputAppearance.FilledDarker);
                    builder.AddComponentParameter(97, "Style", "width: 100%;");
                    builder.AddComponentParameter(98, "Required", propertyModel.IsMandatory);
                    builder.AddComponentParameter(99, "Value", propertyString.Value);
                    builder.AddComponentParameter(100, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetMetadata(propertyString, value)));
                    builder.CloseComponent();
                }
            }
            else if (property is PropertyLangStringCollection mlProperty)
            {
                // One labeled textbox per configured file language.
                builder.OpenElement(101, "div");
                // Three configured languages give two columns, a single language gives one; the
                // grid decides how many rows.
                builder.AddAttribute(102, "style", $"display: grid; grid-template-columns: repeat({(ConfiguredLanguages.Count > 1 ? 2 : 1)}, minmax(0, 1fr)); gap: 14px;");
                foreach (string language in ConfiguredLanguages)
                {
                    // A language without a value shows an empty input; typing into it adds that
                    // language through SetLocalizedText.
                    string text = mlProperty.Values?.GetTextForLanguage(language) ?? string.Empty;

                    builder.OpenElement(103, "div");
                    builder.OpenElement(104, "div");
                    builder.AddAttribute(105, "class", "metaform-langtag");
                    builder.AddAttribute(106, "style", "margin-bottom: 4px;");
                    builder.AddContent(107, $"({language})");
                    builder.CloseElement();

                    if (propertyModel.IsMultiline)
                    {
                        builder.OpenComponent<FluentTextArea>(110);
                        builder.AddComponentParameter(111, "ReadOnly", IsReadOnly);
                        builder.AddComponentParameter(112, "Placeholder", ReadOnlyPlaceholder);
                        builder.AddComponentParameter(113, "Height", "100px;");
                        builder.AddComponentParameter(114, "Appearance", TextAreaAppearance.FilledDarker);
                        builder.AddComponentParameter(115, "Style", "width: 100%;");
                        builder.AddComponentParameter(116, "Required", propertyModel.IsMandatory);
                        builder.AddComponentParameter(117, "Value", text);
                        builder.AddComponentParameter(118, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetLocalizedText(mlProperty, language, value)));
                        builder.CloseComponent();

                        if (!IsReadOnly)
                        {
                            builder.OpenElement(119, "div");
                            builder.AddAttribute(120, "class", "metaform-charcount");
                            // Counts the stored text, not the text being typed: "1 character", "0
                            // characters", "12 characters".
                            builder.AddContent(121, $"{text.Length} {(text.Length == 1 ? "character" : "characters")}");
                            builder.CloseElement();
                        }
                    }
                    else
                    {
                        builder.OpenComponent<FluentTextInput>(124);
                        builder.AddComponentParameter(125, "ReadOnly", IsReadOnly);
                        builder.AddComponentParameter(126, "Placeholder", ReadOnlyPlaceholder);
                        builder.AddComponentParameter(127, "AutoComplete", "off");
                        builder.AddComponentParameter(128, "Appearance", TextInputAppearance.FilledDarker);
                        builder.AddComponentParameter(129, "Style", "width: 100%;");
                        builder.AddComponentParameter(130, "Required", propertyModel.IsMandatory);
                        builder.AddComponentParameter(131, "Value", text);
                        builder.AddComponentParameter(132, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetLocalizedText(mlProperty, language, value)));
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                }
                builder.CloseElement();
            }
            else if (property is PropertyUrl uriProperty)
            {
                // An empty or non-http value gives a grey icon and no open button.
                var valid = IsValidUrl(uriProperty.Value);

                builder.OpenElement(133, "div");
                builder.AddAttribute(134, "class", "metaform-url");
                builder.OpenElement(135, "span");
                builder.AddAttribute(136, "class", "metaform-url-icon " + (valid ? "valid" : ""));
                builder.OpenComponent<FluentIcon<Icons.Regular.Size16.Link>>(137);
                builder.AddComponentParameter(138, "Value", new Icons.Regular.Size16.Link());
                builder.AddComponentParameter(139, "Color", Color.Info);
                builder.AddComponentParameter(140, "Style", valid ? "color: var(--status-success);" : "color: var(--neutral-foreground-hint);");
                builder.CloseComponent();
                builder.CloseElement();

                builder.OpenComponent<FluentTextInput>(142);
                builder.AddComponentParameter(143, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(144, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(145, "AutoComplete", "off");
                builder.AddComponentParameter(146, "Style", "flex: 1;");
                builder.AddComponentParameter(147, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(148, "Value", uriProperty.Value);
                builder.AddComponentParameter(149, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetMetadata(uriProperty, value)));
                builder.CloseComponent();

                if (valid)
                {
                    builder.OpenComponent<FluentAnchorButton>(150);
                    builder.AddComponentParameter(151, "Href", uriProperty.Value);
                    builder.AddComponentParameter(152, "Target", LinkTarget.Blank);
                    builder.AddComponentParameter(153, "Appearance", ButtonAppearance.Subtle);
                    builder.AddComponentParameter(154, "Title", "Open in new tab");
                    builder.AddAttribute(155, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<FluentIcon<Icons.Regular.Size16.Open>>(156);
                        content.AddComponentParameter(157, "Value", new Icons.Regular.Size16.Open());
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }
            else if (property is PropertyDateTimeOffset dateTimeProperty)
            {
                // The picker shows the offset's DateTime part, so the stored offset is not shown
                // and a saved value gets the offset chosen by SetMetadata for the picker's kind.
                var offset = dateTimeProperty.Value;

                builder.OpenComponent<FluentDatePicker<DateTime?>>(158);
                builder.AddComponentParameter(159, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(160, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(161, "Style", "width: 100%;");
                builder.AddComponentParameter(162, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(163, "Value", (DateTime?)offset?.DateTime);
                builder.AddComponentParameter(164, "ValueChanged", EventCallback.Factory.Create<DateTime?>(this, value => SetDateTimeOffset(dateTimeProperty, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyBool propertyBool)
            {
                // The segmented control reports a nullable bool, so the user can also clear the
                // value.
                builder.OpenComponent<BooleanSegmentedControl>(165);
                builder.AddComponentParameter(166, "Value", propertyBool.Value);
                builder.AddComponentParameter(167, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(168, "ValueChanged", EventCallback.Factory.Create<bool?>(this, value => SetMetadata(propertyBool, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyInt32 propertyInt32)
            {
                builder.OpenComponent<FluentNumberInput<int?>>(169);
                builder.AddComponentParameter(170, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(171, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(172, "Style", "width: 100%;");
                builder.AddComponentParameter(173, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(174, "Value", propertyInt32.Value);
                builder.AddComponentParameter(175, "ValueChanged", EventCallback.Factory.Create<int?>(this, value => SetInt32(propertyInt32, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyInt64 propertyInt64)
            {
                builder.OpenComponent<FluentNumberInput<long?>>(176);
                builder.AddComponentParameter(177, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(178, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(179, "Style", "width: 100%;");
                builder.AddComponentParameter(180, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(181, "Value", propertyInt64.Value);
                builder.AddComponentParameter(182, "ValueChanged", EventCallback.Factory.Create<long?>(this, value => SetInt64(propertyInt64, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyIso8601 propertyIso8601)
            {
                builder.OpenComponent<Iso8601Control>(183);
                builder.AddComponentParameter(184, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(185, "Value", propertyIso8601.Value);
                builder.AddComponentParameter(186, "ValueChanged", EventCallback.Factory.Create<Iso8601TemporalExpression>(this, value => SetIso8601(propertyIso8601, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyEntityReference propertyEntityRef)
            {
                // The single picker reports a list, and SetSingleReferences keeps only its first
                // entry.
                builder.OpenComponent<EntityReferencePicker>(187);
                builder.AddComponentParameter(188, "Multiple", false);
                builder.AddComponentParameter(189, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(190, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(191, "SelectedReferences", SingleRefList(propertyEntityRef));
                builder.AddComponentParameter(192, "ReferenceShapeUris", propertyModel.ReferenceShapeUris);
                builder.AddComponentParameter(193, "Languages", ConfiguredLanguages);
                builder.AddComponentParameter(194, "ValueChanged", EventCallback.Factory.Create<List<EntityResponse>>(this, references => SetSingleReferences(propertyEntityRef, references)));
                builder.CloseComponent();
            }
            else if (property is PropertyEntityReferenceCollection propertyEntityRefCollection)
            {
                builder.OpenComponent<EntityReferencePicker>(195);
                builder.AddComponentParameter(196, "Multiple", true);
                builder.AddComponentParameter(197, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(198, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(199, "SelectedReferences", propertyEntityRefCollection.Values ?? new List<EntityRef>());
                builder.AddComponentParameter(200, "ReferenceShapeUris", propertyModel.ReferenceShapeUris);
                builder.AddComponentParameter(201, "Languages", ConfiguredLanguages);
                // The whole collection is replaced, not merged.
                builder.AddComponentParameter(202, "ValueChanged", EventCallback.Factory.Create<List<EntityResponse>>(this, references => SetMetadata(propertyEntityRefCollection, references)));
                builder.CloseComponent();
            }
            else if (property is PropertyGeo geoProperty)
            {
                // Single geometry uses Value and ValueChanged, while the collection branch below
                // uses Values and ValuesChanged.
                builder.OpenComponent<GeoControl>(203);
                builder.AddComponentParameter(204, "Multiple", false);
                builder.AddComponentParameter(205, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(206, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(207, "Value", geoProperty.Value);
                builder.AddComponentParameter(208, "ValueChanged", EventCallback.Factory.Create<Feature>(this, feature => SetGeoFeature(geoProperty, feature)));
                builder.CloseComponent();
            }
            else if (property is PropertyGeoCollection geoCollectionProperty)
            {
                builder.OpenComponent<GeoControl>(209);
                builder.AddComponentParameter(210, "Multiple", true);
                builder.AddComponentParameter(211, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(212, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(213, "Values", geoCollectionProperty.Values);
                builder.AddComponentParameter(214, "ValuesChanged", EventCallback.Factory.Create<List<Feature>>(this, features => SetGeoFeatures(geoCollectionProperty, features)));
                builder.CloseComponent();
            }
            else if (property is PropertyStringCollection stringColl)
            {
                // New entries start empty; every list change commits the whole list through
                // SetTextValues.
                builder.OpenComponent<CollectionEditor<string>>(215);
                builder.AddComponentParameter(216, "Items", stringColl.Values);
                builder.AddComponentParameter(217, "NewItem", new Func<string>(() => string.Empty));
                builder.AddComponentParameter(218, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(219, "ItemsChanged", EventCallback.Factory.Create<List<string>>(this, items => SetTextValues(stringColl, items)));
                builder.AddAttribute(220, "ItemTemplate", new RenderFragment<CollectionItemContext<string>>(StringItemTemplate));
                builder.CloseComponent();

                // A file-language repeated field defaults to the configured file
                // languages, so name the default and say what filling it actually means.
                if (DefaultsToFileLanguages(stringColl))
                {
                    builder.OpenElement(228, "div");
                    builder.AddAttribute(229, "class", "metaform-field-hint");
                    builder.AddContent(230, "Same as the file languages: ");
                    builder.AddContent(231, string.Join(", ", ConfiguredLanguages));
                    builder.AddContent(232, ". Set this only when the data language differs.");
                    builder.CloseElement();
                }
            }
            else if (property is PropertyUrlCollection urlColl)
            {
                builder.OpenComponent<CollectionEditor<string>>(233);
                builder.AddComponentParameter(234, "Items", urlColl.Values);
                builder.AddComponentParameter(235, "NewItem", new Func<string>(() => string.Empty));
                builder.AddComponentParameter(236, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(237, "ItemsChanged", EventCallback.Factory.Create<List<string>>(this, items => SetTextValues(urlColl, items)));
                builder.AddAttribute(238, "ItemTemplate", new RenderFragment<CollectionItemContext<string>>(UrlItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyInt32Collection int32Coll)
            {
                builder.OpenComponent<CollectionEditor<int>>(263);
                builder.AddComponentParameter(264, "Items", int32Coll.Values);
                builder.AddComponentParameter(265, "NewItem", new Func<int>(() => 0));
                builder.AddComponentParameter(266, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(267, "ItemsChanged", EventCallback.Factory.Create<List<int>>(this, items => SetInt32Values(int32Coll, items)));
                builder.AddAttribute(268, "ItemTemplate", new RenderFragment<CollectionItemContext<int>>(IntegerItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyInt64Collection int64Coll)
            {
                builder.OpenComponent<CollectionEditor<long>>(275);
                builder.AddComponentParameter(276, "Items", int64Coll.Values);
                builder.AddComponentParameter(277, "NewItem", new Func<long>(() => 0L));
                builder.AddComponentParameter(278, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(279, "ItemsChanged", EventCallback.Factory.Create<List<long>>(this, items => SetInt64Values(int64Coll, items)));
                builder.AddAttribute(280, "ItemTemplate", new RenderFragment<CollectionItemContext<long>>(LongItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyDoubleCollection doubleColl)
            {
                builder.OpenComponent<CollectionEditor<double>>(287);
                builder.AddComponentParameter(288, "Items", doubleColl.Values);
                builder.AddComponentParameter(289, "NewItem", new Func<double>(() => 0d));
                builder.AddComponentParameter(290, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(291, "ItemsChanged", EventCallback.Factory.Create<List<double>>(this, items => SetDoubleValues(doubleColl, items)));
                builder.AddAttribute(292, "ItemTemplate", new RenderFragment<CollectionItemContext<double>>(DoubleItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyBoolCollection boolColl)
            {
                builder.OpenComponent<CollectionEditor<bool>>(299);
                builder.AddComponentParameter(300, "Items", boolColl.Values);
                builder.AddComponentParameter(301, "NewItem", new Func<bool>(() => false));
                builder.AddComponentParameter(302, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(303, "ItemsChanged", EventCallback.Factory.Create<List<bool>>(this, items => SetBoolValues(boolColl, items)));
                builder.AddAttribute(304, "ItemTemplate", new RenderFragment<CollectionItemContext<bool>>(BooleanItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyGuidCollection guidColl)
            {
                builder.OpenComponent<CollectionEditor<Guid>>(308);
                builder.AddComponentParameter(309, "Items", guidColl.Values);
                // New Guid items start with a freshly generated Guid instead of an empty one.
                builder.AddComponentParameter(310, "NewItem", new Func<Guid>(() => Guid.NewGuid()));
                builder.AddComponentParameter(311, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(312, "ItemsChanged", EventCallback.Factory.Create<List<Guid>>(this, items => SetGuidValues(guidColl, items)));
                builder.AddAttribute(313, "ItemTemplate", new RenderFragment<CollectionItemContext<Guid>>(GuidItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyIso8601Collection isoColl)
            {
                builder.OpenComponent<CollectionEditor<Iso8601TemporalExpression>>(321);
                builder.AddComponentParameter(322, "Items", isoColl.Values);
                builder.AddComponentParameter(323, "NewItem", new Func<Iso8601TemporalExpression>(() => new Iso8601TemporalExpression()));
                builder.AddComponentParameter(324, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(325, "ItemsChanged", EventCallback.Factory.Create<List<Iso8601TemporalExpression>>(this, items => SetIso8601Values(isoColl, items)));
                builder.AddAttribute(326, "ItemTemplate", new RenderFragment<CollectionItemContext<Iso8601TemporalExpression>>(TemporalItemTemplate));
                builder.CloseComponent();
            }
            else if (property is PropertyLangString langStr)
            {
                // The language tag appears only when the value carries a language.
                if (!string.IsNullOrEmpty(langStr.Language))
                {
                    builder.OpenElement(330, "div");
                    builder.AddAttribute(331, "class", "metaform-langtag");
                    builder.AddAttribute(332, "style", "margin-bottom: 4px;");
                    builder.AddContent(333, $"({langStr.Language})");
                    builder.CloseElement();
                }

                builder.OpenComponent<FluentTextInput>(336);
                builder.AddComponentParameter(337, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(338, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(339, "AutoComplete", "off");
                builder.AddComponentParameter(340, "Style", "width: 100%;");
                builder.AddComponentParameter(341, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(342, "Value", langStr.Value);
                builder.AddComponentParameter(343, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetLocalizedText(langStr, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyDouble propertyDouble)
            {
                builder.OpenComponent<FluentNumberInput<double?>>(344);
                builder.AddComponentParameter(345, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(346, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(347, "Style", "width: 100%;");
                builder.AddComponentParameter(348, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(349, "Value", propertyDouble.Value);
                builder.AddComponentParameter(350, "ValueChanged", EventCallback.Factory.Create<double?>(this, value => SetDouble(propertyDouble, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyGuid guidProperty)
            {
                builder.OpenElement(351, "div");
                builder.AddAttribute(352, "class", "metaform-url");
                builder.OpenComponent<FluentTextInput>(353);
                builder.AddComponentParameter(354, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(355, "Placeholder", ReadOnlyPlaceholder);
                builder.AddComponentParameter(356, "AutoComplete", "off");
                builder.AddComponentParameter(357, "Style", "flex: 1; font-family: var(--font-monospace, monospace);");
                builder.AddComponentParameter(358, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(359, "Value", guidProperty.Value?.ToString());
                // A null or unparseable entry clears the stored Guid; "abc" sets it to null, while
                // a valid Guid string stores that Guid.
                builder.AddComponentParameter(360, "ValueChanged", EventCallback.Factory.Create<string>(this, value => SetValue(guidProperty, () => guidProperty.Value = value != null && Guid.TryParse(value, out var guid) ? guid : (Guid?)null)));
                builder.CloseComponent();

                if (!IsReadOnly)
                {
                    builder.OpenComponent<FluentButton>(361);
                    builder.AddComponentParameter(362, "Appearance", ButtonAppearance.Subtle);
                    builder.AddComponentParameter(363, "Title", "Generate a new GUID");
                    // Generating a Guid is a normal edit, so it is held during a conflict and
                    // saved like typed input.
                    builder.AddComponentParameter(364, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SetValue(guidProperty, () => guidProperty.Value = Guid.NewGuid())));
                    builder.AddAttribute(365, "ChildContent", (RenderFragment)(content =>
                    {
                        content.OpenComponent<FluentIcon<Icons.Regular.Size16.ArrowRepeatAll>>(366);
                        content.AddComponentParameter(367, "Value", new Icons.Regular.Size16.ArrowRepeatAll());
                        content.CloseComponent();
                    }));
                    builder.CloseComponent();
                }

                builder.CloseElement();
            }
            else if (property is PropertyDataType dataTypeProp)
            {
                builder.OpenComponent<EnumSelectControl<DataType>>(367);
                // A missing data type is shown as the enum's default value; the property stays
                // unset until the user picks a value.
                builder.AddComponentParameter(368, "Value", dataTypeProp.Value ?? default(DataType));
                builder.AddComponentParameter(369, "ValueChanged", EventCallback.Factory.Create<DataType?>(this, value => SetDataType(dataTypeProp, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyLevelOfMeasurement lomProp)
            {
                // An empty option list, which happens for data columns whose measure is neither
                // categorical nor numeric, shows the stored level or "Derived from the data" as
                // text instead of a selector.
                var defLevel = LevelOfMeasurementOptions;
                if (defLevel != null && defLevel.Count > 0)
                {
                    builder.OpenComponent<EnumSelectControl<LevelOfMeasurement>>(370);
                    builder.AddComponentParameter(371, "Options", defLevel);
                    builder.AddComponentParameter(372, "NoneText", "Not set");
                    builder.AddComponentParameter(373, "Value", lomProp.Value);
                    builder.AddComponentParameter(374, "ValueChanged", EventCallback.Factory.Create<LevelOfMeasurement?>(this, value => SetLevelOfMeasurement(lomProp, value)));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenElement(375, "div");
                    builder.AddAttribute(376, "class", "metaform-readonly");
                    builder.AddContent(377, lomProp.Value?.ToString() ?? "Derived from the data");
                    builder.CloseElement();
                }
            }
            else if (property is PropertyVariableRole roleProp)
            {
                builder.OpenComponent<EnumSelectControl<VariableRole>>(378);
                builder.AddComponentParameter(379, "NoneText", "Not set");
                builder.AddComponentParameter(380, "Value", roleProp.Value);
                // Variable roles use SetValue directly rather than a named adapter.
                builder.AddComponentParameter(381, "ValueChanged", EventCallback.Factory.Create<VariableRole?>(this, value => SetValue(roleProp, () => roleProp.Value = value)));
                builder.CloseComponent();
            }
            else if (property is PropertyGeographicRole geoRoleProp)
            {
                builder.OpenComponent<EnumSelectControl<GeographicRole>>(382);
                builder.AddComponentParameter(383, "NoneText", "Not geographic");
                builder.AddComponentParameter(384, "Value", geoRoleProp.Value);
                builder.AddComponentParameter(385, "ValueChanged", EventCallback.Factory.Create<GeographicRole?>(this, value => SetGeographicRole(geoRoleProp, value)));
                builder.CloseComponent();
            }
            else if (property is PropertyChecksum checksumProp)
            {
                // Checksums can only be viewed here: algorithm and value in monospace, or "Not
                // set".
                var checksum = checksumProp.Value;
                if (checksum != null)
                {
                    builder.OpenElement(386, "div");
                    builder.AddAttribute(387, "class", "metaform-readonly metaform-mono");
                    builder.AddContent(388, $"{checksum.Algorithm} {checksum.Value}");
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(391, "<div class=\"metaform-readonly-empty\">Not set</div>");
                }
            }
            else if (property is PropertyChecksumCollection checksumColl)
            {
                if (checksumColl.Values is { Count: > 0 } checksums)
                {
                    builder.OpenElement(392, "div");
                    builder.AddAttribute(393, "class", "metaform-readonly-list");
                    foreach (var checksum in checksums)
                    {
                        builder.OpenElement(394, "div");
                        builder.AddAttribute(395, "class", "metaform-readonly metaform-mono");
                        builder.AddContent(396, $"{checksum.Algorithm} {checksum.Value}");
                        builder.CloseElement();
                    }
                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(399, "<div class=\"metaform-readonly-empty\">Not set</div>");
                }
            }
            else if (property is PropertyInlineEntity inlineProp)
            {
                builder.OpenComponent<InlineEntityEditor>(400);
                builder.AddComponentParameter(401, "Entity", EnsureInline(inlineProp));
                builder.AddComponentParameter(402, "ConfiguredLanguages", ConfiguredLanguages);
                // Changed commits the inline entity object currently on the property, so edits
                // made by the nested editor go through the edit history.
                builder.AddComponentParameter(403, "Changed", EventCallback.Factory.Create(this, () => SetInlineEntity(inlineProp, inlineProp.Value)));
                builder.CloseComponent();
            }
            else if (property is PropertyInlineEntityCollection valueLabelItems && valueLabelItems.Uri == "https://datadocumentation.org/ns/datadoc#values")
            {
                builder.OpenComponent<ValueLabelItemsEditor>(404);
                builder.AddComponentParameter(405, "Entity", Entity);
                builder.AddComponentParameter(406, "ReadOnly", IsReadOnly);
                builder.AddComponentParameter(407, "Property", valueLabelItems);
                builder.AddComponentParameter(408, "ConfiguredLanguages", ConfiguredLanguages);
                // The value-label editor gets the whole entity and the property, and its Changed
                // commits the current Values list.
                builder.AddComponentParameter(409, "Changed", EventCallback.Factory.Create(this, () => SetInlineEntities(valueLabelItems, valueLabelItems.Values)));
                builder.CloseComponent();
            }
            else if (property is PropertyInlineEntityCollection inlineColl)
            {
                builder.OpenComponent<CollectionEditor<InlineEntity>>(410);
                builder.AddComponentParameter(411, "Items", inlineColl.Values);
                // New items get the property's value shape, like a single inline entity.
                builder.AddComponentParameter(412, "NewItem", new Func<InlineEntity>(() => NewInline(inlineColl)));
                builder.AddComponentParameter(413, "AddLabel", AddLabelFor(propertyModel));
                builder.AddComponentParameter(414, "ItemsChanged", EventCallback.Factory.Create<List<InlineEntity>>(this, items => SetInlineEntities(inlineColl, items)));
                builder.AddAttribute(415, "ItemTemplate", new RenderFragment<CollectionItemContext<InlineEntity>>(context => InlineItemTemplate(inlineColl, context)));
                builder.CloseComponent();
            }
            else if (property is PropertyConcept conceptProp)
            {
                builder.OpenComponent<ConceptPicker>(420);
                builder.AddComponentParameter(421, "Multiple", false);
                builder.AddComponentParameter(422, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(423, "FieldLabel", propertyModel.Label);
                // A null or empty concept is passed as an empty list, so the picker shows nothing
                // selected.
                builder.AddComponentParameter(424, "Values", conceptProp.Value == null || conceptProp.Value.IsEmpty ? new List<ConceptValue>() : new List<ConceptValue> { conceptProp.Value });
                builder.AddComponentParameter(425, "SchemeUris", propertyModel.ConceptSchemeUris);
                builder.AddComponentParameter(426, "AllowFreeText", propertyModel.AllowsFreeText);
                builder.AddComponentParameter(427, "Languages", ConfiguredLanguages);
                builder.AddComponentParameter(428, "ValuesChanged", EventCallback.Factory.Create<List<ConceptValue>>(this, values => SetConcept(conceptProp, values)));
                builder.CloseComponent();
            }
            else if (property is PropertyConceptCollection conceptColl)
            {
                builder.OpenComponent<ConceptPicker>(429);
                builder.AddComponentParameter(430, "Multiple", true);
                builder.AddComponentParameter(431, "Required", propertyModel.IsMandatory);
                builder.AddComponentParameter(432, "FieldLabel", propertyModel.Label);
                builder.AddComponentParameter(433, "Values", conceptColl.Values ?? new List<ConceptValue>());
                builder.AddComponentParameter(434, "SchemeUris", propertyModel.ConceptSchemeUris);
                builder.AddComponentParameter(435, "AllowFreeText", propertyModel.AllowsFreeText);
                builder.AddComponentParameter(436, "Languages", ConfiguredLanguages);
                builder.AddComponentParameter(437, "ValuesChanged", EventCallback.Factory.Create<List<ConceptValue>>(this, values => SetConcepts(conceptColl, values)));
                builder.CloseComponent();
            }
            else
            {
                // Property types without an editor show their type name so the row is not blank.
                builder.OpenComponent<FluentText>(438);
                builder.AddAttribute(439, "ChildContent", (RenderFragment)(content =>
                {
                    content.AddContent(440, $"({propertyModel.Property?.GetType().Name})");
                }));
                builder.CloseComponent();
            }
        }

        builder.CloseElement();

        // The conflict panel sits below the control and names the other person and their change,
        // offering a choice between the local and the remote value.
        if (conflict != null)
        {
            builder.OpenElement(443, "div");
            builder.AddAttribute(444, "class", "metaform-conflict " + conflict.Person?.ColorClass);
            builder.AddAttribute(445, "role", "alert");

            builder.OpenElement(446, "div");
            builder.AddAttribute(447, "class", "metaform-conflict-head");
            if (conflict.Person is { } theirPerson)
            {
                builder.OpenComponent<PersonAvatar>(448);
                builder.AddComponentParameter(449, "Person", theirPerson);
                builder.CloseComponent();
            }
            builder.OpenElement(450, "span");
            builder.AddContent(451, conflict.Sentence);
            builder.CloseElement();
            builder.CloseElement();

            // A remote removal has no Property, so no "theirs" value is shown; a value that
            // summarizes to empty text shows "Empty".
            if (conflict.Property is { } theirs)
            {
                var theirText = MetadataValueSummary.Text(theirs.Value);

                builder.OpenElement(452, "div");
                builder.AddAttribute(453, "class", "metaform-conflict-theirs");
                builder.OpenElement(454, "div");
                builder.AddAttribute(455, "class", "metaform-conflict-caption");
                builder.AddContent(456, conflict.TheirsCaption);
                builder.CloseElement();
                builder.OpenElement(458, "div");
                builder.AddAttribute(459, "class", "metaform-conflict-value " + (theirText.Length == 0 ? "empty" : string.Empty));
                builder.AddContent(460, theirText.Length == 0 ? "Empty" : theirText);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.AddMarkupContent(461, "<div class=\"metaform-conflict-note\">Your text stays in the field until you choose.</div>");

            builder.OpenElement(462, "div");
            builder.AddAttribute(463, "class", "metaform-conflict-actions");

            builder.OpenComponent<FluentButton>(464);
            builder.AddComponentParameter(465, "Appearance", ButtonAppearance.Default);
            // "Keep mine" starts a manual save of the local text, the same action as Retry on the
            // label.
            builder.AddComponentParameter(466, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => StartManualSave(propertyModel)));
            builder.AddAttribute(467, "ChildContent", (RenderFragment)(content => content.AddContent(468, "Keep mine and save")));
            builder.CloseComponent();

            builder.OpenComponent<FluentButton>(470);
            builder.AddComponentParameter(471, "Appearance", ButtonAppearance.Default);
            // Applies the held remote value or removal, drops the local typed text and save
            // status, and credits the other person with a callout.
            builder.AddComponentParameter(472, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => ResolveConflictAsync(uri, useTheirs: true)));
            builder.AddAttribute(473, "ChildContent", (RenderFragment)(content => content.AddContent(474, "Use theirs")));
            builder.CloseComponent();

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();
    };
}
