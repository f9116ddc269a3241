using System;
using System.Collections.Generic;

namespace ZentaNex.Commands.Export;

/// <summary>
/// A catalogue or structural agent — a person or an organization.
/// </summary>
public sealed class AgentRecord
{
    /// <summary>
    /// Identifier of the agent record itself, distinct from the IRI built from its ORCID or ROR.
    /// </summary>
    public Guid Id { get; init; }

    public string? GivenName { get; init; }

    public string? FamilyName { get; init; }

    public string? HonorificPrefix { get; init; }

    public string? Email { get; init; }

    /// <summary>
    /// A bare ORCID or a full URL; OrcidUrl prefixes the bare form with the ORCID resolver and
    /// leaves anything starting with "http" as it is.
    /// </summary>
    public string? Orcid { get; init; }

    /// <summary>
    /// Used as the IRI only when IsPerson is false; it is returned unchanged, with no
    /// normalisation.
    /// </summary>
    public string? Ror { get; init; }

    public string? Url { get; init; }

    public string? ContactPage { get; init; }

    /// <summary>
    /// Carried as given; no format is enforced here.
    /// </summary>
    public string? Telephone { get; init; }

    /// <summary>The controlled vocabulary entry, carrying URI, notation, versioned scheme and labels.</summary>
    public TermRecord? Type { get; init; }

    /// <summary>
    /// The display name.
    /// </summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Every name label, keyed by language-tag; a single untagged entry is filed under the empty key.
    /// </summary>
    public Dictionary<string, string> MultilingualName { get; init; } = new();

    /// <summary>
    /// Every description label, keyed by language-tag; a single untagged entry is filed under the empty key.
    /// </summary>
    public Dictionary<string, string> Description { get; init; } = new();

    /// <summary>
    /// The normalised ORCID URI, or <c>null</c> when the record carries no ORCID.
    /// </summary>
    public string? OrcidUrl =>
        Orcid is not null
            ? Orcid.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                ? Orcid
                : "https://orcid.org/" + Orcid.Trim()
            : null;

    /// <summary>
    /// The agent's IRI: the normalised ORCID URI of a person, the ROR identifier of an organization.
    /// </summary>
    public string? Iri => !IsPerson ? Ror : OrcidUrl;

    /// <summary>True when the agent is a person.</summary>
    public bool IsPerson { get; init; }
}
