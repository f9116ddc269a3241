/*
 * Carries the count of entities queued by an organization reindex.
 */
namespace Renbetra.Catalog.Domain.Entities
{
    public sealed record ReindexOrganizationEntitiesResponse
    {
        public int EntitiesQueued { get; init; }
    }
}
