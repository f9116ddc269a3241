/*
 * Immutable outcome of a fixity check: only Passed is required, and the other details may stay
 * null.
 */
namespace Renbetra.Catalog.Domain;

public sealed record FileVersionFixityDto
{
    public required bool Passed { get; init; }

    public DateTime? CompletedAt { get; init; }

    public string? Algorithm { get; init; }

    public string? FailureReason { get; init; }
}
