/*
 * Editable team fields; unlike creation input, no slug and no validation attributes.
 */
namespace Renbetra.Catalog.Domain;

public record UpdateTeamRequest
{
    public required string Name { get; init; }

    public string? Description { get; init; }

    public required string BaseRoleId { get; init; }
}
