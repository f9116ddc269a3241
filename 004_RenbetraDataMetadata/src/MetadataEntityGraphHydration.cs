/*
 * Builds entities from responses, keyed by id. Each response becomes an entity of its shape URI
 * with its properties applied, and a second pass resolves reference properties once every entity
 * exists. A repeated id overwrites the earlier entity, and related-entity lists are not set here.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Metadata;

public static class MetadataEntityGraphHydration
{
    public static Dictionary<Guid, Entity> CreateEntityGraph(IEnumerable<EntityResponse> responses)
    {
        var entitiesById = new Dictionary<Guid, Entity>();

        foreach (var response in responses)
        {
            var entity = MetadataShapeUris.CreateEntity(response.ShapeUri);
            entity.Uuid = response.Id;
            MetadataEntityPropertyApplicator.ApplyEntityResponseProperties(entity, response.Properties.Select(entityProperty => entityProperty.Value));
            entitiesById[entity.Uuid] = entity;
        }

        foreach (var entity in entitiesById.Values)
        {
            entity.ResolveReferenceProperties(entitiesById);
        }

        return entitiesById;
    }
}
