/*
 * Turns an entity graph into a flat JSON document and back. Serialize walks the graph from a root
 * with CollectEntities and writes each reachable non-inline entity as its id, shape URI, built-in
 * and extension properties and related-entity ids. Deserialize first creates every entity from its
 * shape URI and properties. Only then does it resolve references and related lists, so links may
 * point to entities listed later. Both directions use MetapropertySerialization.JsonOptions.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.Model;
using System.Text.Json;

namespace Renbetra.Data.Metadata;

public static class MetadataDocumentSerializer
{
    public static string Serialize(Entity root)
    {
        // Inline entities are never written as document entries, so one cannot be the root.
        if (root is IInlineMetadataEntity)
        {
            throw new InvalidOperationException("Inline metadata entities must be serialized inside a parent entity.");
        }

        // Entities come out in traversal order with the root first, because the root is the first
        // entity dequeued and it is not inline.
        var document = new MetadataDocument
        {
            RootEntityId = root.Uuid,
            RootEntityType = MetadataShapeUris.GetShapeUri(root),
            Entities = CollectEntities(root)
                .Select(entity => new SerializedMetadataEntity
                {
                    Id = entity.Uuid,
                    ShapeUri = MetadataShapeUris.GetShapeUri(entity),
                    BuiltInProperties = entity.BuiltInProperties.ToList(),
                    ExtensionProperties = entity.ExtensionProperties.ToList(),
                    RelatedEntityIds = entity.RelatedEntities.Select(related => related.Uuid).ToList()
                })
                .ToList()
        };

        return JsonSerializer.Serialize(document, MetapropertySerialization.JsonOptions);
    }

    public static T Deserialize<T>(string json) where T : Entity
    {
        var root = Deserialize(json);
        if (root is not T typedRoot)
        {
            throw new InvalidOperationException($"Metadata document root is '{root.GetType().FullName}', not '{typeof(T).FullName}'.");
        }

        return typedRoot;
    }

    public static Entity Deserialize(string json)
    {
        var document = JsonSerializer.Deserialize<MetadataDocument>(json, MetapropertySerialization.JsonOptions)
            ?? throw new InvalidOperationException("Failed to deserialize metadata document.");

        var entitiesById = new Dictionary<Guid, Entity>();
        // ToDictionary throws on a repeated Id, so a document that lists the same entity twice
        // fails here before any entity is created.
        var serializedEntitiesById = document.Entities.ToDictionary(entity => entity.Id);

        foreach (var serializedEntity in document.Entities)
        {
            var entity = MetadataShapeUris.CreateEntity(serializedEntity.ShapeUri);
            entity.Uuid = serializedEntity.Id;
            ApplyProperties(entity, serializedEntity.BuiltInProperties, serializedEntity.ExtensionProperties);
            entitiesById[entity.Uuid] = entity;
        }

        // References are resolved in a second pass because a property may point to an entity that
        // appears later in the document.
        foreach (var entity in entitiesById.Values)
        {
            entity.ResolveReferenceProperties(entitiesById);
        }

        foreach (var entity in entitiesById.Values)
        {
            var serializedEntity = serializedEntitiesById[entity.Uuid];
            // Related ids missing from the document map to null and OfType drops them, so a
            // dangling id is left out instead of causing a failure.
            entity.RelatedEntities = serializedEntity.RelatedEntityIds
                .Select(id => entitiesById.TryGetValue(id, out var related) ? related : null)
                .OfType<Entity>()
                .ToList();
        }

        // The root id must match one of the listed entities; otherwise the document is rejected
        // even though every entity parsed.
        if (!entitiesById.TryGetValue(document.RootEntityId, out var root))
        {
            throw new InvalidOperationException($"Metadata document root entity '{document.RootEntityId}' was not found in the document.");
        }

        return root;
    }

    public static IReadOnlyList<Entity> CollectEntities(Entity root)
    {
        if (root is IInlineMetadataEntity)
        {
            throw new InvalidOperationException("Inline metadata entities must be collected from a parent entity.");
        }

        // entitiesById holds what is returned. knownEntitiesById remembers every entity ever
        // enqueued, so referenced ids can be turned back into objects. processed stops cycles and
        // repeated visits.
        var entitiesById = new Dictionary<Guid, Entity>();
        var knownEntitiesById = new Dictionary<Guid, Entity>();
        var processed = new HashSet<Guid>();
        var toProcess = new Queue<Entity>();

        void Enqueue(Entity entity)
        {
            knownEntitiesById.TryAdd(entity.Uuid, entity);
            toProcess.Enqueue(entity);
        }

        Enqueue(root);
        while (toProcess.Count > 0)
        {
            var entity = toProcess.Dequeue();
            // An entity reached by several paths can be enqueued more than once; only its first
            // dequeue does any work.
            if (!processed.Add(entity.Uuid))
            {
                continue;
            }

            entity.SyncReferenceProperties();

            // Inline entities are still walked for their links but are left out of the result.
            if (entity is not IInlineMetadataEntity)
            {
                entitiesById.Add(entity.Uuid, entity);
            }

            foreach (var related in entity.GetRelatedEntities().Concat(entity.RelatedEntities).DistinctBy(e => e.Uuid))
            {
                Enqueue(related);
            }

            // A referenced id is followed only if that entity was already met through a related
            // link. Ids not yet seen are skipped, so what is collected can depend on visit order.
            foreach (var id in entity.GetReferencedEntityIds())
            {
                if (knownEntitiesById.TryGetValue(id, out var referenced))
                {
                    Enqueue(referenced);
                }
            }
        }

        return entitiesById.Values.ToList();
    }

    private static void ApplyProperties(
        Entity entity,
        IReadOnlyList<MetapropertyBase> builtInProperties,
        IReadOnlyList<MetapropertyBase> extensionProperties)
    {
        MetadataEntityPropertyApplicator.ApplyBuiltInAndExtensionProperties(entity, builtInProperties, extensionProperties);
    }

    private sealed class MetadataDocument
    {
        public Guid RootEntityId { get; set; }
        public required string RootEntityType { get; set; }
        public required List<SerializedMetadataEntity> Entities { get; set; }
    }

    private sealed class SerializedMetadataEntity
    {
        public Guid Id { get; set; }
        public required string ShapeUri { get; set; }
        public required List<MetapropertyBase> BuiltInProperties { get; set; }
        public required List<MetapropertyBase> ExtensionProperties { get; set; }
        public required List<Guid> RelatedEntityIds { get; set; }
    }
}
