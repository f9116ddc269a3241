/*
 * Data model for a PREMIS object and its supporting records. Fixity values, significant
 * properties, relationships and links to events and rights live in mutable lists. File-only fields
 * stay nullable.
 */
namespace ZentaNex.Commands.Export.Premis;

public sealed record PremisFixity(
    PremisTerm Algorithm,
    string Digest,
    string Originator);

public sealed record PremisSignificantProperty(
    string Type,
    string Value);

public sealed class PremisObject
{
    public required PremisObjectCategory Category { get; init; }

    /// Primary IRI first, followed by any aliases (legacy `katalog-file-…`).
    public required IReadOnlyList<PremisIdentifier> Identifiers { get; init; }

    /// <summary>
    /// With a list or array behind Identifiers, an empty collection makes this getter throw, so at
    /// least one identifier must be supplied.
    /// </summary>
    public PremisIdentifier Identifier => Identifiers[0];

    public string Label { get; init; } = string.Empty;

    /// <summary>
    /// These collections are get-only and start empty, so entries are added after construction
    /// instead of assigning new lists.
    /// </summary>
    public List<PremisFixity> Fixity { get; } = new();

    public List<PremisSignificantProperty> SignificantProperties { get; } = new();

    public List<PremisRelationship> Relationships { get; } = new();

    public List<PremisIdentifier> LinkingEvents { get; } = new();

    public List<PremisIdentifier> LinkingRights { get; } = new();

    // File objects.
    public PremisFileRole? Role { get; init; }

    public string? RelativePath { get; init; }

    public string? OriginalName { get; init; }

    public long? Size { get; init; }

    public PremisFormat? Format { get; init; }

    /// File write time when known (container entry mtime, sidecar `When`, or owning event).
    public DateTimeOffset? Written { get; init; }
}
