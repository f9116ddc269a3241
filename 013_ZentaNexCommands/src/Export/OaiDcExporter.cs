/*
 * Turns a dataset's metadata into an OAI-PMH Dublin Core XML record and collects OpenAIRE
 * compliance findings alongside it. Build gathers an ExportRecord from the context in the options'
 * language. BuildXml then writes the dc elements in a fixed order, with Identifiers and Relations
 * assembling value lists and Checklist inspecting both the record and the finished root. Every
 * element passes through Add, which drops blank values, so metadata that is absent simply produces
 * no element. Build returns the serialized text, the "xml" extension and the collected issues
 * together, and Export writes them under the target file name.
 */
using Renbetra.Data.CommandContracts.Options;
using System.Xml.Linq;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Exports a dataset's metadata as an OAI-PMH Dublin Core (oai_dc) record.
/// </summary>
public sealed class OaiDcExporter : IMetadataExporter
{
    readonly OaiDcExportOptions options;
    readonly DataFrameContext context;

    public OaiDcExporter(OaiDcExportOptions options, DataFrameContext context)
    {
        this.options = options;
        this.context = context;
    }

    /// <summary>
    /// The root element lives in the oai_dc namespace, every child in the dc namespace, and xsi
    /// carries only the schemaLocation attribute.
    /// </summary>
    static readonly XNamespace OaiDc = "http://www.openarchives.org/OAI/2.0/oai_dc/";
    static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    /// <summary>
    /// Namespace and schema URL separated by a space, the pair form that xsi:schemaLocation
    /// expects.
    /// </summary>
    const string SchemaLocation = "http://www.openarchives.org/OAI/2.0/oai_dc/ http://www.openarchives.org/OAI/2.0/oai_dc.xsd";

    public const string AccessTermPrefix = "info:eu-repo/semantics/";
    public const string GrantAgreementPrefix = "info:eu-repo/grantAgreement/";
    /// <summary>
    /// Compared with ordinal string equality in AccessTerm, so a scheme URI differing only in case
    /// or a trailing slash is not treated as the EU vocabulary.
    /// </summary>
    public const string EuAccessRightScheme = "http://publications.europa.eu/resource/authority/access-right";

    public ExportResult Export()
        => Build().Export(options.TargetFileName);

    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        // Cancellation is checked only before the record is gathered and after the XML is built,
        // not while elements are being written.
        cancellationToken.ThrowIfCancellationRequested();
        ExportRecord record = ExportRecordBuilder.Build(context, options.Language);
        ExportIssueCollector issues = new();
        XDocument document = BuildXml(record, issues);

