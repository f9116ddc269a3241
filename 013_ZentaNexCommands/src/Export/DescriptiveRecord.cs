using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Catalog.Domain.Entities;
using GeoJSON.Text.Feature;

namespace ZentaNex.Commands.Export;

/// <summary>
/// A series a dataset is associated with.
/// </summary>
public sealed record SeriesRecord(
    Guid Id,
    Dictionary<string, string> Title,
    Dictionary<string, string> Description,
    string? LandingPage,
    string? Identifier);

/// <summary>
/// A typed relation: one other resource and the relation type connecting it.
/// </summary>
/// <param name="Identifier">The identifier of the related resource.</param>
/// <param name="Property">The relation type.</param>
public sealed record TypedRelation(string Identifier, string Property);

/// <summary>
/// A controlled vocabulary value, carrying the resource's own URI.
/// </summary>
/// <remarks>
/// Labels are keyed by BCP 47 language-tag. A resource carrying a single label is keyed by the
/// empty string, matching <see cref="AgentRecord.MultilingualName"/> and
/// <see cref="DescriptiveRecord.Title"/>.
/// </remarks>
public sealed class TermRecord
{
    /// <summary>The term's own identifier.</summary>
    public string? Uri { get; init; }

    /// <summary>The term's short code, where it has one.</summary>
    public string? Notation { get; init; }

    /// <summary>The scheme the term belongs to.</summary>
    public string? SchemeUri { get; init; }

    /// <summary>The versioned URI of that scheme, distinguishing one version of a vocabulary from another.</summary>
    public string? SchemeVersionUri { get; init; }

    /// <summary>The scheme's title, where the vocabulary resource carries one.</summary>
    public string? SchemeTitle { get; init; }

    /// <summary>The scheme's short code, where the vocabulary instance carries one.</summary>
    public string? SchemeNotation { get; init; }

    /// <summary>The version of the controlling scheme, where the vocabulary resource carries one.</summary>
    public string? SchemeVersion { get; init; }

    /// <summary>The URN of the scheme.</summary>
    public string? SchemeUrn { get; init; }

    /// <summary>The publisher of the scheme.</summary>
    public string? SchemePublisher { get; init; }

    /// <summary>True when the term came from a controlled vocabulary, carrying the scheme's URI and either its own URI or notation.</summary>
    public bool IsControlled => SchemeUri is not null && (Uri is not null || Notation is not null);

    /// <summary>The notation or URI for a vocabulary value, falling back to the label for a free-text one.</summary>
    public string? Code => Notation ?? Uri ?? Label;

    /// <summary>The display label.</summary>
    public string Label { get; init; } = string.Empty;

    /// <summary>Every label, keyed by language-tag; a single untagged label is filed under the empty key.</summary>
    public Dictionary<string, string> Labels { get; init; } = new();
}

/// <summary>
/// The health supplement of a dataset.
/// </summary>
public sealed class HealthRecord
{
    /// <summary>The access body.</summary>
    public AgentRecord? AccessBody { get; init; }

    /// <summary>The custodian.</summary>
    public AgentRecord? Custodian { get; init; }

    /// <summary>Applicable legislation.</summary>
    public List<string> ApplicableLegislation { get; init; } = new();

    /// <summary>Health category terms.</summary>
    public List<TermRecord> HealthCategories { get; init; } = new();

    /// <summary>
    /// Health theme terms, each able to carry its scheme and its own URI.
    /// </summary>
    public List<TermRecord> HealthThemes { get; init; } = new();
    /// <summary>
    /// Terms naming the kinds of personal data held, in the same term shape as the themes.
    /// </summary>
    public List<TermRecord> PersonalData { get; init; } = new();

    /// <summary>The lower bound of the population's typical age.</summary>
    public int? MinTypicalAge { get; init; }

    /// <summary>The upper bound of the population's typical age.</summary>
    public int? MaxTypicalAge { get; init; }

    /// <summary>The approximate number of unique individuals in the population.</summary>
    public long? UniqueIndividuals { get; init; }

    /// <summary>The period for which data are stored, as an ISO 8601 temporal expression.</summary>
    public Iso8601TemporalExpression? RetentionPeriod { get; init; }

    /// <summary>The temporal resolution of the data.</summary>
    public string? TemporalResolution { get; init; }

    /// <summary>The purpose, by language-tag.</summary>
    public Dictionary<string, string> Purpose { get; init; } = new();

