using System.Collections.Generic;

using Renbetra.Figures;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// A request to create a new top-level managed entity.
/// </summary>
public record CreateEntityRequest
{
    /// <summary>
    /// The fully-qualified shape URI (e.g. "urn:ddi:shapes:BasicResource").
    /// </summary>
    public required string ShapeUri { get; init; }

    /// <summary>
    /// The property values to set, identified by fully-qualified URI.
    /// </summary>
    public required List<EntityPropertyUpdate> Properties { get; init; } = [];
}

/// <summary>
/// A request to create multiple new top-level managed entities.
/// </summary>
public record CreateEntitiesRequest
{
    /// <summary>
    /// The entities to create, with their property values.
    /// </summary>
    public required List<CreateEntityRequest> Entities { get; init; } = [];
}

/// <summary>
/// A request to create a new child entity within a parent's child property.
/// </summary>
public record CreateChildEntityRequest
{
    /// <summary>
    /// The fully-qualified shape URI of the entity type to create.
    /// </summary>
    public required string ShapeUri { get; init; }

    /// <summary>
    /// The fully-qualified URI of the property on the parent that crosses into the
    /// child entity. The new child&apos;s CrossSourceReferences will include this
    /// reference, populated from the parent&apos;s entity head.
    /// </summary>
    public required string ReferencePropertyUri { get; init; }

    /// <summary>
    /// The property values to set on the new child, identified by fully-qualified URI.
    /// </summary>
    public required List<EntityPropertyUpdate> Properties { get; init; } = [];
}

/// <summary>
/// A request to set properties on an entity.
/// </summary>
public record SetEntityPropertiesRequest
{
    /// <summary>
    /// The property values to set, identified by fully-qualified URI.
    /// </summary>
    public required List<EntityPropertyUpdate> Properties { get; init; } = [];
}
