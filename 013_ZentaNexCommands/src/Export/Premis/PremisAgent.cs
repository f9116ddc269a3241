/*
 * Immutable PREMIS agent record: a required identifier, name and type term, with an optional
 * version and URI.
 */
namespace ZentaNex.Commands.Export.Premis;

public sealed class PremisAgent
{
    public required PremisIdentifier Identifier { get; init; }

    public required string Name { get; init; }

    public required PremisTerm Type { get; init; }

    public string? Version { get; init; }

    public string? Uri { get; init; }
}
