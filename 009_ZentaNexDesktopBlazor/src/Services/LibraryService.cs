using Renbetra.Catalog.Domain.Entities;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// The library of registered entities: those the user has registered for reuse across datasets.
/// </summary>
public class LibraryService
{
    private readonly IInteractionService interactionService;
    private readonly List<EntityResponse> entities;

    /// <summary>
    /// Loads the library from the interaction service.
    /// </summary>
    public LibraryService(IInteractionService interactionService)
    {
        this.interactionService = interactionService;
        this.entities = interactionService.GetLibrary();
    }

    /// <summary>
    /// Gets the library's entities of the specified shape.
    /// </summary>
    /// <param name="shapeUri">The URI of the shape.</param>
    public List<EntityResponse> GetByShapeUri(string shapeUri)
    {
        // Shape URIs are compared with ordinal string equality.
        return entities.Where(e => e.ShapeUri == shapeUri).ToList();
    }

    /// <summary>
    /// Gets all entities in the library.
    /// </summary>
    public List<EntityResponse> GetAll()
    {
        // Returns a copy, so callers cannot add or remove library entries without going through
        // this service.
        return entities.ToList();
    }

    /// <summary>
    /// Gets whether the library contains the specified entity.
    /// </summary>
    /// <param name="entity">The entity.</param>
    public bool Contains(EntityResponse entity)
    {
        // Uses the entity type's own equality, which is reference equality unless EntityResponse
        // overrides it; Remove uses the same.
        return entities.Contains(entity);
    }

    /// <summary>
    /// Adds an entity to the library and saves it.
    /// </summary>
    /// <param name="entity">The entity.</param>
    public void Add(EntityResponse entity)
    {
        // Every change is written to disk at once; a failing write throws after the entity is
        // already in memory.
        entities.Add(entity);
        Save();
    }

    /// <summary>
    /// Creates a new entity of the specified shape, adds it to the library, and saves it.
    /// </summary>
    /// <param name="shapeUri">The URI of the shape.</param>
    public EntityResponse CreateEntity(string shapeUri)
    {
        // One timestamp for both fields, so a new entity's creation and update times are equal.
        var now = DateTime.UtcNow;
        var entity = new EntityResponse
        {
            Id = Guid.NewGuid(),
            ShapeUri = shapeUri,
            CreatedAt = now,
            UpdatedAt = now,
            Version = 1,
            IsPublished = false,
            Properties = new List<EntityProperty>(),
        };
        entities.Add(entity);
        Save();
        return entity;
    }

    /// <summary>
    /// Removes an entity from the library and saves it, if it was there.
    /// </summary>
    /// <param name="entity">The entity.</param>
    public bool Remove(EntityResponse entity)
    {
        var removed = entities.Remove(entity);
        if (removed)
        {
            Save();
        }

        return removed;
    }

    /// <summary>
    /// Saves the library through the interaction service.
    /// </summary>
    public void Save()
    {
        interactionService.SaveLibrary(entities);
    }
}
