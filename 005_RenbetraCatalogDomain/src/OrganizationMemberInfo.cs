using System;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// One organization member as listed for the catalog; CatalogRoleId always holds a value, while
/// ExplicitCatalogRoleId is null when Viewer only applies by fallback.
/// </summary>
public record OrganizationMemberInfo
{
    public required Guid UserId { get; init; }

    public required string UserName { get; init; }

    public bool IsAdmin { get; init; }

    /// <summary>
    /// The role this member holds for the organization in the resolved (effective) sense
    /// - the explicit assignment or the built-in Viewer fallback.
    /// </summary>
    public string CatalogRoleId { get; init; } = CatalogRole.OrganizationViewerId;

    /// <summary>
    /// The member's explicitly-assigned organization role, or null when they hold none and
    /// fall back to Viewer.
    /// </summary>
    public string? ExplicitCatalogRoleId { get; init; }

    public DateTimeOffset JoinedAt { get; init; }
}
