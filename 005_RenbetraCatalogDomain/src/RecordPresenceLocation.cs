using System.ComponentModel.DataAnnotations;
using JetBrains.Annotations;
using Microsoft.Extensions.Validation;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// Where a viewer is inside a catalog record - the API supplies it; the
/// service builds the presence indicator data from it.
/// </summary>
[PublicAPI]
[ValidatableType]
public sealed record RecordPresenceLocation
{
    /// <summary>The bound on <see cref="EntityPath"/> depth.</summary>
    public const int MaximumEntityDepth = 16;

    private const string GuidPattern =
        "[0-9a-fA-F]{8}(-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}";

    /// <summary>
    /// The root id plus at most 15 more makes 16 segments, matching MaximumEntityDepth; the anchors
    /// make the whole string match, so an empty or trailing segment fails.
    /// </summary>
    private const string EntityPathPattern =
        "^" + GuidPattern + "(/" + GuidPattern + "){0,15}$";

    public RecordPresenceArea Area { get; init; }

    /// <summary>
    /// The enclosing entities' ids from the record root down, joined by <c>/</c>.
    /// Null when the view does not descend into an entity.
    /// </summary>
    [RegularExpression(
        EntityPathPattern,
        ErrorMessage = "The entity path must be up to 16 entity ids joined by '/'.")]
    public string? EntityPath { get; init; }

    /// <summary>
    /// The current open entity's id - the end of <see cref="EntityPath"/>.
    /// </summary>
    public Guid? EntityId { get; init; }

    /// <summary>The open entity's display label.</summary>
    [StringLength(200)]
    public string? EntityLabel { get; init; }

    /// <summary>True when the open entity is a file.</summary>
    public bool EntityIsFile { get; init; }

    /// <summary>The section key within the open entity's form.</summary>
    [StringLength(32)]
    public string? View { get; init; }

    /// <summary>The active topic's label.</summary>
    [StringLength(200)]
    public string? Topic { get; init; }

    /// <summary>The viewed field within the open entity.</summary>
    [StringLength(512)]
    public string? Field { get; init; }

    /// <summary>The viewed field's label.</summary>
    [StringLength(200)]
    public string? FieldLabel { get; init; }

    /// <summary>The metadata item being viewed or edited.</summary>
    public Guid? ItemId { get; init; }

    /// <summary>The metadata item's label.</summary>
    [StringLength(200)]
    public string? ItemLabel { get; init; }

    /// <summary>True on a metadata item's edit view, false on its preview.</summary>
    public bool ItemEditing { get; init; }

    /// <summary>The settings page shown.</summary>
    [StringLength(64)]
    public string? SettingsPage { get; init; }

    /// <summary>
    /// Joins positionally-ordered entity ids into an <see cref="EntityPath"/>
    /// string, null for an empty collection.
    /// </summary>
    public static string? PathOf(IEnumerable<Guid> entityIds)
    {
        // Ids past the sixteenth are dropped, so the joined path always stays within the pattern's
        // depth bound.
        var path = string.Join('/', entityIds.Take(MaximumEntityDepth));
        // An empty collection joins to an empty string, which is returned as null so the location
        // reads as not descending into an entity.
        return path.Length == 0 ? null : path;
    }

    /// <summary>
    /// Whether this location, on the <see cref="RecordPresenceArea.Record"/> area,
    /// shows the metadata form for <paramref name="entityId"/>: the metadata
    /// item's edit view (<see cref="ItemId"/> naming the entity with
    /// <see cref="ItemEditing"/>), or, when no item is open, the entity's form
    /// with no <see cref="View"/>.
    /// </summary>
    public bool HoldsMetadataOf(Guid entityId)
    {
        if (Area != RecordPresenceArea.Record)
        {
            return false;
        }

        // An open item decides the answer on its own, and View and EntityId are not consulted; a
        // preview (ItemEditing false) never holds the form.
        if (ItemId is { } itemId)
        {
            return ItemEditing && itemId == entityId;
        }

        // A set View means a section of the form is shown rather than the form itself.
        return View is null && EntityId == entityId;
    }

    /// <summary>
    /// The <see cref="EntityPath"/> split into its positionally-ordered ids, the
    /// record root first. Empty when the view does not descend into an entity.
    /// </summary>
    public IReadOnlyList<Guid> EntityIds()
    {
        // Null and empty both mean no entity, so validation is not needed before splitting.
        if (string.IsNullOrEmpty(EntityPath))
        {
            return [];
        }

        var ids = new List<Guid>();
        foreach (var segment in EntityPath.Split('/'))
        {
            // Segments that fail to parse are skipped, so an unvalidated path can yield fewer ids
            // than segments.
            if (Guid.TryParse(segment, out var id))
            {
                ids.Add(id);
            }
        }

        return ids;
    }
}
