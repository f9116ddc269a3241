/*
 * Converts entities marked IInlineMetadataEntity to and from InlineEntity records, using
 * MetadataShapeUris to map between entity types and shape URIs. Both directions throw
 * InvalidOperationException for entities or shapes outside that marker.
 */
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Metadata;

public static class InlineMetadataEntityConversion
{
    public static InlineEntity ToInlineEntity(this Entity entity)
    {
        ArgumentNullException.ThrowIfNull(entity);

        if (entity is not IInlineMetadataEntity)
        {
            throw new InvalidOperationException($"{entity.GetType().FullName} is not an inline metadata entity.");
        }

        // Runs before Properties is read, so anything a subclass override writes into its
        // reference properties is included in the clones.
        entity.SyncReferenceProperties();

        // One timestamp is shared by the record and every property, so all CreatedAt and UpdatedAt
        // values match.
        var now = DateTime.UtcNow;

        return new InlineEntity
        {
            Id = entity.Uuid,
            ShapeUri = MetadataShapeUris.GetShapeUri(entity),
            CreatedAt = now,
            UpdatedAt = now,
            Version = 1,
            Properties = entity.Properties
                .Select(property => new EntityProperty
                {
                    CreatedAt = now,
                    UpdatedAt = now,
                    Etag = string.Empty,
                    UserEditable = true,
                    Value = MetapropertySerialization.Clone(property)
                })
                .ToList()
        };
    }

    public static Entity FromInlineEntity(this InlineEntity inlineEntity)
    {
        ArgumentNullException.ThrowIfNull(inlineEntity);

        var entity = MetadataShapeUris.CreateEntity(inlineEntity.ShapeUri);

        if (entity is not IInlineMetadataEntity)
        {
            throw new InvalidOperationException($"Shape URI '{inlineEntity.ShapeUri}' is not registered as an inline metadata entity.");
        }

        // An empty Id gets a fresh version 7 Guid instead of keeping Guid.Empty.
        entity.Uuid = inlineEntity.Id == Guid.Empty ? Guid.CreateVersion7() : inlineEntity.Id;

        MetadataEntityPropertyApplicator.ApplyEntityResponseProperties(
            entity,
            inlineEntity.Properties.Select(property => property.Value));

        return entity;
    }

    public static TEntity FromInlineEntity<TEntity>(this InlineEntity inlineEntity)
        where TEntity : Entity, IInlineMetadataEntity
    {
        var entity = FromInlineEntity(inlineEntity);

        // Throws when the shape URI is registered to an inline entity type other than TEntity.
        if (entity is TEntity typedEntity)
        {
            return typedEntity;
        }

        throw new InvalidOperationException(
            $"Inline entity '{inlineEntity.ShapeUri}' is not a {typeof(TEntity).Name}.");
    }
}
