namespace ZentaNex.Commands.Export.Premis;

/// <summary>A term of one controlled vocabulary: its scheme, its short code, and its label. Rendered
/// as the value's vocabulary URI in RDF and carried as both code and label in XML, where the consumer
/// may otherwise read the dereferenceable form.</summary>
public sealed record PremisTerm(string Scheme, string Code, string Label)
{
    /// <summary>The vocabulary itself.</summary>
    public string SchemeUri => PremisVocabulary.Namespace + Scheme;

    /// <summary>The term's dereferenceable form.</summary>
    public string Uri => SchemeUri + "/" + Code;
}

/// <summary>The Library of Congress preservation vocabularies the builder uses, by the schemes the
/// PREMIS 3.0 RDF ontology and schemas share.</summary>
public static class PremisVocabulary
{
    /// <summary>The base URI of the preservation vocabularies.</summary>
    public const string Namespace = "http://id.loc.gov/vocabulary/preservation/";

    /// <summary>Every term the builder uses, for the vocabulary SKOS schemes.</summary>
    public static IReadOnlyList<PremisTerm> All { get; } = new[]
    {
        EventType.Creation, EventType.InformationPackageCreation, EventType.MessageDigestCalculation,
        EventOutcome.Success,
        EventAgentRole.ExecutingProgram, EventAgentRole.Implementer,
        EventObjectRole.Source, EventObjectRole.Outcome,
        RelationshipType.Structural, RelationshipType.Derivation, RelationshipType.Reference,
        RelationshipSubType.IsRepresentedBy, RelationshipSubType.Represents, RelationshipSubType.Includes,
        RelationshipSubType.IsIncludedIn, RelationshipSubType.HasSource, RelationshipSubType.Documents,
        AgentType.Software, AgentType.Organization, AgentType.Person,
        HashFunction.Sha256, HashFunction.Sha512,
        RightsBasis.License, RightsBasis.Other,
        RightsAgentRole.RightsHolder,
        FormatRegistryRole.Specification,
        ContentLocationType.UniformResourceIdentifier,
    };

    /// <summary>The event types the builder records.</summary>
    public static class EventType
    {
        /// <summary>
        /// Each Scheme string becomes a path segment of the term URIs and must match the
        /// preservation vocabulary's scheme name exactly, case included.
        /// </summary>
        public const string Scheme = "eventType";
        public static readonly PremisTerm Creation = new(Scheme, "cre", "creation");
        public static readonly PremisTerm InformationPackageCreation = new(Scheme, "ipc", "information package creation");
        public static readonly PremisTerm MessageDigestCalculation = new(Scheme, "mes", "message digest calculation");
    }

    public static class EventOutcome
    {
        public const string Scheme = "eventOutcome";
        public static readonly PremisTerm Success = new(Scheme, "suc", "success");
    }

    public static class EventAgentRole
    {
        public const string Scheme = "eventRelatedAgentRole";
        public static readonly PremisTerm ExecutingProgram = new(Scheme, "exe", "executing program");
        public static readonly PremisTerm Implementer = new(Scheme, "imp", "implementer");
    }

    public static class EventObjectRole
    {
        public const string Scheme = "eventRelatedObjectRole";
        public static readonly PremisTerm Source = new(Scheme, "sou", "source");
        public static readonly PremisTerm Outcome = new(Scheme, "out", "outcome");
    }

    public static class RelationshipType
    {
        public const string Scheme = "relationshipType";
        public static readonly PremisTerm Structural = new(Scheme, "str", "structural");
        public static readonly PremisTerm Derivation = new(Scheme, "der", "derivation");
        public static readonly PremisTerm Reference = new(Scheme, "ref", "reference");
    }

    public static class RelationshipSubType
    {
        public const string Scheme = "relationshipSubType";
        public static readonly PremisTerm IsRepresentedBy = new(Scheme, "isr", "is Represented By");
        public static readonly PremisTerm Represents = new(Scheme, "rep", "represents");
        public static readonly PremisTerm Includes = new(Scheme, "inc", "includes");
        public static readonly PremisTerm IsIncludedIn = new(Scheme, "isi", "is Included In");
        public static readonly PremisTerm HasSource = new(Scheme, "hss", "has Source");
        public static readonly PremisTerm Documents = new(Scheme, "doc", "documents");
    }

    public static class AgentType
    {
        public const string Scheme = "agentType";
        public static readonly PremisTerm Software = new(Scheme, "sof", "software");
        public static readonly PremisTerm Organization = new(Scheme, "org", "organization");
        public static readonly PremisTerm Person = new(Scheme, "per", "person");
    }

    public static class HashFunction
    {
        public const string Scheme = "cryptographicHashFunctions";

        // The LC registry names SHA-256 with a hyphen ("SHA-256"); the RDF schema's own enumeration
        // of the same vocabulary writes "SHA256". The values must be in the vocabulary, so this
        // builder uses the registry's own spelling.
        public static readonly PremisTerm Sha256 = new(Scheme, "sha256", "SHA-256");
        public static readonly PremisTerm Sha512 = new(Scheme, "sha512", "SHA-512");
    }

    public static class RightsBasis
    {
        public const string Scheme = "rightsBasis";
        public static readonly PremisTerm License = new(Scheme, "lic", "license");
        public static readonly PremisTerm Other = new(Scheme, "oth", "other");
    }

    public static class RightsAgentRole
    {
        public const string Scheme = "rightsRelatedAgentRole";
        public static readonly PremisTerm RightsHolder = new(Scheme, "rig", "rightsholder");
    }

    /// <summary>The role the format registry plays for an object's format.</summary>
    public static class FormatRegistryRole
    {
        public const string Scheme = "formatRegistryRole";
        public static readonly PremisTerm Specification = new(Scheme, "spe", "specification");
    }

    public static class ContentLocationType
    {
        public const string Scheme = "contentLocationType";
        /// <summary>
        /// Files' storage locations are typed with this term, so renaming its code changes every
        /// stored-location node in the output.
        /// </summary>
        public static readonly PremisTerm UniformResourceIdentifier = new(Scheme, "uri", "Uniform Resource Identifier");
    }
}
