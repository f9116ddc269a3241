namespace Renbetra.Catalog.Domain;

/// <summary>A participant's declaration together with who made it.</summary>
public sealed record RecordPresenceReport
{
    /// <summary>The UUID of the participant.</summary>
    public required Guid UserId { get; init; }

    /// <summary>The name of the participant.</summary>
    public required string UserName { get; init; }

    /// <summary>The role of the participant.</summary>
    public required string Role { get; init; }

    /// <summary>The contents of the declaration.</summary>
    public required RecordPresenceUpdate Update { get; init; }
}
