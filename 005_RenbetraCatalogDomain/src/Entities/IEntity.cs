/*
 * Declares the members an entity implementation must expose with getters and setters: identifier,
 * timestamps, version counter, shape URI and property list.
 */
using System;
using System.Collections.Generic;

namespace Renbetra.Catalog.Domain.Entities;

public interface IEntity
{
    DateTime CreatedAt { get; set; }
    Guid Id { get; set; }
    List<EntityProperty> Properties { get; set; }
    string ShapeUri { get; set; }
    DateTime UpdatedAt { get; set; }
    long Version { get; set; }
}
