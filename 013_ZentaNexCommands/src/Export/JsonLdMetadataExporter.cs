using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renbetra.Catalog.Domain;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes a catalog entry as JSON-LD: schema.org for dataset search, MLCommons
/// Croissant for machine learning datasets, or CDIF, which its own exporter writes.
/// </summary>
/// <remarks>
/// Nothing is invented: a property is omitted unless the catalog states it. What
/// a profile requires but the catalog does not hold is reported as an issue, never
/// inferred - and never looked up online.
/// <para>
/// The exporter pulls only from the already-hydrated catalog, touching no
/// connection. The single exception is the data file itself, named by the
/// options, read where it stands: its size and checksum are file facts, not
/// catalog facts.
/// </para>
/// </remarks>
public sealed class JsonLdMetadataExporter : IMetadataExporter
{
    /// <summary>The Croissant version the output conforms to.</summary>
    public const string CroissantConformsTo = "http://mlcommons.org/croissant/1.0";

    /// <summary>The SPDX terms namespace, through which Google reads the checksum of a download.</summary>
    public const string SpdxTermsNamespace = "http://spdx.org/rdf/terms#";

    /// <summary>The registry entry that names DOIs as an identifier scheme.</summary>
    public const string DoiRegistry = "https://registry.identifiers.org/registry/doi";

    /// <summary>The EU Vocabularies access right for public access.</summary>
    public const string EuPublicAccessRight = "http://publications.europa.eu/resource/authority/access-right/PUBLIC";

    private readonly JsonLdExportOptions options;
    private readonly DataFrameContext context;
    private readonly ExportFileFactsCache facts;

    public JsonLdMetadataExporter(JsonLdExportOptions options, DataFrameContext context, ExportFileFactsCache? fileFacts = null)
    {
        this.options = options;
        this.context = context;
        this.facts = fileFacts ?? new ExportFileFactsCache(null);
    }

    /// <summary>
    /// Export builds without a cancellation token and writes to the target file named in the
    /// options.
    /// </summary>
    public ExportResult Export() => Build().Export(options.TargetFileName);

    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        // CDIF is written by its own exporter.
        if (options.Flavor == JsonLdFlavor.Cdif)
        {
            // BuildJson repeats this check because bundle members call BuildJson directly and
            // never pass through Build.
            return new CdifMetadataExporter(options, context, facts).Build(cancellationToken);
        }

        // Cancellation is checked only before and after the whole build. A build that is already
        // running is not interrupted partway.
        cancellationToken.ThrowIfCancellationRequested();

        var record = ExportRecordBuilder.Build(context, options.Language);
        var issues = new ExportIssueCollector();
        var dataset = BuildJson(record, issues);

