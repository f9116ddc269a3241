/*
 * Init-only record describing one organization invitation, whose UserId may be null.
 */
namespace Renbetra.Catalog.Domain;

public record OrganizationInviteInfo
{
    public long Id { get; init; }
    public Guid? UserId { get; init; }
    public string Email { get; init; }
    public string InvitedByUserName { get; init; }
    public DateTimeOffset InvitedAt { get; init; }
}
