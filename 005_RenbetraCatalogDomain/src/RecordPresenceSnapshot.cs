namespace Renbetra.Catalog.Domain;

/// <summary>Who is currently browsing a <strong>CatalogRecord</strong>.</summary>
/// <remarks>
/// <para>
/// Every snapshot carries <see cref="Revision" /> so a consumer can ignore a late
/// snapshot rather than treating it as newer state.
/// </para>
/// </remarks>
public sealed record RecordPresenceSnapshot
{
    /// <summary>The UUID of the catalog record.</summary>
    public required Guid CatalogRecordId { get; init; }

    /// <summary>
    /// Identifies the room instance.
    /// A consumer that remembered a higher revision must reset that cursor
    /// when this value changes.
    /// </summary>
    public required Guid Epoch { get; init; }

    /// <summary>
    /// A monotonic room revision.  A candidate snapshot with a higher revision
    /// than the consumer's current cursor is newer even if transport arrival
    /// order surprises the consumer; equal or lower revisions are stale.
    /// </summary>
    public required long Revision { get; init; }

    /// <summary>The collection of people in this catalog record.</summary>
    public required IReadOnlyList<RecordPresenceEntry> People { get; init; }
}
