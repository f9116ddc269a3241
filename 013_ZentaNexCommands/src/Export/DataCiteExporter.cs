using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;
using GeoJSON.Text.Feature;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes DataCite 4.6 metadata: the kernel XML for <c>PUT /metadata/{doi}</c> and the JSON:API
/// document for <c>POST /dois</c>. Both say everything the dataset said, and each one says it in
/// the sequence the schema's <c>xs:sequence</c> or the API's attribute contract requires.
/// </summary>
public sealed class DataCiteExporter : IMetadataExporter
{
    private readonly DataCiteExportOptions _options;
    private readonly DataFrameContext _context;

    public const string KernelNamespace = "http://datacite.org/schema/kernel-4";
    public const string SchemaLocation = $"{KernelNamespace} https://schema.datacite.org/meta/kernel-4.6/metadata.xsd";

    /// <summary>Emitted with a note when no DOI is known; both are local placeholder strings.</summary>
    public const string DoiPlaceholder = ":tba";
    public const string UnavailablePlaceholder = ":unav";
    public const string UnassignedPlaceholder = ":unas";

    /// <summary>DataCite's type word for an identifier that is not a DOI.</summary>
    public const string LocalIdentifierType = "Local accession number";

    /// <summary>DataCite's scheme naming for SPDX licence identifiers, used on <c>rights</c>.</summary>
    public const string SpdxScheme = "SPDX";

    /// <summary>The SPDX licence list's page, the scheme URI for <see cref="SpdxScheme"/>.</summary>
    public const string SpdxSchemeUri = "https://spdx.org/licenses/";

    private static readonly XNamespace Ns = KernelNamespace;
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    private static readonly XNamespace Xml = XNamespace.Xml;

    private static readonly Regex DoiPrefixPattern = new(@"^10\.\d+$", RegexOptions.CultureInvariant);
    private static readonly Regex ParagraphBreak = new(@"\n[ \t]*\n+", RegexOptions.CultureInvariant);

    /// <summary>DataCite's relation vocabulary for the Dublin Core relations the metadata expresses.</summary>
    private static readonly Dictionary<string, string> RelationTypes = new(StringComparer.Ordinal)
    {
        ["http://purl.org/dc/terms/references"] = "References",
        ["http://purl.org/dc/terms/isReferencedBy"] = "IsReferencedBy",
        ["http://purl.org/dc/terms/isPartOf"] = "IsPartOf",
        ["http://purl.org/dc/terms/hasPart"] = "HasPart",
        ["http://purl.org/dc/terms/isVersionOf"] = "IsVersionOf",
        ["http://purl.org/dc/terms/hasVersion"] = "HasVersion",
        ["http://purl.org/dc/terms/replaces"] = "Obsoletes",
        ["http://purl.org/dc/terms/isReplacedBy"] = "IsObsoletedBy",
        ["http://purl.org/dc/terms/requires"] = "Requires",
        ["http://purl.org/dc/terms/isRequiredBy"] = "IsRequiredBy",
        ["http://purl.org/dc/terms/source"] = "IsDerivedFrom",
        ["http://purl.org/dc/terms/isFormatOf"] = "IsVariantFormOf",
        ["http://purl.org/dc/terms/hasFormat"] = "IsOriginalFormOf"
    };

    public DataCiteExporter(DataCiteExportOptions options, DataFrameContext context)
    {
        _options = options;
        _context = context;
    }

    public ExportResult Export()
    {
        var document = Build();
        return document.Export(_options.TargetFileName);
    }

    /// <summary>Builds the document without writing it, so a registration can post it directly.</summary>
    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var record = ExportRecordBuilder.Build(_context, _options.Language);
        var issues = new ExportIssueCollector();
        if (_options.Format == DataCiteFormat.Json)
        {
            var json = BuildJson(record, issues);
            cancellationToken.ThrowIfCancellationRequested();
            return new ExportDocument(ExportJson.Text(json), "json", issues.Items);
        }

