/*
 * Turns one export record into a DCAT-US JSON-LD catalogue that holds a single dataset node,
 * either directly in the catalogue's dataset array or as the only member of the first series the
 * dataset belongs to. Build takes catalogue-level values and URLs from the export options and
 * everything else from the record's descriptive metadata. The constructor's file facts, paired by
 * position with the record's data files, supply the file name, size and checksum of each
 * distribution. URL options pass through ValidIri, and dates, languages, frequencies, access
 * rights and relations pass through static normalizers that drop what DCAT-US cannot hold. Each
 * gap or drop is reported to the issue collector as Required, Recommended or Note, naming the
 * property IRI or the option to set, so a caller receives a partial document together with a list
 * of what is missing.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes the document an agency submits to a data inventory: one catalogue wrapping exactly
/// one dataset, either directly or as the member of a dataset series, as DCAT-US 3.0 JSON-LD.
///
/// A title and a description are required on the dataset, and a contact point needs a valid
/// email address. Whatever the project does not record is reported to the issue collector.
/// </summary>
public sealed class DcatUsCatalogWriter
{
    /// <summary>The DCAT-US 3.0 specification, which the document conforms to.</summary>
    public const string Standard = "https://resources.data.gov/dcat-us/3.0.0";

    /// <summary>The name of the standard the document conforms to.</summary>
    public const string StandardTitle = "DCAT-US 3.0";

    /// <summary>The European Commission controlled vocabulary of frequencies.</summary>
    public const string EuFrequency = "http://publications.europa.eu/resource/authority/frequency";

    /// <summary>The European Commission controlled vocabulary of access rights.</summary>
    public const string EuAccessRight = "http://publications.europa.eu/resource/authority/access-right";

    /// <summary>
    /// Dublin Core terms namespace, joined with a term name to give the property IRI that each
    /// issue names, such as its "title" or "modified" term.
    /// </summary>
    private const string Dct = "http://purl.org/dc/terms/";

    /// <summary>
    /// Supplies the catalogue URL, title, description, publisher, homepage and licence, and the
    /// DOI, dataset, download and dictionary URLs. Only the DOI option overrides a value the record
    /// also carries.
    /// </summary>
    private readonly DcatExportOptions options;
    /// <summary>
    /// Indexed alongside record.DataFiles. Build makes distributions only for the indices both
    /// lists share.
    /// </summary>
    private readonly IReadOnlyList<DataFileFacts> files;

    /// <param name="options">Which catalogue, dataset URL and data dictionary to describe.</param>
    /// <param name="files">
    /// The data files the project's own export wrote, parallel to the record's data files.
    /// </param>
    public DcatUsCatalogWriter(
        DcatExportOptions options,
        IReadOnlyList<DataFileFacts> files)
    {
        this.options = options;
        this.files = files;
    }

    /// <summary>
    /// Build the catalogue.
    /// </summary>
    /// <param name="record">The project.</param>
    /// <param name="issues">
    /// Receives what the schema or the vocabulary requires that the project does not record.
    /// </param>
    /// <returns>The catalogue, serialized as DCAT-US JSON-LD.</returns>
    public JsonObject Build(ExportRecord record, ExportIssueCollector issues)
    {
        // The descriptive metadata supplies nearly every dataset property, while record.Text and
        // record.Language resolve its multilingual text and give the default language.
        var dataset = record.Descriptive;
        var language = record.Language;

        // A DOI given as an option replaces the dataset's own and is reduced to its bare form by
        // ToBareDoi. The dataset's DOI is used exactly as stored.
        var doi = this.options.Doi is null
            ? dataset.Doi
            : ExportIdentifiers.ToBareDoi(this.options.Doi);
        // The resolver form becomes the primary identifier and the first entry in the identifier
        // list below.
        var doiUrl = doi is null ? null : "https://doi.org/" + doi;

        // The dataset URL option comes first. If it is empty or is not a valid IRI, ValidIri
        // returns null, noting an invalid value under the option name, and the dataset's own
        // landing page is tried instead.
        var datasetUrl = ValidIri(
            ExportFormatting.NullIfEmpty(this.options.DatasetUrl), "DatasetUrl", issues)
            ?? ValidIri(dataset.LandingPage, null, issues);
        // The download URL comes only from the options and is used only when there is exactly one
        // data file, as the distribution loop shows.
        var downloadUrl = ValidIri(
            ExportFormatting.NullIfEmpty(this.options.DownloadUrl), "DownloadUrl", issues);

        // The dataset IRI becomes the node's @id. The mint base is what the distribution IRIs are
        // built from when no download URL is given.
        var datasetIri = ExportIdentifiers.DatasetIri(doi, datasetUrl, dataset.DatasetId);
        var mint = ExportIdentifiers.MintBase(datasetUrl, dataset.DatasetId);

        // A null title is allowed here. It is reported below, and each later fallback that uses
        // the title (landing page, distribution titles) covers the null case.
        var title = record.Text(dataset.Title);

        var catalog = new JsonObject();
        var catalogIri = ValidIri(ExportFormatting.NullIfEmpty(this.options.CatalogUrl), "CatalogUrl", issues);
        // Set skips null and blank values, so with no valid catalogue URL the catalogue gets no
        // @id at all.
        Set(catalog, "@id", catalogIri);
        catalog["@type"] = "Catalog";
        // Written unconditionally, so every document names DCAT-US 3.0 as its standard whatever
        // else is missing.
        catalog["conformsTo"] = new JsonObject
        {
            ["@type"] = "Standard",
            ["title"] = StandardTitle,
            ["identifier"] = Standard,
        };

        var catalogTitle = ExportFormatting.NullIfEmpty(this.options.CatalogTitle);
        Set(catalog, "title", catalogTitle);
        Set(catalog, "description", ExportFormatting.NullIfEmpty(this.options.CatalogDescription));

        var catalogPublisher = ExportFormatting.NullIfEmpty(this.options.CatalogPublisher);
        // A publisher named in the options is written by name alone. Only without one does the
        // dataset's publisher stand in, and then it is written as an Agent rather than the
        // Organization used on the dataset node.
        if (catalogPublisher is not null)
            catalog["publisher"] = new JsonObject
            {
                ["@type"] = "Agent",
                ["name"] = catalogPublisher,
            };
        else if (dataset.Publisher is not null)
            catalog["publisher"] = Agent(dataset.Publisher);

        // An invalid homepage is noted by ValidIri and left out. A valid one also becomes the
        // Document's access URL, titled from the catalogue title, for example "Open Data home
        // page", or "Catalog home page" with no title.
        var homepage = ValidIri(ExportFormatting.NullIfEmpty(this.options.CatalogHomepage), "CatalogHomepage", issues);
        if (homepage is not null)
            catalog["homepage"] = new JsonObject
            {
                ["@id"] = homepage,
                ["@type"] = "Document",
                ["title"] = (catalogTitle ?? "Catalog") + " home page",
                ["accessURL"] = homepage,
            };

        Set(catalog, "license", ExportFormatting.NullIfEmpty(this.options.CatalogLicense));

        // The record's default language reduced to two letters, for example "en-GB" to "en". A
        // language that cannot be reduced leaves the catalogue without a language.
        var defaultLanguage = LanguageCode(language);
        if (defaultLanguage is not null)
            catalog["language"] = new JsonArray(defaultLanguage);

        // One ConceptScheme for each distinct scheme IRI among themes that have a concept IRI, a
        // scheme IRI and a scheme title. Scheme returns null only when the scheme title is
        // missing, which the filter already excludes.
        var themeTaxonomy = new JsonArray();
        foreach (var scheme in dataset.Themes
            .Where(theme => theme.Uri is not null && theme.SchemeUri is not null && theme.SchemeTitle is not null)
            .DistinctBy(theme => theme.SchemeUri))
            themeTaxonomy.Add(Scheme(scheme)!);

        if (themeTaxonomy.Count > 0)
            catalog["themeTaxonomy"] = themeTaxonomy;

        // The dataset node is built fully here and attached at the end, either to the catalogue or
        // inside a series.
        var node = new JsonObject
        {
            ["@id"] = datasetIri,
            ["@type"] = "Dataset",
        };

        // A missing title is reported as Required, but the dataset node is still written without
        // it.
        if (title is not null)
            node["title"] = title;
        else
            issues.Required(
                "DCAT-US requires a title.",
                Dct + "title", null);

        var description = record.Text(dataset.Description);
        if (description is not null)
            node["description"] = description;
        else
            issues.Required(
                "DCAT-US requires a description.",
                Dct + "description", null);

        // One or more, and the first is the primary identifier.
        var identifiers = dataset.Identifiers.Select(Normalize).ToList();
        // The DOI goes in front so that it is the first identifier. Normalize already rewrites any
        // DOI among the record's identifiers into the same resolver form, so an exact duplicate is
        // removed in the next step.
        if (doiUrl is not null)
            identifiers.Insert(0, doiUrl);
        // Ordinal comparison means identifiers differing only by letter case are both kept.
        identifiers = identifiers.Distinct(StringComparer.Ordinal).ToList();

        // Precedence for the primary identifier is the DOI URL, then the dataset URL, then the
        // first record identifier, then the dataset IRI. For example, with no DOI, a dataset URL
        // and identifiers ["ABC"], the primary is the dataset URL and "ABC" becomes an other
        // identifier.
        var identifier = doiUrl ?? datasetUrl ?? identifiers.FirstOrDefault() ?? datasetIri;
        node["identifier"] = identifier;

        // With no identifiers and no URL, there is also no DOI (a DOI would be in the list), so
        // the primary identifier fell back to the dataset IRI.
        if (identifiers.Count == 0 && datasetUrl is null)
            issues.Note(
                "The dataset has no identifier or landing page, so its internal URN identifies it; "
                + "add a DOI or set the dataset URL.",
                Dct + "identifier", nameof(DcatExportOptions.Doi));

        // Every identifier except the primary, together with the normalized alternate identifiers,
        // deduplicated once more, since an alternate can repeat a regular identifier.
        var other = new JsonArray();
        foreach (var alternate in identifiers
            .Where(value => value != identifier)
            .Concat(dataset.AlternateIdentifiers.Select(Normalize))
            .Distinct(StringComparer.Ordinal))
        {
            var otherIdentifier = new JsonObject
            {
                ["@type"] = "Identifier",
                ["notation"] = alternate,
            };
            // Identifiers that ToBareDoi reads as a DOI also name the DOI registration agency.
            if (ExportIdentifiers.ToBareDoi(alternate) is not null)
                otherIdentifier["schemaAgency"] = "International DOI Foundation";
            other.Add(otherIdentifier);
        }
        if (other.Count > 0)
            node["otherIdentifier"] = other;

        if (dataset.Contact is not null)
        {
            // The contact is written even when its email is missing or rejected. Only hasEmail is
            // left off, and the gap is reported as Required.
            var contact = new JsonObject
            {
                ["@type"] = "Kind",
                ["fn"] = dataset.Contact.Name,
            };

            // DCAT-US pins the email format, and makes an email mandatory on a contact point.
            var contactEmail = dataset.Contact.Email?.Trim();
            if (contactEmail is not null && EmailPattern.IsMatch(contactEmail))
                contact["hasEmail"] = "mailto:" + contactEmail;
            else if (contactEmail is not null)
                issues.Required(
                    "DCAT-US requires a valid email address on the contact point; "
                    + $"\"{contactEmail}\" does not look like one.",
                    "http://www.w3.org/ns/dcat#contactPoint", null);
            else
                issues.Required(
                    "DCAT-US requires an email address on the contact point; add one to the "
                    + "dataset contact.",
                    "http://www.w3.org/ns/dcat#contactPoint", null);

            // Given and family names are written only for a person, and each one only when it is
            // not blank.
            if (dataset.Contact.IsPerson)
            {
                // The DCAT-US schema follows vCard, which writes these hyphenated, so the
                // snake_case form the RDF reader expects is not valid against the schema.
                Set(contact, "given-name", dataset.Contact.GivenName);
                Set(contact, "family-name", dataset.Contact.FamilyName);
            }

            node["contactPoint"] = contact;
        }
        else
        {
            // No contact at all is reported with a message pointing at the dataset contact rather
            // than at the email.
            issues.Required(
                "DCAT-US requires a contact point with an email address; set the dataset contact.",
                "http://www.w3.org/ns/dcat#contactPoint", null);
        }

        // The dataset's publisher is typed Organization, unlike the Agent the catalogue falls back
        // to.
        if (dataset.Publisher is not null)
            node["publisher"] = Organization(dataset.Publisher);
        else
            issues.Recommended(
                "DCAT-US recommends a publisher.",
                Dct + "publisher", null);

        // The first creator is the only creator DCAT-US keeps here. A note counts the rest, for
        // example 3 creators give "the other 2".
        if (dataset.Creators.Count > 0)
        {
            node["creator"] = Agent(dataset.Creators[0]);
            if (dataset.Creators.Count > 1)
                issues.Note(
                    $"DCAT-US takes a single creator; the other {dataset.Creators.Count - 1} were "
                    + "written as contributors.",
                    Dct + "creator", null);
        }

        // The creators after the first come before the real contributors. For example, 3 creators
        // and 1 contributor give one creator and a contributor array of 3.
        var contributors = new JsonArray(
            [.. dataset.Creators.Skip(1).Concat(dataset.Contributors).Select(agent => Agent(agent))]);
        if (contributors.Count > 0)
            node["contributor"] = contributors;

        // A keyword is a plain string; a theme with no IRI has nowhere else to go.
        var keywords = dataset.Keywords
            .Concat(dataset.Subjects.Where(subject => subject.Uri is null).Select(subject => subject.Label))
            .ToList();

        // Subjects with no IRI are moved to keywords silently. Themes with no IRI also get a note
        // each, since a theme was expected to be a concept.
        foreach (var theme in dataset.Themes.Where(theme => theme.Uri is null))
        {
            keywords.Add(theme.Label);
            issues.Note(
                $"The theme \"{theme.Label}\" has no concept IRI, so it was written as a keyword.",
                "http://www.w3.org/ns/dcat#theme", null);
        }

        // Blank keywords are dropped and the rest trimmed before deduplication, so " water" and
        // "water" merge, but ordinal comparison keeps "Water" and "water" apart.
        keywords = [.. keywords
            .Where(keyword => !string.IsNullOrWhiteSpace(keyword))
            .Select(keyword => keyword.Trim())
            .Distinct(StringComparer.Ordinal)];

        // The cast to JsonNode? selects the collection-expression overload of the JsonArray
        // constructor for string items.
        if (keywords.Count > 0)
            node["keyword"] = new JsonArray([.. keywords
                .Select(keyword => (JsonNode?)keyword)]);
        else
            issues.Recommended(
                "DCAT-US recommends at least one keyword.",
                "http://www.w3.org/ns/dcat#keyword", null);

        // Only themes with a concept IRI become Concept nodes. The ones without an IRI already
        // went to keywords.
        SetConcepts(node, "theme",
            dataset.Themes.Where(theme => theme.Uri is not null), language);

        // The recommendation depends on themes with an IRI, so themes moved to keywords do not
        // count.
        if (!dataset.Themes.Any(theme => theme.Uri is not null))
            issues.Recommended(
                "DCAT-US recommends a theme.",
                "http://www.w3.org/ns/dcat#theme", null);

        SetConcepts(node, "subject",
            dataset.Subjects.Where(subject => subject.Uri is not null), language);

        // The kind of data becomes a single-item category array.
        if (dataset.KindOfData is not null)
            node["category"] = new JsonArray(Concept(dataset.KindOfData, language)!);

        // Codes are reduced before the duplicate check, so "en-US" and "en-GB" both become one
        // "en". An unusable code gets a note and is skipped.
        var languages = new JsonArray();
        foreach (var value in dataset.Languages)
        {
            var codeValue = LanguageCode(value);
            if (codeValue is null)
            {
                issues.Note(
                    $"The language code \"{value}\" is not an ISO 639-1 two-letter code, which DCAT-US "
                    + "requires, so it was omitted.",
                    Dct + "language", null);
                continue;
            }

            // Only strings are ever added to this array, so GetValue<string> on each existing
            // entry succeeds.
            if (!languages.Any(existing => existing!.GetValue<string>() == codeValue))
                languages.Add(codeValue);
        }

        if (languages.Count > 0)
            node["language"] = languages;

        // Only the start of the issued period is used. Set leaves issued out when DateString
        // returns null.
        Set(node, "issued", DateString(dataset.Issued?.StartDate, "release date", issues));

        // The recommendation fires only when there is no modification period at all. A period with
        // no start date writes nothing and raises no issue.
        if (dataset.Modified is not null)
            Set(node, "modified", DateString(dataset.Modified.StartDate, "modification date", issues));
        else
            issues.Recommended(
                "DCAT-US recommends a modification date.",
                Dct + "modified", null);

        // Creation date follows the issued pattern, with no issue when it is absent.
        Set(node, "created", DateString(dataset.Created?.StartDate, "creation date", issues));

        // The inventoried date comes only from the options, formatted invariantly, for example
        // "2024-01-31".
        if (this.options.InventoriedDate is { } inventoried)
            node["inventoried"] = inventoried.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        else
            issues.Recommended(
                "DCAT-US recommends the date the dataset was inventoried for the agency's data.json; "
                + "set the inventoried date option.",
                null, nameof(DcatExportOptions.InventoriedDate));

        // The label in the note is the term's own label, not the notation looked up by Frequency.
        if (dataset.Frequency is not null)
        {
            var frequency = Frequency(dataset.Frequency);
            if (frequency is not null)
                node["accrualPeriodicity"] = frequency;
            else
                issues.Note(
                    $"The frequency \"{dataset.Frequency.Label}\" has no term in the vocabularies "
                    + "DCAT-US allows, so it was omitted.",
                    Dct + "accrualPeriodicity", null);
        }

        // Set omits a blank version.
        Set(node, "version", dataset.Version);

        // Each standard becomes a Standard node. StandardNode gives it an @id only when it is a
        // URL.
        if (dataset.ConformsTo.Count > 0)
            node["conformsTo"] = new JsonArray([.. dataset.ConformsTo.Select(standard => StandardNode(standard))]);

        // A single date that is not a range is written as both start and end. For example, a
        // coverage of 2020 gives startDate "2020" and endDate "2020". A range with only an end
        // keeps only endDate.
        var temporals = new JsonArray();
        foreach (var coverage in dataset.TemporalCoverage)
        {
            var start = DateString(coverage.StartDate, "temporal coverage", issues);
            var end = coverage.IsRange
                ? DateString(coverage.EndDate, "temporal coverage", issues)
                : start;

            // A coverage whose dates both produce nothing is skipped, so it does not count toward
            // the temporal recommendation.
            if (start is null && end is null)
                continue;

            var period = new JsonObject { ["@type"] = "PeriodOfTime" };
            Set(period, "startDate", start);
            Set(period, "endDate", end);
            temporals.Add(period);
        }

        if (temporals.Count > 0)
            node["temporal"] = temporals;
        else
            issues.Recommended(
                "DCAT-US recommends a temporal coverage.",
                Dct + "temporal", null);

        // Named places and geometric extents share one spatial array. Place names are deduplicated
        // case-sensitively and written as label-only Locations.
        var spatial = new JsonArray();
        foreach (var place in dataset.GeographicCoverage.Values.Where(place => !string.IsNullOrWhiteSpace(place)).Distinct())
            spatial.Add(new JsonObject { ["@type"] = "Location", ["prefLabel"] = place });

        foreach (var geometry in dataset.SpatialExtent.Select(GeoSummary.From))
            spatial.Add(Location(geometry));

        if (spatial.Count > 0)
            node["spatial"] = spatial;
        else
            issues.Recommended(
                "DCAT-US recommends a geographic coverage.",
                Dct + "spatial", null);

        // The landing page is the resolved dataset URL, so it is the option or the record's own
        // page, titled by the dataset title or "Landing page".
        if (datasetUrl is not null)
            node["landingPage"] = new JsonObject
            {
                ["@id"] = datasetUrl,
                ["@type"] = "Document",
                ["title"] = title ?? "Landing page",
                ["accessURL"] = datasetUrl,
            };
        else
            issues.Recommended(
                "DCAT-US recommends a landing page; set the dataset URL.",
                "http://www.w3.org/ns/dcat#landingPage", nameof(DcatExportOptions.DatasetUrl));

        // A data dictionary is the natural thing to point describedBy at. The schema allows
        // a null, so a project with no dictionary says that rather than omitting the property.
        var dictionary = ValidIri(
            ExportFormatting.NullIfEmpty(this.options.DataDictionaryUrl),
            nameof(DcatExportOptions.DataDictionaryUrl),
            issues);

        // An invalid dictionary URL has already been noted by ValidIri and is treated like no
        // dictionary, which writes describedBy as null.
        if (dictionary is not null)
        {
            var describedBy = new JsonObject
            {
                ["@id"] = dictionary,
                ["@type"] = "Distribution",
                ["title"] = "Data dictionary",
                ["accessURL"] = dictionary,
            };

            // The media type is read from the URL path, so a query string such as "?v=2" does not
            // hide the file extension. A value that does not parse as an absolute URI is used
            // whole.
            var dictionaryPath = Uri.TryCreate(dictionary, UriKind.Absolute, out var dictionaryUri)
                ? dictionaryUri.AbsolutePath
                : dictionary;

            Set(describedBy, "mediaType", ExportMediaTypes.FromFileName(dictionaryPath));
            node["describedBy"] = describedBy;
        }
        else
        {
            node["describedBy"] = null;
            issues.Recommended(
                "DCAT-US recommends a data dictionary (describedBy); set the data dictionary URL option.",
                null, nameof(DcatExportOptions.DataDictionaryUrl));
        }

        // AccessRight maps a European Commission term to its DCAT-US label, or else passes the
        // term's own label through.
        if (dataset.AccessRights is not null)
            node["accessRights"] = AccessRight(dataset.AccessRights);

        // The trimmed licence is repeated on every distribution below.
        if (dataset.License is not null)
            node["license"] = dataset.License.Trim();
        else
            issues.Recommended(
                "DCAT-US recommends a licence.",
                Dct + "license", null);

        // The rights statement and the conditions of access are combined into one array of up to
        // two strings, in that order.
        var rightsParts = new List<string>();
        var rights = record.Text(dataset.Rights);
        if (rights is not null) rightsParts.Add(rights);
        var access = record.Text(dataset.ConditionsOfAccess);
        if (access is not null) rightsParts.Add(access);

        // This array stays null when both texts are missing, and the distribution loop then adds
        // no rights either.
        var rightsValue = rightsParts.Count > 0
            ? new JsonArray([.. rightsParts.Select(text => (JsonNode?)text)])
            : null;
        if (rightsValue is not null)
            node["rights"] = rightsValue;
        else
            issues.Recommended(
                "DCAT-US recommends a rights statement.",
                Dct + "rights", null);

        // CUI markings are not recorded anywhere in a project.
        node["accessRestriction"] = null;
        node["useRestriction"] = null;
        node["cuiRestriction"] = null;

        // Provenance is written as a single-item array.
        var provenance = record.Text(dataset.Provenance);
        if (provenance is not null)
            node["provenance"] = new JsonArray(provenance);

        // Related resources must resolve to a DOI or URL. Anything else gets a note and is
        // dropped.
        var relations = new JsonArray();
        foreach (var value in dataset.RelatedResources)
        {
            var relation = RelationIri(value);
            if (relation is not null)
                relations.Add(relation);
            else
                issues.Note(
                    $"\"{value}\" is neither a URL nor a DOI, and DCAT-US relations are links, so it "
                    + "was omitted.",
                    Dct + "relation", null);
        }

        if (relations.Count > 0)
            node["relation"] = relations;

        var referencedBy = new JsonArray();
        var qualified = new JsonArray();

        // DCAT-US has one unqualified inverse, dct:isReferencedBy; every other typed relation
        // is a qualifiedRelation whose role is the relation's property.
        foreach (var typed in dataset.TypedRelations)
        {
            // For a typed relation, a non-link identifier is not dropped. Instead it is written
            // trimmed as the relation value of a qualified relation.
            var related = RelationIri(typed.Identifier);

            if (typed.Property == Dct + "isReferencedBy" && related is not null)
                // One that is not a link has nowhere in this shape and falls through to the
                // qualified form; the schema's oneOf wants a link to be a link.
                referencedBy.Add(related);
            else
                qualified.Add(new JsonObject
                {
                    ["@type"] = "Relationship",
                    ["hadRole"] = typed.Property,
                    ["relation"] = related ?? typed.Identifier.Trim(),
                });
        }

        // The isReferencedBy and qualifiedRelation arrays are each written only when they have
        // entries.
        if (referencedBy.Count > 0)
            node["isReferencedBy"] = referencedBy;

        if (qualified.Count > 0)
            node["qualifiedRelation"] = qualified;

        // A funder is a qualified attribution; DCAT-US names no property for grant numbers.
        if (dataset.Funders.Count > 0)
            node["qualifiedAttribution"] = new JsonArray(
                [.. dataset.Funders.Select(funder => (JsonNode?)new JsonObject
                {
                    ["@type"] = "Attribution",
                    ["hadRole"] = "Funder",
                    ["agent"] = Agent(funder),
                })]);
        // Grant numbers are noted once as a whole, however many there are, and the issue is filed
        // under the schema.org funder property.
        if (dataset.GrantNumbers.Count > 0)
            issues.Note(
                "DCAT-US has no property for grant numbers, so they were omitted.",
                "https://schema.org/funder", null);

        var distributions = new JsonArray();
        // The loop stops at the shorter of the two lists. For example, 3 file facts and 2 data
        // files give 2 distributions, with no issue raised for the extra file.
        for (var index = 0; index < this.files.Count && index < record.DataFiles.Count; index++)
        {
            var file = this.files[index];
            var structural = record.DataFiles[index];

            // Only a single file takes the configured download URL; the dataset's landing page
            // is the fallback for the access URL either way.
            var takesOption = this.files.Count == 1;
            // With two or more files, no distribution takes the download URL, even when it is set.
            var own = takesOption ? downloadUrl : null;

            var distribution = new JsonObject
            {
                // DCAT names no file type, so each export of a different type is its own IRI.
                ["@id"] = own ?? ExportIdentifiers.Fragment(mint, takesOption ? "distribution" : "distribution-" + (index + 1)),
                ["@type"] = "Distribution",
            };

            // FormatLabel feeds both the generated title and the format property further down.
            var format = ExportMediaTypes.FormatLabel(file.FileName);
            // A frame label that differs from the dataset title is used as is. Otherwise the title
            // is built from the format, for example "CSV distribution of Survey", or "Data
            // distribution of Survey" when no format label is found. With no dataset title, the
            // file name is used.
            if (structural.FrameLabel.Count > 0 && record.Text(structural.FrameLabel) != title)
                distribution["title"] = record.Text(structural.FrameLabel);
            else if (title is not null)
                distribution["title"] = (format ?? "Data") + " distribution of " + title;
            else
                Set(distribution, "title", file.FileName);

            Set(distribution, "description", record.Text(structural.FrameDescription));

            // The access URL is the download URL when this distribution took it, and otherwise the
            // dataset URL. The issue raised when neither exists repeats for each distribution.
            var access2 = own ?? datasetUrl;
            if (access2 is not null)
                distribution["accessURL"] = access2;
            else
                issues.Recommended(
                    "DCAT-US recommends an access URL on the distribution; set the dataset URL or the "
                    + "download URL.",
                    "http://www.w3.org/ns/dcat#landingPage", nameof(DcatExportOptions.DatasetUrl));

            // downloadURL is set only when the download URL applies, that is, a single file with
            // the option set.
            Set(distribution, "downloadURL", own);

            // A media type outside the IANA registry is withheld with a note, while format still
            // carries the file type.
            var mediaType = ExportMediaTypes.FromFileName(file.FileName);
            if (ExportMediaTypes.IsIanaRegistered(mediaType))
                distribution["mediaType"] = mediaType;
            else if (mediaType is not null)
                issues.Note(
                    $"The media type {mediaType} is not registered with IANA, so mediaType was "
                    + "withheld and format carries the file type.",
                    "http://www.w3.org/ns/dcat#mediaType", null);

            Set(distribution, "format", format);

            // The byte size is written as an invariant-culture string, for example "1048576".
            if (file.Size is not null)
                distribution["byteSize"] = file.Size.Value.ToString(CultureInfo.InvariantCulture);

            // The hash is lowercased so that uppercase and lowercase input give the same checksum
            // value.
            if (file.Sha256 is not null)
                distribution["checksum"] = new JsonObject
                {
                    ["@type"] = "Checksum",
                    ["algorithm"] = "SHA-256",
                    ["checksumValue"] = file.Sha256.ToLowerInvariant(),
                };

            if (dataset.License is not null)
                distribution["license"] = dataset.License.Trim();

            if (rightsValue is not null)
                // A node has a single parent, so each distribution takes its own copy.
                distribution["rights"] = rightsValue.DeepClone();

            // DateString runs again for each distribution, so a modification time without an
            // offset adds one note per distribution on top of the dataset's own.
            if (dataset.Modified is not null)
                Set(distribution, "modified", DateString(dataset.Modified.StartDate, "modification date", issues));

            // These are written as explicit nulls, as on the dataset node.
            distribution["accessRestriction"] = null;
            distribution["useRestriction"] = null;
            distribution["cuiRestriction"] = null;

            distributions.Add(distribution);
        }

        if (distributions.Count > 0)
            node["distribution"] = distributions;

        // Only the first series is used. Its membership node wraps the dataset instead of the
        // catalogue listing the dataset directly.
        if (dataset.Series.Count > 0)
        {
            var series = dataset.Series[0];
            if (dataset.Series.Count > 1)
                issues.Note(
                    $"DCAT-US nests a dataset in one series; the other {dataset.Series.Count - 1} series "
                    + "were omitted.",
                    "http://www.w3.org/ns/dcat#inSeries", null);

            // The series identifier matters only when it reads as a DOI.
            var seriesDoi = ExportIdentifiers.ToBareDoi(series.Identifier);

            // The series IRI is the series landing page if valid, then the DOI resolver URL, then
            // a urn:uuid IRI from the series Id, so the membership node always has an @id.
            var seriesIri = ValidIri(series.LandingPage, null, issues)
                ?? (seriesDoi is not null ? "https://doi.org/" + seriesDoi
                : "urn:uuid:" + series.Id.ToString());

            var membership = new JsonObject
            {
                ["@id"] = seriesIri,
                ["@type"] = "DatasetSeries",
            };

            // A missing series title or description is reported as Required, but the series node
            // is still written.
            var seriesTitle = record.Text(series.Title);
            if (seriesTitle is not null)
                membership["title"] = seriesTitle;
            else
                issues.Required(
                    "DCAT-US requires a title on the dataset series; add one to the series.",
                    Dct + "title", null);

            var seriesDescription = record.Text(series.Description);
            if (seriesDescription is not null)
                membership["description"] = seriesDescription;
            else
                issues.Required(
                    "DCAT-US requires a description on the dataset series; add one to the series.",
                    Dct + "description", null);

            // The dataset node appears only inside the series, and the catalogue's dataset array
            // is written empty rather than omitted.
            membership["seriesMember"] = new JsonArray(node);
            catalog["dataset"] = new JsonArray();
            catalog["datasetSeries"] = new JsonArray(membership);
        }
        else
        {
            catalog["dataset"] = new JsonArray(node);
        }

        return catalog;
    }

    /// <summary>
    /// The frequency a <c>dct:accrualPeriodicity</c> may carry: a term from the European
    /// Commission vocabulary mapped to its DCAT-US equivalent, a term already in the
    /// permissible code list, or an ISO 8601 repeating interval.
    /// </summary>
    public static string? Frequency(TermRecord term)
    {
        // A term belongs to the European Commission vocabulary by its scheme IRI or by a URI under
        // it. With no notation, the notation is the URI's last part. For example,
        // ".../frequency/MONTHLY_2" gives "MONTHLY_2" and then "semimonthly".
        var uriInVocabulary = term.Uri?.StartsWith(EuFrequency + "/", StringComparison.Ordinal) == true;
        var fromVocabulary = term.SchemeUri == EuFrequency || uriInVocabulary;

        var notation = term.Notation
            ?? (uriInVocabulary ? term.Uri![(EuFrequency.Length + 1)..] : null);

        // Only vocabulary terms are looked up, and the lookup ignores case. A term "ANNUAL"
        // outside the vocabulary falls through and fails the case-sensitive list check, giving
        // null.
        if (fromVocabulary && notation is not null && Frequencies.TryGetValue(notation, out var mapped))
            return mapped;

        // The notation is tried before the label, and each is trimmed. An exact entry from the
        // code list such as "monthly", or any ISO 8601 repeating interval starting "R/P", is
        // returned as written. "Monthly" is not accepted.
        foreach (var candidate in new[] { term.Notation, term.Label })
        {
            var value = candidate?.Trim();
            if (value is not null && (FrequencyTerms.Contains(value) || value.StartsWith("R/P", StringComparison.Ordinal)))
                return value;
        }

        return null;
    }

    /// <summary>
    /// The ISO 639-1 two-letter code for a language, since DCAT-US pins the
    /// <c>dct:language</c> format. A region or script subtag is dropped; a code that is not
    /// two letters gives null.
    /// </summary>
    public static string? LanguageCode(string? code)
    {
        // Null and blank input give null without any issue. Build reports the rejected codes
        // itself.
        if (string.IsNullOrWhiteSpace(code))
            return null;

        var value = code.Trim();

        // Everything from the first hyphen or underscore onward is dropped, for example "pt_BR" to
        // "pt". A leading separator is not cut, so "-en" remains three characters and fails.
        var hyphen = value.IndexOfAny(['-', '_']);
        if (hyphen > 0)
            value = value[..hyphen];

        // "eng" fails because it is three letters. "EN" passes and is lowercased to "en".
        if (value.Length != 2 || !value.All(char.IsAsciiLetter))
            return null;

        return value.ToLowerInvariant();
    }

    /// <summary>
    /// Format a partial datetime the way XML Schema's <c>xsd:date</c> and
    /// <c>xsd:dateTime</c> spell it.
    /// </summary>
    public static string? DateString(PartialDateTime? value, string what, ExportIssueCollector issues)
    {
        if (value is null)
            return null;

        // The year is padded to four digits, for example 987 becomes "0987". Month and day are
        // added only when present, giving "2021", "2021-03" or "2021-03-04".
        var text = value.Year.ToString("D4", CultureInfo.InvariantCulture);

        if (value.Month is not null)
            text += "-" + value.Month.Value.ToString("D2", CultureInfo.InvariantCulture);

        if (value.Day is not null)
            text += "-" + value.Day.Value.ToString("D2", CultureInfo.InvariantCulture);

        // A time is written only when the day, hour and minute are all known. Otherwise the date
        // alone is returned and no issue is raised.
        if (value.Hour is not null && value.Minute is not null && value.Day is not null)
        {
            // DCAT-US needs the offset on a time, so a time without one is dropped and the
            // value is written as a date alone.
            if (string.IsNullOrEmpty(value.TimeZone))
            {
                // The note names the caller's description of the value, for example "release
                // date", which shows which property lost its time.
                issues.Note(
                    $"The {what} {value} carries a time without a UTC offset, which DCAT-US dates need, "
                    + "so only the date was written.",
                    null, null);
                return text;
            }

            // Missing seconds become "00", so 14:05 is written as "14:05:00".
            var time = value.Hour.Value.ToString("D2", CultureInfo.InvariantCulture) + ":"
                + value.Minute.Value.ToString("D2", CultureInfo.InvariantCulture) + ":"
                + (value.Second ?? 0).ToString("D2", CultureInfo.InvariantCulture);

            // Fractional seconds are added only after known seconds, as the digits stored after
            // the point.
            if (value.Second is not null && !string.IsNullOrEmpty(value.FractionalSeconds))
                time += "." + value.FractionalSeconds;

            // The stored zone text is appended as is. For example, with "Z" the result is
            // "2021-03-04T14:05:00Z".
            return text + "T" + time + value.TimeZone;
        }

        return text;
    }

    private static string AccessRight(TermRecord term)
    {
        // This works like Frequency: the vocabulary is identified by scheme or URI prefix, and the
        // notation falls back to the URI's last part. For example, ".../access-right/NON_PUBLIC"
        // gives "Non-public".
        var uriInVocabulary = term.Uri?.StartsWith(EuAccessRight + "/", StringComparison.Ordinal) == true;
        var fromVocabulary = term.SchemeUri == EuAccessRight || uriInVocabulary;

        var notation = term.Notation
            ?? (uriInVocabulary ? term.Uri![(EuAccessRight.Length + 1)..] : null);

        // A term outside the vocabulary, or with an unknown notation, falls back to its own label.
        if (fromVocabulary && notation is not null && AccessRights.TryGetValue(notation, out var mapped))
            return mapped;

        return term.Label;
    }

    private static JsonObject Agent(AgentRecord agent)
    {
        var value = new JsonObject();

        // The @id is written only for a valid IRI and trimmed. Without one, the agent is
        // identified by name alone.
        var iri = agent.Iri;
        if (RdfGraph.IsValidIri(iri))
            value["@id"] = iri.Trim();

        value["@type"] = "Agent";
        value["name"] = agent.Name;

        return value;
    }

    private static JsonObject Organization(AgentRecord agent)
    {
        var value = new JsonObject();

        // This is the same as Agent except for the @type, and it is used only for the dataset's
        // publisher.
        var iri = agent.Iri;
        if (RdfGraph.IsValidIri(iri))
            value["@id"] = iri.Trim();

        value["@type"] = "Organization";
        value["name"] = agent.Name;

        return value;
    }

    private static void SetConcepts(
        JsonObject target, string property, IEnumerable<TermRecord> terms, string? language)
    {
        // Concept never returns null. An empty input leaves the property out instead of writing an
        // empty array.
        var array = new JsonArray([.. terms.Select(term => (JsonNode?)Concept(term, language)!)]);
        if (array.Count > 0)
            target[property] = array;
    }

    private static JsonObject Concept(TermRecord term, string? language)
    {
        var value = new JsonObject();

        // A concept without a valid IRI is still written, with a label and no @id.
        if (RdfGraph.IsValidIri(term.Uri))
            value["@id"] = term.Uri!.Trim();

        value["@type"] = "Concept";
        // The label in the record's language is preferred, then the first available label, then
        // the term's plain label.
        value["prefLabel"] = term.Labels.SelectLanguageOrFirst(language) ?? term.Label;

        if (term.Notation is not null)
            value["notation"] = new JsonArray((JsonNode?)term.Notation);

        // The concept links its scheme only when the scheme has a title, since Scheme returns null
        // otherwise.
        var scheme = Scheme(term);
        if (scheme is not null)
            value["inScheme"] = scheme;

        return value;
    }

    private static JsonObject? Scheme(TermRecord term)
    {
        // A title is the minimum for a scheme, while a scheme IRI is optional and is written only
        // when valid.
        if (term.SchemeTitle is null)
            return null;

        var value = new JsonObject();

        if (RdfGraph.IsValidIri(term.SchemeUri))
            value["@id"] = term.SchemeUri!.Trim();

        value["@type"] = "ConceptScheme";
        value["title"] = term.SchemeTitle;
        Set(value, "version", term.SchemeVersion);

        return value;
    }

    private static JsonObject StandardNode(string standard)
    {
        var value = new JsonObject();

        // A standard is linked by @id only when it is a URL and a valid IRI, while its trimmed
        // text is always the identifier.
        if (ExportIdentifiers.IsUrl(standard) && RdfGraph.IsValidIri(standard))
            value["@id"] = standard.Trim();

        value["@type"] = "Standard";
        value["identifier"] = standard.Trim();

        return value;
    }

    private static JsonObject Location(GeoSummary geo)
    {
        var value = new JsonObject();

        // A location without a valid IRI keeps only its label and shapes.
        if (RdfGraph.IsValidIri(geo.Iri))
            value["@id"] = geo.Iri!.Trim();

        value["@type"] = "Location";
        // Existing comment describes bbox. A point takes precedence for centroid; otherwise a
        // polygon needs more than two vertices before it is written as geometry.
        Set(value, "prefLabel", geo.Name);

        // The bounding box is written as a GeoJSON polygon with a single ring; the point or
        // the shape itself is written as WKT.
        if (geo.Box is { } box)
            value["bbox"] = new JsonObject
            {
                ["type"] = "Polygon",
                ["coordinates"] = new JsonArray(new JsonArray(
                [
                    Position(box.West, box.South),
                    Position(box.East, box.South),
                    Position(box.East, box.North),
                    Position(box.West, box.North),
                    Position(box.West, box.South),
                ])),
            };

        // When there is a point, the polygon is not written, even if one exists. A polygon of two
        // vertices or fewer adds nothing beyond the label and box.
        if (geo.Point is { } point)
            value["centroid"] = geo.ToWkt();
        else if (geo.Polygon.Count > 2)
            value["geometry"] = geo.ToWkt();

        return value;
    }

    /// <summary>
    /// Longitude comes first, following GeoJSON's coordinate order. The bounding box ring above
    /// starts and ends at the south-west corner, which closes it.
    /// </summary>
    private static JsonArray Position(double longitude, double latitude) =>
        new(longitude, latitude);

    private static string Normalize(string identifier)
    {
        // A DOI is rewritten into its resolver URL, so identifiers compare equal to doiUrl in
        // Build. Anything else is only trimmed.
        var doi = ExportIdentifiers.ToBareDoi(identifier);
        return doi is null ? identifier.Trim() : "https://doi.org/" + doi;
    }

    /// <summary>
    /// A related resource as an IRI. DCAT-US relations and inverse relations are links, so
    /// an identifier that is neither a URL nor a DOI has nowhere in that position.
    /// </summary>
    private static string? RelationIri(string value)
    {
        // A DOI is checked first, so it becomes a resolver URL even when it is not a URL itself.
        // Otherwise the value must be both a URL and a valid IRI.
        var doi = ExportIdentifiers.ToBareDoi(value);
        if (doi is not null)
            return "https://doi.org/" + doi;

        return ExportIdentifiers.IsUrl(value) && RdfGraph.IsValidIri(value)
            ? value.Trim()
            : null;
    }

    private static string? ValidIri(string? value, string? optionName, ExportIssueCollector issues)
    {
        // A null value is passed through without an issue, which lets callers chain fallbacks with
        // ??.
        if (value is null)
            return null;

        // A valid value is returned trimmed. An invalid one is noted, with the option name when it
        // came from the options, and then discarded.
        if (RdfGraph.IsValidIri(value))
            return value.Trim();

        issues.Note($"\"{value}\" is not a valid IRI and was ignored.", null, optionName);
        return null;
    }

    /// <summary>Set a property only when the value has something in it.</summary>
    private static void Set(JsonObject target, string property, string? value)
    {
        // Blank values are skipped, so an optional property is left out rather than written as an
        // empty string.
        if (!string.IsNullOrWhiteSpace(value))
            target[property] = value;
    }

    /// <summary>
    /// The European Commission frequency vocabulary keyed by notation, mapped to the DCAT-US
    /// term or to an ISO 8601 repeating interval.
    /// </summary>
    private static readonly Dictionary<string, string> Frequencies = new(StringComparer.OrdinalIgnoreCase)
    {
        ["ANNUAL"] = "annual",
        ["ANNUAL_2"] = "semiannual",
        ["ANNUAL_3"] = "threeTimesAYear",
        ["BIENNIAL"] = "biennial",
        ["TRIENNIAL"] = "triennial",
        ["BIMONTHLY"] = "bimonthly",
        ["BIWEEKLY"] = "biweekly",
        ["MONTHLY"] = "monthly",
        ["MONTHLY_2"] = "semimonthly",
        ["MONTHLY_3"] = "threeTimesAMonth",
        ["WEEKLY"] = "weekly",
        ["WEEKLY_2"] = "semiweekly",
        ["WEEKLY_3"] = "threeTimesAWeek",
        ["DAILY"] = "daily",
        ["QUARTERLY"] = "quarterly",
        ["CONT"] = "continuous",
        ["UPDATE_CONT"] = "continual",
        ["IRREG"] = "irregular",
        ["AS_NEEDED"] = "asNeeded",
        ["UNKNOWN"] = "unknown",
        ["NOT_PLANNED"] = "notPlanned",
        ["NEVER"] = "notPlanned",
        ["QUADRENNIAL"] = "R/P4Y",
        ["QUINQUENNIAL"] = "R/P5Y",
        ["SEXENNIAL"] = "R/P6Y",
        ["DECENNIAL"] = "R/P10Y",
        ["BIDECENNIAL"] = "R/P20Y",
        ["TRIDECENNIAL"] = "R/P30Y",
        ["DAILY_2"] = "R/PT12H",
        ["12HRS"] = "R/PT12H",
        ["HOURLY"] = "R/PT1H",
        ["BIHOURLY"] = "R/PT2H",
        ["TRIHOURLY"] = "R/PT3H",
        ["30MIN"] = "R/PT30M",
        ["15MIN"] = "R/PT15M",
        ["10MIN"] = "R/PT10M",
        ["5MIN"] = "R/PT5M",
        ["1MIN"] = "R/PT1M",
    };

    /// <summary>The terms already in the permissible frequency code list.</summary>
    private static readonly HashSet<string> FrequencyTerms = new(StringComparer.Ordinal)
    {
        "continual", "daily", "weekly", "fortnightly", "monthly", "quarterly", "biannually",
        "annually", "asNeeded", "irregular", "notPlanned", "unknown", "continuous",
        "biweekly", "semiannual", "annual", "triennial", "biennial",
        "threeTimesAYear", "bimonthly", "semimonthly", "threeTimesAMonth",
        "semiweekly", "threeTimesAWeek",
    };

    /// <summary>
    /// Keys are matched without regard to case, and only for terms the vocabulary check in
    /// AccessRight accepts.
    /// </summary>
    private static readonly Dictionary<string, string> AccessRights = new(StringComparer.OrdinalIgnoreCase)
    {
        ["PUBLIC"] = "Public",
        ["RESTRICTED"] = "Restricted",
        ["NON_PUBLIC"] = "Non-public",
    };

    /// <summary>
    /// The email must have at least one local character, an @, and a domain with a dot that has
    /// characters on both sides. For example, "name@host" fails. The ECMAScript option limits \w to
    /// ASCII letters, digits and underscore.
    /// </summary>
    private static readonly Regex EmailPattern = new(
        @"^[\w~!$&'()*+,;=:.-]+@[\w.-]+\.[\w.-]+$",
        RegexOptions.CultureInvariant | RegexOptions.ECMAScript);
}
