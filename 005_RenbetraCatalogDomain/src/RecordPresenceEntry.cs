namespace Renbetra.Catalog.Domain;

/// <summary>
/// A participant's declaration for a <strong>CatalogRecord</strong>.
/// </summary>
public sealed record RecordPresenceEntry
{
    /// <summary>The UUID of the user.</summary>
    public required Guid UserId { get; init; }

    /// <summary>The username of the user.</summary>
    public required string UserName { get; init; }

    /// <summary>The role of the user.</summary>
    public required string Role { get; init; }

    /// <summary>The state.</summary>
    public required RecordPresenceState State { get; init; }

    /// <summary>
    /// Where this participant is browsing within the record.
    /// </summary>
    public required RecordPresenceLocation Location { get; init; }

    /// <summary>
    /// When this declaration was stamped.
    /// </summary>
    public required DateTime Since { get; init; }
}
