/*
 * Models a PREMIS rights statement: a required identifier and basis, optional license and
 * other-basis text, and get-only notes, object and agent lists that start empty and are filled
 * after construction.
 */
namespace ZentaNex.Commands.Export.Premis;

public sealed class PremisRightsStatement
{
    public required PremisIdentifier Identifier { get; init; }

    public required PremisTerm Basis { get; init; }

    public string? LicenseUrl { get; init; }

    public string? LicenseTerms { get; init; }

    public string? LicenseNote { get; init; }

    public string? OtherBasis { get; init; }

    public List<string> OtherNotes { get; } = new();

    public List<PremisIdentifier> Objects { get; } = new();

    public List<PremisAgentLink> Agents { get; } = new();
}
