/*
 * Serves as the base for metadata model entities: each has a Uuid, a built-in and an extension
 * property list, and a list of related entities filled from reference values held in those
 * properties. Subclasses override the virtual hooks to expose built-ins, sync or resolve
 * references, and report a profile shape. GetReferencedEntityIds walks every property and descends
 * into inline entities. ResolveRelatedEntitiesFromReferenceProperties turns the collected ids into
 * entities through a caller-supplied id map.
 */
using System.Text.Json.Serialization;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata.Model;

public abstract class Entity
{
    [JsonIgnore]
    public virtual ProfileShape ProfileShape => ProfileShape.None;

    public virtual void ResetBuiltInProperties()
    {}

    /// <summary>
    /// Matches on both Uri (ordinal, case-sensitive) and runtime type, so a property with the right
    /// Uri but a different property class returns false and is not applied; on a match the existing
    /// built-in and the incoming property are passed to CopyValues.
    /// </summary>
    public virtual bool TryApplyBuiltInProperty(MetapropertyBase property)
    {
        ArgumentNullException.ThrowIfNull(property);

        var existingProperty = BuiltInProperties.FirstOrDefault(candidate =>
            string.Equals(candidate.Uri, property.Uri, StringComparison.Ordinal) &&
            candidate.GetType() == property.GetType());

        if (existingProperty is null)
        {
            return false;
        }

        MetapropertySerialization.CopyValues(existingProperty, property);
        return true;
    }

    public virtual IEnumerable<Entity> GetRelatedEntities()
    {
        return Array.Empty<Entity>();
    }

    public virtual void SyncReferenceProperties()
    {
    }

    public virtual void ResolveReferenceProperties(IReadOnlyDictionary<Guid, Entity> entitiesById)
    {
    }

    public void ResolveRelatedEntitiesFromReferenceProperties(IReadOnlyDictionary<Guid, Entity> entitiesById)
    {
        // Replaces RelatedEntities entirely: ids absent from the map are dropped, and DistinctBy
        // on Uuid removes repeats when two map keys point to the same entity; for ids A, A, B
        // where only A is mapped, the result holds one entity.
        RelatedEntities = GetReferencedEntityIds()
            .Distinct()
            .Select(id => entitiesById.TryGetValue(id, out var entity) ? entity : null)
            .OfType<Entity>()
            .DistinctBy(entity => entity.Uuid)
            .ToList();
    }

    [JsonIgnore]
    public IEnumerable<MetapropertyBase> Properties =>
        BuiltInProperties.Concat(ExtensionProperties);

    public IEnumerable<Guid> GetReferencedEntityIds()
    {
        // Each top-level property starts with its own empty visited set, so the inline-entity
        // repeat guard works only within one property's nesting; ids are yielded lazily and may
        // repeat.
        return Properties
            .SelectMany(property => GetReferenceIds(property, []));
    }

    protected static List<TEntity> ResolveEntities<TEntity>(IEnumerable<Renbetra.Catalog.Domain.Entities.EntityRef>? references, IReadOnlyDictionary<Guid, Entity> entitiesById)
        where TEntity : Entity
    {
        List<TEntity> entities = [];

        // A null reference list gives an empty result; references without a value, unknown ids and
        // entities of another type are skipped, while order and duplicates are kept.
        foreach (var reference in references ?? [])
        {
            if (reference.Value.HasValue && entitiesById.TryGetValue(reference.Value.Value, out var entity) && entity is TEntity typedEntity)
            {
                entities.Add(typedEntity);
            }
        }

        return entities;
    }

    protected static TEntity? ResolveEntity<TEntity>(Guid? id, IReadOnlyDictionary<Guid, Entity> entitiesById)
        where TEntity : Entity
    {
        return id.HasValue && entitiesById.TryGetValue(id.Value, out var entity) ? entity as TEntity : null;
    }

    protected static List<Renbetra.Catalog.Domain.Entities.EntityRef> CreateEntityReferences(IEnumerable<Entity> entities)
    {
        return entities
            .Select(entity => new Renbetra.Catalog.Domain.Entities.EntityRef(entity.Uuid, MetadataShapeUris.GetShapeUri(entity)))
            .ToList();
    }

    /// <summary>
    /// Yields ids only from the four reference and inline-entity property kinds; any other
    /// property, or one of these with no value, yields nothing.
    /// </summary>
    private static IEnumerable<Guid> GetReferenceIds(MetapropertyBase property, HashSet<Guid> visitedInlineEntityIds)
    {
        if (property is Renbetra.Catalog.Domain.Entities.PropertyEntityReference singleReference && singleReference.Value.HasValue)
        {
            yield return singleReference.Value.Value;
            yield break;
        }

        if (property is Renbetra.Catalog.Domain.Entities.PropertyEntityReferenceCollection collectionReference && collectionReference.Values is not null)
        {
            foreach (var value in collectionReference.Values)
            {
                if (value.Value.HasValue)
                {
                    yield return value.Value.Value;
                }
            }

            yield break;
        }

        if (property is Renbetra.Catalog.Domain.Entities.PropertyInlineEntity singleInlineEntity && singleInlineEntity.Value is not null)
        {
            foreach (var id in GetReferenceIds(singleInlineEntity.Value, visitedInlineEntityIds))
            {
                yield return id;
            }

            yield break;
        }

        if (property is Renbetra.Catalog.Domain.Entities.PropertyInlineEntityCollection inlineEntityCollection && inlineEntityCollection.Values is not null)
        {
            foreach (var inlineEntity in inlineEntityCollection.Values)
            {
                foreach (var id in GetReferenceIds(inlineEntity, visitedInlineEntityIds))
                {
                    yield return id;
                }
            }
        }
    }

    private static IEnumerable<Guid> GetReferenceIds(Renbetra.Catalog.Domain.Entities.InlineEntity inlineEntity, HashSet<Guid> visitedInlineEntityIds)
    {
        // An inline entity with a non-empty Id is walked once per visited set, which stops
        // recursion through repeated or cyclic nesting; an Id of Guid.Empty is never recorded, so
        // such entities are always walked.
        if (inlineEntity.Id != Guid.Empty && !visitedInlineEntityIds.Add(inlineEntity.Id))
        {
            yield break;
        }

        foreach (var property in inlineEntity.Properties.Select(property => property.Value))
        {
            foreach (var id in GetReferenceIds(property, visitedInlineEntityIds))
            {
                yield return id;
            }
        }
    }

    public Guid Uuid { get; set; } = Guid.CreateVersion7();

    [JsonIgnore]
    public virtual List<MetapropertyBase> BuiltInProperties { get; set; } = [];

    [JsonIgnore]
    public virtual List<MetapropertyBase> ExtensionProperties { get; set; } = [];

    [JsonIgnore]
    public List<Entity> RelatedEntities { get; set; } = [];
}