    /// <summary>
    /// Legal basis by language-tag, reduced to one text through the export language with a
    /// fallback.
    /// </summary>
    public Dictionary<string, string> LegalBasis { get; init; } = new();

    /// <summary>The coding systems used.</summary>
    public List<TermRecord> CodingSystems { get; init; } = new();

    /// <summary>Code values.</summary>
    public List<string> CodeValues { get; init; } = new();

    /// <summary>
    /// Quality certificates, carried as plain strings.
    /// </summary>
    public List<string> QualityCertificates { get; init; } = new();
    /// <summary>
    /// Samples, one string each; order is kept as given.
    /// </summary>
    public List<string> Samples { get; init; } = new();
    /// <summary>
    /// Analytics references, one string each.
    /// </summary>
    public List<string> Analytics { get; init; } = new();
    /// <summary>
    /// Documentation references, one string each.
    /// </summary>
    public List<string> Documentation { get; init; } = new();
}

/// <summary>
/// Dublin Core Application Profile descriptive metadata for a dataset.
/// </summary>
public sealed class DescriptiveRecord
{
    /// <summary>
    /// Identifier of the described dataset.
    /// </summary>
    public Guid DatasetId { get; init; }

    /// <summary>The kind of data.</summary>
    public TermRecord? KindOfData { get; init; }

    /// <summary>The general type of the resource.</summary>
    public TermRecord? ResourceTypeGeneral { get; init; }

    /// <summary>Title by language-tag. A single untagged title is filed under the empty key.</summary>
    public Dictionary<string, string> Title { get; init; } = new();

    /// <summary>Alternative titles by language-tag.</summary>
    public Dictionary<string, string> AlternativeTitle { get; init; } = new();

    /// <summary>Description by language-tag. A single untagged description is filed under the empty key.</summary>
    public Dictionary<string, string> Description { get; init; } = new();

    /// <summary>
    /// Free keywords; SubjectText appends them after the subject labels and drops exact (ordinal,
    /// case-sensitive) duplicates, so "Health" and "health" both survive.
    /// </summary>
    public List<string> Keywords { get; init; } = new();

    /// <summary>The dataset's subject terms, each carrying its scheme and its own URI.</summary>
    public List<TermRecord> Subjects { get; init; } = new();

    /// <summary>The plain text of the subjects and keywords, for consumers reading a simple keyword list.</summary>
    public IEnumerable<string> SubjectText =>
        Subjects.Select(subject => subject.Label).Concat(Keywords).Distinct(StringComparer.Ordinal);

    /// <summary>The themes of the resource.</summary>
    public List<TermRecord> Themes { get; init; } = new();

    /// <summary>The languages of the resource.</summary>
    public List<string> Languages { get; set; } = new();

    /// <summary>
    /// The publisher; null when the dataset names none.
    /// </summary>
    public AgentRecord? Publisher { get; set; }
    /// <summary>
    /// The contact point; null when the dataset names none.
    /// </summary>
    public AgentRecord? Contact { get; set; }

    /// <summary>The year the dataset was first published.</summary>
    public int? PublicationYear { get; set; }

    /// <summary>
    /// When issued; its start year backs EffectivePublicationYear when PublicationYear is null.
    /// </summary>
    public Iso8601TemporalExpression? Issued { get; set; }
    /// <summary>
    /// Last modification, as an ISO 8601 temporal expression.
    /// </summary>
    public Iso8601TemporalExpression? Modified { get; set; }
    /// <summary>
    /// Creation, as an ISO 8601 temporal expression.
    /// </summary>
    public Iso8601TemporalExpression? Created { get; set; }
    /// <summary>
    /// Collection period, kept apart from the temporal coverage of the data.
    /// </summary>
    public Iso8601TemporalExpression? CollectionPeriod { get; set; }

    /// <summary>The resource's version.</summary>
    public string? Version { get; set; }

    /// <summary><c>dcat:landingPage</c> — the URL of a resource about the dataset (how to get it, papers relating to it).</summary>
    public string? LandingPage { get; set; }

    /// <summary><c>dcterms:license</c> — a license document, where the dataset has one.</summary>
    public string? License { get; set; }

    /// <summary><c>dcterms:accessRights</c> — how the dataset is accessible, optionally pointing to the access-rights vocabulary.</summary>
    public TermRecord? AccessRights { get; set; }

