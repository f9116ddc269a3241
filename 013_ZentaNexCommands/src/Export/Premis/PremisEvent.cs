namespace ZentaNex.Commands.Export.Premis;

/// Linking agent in one of the two accepted modes (agentName or agent object IRI).
public sealed record PremisAgentLink(PremisIdentifier Agent, PremisTerm Role);

/// <summary>
/// Role is optional here, unlike agent links, where it is required.
/// </summary>
public sealed record PremisObjectLink(PremisIdentifier Object, PremisTerm? Role = null);

public sealed class PremisEvent
{
    public required PremisIdentifier Identifier { get; init; }

    public required PremisTerm Type { get; init; }

    /// <summary>
    /// Required and carries an offset, so event times keep their time zone.
    /// </summary>
    public required DateTimeOffset DateTime { get; init; }

    public string? Detail { get; init; }

    public PremisTerm? Outcome { get; init; }

    public List<PremisAgentLink> Agents { get; } = new();

    public List<PremisObjectLink> Objects { get; } = new();
}
