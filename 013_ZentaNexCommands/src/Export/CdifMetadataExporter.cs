using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;
using GeoJSON.Text.Feature;
using System.Globalization;
using System.Text.Json.Nodes;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes a catalogued dataset as a Core Data Integration Framework (CDIF) 1.1 record:
/// schema.org JSON-LD with DCAT, PROV-O and SPDX terms, plus DDI-CDI, CDIF and SKOS
/// terms when variables are described.
/// </summary>
public sealed class CdifMetadataExporter : IMetadataExporter
{
    public const string CoreConformsTo = "https://w3id.org/cdif/core/1.1";
    public const string DiscoveryConformsTo = "https://w3id.org/cdif/discovery/1.1";
    public const string DataDescriptionConformsTo = "https://w3id.org/cdif/data_description/1.1";

    public const string SchemaNamespace = "http://schema.org/";
    public const string CdiNamespace = "http://ddialliance.org/Specification/DDI-CDI/1.0/RDF/";
    public const string CdifNamespace = "https://w3id.org/cdif/";
    public const string OrcidRegistry = "https://registry.identifiers.org/registry/orcid";
    public const string RorRegistry = "https://registry.identifiers.org/registry/ror";

    /// <summary>
    /// Property IRIs for the row and column counts written on a distribution.
    /// </summary>
    public const string CaseQuantity = "http://rdf-vocabulary.ddialliance.org/discovery#caseQuantity";
    public const string VariableQuantity = "http://rdf-vocabulary.ddialliance.org/discovery#variableQuantity";

    /// <summary>GeoSPARQL, for the WKT literal in spatialCoverage, which schema.org itself lacks.</summary>
    public const string GeoSparqlNamespace = "http://www.opengis.net/ont/geosparql#";
    public const string SimpleFeaturesNamespace = "http://www.opengis.net/ont/sf#";

    /// <summary>CDIF: spatialCoverage geometry must be stated in CRS84, longitude first.</summary>
    public const string Crs84 = "http://www.opengis.net/def/crs/OGC/1.3/CRS84";

    /// <summary>CDIF: "ContactPerson is the recommended roleName for a role carrying contact information."</summary>
    public const string ContactRoleName = "ContactPerson";

    private readonly JsonLdExportOptions _options;
    private readonly DataFrameContext _context;
    private readonly ExportFileFactsCache _facts;

    public CdifMetadataExporter(JsonLdExportOptions options, DataFrameContext context, ExportFileFactsCache fileFacts = null)
    {
        _options = options;
        _context = context;
        // Without a shared cache a fresh one is created for each exporter, so file facts are not
        // reused across exporters.
        _facts = fileFacts ?? new ExportFileFactsCache(null);
    }

    public ExportResult Export()
    {
        var document = Build();
        return document.Export(_options.TargetFileName);
    }

    /// <summary>Builds the document and its issue list without writing anything.</summary>
    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        // Cancellation is only checked before and after the build, never during it.
        cancellationToken.ThrowIfCancellationRequested();
        var record = ExportRecordBuilder.Build(_context, _options.Language);
        var issues = new ExportIssueCollector();
        var json = BuildJson(record, issues);