        var xml = BuildXml(record, issues);
        cancellationToken.ThrowIfCancellationRequested();
        return new ExportDocument(ExportXml.Text(xml), "xml", issues.Items);
    }

    /// <summary>
    /// The DOI to write, or null when there is none. The stated DOI option takes precedence over the
    /// record's, which was read from the catalogue.
    /// </summary>
    private string? KnownDoi(DescriptiveRecord d)
        => (_options.Doi is not null ? ExportIdentifiers.ToBareDoi(_options.Doi) : null) ?? d.Doi;

    /// <summary>
    /// The DOI option when it is a prefix rather than a DOI. The JSON:API lets POST /dois omit the
    /// DOI and send the prefix instead: DataCite then assigns the suffix itself, which is how a DOI
    /// is minted for a work not yet archived.
    /// </summary>
    private string? DoiPrefix()
    {
        var option = _options.Doi?.Trim();
        // Only a bare prefix such as "10.1234" matches; a full DOI or any suffix fails the
        // anchored pattern and returns null.
        return option is not null && DoiPrefixPattern.IsMatch(option) ? option : null;
    }

    /// <summary>The landing page: the option when given, else the catalogue's URL for it.</summary>
    private string? LandingUrl(DescriptiveRecord d)
        => ExportFormatting.NullIfEmpty(_options.DatasetUrl) ?? d.LandingPage;

    /// <summary>
    /// The metadata kernel document, indented by <see cref="XDocument.ToString()"/>. Elements
    /// follow the kernel's mandatory order: identifier, creators, titles, publisher, publicationYear,
    /// resourceType, then the optional properties in schema order.
    /// </summary>
    public XDocument BuildXml(ExportRecord record, ExportIssueCollector issues)
    {
        var d = record.Descriptive;
        var doi = KnownDoi(d);
        Warn(record, issues, doi, json: false);

        // The root is created with only the xsi prefix and schemaLocation; every child element is
        // added in kernel sequence order below, so a new element must be inserted at its schema
        // position, not appended at the end.
        var resource = new XElement(Ns + "resource",
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XAttribute(Xsi + "schemaLocation", SchemaLocation));

        // identifier: mandatory, and the kernel allows only one.
        resource.Add(new XElement(Ns + "identifier",
            new XAttribute("identifierType", "DOI"),
            doi ?? DoiPlaceholder));

        // creators: mandatory and at least one. Persons carry the schema's given name, family
        // name, and person nameIdentifier.
        var creators = new XElement(Ns + "creators");
        foreach (var creator in d.Creators)
        {
            creators.Add(AgentElement("creator", "creatorName", creator, null, record.Language));
        }
        // The placeholder creator keeps the mandatory creators element non-empty so the document
        // still validates against the sequence.
        if (d.Creators.Count == 0)
        {
            creators.Add(new XElement(Ns + "creator",
                new XElement(Ns + "creatorName", UnavailablePlaceholder)));
        }
        resource.Add(creators);

        // titles: mandatory and at least one; further titles are alternates.
        var titles = new XElement(Ns + "titles");
        foreach (var title in d.Title)
        {
            titles.Add(new XElement(Ns + "title", new XAttribute(Xml + "lang", title.Key), title.Value));
        }
        // The placeholder is written only when no primary title exists; alternative titles alone
        // do not count as a title.
        if (d.Title.Count == 0)
        {
            titles.Add(new XElement(Ns + "title", UnassignedPlaceholder));
        }
        foreach (var title in d.AlternativeTitle)
        {
            titles.Add(new XElement(Ns + "title",
                new XAttribute(Xml + "lang", title.Key),
                new XAttribute("titleType", "AlternativeTitle"),
                title.Value));
        }
        resource.Add(titles);

        // publisher: the schema allows one, with an optional xml:lang for the name itself, not
        // for the element as xml:lang is allowed there in general.
        // Kernel 4.6 adds publisherIdentifier for a publisher's persistent identifier, so the
        // ROR is not lost to the name alone.
        var publisher = new XElement(Ns + "publisher", d.Publisher?.Name ?? UnavailablePlaceholder);
        // xml:lang is added only for an organisation whose multilingual name holds the record
        // language; persons and null publishers never get one.
        var publisherLanguage = OrganizationLanguage(d.Publisher, record.Language);
        if (publisherLanguage is not null)
        {
            publisher.Add(new XAttribute(Xml + "lang", publisherLanguage));
        }
        if (d.Publisher?.Ror is not null)
        {
            publisher.Add(new XAttribute("publisherIdentifier", d.Publisher.Ror));
            publisher.Add(new XAttribute("publisherIdentifierScheme", "ROR"));
            publisher.Add(new XAttribute("schemeURI", "https://ror.org/"));
        }
        resource.Add(publisher);

        // publicationYear: the effective year of publication, else the current year.
        var publicationYear = d.EffectivePublicationYear ?? DateTime.UtcNow.Year;
        resource.Add(new XElement(Ns + "publicationYear", publicationYear.ToString(CultureInfo.InvariantCulture)));

        resource.Add(new XElement(Ns + "resourceType",
            new XAttribute("resourceTypeGeneral", d.ResourceTypeGeneral?.Code ?? "Dataset"),
            d.KindOfData?.Label ?? "Dataset"));

        // subjects: controlled terms carry their vocabulary's title and URI. Keywords the catalogue
        // gave the dataset go in as well, where no subject term already says the same thing.
        var subjects = d.Subjects.Concat(d.Themes).Select(term => SubjectElement(term, record.Language)).ToList();
        subjects.AddRange(d.Keywords
            .Where(keyword => d.Subjects.All(subject => subject.Label != keyword))
            .Select(keyword => new XElement(Ns + "subject", new XAttribute(Xml + "lang", record.Language), keyword)));
        if (subjects.Count > 0)
        {
            resource.Add(new XElement(Ns + "subjects", subjects));
        }

        // contributors: the metadata records no roles, so each contributor is Other; the contact
        // goes in as ContactPerson.
        if (d.Contributors.Count > 0 || d.Contact is not null)
        {
            var contributors = new XElement(Ns + "contributors");
            foreach (var contributor in d.Contributors)
            {
                contributors.Add(AgentElement("contributor", "contributorName", contributor, "Other", record.Language));
            }
            if (d.Contact is not null)
            {
                contributors.Add(AgentElement("contributor", "contributorName", d.Contact, "ContactPerson", record.Language));
            }
            resource.Add(contributors);
        }

        // dates, the schema's closed dateType set.
        var dates = new XElement(Ns + "dates", Dates(d)
            .Select(date => new XElement(Ns + "date", new XAttribute("dateType", date.Type), date.Value)));
        if (dates.HasElements)
        {
            resource.Add(dates);
        }

        // language: the catalogue allows several languages, DataCite one per resource, which is
        // the first of them.
        var language = d.Languages.FirstOrDefault();
        if (language is not null)
        {
            resource.Add(new XElement(Ns + "language", language));
        }

        // alternateIdentifiers: a catalogue identifier that is a DOI is already in the identifier
        // element; the rest go in typed by their scheme, else as a local accession number.
        var alternateIdentifiers = AlternateIdentifiers(d);
        if (alternateIdentifiers.Count > 0)
        {
            resource.Add(new XElement(Ns + "alternateIdentifiers",
                alternateIdentifiers.Select(identifier => new XElement(Ns + "alternateIdentifier",
                    new XAttribute("alternateIdentifierType", IdentifierType(identifier) ?? LocalIdentifierType),
                    identifier))));
        }

        // relatedIdentifiers: DataCite's relatedIdentifierType is its identifier-scheme list,
        // so a related resource is written only where its identifier type is known.
        var related = RelatedIdentifiers(d);
        if (related.Count > 0)
        {
            resource.Add(new XElement(Ns + "relatedIdentifiers",
                related.Select(relation => new XElement(Ns + "relatedIdentifier",
                    new XAttribute("relatedIdentifierType", relation.Type),
                    new XAttribute("relationType", relation.Relation),
                    relation.Identifier))));
        }

        // sizes and formats are always added, even when empty, unlike the optional elements above
        // that are skipped when they have no children.
        resource.Add(new XElement(Ns + "sizes", Sizes(record).Select(size => new XElement(Ns + "size", size))));
        resource.Add(new XElement(Ns + "formats", Formats(record).Select(format => new XElement(Ns + "format", format))));

        if (d.Version is not null)
        {
            resource.Add(new XElement(Ns + "version", d.Version));
        }

        var rightsList = new List<XElement>();
        foreach (var entry in Rights(record))
        {
            // entry.Text can be null for an unrecognised licence URL, which leaves the rights
            // element carrying only its rightsURI attribute.
            var r = new XElement(Ns + "rights", entry.Text);
            if (entry.Language is not null)
            {
                r.Add(new XAttribute(Xml + "lang", entry.Language));
            }
            if (entry.Uri is not null)
            {
                r.Add(new XAttribute("rightsURI", entry.Uri));
            }

            // Kernel 4.6's SPDX scheme: the licence names itself in the registry's own framework,
            // which downstream services read as well as people.
            if (entry.License is not null)
            {
                r.Add(new XAttribute("rightsIdentifier", entry.License.SpdxId));
                r.Add(new XAttribute("rightsIdentifierScheme", SpdxScheme));
                r.Add(new XAttribute("schemeURI", SpdxSchemeUri));
            }
            rightsList.Add(r);
        }
        if (rightsList.Count > 0)
        {
            resource.Add(new XElement(Ns + "rightsList", rightsList));
        }

        var descriptions = Descriptions(d);
        if (descriptions.Count > 0)
        {
            resource.Add(new XElement(Ns + "descriptions",
                descriptions.Select(description => DescriptionElement(description.Language, description.Type, description.Text))));
        }

        // geoLocations: place names as bare geoLocationPlace, GeoJSON features with a Point or Box
        // geometry as degree boundaries, other features by geoLocationPlace only.
        var geoLocations = new List<XElement>();
        // Distinct removes repeated place names across languages, so the same name given in two
        // languages is written once.
        foreach (var place in d.GeographicCoverage.Values.Distinct())
        {
            geoLocations.Add(new XElement(Ns + "geoLocation",
                new XElement(Ns + "geoLocationPlace", place)));
        }
        foreach (var summary in d.SpatialExtent.Select(GeoSummary.From))
        {
            var geoLocation = new XElement(Ns + "geoLocation");
            if (summary.Name is not null)
            {
                geoLocation.Add(new XElement(Ns + "geoLocationPlace", summary.Name));
            }
            // A point takes precedence over a box; a feature with neither and no name produces an
            // empty geoLocation, which is dropped below.
            if (summary.Point is { } point)
            {
                geoLocation.Add(new XElement(Ns + "geoLocationPoint",
                    new XElement(Ns + "pointLongitude", GeoSummary.Fmt(point.Longitude)),
                    new XElement(Ns + "pointLatitude", GeoSummary.Fmt(point.Latitude))));
            }
            else if (summary.Box is { } box)
            {
                geoLocation.Add(new XElement(Ns + "geoLocationBox",
                    new XElement(Ns + "westBoundLongitude", GeoSummary.Fmt(box.West)),
                    new XElement(Ns + "eastBoundLongitude", GeoSummary.Fmt(box.East)),
                    new XElement(Ns + "southBoundLatitude", GeoSummary.Fmt(box.South)),
                    new XElement(Ns + "northBoundLatitude", GeoSummary.Fmt(box.North))));
            }
            // Empty geoLocation elements are skipped because a feature without name, point or box
            // has nothing to say.
            if (geoLocation.HasElements)
            {
                geoLocations.Add(geoLocation);
            }
        }
        if (geoLocations.Count > 0)
        {
            resource.Add(new XElement(Ns + "geoLocations", geoLocations));
        }

        // A funding reference needs a funder name; grant numbers alone cannot be expressed and
        // one funder takes many numbers. With several funders each takes the grant number at
        // its position, and an unpaired funder goes in without an award number.
        var funding = Funding(d);
        if (funding.Count > 0)
        {
            var fundingReferences = new XElement(Ns + "fundingReferences");
            foreach (var reference in funding)
            {
                var element = new XElement(Ns + "fundingReference", new XElement(Ns + "funderName", reference.Funder.Name));
                if (reference.Funder.Ror is not null)
                {
                    element.Add(new XElement(Ns + "funderIdentifier",
                        new XAttribute("funderIdentifierType", "ROR"),
                        reference.Funder.Ror));
                }
                if (reference.Award is not null)
                {
                    element.Add(new XElement(Ns + "awardNumber", reference.Award));
                }
                fundingReferences.Add(element);
            }
            resource.Add(fundingReferences);
        }

        return new XDocument(new XDeclaration("1.0", "utf-8", null), resource);
    }

    /// <summary>
    /// The JSON:API body for <c>POST /dois</c>: <c>data.attributes</c> in DataCite's own
    /// lower-camelCase, with dates as DataCite's closed type names and rightsUri.
    /// </summary>
    public JsonObject BuildJson(ExportRecord record, ExportIssueCollector issues)
    {
        var d = record.Descriptive;
        var doi = KnownDoi(d);
        Warn(record, issues, doi, json: true);

        var attributes = new JsonObject();
        // A known DOI wins over the prefix, so doi and prefix are never both written.
        if (doi is not null)
        {
            attributes["doi"] = doi;
        }
        else if (DoiPrefix() is { } prefix)
        {
            // A prefix instead of a DOI: DataCite assigns the suffix on registration.
            attributes["prefix"] = prefix;
        }
        // The JSON attribute carries the kernel namespace string as the schema version.
        attributes["schemaVersion"] = KernelNamespace;

        var landingUrl = LandingUrl(d);
        if (landingUrl is not null)
        {
            attributes["url"] = landingUrl;
        }

        // Unlike the XML, the JSON writes no placeholder creator, title or publisher; missing
        // mandatory parts are left out and reported by Warn instead.
        if (d.Creators.Count > 0)
        {
            attributes["creators"] = new JsonArray(d.Creators.Select(agent => (JsonNode?)AgentJson(agent, null, record.Language)).ToArray());
        }

        var titles = new JsonArray();
        foreach (var title in d.Title)
        {
            titles.Add(new JsonObject { ["title"] = title.Value, ["lang"] = title.Key });
        }
        foreach (var title in d.AlternativeTitle)
        {
            titles.Add(new JsonObject { ["title"] = title.Value, ["lang"] = title.Key, ["titleType"] = "AlternativeTitle" });
        }
        if (titles.Count > 0)
        {
            attributes["titles"] = titles;
        }

        if (d.Publisher is not null)
        {
            var publisher = new JsonObject { ["name"] = d.Publisher.Name };
            var publisherLanguage = OrganizationLanguage(d.Publisher, record.Language);
            if (publisherLanguage is not null)
            {
                publisher["lang"] = publisherLanguage;
            }
            if (d.Publisher.Ror is not null)
            {
                publisher["publisherIdentifier"] = d.Publisher.Ror;
                publisher["publisherIdentifierScheme"] = "ROR";
                publisher["schemeUri"] = "https://ror.org/";
            }
            attributes["publisher"] = publisher;
        }

        // The XML falls back to the current year when no year is known, but the JSON omits
        // publicationYear, so the two formats can differ for the same record.
        if (d.EffectivePublicationYear is not null)
        {
            attributes["publicationYear"] = d.EffectivePublicationYear.Value;
        }

        attributes["types"] = new JsonObject
        {
            ["resourceTypeGeneral"] = d.ResourceTypeGeneral?.Code ?? "Dataset",
            ["resourceType"] = d.KindOfData?.Label ?? "Dataset"
        };

        var subjects = d.Subjects.Concat(d.Themes).Select(term => (JsonNode?)SubjectNode(term, record.Language)).ToList();
        subjects.AddRange(d.Keywords
            .Where(keyword => d.Subjects.All(subject => subject.Label != keyword))
            .Select(keyword => (JsonNode?)new JsonObject { ["subject"] = keyword, ["lang"] = record.Language }));
        if (subjects.Count > 0)
        {
            attributes["subjects"] = new JsonArray(subjects.ToArray());
        }

        var contributors = new JsonArray(d.Contributors.Select(agent => (JsonNode?)AgentJson(agent, "Other", record.Language)).ToArray());
        if (d.Contact is not null)
        {
            contributors.Add(AgentJson(d.Contact, "ContactPerson", record.Language));
        }
        if (contributors.Count > 0)
        {
            attributes["contributors"] = contributors;
        }

        var dates = new JsonArray();
        foreach (var date in Dates(d))
        {
            dates.Add(new JsonObject { ["date"] = date.Value, ["dateType"] = date.Type });
        }
        if (dates.Count > 0)
        {
            attributes["dates"] = dates;
        }

        var language = d.Languages.FirstOrDefault();
        if (language is not null)
        {
            attributes["language"] = language;
        }

        var alternateIdentifiers = AlternateIdentifiers(d);
        if (alternateIdentifiers.Count > 0)
        {
            attributes["alternateIdentifiers"] = new JsonArray(alternateIdentifiers.Select(identifier => (JsonNode?)new JsonObject
            {
                ["alternateIdentifier"] = identifier,
                ["alternateIdentifierType"] = IdentifierType(identifier) ?? LocalIdentifierType
            }).ToArray());
        }

        var related = RelatedIdentifiers(d);
        if (related.Count > 0)
        {
            attributes["relatedIdentifiers"] = new JsonArray(related.Select(relation => (JsonNode?)new JsonObject
            {
                ["relatedIdentifier"] = relation.Identifier,
                ["relatedIdentifierType"] = relation.Type,
                ["relationType"] = relation.Relation
            }).ToArray());
        }

        attributes["sizes"] = new JsonArray(Sizes(record).Select(size => (JsonNode?)JsonValue.Create(size)!).ToArray());
        attributes["formats"] = new JsonArray(Formats(record).Select(format => (JsonNode?)JsonValue.Create(format)!).ToArray());

        if (d.Version is not null)
        {
            attributes["version"] = d.Version;
        }

        var rightsList = new JsonArray();
        foreach (var entry in Rights(record))
        {
            var rights = new JsonObject();
            if (entry.Text is not null)
            {
                rights["rights"] = entry.Text;
            }
            if (entry.Uri is not null)
            {
                rights["rightsUri"] = entry.Uri;
            }
            if (entry.License is not null)
            {
                rights["rightsIdentifier"] = entry.License.SpdxId;
                rights["rightsIdentifierScheme"] = SpdxScheme;
                rights["schemeUri"] = SpdxSchemeUri;
            }
            if (entry.Language is not null)
            {
                rights["lang"] = entry.Language;
            }
            rightsList.Add(rights);
        }
        if (rightsList.Count > 0)
        {
            attributes["rightsList"] = rightsList;
        }

        var descriptions = Descriptions(d);
        if (descriptions.Count > 0)
        {
            attributes["descriptions"] = new JsonArray(descriptions.Select(description => (JsonNode?)new JsonObject
            {
                ["description"] = description.Text,
                ["descriptionType"] = description.Type,
                ["lang"] = description.Language
            }).ToArray());
        }

        var geoLocations = new JsonArray();
        foreach (var place in d.GeographicCoverage.Values.Distinct())
        {
            geoLocations.Add(new JsonObject { ["geoLocationPlace"] = place });
        }
        foreach (var summary in d.SpatialExtent.Select(GeoSummary.From))
        {
            var geoLocation = new JsonObject();
            if (summary.Name is not null)
            {
                geoLocation["geoLocationPlace"] = summary.Name;
            }
            if (summary.Point is { } point)
            {
                geoLocation["geoLocationPoint"] = new JsonObject
                {
                    ["pointLongitude"] = point.Longitude,
                    ["pointLatitude"] = point.Latitude
                };
            }
            else if (summary.Box is { } box)
            {
                geoLocation["geoLocationBox"] = new JsonObject
                {
                    ["westBoundLongitude"] = box.West,
                    ["eastBoundLongitude"] = box.East,
                    ["southBoundLatitude"] = box.South,
                    ["northBoundLatitude"] = box.North
                };
            }
            if (geoLocation.Count > 0)
            {
                geoLocations.Add(geoLocation);
            }
        }
        if (geoLocations.Count > 0)
        {
            attributes["geoLocations"] = geoLocations;
        }

        var funding = Funding(d);
        if (funding.Count > 0)
        {
            var fundingReferences = new JsonArray();
            foreach (var reference in funding)
            {
                var fundingReference = new JsonObject { ["funderName"] = reference.Funder.Name };
                if (reference.Funder.Ror is not null)
                {
                    fundingReference["funderIdentifier"] = reference.Funder.Ror;
                    fundingReference["funderIdentifierType"] = "ROR";
                }
                if (reference.Award is not null)
                {
                    fundingReference["awardNumber"] = reference.Award;
                }
                fundingReferences.Add(fundingReference);
            }
            attributes["fundingReferences"] = fundingReferences;
        }

        return new JsonObject
        {
            ["data"] = new JsonObject
            {
                ["type"] = "dois",
                ["attributes"] = attributes
            }
        };
    }

    private void Warn(ExportRecord record, ExportIssueCollector issues, string? doi, bool json)
    {
        var d = record.Descriptive;
        if (doi is null)
        {
            // The XML always carries the placeholder identifier, so its note differs from the JSON
            // notes, where the doi attribute is omitted or replaced by a prefix.
            if (!json)
            {
                issues.Note($"No DOI is known; the identifier is the placeholder '{DoiPlaceholder}' to replace at registration.",
                    "http://purl.org/dc/terms/identifier", "Doi");
            }
            else if (DoiPrefix() is { } prefix)
            {
                // POST /dois can take the prefix instead and have DataCite assign the suffix.
                issues.Note($"No DOI is known; the prefix '{prefix}' is given so the REST API assigns the suffix.",
                    "http://purl.org/dc/terms/identifier", "Doi");
            }
            else
            {
                issues.Note("No DOI is known; the attributes omit doi, so give a DOI or a prefix in the DOI option before posting.",
                    "http://purl.org/dc/terms/identifier", "Doi");
            }
        }

        // DataCite's mandatory or recommended elements the dataset does not carry, in the kernel's
        // own terms: creator, title, publisher, publication year.
        if (d.Creators.Count == 0)
        {
            issues.Required("DataCite requires at least one creator.",
                "http://purl.org/dc/terms/creator", null);
        }
        if (d.Title.Count == 0)
        {
            issues.Required("DataCite requires a title.",
                "http://purl.org/dc/terms/title", null);
        }
        if (d.Publisher is null)
        {
            issues.Required("DataCite requires a publisher.",
                "http://purl.org/dc/terms/publisher", null);
        }
        if (d.EffectivePublicationYear is null)
        {
            issues.Required("DataCite requires a publication year (set the publication date).",
                "http://purl.org/dc/terms/issued", null);
        }
        // The landing URL is checked only for JSON, since only the POST /dois body carries url.
        if (json && LandingUrl(d) is null)
        {
            issues.Recommended("A Findable DOI needs the landing page URL the DOI resolves to; set the dataset URL.",
                "http://www.w3.org/ns/dcat#landingPage", nameof(DataCiteExportOptions.DatasetUrl));
        }
        if (d.Description.Count == 0)
        {
            issues.Recommended("DataCite recommends an Abstract description for discovery.",
                "http://purl.org/dc/terms/description", null);
        }
        if (d.Subjects.Count == 0 && d.Themes.Count == 0 && d.Keywords.Count == 0)
        {
            issues.Recommended("DataCite recommends at least one subject or keyword.",
                "http://purl.org/dc/terms/subject", null);
        }
        if (d.GeographicCoverage.Count == 0 && d.SpatialExtent.Count == 0)
        {
            issues.Recommended("DataCite recommends a geolocation for data with a spatial scope.",
                "http://purl.org/dc/terms/spatial", null);
        }

        foreach (var contributor in d.Contributors)
        {
            issues.Note($"Contributor '{contributor.Name}' has no role in the metadata; contributorType is 'Other'.",
                "http://purl.org/dc/terms/contributor", null);
        }
        // These notes mirror the filter in RelatedIdentifiers: a relation whose identifier has no
        // DataCite type is reported here and omitted there, so both must keep using
        // IdentifierType.
        foreach (var relation in d.TypedRelations)
        {
            if (IdentifierType(relation.Identifier) is null)
            {
                issues.Note(
                    $"Related resource '{relation.Identifier}' was omitted: DataCite related identifiers must be a DOI, URL, Handle, or URN.",
                    relation.Property, null);
            }
        }
        const string relatedProperty = "http://purl.org/dc/terms/relation";
        foreach (var relation in d.RelatedResources)
        {
            if (IdentifierType(relation) is null)
            {
                issues.Note(
                    $"Related resource '{relation}' was omitted: DataCite related identifiers must be a DOI, URL, Handle, or URN.",
                    relatedProperty, null);
            }
            else
            {
                issues.Note(
                    $"Related resource '{relation}' has no relation type in the metadata; relationType is 'References'.",
                    relatedProperty, null);
            }
        }
        if (d.License is not null)
        {
            if (!ExportIdentifiers.IsUrl(d.License))
            {
                issues.Note($"Licence '{d.License}' is not a URL; it is written as a rights statement without rightsURI.",
                    "http://purl.org/dc/terms/license", null);
            }
            else if (ExportLicenses.Lookup(d.License) is null)
            {
                issues.Note("The licence URL is not one of the known open licences; it is written as rightsURI without a title or SPDX identifier.",
                    "http://purl.org/dc/terms/license", null);
            }
        }
        // Grant numbers with no funder are dropped by Funding, which yields no reference without a
        // funder; this note is the only trace of them.
        if (d.Funders.Count == 0 && d.GrantNumbers.Count > 0)
        {
            issues.Note($"{d.GrantNumbers.Count} grant number(s) were omitted: DataCite funding references need a funder name, and no funder is recorded.",
                "https://schema.org/funder", null);
        }
        else if (d.Funders.Count > 1 && d.GrantNumbers.Count > 0 && d.GrantNumbers.Count != d.Funders.Count)
        {
            issues.Note($"There are {d.Funders.Count} funders and {d.GrantNumbers.Count} grant numbers; awards were paired with funders by position.",
                "https://schema.org/funder", null);
        }
    }

    /// <summary>Dates by DataCite dateType, closed-vocabulary values only.</summary>
    private static List<(string Type, string Value)> Dates(DescriptiveRecord d)
    {
        var dates = new List<(string Type, string Value)>();
        void Add(string type, string? value)
        {
            if (value is not null)
            {
                dates.Add((type, value));
            }
        }
        // Dates are added in a fixed order and each null conversion is skipped, so a record with
        // no dates yields an empty list and the dates element is omitted.
        Add("Issued", ExportFormatting.Iso(d.Issued));
        Add("Updated", ExportFormatting.Iso(d.Modified));
        Add("Created", ExportFormatting.Iso(d.Created));
        Add("Collected", ExportFormatting.Iso(d.CollectionPeriod));
        // Each temporal coverage statement goes in as a Coverage date.
        foreach (var coverage in d.TemporalCoverage)
        {
            Add("Coverage", ExportFormatting.Iso(coverage));
        }
        return dates;
    }

    /// <summary>
    /// The alternate identifiers to write: the catalogue's own entries that are not DOIs. An
    /// entry that is a DOI is the dataset's known DOI and already in the identifier element,
    /// repeating it here would say it twice.
    /// </summary>
    private static List<string> AlternateIdentifiers(DescriptiveRecord d)
        => d.AlternateIdentifiers.Concat(d.Identifiers.Where(value => ExportIdentifiers.ToBareDoi(value) is null)).ToList();

    /// <summary>
    /// The related resources the catalogue's relations amount to, by identifier type.
    /// DataCite's <c>relatedIdentifierType</c> is its identifier-scheme list, so an
    /// identifier that is not a DOI, URL, Handle, or URN amounts to no related identifier at all.
    /// </summary>
    private static List<(string Identifier, string Type, string Relation)> RelatedIdentifiers(DescriptiveRecord d)
    {
        var related = new List<(string, string, string)>();
        foreach (var relation in d.TypedRelations)
        {
            if (IdentifierType(relation.Identifier) is { } type)
            {
                // A Dublin Core relation outside the mapping table falls back to References, the
                // same default used for untyped related resources.
                var relationType = RelationTypes.TryGetValue(relation.Property, out var mapped) ? mapped : "References";
                // A DOI is written in bare form so relatedIdentifierType DOI carries the DOI
                // itself, while other identifiers keep their value as given.
                related.Add((ExportIdentifiers.ToBareDoi(relation.Identifier) ?? relation.Identifier, type, relationType));
            }
        }
        foreach (var resource in d.RelatedResources)
        {
            if (IdentifierType(resource) is { } type)
            {
                related.Add((ExportIdentifiers.ToBareDoi(resource) ?? resource, type, "References"));
            }
        }
        return related;
    }

    /// <summary>
    /// Data file sizes as DataCite's free-text <c>size</c> values: the declared extent when the
    /// record carries one, else a size statement per file, and a byte count where every file's
    /// size is known.
    /// </summary>
    private List<string> Sizes(ExportRecord record)
    {
        var files = record.AllDataFiles.ToList();
        var extent = record.Text(record.Descriptive.Extent);
        // Zero files and several files share this branch: with zero files and no extent the result
        // is empty, and the byte total is added only when there is at least one file and every
        // size is known.
        if (files.Count != 1)
        {
            var sizes = extent is not null
                ? [extent]
                : files.Select(file => (file.FileName ?? record.Text(file.FrameLabel) ?? "data file") + ": " + ExportFormatting.SizeStatement(file)).ToList();
            if (files.Count > 0 && files.All(file => file.FileSize is not null))
            {
                // The total sums every file's recorded size, for example files of 1200 and 800
                // bytes give "2000 bytes"; one null size suppresses the total entirely rather than
                // understating it.
                sizes.Add(files.Sum(file => file.FileSize!.Value).ToString(CultureInfo.InvariantCulture) + " bytes");
            }
            return sizes;
        }

        var file = files[0];
        var size = new List<string> { extent ?? ExportFormatting.SizeStatement(file) };

        // For a single file, the data file on disk, when there is one, gives the byte count.
        var fileSize = file.FileSize;
        // The file on disk overrides the recorded size for the single-file case only; a configured
        // path that does not exist leaves the recorded size in place.
        if (!String.IsNullOrWhiteSpace(_options.DataFilePath) && File.Exists(_options.DataFilePath))
        {
            fileSize = new FileInfo(_options.DataFilePath).Length;
        }
        if (fileSize.HasValue)
        {
            size.Add(fileSize.Value.ToString(CultureInfo.InvariantCulture) + " bytes");
        }
        return size;
    }

    private static List<string> Formats(ExportRecord record)
    {
        // The catalogue's recorded formats are the authority; the per-file lines are the fallback
        // for a description that recorded none.
        if (record.Descriptive.Formats.Count > 0)
        {
            return record.Descriptive.Formats;
        }
        // Each file falls back from media type to format label to the Parquet media type, and
        // Distinct with ordinal comparison removes repeats, so three Parquet files give a single
        // entry.
        return record.AllDataFiles.Select(file => ExportMediaTypes.FromFileName(file.FileName)
                ?? ExportMediaTypes.FormatLabel(file.FileName)
                ?? "application/vnd.apache.parquet")
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// The description's rights statements: the licence, then the rights statements and access
    /// rights the catalogue carries. Only the licence is eligible for
    /// <c>rightsURI</c>, and only a recognised open licence becomes a named SPDX rights entry.
    /// </summary>
    private static List<RightsEntry> Rights(ExportRecord record)
    {
        var d = record.Descriptive;
        var entries = new List<RightsEntry>();
        if (d.License is not null)
        {
            if (!ExportIdentifiers.IsUrl(d.License))
            {
                // A licence that is not a URL is kept as plain text in the record language, so it
                // is not lost but gets no rightsURI.
                entries.Add(new RightsEntry(Text: d.License, Uri: null, Language: record.Language, License: null));
            }
            else
            {
                var known = ExportLicenses.Lookup(d.License);
                // A known licence's title is written with language "en"; an unknown licence URL
                // has no text, which the JSON handles by omitting rights and the XML by an empty
                // rights element.
                entries.Add(known is null
                    ? new RightsEntry(Text: null, Uri: d.License, Language: null, License: null)
                    : new RightsEntry(Text: known.Title, Uri: d.License, Language: "en", License: known));
            }
        }

        foreach (var rights in d.Rights)
        {
            entries.Add(new RightsEntry(Text: rights.Value, Uri: null, Language: rights.Key, License: null));
        }

        if (d.AccessRights is not null)
        {
            entries.Add(new RightsEntry(Text: d.AccessRights.Label, Uri: d.AccessRights.Uri, Language: record.Language, License: null));
        }
        return entries;
    }

    /// <summary>The abstract, the methodology note, and the provenance statements, in that order.</summary>
    private static List<(string Language, string Type, string Text)> Descriptions(DescriptiveRecord d)
    {
        var descriptions = new List<(string Language, string Type, string Text)>();
        void Add(Dictionary<string, string> texts, string type)
        {
            foreach (var text in texts)
            {
                // Blank texts are skipped so that no empty description element is written.
                if (!String.IsNullOrWhiteSpace(text.Value))
                {
                    descriptions.Add((text.Key, type, text.Value));
                }
            }
        }
        Add(d.Description, "Abstract");
        Add(d.MeasurementTechnique, "Methods");
        Add(d.Provenance, "Other");
        return descriptions;
    }

    /// <summary>
    /// A free-text description, with blank-line-separated paragraphs trimmed and separated by
    /// <c>br</c> elements.
    /// </summary>
    private static XElement DescriptionElement(string language, string type, string text)
    {
        var element = new XElement(Ns + "description",
            new XAttribute(Xml + "lang", language),
            new XAttribute("descriptionType", type));
        // CRLF is folded to LF first so the paragraph pattern, which only matches "\n", also
        // splits Windows text; for example "a\r\n\r\nb" becomes "a\n\nb" and yields two
        // paragraphs.
        var paragraphs = ParagraphBreak.Split(text.Replace("\r\n", "\n"))
            .Select(paragraph => paragraph.Trim())
            .Where(paragraph => paragraph.Length > 0)
            .ToArray();
        // A br goes only between paragraphs, never before the first or after the last, so
        // "a\n\n\nb" writes "a", br, "b", and text without a blank line stays one text node.
        for (var index = 0; index < paragraphs.Length; index++)
        {
            if (index > 0)
            {
                element.Add(new XElement(Ns + "br"));
            }
            element.Add(new XText(paragraphs[index]));
        }
        return element;
    }

    /// <summary>
    /// Funding references. A funder takes every grant number when there is one funder, and one
    /// award each when there are several.
    /// </summary>
    private static List<(AgentRecord Funder, string? Award)> Funding(DescriptiveRecord d)
    {
        var funding = new List<(AgentRecord Funder, string? Award)>();
        // A single funder takes every grant number as a separate reference, for example 1 funder
        // and 3 grants make 3 funding references with the same funder name. With no funders the
        // loop below adds nothing, so grant numbers alone are never written.
        if (d.Funders.Count == 1)
        {
            // Without this, a sole funder with no grant numbers would produce no funding reference
            // at all.
            if (d.GrantNumbers.Count == 0)
            {
                funding.Add((d.Funders[0], null));
            }
            foreach (var grant in d.GrantNumbers)
            {
                funding.Add((d.Funders[0], grant));
            }
            return funding;
        }

        for (var index = 0; index < d.Funders.Count; index++)
        {
            // Funder at position i takes grant i; surplus funders get a null award and surplus
            // grant numbers are dropped. With 2 funders and 3 grants the third grant is lost, and
            // Warn notes the mismatch.
            funding.Add((d.Funders[index], d.GrantNumbers.ElementAtOrDefault(index)));
        }
        return funding;
    }

    private static string? OrganizationLanguage(AgentRecord? agent, string language)
        => agent is not null && !agent.IsPerson && agent.MultilingualName.ContainsKey(language)
            ? language
            : null;

    /// <summary>
    /// A creator or contributor per DataCite's kernel-4 agent parts: the
    /// element, <c>nameType</c> Personal or Organizational, the elements that apply
    /// (given, family, or organisation name with optional xml:lang), and the ORCID or ROR
    /// as nameIdentifier.
    /// </summary>
    private static XElement AgentElement(string elementName, string nameElementName, AgentRecord agent, string? contributorType, string language)
    {
        var element = new XElement(Ns + elementName);
        if (contributorType is not null)
        {
            element.Add(new XAttribute("contributorType", contributorType));
        }

        var name = new XElement(Ns + nameElementName,
            new XAttribute("nameType", agent.IsPerson ? "Personal" : "Organizational"),
            ExportFormatting.InvertedName(agent));
        var nameLanguage = OrganizationLanguage(agent, language);
        if (nameLanguage is not null)
        {
            name.Add(new XAttribute(Xml + "lang", nameLanguage));
        }
        element.Add(name);

        // An organisation never gets an ORCID and a person never gets a ROR, even when the other
        // field is set.
        if (agent.IsPerson)
        {
            if (agent.GivenName is not null)
            {
                element.Add(new XElement(Ns + "givenName", agent.GivenName));
            }
            if (agent.FamilyName is not null)
            {
                element.Add(new XElement(Ns + "familyName", agent.FamilyName));
            }
            if (agent.OrcidUrl is not null)
            {
                element.Add(new XElement(Ns + "nameIdentifier",
                    new XAttribute("nameIdentifierScheme", "ORCID"),
                    new XAttribute("schemeURI", "https://orcid.org/"),
                    agent.OrcidUrl));
            }
        }
        else if (agent.Ror is not null)
        {
            element.Add(new XElement(Ns + "nameIdentifier",
                new XAttribute("nameIdentifierScheme", "ROR"),
                new XAttribute("schemeURI", "https://ror.org/"),
                agent.Ror));
        }
        return element;
    }

    private static JsonObject AgentJson(AgentRecord agent, string? contributorType, string language)
    {
        var result = new JsonObject { ["name"] = ExportFormatting.InvertedName(agent), ["nameType"] = agent.IsPerson ? "Personal" : "Organizational" };
        var nameLanguage = OrganizationLanguage(agent, language);
        if (nameLanguage is not null)
        {
            result["lang"] = nameLanguage;
        }
        if (contributorType is not null)
        {
            result["contributorType"] = contributorType;
        }
        if (agent.IsPerson)
        {
            if (agent.GivenName is not null)
            {
                result["givenName"] = agent.GivenName;
            }
            if (agent.FamilyName is not null)
            {
                result["familyName"] = agent.FamilyName;
            }
            if (agent.OrcidUrl is not null)
            {
                result["nameIdentifiers"] = new JsonArray(new JsonObject
                {
                    ["nameIdentifier"] = agent.OrcidUrl,
                    ["nameIdentifierScheme"] = "ORCID",
                    ["schemeUri"] = "https://orcid.org/"
                });
            }
        }
        else if (agent.Ror is not null)
        {
            result["nameIdentifiers"] = new JsonArray(new JsonObject
            {
                ["nameIdentifier"] = agent.Ror,
                ["nameIdentifierScheme"] = "ROR",
                ["schemeUri"] = "https://ror.org/"
            });
        }
        return result;
    }

    /// <summary>DataCite's identifier scheme for a catalogue identifier value, null if none applies.</summary>
    private static string? IdentifierType(string identifier)
    {
        // Order matters: a DOI given as a URL must be typed DOI, so the DOI test has to run before
        // the URL test.
        if (ExportIdentifiers.ToBareDoi(identifier) is not null)
        {
            return "DOI";
        }
        if (ExportIdentifiers.IsUrl(identifier))
        {
            return "URL";
        }
        // Identifiers starting "20." are treated as Handle prefixes; DOI prefixes start "10." and
        // are caught by the DOI test above.
        if (identifier.StartsWith("hdl:", StringComparison.OrdinalIgnoreCase)
            || identifier.StartsWith("20.", StringComparison.Ordinal))
        {
            return "Handle";
        }
        if (identifier.StartsWith("urn:", StringComparison.OrdinalIgnoreCase))
        {
            return "URN";
        }
        return null;
    }

    private static XElement SubjectElement(TermRecord term, string language)
    {
        var element = new XElement(Ns + "subject",
            new XAttribute(Xml + "lang", language),
            term.Label);

        if (term.IsControlled)
        {
            if (term.SchemeTitle is not null)
            {
                element.Add(new XAttribute("subjectScheme", term.SchemeTitle));
            }
            if (term.SchemeUri is not null)
            {
                element.Add(new XAttribute("schemeURI", term.SchemeUri));
            }
            if (term.Uri is not null)
            {
                element.Add(new XAttribute("valueURI", term.Uri));
            }
            if (term.Notation is not null)
            {
                element.Add(new XAttribute("classificationCode", term.Notation));
            }
        }
        return element;
    }

    private static JsonObject SubjectNode(TermRecord term, string language)
    {
        var result = new JsonObject { ["subject"] = term.Label, ["lang"] = language };
        if (term.IsControlled)
        {
            if (term.SchemeTitle is not null)
            {
                result["subjectScheme"] = term.SchemeTitle;
            }
            if (term.SchemeUri is not null)
            {
                result["schemeUri"] = term.SchemeUri;
            }
            if (term.Uri is not null)
            {
                result["valueUri"] = term.Uri;
            }
            if (term.Notation is not null)
            {
                result["classificationCode"] = term.Notation;
            }
        }
        return result;
    }

    /// <summary>One rights statement of the dataset: its text, its URI, language, and registered licence.</summary>
    private sealed record RightsEntry(string? Text, string? Uri, string? Language, ExportLicense? License);
}
