namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// Persisted form of an entity-reference element: the referenced
/// entity's identity plus the shape it was referenced under, so reloads
/// keep the shape context even though the live component type is erased.
/// CatalogRecordId and Label are display/cache hints resolvable from the
/// current catalog (e.g. by URI after a reload).
/// </summary>
public sealed class EntityReferenceItem
{
    public required Guid Id { get; init; }

    public required string Name { get; init; }

    /// <summary>
    /// Kept so a reload can restore the shape the reference was made under.
    /// </summary>
    public required string ShapeUri { get; init; }

    /// <summary>
    /// Default empty Guid when not set; treated as a hint to resolve again from the catalog.
    /// </summary>
    public Guid CatalogRecordId { get; init; }

    public string? Label { get; init; }
}