    /// <summary>Whether clients may use and distribute the dataset for no fee.</summary>
    public bool? IsAccessibleForFree { get; set; }

    /// <summary><c>dcterms:accrualPeriodicity</c> — how often the dataset is updated.</summary>
    public TermRecord? Frequency { get; set; }

    /// <summary>Temporal coverage. Multiple periods are allowed so irregular-sampling gaps survive the export.</summary>
    public List<Iso8601TemporalExpression> TemporalCoverage { get; set; } = new();

    /// <summary>
    /// Geographic coverage by language-tag.
    /// </summary>
    public Dictionary<string, string> GeographicCoverage { get; set; } = new();

    /// <summary>The spatial extent of the resource, as GeoJSON features.</summary>
    public List<Feature> SpatialExtent { get; set; } = new();

    /// <summary>Free-text description of the statistical universe.</summary>
    public Dictionary<string, string> Universe { get; set; } = new();

    // Attribution.
    public List<AgentRecord> Creators { get; set; } = new();
    /// <summary>
    /// Contributors, kept apart from the creators.
    /// </summary>
    public List<AgentRecord> Contributors { get; set; } = new();

    /// <summary>The funders.</summary>
    public List<AgentRecord> Funders { get; set; } = new();

    /// <summary>Grant numbers.</summary>
    public List<string> GrantNumbers { get; set; } = new();

    /// <summary><c>dcterms:conformsTo</c> — the profiles or standards the record conforms to.</summary>
    public List<string> ConformsTo { get; set; } = new();

    // Identity and citation.
    public List<string> Identifiers { get; set; } = new();
    /// <summary>
    /// Searched after Identifiers for a DOI, so a DOI in Identifiers always wins.
    /// </summary>
    public List<string> AlternateIdentifiers { get; set; } = new();

    /// <summary>Registered identifiers the dataset is the same thing as.</summary>
    public List<string> SameAs { get; set; } = new();

    /// <summary>
    /// Bibliographic citation by language-tag.
    /// </summary>
    public Dictionary<string, string> BibliographicCitation { get; set; } = new();
    /// <summary>
    /// Citation text by language-tag, kept apart from the bibliographic citation.
    /// </summary>
    public Dictionary<string, string> Citation { get; set; } = new();

    /// <summary>The publication year, falling back to the year the dataset was issued.</summary>
    public int? EffectivePublicationYear => PublicationYear ?? Issued?.StartDate?.Year;

    /// <summary>Bare DOI (no <c>doi:</c> prefix, no <c>doi.org</c> URL), where the resource has one in its identifiers or alternate identifiers.</summary>
    public string? Doi => Identifiers.Concat(AlternateIdentifiers).Select(ExportIdentifiers.ToBareDoi).FirstOrDefault(doi => doi is not null);

    public string? DoiUrl => Doi is not null ? "https://doi.org/" + Doi : null;

    // Rights.
    public List<AgentRecord> RightsHolders { get; set; } = new();
    /// <summary>
    /// Rights statement by language-tag.
    /// </summary>
    public Dictionary<string, string> Rights { get; set; } = new();
    /// <summary>
    /// Conditions of access by language-tag, kept apart from the rights statement.
    /// </summary>
    public Dictionary<string, string> ConditionsOfAccess { get; set; } = new();

    /// <summary>Related resources, each as an IRI.</summary>
    public List<string> RelatedResources { get; set; } = new();

    /// <summary>Typed relations to other resources.</summary>
    public List<TypedRelation> TypedRelations { get; set; } = new();

    /// <summary>
    /// Series the dataset belongs to; empty when it belongs to none.
    /// </summary>
    public List<SeriesRecord> Series { get; set; } = new();

    /// <summary>The formats the resource is distributed in.</summary>
    public List<string> Formats { get; set; } = new();

    /// <summary>The extent of the resource, by language-tag.</summary>
    public Dictionary<string, string> Extent { get; set; } = new();

    /// <summary>
    /// Measurement technique by language-tag.
    /// </summary>
    public Dictionary<string, string> MeasurementTechnique { get; set; } = new();
    /// <summary>
    /// Provenance by language-tag.
    /// </summary>
    public Dictionary<string, string> Provenance { get; set; } = new();

    /// <summary>The health supplement.</summary>
    public HealthRecord Health { get; set; } = new();
}
