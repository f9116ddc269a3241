namespace ZentaNex.Commands.Export.Premis;

/// <summary>A typed identifier of a PREMIS object, event, or agent.</summary>
public sealed record PremisIdentifier(string Type, string Value);

/// <summary>A relationship from an object to a related object, optionally through an event.</summary>
public sealed record PremisRelationship(PremisTerm Type, PremisTerm SubType, PremisIdentifier RelatedObject, PremisIdentifier? RelatedEvent = null);

/// <summary>
/// Root of one PREMIS document; the four lists start empty and are filled in place, since they have
/// getters only.
/// </summary>
public sealed class PremisModel
{
    public string? Title { get; init; }

    public required string DatasetIdentifier { get; init; }

    /// Canonical dataset IRI.
    public required string DatasetIri { get; init; }

    /// Mint base URI shared by every IRI on this document.
    public required string MintBase { get; init; }

    public DateTimeOffset? Created { get; init; }

    public List<PremisObject> Objects { get; } = new();

    public List<PremisEvent> Events { get; } = new();

    public List<PremisAgent> Agents { get; } = new();

    public List<PremisRightsStatement> Rights { get; } = new();

    /// <summary>
    /// Lazily filters Objects on each enumeration, so objects added after this is read still
    /// appear; only File-category objects are yielded.
    /// </summary>
    public IEnumerable<PremisObject> Files => Objects.Where(premisObject => premisObject.Category == PremisObjectCategory.File);
}

/// <summary>
/// The role a file plays within a deposit.
/// </summary>
public enum PremisFileRole
{
    /// <summary>Data files.</summary>
    Data,

    /// <summary>Supplementary material describing the data.</summary>
    Documentation,

    /// <summary>Metadata files.</summary>
    Metadata,
}

/// <summary>
/// The PREMIS object category.
/// </summary>
public enum PremisObjectCategory
{
    /// <summary>An intellectual entity.</summary>
    IntellectualEntity,

    /// <summary>A representation.</summary>
    Representation,

    /// <summary>A file.</summary>
    File,
}
