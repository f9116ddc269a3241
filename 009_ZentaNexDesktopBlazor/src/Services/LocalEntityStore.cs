using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// An in-memory cache of entities for the local desktop app, indexed for
/// fast lookup by Id and by ShapeUri.
/// </summary>
public class LocalEntityStore
{
    private readonly object _lock = new object();
    private readonly Dictionary<Guid, EntityResponse> _byId = new();
    private readonly Dictionary<string, List<EntityResponse>> _byShapeUri = new();

    /// <summary>
    /// Adds or updates an entity, keeping Id and ShapeUri indexes in sync.
    /// </summary>
    /// <param name="entity">The entity to add or replace.</param>
    public void Add(EntityResponse entity)
    {
        lock (_lock)
        {
            AddUnsafe(entity);
        }
    }

    /// <summary>
    /// Clears the store and adds all given entities.
    /// </summary>
    /// <param name="entities">The entities to add.</param>
    public void ReplaceAll(IEnumerable<EntityResponse> entities)
    {
        lock (_lock)
        {
            // Clearing and refilling happen under one lock, so no reader ever sees a half-replaced
            // store. If enumerating the entities throws partway through, the store keeps whatever
            // was added up to that point.
            ClearUnsafe();

            foreach (var entity in entities)
            {
                AddUnsafe(entity);
            }
        }
    }

    /// <summary>
    /// Gets an entity by Id, or <see langword="null"/> if not present.
    /// </summary>
    /// <param name="id">The entity's identifier.</param>
    /// <returns>The matching entity, or <see langword="null"/>.</returns>
    public EntityResponse GetById(Guid id)
    {
        lock (_lock)
        {
            _byId.TryGetValue(id, out var entity);
            return entity;
        }
    }

    /// <summary>
    /// Gets all entities whose ShapeUri matches.
    /// </summary>
    /// <param name="shapeUri">The shape URI to match.</param>
    /// <returns>Matching entities; an empty list if none match.</returns>
    public List<EntityResponse> GetByShapeUri(string shapeUri)
    {
        lock (_lock)
        {
            // This returns a copy, so callers can enumerate or change the result outside the lock
            // without affecting the index.
            return _byShapeUri.TryGetValue(shapeUri, out var entities)
                ? entities.ToList()
                : new List<EntityResponse>();
        }
    }

    /// <summary>
    /// Gets all entities whose ShapeUri matches any of the given shape URIs.
    /// </summary>
    /// <param name="shapeUris">The shape URIs to match.</param>
    /// <returns>Matching entities.</returns>
    public List<EntityResponse> GetByShapeUris(IReadOnlyCollection<string> shapeUris)
    {
        lock (_lock)
        {
            var results = new List<EntityResponse>();

            foreach (var shapeUri in shapeUris)
            {
                if (_byShapeUri.TryGetValue(shapeUri, out var entities))
                {
                    results.AddRange(entities);
                }
            }

            // Each URI's entities are appended in the order the URIs are given. If the same URI
            // appears twice in the input, its entities are returned twice.
            return results.ToList();
        }
    }

    /// <summary>
    /// Gets all entities in the store.
    /// </summary>
    /// <returns>All stored entities.</returns>
    public List<EntityResponse> GetAll()
    {
        lock (_lock)
        {
            return _byId.Values.ToList();
        }
    }

    /// <summary>
    /// Removes all entities from the store.
    /// </summary>
    public void Clear()
    {
        lock (_lock)
        {
            ClearUnsafe();
        }
    }

    /// <summary>
    /// The caller must already hold _lock. Both indexes are updated together so they never disagree
    /// for an Id.
    /// </summary>
    private void AddUnsafe(EntityResponse entity)
    {
        // This is checked before the write, so only a replaced Id pays for the list scan. A new
        // entity is appended without one.
        var existed = _byId.TryGetValue(entity.Id, out var previous);
        _byId[entity.Id] = entity;

        // A ShapeUri seen for the first time gets its own list. A null ShapeUri would throw here,
        // because Dictionary keys cannot be null.
        if (!_byShapeUri.TryGetValue(entity.ShapeUri, out var list))
        {
            list = new List<EntityResponse>();
            _byShapeUri[entity.ShapeUri] = list;
        }

        if (existed)
        {
            // Removal runs on the list for the previous ShapeUri as well as the new one, so an
            // update that changes an entity's ShapeUri leaves no stale entry in the old URI's list.
            if (previous.ShapeUri != null && _byShapeUri.TryGetValue(previous.ShapeUri, out var oldList))
            {
                oldList.RemoveAll(e => e.Id == entity.Id);
            }

            list.RemoveAll(e => e.Id == entity.Id);
        }

        list.Add(entity);
    }

    private void ClearUnsafe()
    {
        _byId.Clear();
        _byShapeUri.Clear();
    }
}
