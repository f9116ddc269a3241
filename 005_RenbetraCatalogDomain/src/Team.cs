using System;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// A team within one organization; MemberCount is a plain init value set by whoever builds the
/// record, not computed here.
/// </summary>
public record Team
{
    public required Guid Id { get; init; }

    public required Guid OrganizationId { get; init; }

    public required string Name { get; init; }

    public string? Description { get; init; }

    public required string Slug { get; init; }

    /// <summary>
    /// Collection role applied to a team member for collections that do not assign them directly.
    /// </summary>
    public required string BaseRoleId { get; init; }

    public DateTimeOffset CreatedAt { get; init; }

    public int MemberCount { get; init; }
}
