using System;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// One team membership row, where MemberKind decides whether MemberId refers to a user or a group.
/// </summary>
public record TeamMemberInfo
{
    public required Guid TeamId { get; init; }

    /// <summary>
    /// The user id or the group id, depending on MemberKind.
    /// </summary>
    public required Guid MemberId { get; init; }

    public required TeamMemberKind MemberKind { get; init; }

    /// <summary>
    /// Display name for either kind.
    /// </summary>
    public required string MemberName { get; init; }

    public DateTimeOffset JoinedAt { get; init; }
}
