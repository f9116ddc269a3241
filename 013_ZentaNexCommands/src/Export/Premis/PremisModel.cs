namespace ZentaNex.Commands.Export.Premis;

/// <summary>A typed identifier of a PREMIS object, event, or agent.</summary>
public sealed record PremisIdentifier(string Type, string Value);

/// <summary>A relationship from an object to a related object, optionally through an event.</summary>
public sealed record PremisRelationship(PremisTerm Type, PremisTerm SubType, PremisIdentifier RelatedObject, PremisIdentifier? RelatedEvent = null);
