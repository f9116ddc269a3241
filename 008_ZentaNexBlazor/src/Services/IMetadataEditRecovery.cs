/*
 * Contract for recovering metadata edits: classifying a failure as a conflict or an authentication
 * need, rereading the entity, saving and restoring drafts, signing in, and registering
 * checkpoints.
 */
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Blazor.Services;

public interface IMetadataEditRecovery
{
    bool IsConflict(Exception exception);
    bool RequiresAuthentication(Exception exception);
    Task<EntityResponse> ReadLatestAsync(EntityResponse entity);
    Task SaveDraftAsync(EntityResponse entity, IReadOnlyCollection<string> propertyUris);
    Task<IReadOnlyList<EntityProperty>> RestoreDraftAsync(EntityResponse entity);
    Task RemoveDraftPropertyAsync(Guid entityId, string propertyUri);
    Task SignInAsync();
    /// <summary>
    /// Keyed by editor id; remove the entry again with `UnregisterCheckpoint`.
    /// </summary>
    void RegisterCheckpoint(Guid editorId, Func<Task> checkpoint);
    void UnregisterCheckpoint(Guid editorId);
}
