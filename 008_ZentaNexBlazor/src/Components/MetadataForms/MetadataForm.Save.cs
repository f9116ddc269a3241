/*
 * Runs one field's save and drives that field's status badge while it waits on the given save
 * task. Each call raises a generation counter for the uri and records the entity id. Later updates
 * are dropped unless the component is live, the entity is unchanged and no newer save of that uri
 * has started. On success the field shows Saved, a resolved conflict may be cleared, the draft
 * checkpoint is removed, AfterSaveAsync runs and the badge is hidden after a pause. On failure the
 * field shows Error, and a conflict loads the server's latest value into _conflicts.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using ZentaNex.Blazor.Services;
using Serilog;

namespace ZentaNex.Blazor.Components.MetadataForms
{
    public partial class MetadataForm
    {
        private async Task SavePropertyCoreAsync(string uri, Task saveTask)
        {
            var entityId = Entity.Id;
            // Generations start at 1 per uri. If a second save of the same field starts while the
            // first is pending, it gets 2, so the first save's later updates are ignored.
            var generation = _saveGeneration.TryGetValue(uri, out var value) ? value + 1 : 1;
            _saveGeneration[uri] = generation;
            try
            {
                _saveState[uri] = new FieldSaveState { Status = FieldSaveStatus.Saving };
                await InvokeAsync(StateHasChanged);
                // If the save has not finished within 500 ms, the status switches to its Slow
                // variant, but only while this save is still current.
                if (await Task.WhenAny(saveTask, Task.Delay(500)) != saveTask && !_disposed
                    && Entity.Id == entityId
                    && CurrentGeneration(uri) == generation)
                {
                    _saveState[uri] = new FieldSaveState { Status = FieldSaveStatus.Saving, Slow = true };
                    await InvokeAsync(StateHasChanged);
                }
                // The task is awaited again after WhenAny so that a failure reaches the catch
                // block below.
                await saveTask;
                if (_disposed || Entity.Id != entityId
                    || CurrentGeneration(uri) != generation) return;
                _saveState[uri] = new FieldSaveState { Status = FieldSaveStatus.Saved };
                // A conflict is cleared only when it carries a property whose Etag matches the
                // entity's current property for this uri. Removal conflicts, which have a null
                // Property, stay.
                if (_conflicts.TryGetValue(uri, out var conflict)
                    && conflict.Property?.Etag == Entity.Properties.FirstOrDefault(
                        property => property.Value.Uri == uri)?.Etag
                    && conflict.Property is not null)
                {
                    _conflicts.Remove(uri);
                }
                if (Edits is IMetadataEditRecovery recovery)
                {
                    try
                    {
                        // A failure to clear the draft is only logged, so the field still shows as
                        // saved.
                        await recovery.RemoveDraftPropertyAsync(entityId, uri);
                    }
                    catch (Exception ex)
                    {
                        Log.Warning(ex, "Could not clear saved draft checkpoint");
                    }
                }
                await InvokeAsync(StateHasChanged);
                try
                {
                    // Refresh errors are logged in their own try and do not turn the completed
                    // save into an Error status.
                    await InvokeAsync(() => AfterSaveAsync(uri));
                }
                catch (Exception ex)
                {
                    Log.Warning(ex, "Could not refresh after saving metadata");
                }
                // The Saved badge stays for 1.6 s and is then removed only if no later save or
                // error has replaced it.
                await Task.Delay(1600);
                if (!_disposed && Entity.Id == entityId
                    && CurrentGeneration(uri) == generation
                    && _saveState.TryGetValue(uri, out var state)
                    && state.Status == FieldSaveStatus.Saved)
                {
                    _saveState.Remove(uri);
                    await InvokeAsync(StateHasChanged);
                }
            }
            catch (Exception ex)
            {
                // A stale failure, from a disposed form, another entity or a superseded save,
                // leaves the status unchanged.
                if (_disposed || Entity.Id != entityId
                    || CurrentGeneration(uri) != generation) return;
                _saveState[uri] = new FieldSaveState { Status = FieldSaveStatus.Error };
                if (Edits is IMetadataEditRecovery recovery)
                {
                    // The |= means a flag set by an earlier failure is never cleared by this one.
                    _needsAuthentication |= recovery.RequiresAuthentication(ex);
                    if (recovery.IsConflict(ex))
                    {
                        try
                        {
                            var latest = await recovery.ReadLatestAsync(Entity);
                            var theirs = latest?.Properties.FirstOrDefault(property => property.Value.Uri == uri);
                            // No conflict entry is added when the latest entity lacks this field.
                            if (!_disposed && Entity.Id == entityId && theirs is not null
                                && CurrentGeneration(uri) == generation)
                                _conflicts[uri] = ConflictWith(theirs);
                        }
                        catch (Exception conflictReadError)
                        {
                            Log.Warning(conflictReadError,
                                "Could not load conflicting metadata");
                            // If the latest value cannot be read, this message is set instead of a
                            // conflict entry.
                            _recoveryError =
                                "The field changed on the server. Retry to load the current value; your draft is kept.";
                        }
                    }
                }
                await InvokeAsync(StateHasChanged);
            }
        }
    }
}
