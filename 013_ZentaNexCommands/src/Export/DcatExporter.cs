/*
 * Builds a DCAT description of a dataset and its member records. For DCAT, DCAT-AP and
 * HealthDCAT-AP it writes an RDF graph, serialised to Turtle or JSON-LD; for DCAT-US a separate
 * writer builds a JSON catalogue instead. Build turns the data-frame context into an export
 * record, and BuildGraph then writes the catalogue, catalogue record, dataset, distributions,
 * series, funders and relations into one graph. It hands the health profile's extra statements to
 * a health writer, and gives each member record to a child exporter whose graph is merged in.
 * Every step reports gaps and refused values to one shared issue collector, and agents are cached
 * by id for the graph being written.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;
using GeoJSON.Text.Feature;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes a dataset as a DCAT catalogue: the dataset, every data file as a distribution, its series,
/// funders and related resources, and each member record as a dataset of its own in the same catalogue.
///
/// <para>Standard DCAT, DCAT-AP and HealthDCAT-AP are written as an RDF graph, in Turtle or JSON-LD;
/// DCAT-US is written as a data.json catalogue. The application profiles add what they require and
/// report what is missing as issues.</para>
///
/// <para>IRIs are written only when they are valid IRIs. Where an option asked for an IRI that is not
/// valid, the value is ignored and the option is named in the issue.</para>
/// </summary>
public sealed class DcatExporter : IMetadataExporter
{
    /// <summary>
    /// The export settings: the profile and format choose the branch Build takes, and each optional
    /// IRI here passes through ValidIri before it is used.
    /// </summary>
    private readonly DcatExportOptions _options;
    /// <summary>
    /// The source the export record is built from; its Members list runs parallel to the record's
    /// Members and supplies the context for each child exporter.
    /// </summary>
    private readonly DataFrameContext _context;
    /// <summary>
    /// Describes each data file (name, size, checksum); the same cache is handed to child
    /// exporters, so members share it.
    /// </summary>
    private readonly ExportFileFactsCache _coverage;
    /// <summary>
    /// Maps an agent's id to the term already written for it, so an agent that is publisher,
    /// creator and funder becomes one node referenced three times; BuildGraph clears it because its
    /// terms belong to the graph they were written into.
    /// </summary>
    private readonly Dictionary<Guid, RdfTerm> _agentTerms = new();

    /// <summary>
    /// Namespace IRIs: predicates and classes are formed by concatenation, such as Dct + "title",
    /// and the graph's prefixes at the top of BuildGraph are declared from these same constants.
    /// </summary>
    private const string Dct = "http://purl.org/dc/terms/";
    private const string Dcat = "http://www.w3.org/ns/dcat#";
    private const string Foaf = "http://xmlns.com/foaf/0.1/";
    private const string Spdx = "http://spdx.org/rdf/terms#";
    private const string Xsd = "http://www.w3.org/2001/XMLSchema#";
    private const string Vcard = "http://www.w3.org/2006/vcard/ns#";
    private const string Skos = "http://www.w3.org/2004/02/skos/core#";
    private const string Rdfs = "http://www.w3.org/2000/01/rdf-schema#";
    private const string Owl = "http://www.w3.org/2002/07/owl#";
    private const string Locn = "http://www.w3.org/ns/locn#";
    private const string Geo = "http://www.opengis.net/ont/geosparql#";
    private const string Prov = "http://www.w3.org/ns/prov#";
    private const string Adms = "http://www.w3.org/ns/adms#";
    /// <summary>
    /// Declared as a graph prefix only under the EU profiles, the only case in which the
    /// distribution's availability predicate is written.
    /// </summary>
    private const string DcatAp = "http://data.europa.eu/r5r/";
    /// <summary>
    /// The base of the EU authority tables; the file-type, language and data-theme IRIs are formed
    /// by appending the table name and then the code.
    /// </summary>
    private const string EuAuthority = "http://publications.europa.eu/resource/authority/";
    private const string EuFileType = EuAuthority + "file-type/";
    private const string EuLanguage = EuAuthority + "language/";
    /// <summary>
    /// A registered media type is appended to this base to form the dcat:mediaType IRI.
    /// </summary>
    private const string IanaMediaType = "https://www.iana.org/assignments/media-types/";

    /// <summary>
    /// BuildGraph adds this scheme as a theme taxonomy under the EU profiles, and DCAT-AP checks
    /// the themes against it.
    /// </summary>
    public const string EuDataTheme = EuAuthority + "data-theme";
    /// <summary>
    /// Written as the dct:conformsTo of the catalogue record under DCAT-AP; HealthDCAT-AP writes
    /// its own release IRI instead.
    /// </summary>
    public const string DcatApProfile = "https://semiceu.github.io/DCAT-AP/releases/3.0.1";

    /// <summary>
    /// The EU languages table's codes differ from the ISO 639-1 codes a survey records in two ways:
    /// three-letter codes (an Afrikaans survey records "af", the table has afr) and bibliographic
    /// three-letter codes ("dut"/"nld", "ger"/"deu", "fre"/"fra", "ice"/"isl"). A code the table does
    /// not list is refused rather than minted.
    /// </summary>
    private static readonly Dictionary<string, string> EuLanguageCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["aa"] = "AAR", ["ab"] = "ABK", ["ae"] = "AVE", ["af"] = "AFR", ["ak"] = "AKA", ["am"] = "AMH",
        ["an"] = "ARG", ["ar"] = "ARA", ["as"] = "ASM", ["av"] = "AVA", ["ay"] = "AYM", ["az"] = "AZE",
        ["ba"] = "BAK", ["be"] = "BEL", ["bg"] = "BUL", ["bi"] = "BIS", ["bm"] = "BAM", ["bn"] = "BEN",
        ["bo"] = "BOD", ["br"] = "BRE", ["bs"] = "BOS", ["ca"] = "CAT", ["ce"] = "CHE", ["ch"] = "CHA",
        ["co"] = "COS", ["cr"] = "CRE", ["cs"] = "CES", ["cu"] = "CHU", ["cv"] = "CHV", ["cy"] = "CYM",
        ["da"] = "DAN", ["de"] = "DEU", ["dv"] = "DIV", ["dz"] = "DZO", ["ee"] = "EWE", ["el"] = "ELL",
        ["en"] = "ENG", ["eo"] = "EPO", ["es"] = "SPA", ["et"] = "EST", ["eu"] = "EUS", ["fa"] = "FAS",
        ["ff"] = "FUL", ["fi"] = "FIN", ["fj"] = "FIJ", ["fo"] = "FAO", ["fr"] = "FRA", ["fy"] = "FRY",
        ["ga"] = "GLE", ["gd"] = "GLA", ["gl"] = "GLG", ["gn"] = "GRN", ["gu"] = "GUJ", ["gv"] = "GLV",
        ["ha"] = "HAU", ["he"] = "HEB", ["hi"] = "HIN", ["ho"] = "HMO", ["hr"] = "HRV", ["ht"] = "HAT",
        ["hu"] = "HUN", ["hy"] = "HYE", ["hz"] = "HER", ["ia"] = "INA", ["id"] = "IND", ["ie"] = "ILE",
        ["ig"] = "IBO", ["ii"] = "III", ["ik"] = "IPK", ["io"] = "IDO", ["is"] = "ISL", ["it"] = "ITA",
        ["iu"] = "IKU", ["ja"] = "JPN", ["jv"] = "JAV", ["ka"] = "KAT", ["kg"] = "KON", ["ki"] = "KIK",
        ["kj"] = "KUA", ["kk"] = "KAZ", ["kl"] = "KAL", ["km"] = "KHM", ["kn"] = "KAN", ["ko"] = "KOR",
        ["kr"] = "KAU", ["ks"] = "KAS", ["ku"] = "KUR", ["kv"] = "KOM", ["kw"] = "COR", ["ky"] = "KIR",
        ["la"] = "LAT", ["lb"] = "LTZ", ["lg"] = "LUG", ["li"] = "LIM", ["ln"] = "LIN", ["lo"] = "LAO",
        ["lt"] = "LIT", ["lu"] = "LUB", ["lv"] = "LAV", ["mg"] = "MLG", ["mh"] = "MAH", ["mi"] = "MRI",
        ["mk"] = "MKD", ["ml"] = "MAL", ["mn"] = "MON", ["mr"] = "MAR", ["ms"] = "MSA", ["mt"] = "MLT",
        ["my"] = "MYA", ["na"] = "NAU", ["nb"] = "NOB", ["nd"] = "NDE", ["ne"] = "NEP", ["ng"] = "NDO",
        ["nl"] = "NLD", ["nn"] = "NNO", ["no"] = "NOR", ["nr"] = "NBL", ["nv"] = "NAV", ["ny"] = "NYA",
        ["oc"] = "OCI", ["oj"] = "OJI", ["om"] = "ORM", ["or"] = "ORI", ["os"] = "OSS", ["pa"] = "PAN",
        ["pi"] = "PLI", ["pl"] = "POL", ["ps"] = "PUS", ["pt"] = "POR", ["qu"] = "QUE", ["rm"] = "ROH",
        ["rn"] = "RUN", ["ro"] = "RON", ["ru"] = "RUS", ["rw"] = "KIN", ["sa"] = "SAN", ["sc"] = "SRD",
        ["sd"] = "SND", ["se"] = "SME", ["sg"] = "SAG", ["si"] = "SIN", ["sk"] = "SLK", ["sl"] = "SLV",
        ["sm"] = "SMO", ["sn"] = "SNA", ["so"] = "SOM", ["sq"] = "SQI", ["sr"] = "SRP", ["ss"] = "SSW",
        ["st"] = "SOT", ["su"] = "SUN", ["sv"] = "SWE", ["sw"] = "SWA", ["ta"] = "TAM", ["te"] = "TEL",
        ["tg"] = "TGK", ["th"] = "THA", ["ti"] = "TIR", ["tk"] = "TUK", ["tl"] = "TGL", ["tn"] = "TSN",
        ["to"] = "TON", ["tr"] = "TUR", ["ts"] = "TSO", ["tt"] = "TAT", ["tw"] = "TWI", ["ty"] = "TAH",
        ["ug"] = "UIG", ["uk"] = "UKR", ["ur"] = "URD", ["uz"] = "UZB", ["ve"] = "VEN", ["vi"] = "VIE",
        ["vo"] = "VOL", ["wa"] = "WLN", ["wo"] = "WOL", ["xh"] = "XHO", ["yi"] = "YID", ["yo"] = "YOR",
        ["za"] = "ZHA", ["zh"] = "ZHO", ["zu"] = "ZUL"
    };

    /// <summary>
    /// Bibliographic three-letter forms mapped to the table's code. They are consulted only after
    /// the two-letter table misses, so "ger" resolves to DEU here.
    /// </summary>
    private static readonly Dictionary<string, string> BibliographicCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        ["alb"] = "SQI", ["arm"] = "HYE", ["baq"] = "EUS", ["bur"] = "MYA", ["chi"] = "ZHO", ["cze"] = "CES",
        ["dut"] = "NLD", ["fre"] = "FRA", ["geo"] = "KAT", ["ger"] = "DEU", ["gre"] = "ELL", ["ice"] = "ISL",
        ["mac"] = "MKD", ["mao"] = "MRI", ["may"] = "MSA", ["per"] = "FAS", ["rum"] = "RON", ["slo"] = "SLK",
        ["tib"] = "BOD", ["wel"] = "CYM"
    };

    /// <summary>
    /// The table's own three-letter codes, gathered from the values above. The comparer is ordinal,
    /// so EuLanguageIri upper-cases a code before it looks here; that is how "deu" is accepted as
    /// DEU.
    /// </summary>
    private static readonly HashSet<string> EuLanguageLocalNames =
        new(EuLanguageCodes.Values, StringComparer.Ordinal);

    /// <summary>
    /// A relation the record states from the dataset to another resource, where the other resource's
    /// side has a property of its own, is written as that inverse property on the other resource,
    /// pointing at the dataset.
    /// </summary>
    private static readonly Dictionary<string, string> ForwardRelations = new(StringComparer.Ordinal)
    {
        ["http://purl.org/dc/terms/isPartOf"] = "http://purl.org/dc/terms/hasPart",
        ["http://purl.org/dc/terms/references"] = "http://purl.org/dc/terms/isReferencedBy",
        ["http://purl.org/dc/terms/isReplacedBy"] = "http://purl.org/dc/terms/replaces",
        ["http://purl.org/dc/terms/isVersionOf"] = "http://www.w3.org/ns/dcat#hasVersion"
    };

    /// <summary>The funder role in the Library of Congress relator vocabulary.</summary>
    public const string FunderRole = "http://id.loc.gov/vocabulary/relators/fnd";

    /// <summary>
    /// fileFacts can be shared between exporters; a child exporter receives its parent's cache.
    /// </summary>
    public DcatExporter(DcatExportOptions options, DataFrameContext context, ExportFileFactsCache? fileFacts = null)
    {
        _options = options;
        _context = context;
        // Without a supplied cache a fresh one is made, so its facts are shared with no other
        // exporter.
        _coverage = fileFacts ?? new ExportFileFactsCache(null);
    }

    /// <summary>
    /// Builds with no cancellation token and writes the document under the target file name from
    /// the options.
    /// </summary>
    public ExportResult Export()
    {
        ExportDocument document = Build();
        return document.Export(_options.TargetFileName);
    }

    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before and after the whole build, never while the graph or
        // JSON is being written.
        cancellationToken.ThrowIfCancellationRequested();
        // The record is built in the requested language; its Language is later used to tag
        // literals that have no language of their own.
        ExportRecord record = ExportRecordBuilder.Build(_context, _options.Language);
        var issues = new ExportIssueCollector();

        // DCAT-US takes its own path: it produces a JSON catalogue and never builds an RDF graph.
        if (_options.Profile == DcatProfile.DcatUs)
        {
            JsonObject catalog = BuildDataJson(record, issues);
            cancellationToken.ThrowIfCancellationRequested();
            return new ExportDocument(ExportJson.Text(catalog), "json", issues.Items);
        }

        RdfGraph graph = BuildGraph(record, issues);
        cancellationToken.ThrowIfCancellationRequested();
        // Any format other than Turtle is written as JSON-LD, with the "json" extension.
        if (_options.Format != RdfFormat.Turtle) return new ExportDocument(graph.ToJsonLd(), "json", issues.Items);
        return new ExportDocument(graph.ToTurtle(), "turtle", issues.Items);
    }

    /// <summary>The Data.json structure, for the exporter's tests and for callers that hold the record.</summary>
    public JsonObject BuildDataJson(ExportRecord record, ExportIssueCollector issues)
    {
        // The data-file path option names one file, so it is passed only when the record has
        // exactly one data file; with two or more, each file is described from its structure
        // alone. The distribution loop in BuildGraph keeps the same rule.
        List<DataFileFacts> facts = record.DataFiles
            .Select(structure => _coverage.Describe(record.DataFiles.Count == 1 ? _options.DataFilePath : null,
                structure))
            .ToList();

        // The facts list follows the order of record.DataFiles.
        return new DcatUsCatalogWriter(_options, facts).Build(record, issues);
    }

    /// <summary>The RDF graph for the whole catalogue, for callers that keep the model rather than text.</summary>
    public RdfGraph BuildGraph(ExportRecord record, ExportIssueCollector issues)
    {
        // A short alias for the descriptive part, which is read throughout the method.
        DescriptiveRecord d = record.Descriptive;
        // health implies ap: HealthDCAT-AP receives every DCAT-AP addition and its own on top.
        // standard is true only for plain DCAT. For example, DcatAp gives health false, ap true
        // and standard false.
        bool health = _options.Profile == DcatProfile.HealthDcatAp;
        bool ap = _options.Profile is DcatProfile.DcatAp or DcatProfile.HealthDcatAp;
        bool standard = !ap;
        // The profile name used in issue messages, so a HealthDCAT-AP export reports requirements
        // under its own name.
        string profileLabel = health ? "HealthDCAT-AP" : "DCAT-AP";
        string lang = record.Language;
        // Cleared so that a term from an earlier graph is never returned without its triples in
        // this one.
        _agentTerms.Clear();

        var graph = new RdfGraph();
        graph.Prefix("dcat", Dcat);
        graph.Prefix("dct", Dct);
        graph.Prefix("foaf", Foaf);
        graph.Prefix("vcard", Vcard);
        graph.Prefix("spdx", Spdx);
        graph.Prefix("xsd", Xsd);
        graph.Prefix("skos", Skos);
        graph.Prefix("rdfs", Rdfs);
        graph.Prefix("owl", Owl);
        graph.Prefix("locn", Locn);
        graph.Prefix("geo", Geo);
        graph.Prefix("prov", Prov);
        graph.Prefix("adms", Adms);
        if (ap) graph.Prefix("dcatap", DcatAp);

        // A Doi option overrides the record's DOI and is first reduced to its bare form; the
        // record's DOI is used as it stands.
        string? doi = _options.Doi is null ? d.Doi : ExportIdentifiers.ToBareDoi(_options.Doi);
        string? doiUrl = doi is null ? null : "https://doi.org/" + doi;
        // The DatasetUrl option wins over the record's landing page. An invalid option is noted
        // under its option name and the record's page is tried next; an invalid record page is
        // noted with no option name.
        string? landing = ValidIri(ExportFormatting.NullIfEmpty(_options.DatasetUrl), "DatasetUrl", issues)
                          ?? ValidIri(d.LandingPage, null, issues);
        // The download URL comes only from the options and is used only when there is exactly one
        // distribution.
        string? download = ValidIri(ExportFormatting.NullIfEmpty(_options.DownloadUrl), "DownloadUrl", issues);

        // The dataset's IRI is derived from the DOI, the landing page and the dataset id; the
        // member loop below recomputes each child dataset's IRI from the same three inputs.
        RdfTerm dataset = RdfTerm.Iri(ExportIdentifiers.DatasetIri(doi, landing, d.DatasetId));
        // The base for the fragment IRIs minted for the catalogue and the distributions when no
        // IRI of their own is given.
        string mint = ExportIdentifiers.MintBase(landing, d.DatasetId);

        // The catalogue is written where DCAT-AP requires it, or where a catalogue title or publisher
        // was given. HealthDCAT-AP requires no catalogue, so it is written there only on request.
        string? catalogTitle = ExportFormatting.NullIfEmpty(_options.CatalogTitle);
        string? catalogPublisherName = ExportFormatting.NullIfEmpty(_options.CatalogPublisher);
        // A valid explicit catalogue IRI is used as given; otherwise the catalogue is the
        // "catalog" fragment of the minted base. Child exporters receive this value, so their
        // catalogue statements name the same IRI.
        string catalogUrl = ValidIri(
                ExportFormatting.NullIfEmpty(_options.CatalogUrl),
                "CatalogUrl", issues)
            ?? ExportIdentifiers.Fragment(mint, "catalog");
        RdfTerm catalog = RdfTerm.Iri(catalogUrl);

        // Operator precedence reads this as (ap && !health) || title set || publisher set. Plain
        // DCAT therefore also writes a catalogue when either option is given.
        if (ap && !health || catalogTitle is not null || catalogPublisherName is not null)
        {
            // Under HealthDCAT-AP this block runs only because a title or publisher was set, so
            // the note tells the user how to write the dataset without a catalogue.
            if (health)
            {
                issues.Note(
                    $"The {profileLabel} validator treats a catalogue as a dataset and reports the dataset " +
                    "properties it lacks. Clear the catalog title and publisher to write the dataset alone.",
                    null, "CatalogTitle");
            }

            graph.AddType(catalog, Dcat + "Catalog");
            if (catalogTitle is not null)
                graph.AddLiteral(catalog, Dct + "title", catalogTitle, lang);
            else
            {
                // Without a title option, a dataset titled "Survey" gives a catalogue titled
                // "Survey catalog"; with no dataset title either, the result is "Dataset catalog".
                graph.AddLiteral(catalog, Dct + "title",
                    (record.Text(d.Title) ?? "Dataset") + " catalog", lang);
                issues.Note("The catalogue title was derived from the dataset title; set the catalog title " +
                            "option to name it.", null, "CatalogTitle");
            }

            string? catalogDescription = ExportFormatting.NullIfEmpty(_options.CatalogDescription);
            // Plain DCAT writes a catalogue description only when one was given; the EU profiles
            // write a generated sentence and report that they did.
            if (catalogDescription is not null) graph.AddLiteral(catalog, Dct + "description",
                catalogDescription, lang);
            else if (ap)
            {
                graph.AddLiteral(catalog, Dct + "description",
                    "A catalogue containing the dataset " + (record.Text(d.Title) ?? d.DatasetId.ToString()) +
                    ".", lang);
                issues.Note($"{profileLabel} requires a catalogue description; a generated sentence was " +
                            "written. Set the catalog description option to replace it.", null,
                    "CatalogDescription");
            }

            // The catalogue's publisher is either a new organisation node named by the option or,
            // failing that, the dataset publisher's own agent term, shared through the agent
            // cache.
            RdfTerm? catalogPublisher = null;
            if (catalogPublisherName is not null)
            {
                catalogPublisher = graph.NewBlank("catalogPublisher");
                graph.AddType(catalogPublisher, Foaf + "Organization");
                // DCAT-AP checks the agent as foaf:Agent specifically; Organization does not count.
                if (ap) graph.AddType(catalogPublisher, Foaf + "Agent");
                graph.AddLiteral(catalogPublisher, Foaf + "name", catalogPublisherName, lang);
            }
            else if (d.Publisher is not null) catalogPublisher = AgentTerm(graph, d.Publisher, ap);

            if (catalogPublisher is not null)
            {
                graph.Add(catalog, Dct + "publisher", catalogPublisher);
                // Under HealthDCAT-AP the publisher type is written only on a separately named
                // catalogue publisher. When the dataset's publisher doubles as the catalogue's,
                // its type is left to the health writer, as the note below says.
                if (ap && (!health || catalogPublisherName is not null))
                {
                    string? publisherType = ValidIri(
                        ExportFormatting.NullIfEmpty(_options.PublisherType), "PublisherType", issues);
                    if (publisherType is not null)
                        graph.AddIri(catalogPublisher, Dct + "type", publisherType);
                    else
                        issues.Recommended($"{profileLabel} recommends an ADMS publisher type for the " +
                                           "catalogue's publisher; choose one.", Dct + "publisher",
                            "PublisherType");
                }
                else if (health && ExportFormatting.NullIfEmpty(_options.PublisherType) is not null)
                    issues.Note("The catalog publisher type was not written, because the catalogue's " +
                                "publisher is the dataset's publisher and takes its type from the health " +
                                "publisher table. Name the catalog publisher to give it a type of its own.",
                        Dct + "publisher", "PublisherType");
            }
            else if (ap)
                issues.Required($"{profileLabel} requires a catalogue publisher; set the dataset publisher " +
                                "or the catalog publisher option.", Dct + "publisher", "CatalogPublisher");

            // The catalogue's only language is the record's. It is resolved against the EU table
            // under the EU profiles and against the Library of Congress vocabulary otherwise.
            RdfTerm? catalogLanguageTerm = LanguageTerm(lang, ap, issues);
            if (catalogLanguageTerm is not null)
                graph.Add(catalog, Dct + "language", catalogLanguageTerm);

            // The concept schemes the dataset's themes belong to, titled where the record carries the
            // scheme's title. DCAT-AP names its data theme vocabulary even where no theme of ours came
            // from it.
            List<string> taxonomies = d.Themes
                .Where(theme => theme.Uri is not null && theme.SchemeUri is not null)
                .Select(theme => theme.SchemeUri!)
                .Distinct()
                .ToList();
            // Inserted at the front, so under an EU profile the EU data-theme scheme always leads
            // the taxonomies.
            if (ap && !taxonomies.Contains(EuDataTheme)) taxonomies.Insert(0, EuDataTheme);
            foreach (string taxonomy in taxonomies)
            {
                // A scheme IRI the graph refuses gets neither the taxonomy link nor any scheme
                // triples.
                if (!graph.AddIri(catalog, Dcat + "themeTaxonomy", taxonomy)) continue;
                RdfTerm scheme = RdfTerm.Iri(taxonomy);
                graph.AddType(scheme, Skos + "ConceptScheme");
                // The scheme's title is taken from the first theme in that scheme. Only the EU
                // data-theme scheme falls back to a fixed English title.
                string? schemeTitle = d.Themes.FirstOrDefault(theme => theme.SchemeUri == taxonomy)?.SchemeTitle;
                if (schemeTitle is not null) graph.AddLiteral(scheme, Dct + "title", schemeTitle, lang);
                else if (taxonomy == EuDataTheme) graph.AddLiteral(scheme, Dct + "title", "Data theme", "en");
            }

            // An invalid homepage option is dropped with a note by ValidIri; under the EU profiles
            // the missing page is then also recommended.
            string? homepage = ValidIri(ExportFormatting.NullIfEmpty(_options.CatalogHomepage), "CatalogHomepage", issues);
            if (homepage is not null) graph.AddIri(catalog, Foaf + "homepage", homepage);
            else if (ap) issues.Recommended($"{profileLabel} recommends a catalogue home page; set the " +
                                            "catalog homepage option.", null, "CatalogHomepage");

            // A licence that is not a valid URL becomes a labelled licence document, and its note
            // names the CatalogLicense option.
            string? catalogLicense = ExportFormatting.NullIfEmpty(_options.CatalogLicense);
            if (catalogLicense is not null)
                graph.Add(catalog, Dct + "license", LicenseTerm(graph, catalogLicense, lang, "CatalogLicense", issues));
            else if (ap) issues.Recommended($"{profileLabel} recommends a licence for the catalogue's " +
                                            "own metadata; set the catalog licence option.", null,
                "CatalogLicense");

            // In a child graph, this link is the one catalogue statement that Merge keeps.
            graph.Add(catalog, Dcat + "dataset", dataset);
            if (ap)
            {
                // The catalogue record's IRI is the catalogue IRI with a "record" fragment; Merge
                // uses the same rule to find and drop a member's record.
                RdfTerm catalogRecord = RdfTerm.Iri(ExportIdentifiers.Fragment(catalogUrl, "record"));
                graph.AddType(catalogRecord, Dcat + "CatalogRecord");
                graph.Add(catalogRecord, Foaf + "primaryTopic", dataset);
                // The record's modified date falls back to the issued date. With neither, today's
                // UTC date is written so the required property exists, and the gap is still
                // reported as required.
                string? recordModified = ExportFormatting.IsoStart(d.Modified) ?? ExportFormatting.IsoStart(d.Issued);
                if (recordModified is null)
                {
                    recordModified = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    issues.Required($"{profileLabel} requires a modification date on the catalogue record; " +
                                    "set the dataset modification date.", Dct + "modified");
                }
                AddDate(graph, catalogRecord, Dct + "modified", recordModified);
                graph.AddIri(catalogRecord, Dct + "conformsTo",
                    health ? "https://data.health.europa.eu/healthdcat-ap/releases/release-8/" : DcatApProfile);
                graph.Add(catalog, Dcat + "record", catalogRecord);
            }
        }

        // A record flagged as a series is typed as a dataset series; at the end of the method its
        // members link to it with dcat:inSeries.
        graph.AddType(dataset, Dcat + (record.IsSeries ? "DatasetSeries" : "Dataset"));

        // Titles and descriptions keep each entry's own language key rather than the record
        // language.
        foreach (KeyValuePair<string, string> title in d.Title)
            graph.AddLiteral(dataset, Dct + "title", title.Value, title.Key);
        foreach (KeyValuePair<string, string> description in d.Description)
            graph.AddLiteral(dataset, Dct + "description", description.Value, description.Key);

        // Keywords carry no language of their own and are tagged with the record language.
        foreach (string keyword in d.Keywords)
            graph.AddLiteral(dataset, Dcat + "keyword", keyword, lang);
        // A subject with a concept IRI becomes a linked concept; one without it falls back to a
        // keyword with no note, unlike themes, which report it.
        foreach (TermRecord subject in d.Subjects)
        {
            if (subject.Uri is not null) AddConcept(graph, dataset, Dct + "subject", subject, lang);
            else graph.AddLiteral(dataset, Dcat + "keyword", subject.Label, lang);
        }
        foreach (TermRecord theme in d.Themes)
        {
            if (theme.Uri is not null) AddConcept(graph, dataset, Dcat + "theme", theme, lang);
            else
            {
                // A theme without a concept IRI is kept as a keyword.
                graph.AddLiteral(dataset, Dcat + "keyword", theme.Label, lang);
                issues.Note($"The theme \"{theme.Label}\" has no concept IRI, so it was written as a keyword.",
                    Dcat + "theme", null);
            }
        }

        // A kind of data without an IRI becomes a labelled blank concept under the EU profiles;
        // plain DCAT drops it with a note.
        if (d.KindOfData is not null)
        {
            if (d.KindOfData.Uri is not null) AddConcept(graph, dataset, Dct + "type", d.KindOfData, lang);
            else if (ap) graph.Add(dataset, Dct + "type", LabelledNode(graph, "kind", Skos + "Concept",
                Skos + "prefLabel", d.KindOfData.Label, lang));
            else issues.Note($"The kind of data \"{d.KindOfData.Label}\" has no concept IRI, so dct:type " +
                             "was omitted.", Dct + "type", null);
        }
        // The general resource type is written only when it has an IRI, as a second dct:type
        // beside the kind of data.
        if (d.ResourceTypeGeneral?.Uri is not null)
            AddConcept(graph, dataset, Dct + "type", d.ResourceTypeGeneral, lang);

        // Each code resolves on its own: one that cannot be resolved is omitted with a note, and
        // the others are still written.
        foreach (string code in d.Languages)
        {
            RdfTerm? language = LanguageTerm(code, ap, issues);
            if (language is not null) graph.Add(dataset, Dct + "language", language);
        }

        // Publisher, creators and contributors all pass through AgentTerm, so an agent holding two
        // roles is described once and referenced twice.
        if (d.Publisher is not null) graph.Add(dataset, Dct + "publisher", AgentTerm(graph, d.Publisher, ap));
        foreach (AgentRecord creator in d.Creators)
            graph.Add(dataset, Dct + "creator", AgentTerm(graph, creator, ap));
        foreach (AgentRecord contributor in d.Contributors)
            graph.Add(dataset, Dct + "contributor", AgentTerm(graph, contributor, ap));

        if (d.Contact is not null)
        {
            // The contact is always a new blank node, not cached like agents. It is typed both as
            // vcard:Kind and as Individual or Organization.
            RdfTerm contact = graph.NewBlank("contact");
            graph.AddType(contact, Vcard + "Kind");
            graph.AddType(contact, Vcard + (d.Contact.IsPerson ? "Individual" : "Organization"));
            graph.AddLiteral(contact, Vcard + "fn", d.Contact.Name, null);
            // The email is trimmed and written as a mailto IRI.
            if (d.Contact.Email is not null)
                graph.AddIri(contact, Vcard + "hasEmail", "mailto:" + d.Contact.Email.Trim());
            if (d.Contact.Url is not null) graph.AddIri(contact, Vcard + "hasURL", d.Contact.Url);
            graph.Add(dataset, Dcat + "contactPoint", contact);
        }

        // IsoStart turns each date into its ISO start, and AddDate writes no triple when that is
        // null.
        AddDate(graph, dataset, Dct + "issued", ExportFormatting.IsoStart(d.Issued));
        AddDate(graph, dataset, Dct + "modified", ExportFormatting.IsoStart(d.Modified));

        // A frequency without an IRI is dropped under the EU profiles, which expect a concept from
        // the EU table; plain DCAT keeps it as a labelled dct:Frequency node.
        if (d.Frequency is not null)
        {
            if (d.Frequency.Uri is not null) AddConcept(graph, dataset, Dct + "accrualPeriodicity", d.Frequency, lang);
            else if (ap) issues.Note($"The frequency \"{d.Frequency.Label}\" is not a concept of the EU " +
                                     $"frequency table, so {profileLabel} omits it.", Dct + "accrualPeriodicity", null);
            else graph.Add(dataset, Dct + "accrualPeriodicity",
                LabelledNode(graph, "frequency", Dct + "Frequency", Rdfs + "label", d.Frequency.Label, lang));
        }

        // Each temporal expression becomes a period of its own.
        foreach (var expression in d.TemporalCoverage)
        {
            RdfTerm period = graph.NewBlank("period");
            graph.AddType(period, Dct + "PeriodOfTime");
            AddDate(graph, period, Dcat + "startDate", ExportFormatting.IsoStart(expression));
            // The end date is the expression's ISO end. Where there is none, a single date ends on
            // its own start, while a range without an end gets no end date.
            AddDate(graph, period, Dcat + "endDate",
                ExportFormatting.IsoEnd(expression) ?? (expression.IsRange ? null : ExportFormatting.IsoStart(expression)));
            graph.Add(dataset, Dct + "temporal", period);
        }

        // Names are deduplicated across languages, so a place held in two languages with identical
        // text yields one location node.
        foreach (string place in d.GeographicCoverage.Values.Distinct())
        {
            graph.Add(dataset, Dct + "spatial", LabelledNode(graph, "place", Dct + "Location",
                Locn + "geographicName", place, lang));
            if (ap) issues.Recommended($"{profileLabel} recommends a geographic coverage IRI (EU place or " +
                                       $"country table, or GeoNames) or a bounding box; \"{place}\" is a " +
                                       "name only.", Dct + "spatial", null);
        }
        // Each spatial extent becomes a location. A point is written as a centroid and any other
        // geometry as a bounding box, both as WKT literals.
        foreach (GeoSummary area in d.SpatialExtent.Select(GeoSummary.From))
        {
            // A place with its own IRI is named by it; a place for which the record carries only
            // geometry is a blank node carrying the geometry.
            RdfTerm place = area.Iri is not null && RdfGraph.IsValidIri(area.Iri)
                ? RdfTerm.Iri(area.Iri)
                : graph.NewBlank("extent");
            graph.AddType(place, Dct + "Location");
            graph.AddLiteral(place, Locn + "geographicName", area.Name, lang);
            string? wkt = area.ToWkt();
            if (wkt is not null)
                graph.AddTyped(place, area.Point is not null ? Dcat + "centroid" : Dcat + "bbox",
                    wkt, Geo + "wktLiteral");
            graph.Add(dataset, Dct + "spatial", place);
        }

        // DOIs in any form are normalised to their resolver URL, so the same DOI from the record
        // and from the Doi option collapses into one value in the Distinct below. Other
        // identifiers are only trimmed.
        var identifierValues = d.Identifiers
            .Select(identifier =>
            {
                string? bare = ExportIdentifiers.ToBareDoi(identifier);
                return bare is null ? identifier.Trim() : "https://doi.org/" + bare;
            }).ToList();
        if (doiUrl is not null) identifierValues.Add(doiUrl);
        // URL identifiers are typed xsd:anyURI, and the rest are plain literals.
        foreach (string identifier in identifierValues.Distinct(StringComparer.Ordinal))
        {
            if (ExportIdentifiers.IsUrl(identifier))
                graph.AddTyped(dataset, Dct + "identifier", identifier, Xsd + "anyURI");
            else graph.AddLiteral(dataset, Dct + "identifier", identifier, null);
        }

        // Each alternate identifier becomes an adms:Identifier node; a DOI among them gets its
        // resolver URL as the notation and the DOI Foundation as the scheme agency.
        foreach (string other in d.AlternateIdentifiers)
        {
            RdfTerm node = graph.NewBlank("identifier");
            graph.AddType(node, Adms + "Identifier");
            string? bare = ExportIdentifiers.ToBareDoi(other);
            string value = bare is not null ? "https://doi.org/" + bare : other.Trim();
            if (ExportIdentifiers.IsUrl(value))
                graph.AddTyped(node, Skos + "notation", value, Xsd + "anyURI");
            else graph.AddLiteral(node, Skos + "notation", value, null);
            if (bare is not null) graph.AddLiteral(node, Adms + "schemaAgency", "International DOI Foundation", null);
            graph.Add(dataset, Adms + "identifier", node);
        }

        // A false result from AddIri marks a value the graph refused; it is reported and skipped.
        foreach (string sameAs in d.SameAs)
        {
            if (!graph.AddIri(dataset, Owl + "sameAs", sameAs))
                issues.Note($"The sameAs value \"{sameAs}\" is not a valid IRI and was omitted.",
                    "https://schema.org/sameAs", null);
        }

        graph.AddIri(dataset, Dcat + "landingPage", landing);

        graph.AddLiteral(dataset, Dcat + "version", d.Version, null);

        // ResourceTerm links a DOI or URL directly and otherwise makes a dct:Standard node that
        // carries the text.
        foreach (string specification in d.ConformsTo)
            graph.Add(dataset, Dct + "conformsTo", ResourceTerm(graph, specification, "standard",
                Dct + "Standard", Dct + "conformsTo", issues));

        // Access rights with an IRI become a concept. Without one they become a labelled
        // skos:Concept under the EU profiles and a dct:RightsStatement in plain DCAT.
        if (d.AccessRights is not null)
        {
            if (d.AccessRights.Uri is not null)
                AddConcept(graph, dataset, Dct + "accessRights", d.AccessRights, lang);
            else if (ap) graph.Add(dataset, Dct + "accessRights", LabelledNode(graph, "accessRights",
                Skos + "Concept", Skos + "prefLabel", d.AccessRights.Label, lang));
            else graph.Add(dataset, Dct + "accessRights", LabelledNode(graph, "accessRights",
                Dct + "RightsStatement", Rdfs + "label", d.AccessRights.Label, lang));
        }

        // The licence and rights terms are built once and then shared. Plain DCAT puts them on the
        // dataset and on every distribution; the EU profiles put them on the distributions only. A
        // blank licence node is therefore one node referenced by several subjects.
        RdfTerm? datasetLicense = d.License is null ? null : LicenseTerm(graph, d.License, lang, null, issues);
        RdfTerm? datasetRights = d.Rights.Count == 0 ? null : RightsStatement(graph, d.Rights);
        if (!ap && datasetLicense is not null) graph.Add(dataset, Dct + "license", datasetLicense);
        if (!ap && datasetRights is not null) graph.Add(dataset, Dct + "rights", datasetRights);

        // One provenance node carries an rdfs:label for each language the record holds.
        if (d.Provenance.Count > 0)
        {
            RdfTerm provenance = graph.NewBlank("provenance");
            graph.AddType(provenance, Dct + "ProvenanceStatement");
            foreach (var statement in d.Provenance)
                graph.AddLiteral(provenance, Rdfs + "label", statement.Value, statement.Key);
            graph.Add(dataset, Dct + "provenance", provenance);
        }

        // Under the EU profiles a relation that is neither a DOI nor a URL is typed rdfs:Resource;
        // plain DCAT leaves that node untyped.
        foreach (string related in d.RelatedResources)
            graph.Add(dataset, Dct + "relation", ResourceTerm(graph, related, "related",
                ap ? Rdfs + "Resource" : null, Dct + "relation", issues));

        foreach (var relation in d.TypedRelations)
        {
            RdfTerm target = ResourceTerm(graph, relation.Identifier, "related",
                ap ? Rdfs + "Resource" : null, relation.Property, issues);
            // A relation that has an inverse is turned round: "dataset dct:isPartOf X" is written
            // as "X dct:hasPart dataset". dct:hasVersion is rewritten to dcat:hasVersion, and any
            // other property is written as stated.
            if (ForwardRelations.TryGetValue(relation.Property, out string? inverse))
                graph.Add(target, inverse, dataset);
            else if (relation.Property == Dct + "hasVersion")
                graph.Add(dataset, Dcat + "hasVersion", target);
            else
                graph.Add(dataset, relation.Property, target);
        }

        foreach (SeriesRecord series in d.Series)
        {
            string? bare = ExportIdentifiers.ToBareDoi(series.Identifier);
            // The series IRI is its valid landing page, else its DOI resolver URL, else a urn:uuid
            // built from the series id, so every series gets an IRI even when it has neither.
            string seriesIri = ValidIri(series.LandingPage, null, issues)
                ?? (bare is not null ? "https://doi.org/" + bare : null)
                ?? "urn:uuid:" + series.Id;
            RdfTerm seriesTerm = RdfTerm.Iri(seriesIri);
            graph.AddType(seriesTerm, Dcat + "DatasetSeries");
            foreach (var title in series.Title) graph.AddLiteral(seriesTerm, Dct + "title", title.Value, title.Key);
            foreach (var description in series.Description)
                graph.AddLiteral(seriesTerm, Dct + "description", description.Value, description.Key);
            if (series.Identifier is not null)
            {
                string value = bare is not null ? "https://doi.org/" + bare : series.Identifier.Trim();
                if (ExportIdentifiers.IsUrl(value)) graph.AddTyped(seriesTerm, Dct + "identifier", value, Xsd + "anyURI");
                else graph.AddLiteral(seriesTerm, Dct + "identifier", value, null);
            }
            graph.AddIri(seriesTerm, Dcat + "landingPage", ValidIri(series.LandingPage, null, issues));
            graph.Add(dataset, Dcat + "inSeries", seriesTerm);
        }

        // Each funder becomes a prov:Attribution that carries the funder relator role and points
        // at the funder's shared agent term.
        foreach (AgentRecord funder in d.Funders)
        {
            RdfTerm attribution = graph.NewBlank("funding");
            graph.AddType(attribution, Prov + "Attribution");
            graph.Add(attribution, Prov + "agent", AgentTerm(graph, funder, ap));
            graph.AddIri(attribution, Dcat + "hadRole", FunderRole);
            // A grant number belongs to a funder, so it is written on that funder's attribution. Where
            // there is not exactly one funder there is nothing to tie a number to; it is reported instead.
            if (d.Funders.Count == 1)
                foreach (string grantNumber in d.GrantNumbers)
                    graph.AddLiteral(attribution, Dct + "identifier", grantNumber, null);
            graph.Add(dataset, Prov + "qualifiedAttribution", attribution);
        }
        // Reported once, outside the loop, when there are grant numbers that could not be tied to
        // a single funder.
        if (d.Funders.Count != 1 && d.GrantNumbers.Count > 0)
            issues.Note("Grant numbers are written on a funder's attribution; with " +
                        (d.Funders.Count == 0 ? "no funder" : "several funders") +
                        " they were omitted.", "https://schema.org/funder", null);

        // Each data file becomes one distribution, numbered by its position in this list.
        var distributions = record.DataFiles.ToList();
        for (int i = 0; i < distributions.Count; i++)
        {
            StructuralRecord structure = distributions[i];
            // The download URL and the file path each name one file, so both apply only when the
            // dataset has exactly one data file.
            bool single = distributions.Count == 1;
            DataFileFacts facts = _coverage.Describe(single ? _options.DataFilePath : null, structure);
            string? distributionUrl = single ? download : null;
            // The access URL falls back to the landing page when there is no download URL.
            string? access = distributionUrl ?? landing;

            // With one file and a download URL set, the distribution's IRI is that URL. With three
            // files, the IRIs are the distribution-1, distribution-2 and distribution-3 fragments
            // of the mint base.
            string distributionIri = distributionUrl
                ?? ExportIdentifiers.Fragment(mint, single ? "distribution" : "distribution-" + (i + 1));
            RdfTerm distribution = RdfTerm.Iri(distributionIri);
            graph.AddType(distribution, Dcat + "Distribution");
            // The format label is derived from the file name and reused in the generated title and
            // description.
            string? formatName = ExportMediaTypes.FormatLabel(facts.FileName);

            // A frame label becomes the title only when it differs from the dataset title;
            // otherwise the generated "<format> distribution of <title>" is used, and the file
            // name when the dataset has no title.
            if (structure.FrameLabel.Count > 0 && record.Text(structure.FrameLabel) != record.Text(d.Title))
                foreach (var title in structure.FrameLabel)
                    graph.AddLiteral(distribution, Dct + "title", title.Value, title.Key);
            else if (record.Text(d.Title) is { } datasetTitle)
                graph.AddLiteral(distribution, Dct + "title",
                    $"{formatName ?? "Data"} distribution of {datasetTitle}", lang);
            else graph.AddLiteral(distribution, Dct + "title", facts.FileName!, null);

            // Frame descriptions keep their own languages. Only the EU profiles generate a
            // description, from the format label and the structure's size statement.
            if (structure.FrameDescription.Count > 0)
                foreach (var description in structure.FrameDescription)
                    graph.AddLiteral(distribution, Dct + "description", description.Value, description.Key);
            else if (ap) graph.AddLiteral(distribution, Dct + "description",
                $"{formatName ?? "Data"} file, {ExportFormatting.SizeStatement(structure)}.", lang);

            // The access URL is the download URL where there is one, and the landing page otherwise.
            // Where the dataset has neither, nothing can be written, and the issue says so.
            if (access is not null) graph.AddIri(distribution, Dcat + "accessURL", access);
            else if (ap) issues.Required($"{profileLabel} requires an access URL on the distribution; set " +
                                         "the dataset URL or the download URL.", Dcat + "landingPage",
                    "DatasetUrl");
            else issues.Recommended("An access URL on the distribution is recommended; set the dataset URL " +
                                    "or the download URL.", Dcat + "landingPage", "DatasetUrl");
            // distributionUrl is null unless there is exactly one file.
            graph.AddIri(distribution, Dcat + "downloadURL", distributionUrl);

            {
                // The media type is derived from the file name. An unregistered type is withheld
                // with a note, leaving the format to dct:format.
                string? mediaType = ExportMediaTypes.FromFileName(facts.FileName);
                if (ExportMediaTypes.IsIanaRegistered(mediaType))
                    graph.AddIri(distribution, Dcat + "mediaType", IanaMediaType + mediaType);
                else if (mediaType is not null)
                    issues.Note($"The media type {mediaType} is not registered with IANA, so dcat:mediaType was " +
                                "withheld and dct:format carries the format.", Dcat + "mediaType", null);

                // The EU profiles write dct:format as an EU file-type IRI, while plain DCAT writes
                // the format label as a literal.
                if (ap)
                {
                    string? formatIri = EuFileTypeIri(facts.FileName);
                    if (formatIri is not null) graph.AddIri(distribution, Dct + "format", formatIri);
                    else if (facts.FileName is not null)
                        issues.Note($"The file type of {facts.FileName} has no code in the EU file-type table, so " +
                                    $"{profileLabel} omits dct:format.", Dct + "format", null);
                }
                else graph.AddLiteral(distribution, Dct + "format", formatName, null);

                // Attached under every profile; under the EU profiles these are the only places
                // the licence and rights appear.
                if (datasetLicense is not null) graph.Add(distribution, Dct + "license", datasetLicense);
                if (datasetRights is not null) graph.Add(distribution, Dct + "rights", datasetRights);

                if (ap)
                {
                    // Availability comes from one option that applies to every distribution; it is
                    // also passed on to member exporters.
                    string? availability = ValidIri(
                        ExportFormatting.NullIfEmpty(_options.DistributionAvailability), "DistributionAvailability", issues);
                    if (availability is not null)
                        graph.AddIri(distribution, DcatAp + "availability", availability);
                    else issues.Recommended($"{profileLabel} recommends the distribution's planned " +
                                            "availability; choose one.", null, "DistributionAvailability");
                }

                // The size is written only when the file facts carry one.
                if (facts.Size.HasValue)
                    graph.AddTyped(distribution, Dcat + "byteSize",
                        RdfGraph.FormatInteger(facts.Size.Value), Xsd + "nonNegativeInteger");

                if (facts.Sha256 is not null)
                {
                    RdfTerm checksum = graph.NewBlank("checksum");
                    graph.AddType(checksum, Spdx + "Checksum");
                    graph.AddIri(checksum, Spdx + "algorithm", Spdx + "checksumAlgorithm_sha256");
                    graph.AddTyped(checksum, Spdx + "checksumValue", facts.Sha256, Xsd + "hexBinary");
                    graph.Add(distribution, Spdx + "checksum", checksum);
                }

                graph.Add(dataset, Dcat + "distribution", distribution);
            }
        }

        // The health writer runs after the core graph is complete. It receives AgentTerm as a
        // callback, so its agents share the cache with those already written.
        if (health)
        {
            var healthWriter = new HealthDcatApWriter(graph, record, _context.Vocabularies, issues,
                agent => AgentTerm(graph, agent, ap));
            healthWriter.Write(dataset);
        }

        // Each member record is written as a dataset of its own in the same catalogue, and linked to
        // this dataset as its series.
        for (int memberIndex = 0; memberIndex < record.Members.Count && memberIndex < _context.Members.Count; memberIndex++)
        {
            // A member's export record and its context sit at the same index, and the loop stops
            // at the shorter of the two lists.
            ExportRecord member = record.Members[memberIndex];
            // The child gets an empty target file name, no Doi, DatasetUrl, DownloadUrl or
            // data-file path, and the parent's catalogue IRI. Its catalogue statements therefore
            // name the same catalogue, and its own DOI and landing page decide its dataset IRI.
            var childOptions = new DcatExportOptions(string.Empty, _options.Profile, _options.Format)
            {
                Language = _options.Language,
                CatalogUrl = catalogUrl,
                CatalogTitle = _options.CatalogTitle,
                CatalogDescription = _options.CatalogDescription,
                CatalogPublisher = _options.CatalogPublisher,
                DistributionAvailability = _options.DistributionAvailability
            };
            // Each child exporter has its own agent cache, so an agent without an IRI is a
            // separate blank node in each member's part of the graph; the file-facts cache is
            // shared.
            var childExporter = new DcatExporter(childOptions, _context.Members[memberIndex], _coverage);
            // The child reports into the same issue collector, so its issues appear among the
            // parent's.
            RdfGraph childGraph = childExporter.BuildGraph(member, issues);
            // Blank labels get a per-member prefix such as "m1_", which keeps member nodes apart
            // from the parent's and from each other.
            Merge(graph, childGraph, catalog, blankPrefix: "m" + (memberIndex + 1) + "_");

            // Recomputes the child's dataset IRI from the member's DOI, landing page and id, the
            // inputs the child exporter worked from.
            string? childLanding = RdfGraph.IsValidIri(member.Descriptive.LandingPage)
                ? member.Descriptive.LandingPage
                : null;
            RdfTerm childDataset = RdfTerm.Iri(ExportIdentifiers.DatasetIri(
                member.Descriptive.Doi, childLanding, member.Descriptive.DatasetId));
            graph.Add(childDataset, Dcat + "inSeries", dataset);
        }

        // Plain DCAT only recommends the citation properties, while the EU profiles require a
        // title and a description.
        if (standard)
        {
            if (d.Title.Count == 0) issues.Recommended("A title is recommended.", Dct + "title", null);
            if (d.Description.Count == 0) issues.Recommended("A description is recommended.", Dct + "description", null);
            // identifierValues is counted before deduplication, so it is empty only when the
            // record has no identifier and no DOI was found.
            if (identifierValues.Count == 0) issues.Recommended("An identifier is recommended for data citation; " +
                "add a DOI or another identifier.", Dct + "identifier", "Doi");
            if (d.Creators.Count == 0) issues.Recommended("A creator is recommended for data citation.", Dct + "creator", null);
            if (d.Publisher is null) issues.Recommended("A publisher is recommended for data citation.", Dct + "publisher", null);
            if (d.Issued is null) issues.Recommended("A release date is recommended for data citation.", Dct + "issued", null);
        }
        else
        {
            if (d.Title.Count == 0) issues.Required("A title is required.", Dct + "title", null);
            if (d.Description.Count == 0) issues.Required("A description is required.", Dct + "description", null);
        }

        // HealthDCAT-AP is left out of these DCAT-AP recommendations.
        if (ap && !health)
        {
            if (!d.Themes.Any(theme => theme.Uri is not null && theme.SchemeUri == EuDataTheme))
                issues.Recommended("DCAT-AP recommends at least one theme from the EU data-theme table.", Dcat + "theme", null);
            if (d.Contact is null) issues.Recommended("DCAT-AP recommends a contact point.", Dcat + "contactPoint", null);
            if (d.Keywords.Count == 0) issues.Recommended("DCAT-AP recommends keywords.", Dcat + "keyword", null);
            if (d.Publisher is null) issues.Recommended("DCAT-AP recommends a dataset publisher.", Dct + "publisher", null);
            if (d.GeographicCoverage.Count == 0 && d.SpatialExtent.Count == 0)
                issues.Recommended("DCAT-AP recommends a geographic coverage.", Dct + "spatial", null);
            if (d.TemporalCoverage.Count == 0) issues.Recommended("DCAT-AP recommends a temporal coverage.", Dct + "temporal", null);
            if (d.License is null) issues.Recommended("DCAT-AP recommends a licence on the distribution.", Dct + "license", null);
        }

        return graph;
    }

    /// <summary>
    /// Writes a member's triples into the target graph. Of the member's catalogue statements only its
    /// link to the dataset is kept, now from the parent catalogue, and each member's blank nodes are
    /// prefixed so they stay distinct from the parent's.
    /// </summary>
    private static void Merge(RdfGraph target, RdfGraph source, RdfTerm catalog, string blankPrefix)
    {
        // The child's prefixes are copied so that its predicates serialise with the same short
        // names.
        foreach (var prefix in source.Prefixes) target.Prefix(prefix.Key, prefix.Value);

        // The same rule BuildGraph uses for the record IRI. Because the child was given the
        // parent's catalogue IRI, this names the member's catalogue record, which duplicates the
        // parent's.
        RdfTerm catalogRecord = RdfTerm.Iri(ExportIdentifiers.Fragment(catalog.Value, "record"));
        // Keeps every triple except the catalogue's own statements (dcat:dataset excepted) and
        // every statement about the catalogue record.
        var triples = source.Triples
            .Where(triple => (triple.Subject != catalog || triple.Predicate == Dcat + "dataset")
                && triple.Subject != catalogRecord)
            .ToList();

        // Blank nodes are relabelled with the member prefix; IRIs pass through unchanged.
        RdfTerm RemapBlank(RdfTerm term) => term.Kind == RdfTermKind.Blank
            ? RdfTerm.Blank(blankPrefix + term.Value)
            : term;

        // Drop blank nodes that no surviving triple refers to, until none are left.
        while (true)
        {
            // Removing a blank node's triples can leave the blank nodes it pointed at
            // unreferenced, such as the contact or type nodes of a dropped publisher. The sweep
            // therefore repeats until a pass removes nothing.
            var referenced = triples
                .Where(triple => triple.Object.Kind == RdfTermKind.Blank)
                .Select(triple => triple.Object)
                .ToHashSet();
            int removed = triples.RemoveAll(triple => triple.Subject.Kind == RdfTermKind.Blank
                && !referenced.Contains(triple.Subject));
            if (removed == 0) break;
        }

        // Holds the target's current triples, so a statement the child makes about a shared IRI
        // node, such as a concept both graphs use, is not written twice.
        var existing = target.Triples.ToHashSet();

        foreach (RdfTriple triple in triples)
        {
            var remapped = new RdfTriple(RemapBlank(triple.Subject), triple.Predicate, RemapBlank(triple.Object));
            // Relabelling happens after pruning, so the reference check above works on the child's
            // own labels.
            if (existing.Add(remapped)) target.Add(remapped.Subject, remapped.Predicate, remapped.Object);
        }
    }

    // ---- The EU languages table and its resolution --------------------------------------------

    /// <summary>
    /// The EU languages table's IRI for an ISO 639 code, or null where the code has no entry. Two-
    /// letter codes and the bibliographic three-letter forms are mapped; a code given in the table's
    /// own three-letter form is accepted as it is.
    /// </summary>
    public static string? EuLanguageIri(string code)
    {
        // Only the language part is kept: "pt-BR" and "pt_BR" both become "pt". A separator at
        // position 0 is not treated as one.
        string value = code.Trim();
        int dot = value.IndexOfAny(['-', '_']);
        if (dot > 0) value = value[..dot];
        // "pt" gives POR from the two-letter table, "ger" gives DEU from the bibliographic table
        // and "deu" gives DEU from the table's own codes; "xx" gives null.
        if (EuLanguageCodes.TryGetValue(value, out string? local))
            return EuLanguage + local;
        if (BibliographicCodes.TryGetValue(value, out string? bibliographic))
            return EuLanguage + bibliographic;
        // Upper-cased because the set of the table's own codes compares ordinally.
        string upper = value.ToUpperInvariant();
        return EuLanguageLocalNames.Contains(upper) ? EuLanguage + upper : null;
    }

    /// <summary>The EU file-type table's code for a file, by its extension; null where the table lists no code.</summary>
    internal static string? EuFileTypeIri(string? fileName)
    {
        // The extension-to-code lookup is left to ExportMediaTypes; this only prefixes the table's
        // base.
        string? code = ExportMediaTypes.EuFileType(fileName);
        return code is null ? null : EuFileType + code;
    }

    /// <summary>
    /// The Library of Congress ISO 639 vocabulary's IRI for a language (or locale) code, by its
    /// language part: "ar-AE" resolves to the ar term the same as "ar". Two-letter codes go to the
    /// ISO 639-1 vocabulary, codes of any other length to the ISO 639-2 vocabulary.
    /// </summary>
    public static string LocLanguageIri(string code)
    {
        // " AR-ae " becomes "ar" and gives the ISO 639-1 IRI, while "eng" gives the ISO 639-2 IRI.
        // This method always returns an IRI, so a code is refused only by the validity check in
        // LanguageTerm.
        string value = code.Trim().ToLowerInvariant();
        int dot = value.IndexOfAny(['-', '_']);
        if (dot > 0) value = value[..dot];
        return value.Length == 2
            ? "http://id.loc.gov/vocabulary/iso639-1/" + value
            : "http://id.loc.gov/vocabulary/iso639-2/" + value;
    }

    private static RdfTerm? LanguageTerm(string code, bool euProfile, ExportIssueCollector issues)
    {
        // A blank code yields null with no issue.
        if (string.IsNullOrWhiteSpace(code)) return null;
        // Under the EU profiles a code outside the EU table gives null; the Library of Congress
        // form is always built.
        string? iri = euProfile ? EuLanguageIri(code) : LocLanguageIri(code);
        if (iri is not null && !RdfGraph.IsValidIri(iri)) iri = null;

        if (iri is null)
            issues.Note(euProfile
                    ? $"The language code \"{code}\" has no entry in the EU Languages table, so DCAT-AP omits it."
                    : $"The language code \"{code}\" does not form a valid language IRI, so it was omitted.",
                Dct + "language", null);
        return iri is null ? null : RdfTerm.Iri(iri);
    }

    // ---- Agents -------------------------------------------------------------------------------

    /// <summary>An agent with its own IRI is named by it; one without becomes a blank node stated once.</summary>
    private RdfTerm AgentTerm(RdfGraph graph, AgentRecord agent, bool euOrProfile)
    {
        // A cached term is returned as it is. The types and names written the first time stand,
        // including whether foaf:Agent was added.
        if (_agentTerms.TryGetValue(agent.Id, out RdfTerm? existing)) return existing;

        string? iri = agent.Iri;
        // A valid IRI is trimmed and used; otherwise a new blank node is made, hinted by whether
        // the agent is a person.
        RdfTerm term = RdfGraph.IsValidIri(iri)
            ? RdfTerm.Iri(iri!.Trim())
            : graph.NewBlank(agent.IsPerson ? "person" : "organization");

        graph.AddType(term, Foaf + (agent.IsPerson ? "Person" : "Organization"));
        // DCAT-AP checks publisher, creator and contributor as foaf:Agent specifically; the FOAF
        // vocabulary makes Person and Organization subclasses of Agent, but the validator does not
        // consult the vocabulary, so the agent is typed as both.
        if (euOrProfile) graph.AddType(term, Foaf + "Agent");
        // An agent's name is written once per language the source holds it in.
        if (agent.MultilingualName.Count > 0)
            foreach (KeyValuePair<string, string> label in agent.MultilingualName)
                graph.AddLiteral(term, Foaf + "name", label.Value, label.Key);
        else graph.AddLiteral(term, Foaf + "name", agent.Name, null);
        // The email is trimmed and written as a mailto IRI; the homepage is passed on as given.
        if (agent.Email is not null) graph.AddIri(term, Foaf + "mbox", "mailto:" + agent.Email.Trim());
        graph.AddIri(term, Foaf + "homepage", agent.Url);

        // Cached only after all its triples are written.
        _agentTerms[agent.Id] = term;
        return term;
    }

    // ---- Terms, licences and the rest ---------------------------------------------------------

    /// <summary>
    /// A concept as a SKOS concept in its own scheme: the form every profile validates against, and
    /// resolvable rather than a literal. The concept is written once per graph.
    /// </summary>
    internal static void AddConcept(RdfGraph graph, RdfTerm subject, string predicate, TermRecord term, string language)
    {
        // Every caller checks Uri before calling, so it is not null here.
        RdfTerm concept = RdfTerm.Iri(term.Uri!);
        graph.Add(subject, predicate, concept);
        // The link is added first, so a second subject that uses the same concept still gets its
        // triple. The description is skipped once the concept already has any statement of its own
        // in the graph.
        if (graph.About(concept).Any()) return;

        graph.AddType(concept, Skos + "Concept");
        // The label is written in the record's language; the English label is added where it differs.
        graph.AddLiteral(concept, Skos + "prefLabel", term.Label, language);
        // With record language "de", label "Gesundheit" and English label "Health", both labels
        // are written; with language "en", only the one label is.
        if (term.Labels.TryGetValue("en", out string? english) && language != "en" && english != term.Label)
            graph.AddLiteral(concept, Skos + "prefLabel", english, "en");
        if (term.Notation is not null) graph.AddLiteral(concept, Skos + "notation", term.Notation, null);
        // The scheme link is written only when the term names its scheme.
        if (term.SchemeUri is not null) graph.AddIri(concept, Skos + "inScheme", term.SchemeUri);
    }

    private static RdfTerm LabelledNode(RdfGraph graph, string hint, string typeIri, string labelPredicate,
                                        string label, string language)
    {
        // Each call makes a fresh blank node, so two identical labels give two separate nodes.
        RdfTerm node = graph.NewBlank(hint);
        graph.AddType(node, typeIri);
        graph.AddLiteral(node, labelPredicate, label, language);
        return node;
    }

    /// <summary>
    /// A relation or standard that may be a URL or a DOI. Where it is neither, it becomes a node that
    /// carries the text: the value is a thing, and dropping it loses what the record said.
    /// </summary>
    private static RdfTerm ResourceTerm(RdfGraph graph, string value, string hint, string? typeIri,
                                        string fieldUri, ExportIssueCollector issues)
    {
        // A DOI in any recognised form wins and is linked through its resolver URL.
        string? doi = ExportIdentifiers.ToBareDoi(value);
        if (doi is not null) return RdfTerm.Iri("https://doi.org/" + doi);
        // A URL is linked only when it is also a valid IRI; otherwise it falls through to the text
        // node below.
        if (ExportIdentifiers.IsUrl(value) && RdfGraph.IsValidIri(value)) return RdfTerm.Iri(value.Trim());

        // The text is kept as the node's dct:identifier, and the node is typed only when the
        // caller gives a type.
        RdfTerm node = graph.NewBlank(hint);
        if (typeIri is not null) graph.AddType(node, typeIri);
        graph.AddLiteral(node, Dct + "identifier", value.Trim(), null);
        issues.Note($"\"{value}\" is neither a URL nor a DOI, so it was written as a resource identified by " +
                    "that text rather than linked.", fieldUri, null);
        return node;
    }

    /// <summary>A licence is a URL where it is one and a statement where it is not.</summary>
    private static RdfTerm LicenseTerm(RdfGraph graph, string license, string language, string? optionName,
                                       ExportIssueCollector issues)
    {
        // Only a valid URL is linked. Anything else becomes a labelled licence document, and the
        // note names the option it came from, if any.
        if (ExportIdentifiers.IsUrl(license) && RdfGraph.IsValidIri(license)) return RdfTerm.Iri(license.Trim());
        issues.Note($"The licence \"{license}\" is not a URL, so it was written as a licence document " +
                    "labelled with that text.", Dct + "license", optionName);
        return LabelledNode(graph, "license", Dct + "LicenseDocument", Rdfs + "label", license.Trim(), language);
    }

    private static RdfTerm RightsStatement(RdfGraph graph, Dictionary<string, string> rights)
    {
        // One rights node carries an rdfs:label for each language the rights are held in.
        RdfTerm node = graph.NewBlank("rights");
        graph.AddType(node, Dct + "RightsStatement");
        foreach (var statement in rights) graph.AddLiteral(node, Rdfs + "label", statement.Value, statement.Key);
        return node;
    }

    /// <summary>An optional IRI: returned trimmed when valid, dropped with a note when not.</summary>
    internal static string? ValidIri(string? value, string? optionName, ExportIssueCollector issues)
    {
        // A null value returns null with no note, so an unset option is never reported.
        if (value is null) return null;
        // A valid value is returned trimmed; an invalid one is noted under the given option name
        // and dropped.
        if (RdfGraph.IsValidIri(value)) return value.Trim();
        issues.Note($"\"{value}\" is not a valid IRI and was ignored.", null, optionName);
        return null;
    }

    /// <summary>Writes a date with its XSD type, whichever of date, dateTime and gYear it is.</summary>
    internal static void AddDate(RdfGraph graph, RdfTerm subject, string predicate, string? isoDate)
    {
        // A null date writes nothing; otherwise the XSD type is chosen from the form of the ISO
        // string.
        if (isoDate is not null) graph.AddTyped(subject, predicate, isoDate, ExportFormatting.XsdDateType(isoDate));
    }
}
