using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.FluentUI.AspNetCore.Components;
using Serilog;

namespace ZentaNex.Blazor.Components.MetadataForms
{
    public partial class MetadataForm : ComponentBase, IDisposable
    {
        private ConflictInfo GetConflict(string uri) => _conflicts.GetValueOrDefault(uri);

        private string FieldCssClasses(string uri)
        {
            var css = new List<string> { "metaform-field" };

            // An error outranks a remote change, so a failed save is never hidden by the remote
            // highlight.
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
            _editingUri = uri;
            ReportFocus();
        }

        private void NoteTyping(string uri, ChangeEventArgs e)
        {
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
            if (!_conflicts.TryGetValue(uri, out var info)) return false;

            // Held edits accumulate in order on the delegate, and "use mine" replays all of them;
            // "use theirs" drops them with the conflict.
            info.Mine += enter;
            return true;
        }
        // Who made the change a remote draft represents, resolved to a display name now while the
        // person may still be in the room.
        private ConflictInfo ConflictWith(EntityProperty saved)
        {
            var userId = saved.UpdatedByUserId ?? Guid.Empty;
            // An empty id means no updater is recorded; no live lookup is made and the fallback
            // name is used.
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
            // Only the field being edited, or one whose save is in flight or failed, has editing
            // state worth clearing; leaving any other row changes nothing.
            if (_editingUri != uri && GetSave(uri)?.Status is not (FieldSaveStatus.Saving or FieldSaveStatus.Error)) return;

            // Keep the typed value while a conflict for this field is open — the user may want to
            // resolve with "use mine".
            _editingUri = null;
            // With an open conflict the typed text is kept so "use mine" can still show it.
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
            // Called after the conflict and remote record are cleared, so the field shows save
            // state for this edit only.
            TrackSave(uri, edit);
            _ = NotifyPropertyEditedAsync();
        }

        private void TrackSave(string uri, IEditCommand edit)
        {
            if (edit is ISavableEditCommand { SaveCompletion: { } saveTask })
                _ = MonitorSaveAsync(uri, saveTask);
        }

        private int CurrentGeneration(string uri) => _saveGeneration.GetValueOrDefault(uri);

        // Re-submits the field's current value. Skipped while a conflict is open or a save for
        // the field is still in flight.
        private void RetrySave(MetadataPropertyViewModel model)
        {
            // Retrying during a conflict would overwrite the remote value before the user chooses,
            // and retrying during a save would start a second save for the same field.
            if (_conflicts.ContainsKey(model.Property.Uri) || GetSave(model.Property.Uri)?.Status == FieldSaveStatus.Saving) return;

            var edit = Edits.ResaveProperty(Entity, model.Property);
            History.Execute(edit);
            TrackSave(model.Property.Uri, edit);
        }

        // ── Remote change tracking ───────────────────────────────────────────