        cancellationToken.ThrowIfCancellationRequested();
        return new ExportDocument(text: ExportJson.Text(dataset), extension: "json", issues: issues.Items);
    }

    /// <summary>The catalog entry as JSON-LD, also used for members of a bundle.</summary>
    public JsonObject BuildJson(ExportRecord record, ExportIssueCollector issues)
    {
        if (options.Flavor == JsonLdFlavor.Cdif)
        {
            return new CdifMetadataExporter(options, context, facts).BuildJson(record, issues);
        }

        var descriptive = record.Descriptive;
        var schemaOrg = options.Flavor == JsonLdFlavor.SchemaOrg;
        var croissant = options.Flavor == JsonLdFlavor.Croissant;

        var dataFiles = (croissant ? record.AllDataFiles : record.DataFiles).ToList();
        // With exactly one frame, the data file named by the options is read for its size and
        // checksum. With several frames, no path is passed, because one path cannot be matched to
        // any single frame.
        var dataFileFacts = dataFiles
            .Select(structure => facts.Describe(
                dataFiles.Count == 1 ? options.DataFilePath : null,   // the file the options name describes the frame they name
                structure))
            .ToList();

        // One frame describes one file. With several frames and one download URL
        // there is nothing to say about any of the files on its own.
        var dataFileFact = dataFileFacts.Count == 1 ? dataFileFacts[0] : null;

        var doi = options.Doi != null ? ExportIdentifiers.ToBareDoi(options.Doi) : descriptive.Doi;
        var catalogUrl = doi == null ? null : "https://doi.org/" + doi;

        var url = ExportFormatting.NullIfEmpty(options.DatasetUrl) ?? descriptive.LandingPage ?? catalogUrl;
        // A download URL is kept only when there is exactly one data file. With several files,
        // nothing ties the one URL in the options to any one of them.
        var downloadUrl = dataFileFact == null ? null : ExportFormatting.NullIfEmpty(options.DownloadUrl);

        // The checksum of the download, also written in SPDX terms, which is
        // where Google reads it from.
        var googleChecksum = schemaOrg && downloadUrl != null && dataFileFact?.Sha256 != null;

        var dataset = new JsonObject
        {
            ["@context"] = options.Flavor == JsonLdFlavor.Croissant
                ? CroissantContext(record.Language)
                : googleChecksum
                    ? new JsonArray("https://schema.org/", new JsonObject { ["spdx"] = SpdxTermsNamespace })
                    : "https://schema.org/",
            ["@type"] = croissant ? "sc:Dataset" : "Dataset"
        };

        // What a knowledge graph deduplicates on: the landing page for schema.org,
        // the DOI otherwise.
        var id = schemaOrg ? url ?? catalogUrl : catalogUrl ?? url;
        if (id != null)
        {
            dataset["@id"] = id;
        }

        if (croissant)
        {
            dataset["conformsTo"] = CroissantConformsTo;
        }

        Set(dataset, "name", record.Text(descriptive.Title));
        Set(dataset, "description", record.Text(descriptive.Description));
        SetArray(dataset, "alternateName", descriptive.AlternativeTitle.Values);

        // What the reader goes to in the browser - the landing page.
        if (url != null)
        {
            dataset["url"] = url;
        }

        // DOIs are removed here because the DOI is written separately, as the PropertyValue or the
        // leading URL. Without this it would appear twice.
        var identifiers = descriptive.Identifiers.Concat(descriptive.AlternateIdentifiers)
            .Where(value => ExportIdentifiers.ToBareDoi(value) == null).ToList();

        if (schemaOrg)
        {
            // The DOI as a PropertyValue that names its registry and carries it
            // as a resolvable URL.
            var values = new List<JsonNode>();

            if (doi != null)
            {
                values.Add(new JsonObject
                {
                    ["@id"] = catalogUrl, ["@type"] = "PropertyValue", ["propertyID"] = DoiRegistry,
                    ["value"] = "doi:" + doi, ["url"] = catalogUrl
                });
            }

            values.AddRange(Distinct(identifiers).Select(value => (JsonNode)JsonValue.Create(value)!));
            SetNodes(dataset, "identifier", values);
        }
        else
        {
            // The DOI as a URL, leading the array.
            SetArray(dataset, "identifier", (catalogUrl is null ? Array.Empty<string>() : [catalogUrl]).Concat(identifiers));
        }

        // Everything else the entry is known by, including the DOI where it is
        // not the identifier.
        var sameAs = descriptive.SameAs.ToList();

        // The DOI goes into sameAs only when it is not already the @id. The filter below also
        // keeps any catalog sameAs value that equals the @id out of the list.
        if (catalogUrl is not null && catalogUrl != id)
        {
            sameAs.Add(catalogUrl);
        }

        SetArray(dataset, "sameAs", sameAs.Where(value => value != id));

        SetKeywords(dataset, descriptive, options.Flavor);

        SetArray(dataset, "inLanguage", descriptive.Languages);
        Set(dataset, "version", descriptive.Version);

        // Second-guessing the licence from the text is deliberately off: asserting
        // a licence the record did not state is worse than leaving it out.
        SetLicense(dataset, descriptive.License, schemaOrg, issues);

        // Open access is stated where the record says so, or where its access
        // right is the public one.
        if ((descriptive.IsAccessibleForFree ?? (IsPublicAccessRight(descriptive.AccessRights) ? true : (bool?)null)) is { } free)
        {
            dataset["isAccessibleForFree"] = free;
        }

        Set(dataset, "conditionsOfAccess",
            record.Text(descriptive.ConditionsOfAccess) is null
                ? descriptive.AccessRights?.Label
                : record.Text(descriptive.ConditionsOfAccess));

        SetCitations(dataset, record, issues);

        // Croissant's own property for how the work is to be cited.
        if (croissant)
        {
            Set(dataset, "citeAs", record.Text(descriptive.BibliographicCitation));
        }

        Set(dataset, "measurementTechnique", record.Text(descriptive.MeasurementTechnique));

        // The date the work was published, falling back on the year alone.
        Set(dataset, "datePublished", ExportFormatting.Iso(descriptive.Issued)
            ?? descriptive.EffectivePublicationYear?.ToString());

        Set(dataset, "dateModified", ExportFormatting.Iso(descriptive.Modified));
        Set(dataset, "dateCreated", ExportFormatting.Iso(descriptive.Created));

        SetArray(dataset, "temporalCoverage",
            descriptive.TemporalCoverage.Select(ExportFormatting.Iso).Where(value => value != null));

        // With a single creator there is no order to keep, so the plain form is used.
        if (schemaOrg && descriptive.Creators.Count > 1)
        {
            // A JSON-LD list keeps the order the creators were attributed in; an
            // unordered multi-value property drops it.
            dataset["creator"] = new JsonObject { ["@list"] = new JsonArray(descriptive.Creators.Select(agent => Agent(agent)!).ToArray()!) };
        }
        else
        {
            SetAgents(dataset, "creator", descriptive.Creators);
        }

        SetAgents(dataset, "contributor", descriptive.Contributors);

        if (descriptive.Publisher != null)
        {
            dataset["publisher"] = Agent(descriptive.Publisher);
        }

        if (descriptive.Contact != null)
        {
            // Croissant gets the contact as a ContactPoint, with the ORCID or ROR as sameAs. Other
            // flavors get it as a maintainer agent.
            if (croissant)
            {
                var contact = new JsonObject { ["@type"] = "ContactPoint" };
                Set(contact, "name", descriptive.Contact.Name);
                Set(contact, "email", descriptive.Contact.Email);
                Set(contact, "url", descriptive.Contact.Url);
                Set(contact, "sameAs", descriptive.Contact.OrcidUrl ?? descriptive.Contact.Ror);
                dataset["contactPoint"] = contact;
            }
            else
            {
                dataset["maintainer"] = Agent(descriptive.Contact);
            }
        }

        SetAgents(dataset, "funder", descriptive.Funders);

        if (descriptive.GrantNumbers.Count > 0)
        {
            var awards = new JsonArray();

            foreach (var grantNumber in descriptive.GrantNumbers)
            {
                var award = new JsonObject { ["@type"] = "MonetaryGrant", ["identifier"] = grantNumber };

                // The grant is tied to a funder only when there is exactly one. With several
                // funders, nothing says which grant belongs to which.
                if (descriptive.Funders.Count == 1)
                {
                    award["funder"] = Agent(descriptive.Funders[0]);
                }

                awards.Add(award);
            }

            dataset["funding"] = awards;
        }

        var spatialCoverage = BuildSpatialCoverage(descriptive);
        if (spatialCoverage != null)
        {
            dataset["spatialCoverage"] = spatialCoverage;
        }

        // Series are collections the dataset belongs to, written as Datasets.
        var isPartOf = new List<JsonNode>();

        foreach (var series in descriptive.Series)
        {
            var serialized = new JsonObject { ["@type"] = "Dataset" };

            if (series.LandingPage is { } seriesUrl)
            {
                serialized["@id"] = seriesUrl;
                serialized["url"] = seriesUrl;
            }

            Set(serialized, "name", record.Text(series.Title));
            Set(serialized, "description", record.Text(series.Description));
            Set(serialized, "identifier", series.Identifier);

            isPartOf.Add(serialized);
        }

        // A typed isPartOf or hasPart that is not a series still arrives as a URL.
        foreach (var value in TypedUrls(descriptive, "isPartOf")
            .Where(value => !descriptive.Series.Any(item => item.LandingPage == value)))
        {
            isPartOf.Add(JsonValue.Create(value)!);
        }

        SetNodes(dataset, "isPartOf", isPartOf);
        SetArray(dataset, "hasPart", TypedUrls(descriptive, "hasPart"));

        var catalogTitle = ExportFormatting.NullIfEmpty(options.CatalogTitle);
        // This is the URL of the holding catalog from the options. It is separate from the DOI URL
        // above.
        var catalogUrl2 = ExportFormatting.NullIfEmpty(options.CatalogUrl);

        // The catalog that holds the dataset.
        if (schemaOrg && (catalogTitle != null || catalogUrl2 != null))
        {
            var catalog = new JsonObject { ["@type"] = "DataCatalog" };

            if (catalogUrl2 != null)
            {
                catalog["@id"] = catalogUrl2;
                catalog["url"] = catalogUrl2;
            }

            Set(catalog, "name", catalogTitle);
            dataset["includedInDataCatalog"] = catalog;
        }

        var fileIds = FileIds(dataFileFacts);

        if (croissant)
        {
            var distributions = new JsonArray();

            for (var index = 0; index < dataFileFacts.Count; index++)
            {
                var file = dataFileFacts[index];
                var encodingFormat = ExportMediaTypes.FromFileName(file.FileName);

                // The Parquet media type from the file name is rewritten to the form this
                // Croissant output uses. Every other media type passes through unchanged.
                if (encodingFormat == "application/vnd.apache.parquet")
                {
                    encodingFormat = "application/x-parquet";
                }

                var node = new JsonObject
                {
                    ["@type"] = "cr:FileObject",
                    ["@id"] = fileIds[index],
                    ["name"] = file.FileName ?? "data file",
                    ["contentUrl"] = downloadUrl ?? file.FileName ?? "data"
                };

                Set(node, "encodingFormat", encodingFormat);
                Set(node, "sha256", file.Sha256);

                if (file.Size != null)
                {
                    // The size is in bytes, with the unit written out. For example, 1048576 is
                    // written as "1048576 B".
                    node["contentSize"] = file.Size.Value + " B";
                }

                if (file.Sha256 == null)
                {
                    // This is reported once for each file object that has no checksum, so several
                    // unhashed frames produce several issues.
                    issues.Required("Croissant requires a sha256 checksum for the file object; the data file was not available to hash.", null, nameof(JsonLdExportOptions.DataFilePath));
                }

                distributions.Add(node);
            }

            if (distributions.Count > 0)
            {
                dataset["distribution"] = distributions;
            }
            else
            {
                issues.Required("Croissant describes data files, and there is no data file to describe.");
            }
        }
        else if (downloadUrl is not null && dataFileFact is not null)
        {
            // The single data file, with its download URL, as a DataDownload.
            var download = new JsonObject { ["@type"] = "DataDownload" };

            Set(download, "name", dataFileFact.FileName);
            download["contentUrl"] = downloadUrl;
            Set(download, "encodingFormat", ExportMediaTypes.FromFileName(dataFileFact.FileName));

            if (dataFileFact.Size is not null)
            {
                download["contentSize"] = dataFileFact.Size.Value + " B";
            }

            Set(download, "sha256", dataFileFact.Sha256);

            if (googleChecksum)
            {
                download["spdx:checksum"] = new JsonObject
                {
                    ["@type"] = "spdx:Checksum",
                    ["spdx:checksumValue"] = dataFileFact.Sha256,
                    ["spdx:algorithm"] = new JsonObject { ["@id"] = "spdx:checksumAlgorithm_sha256" }
                };
            }

            dataset["distribution"] = new JsonArray(download);
        }
        else if (dataFiles.Count > 0)
        {
            // This is reached for schema.org when there are data files but no usable download URL.
            // That includes having several files, where the URL is dropped above.
            issues.Recommended("Google Dataset Search requires a download URL (contentUrl) on every DataDownload; without one the distribution is left out.", null, nameof(JsonLdExportOptions.DownloadUrl));
        }

        if (options.IncludeVariables)
        {
            if (croissant)
            {
                // With several frames each one's identifiers are prefixed, since
                // two frames may share a variable name.
                var recordSets = new JsonArray();

                for (var index = 0; index < dataFiles.Count; index++)
                {
                    // This is a worked example of the prefix. With two frames, the second gets the
                    // slug of its file id followed by "-2/". That keeps the field ids of the two
                    // frames apart.
                    var prefix = dataFiles.Count == 1 ? string.Empty : ExportIdentifiers.ToSlug(
                        Path.GetFileNameWithoutExtension(fileIds[index]), "file") + "-" + (index + 1) + "/";

                    AddRecordSets(recordSets, record, dataFiles[index], fileIds[index], prefix);
                }

                dataset["recordSet"] = recordSets;
            }
            else
            {
                dataset["variableMeasured"] = BuildVariablesMeasured(record, dataFiles);
            }
        }

        if (schemaOrg && record.Members.Count > 0)
        {
            // Each member of the bundle as a part of it, without a context of its own.
            var members = new JsonArray();

            // This loop is bounded by both lists, so a member the record holds without a matching
            // context, or the reverse, is skipped.
            for (var index = 0; index < record.Members.Count && index < context.Members.Count; index++)
            {
                // A member gets only the language and the variables switch. It carries no DOI, URL
                // or catalog from the bundle, and its missing fields are reported into the same
                // issue collector.
                var memberOptions = new JsonLdExportOptions(string.Empty, JsonLdFlavor.SchemaOrg)
                {
                    Language = options.Language,
                    IncludeVariables = options.IncludeVariables
                };

                var member = new JsonLdMetadataExporter(memberOptions, context.Members[index], facts)
                    .BuildJson(record.Members[index], issues);

                // The bundle's own @context already covers its members, so each member's own
                // context is removed.
                member.Remove("@context");
                members.Add(member);
            }

            dataset["hasPart"] = members;
        }

        WarnOnMissing(record, issues, id, url, doi);

        return dataset;
    }

    private void WarnOnMissing(ExportRecord record, ExportIssueCollector issues, string? id, string? url, string? doi)
    {
        var descriptive = record.Descriptive;

        // A dataset is titled and described, whatever the flavor.
        if (descriptive.Title.Count == 0)
        {
            issues.Required("A title (name) is required.", "http://purl.org/dc/terms/title");
        }

        if (descriptive.Description.Count == 0)
        {
            issues.Required("A summary (description) is required.", "http://purl.org/dc/terms/description");
        }

        var description = record.Text(descriptive.Description);
        var hasKeywords = descriptive.Keywords.Count > 0 || descriptive.Subjects.Count > 0 || descriptive.Themes.Count > 0;

        if (options.Flavor == JsonLdFlavor.SchemaOrg)
        {
            // A missing description is already reported above, so only the length of a description
            // that exists is checked here. The text is never trimmed or padded to fit.
            if (description != null && (description.Length < 50 || description.Length > 5000))
            {
                // Reported, not cut or padded: the description is the publisher's.
                issues.Required("Google Dataset Search requires a description of between 50 and 5000 characters.", "http://purl.org/dc/terms/description");
            }

            if (url == null)
            {
                issues.Required("A dataset URL (landing page) is required.", "http://www.w3.org/ns/dcat#landingPage", nameof(JsonLdExportOptions.DatasetUrl));
            }

            if (doi == null && descriptive.Identifiers.Count == 0 && descriptive.AlternateIdentifiers.Count == 0)
            {
                issues.Recommended("An identifier (a DOI or another persistent identifier) is recommended.", "http://purl.org/dc/terms/identifier", nameof(JsonLdExportOptions.Doi));
            }

            if (!hasKeywords)
            {
                issues.Recommended("Keywords are recommended.", "http://www.w3.org/ns/dcat#keyword");
            }

            if (descriptive.Version == null)
            {
                issues.Recommended("A version is recommended.", "http://www.w3.org/ns/dcat#version");
            }

            if (descriptive.License == null)
            {
                issues.Recommended("A license is recommended.", "http://purl.org/dc/terms/license");
            }

            if (descriptive.Creators.Count == 0)
            {
                issues.Recommended("A creator is recommended.", "http://purl.org/dc/terms/creator");
            }

            if (descriptive.Issued == null && descriptive.EffectivePublicationYear == null)
            {
                issues.Recommended("A publication date is recommended.", "http://purl.org/dc/terms/issued");
            }
        }

        if (options.Flavor == JsonLdFlavor.Croissant)
        {
            if (descriptive.License == null)
            {
                issues.Required("A license is required.", "http://purl.org/dc/terms/license");
            }

            if (url == null)
            {
                issues.Required("A dataset URL (landing page) is required.", "http://www.w3.org/ns/dcat#landingPage", nameof(JsonLdExportOptions.DatasetUrl));
            }

            if (descriptive.Creators.Count == 0)
            {
                issues.Required("Croissant requires a creator.", "http://purl.org/dc/terms/creator");
            }

            if (descriptive.Issued == null && descriptive.EffectivePublicationYear == null)
            {
                issues.Required("Croissant requires a publication date.", "http://purl.org/dc/terms/issued");
            }

            // Croissant asks for a semantic version; the record may write it
            // another way, and saying so beats rewriting it silently.
            if (descriptive.Version == null)
            {
                issues.Recommended("Croissant recommends a version.", "http://www.w3.org/ns/dcat#version");
            }
            else if (!SemanticVersion.IsMatch(descriptive.Version))
            {
                issues.Recommended(
                    $"Croissant recommends a semantic version (MAJOR.MINOR.PATCH); \"{descriptive.Version}\" is written as entered.",
                    "http://www.w3.org/ns/dcat#version");
            }

            if (descriptive.BibliographicCitation.Count == 0)
            {
                issues.Recommended("Croissant recommends a citation (citeAs).", "http://purl.org/dc/terms/bibliographicCitation");
            }

            if (!hasKeywords)
            {
                issues.Recommended("Croissant recommends keywords.", "http://www.w3.org/ns/dcat#keyword");
            }

            if (descriptive.Publisher == null)
            {
                issues.Recommended("Croissant recommends a publisher.", "http://purl.org/dc/terms/publisher");
            }
        }
    }

    /// <summary>
    /// Whether the rights statement is the EU one for public access - recognised
    /// by its own URI, or by its notation in the scheme it is defined in.
    /// </summary>
    private static bool IsPublicAccessRight(TermRecord? term)
    {
        if (term is null)
        {
            return false;
        }

        // The notation counts only when its scheme contains the EU URI. For example, the scheme
        // ".../authority/access-right" or ".../access-right/" matches, because after a single
        // trailing slash is added, the constant starts with it.
        return term.Uri == EuPublicAccessRight
            || (term.Notation == "PUBLIC"
                && term.SchemeUri is not null
                && EuPublicAccessRight.StartsWith(term.SchemeUri.TrimEnd('/') + "/", StringComparison.Ordinal));
    }

    private static void SetLicense(JsonObject dataset, string? license, bool schemaOrg, ExportIssueCollector issues)
    {
        if (string.IsNullOrWhiteSpace(license))
        {
            return;
        }

        if (ExportIdentifiers.IsUrl(license))
        {
            // Google Dataset Search reads the licence as a URL that identifies a
            // specific licence version. A recognised licence is also named by its
            // SPDX URL.
            var licenseNode = schemaOrg ? ExportLicenses.Lookup(license) : null;

            dataset["license"] = licenseNode is not null
                ? (JsonNode)new JsonArray("https://spdx.org/licenses/" + licenseNode.SpdxId, license)
                : license;

            return;
        }

        // A licence that is not a URL is still written, but as text: a named CreativeWork for
        // schema.org and a plain string otherwise.
        if (schemaOrg)
        {
            dataset["license"] = new JsonObject { ["@type"] = "CreativeWork", ["name"] = license };
            issues.Recommended("Google Dataset Search reads the license as a URL identifying a specific license version; the license text was written as a CreativeWork name.", "http://purl.org/dc/terms/license");
        }
        else
        {
            dataset["license"] = license;
        }
    }

    private static void SetCitations(JsonObject dataset, ExportRecord record, ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;
        var citations = new List<string>();

        if (record.Text(descriptive.Citation) is { } citation)
        {
            citations.Add(citation);
        }

        // dcterms:relation is an identifier that is not necessarily a URL.
        foreach (var relation in descriptive.RelatedResources)
        {
            if (ExportIdentifiers.IsUrl(relation))
            {
                citations.Add(relation);
            }
            else
            {
                issues.Note(
                    $"The related resource \"{relation}\" is not a URL and was left out; schema.org links related works by URL.",
                    "http://purl.org/dc/terms/relation");
            }
        }

        // What the dataset references is cited too, where it is a URL.
        citations.AddRange(TypedUrls(descriptive, "references"));

        SetArray(dataset, "citation", citations);
    }

    /// <summary>
    /// The typed relations whose property is the given Dublin Core term, where
    /// the identifier is a URL and so can be one schema.org names.
    /// </summary>
    private static IEnumerable<string> TypedUrls(DescriptiveRecord d, string property)
    {
        var uri = "http://purl.org/dc/terms/" + property;

        return d.TypedRelations
            .Where(relation => relation.Property == uri && ExportIdentifiers.IsUrl(relation.Identifier))
            .Select(relation => relation.Identifier);
    }

    private static JsonObject? BuildSpatialCoverage(DescriptiveRecord d)
    {
        var places = Distinct(d.GeographicCoverage.Values);
        var shapes = new List<JsonNode>();

        foreach (var extent in d.SpatialExtent.Select(GeoSummary.From))
        {
            JsonObject? geo = null;

            if (extent.Point is { } point)
            {
                geo = new JsonObject { ["@type"] = "GeoCoordinates", ["latitude"] = point.Item1, ["longitude"] = point.Item2 };
            }
            else
            {
                var ring = extent.Polygon.ToList();

                // GeoShape polygons are closed rings.
                if (ring.Count > 0 && ring[0] != ring[^1])
                {
                    ring.Add(ring[0]);
                }

                // Fewer than four points after closing cannot make a polygon. In that case the
                // extent's box is used instead, if it has one.
                if (ring.Count >= 4)
                {
                    geo = new JsonObject
                    {
                        ["@type"] = "GeoShape",
                        ["polygon"] = string.Join(" ", ring.Select(p => $"{GeoSummary.Fmt(p.Item1)} {GeoSummary.Fmt(p.Item2)}"))
                    };
                }
                else if (extent.Box is { } box)
                {
                    geo = new JsonObject
                    {
                        ["@type"] = "GeoShape",
                        ["box"] = $"{GeoSummary.Fmt(box.Item2)} {GeoSummary.Fmt(box.Item1)} {GeoSummary.Fmt(box.Item4)} {GeoSummary.Fmt(box.Item3)}"
                    };
                }
            }

            // An extent with no usable geometry still contributes its name, as a place name.
            if (geo == null)
            {
                if (extent.Name != null)
                {
                    places.Add(extent.Name);
                }

                continue;
            }

            Set(geo, "name", extent.Name);
            shapes.Add(geo);
        }

        // When there are neither names nor shapes, spatialCoverage is left out entirely rather
        // than written as an empty Place.
        if (places.Count == 0 && shapes.Count == 0)
        {
            return null;
        }

        var coverage = new JsonObject { ["@type"] = "Place" };
        SetArray(coverage, "name", places);
        SetNodes(coverage, "geo", shapes);
        return coverage;
    }

    /// <summary>
    /// One identifier for each data file. Several frames can share a file name,
    /// which a Croissant identifier cannot.
    /// </summary>
    private static List<string> FileIds(IReadOnlyList<DataFileFacts> files)
    {
        var ids = new List<string>();

        foreach (var file in files)
        {
            var id = file.FileName ?? "data";
            var unique = id;
            var suffix = 2;

            // Repeated names get counted suffixes. For example, "data.csv" three times becomes
            // "data.csv", "data.csv-2" and "data.csv-3".
            while (ids.Contains(unique))
            {
                unique = id + "-" + suffix;
                suffix++;
            }

            ids.Add(unique);
        }

        return ids;
    }

    /// <summary>One <c>PropertyValue</c> per variable name.</summary>
    private static JsonArray BuildVariablesMeasured(ExportRecord record, IReadOnlyList<StructuralRecord> dataFiles)
    {
        var variables = new JsonArray();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var (structure, variable) in dataFiles.SelectMany(structure => structure.Variables.Select(variable => (structure, variable))))
        {
            // Variables are deduplicated by name across all frames. The first frame that has a
            // name decides how that variable is described.
            if (!seen.Add(variable.Name))
            {
                continue;
            }

            var node = new JsonObject { ["@type"] = "PropertyValue", ["name"] = variable.Name };
            var label = record.Text(variable.Label);
            var description = record.Text(variable.Description);
            // The label stands in for a missing description. When both exist, the label becomes
            // alternateName, so neither is lost.
            Set(node, "description", description ?? label);

            if (label != null && description != null)
            {
                node["alternateName"] = label;
            }

            Set(node, "unitText", variable.Unit);

            // A variable that is a category carries its codes; one that is a
            // number carries its range.
            var codes = structure.GetCodeList(variable.CodeListId);

            if (codes != null && codes.Codes.Count > 0)
            {
                node["valueReference"] = new JsonArray(codes.Codes.Select(code => (JsonNode)new JsonObject
                {
                    ["@type"] = "PropertyValue",
                    ["value"] = code.Notation,
                    ["name"] = record.Text(code.Label) ?? code.Notation
                }).ToArray());
            }
            else if (IsNumeric(variable.DataType)
                     && variable.Statistics is { Minimum: { } minimum, Maximum: { } maximum }
                     && double.IsFinite(minimum) && double.IsFinite(maximum))
            {
                node["minValue"] = minimum;
                node["maxValue"] = maximum;
            }

            variables.Add(node);
        }

        return variables;
    }

    private static bool IsNumeric(DataType dataType) => dataType is
        DataType.Int8 or DataType.Int16 or DataType.Int32 or DataType.Int64 or
        DataType.UInt8 or DataType.UInt16 or
        DataType.UInt32 or DataType.UInt64;

    /// <summary>
    /// The codes as values, the labels as a second field, and one record set for
    /// the frame that reads them - Croissant's own shape for mapping codes to
    /// their labels.
    /// </summary>
    private static void AddRecordSets(
        JsonArray recordSets, ExportRecord record, StructuralRecord s, string fileId, string prefix)
    {
        // Only code lists that some variable points at become record sets. Unused or empty lists
        // are left out.
        var referenced = s.Variables.Where(variable => variable.CodeListId != null)
            .Select(variable => variable.CodeListId!.Value).ToHashSet();

        var listIds = new Dictionary<Guid, string>();

        // The code lists first, so the frame that reads them can point at them.
        foreach (var codes in s.CodeLists.Where(list => list.Codes.Count > 0 && referenced.Contains(list.Id)))
        {
            // An unnamed and unlabelled list falls back to "codes-" followed by the first 8 hex
            // digits of its id.
            var listId = prefix + ExportIdentifiers.ToSlug(codes.Name ?? record.Text(codes.Label), "codes-" + codes.Id.ToString("N")[..8]);

            // The suffix from the id is added once and is not checked again.
            if (listIds.ContainsValue(listId))
            {
                // Two code lists named alike - the suffix keeps the identifier unique.
                listId += "-" + codes.Id.ToString("N")[..6];
            }

            listIds[codes.Id] = listId;

            // The key takes the notation type where every notation parses as it,
            // and is text otherwise.
            var keyType = ExportMediaTypes.CroissantType(codes.NotationType);
            var keys = codes.Codes.Select(code => NotationValue(code.Notation, keyType)).ToList();

            // A single notation that does not parse turns the whole key field to text. This keeps
            // every value of the field the same type.
            if (keys.Any(key => key is null))
            {
                keyType = "sc:Text";
                keys = codes.Codes.Select(code => (JsonNode)JsonValue.Create(code.Notation)!).ToList();
            }

            var keyField = listId + "/code";
            var labelField = listId + "/label";

            var data = new JsonArray();

            for (var index = 0; index < codes.Codes.Count; index++)
            {
                var code = codes.Codes[index];

                data.Add(new JsonObject
                {
                    [keyField] = keys[index], [labelField] = record.Text(code.Label) ?? code.Notation
                });
            }

            var codeSet = new JsonObject
            {
                ["@type"] = "cr:RecordSet",
                ["@id"] = listId,
                ["name"] = codes.Name ?? listId,
                ["dataType"] = "sc:Enumeration",
                ["key"] = new JsonObject { ["@id"] = keyField },
                ["field"] = new JsonArray(
                    new JsonObject { ["@type"] = "cr:Field", ["@id"] = keyField, ["name"] = "code", ["description"] = "The code as stored in the data.", ["dataType"] = keyType },
                    new JsonObject { ["@type"] = "cr:Field", ["@id"] = labelField, ["name"] = "label", ["description"] = "The label of the code.", ["dataType"] = new JsonArray("sc:Text", "sc:name") }),
                ["data"] = data
            };

            Set(codeSet, "description", record.Text(codes.Label));
            recordSets.Add(codeSet);
        }

        // The frame itself, its fields read from the file object by column.
        var frame = prefix + ExportIdentifiers.ToSlug(record.Text(s.FrameLabel), "records");

        var fields = new JsonArray();
        var fieldIds = new HashSet<string>(StringComparer.Ordinal);

        foreach (var variable in s.Variables)
        {
            var fieldId = frame + "/" + Uri.EscapeDataString(variable.Name);
            var suffix = 2;

            // Variables whose escaped names collide get "-2", "-3" and so on, because field ids
            // must be unique within the frame.
            while (!fieldIds.Add(fieldId))
            {
                fieldId = frame + "/" + Uri.EscapeDataString(variable.Name) + "-" + suffix;
                suffix++;
            }

            var field = new JsonObject
            {
                ["@type"] = "cr:Field",
                ["@id"] = fieldId,
                ["name"] = variable.Name,
                ["dataType"] = ExportMediaTypes.CroissantType(variable.DataType),
                ["source"] = new JsonObject { ["fileObject"] = new JsonObject { ["@id"] = fileId }, ["extract"] = new JsonObject { ["column"] = variable.Name } }
            };

            var description = record.Text(variable.Description) ?? record.Text(variable.Label);
            var missing = s.GetCodeList(variable.MissingValuesCodeListId);

            if (missing != null && missing.Codes.Count > 0)
            {
                // What a missing value means, stated in the description.
                var codes = missing.Codes.Select(code => (code.Notation + " " + record.Text(code.Label)).Trim());
                var note = "Missing values: " + string.Join("; ", codes);

                // For example, codes -9 "Refused" and -8 with no label become "Missing values: -9
                // Refused; -8", appended after any existing description.
                description = description == null ? note : description + " " + note;
            }

            Set(field, "description", description);

            // A reference is written only when the code list was emitted above. A list with no
            // codes produces no record set, so there is nothing to point at.
            if (variable.CodeListId is { } codeListId && listIds.TryGetValue(codeListId, out var listId))
            {
                field["references"] = new JsonObject { ["field"] = new JsonObject { ["@id"] = listId + "/code" } };
            }

            fields.Add(field);
        }

        var frameSet = new JsonObject
        {
            ["@type"] = "cr:RecordSet",
            ["@id"] = frame,
            ["name"] = frame,
            ["field"] = fields
        };

        Set(frameSet, "description", record.Text(s.FrameDescription) ?? record.Text(s.FrameLabel));
        recordSets.Add(frameSet);
    }

    /// <summary>
    /// A code as its field value reads in the data, where the Croissant type
    /// parses it - and <c>null</c> where it does not, in which case every value
    /// of the key field is given as text.
    /// </summary>
    private static JsonNode? NotationValue(string notation, string croissantType)
    {
        switch (croissantType)
        {
            case "sc:Integer":
                return long.TryParse(notation, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var integer)
                    ? JsonValue.Create(integer)
                    : null;

            case "sc:Float":
                return double.TryParse(notation, System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out var real) && double.IsFinite(real)
                    ? JsonValue.Create(real)
                    : null;

            case "sc:Boolean":
                return bool.TryParse(notation, out var boolean) ? JsonValue.Create(boolean) : null;

            default:
                return JsonValue.Create(notation);
        }
    }

    private static void SetAgents(JsonObject target, string property, List<AgentRecord> agents)
    {
        if (agents.Count == 0)
        {
            return;
        }

        target[property] = new JsonArray(agents.Select(agent => Agent(agent)!).ToArray());
    }

    /// <summary>
    /// The same agent record always produces the same node shape, whether it appears as a creator,
    /// funder, publisher or maintainer.
    /// </summary>
    private static JsonObject Agent(AgentRecord agent)
    {
        var node = new JsonObject { ["@type"] = agent.IsPerson ? "Person" : "Organization" };

        // A person is identified by an ORCID and an organisation by a ROR, each
        // also given as sameAs.
        if (agent.IsPerson)
        {
            if (agent.OrcidUrl is not null)
            {
                node["@id"] = agent.OrcidUrl;
            }

            Set(node, "name", agent.Name);
            Set(node, "givenName", agent.GivenName);
            Set(node, "familyName", agent.FamilyName);
            Set(node, "email", agent.Email);

            if (agent.OrcidUrl is not null)
            {
                node["sameAs"] = agent.OrcidUrl;
            }
        }
        else
        {
            if (agent.Ror is not null)
            {
                node["@id"] = agent.Ror;
            }

            Set(node, "name", agent.Name);
            Set(node, "url", agent.Url);

            if (agent.Ror is not null)
            {
                // For an organisation, the ROR is written three times: as the @id, as an
                // identifier and as sameAs.
                node["identifier"] = new JsonArray((JsonNode)agent.Ror);
                node["sameAs"] = agent.Ror;
            }
        }

        return node;
    }

    private static void Set(JsonObject target, string property, string? value)
    {
        // Blank or whitespace values are never written, so callers can pass values that might be
        // missing without checking them first.
        if (!string.IsNullOrWhiteSpace(value))
        {
            target[property] = value;
        }
    }

    private static void SetKeywords(JsonObject target, DescriptiveRecord d, JsonLdFlavor flavor)
    {
        var nodes = new List<JsonNode>();
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (var term in d.Subjects.Concat(d.Themes))
        {
            // Terms are deduplicated by URI, or by label when there is no URI. Plain keywords
            // below share the same set, so a keyword equal to a term label is skipped.
            if (!seen.Add(term.Uri ?? term.Label))
            {
                continue;
            }

            // Croissant always gets plain strings, even for controlled terms.
            if (term.IsControlled && flavor != JsonLdFlavor.Croissant)
            {
                var node = new JsonObject
                {
                    ["@type"] = "DefinedTerm"
                };

                if (term.Uri != null)
                {
                    node["@id"] = term.Uri;
                }

                node["name"] = term.Label;

                if (term.Notation != null)
                {
                    node["termCode"] = term.Notation;
                }

                if (term.Uri != null)
                {
                    node["url"] = term.Uri;
                }

                if (term.SchemeUri != null)
                {
                    var scheme = new JsonObject { ["@type"] = "DefinedTermSet", ["@id"] = term.SchemeUri, ["url"] = term.SchemeUri };

                    if (term.SchemeTitle != null)
                    {
                        scheme["name"] = term.SchemeTitle;
                    }

                    node["inDefinedTermSet"] = scheme;
                }

                nodes.Add(node);
            }
            else
            {
                // Croissant says its keywords are strings, and an uncontrolled
                // term carries nothing a node could say.
                nodes.Add(JsonValue.Create(term.Label)!);
            }
        }

        foreach (var keyword in d.Keywords)
        {
            if (!string.IsNullOrWhiteSpace(keyword) && seen.Add(keyword))
            {
                nodes.Add(JsonValue.Create(keyword)!);
            }
        }

        // A single plain keyword is written as a string, not as a one-element array.
        if (nodes.Count == 1 && nodes[0] is JsonValue)
        {
            target["keywords"] = nodes[0];
        }
        else if (nodes.Count > 0)
        {
            target["keywords"] = new JsonArray(nodes.ToArray());
        }
    }

    private static void SetArray(JsonObject target, string property, IEnumerable<string?> values)
    {
        var distinct = Distinct(values);

        // One value is written as a scalar, more than one as an array, and none leaves the
        // property out.
        if (distinct.Count == 1)
        {
            target[property] = distinct[0];
        }
        else if (distinct.Count > 1)
        {
            target[property] = new JsonArray(distinct.Select(value => (JsonNode)JsonValue.Create(value)!).ToArray());
        }
    }

    private static void SetNodes(JsonObject target, string property, List<JsonNode> nodes)
    {
        // SetNodes follows the same rule for nodes: a single node is written bare, and an empty
        // list writes nothing.
        if (nodes.Count == 1)
        {
            target[property] = nodes[0];
        }
        else if (nodes.Count > 0)
        {
            target[property] = new JsonArray(nodes.ToArray());
        }
    }

    /// <summary>The values that are not blank, each once.</summary>
    private static List<string> Distinct(IEnumerable<string?> values) =>
        values.Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.Ordinal).ToList()!;

    /// <summary>The Croissant <c>@context</c>, with the prefixes the record uses written out.</summary>
    private static JsonObject CroissantContext(string? language) => new()
    {
        ["@language"] = string.IsNullOrWhiteSpace(language) ? "en" : language,
        ["@vocab"] = "https://schema.org/",
        ["sc"] = "https://schema.org/",
        ["cr"] = "http://mlcommons.org/croissant/",
        ["rai"] = "http://mlcommons.org/croissant/RAI/",
        ["dct"] = "http://purl.org/dc/terms/",

        ["citeAs"] = "cr:citeAs",
        ["column"] = "cr:column",
        ["conformsTo"] = "dct:conformsTo",
        ["data"] = new JsonObject { ["@id"] = "cr:data", ["@type"] = "@json" },
        ["dataType"] = new JsonObject { ["@id"] = "cr:dataType", ["@type"] = "@vocab" },
        ["equivalentProperty"] = "cr:equivalentProperty",
        ["examples"] = new JsonObject { ["@id"] = "cr:examples", ["@type"] = "@json" },
        ["extract"] = "cr:extract",
        ["field"] = "cr:field",
        ["fileProperty"] = "cr:fileProperty",
        ["fileObject"] = "cr:fileObject",
        ["fileSet"] = "cr:fileSet",
        ["format"] = "cr:format",
        ["includes"] = "cr:includes",
        ["isLiveDataset"] = "cr:isLiveDataset",
        ["jsonPath"] = "cr:jsonPath",
        ["key"] = "cr:key",
        ["md5"] = "cr:md5",
        ["parentField"] = "cr:parentField",
        ["path"] = "cr:path",
        ["recordSet"] = "cr:recordSet",
        ["references"] = "cr:references",
        ["regex"] = "cr:regex",
        ["repeated"] = "cr:repeated",
        ["replace"] = "cr:replace",
        ["samplingRate"] = "cr:samplingRate",
        ["separator"] = "cr:separator",
        ["source"] = "cr:source",
        ["subField"] = "cr:subField",
        ["transform"] = "cr:transform"
    };

    /// <summary>
    /// MAJOR, optionally followed by .MINOR and .PATCH, with optional
    /// pre-release and build suffixes.
    /// </summary>
    private static readonly Regex SemanticVersion = new(
        pattern: @"^(0|[1-9]\d*)(\.(0|[1-9]\d*)(\.(0|[1-9]\d*)(-[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?(\+[0-9A-Za-z-]+(\.[0-9A-Za-z-]+)*)?)?)?$",
        options: RegexOptions.CultureInvariant);
}