        cancellationToken.ThrowIfCancellationRequested();
        return new ExportDocument(ExportJson.Text(json), "json", issues.Items);
    }

    public JsonObject BuildJson(ExportRecord record, ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;
        var dataFiles = record.DataFiles.ToList();
        // A single data file is referenced directly; with several, no distribution is written.
        StructuralRecord listed = dataFiles.Count == 1 ? dataFiles[0] : null;

        // A DOI passed as an option takes precedence over the catalogued one and is reduced to its
        // bare form first. The catalogued DOI is used as it is stored.
        var doi = _options.Doi != null ? ExportIdentifiers.ToBareDoi(_options.Doi) : descriptive.Doi;
        var doiUrl = doi == null ? null : "https://doi.org/" + doi;
        var datasetUrl = ExportFormatting.NullIfEmpty(_options.DatasetUrl) ?? descriptive.LandingPage ?? doiUrl;
        // A download URL is only used when exactly one data file is listed, so the option has no
        // effect with several files.
        var downloadUrl = listed == null ? null : ExportFormatting.NullIfEmpty(_options.DownloadUrl);

        // The DOI URL comes first, then the dataset URL; without either the record
        // falls back to a urn:uuid built from the dataset's id.
        var community = descriptive.DatasetId.ToString("D");
        var recordIdentifier = "urn:uuid:" + community;
        var id = doiUrl ?? datasetUrl ?? recordIdentifier;

        // The fallback chain for this date is a full modified date, then a full issued date, then
        // today's UTC date. A partial date such as "2023-05" is skipped at each step, so the
        // result is always a yyyy-MM-dd string. The same value becomes the metadata block's
        // sdDatePublished and every code-list scheme's dateModified.
        var modified = FullDate(descriptive.Modified) ?? FullDate(descriptive.Issued) ?? DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        // Whether any variables are there is settled before the document is written, so the
        // variable namespaces and the data description conformance are only added when used.
        var includeVariables = _options.IncludeVariables && dataFiles.Any(structure => structure.Variables.Count > 0);

        var context = new JsonObject
        {
            ["schema"] = SchemaNamespace,
            ["dcterms"] = "http://purl.org/dc/terms/",
            ["dcat"] = "http://www.w3.org/ns/dcat#",
            ["prov"] = "http://www.w3.org/ns/prov#",
            ["spdx"] = "http://spdx.org/rdf/terms#",
        };

        if (includeVariables)
        {
            context["cdi"] = CdiNamespace;
            context["cdif"] = CdifNamespace;
            context["skos"] = "http://www.w3.org/2004/02/skos/core#";
        }

        var body = new JsonObject
        {
            ["@context"] = context,
            ["@id"] = id,
            ["@type"] = Types("schema:Dataset"),
        };

        Set(body, "schema:name", record.Text(descriptive.Title));
        Set(body, "schema:description", record.Text(descriptive.Description));
        SetStrings(body, "schema:alternateName", descriptive.AlternativeTitle.Values);

        // DOI-shaped identifiers are excluded here because the DOI is written separately as a
        // registry-backed PropertyValue. Blank values and exact duplicates are dropped, and the
        // first occurrence keeps its place.
        var others = Distinct(descriptive.Identifiers.Concat(descriptive.AlternateIdentifiers).Where(value => ExportIdentifiers.ToBareDoi(value) == null));
        if (doi != null)
        {
            body["schema:identifier"] = Identifier("https://registry.identifiers.org/registry/doi", doi, doiUrl);
        }
        else if (others.Count > 0)
        {
            // The first remaining identifier becomes schema:identifier. It is removed from the
            // list so it is not repeated in schema:sameAs.
            body["schema:identifier"] = others[0];
            others.RemoveAt(0);
        }
        else
        {
            // With no DOI and no other identifier, the record's own @id doubles as its identifier.
            body["schema:identifier"] = id;
        }

        if (descriptive.KindOfData != null && descriptive.KindOfData.IsControlled)
        {
            // A kind-of-data with no vocabulary behind it is a string of characters with a label attached and no referent: no
            // URI to resolve, no code to match, no register to look it up in.
            body["schema:additionalType"] = new JsonArray(DefinedTerm(descriptive.KindOfData));
        }

        var sameAs = others.Concat(descriptive.SameAs).ToList();
        // The DOI URL only goes into sameAs when something else won the @id, for example a DOI
        // given but no... otherwise sameAs would point the record at itself.
        if (doiUrl != null && doiUrl != id)
        {
            sameAs.Add(doiUrl);
        }
        // The @id is filtered out once more because a catalogued sameAs or identifier value can
        // equal it.
        SetStrings(body, "schema:sameAs", sameAs.Where(value => value != id));

        Set(body, "schema:version", descriptive.Version);
        Set(body, "schema:inLanguage", descriptive.Languages.FirstOrDefault());

        // schema:datePublished is written from the full issued date when there is one
        // and from the publication year alone when that is all that exists.
        var dateModified = ExportFormatting.Iso(descriptive.Modified);
        Set(body, "schema:dateModified", dateModified);
        Set(body, "schema:datePublished", ExportFormatting.Iso(descriptive.Issued) ?? descriptive.EffectivePublicationYear?.ToString(CultureInfo.InvariantCulture));
        Set(body, "schema:url", datasetUrl);

        var method = record.Text(descriptive.MeasurementTechnique);
        if (method != null)
        {
            body["schema:measurementTechnique"] = new JsonArray(method);
        }

        var conditions = ConditionsOfAccess(record);
        var licences = LicenseNodes(descriptive.License);
        if (conditions != null)
        {
            body["schema:conditionsOfAccess"] = conditions;
        }
        if (licences != null)
        {
            body["schema:license"] = licences;
        }

        var keywords = Keywords(descriptive);
        if (keywords.Count > 0)
        {
            body["schema:keywords"] = keywords;
        }

        if (descriptive.Creators.Count > 0)
        {
            // An ordered @list, so a consumer can rely on the creators' order.
            body["schema:creator"] = new JsonObject { ["@list"] = new JsonArray(descriptive.Creators.Select(agent => (JsonNode)Agent(agent)).ToArray()) };
        }

        // Contributors are written as schema:contributor; a contact not already listed as a
        // creator or contributor is added as a schema:Role whose roleName is ContactPerson.
        var crossCutting = descriptive.Contributors.Select(agent => (JsonNode)Agent(agent)).ToList();
        // Duplicates are matched on agent Id only, so a contact with a different Id but the same
        // name is still added as a ContactPerson role.
        if (descriptive.Contact != null && !descriptive.Creators.Concat(descriptive.Contributors).Any(agent => agent.Id == descriptive.Contact.Id))
        {
            crossCutting.Add(new JsonObject
            {
                ["@type"] = Types("schema:Role"),
                ["schema:roleName"] = ContactRoleName,
                ["schema:contributor"] = Agent(descriptive.Contact),
            });
        }
        if (crossCutting.Count > 0)
        {
            body["schema:contributor"] = new JsonArray(crossCutting.ToArray());
        }

        if (descriptive.Publisher != null)
        {
            body["schema:publisher"] = Agent(descriptive.Publisher);
        }

        var funding = Funding(descriptive);
        if (funding.Count > 0)
        {
            body["schema:funding"] = funding;
        }

        if (downloadUrl != null && listed != null)
        {
            var downloadFile = _facts.Describe(_options.DataFilePath, listed);
            body["schema:distribution"] = new JsonArray(Distribution(listed, downloadFile, downloadUrl));
        }

        var relatedLinks = RelatedLinks(record, issues);
        if (relatedLinks != null)
        {
            body["schema:relatedLink"] = relatedLinks;
        }

        var conceptless = new List<string>();
        if (includeVariables)
        {
            body["schema:variableMeasured"] = Variables(record, modified, conceptless);
        }

        var spatialCoverage = SpatialCoverage(descriptive, out bool usesGeoSparql);
        if (spatialCoverage != null)
        {
            body["schema:spatialCoverage"] = spatialCoverage;
            if (usesGeoSparql)
            {
                // These entries are added after the context object was placed in the body. They
                // still appear because the body holds this same object.
                context["geosparql"] = GeoSparqlNamespace;
                context["sf"] = SimpleFeaturesNamespace;
            }
        }

        SetStrings(body, "schema:temporalCoverage", descriptive.TemporalCoverage.Select(ExportFormatting.Iso).Where(value => value != null));

        // The metadata block is a separate node under schema:subjectOf that carries the
        // record (schema:about) together with its dates and conformance.
        var conformsTo = new JsonArray
        {
            Ref(CoreConformsTo),
            Ref(DiscoveryConformsTo),
        };
        if (includeVariables)
        {
            conformsTo.Add(Ref(DataDescriptionConformsTo));
        }

        var catalogTitle = ExportFormatting.NullIfEmpty(_options.CatalogTitle);
        var catalogUrl = ExportFormatting.NullIfEmpty(_options.CatalogUrl);

        var metadata = new JsonObject
        {
            // The block's id is the dataset's id with a #metadata fragment, or the urn:uuid
            // when the dataset's id already carries a fragment.
            ["@id"] = (id.Contains('#') ? recordIdentifier : id) + "#metadata",
            ["@type"] = Types("schema:Dataset"),
            ["schema:additionalType"] = new JsonArray((JsonNode)Ref("dcat:CatalogRecord")),
            ["schema:about"] = Ref(id),
            ["dcterms:conformsTo"] = conformsTo,
            ["schema:sdDatePublished"] = modified,
        };

        if (descriptive.Contact != null)
        {
            // The contact is always written here as maintainer, even when it is also a creator or
            // contributor and so was left out of the contributor roles.
            metadata["schema:maintainer"] = Agent(descriptive.Contact);
        }

        if (catalogTitle != null || catalogUrl != null)
        {
            var dataCatalog = new JsonObject();
            if (catalogUrl != null)
            {
                dataCatalog["@id"] = catalogUrl;
            }
            dataCatalog["@type"] = Types("schema:DataCatalog");
            Set(dataCatalog, "schema:name", catalogTitle);
            Set(dataCatalog, "schema:url", catalogUrl);
            metadata["schema:includedInDataCatalog"] = dataCatalog;
        }

        body["schema:subjectOf"] = metadata;

        if (descriptive.Title.Count == 0)
        {
            issues.Required("A title (name) is required.", "http://purl.org/dc/terms/title");
        }
        if (descriptive.Description.Count == 0)
        {
            issues.Recommended("CDIF recommends a description.", "http://purl.org/dc/terms/description");
        }
        if (doiUrl == null && datasetUrl == null)
        {
            issues.Required("CDIF requires a globally unique, resolvable identifier (a DOI or a dataset URL); a urn:uuid was written in its place.", "http://purl.org/dc/terms/identifier", "Doi");
        }
        // A year alone ("2024", length 4) fails this check and "2024-03" (length 7) passes. This
        // is looser than FullDate, which wants all ten characters.
        if (dateModified == null || dateModified.Length < 7)
        {
            issues.Required("CDIF requires the date the dataset was last modified, with at least a year and a month.", "http://purl.org/dc/terms/modified");
        }
        if (licences == null && conditions == null)
        {
            issues.Required("CDIF requires a licence or conditions of access.", "http://purl.org/dc/terms/license");
        }
        // The two branches form one rule. Having neither URL is a required issue, and having a
        // landing page without a download URL is only recommended.
        if (datasetUrl == null && downloadUrl == null)
        {
            // Neither an entry page nor a resource to fetch: the record has nothing to resolve to.
            issues.Required("CDIF requires a landing page URL or a download URL.", "http://www.w3.org/ns/dcat#landingPage", nameof(JsonLdExportOptions.DatasetUrl));
        }
        else if (downloadUrl == null)
        {
            // With a landing page alone the record is incomplete rather than absent, so the
            // option that would complete it is named.
            issues.Recommended("CDIF requires a download URL (contentUrl) on every DataDownload; without one the distribution is left out.", null, nameof(JsonLdExportOptions.DownloadUrl));
        }
        if (descriptive.Creators.Count == 0)
        {
            issues.Recommended("CDIF recommends a creator.", "http://purl.org/dc/terms/creator");
        }
        if (keywords.Count == 0)
        {
            issues.Recommended("CDIF recommends keywords.", "http://www.w3.org/ns/dcat#keyword");
        }
        if (descriptive.Contact == null)
        {
            issues.Recommended("CDIF recommends a contact, written as the maintainer of the metadata record.", "http://www.w3.org/ns/dcat#contactPoint");
        }
        if (conceptless.Count > 0)
        {
            var names = string.Join(", ", conceptless);
            issues.Recommended($"CDIF recommends a concept (propertyID) for every variable; none is recorded for {names}.", "https://datadocumentation.org/ns/datadoc#concept");
        }

        return body;
    }

    /// <summary>
    /// Only a complete year-month-day date counts as a full date.
    /// </summary>
    private static string FullDate(Iso8601TemporalExpression expression)
    {
        var value = ExportFormatting.DateOnly(expression);
        // Only a ten-character value such as "2024-03-15" passes; "2024-03" or "2024" yields null,
        // so the caller falls through to its next source.
        return value == null || value.Length != 10 ? null : value;
    }

    /// <summary>
    /// Subjects and themes first, a controlled term as a DefinedTerm and any other as its
    /// label, then the free keywords, each written once.
    /// </summary>
    private static JsonArray Keywords(DescriptiveRecord descriptive)
    {
        var array = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var term in descriptive.Subjects.Concat(descriptive.Themes))
        {
            // A term is deduplicated by its URI when it has one and by its label otherwise.
            // Comparison is ordinal, so "Soil" and "soil" both survive.
            var key = term.Uri ?? term.Label;
            if (seen.Add(key))
            {
                array.Add(term.IsControlled ? DefinedTerm(term) : (JsonNode)term.Label);
            }
        }
        foreach (var keyword in descriptive.Keywords)
        {
            // Free keywords share the same seen set, so a keyword equal to an earlier term's URI
            // or label is dropped. The comparison is ordinal and case-sensitive, and
            // whitespace-only keywords are skipped.
            if (!string.IsNullOrWhiteSpace(keyword) && seen.Add(keyword))
            {
                array.Add(keyword);
            }
        }

        return array;
    }

    private static JsonObject DefinedTerm(TermRecord term)
    {
        var node = new JsonObject();
        if (term.Uri != null)
        {
            node["@id"] = term.Uri;
        }
        node["@type"] = Types("schema:DefinedTerm");
        Set(node, "schema:name", term.Label);
        Set(node, "schema:identifier", term.Uri);
        Set(node, "schema:termCode", term.Notation);
        Set(node, "schema:inDefinedTermSet", term.SchemeUri);
        return node;
    }

    /// <summary>
    /// A licence URL the catalogue recognises becomes a CreativeWork node with its title;
    /// anything else is written as given.
    /// </summary>
    private static JsonArray LicenseNodes(string license)
    {
        if (string.IsNullOrWhiteSpace(license))
        {
            return null;
        }

        var definition = ExportIdentifiers.IsUrl(license) ? ExportLicenses.Lookup(license) : null;
        if (definition == null)
        {
            return new JsonArray((JsonNode)license);
        }

        return new JsonArray((JsonNode)new JsonObject
        {
            ["@type"] = Types("schema:CreativeWork"),
            ["schema:name"] = definition.Title,
            ["schema:url"] = license,
        });
    }

    private static JsonArray ConditionsOfAccess(ExportRecord record)
    {
        var descriptive = record.Descriptive;
        var items = new List<JsonNode>();

        var accessNote = record.Text(descriptive.ConditionsOfAccess);
        if (accessNote != null)
        {
            items.Add(accessNote);
        }

        var rights = record.Text(descriptive.Rights);
        // Rights text identical to the access note is not written twice. The two texts are
        // compared after language selection by record.Text.
        if (rights != null && rights != accessNote)
        {
            items.Add(rights);
        }

        if (descriptive.AccessRights != null)
        {
            // An access-rights term with a URL becomes a CreativeWork. Without one, only a
            // non-blank label is kept, and a term with neither adds nothing.
            if (ExportIdentifiers.IsUrl(descriptive.AccessRights.Uri))
            {
                var work = new JsonObject { ["@type"] = Types("schema:CreativeWork") };
                Set(work, "schema:name", descriptive.AccessRights.Label);
                work["schema:url"] = descriptive.AccessRights.Uri;
                items.Add(work);
            }
            else if (!string.IsNullOrWhiteSpace(descriptive.AccessRights.Label))
            {
                items.Add(descriptive.AccessRights.Label);
            }
        }

        return items.Count == 0 ? null : new JsonArray(items.ToArray());
    }

    /// <summary>
    /// Each grant number becomes a schema:MonetaryGrant carrying the funder when there is
    /// only one; otherwise each funder gets a grant of its own.
    /// </summary>
    private static JsonArray Funding(DescriptiveRecord descriptive)
    {
        var array = new JsonArray();

        foreach (var number in Distinct(descriptive.GrantNumbers))
        {
            var grant = new JsonObject
            {
                ["@type"] = Types("schema:MonetaryGrant"),
                ["schema:identifier"] = new JsonObject { ["@type"] = Types("schema:PropertyValue"), ["schema:value"] = number },
            };
            // The funder is attached to each grant only when there is exactly one funder. With
            // several, no grant can be tied to a particular funder.
            if (descriptive.Funders.Count == 1)
            {
                grant["schema:funder"] = Agent(descriptive.Funders[0]);
            }
            array.Add(grant);
        }

        // For example, 2 grants and 1 funder give 2 grants, each carrying the funder, and nothing
        // more. 2 grants and 2 funders give 2 bare grants plus 2 funder-only grants. No grants and
        // 1 funder give a single funder-only grant.
        if (array.Count == 0 || descriptive.Funders.Count != 1)
        {
            foreach (var funder in descriptive.Funders)
            {
                array.Add(new JsonObject
                {
                    ["@type"] = Types("schema:MonetaryGrant"),
                    ["schema:funder"] = Agent(funder),
                });
            }
        }

        return array;
    }

    private static JsonObject Distribution(StructuralRecord structure, DataFileFacts file, string downloadUrl)
    {
        var download = new JsonObject
        {
            ["@type"] = Types("schema:DataDownload"),
        };

        Set(download, "schema:name", file.FileName);
        download["schema:contentUrl"] = downloadUrl;

        var mediaType = ExportMediaTypes.FromFileName(file.FileName);
        if (mediaType != null)
        {
            download["schema:encodingFormat"] = new JsonArray((JsonNode)mediaType);
        }

        if (file.Size.HasValue)
        {
            // The size is written in bytes with a unit suffix, for example 1048576 becomes
            // "1048576 B". Invariant culture keeps it free of group separators.
            download["schema:contentSize"] = file.Size.Value.ToString(CultureInfo.InvariantCulture) + " B";
        }
        if (file.Sha256 != null)
        {
            download["spdx:checksum"] = new JsonObject
            {
                ["@type"] = Types("spdx:Checksum"),
                ["spdx:algorithm"] = "SHA256",
                ["spdx:checksumValue"] = file.Sha256,
            };
        }

        // The counts are written only when rows were counted. The column count is tied to that
        // condition, so a file with variables but a zero record count gets neither count.
        if (structure.RecordCount > 0)
        {
            download["schema:additionalProperty"] = new JsonArray(
                Count(CaseQuantity, "countRows", structure.RecordCount),
                Count(VariableQuantity, "countColumns", structure.Variables.Count));
        }

        return download;
    }

    /// <summary>
    /// A count as a PropertyValue whose propertyID references the counting vocabulary's IRI.
    /// </summary>
    private static JsonObject Count(string propertyId, string name, long value)
    {
        return new JsonObject
        {
            ["@type"] = Types("schema:PropertyValue"),
            ["schema:propertyID"] = new JsonArray((JsonNode)Ref(propertyId)),
            ["schema:name"] = name,
            ["schema:value"] = value,
        };
    }

    private static JsonArray RelatedLinks(ExportRecord record, ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;
        var links = new List<JsonNode>();
        // One seen set covers series, typed relations and untyped resources. A URL that appears
        // under several kinds keeps the first relationship it was found with, with series ahead of
        // typed relations and untyped resources last.
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var series in descriptive.Series)
        {
            if (series.LandingPage != null && seen.Add(series.LandingPage))
            {
                // Every element Series catalogues is a series of which this dataset is a part,
                // so the relationship is stated by which element it was catalogued as.
                links.Add(Link("isPartOf", series.LandingPage, record.Text(series.Title)));
            }
        }

        foreach (var relation in descriptive.TypedRelations)
        {
            var relationship = relation.Property.StartsWith("http://purl.org/dc/terms/", StringComparison.Ordinal)
                ? relation.Property["http://purl.org/dc/terms/".Length..]
                : relation.Property;

            // A non-URL relation is reported as a note rather than an issue that blocks the
            // record, and is left out of the links.
            if (!ExportIdentifiers.IsUrl(relation.Identifier))
            {
                issues.Note($"The {relationship} resource \"{relation.Identifier}\" is not a URL and was left out; CDIF links related resources by URL.", relation.Property);
            }
            else if (seen.Add(relation.Identifier))
            {
                links.Add(Link(relationship, relation.Identifier, null));
            }
        }

        // Related resources without a stated kind are linked as "related".
        foreach (var resource in descriptive.RelatedResources)
        {
            if (!ExportIdentifiers.IsUrl(resource))
            {
                issues.Note($"The related resource \"{resource}\" is not a URL and was left out; CDIF links related resources by URL.", "http://purl.org/dc/terms/relation");
            }
            else if (seen.Add(resource))
            {
                links.Add(Link("related", resource, null));
            }
        }

        return links.Count == 0 ? null : new JsonArray(links.ToArray());
    }

    private static JsonObject Link(string relationship, string url, string name)
    {
        var target = new JsonObject { ["@type"] = Types("schema:EntryPoint") };
        Set(target, "schema:name", name);
        target["schema:url"] = url;

        return new JsonObject
        {
            ["@type"] = Types("schema:LinkRole"),
            ["schema:linkRelationship"] = relationship,
            ["schema:target"] = target,
        };
    }

    /// <summary>
    /// Places from the GeoJSON spatial extent, each with a point or a bounding box (and a
    /// WKT polygon where there is one), preceded by the named geographic coverage that the
    /// extent does not already name.
    /// </summary>
    private static JsonArray SpatialCoverage(DescriptiveRecord descriptive, out bool usesGeoSparql)
    {
        usesGeoSparql = false;
        var places = new List<JsonNode>();
        var named = new HashSet<string>(StringComparer.Ordinal);

        foreach (var feature in descriptive.SpatialExtent.Select(GeoSummary.From))
        {
            var place = new JsonObject { ["@type"] = Types("schema:Place") };
            Set(place, "schema:name", feature.Name);
            Set(place, "schema:identifier", feature.Iri);

            if (feature.Point is { } centre)
            {
                place["schema:geo"] = new JsonObject
                {
                    ["@type"] = Types("schema:GeoCoordinates"),
                    ["schema:latitude"] = centre.Latitude,
                    ["schema:longitude"] = centre.Longitude,
                };
            }
            else if (feature.Box is { } bound)
            {
                // GeoJSON carries west, south, east, north; a schema:box is the two
                // corners as "south west north east", which is what validators expect.
                place["schema:geo"] = new JsonObject
                {
                    ["@type"] = Types("schema:GeoShape"),
                    ["schema:box"] = $"{GeoSummary.Fmt(bound.South)} {GeoSummary.Fmt(bound.West)} {GeoSummary.Fmt(bound.North)} {GeoSummary.Fmt(bound.East)}",
                };

                // At least three vertices are needed before a WKT polygon is attempted. A polygon
                // is only considered for box-shaped features, never alongside a point.
                var wkt = feature.Polygon.Count > 2 ? feature.ToWkt() : null;
                if (wkt != null)
                {
                    // A coordinate reference system is required wherever a geometry is
                    // given, so CRS84's named form is written on the geometry itself.
                    usesGeoSparql = true;
                    place["geosparql:hasGeometry"] = new JsonObject
                    {
                        ["@type"] = Types("sf:Polygon"),
                        ["geosparql:asWKT"] = new JsonObject { ["@type"] = Types("geosparql:wktLiteral"), ["@value"] = wkt },
                        ["geosparql:crs"] = Ref(Crs84),
                    };
                }
            }

            // A place holding only its @type has no name, identifier or geometry. It is dropped,
            // and since it is dropped its name cannot suppress a matching named coverage.
            if (place.Count == 1)
            {
                continue;
            }
            if (feature.Name != null)
            {
                named.Add(feature.Name);
            }
            places.Add(place);
        }

        // A named place the GeoJSON did not already carry still says where the dataset
        // is, so it is added alongside rather than instead.
        var places_ = Distinct(descriptive.GeographicCoverage.Values).Where(name => !named.Contains(name)).Select(name => (JsonNode)new JsonObject
        {
            ["@type"] = Types("schema:Place"),
            ["schema:name"] = name,
        }).ToList();
        // Named coverage comes first, followed by the places built from the extent, each list in
        // its own order.
        places_.AddRange(places);

        return places_.Count == 0 ? null : new JsonArray(places_.ToArray());
    }

    private static JsonArray Variables(ExportRecord record, string recordDate, List<string> withoutConcept)
    {
        var array = new JsonArray();

        // Variables come from every data file, including when several files mean that no
        // distribution is written.
        foreach (var (structure, variable) in record.DataFiles.SelectMany(structure => structure.Variables.Select(variable => (structure, variable))))
        {
            var node = new JsonObject
            {
                ["@id"] = "urn:uuid:" + variable.Id.ToString("D"),
                ["@type"] = Types("schema:PropertyValue", "cdi:InstanceVariable"),
                ["schema:name"] = variable.Name,
            };

            var label = record.Text(variable.Label);
            var definition = record.Text(variable.Description);
            Set(node, "schema:description", definition ?? label);
            // The label is kept as an alternate name only when a description took the description
            // slot and the label differs from it. Otherwise the label already is the description.
            if (label != null && definition != null && label != definition)
            {
                node["schema:alternateName"] = new JsonArray((JsonNode)label);
            }

            var concept = record.Text(variable.Concept);
            if (concept != null)
            {
                node["schema:propertyID"] = new JsonArray((JsonNode)concept);
            }
            else
            {
                // Variables without a concept are collected by name for the single recommendation
                // issued at the end of BuildJson.
                withoutConcept.Add(variable.Name);
            }

            Set(node, "schema:unitText", variable.Unit);

            var codes = structure.GetCodeList(variable.CodeListId);
            var coded = codes != null && codes.Codes.Count > 0;
            var statistics = variable.Statistics;
            // Min and max are only written for uncoded numeric variables with both bounds finite.
            // JSON has no literal for NaN or infinity, and for coded variables the code list
            // describes the values instead.
            if (!coded && IsNumeric(variable.DataType) && statistics != null && statistics.Minimum is { } minimum && statistics.Maximum is { } maximum && double.IsFinite(minimum) && double.IsFinite(maximum))
            {
                node["schema:minValue"] = minimum;
                node["schema:maxValue"] = maximum;
            }

            var xsdType = XsdType(variable.DataType);
            node["cdif:physicalDataType"] = xsdType;

            // The role is only written when it is one of the three CDIF names; any other
            // role, or none, is left out.
            var cdifRole = CdifRole(variable.Role);
            if (cdifRole != null)
            {
                node["cdif:role"] = cdifRole;
            }
            Set(node, "cdif:simpleUnitOfMeasure", variable.Unit);
            node["cdif:name"] = new JsonArray((JsonNode)variable.Name);
            if (label != null)
            {
                node["cdif:displayLabel"] = new JsonArray((JsonNode)label);
            }

            var domain = new JsonObject { ["@type"] = Types("cdif:SubstantiveValueDomain") };
            if (coded)
            {
                domain["cdif:takesValuesFrom"] = EnumerationDomain(record, codes, variable.Name, recordDate);
            }
            else
            {
                // A domain without codes states the physical type as its recommended data type.
                domain["cdif:recommendedDataType"] = new JsonArray((JsonNode)xsdType);
            }
            // A recorded level of measurement is stated on the value domain; a variable
            // without one is left without one rather than given a guess.
            if (variable.LevelOfMeasurement is { } level)
            {
                domain["cdi:isDescribedBy"] = new JsonObject { ["@type"] = Types("cdi:ValueAndConceptDescription"), ["cdi:classificationLevel"] = level.ToString() };
            }
            node["cdi:takesSubstantiveValuesFrom"] = domain;

            var missing = structure.GetCodeList(variable.MissingValuesCodeListId);
            if (missing != null && missing.Codes.Count > 0)
            {
                node["cdi:takesSentinelValuesFrom"] = new JsonArray(new JsonObject
                {
                    ["@type"] = Types("cdif:SentinelValueDomain"),
                    ["cdif:takesValuesFrom"] = EnumerationDomain(record, missing, variable.Name + " missing values", recordDate),
                });
            }

            array.Add(node);
        }

        return array;
    }

    /// <summary>
    /// Describes the codes as a SKOS concept scheme referenced from a CDIF enumeration domain.
    /// </summary>
    private static JsonObject EnumerationDomain(ExportRecord record, CodeListRecord codes, string fallbackName, string recordDate)
    {
        var descriptive = record.Descriptive;
        var schemeId = SkosCodeLists.SchemeIri(codes);
        var schemeLabel = SkosCodeLists.SchemeLabel(record, codes) ?? fallbackName;
        var scheme = SkosCodeLists.Scheme(schemeId, Types("skos:ConceptScheme"), schemeLabel);
        scheme["schema:identifier"] = schemeId;

        // The scheme takes the record's date as its modification date.
        scheme["schema:dateModified"] = recordDate;

        // The scheme restates the dataset's licence and the textual conditions of access.
        if (!string.IsNullOrWhiteSpace(descriptive.License))
        {
            scheme["schema:license"] = new JsonArray((JsonNode)descriptive.License);
        }
        // Only plain-text conditions are restated on a scheme. OfType<JsonValue> drops the
        // CreativeWork node built from an access-rights URL.
        var conditions = ConditionsOfAccess(record) ?? new JsonArray();
        SetStrings(scheme, "schema:conditionsOfAccess", conditions.OfType<JsonValue>().Select(item => item.GetValue<string>()));

        var topConcepts = new JsonArray();
        foreach (var code in codes.Codes)
        {
            topConcepts.Add(new JsonObject
            {
                ["@id"] = schemeId + "#" + Uri.EscapeDataString(code.Notation),
                ["@type"] = Types("skos:Concept"),
                ["skos:inScheme"] = new JsonArray((JsonNode)Ref(schemeId)),
                ["skos:prefLabel"] = record.Text(code.Label) ?? code.Notation,
                ["skos:notation"] = code.Notation,
            });
        }
        scheme["skos:hasTopConcept"] = topConcepts;

        return new JsonObject
        {
            ["@type"] = Types("cdif:EnumerationDomain"),
            ["schema:name"] = schemeLabel,
            ["cdif:references"] = scheme,
        };
    }

    /// <summary>
    /// Maps the catalogue's variable role to CDIF's role names; any other role, or none,
    /// yields nothing.
    /// </summary>
    private static string CdifRole(VariableRole? role)
    {
        return role switch
        {
            VariableRole.Identifier => "UnitIdentifier",
            VariableRole.Measure => "Measure",
            VariableRole.Dimension => "Dimension",
            _ => null,
        };
    }

    /// <summary>
    /// Every data type has a physical type: anything not listed falls to xsd:string, and all
    /// time-of-day and timestamp kinds share xsd:dateTime.
    /// </summary>
    public static string XsdType(DataType dataType) => dataType switch
    {
        DataType.Int8 => "xsd:byte",
        DataType.Int16 => "xsd:short",
        DataType.Int32 => "xsd:int",
        DataType.Int64 => "xsd:long",
        DataType.UInt8 => "xsd:unsignedByte",
        DataType.UInt16 => "xsd:unsignedShort",
        DataType.UInt32 => "xsd:unsignedInt",
        DataType.UInt64 => "xsd:unsignedLong",
        DataType.Double => "xsd:double",
        DataType.Half or DataType.Float => "xsd:float",
        DataType.Decimal => "xsd:decimal",
        DataType.Boolean => "xsd:boolean",
        DataType.DateOnly => "xsd:date",
        DataType.DateTime64 or DataType.DateTime or DataType.DateTime96 => "xsd:dateTime",
        DataType.ByteArray => "xsd:hexBinary",
        _ => "xsd:string",
    };

    /// <summary>
    /// Boolean, date and time types are not numeric here, so they never receive min or max values.
    /// </summary>
    private static bool IsNumeric(DataType dataType) => dataType is DataType.Double or DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64
        or DataType.UInt8 or DataType.UInt16 or DataType.UInt32 or DataType.UInt64 or DataType.Decimal or DataType.Half or DataType.Float;

    private static JsonObject Agent(AgentRecord agent)
    {
        var node = new JsonObject();

        if (agent.IsPerson)
        {
            if (agent.OrcidUrl != null)
            {
                node["@id"] = agent.OrcidUrl;
            }
            node["@type"] = Types("schema:Person");
            Set(node, "schema:name", ExportFormatting.InvertedName(agent));
            Set(node, "schema:givenName", agent.GivenName);
            Set(node, "schema:familyName", agent.FamilyName);

            if (agent.OrcidUrl != null)
            {
                node["schema:identifier"] = Identifier(OrcidRegistry, LastSegment(agent.OrcidUrl), agent.OrcidUrl);
                node["schema:sameAs"] = new JsonArray((JsonNode)agent.OrcidUrl);
            }
            if (!string.IsNullOrWhiteSpace(agent.Email))
            {
                node["schema:contactPoint"] = new JsonObject
                {
                    ["@type"] = Types("schema:ContactPoint"),
                    ["schema:email"] = agent.Email,
                };
            }

            return node;
        }

        if (agent.Ror != null)
        {
            node["@id"] = agent.Ror;
        }
        node["@type"] = Types("schema:Organization");
        Set(node, "schema:name", agent.Name);
        Set(node, "schema:url", agent.Url);

        if (agent.Ror != null)
        {
            node["schema:identifier"] = Identifier(RorRegistry, LastSegment(agent.Ror), agent.Ror);
            node["schema:sameAs"] = new JsonArray((JsonNode)agent.Ror);
        }

        return node;
    }

    /// <summary>The local part of a URI, which is the bare identifier a PropertyValue wants as its value.</summary>
    private static string LastSegment(string url)
    {
        var trimmed = url.TrimEnd('/');
        return trimmed[(trimmed.LastIndexOf('/') + 1)..];
    }

    private static JsonObject Identifier(string registry, string value, string url)
    {
        var node = new JsonObject
        {
            ["@type"] = Types("schema:PropertyValue"),
            ["schema:propertyID"] = Ref(registry),
            ["schema:value"] = value,
        };
        Set(node, "schema:url", url);
        return node;
    }

    private static JsonArray Types(params string[] types) => new(types.Select(type => (JsonNode)JsonValue.Create(type)).ToArray());

    private static JsonObject Ref(string iri) => new() { ["@id"] = iri };

    /// <summary>
    /// Null or blank values leave the property unset. An existing value is never removed, only
    /// overwritten by a non-blank one.
    /// </summary>
    private static void Set(JsonObject target, string property, string value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[property] = (JsonNode)value;
        }
    }

    private static void SetStrings(JsonObject target, string property, IEnumerable<string> values)
    {
        var list = Distinct(values);
        if (list.Count > 0)
        {
            target[property] = new JsonArray(list.Select(value => (JsonNode)JsonValue.Create(value)).ToArray());
        }
    }

    /// <summary>
    /// Blank values are dropped and the first occurrence of each exact, case-sensitive value is
    /// kept in input order.
    /// </summary>
    private static List<string> Distinct(IEnumerable<string> values) => values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToList();
}
