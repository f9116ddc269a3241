/*
 * Holds input for creating a team; its attributes declare the validation rules each field must
 * pass.
 */
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Catalog.Domain;

[Microsoft.Extensions.Validation.ValidatableType]
public record CreateTeamRequest
{
    [Required(ErrorMessage = "Team name is required.")]
    public required string Name { get; init; }

    public string? Description { get; init; }

    [Required(ErrorMessage = "Enter a slug.")]
    [StringLength(32, ErrorMessage = "Slug can be at most 32 characters.")]
    [RegularExpression(@"^[A-Za-z0-9]+$", ErrorMessage = "Slug can only contain letters and numbers.")]
    public required string Slug { get; init; }

    [Required(ErrorMessage = "A base role is required.")]
    public required string BaseRoleId { get; init; }
}