        private async Task DismissRemoteAsync(string uri)
        {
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
            try
            {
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
            if (DialogService is null) return;

            var content = new FieldDetailsPanel.FieldDetailsModel
            {
                Model = model,
                Languages = ConfiguredLanguages
            };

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
            var uri = incoming.Value.Uri;
            // The stored etag already matches, so this change is our own save echoed back or was
            // applied before; applying it again would flash the field and record a false remote
            // change.
            if (Entity.Properties.FirstOrDefault(p => p.Value.Uri == uri)?.Etag == incoming.Etag)
                return;

            if (WouldLoseLocalWork(uri))
            {
                // Mine is carried over from any earlier conflict on the same property, so edits
                // already held are still replayed after a second remote change arrives.
                _conflicts[uri] = new ConflictInfo
                {
                    Property = incoming,
                    UserId = byUserId,
                    Name = byName,
                    Mine = _conflicts.GetValueOrDefault(uri)?.Mine
                };
                await InvokeAsync(StateHasChanged);
                return;
            }

            // Replaces the property in place when one with this Uri exists, otherwise appends it,
            // then rebuilds the view models.
            ApplyIncomingProperty(incoming);

            _remoteChanges[uri] = new RemoteEditInfo
            {
                UserId = byUserId,
                Name = byName,
                Timestamp = DateTime.UtcNow
            };
            // The accepted remote value replaces whatever the last local save reported, so old
            // save feedback no longer applies.
            _saveState.Remove(uri);

            await FlashAsync(uri);
            await NotifyRemoteChangedAsync();

            // Surfaced as a toast whenever the change list is not showing.
            var field = PropertyViewModels.FirstOrDefault(vm => vm.Property.Uri == uri)?.Label ?? "a field";
            // The change list shows remote edits itself, so the toast is only for when it is not
            // listing changes.
            if (_live?.ListsChanges != true)
                ToastService?.ShowInfo($"{byName} updated {field}");

            await InvokeAsync(StateHasChanged);
        }

        // A removal that would discard local work is held as a conflict, just like a remote edit;
        // otherwise the property is removed from the form.
        public async Task ApplyRemoteRemovalAsync(string uri, Guid byUserId, string byName)
        {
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
                // The entity is mutated first, then handed to the metadata context and the view
                // models are rebuilt from it, so the form no longer lists the removed field.
                Entity.Properties.RemoveAll(p => p.Value.Uri == uri);
                MetadataContext.Apply(Entity);
                _saveState.Remove(uri);
                BuildViewModels();

                // A removal is still recorded as a remote change, so the navigator can mark the
                // field as changed by someone else.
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
            _flashing.Add(uri);
            await InvokeAsync(StateHasChanged);
            _ = ClearFlashAsync(uri, Entity.Id);
        }

        private async Task ClearFlashAsync(string uri, Guid entityId)
        {
            try
            {
                // The token is cancelled in Dispose, so a pending clear ends here instead of
                // touching a disposed component; only that cancellation is swallowed, other
                // failures are logged.
                await Task.Delay(2400, _lifetime.Token);
                await InvokeAsync(() =>
                {
                    // The form may have been switched to another entity during the delay; in that
                    // case the highlight set belongs to the new entity and is left alone.
                    if (_disposed || Entity.Id != entityId) return;
                    _flashing.Remove(uri);
                    StateHasChanged();
                });
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested) { }
            catch (Exception ex) { Log.Warning(ex, "Could not update metadata highlight"); }
        }

        private async Task ResolveConflictAsync(string uri, bool useTheirs)
        {
            if (!_conflicts.TryGetValue(uri, out var conflict)) return;

            // The conflict is settled either way, and the typed value is dropped so the chosen
            // value shows.
            _conflicts.Remove(uri);
            _typed.Remove(uri);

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

                // Choosing theirs discards the local value, so any recovery checkpoint for it is
                // cleared too; a failure there is only logged because the form state is already
                // settled.
                if (Edits is IMetadataEditRecovery recovery)
                {
                    try
                    {
                        await recovery.RemoveDraftPropertyAsync(Entity.Id, uri);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Could not clear discarded metadata checkpoint");
                    }
                }

                // The winning value is recorded as a remote change, attributed to the person held
                // on the conflict.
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
                if (prop is not null)
                {
                    // Taking the remote etag makes the next save overwrite the revision the user
                    // just chose against rather than fail on a stale etag. A held removal has no
                    // etag, so the empty string is used.
                    prop.Etag = conflict.Property?.Etag ?? string.Empty;
                    var generation = CurrentGeneration(uri);
                    conflict.Mine?.Invoke();
                    // A replayed edit that started a save bumps the generation, so an unchanged
                    // generation means nothing was resubmitted and the current value must be saved
                    // again to carry the new etag.
                    if (CurrentGeneration(uri) == generation)
                    {
                        var edit = Edits.ResaveProperty(Entity, prop.Value);
                        History.Execute(edit);
                        TrackSave(uri, edit);
                    }
                }
            }

            await InvokeAsync(StateHasChanged);
        }
        // ── Typed setters ────────────────────────────────────────────────────

        private void SetMetadata(PropertyString property, string newValue)
        {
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

            // The offset comes from the DateTime's Kind; an Unspecified or Local value takes the
            // local offset of the server.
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

            // The edit gets a copied dictionary with the one language replaced, so the property's
            // own values stay unchanged until the edit applies. Example: {en: "A", de: "B"} with
            // de set to "C" gives {en: "A", de: "C"}.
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
            if (IsReadOnly) return;

            var edit = Edits.EditPropertyValue(Entity, property, apply);
            History.Execute(edit);
            OnEdited(edit, property.Uri);
        }

        private InlineEntity EnsureInline(PropertyInlineEntity property) =>
            property.Value ??= NewInline(property);

        private InlineEntity NewInline(MetapropertyBase property) => new()
        {
            ShapeUri = ResolveInlineShapeUri(property.Uri),
            Properties = new()
        };

        /// <summary>
        /// An empty shape Uri is used when the context knows no value shape for this property.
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

        private bool? ConvertChoiceToNullableBool(BooleanChoice choice) =>
            choice switch
            {
                BooleanChoice.Yes => true,
                BooleanChoice.No => false,
                BooleanChoice.NotSelected => null,
                _ => null
            };

        private void SetMetadata(PropertyBool property, BooleanChoice newChoice)
        {
            // Checked here too so a held choice replays as this overload rather than through the
            // nullable bool one.
            if (IsReadOnly || HeldForChoice(property.Uri, () => SetMetadata(property, newChoice))) return;
            var nullableBool = ConvertChoiceToNullableBool(newChoice);
            SetMetadata(property, nullableBool);
        }

        private static bool IsValidUrl(string value) =>
            !string.IsNullOrWhiteSpace(value) && (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase));

        public void Dispose()
        {
            // Set first so notifications and flash clears that resume after this point see the
            // form as gone.
            _disposed = true;
            if (_live != null) _live.Changed -= OnLiveChanged;
            if (Edits is IMetadataEditRecovery recovery)
                recovery.UnregisterCheckpoint(_editorRegistrationId);
            // Cancelling ends pending flash delays before the source itself is disposed.
            _lifetime.Cancel();
            _lifetime.Dispose();
        }

        private static List<EntityRef> SingleRefList(PropertyEntityReference property) =>
            property.Value.HasValue
                ? [new EntityRef(property.Value, property.ShapeUri)]
                : [];

        private static string AddLabelFor(MetadataPropertyViewModel model) =>
            string.IsNullOrWhiteSpace(model.Label) ? "Add" : $"Add {model.Label.ToLowerInvariant()}";
    }
}
