using System.ComponentModel.DataAnnotations;
using Microsoft.Extensions.Validation;

namespace Renbetra.Catalog.Domain;

/// <summary>
/// A participant's declaration of their (new) <see cref="RecordPresenceState"/> and
/// their <see cref="RecordPresenceLocation"/>.
/// </summary>
[ValidatableType]
public sealed record RecordPresenceUpdate()
{
    /// <summary>
    /// The UUID of the <strong>UserSession</strong> this is a declaration for.
    /// </summary>
    public required Guid SessionId { get; init; }

    /// <summary>The new state.</summary>
    public RecordPresenceState State { get; init; }

    /// <summary>
    /// The participant's position.
    /// </summary>
    [Required]
    public required RecordPresenceLocation Location { get; init; }
}