        cancellationToken.ThrowIfCancellationRequested();
        return new ExportDocument(ExportXml.Text(document), "xml", issues.Items);
    }

    /// <summary>
    /// The record, populating its identifiers and relations and reporting OpenAIRE
    /// compliance findings.
    /// </summary>
    public XDocument BuildXml(ExportRecord record, ExportIssueCollector issues)
    {
        DescriptiveRecord descriptive = record.Descriptive;
        // Declaring the three prefixes on the root makes every child serialize with the dc: prefix
        // instead of repeating namespace declarations.
        XElement root = new(OaiDc + "dc",
            new XAttribute(XNamespace.Xmlns + "oai_dc", OaiDc.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "dc", Dc.NamespaceName),
            new XAttribute(XNamespace.Xmlns + "xsi", Xsi.NamespaceName),
            new XAttribute(Xsi + "schemaLocation", SchemaLocation));

        // title, language-carrying
        foreach (KeyValuePair<string, string> title in descriptive.Title)
            Add(root, "title", title.Value, title.Key);
        // Alternative titles follow the main titles as further dc:title elements, each keeping its
        // language key as xml:lang.
        foreach (KeyValuePair<string, string> title in descriptive.AlternativeTitle)
            Add(root, "title", title.Value, title.Key);

        foreach (AgentRecord creator in descriptive.Creators)
            Add(root, "creator", ExportFormatting.InvertedName(creator));

        // Keywords are deduplicated case-sensitively among themselves only, so a keyword equal to
        // a subject label still appears twice.
        foreach (string keyword in descriptive.Keywords.Distinct(StringComparer.Ordinal))
            Add(root, "subject", keyword);

        foreach (TermRecord subject in descriptive.Subjects)
        {
            // A controlled subject with a URI yields two dc:subject elements, the URI first and
            // then its label; any other subject yields only the label.
            if (subject.IsControlled && subject.Uri is not null)
                Add(root, "subject", subject.Uri);
            Add(root, "subject", subject.Label, LabelLanguage(subject));
        }

        foreach (KeyValuePair<string, string> description in descriptive.Description)
            Add(root, "description", description.Value, description.Key);

        Add(root, "publisher", descriptive.Publisher?.Name);
        foreach (AgentRecord contributor in descriptive.Contributors)
            Add(root, "contributor", ExportFormatting.InvertedName(contributor));
        // Funders are written as dc:contributor by bare name, after the real contributors, and are
        // not inverted.
        foreach (AgentRecord funder in descriptive.Funders)
            Add(root, "contributor", funder.Name);

        // Falls back from the issued date, to the effective publication year, to the created date;
        // when all three are missing, no dc:date is written and Checklist reports it.
        Add(root, "date",
            ExportFormatting.DateOnly(descriptive.Issued)
            ?? (descriptive.EffectivePublicationYear?.ToString())
            ?? ExportFormatting.DateOnly(descriptive.Created));

        // With no resource type the record is typed "Dataset". The DCMI value is written first,
        // and the DataCite code follows only when it differs: "Audiovisual" gives "MovingImage"
        // then "Audiovisual", while "Dataset" gives one element.
        string dataCiteType = descriptive.ResourceTypeGeneral?.Code ?? "Dataset";
        string dcmiType = DcmiType(dataCiteType);
        Add(root, "type", dcmiType);
        if (!string.Equals(dcmiType, dataCiteType, StringComparison.Ordinal))
            Add(root, "type", dataCiteType);

        Add(root, "type", descriptive.KindOfData?.Label);

        // Declared formats are used as given. Otherwise each data file's media type is derived
        // from its name, and any name that isn't recognized counts as Parquet. Duplicates are
        // removed, so ten Parquet files yield one dc:format.
        IEnumerable<string> formats = descriptive.Formats.Count > 0
            ? (IEnumerable<string>)descriptive.Formats
            // Dataset data files are Parquet
            : record.AllDataFiles.Select(file => ExportMediaTypes.FromFileName(file.FileName) ?? "application/vnd.apache.parquet")
                .Distinct(StringComparer.Ordinal);
        foreach (string format in formats)
            Add(root, "format", format);

        foreach (string identifier in Identifiers(descriptive))
            Add(root, "identifier", identifier);

        foreach (string language in descriptive.Languages)
            Add(root, "language", language);

        foreach (string relation in Relations(record, issues))
            Add(root, "relation", relation);

        // Geographic values are deduplicated with the default comparer; temporal periods are not
        // deduplicated.
        foreach (string coverage in descriptive.GeographicCoverage.Values.Distinct())
            Add(root, "coverage", coverage);
        foreach (Renbetra.Catalog.Domain.Entities.Iso8601TemporalExpression period in descriptive.TemporalCoverage)
            Add(root, "coverage", ExportFormatting.Iso(period));

        // dct:accessRights, carried in dc:rights, and the licence
        Add(root, "rights", AccessTerm(descriptive.AccessRights));
        if (ExportIdentifiers.IsUrl(descriptive.License))
            Add(root, "rights", descriptive.License);
        foreach (KeyValuePair<string, string> rights in descriptive.Rights)
            Add(root, "rights", rights.Value, rights.Key);
        if (descriptive.License is not null && !ExportIdentifiers.IsUrl(descriptive.License))
            Add(root, "rights", descriptive.License);

        // Runs after the root is filled because it checks for the dc:date and dc:identifier
        // elements actually written, which reflect the fallbacks above.
        Checklist(record, root, issues);
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    /// <summary>The DCMI Type vocabulary value for a DataCite resource type.</summary>
    public static string DcmiType(string dataCiteCode)
        => dataCiteCode switch
        {
            "Collection" or "Dataset" or "Event" or "Image" or "InteractiveResource"
                or "PhysicalObject" or "Service" or "Sound" or "Software" or "Text" => dataCiteCode,
            "Audiovisual" => "MovingImage",
            "Journal" or "JournalArticle" or "Book" or "BookChapter" or "ConferencePaper"
                or "ConferenceProceeding" or "DataPaper" or "Dissertation" or "PeerReview"
                or "Preprint" or "Standard" or "OutputManagementPlan" or "Report" => "Text",
            "Workflow" or "ComputationalNotebook" => "Software",
            _ => "Dataset"
        };

    /// <summary>
    /// The dct:accessRights IRI, using the EU access rights vocabulary where the term is
    /// one of its NAL codes.
    /// </summary>
    public static string? AccessTerm(TermRecord? accessRights)
    {
        if (accessRights is null)
            return null;

        // For EU vocabulary terms, PUBLIC maps to openAccess, RESTRICTED or SENSITIVE to
        // restrictedAccess, and NON_PUBLIC or CONFIDENTIAL to closedAccess. Any other notation
        // falls back to the term's URI or label.
        if (accessRights.SchemeUri == EuAccessRightScheme)
            return accessRights.Notation switch
            {
                "PUBLIC" => $"{AccessTermPrefix}openAccess",
                "RESTRICTED" or "SENSITIVE" => $"{AccessTermPrefix}restrictedAccess",
                "NON_PUBLIC" or "CONFIDENTIAL" => $"{AccessTermPrefix}closedAccess",
                _ => accessRights.Uri ?? ExportFormatting.NullIfEmpty(accessRights.Label)
            };

        // A blank label becomes null here, so a term without a URI or label writes no access
        // rights element.
        return accessRights.Uri ?? ExportFormatting.NullIfEmpty(accessRights.Label);
    }

    IEnumerable<string> Identifiers(DescriptiveRecord descriptive)
    {
        List<string> identifiers = [];

        // A DOI in the options replaces the record's DOI and is normalized to bare form. If
        // ToBareDoi returns null for it, no DOI identifier is written and the record's DOI is not
        // used instead.
        string? doi = options.Doi is not null
            ? ExportIdentifiers.ToBareDoi(options.Doi)
            : descriptive.Doi;
        if (doi is not null)
            identifiers.Add($"https://doi.org/{doi}");

        // A blank DatasetUrl counts as absent, so the record's landing page is used instead.
        string? landingPage = ExportFormatting.NullIfEmpty(options.DatasetUrl) ?? descriptive.LandingPage;
        if (landingPage is not null)
            identifiers.Add(landingPage);

        // The other identifiers that are not DOIs, URLs first.
        List<string> other = descriptive.Identifiers
            .Concat(descriptive.AlternateIdentifiers)
            .Where(value => !string.IsNullOrWhiteSpace(value) && ExportIdentifiers.ToBareDoi(value) is null)
            .ToList();
        // URL identifiers come before other values, each group keeping its input order; values
        // that parse as DOIs were dropped above because the DOI is already written.
        identifiers.AddRange(other.Where(ExportIdentifiers.IsUrl));
        identifiers.AddRange(other.Where(value => !ExportIdentifiers.IsUrl(value)));

        // Ordinal Distinct keeps the first occurrence, so a landing page repeated among the
        // identifiers stays in its earlier place.
        return identifiers.Distinct(StringComparer.Ordinal);
    }

    static IEnumerable<string> Relations(ExportRecord record, ExportIssueCollector issues)
    {
        DescriptiveRecord descriptive = record.Descriptive;
        List<string> relations = [];

        // Grant agreements: every grant goes to the funder when there is only one,
        // otherwise grants and funders are paired by index
        if (descriptive.Funders.Count == 1)
        {
            // With exactly one funder, every grant pairs with it: funder "F" and grants "1" and
            // "2" give two relations.
            foreach (string grantNumber in descriptive.GrantNumbers)
                relations.Add(GrantAgreement(descriptive.Funders[0].Name!, grantNumber));
        }
        else
        {
            // With zero or several funders, grant i pairs with funder i; funders without a grant
            // add nothing.
            for (int index = 0; index < descriptive.GrantNumbers.Count; index++)
            {
                AgentRecord? funder = descriptive.Funders.ElementAtOrDefault(index);
                if (funder is not null)
                    relations.Add(GrantAgreement(funder.Name!, descriptive.GrantNumbers[index]));
            }

            // Only the first unmatched grant is noted: with 2 funders and 4 grants, the note names
            // the grant at index 2, and the grant at index 3 is neither written nor noted.
            if (descriptive.GrantNumbers.Count > descriptive.Funders.Count)
            {
                string grant = descriptive.GrantNumbers[descriptive.Funders.Count];
                issues.Note(
                    $"Grant number '{grant}' has no funder, so no info:eu-repo/grantAgreement relation was written for it.",
                    "https://schema.org/funder");
            }
        }

        relations.AddRange(descriptive.TypedRelations.Select(relation => relation.Identifier));
        relations.AddRange(descriptive.RelatedResources);

        foreach (SeriesRecord series in descriptive.Series)
        {
            // A blank series identifier falls back to the landing page; a series with neither is
            // skipped and noted by its title text.
            string? identifier = ExportFormatting.NullIfEmpty(series.Identifier) ?? series.LandingPage;
            if (identifier is not null)
                relations.Add(identifier);
            else
            {
                string name = record.Text(series.Title);
                issues.Note(
                    $"Series '{name}' has no identifier or landing page, so it was not written as a dc:relation.",
                    "http://purl.org/dc/terms/relation");
            }
        }

        // Blank entries from any source are removed, then repeats are dropped, with the first
        // occurrence kept.
        return relations.Where(relation => !string.IsNullOrWhiteSpace(relation)).Distinct(StringComparer.Ordinal);
    }

    /// <summary>
    /// Slashes inside both parts are escaped as %2F, so the only slashes after the prefix are the
    /// // separator: funder "EC" and grant "12/3" give "info:eu-repo/grantAgreement/EC//12%2F3".
    /// </summary>
    public static string GrantAgreement(string funderName, string grantNumber)
        => $"{GrantAgreementPrefix}{funderName.Trim().Replace("/", "%2F")}//{grantNumber.Trim().Replace("/", "%2F")}";

    /// <summary>
    /// Returns the key of the first label whose text matches the term's label exactly; with no
    /// match the subject is written without xml:lang.
    /// </summary>
    static string? LabelLanguage(TermRecord term)
    {
        // The language of the label text among the term's labels
        foreach (KeyValuePair<string, string> label in term.Labels)
            if (string.Equals(label.Value, term.Label, StringComparison.Ordinal))
                return label.Key;
        return null;
    }

    /// <summary>Required and recommended OpenAIRE Guidelines properties.</summary>
    static void Checklist(ExportRecord record, XElement root, ExportIssueCollector issues)
    {
        DescriptiveRecord descriptive = record.Descriptive;

        // Title, creator, description, subject and publisher are judged from the record, while
        // date and identifier are judged from the written XML.
        if (descriptive.Title.Count == 0)
            issues.Required("OpenAIRE requires a title.", "http://purl.org/dc/terms/title");
        if (descriptive.Creators.Count == 0)
            issues.Required("OpenAIRE requires at least one creator.", "http://purl.org/dc/terms/creator");
        if (!root.Elements(Dc + "date").Any())
            issues.Required("OpenAIRE requires a publication date (dct:issued or the publication year).",
                "http://purl.org/dc/terms/issued");
        // The DatasetUrl option is named as the field that can satisfy this requirement.
        if (!root.Elements(Dc + "identifier").Any())
            issues.Required("OpenAIRE requires a resource identifier: a DOI, a landing page, or a local identifier.",
                "http://purl.org/dc/terms/identifier", nameof(OaiDcExportOptions.DatasetUrl));
        if (descriptive.AccessRights is null)
            issues.Required("OpenAIRE requires an access level (dct:accessRights) in dc:rights; a licence does not replace it.",
                "http://purl.org/dc/terms/accessRights");

        if (descriptive.Description.Count == 0)
            issues.Recommended("A description is recommended.", "http://purl.org/dc/terms/description");
        // Recommended only when both subjects and keywords are empty; either one alone is enough.
        if (descriptive.Subjects.Count == 0 && descriptive.Keywords.Count == 0)
            issues.Recommended("Subjects or keywords are recommended.", "http://purl.org/dc/terms/subject");
        if (descriptive.Publisher is null)
            issues.Recommended("A publisher is recommended.", "http://purl.org/dc/terms/publisher");
    }

    static void Add(XElement root, string element, string? value, string? language = null)
    {
        // Null, empty and whitespace-only values are skipped, which is what lets callers pass
        // optional values without checking them first.
        if (string.IsNullOrWhiteSpace(value))
            return;

        XElement node = new(Dc + element, value);
        // A null language leaves out xml:lang entirely, rather than writing an empty attribute.
        if (language is not null)
            node.Add(new XAttribute(XNamespace.Xml + "lang", language));
        root.Add(node);
    }
}
