/*
 * Adds the HealthDCAT-AP layer to an RDF graph that already holds a dataset's DCAT and DCAT-AP
 * description, then reports which checklist items the dataset lacks. A caller builds one writer
 * per graph and export record and calls Write once with the dataset's term. Write adds health
 * concepts, agents, variables, counts, personal data, quality certificates, distributions and
 * legislation, then types linked resources by their property's range. It checks the checklist
 * last, because that step reads the finished graph. Problems go to the shared ExportIssueCollector
 * as notes, recommendations or requirements rather than exceptions, and describedAgents is the
 * state the writer keeps between helper calls.
 */
using Renbetra.Data.Metadata.Vocabularies;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Writes what the HealthDCAT-AP profile adds to a dataset already written with DCAT-AP, and
/// checks the profile's recommended checklist, whose obligations depend on the access rights.
/// </summary>
public sealed partial class HealthDcatApWriter
    {
        /// <summary>The profile's name, used in messages.</summary>
        public const string ProfileName = "HealthDCAT-AP";

        /// <summary>The profile's IRI.</summary>
        public const string ProfileIri = "https://data.health.europa.eu/healthdcat-ap/releases/release-8/";

        /// <summary>The concept scheme of the standards a health dataset may conform to.</summary>
        public const string StandardScheme = "https://hdeu-dcat.data.health.europa.eu/resource/authority/standard";

        /// <summary>The Health theme from the EU data-theme table.</summary>
        public const string HealthTheme = "http://publications.europa.eu/resource/authority/data-theme/HEAL";

        /// <summary>The DPV personal data vocabulary's concept namespace.</summary>
        public const string PersonalDataNamespace = "https://w3id.org/dpv/dpv-pd#";

        // -- The vocabularies the profile uses that are outside the core set --------------------

        private const string Health = "http://healthdataportal.eu/ns/health#";
        /// <summary>
        /// Namespace bases are joined to local names by plain string concatenation, so each must
        /// end with its separator, # or /.
        /// </summary>
        private const string Dct = "http://purl.org/dc/terms/";
        private const string Dcat = "http://www.w3.org/ns/dcat#";
        private const string DcatAp = "http://data.europa.eu/r5r/";
        private const string Foaf = "http://xmlns.com/foaf/0.1/";
        private const string Skos = "http://www.w3.org/2004/02/skos/core#";
        private const string Xsd = "http://www.w3.org/2001/XMLSchema#";
        private const string Cv = "http://data.europa.eu/m8g/";
        private const string Dpv = "https://w3id.org/dpv#";
        private const string Dqv = "http://www.w3.org/ns/dqv#";
        private const string GeoDcatAp = "http://data.europa.eu/930/";
        private const string Adms = "http://www.w3.org/ns/adms#";
        private const string Oa = "http://www.w3.org/ns/oa#";
        private const string Csvw = "http://www.w3.org/ns/csvw#";
        private const string Eli = "http://data.europa.eu/eli/ontology#";
        /// <summary>
        /// WriteChecklist compares the access rights IRI with this base plus PUBLIC, RESTRICTED or
        /// NON_PUBLIC by exact string match.
        /// </summary>
        private const string EuAccessRight = "http://publications.europa.eu/resource/authority/access-right/";

        private const Obligation M = Obligation.Mandatory;
        private const Obligation R = Obligation.Recommended;
        private const Obligation O = Obligation.Optional;

    /// <summary>How strongly a checklist item is asked for, depending on the dataset's access rights.</summary>
    public enum Obligation
    {
        /// <summary>Asked for, but not raised when missing.</summary>
        Optional,

        /// <summary>Recommended by the specification.</summary>
        Recommended,

        /// <summary>Required by the specification.</summary>
        Mandatory,
    }

    /// <summary>The recommended checklist, with the obligation of each item depending on the access rights.</summary>
    public static IReadOnlyList<Rule> Rules
    {
        // The order matters: within each obligation level, WriteChecklist reports missing items in
        // this list order. Each rule gives its obligation for public, restricted and non-public
        // data in that column order. FieldUri, when set, replaces the predicate as the field an
        // issue points to, as it does for the population coverage.
        get;
    } =
    [
        new(DcatAp + "applicableLegislation", "the applicable legislation, such as the European Health Data Space Regulation",
            Obligation.Mandatory, Obligation.Mandatory, Obligation.Mandatory),
        new(Health + "healthCategory", "a health category", Obligation.Mandatory, Obligation.Mandatory, Obligation.Mandatory),
        new(Health + "hdab", "the health data access body", Obligation.Mandatory, Obligation.Mandatory, Obligation.Mandatory),
        new(Dct + "identifier", "an identifier", Obligation.Mandatory, Obligation.Mandatory, Obligation.Mandatory),
        new(Dcat + "theme", "the theme Health from the EU data-theme table", Obligation.Mandatory, Obligation.Mandatory, Obligation.Mandatory),
        new(Dcat + "contactPoint", "a contact point", Obligation.Recommended, Obligation.Recommended, Obligation.Mandatory),
        new(Dcat + "keyword", "keywords", Obligation.Recommended, Obligation.Recommended, Obligation.Mandatory),

        new(Dct + "type", "the kind of data", Obligation.Optional, Obligation.Optional, Obligation.Mandatory),
        new(Dct + "provenance", "a provenance statement", Obligation.Optional, Obligation.Optional, Obligation.Mandatory),
        new(Dct + "publisher", "a publisher", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(GeoDcatAp + "custodian", "the custodian, the holder of the data",
            Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Health + "healthTheme", "a health theme", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),

        new(Health + "populationCoverage", "the population coverage", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended, "https://datadocumentation.org/ns/datadoc#universe"),
        new(Health + "minTypicalAge", "the minimum typical age", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Health + "maxTypicalAge", "the maximum typical age", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Health + "numberOfUniqueIndividuals", "the number of unique individuals", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Dpv + "hasPersonalData", "the personal data categories", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Dpv + "hasPurpose", "the purpose", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Dpv + "hasLegalBasis", "the legal basis", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Health + "retentionPeriod", "the retention period", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Health + "hasCodingSystem", "the coding systems", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Health + "hasCodeValues", "code values", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Dqv + "hasQualityAnnotation", "a quality certificate", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Adms + "sample", "a sample", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),
        new(Health + "analytics", "analytics", Obligation.Recommended, Obligation.Recommended, Obligation.Recommended),

        new(Dct + "conformsTo", "the standards the data conform to", Obligation.Optional, Obligation.Recommended, Obligation.Optional),
        new(Dct + "language", "the language of the data", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
        new(Dct + "accrualPeriodicity", "the update frequency", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
        new(Dct + "temporal", "a temporal coverage", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
        new(Dcat + "temporalResolution", "the temporal resolution", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
        new(Dcat + "landingPage", "a landing page", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
        new(Foaf + "page", "documentation", Obligation.Optional, Obligation.Optional, Obligation.Recommended),

        new(Dct + "relation", "related resources", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
        new(Dct + "source", "the sources of the data", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
        new(Dct + "isReferencedBy", "the publications that reference the dataset", Obligation.Optional, Obligation.Optional, Obligation.Recommended),
    ];

    /// <summary>One line of the recommended checklist.</summary>
    /// <param name="Predicate">The property the dataset should carry.</param>
    /// <param name="Subject">What that requirement is about.</param>
    /// <param name="Public">How strongly the requirement is asked of a dataset whose access rights are Public.</param>
    /// <param name="Restricted">How strongly it is asked when the access rights are Restricted.</param>
    /// <param name="NonPublic">How strongly it is asked when the access rights are Non-public.</param>
    public sealed record Rule(
        string Predicate,
        string Subject,
        Obligation Public,
        Obligation Restricted,
        Obligation NonPublic,
        string? FieldUri = null);


        /// <summary>
        /// The graph is shared with the caller: this writer only adds triples, and the checklist
        /// also counts whatever was written before Write.
        /// </summary>
        private readonly RdfGraph graph;
        private readonly ExportRecord exportRecord;
        private readonly VocabularyRegistry vocabularies;
        private readonly ExportIssueCollector issues;
        /// <summary>
        /// HealthAgent deduplicates by the term this function returns, so it must give an equal
        /// term each time for the same agent, or repeats are described again.
        /// </summary>
        private readonly Func<AgentRecord, RdfTerm> agentTerm;

        /// <summary>
        /// Holds the terms of agents already given the profile's agent shape, so an agent that is
        /// both access body and custodian gets one description and one contact point.
        /// </summary>
        private readonly HashSet<RdfTerm> describedAgents;

    /// <param name="graph">The graph being written.</param>
    /// <param name="record">The document being written.</param>
    /// <param name="vocabularies">The bundled vocabularies.</param>
    /// <param name="issues">Where problems are recorded.</param>
    /// <param name="agentTerm">Returns the blank node, or IRI, that names an agent.</param>
    public HealthDcatApWriter(RdfGraph graph, ExportRecord record, VocabularyRegistry vocabularies, ExportIssueCollector issues, Func<AgentRecord, RdfTerm> agentTerm)
    {
        this.graph = graph;
        exportRecord = record;
        this.vocabularies = vocabularies;
        this.issues = issues;
        this.agentTerm = agentTerm;
        // Starts empty for each writer, so agents are deduplicated only within one writer's
        // lifetime.
        describedAgents = [];
    }

    /// <summary>
    /// Writes the profile's parts about the dataset. The caller has already written the
    /// DCAT core and the parts shared with DCAT-AP, so this writes what HealthDCAT-AP adds and,
    /// last, the recommended checklist, which looks at the complete graph.
    /// </summary>
    public void Write(RdfTerm dataset)
    {
        // The language is the export language, used for any label that the record does not tag
        // with a language itself.
        DescriptiveRecord descriptive = exportRecord.Descriptive;
        HealthRecord health = descriptive.Health;
        string language = exportRecord.Language;
        // The prefixes only name namespaces for output; every triple below still uses the full
        // IRIs built from the constants.
        graph.Prefix("healthdcatap", Health);
        graph.Prefix("cv", Cv);
        graph.Prefix("dpv", Dpv);
        graph.Prefix("dpvpd", PersonalDataNamespace);
        graph.Prefix("dqv", Dqv);
        graph.Prefix("oa", Oa);
        graph.Prefix("csvw", Csvw);
        graph.Prefix("geodcatap", GeoDcatAp);
        graph.Prefix("eli", Eli);

        // The alternative titles.
        foreach (KeyValuePair<string, string> alternative in descriptive.AlternativeTitle)
            graph.AddLiteral(dataset, Dct + "alternative", alternative.Value, alternative.Key);

        // The health categories, health themes, and coding systems.
        AddConcepts(dataset, Health + "healthCategory", health.HealthCategories, Health + "healthCategory");
        // Inside AddConcepts, a category, theme or coding system with no concept IRI is noted and
        // skipped, and each concept's scheme is described once.
        AddConcepts(dataset, Health + "healthTheme", health.HealthThemes, Health + "healthTheme");
        // Coding systems also get dct:Standard, added once, so the DescribeStandards call below
        // skips a coding system that is also in the health standard table.
        AddConcepts(dataset, Health + "hasCodingSystem", health.CodingSystems, Health + "hasCodingSystem", Dct + "Standard");
        // Code values are written as plain literals with no language tag, one triple per value.
        foreach (string value in health.CodeValues)
            graph.AddLiteral(dataset, Health + "hasCodeValues", value);
        // Only conformsTo values found in the bundled health standard scheme are described here;
        // other values get nothing from this call.
        DescribeStandards(descriptive.ConformsTo, language);

        // The access body and the custodian.
        if (health.AccessBody is not null)
            graph.Add(dataset, Health + "hdab",
                HealthAgent(health.AccessBody, "health data access body", Health + "hdab"));
        if (health.Custodian is not null)
            graph.Add(dataset, GeoDcatAp + "custodian",
                HealthAgent(health.Custodian, "custodian", GeoDcatAp + "custodian"));

        // The publisher gets the profile's agent shape, and the contact point needs an email
        // or a web address.
        if (descriptive.Publisher is not null)
            _ = HealthAgent(descriptive.Publisher, "publisher", Dct + "publisher");
        // This only reports a contact point that has neither an email nor a web address; it writes
        // and removes nothing.
        if (descriptive.Contact is not null && descriptive.Contact.Email is null && descriptive.Contact.Url is null)
            issues.Required($"{ProfileName} requires an email address or a web address on the contact point, {descriptive.Contact.Name}.",
                Dcat + "contactPoint");
        // WriteVariables always writes hasStructuredData as true, and it raises a requirement when
        // no data file lists variables.
        WriteVariables(dataset);

        // The number of records, which DCAT does not cover.
        long records = exportRecord.DataFiles.Sum(file => Math.Max(file.RecordCount, 0L));
        // Negative record counts are clamped to zero before summing, so files with 100, -1 and 50
        // records give 150. A zero total writes nothing.
        if (records > 0)
            graph.AddTyped(dataset, Health + "numberOfRecords", RdfGraph.FormatInteger(records), Xsd + "nonNegativeInteger");
        // Each count is written only when present and non-negative, as an xsd:nonNegativeInteger.
        AddCount(dataset, Health + "numberOfUniqueIndividuals", health.UniqueIndividuals, "number of unique individuals", Health + "numberOfUniqueIndividuals");
        AddCount(dataset, Health + "minTypicalAge", health.MinTypicalAge, "minimum typical age", Health + "minTypicalAge");
        AddCount(dataset, Health + "maxTypicalAge", health.MaxTypicalAge, "maximum typical age", Health + "maxTypicalAge");
        // Both ages are still written when the minimum exceeds the maximum, for example 65 and 18;
        // only a note is raised.
        if (health.MinTypicalAge is not null && health.MaxTypicalAge is not null && health.MinTypicalAge > health.MaxTypicalAge)
            issues.Note("The minimum typical age is greater than the maximum typical age.", Health + "minTypicalAge");

        // The population coverage, the retention period, and personal data.
        foreach (KeyValuePair<string, string> universe in descriptive.Universe)
            graph.AddLiteral(dataset, Health + "populationCoverage", universe.Value, universe.Key);
        // The retention period becomes a blank dct:PeriodOfTime node, with start and end dates
        // taken from IsoStart and IsoEnd of the same value. It is linked to the dataset only after
        // its dates are added.
        if (health.RetentionPeriod is not null)
        {
            RdfTerm retention = graph.NewBlank("retention");
            graph.AddType(retention, Dct + "PeriodOfTime");
            DcatExporter.AddDate(graph, retention, Dcat + "startDate", ExportFormatting.IsoStart(health.RetentionPeriod));
            DcatExporter.AddDate(graph, retention, Dcat + "endDate", ExportFormatting.IsoEnd(health.RetentionPeriod));
            graph.Add(dataset, Health + "retentionPeriod", retention);
        }
        foreach (TermRecord term in health.PersonalData)
        {
            // Only IRIs that start with the DPV personal data namespace, compared case-sensitively
            // and ordinally, are kept. A term with no IRI, or an IRI in another namespace, is
            // noted and skipped.
            if (term.Uri is null || !term.Uri.StartsWith(PersonalDataNamespace, StringComparison.Ordinal))
            {
                issues.Note($"The personal data category \"{term.Label}\" is not a term of the DPV personal data vocabulary, so it was omitted.", Dpv + "hasPersonalData");
                continue;
            }
            RdfTerm value = RdfTerm.Iri(term.Uri);
            graph.Add(dataset, Dpv + "hasPersonalData", value);
            // AddTypeOnce lets the type and the label go on a category only the first time it is
            // typed, so a category listed twice gets one prefLabel.
            if (AddTypeOnce(value, Dpv + "PersonalData"))
                graph.AddLiteral(value, Skos + "prefLabel", term.Label, language);
        }
        // A purpose or legal basis with no non-blank text in any language writes nothing;
        // otherwise one blank node carries one description per language.
        AddStatement(dataset, Dpv + "hasPurpose", Dpv + "Purpose", "purpose", health.Purpose);
        AddStatement(dataset, Dpv + "hasLegalBasis", Dpv + "LegalBasis", "legalBasis", health.LegalBasis);

        // The quality certificates.
        foreach (string certificate in ValidIris(health.QualityCertificates, Dqv + "hasQualityAnnotation"))
        {
            // Each valid certificate IRI becomes its own annotation node, with the dataset as
            // target, the certificate as body and dqv:qualityAssessment as motivation. ValidIris
            // has already noted the invalid ones.
            RdfTerm annotation = graph.NewBlank("quality");
            graph.AddType(annotation, Dqv + "QualityCertificate");
            graph.Add(annotation, Oa + "hasTarget", dataset);
            graph.AddIri(annotation, Oa + "hasBody", certificate);
            graph.AddIri(annotation, Oa + "motivatedBy", Dqv + "qualityAssessment");
            graph.Add(dataset, Dqv + "hasQualityAnnotation", annotation);
        }

        // The samples and analytics.
        AddDistributions(dataset, Adms + "sample", "sample", "Sample", health.Samples, Adms + "sample", language);
        // Samples and analytics share AddDistributions; the label starts each title, as in Sample
        // of the dataset title.
        AddDistributions(dataset, Health + "analytics", "analytics", "Analytics", health.Analytics, Health + "analytics", language);

        // The documentation page and the temporal resolution.
        foreach (string page in ValidIris(health.Documentation, Foaf + "page"))
            graph.AddIri(dataset, Foaf + "page", page);
        if (health.TemporalResolution is not null)
        {
            // The value is trimmed before matching, so surrounding spaces do not cause a
            // rejection, and the trimmed form is what gets written.
            string resolution = health.TemporalResolution.Trim();
            // Duration accepts forms such as P1D, PT12H or P1Y2M. A bare P or PT, or a number
            // without a unit letter such as P1, fails and is noted.
            if (Duration().IsMatch(resolution))
                graph.AddTyped(dataset, Dcat + "temporalResolution", resolution, Xsd + "duration");
            else issues.Note($"The temporal resolution \"{resolution}\" is not an ISO 8601 duration such as P1D, so it was omitted.", Dcat + "temporalResolution");
        }

        // The applicable legislation is written on every catalog, dataset, distribution, and
        // series in the graph; a data service is not among them.
        IReadOnlyList<string> legislation = ValidIris(health.ApplicableLegislation, DcatAp + "applicableLegislation");
        // Legislation goes on every resource typed as one of these classes in the graph at this
        // point, including resources the caller wrote, so it has to run after those resources are
        // typed.
        string[] resources = [Dcat + "Catalog", Dcat + "Dataset", Dcat + "Distribution", Dcat + "DatasetSeries"];
        // Each subject list is copied with ToList before the inner loop adds triples, so the query
        // is never read while the graph grows. Distinct keeps a subject typed twice with the same
        // class from getting each IRI twice.
        foreach (string classIri in resources)
            foreach (RdfTerm subject in graph.Triples
                .Where(triple => triple.Predicate == "http://www.w3.org/1999/02/22-rdf-syntax-ns#type" && triple.Object.Value == classIri)
                .Select(triple => triple.Subject)
                .Distinct()
                .ToList())
                foreach (string iri in legislation)
                    graph.AddIri(subject, DcatAp + "applicableLegislation", iri);

        // A source link is flagged, since the profile expects the source to be described in
        // the same document.
        if (descriptive.TypedRelations.Any(relation => relation.Property == Dct + "source"))
            issues.Note($"{ProfileName} expects a source to be a dataset described in the same document, so a validator reports each source link as lacking that description.", Dct + "source");

        // The ranges of the properties this profile uses, written last so that everything that
        // adds an object is already in place.
        AddRangeClasses();

        // AddRangeClasses, just before, follows the legislation loop so that legislation IRIs also
        // get eli:LegalResource. The checklist comes last because it reads the dataset's
        // predicates from the finished graph, and anything added after it would not count.
        WriteChecklist(dataset);
    }

    /// <summary>
    /// The class given to each IRI object of these properties, so that every linked resource
    /// carries the type of its property's range.
    /// </summary>
    private static readonly (string predicate, string range)[] RangeClasses =
    [
        ("http://purl.org/dc/terms/accessRights", "http://purl.org/dc/terms/RightsStatement"),
        ("http://purl.org/dc/terms/accrualPeriodicity", "http://purl.org/dc/terms/Frequency"),
        ("http://purl.org/dc/terms/conformsTo", "http://purl.org/dc/terms/Standard"),
        ("http://purl.org/dc/terms/format", "http://purl.org/dc/terms/MediaTypeOrExtent"),
        ("http://purl.org/dc/terms/language", "http://purl.org/dc/terms/LinguisticSystem"),
        ("http://purl.org/dc/terms/license", "http://purl.org/dc/terms/LicenseDocument"),
        ("http://www.w3.org/ns/dcat#mediaType", "http://purl.org/dc/terms/MediaType"),
        ("http://www.w3.org/ns/dcat#landingPage", "http://xmlns.com/foaf/0.1/Document"),
        ("http://xmlns.com/foaf/0.1/homepage", "http://xmlns.com/foaf/0.1/Document"),
        ("http://xmlns.com/foaf/0.1/page", "http://xmlns.com/foaf/0.1/Document"),
        ("http://data.europa.eu/m8g/contactPage", "http://xmlns.com/foaf/0.1/Document"),
        ("http://data.europa.eu/r5r/applicableLegislation", "http://data.europa.eu/eli/ontology#LegalResource"),
    ];

    /// <summary>
    /// For each predicate in RangeClasses, gives every distinct IRI object in the whole graph, not
    /// only the dataset's objects, its range class once. Literal and blank-node objects are left
    /// alone.
    /// </summary>
    private void AddRangeClasses()
    {
        // The objects are collected with ToList before AddTypeOnce adds type triples to the same
        // graph.
        foreach ((string predicate, string value) in RangeClasses)
            foreach (RdfTerm term in graph.Triples
                .Where(triple => triple.Predicate == predicate && triple.Object.Kind == RdfTermKind.Iri)
                .Select(triple => triple.Object)
                .Distinct()
                .ToList())
                _ = AddTypeOnce(term, value);
    }

    // -- The checklist ---------------------------------------------------

    /// <summary>How far the access rights go beyond public data.</summary>
    private enum AccessLevel
    {
        /// <summary>
        /// The order mirrors Rule's three obligation columns: Public, Restricted, NonPublic.
        /// </summary>
        Public,
        Restricted,
        NonPublic,
    }

    /// <summary>
    /// Picks one column of every rule according to the access rights. It then reports each rule at
    /// Mandatory or Recommended level in that column whose predicate the dataset lacks. Optional
    /// items are never reported.
    /// </summary>
    private void WriteChecklist(RdfTerm dataset)
    {
        TermRecord? rights = exportRecord.Descriptive.AccessRights;
        // Only the three exact EU access-right IRIs map to a level; missing rights, a rights term
        // with no Uri, or any other IRI give null.
        AccessLevel? level = rights?.Uri switch
        {
            EuAccessRight + "PUBLIC" => AccessLevel.Public,
            EuAccessRight + "RESTRICTED" => AccessLevel.Restricted,
            EuAccessRight + "NON_PUBLIC" => AccessLevel.NonPublic,
            _ => null,
        };
        // After the missing or unknown rights are reported, the check still runs, using the Public
        // column and no suffix.
        if (level is null)
        {
            issues.Required(rights is null
                ? $"{ProfileName} requires the access rights: Public, Restricted, or Non-public."
                : $"{ProfileName} accepts only Public, Restricted, or Non-public from the EU access right table as the access rights; \"{rights.Label}\" is none of them.",
                Dct + "accessRights");
        }
        // The suffix marks items asked for more strongly than for public data. For Public or
        // unknown rights it is empty.
        string suffix = level switch
        {
            AccessLevel.Restricted => " for restricted data",
            AccessLevel.NonPublic => " for non-public data",
            _ => string.Empty,
        };
        // An item counts as present when any triple has the dataset as subject and that predicate,
        // whatever its object. Predicates must match rule IRIs exactly, because the comparison is
        // ordinal.
        HashSet<string> present = graph.About(dataset).Select(triple => triple.Predicate).ToHashSet(StringComparer.Ordinal);

        // Only the Health theme counts as the theme.
        if (!graph.Triples.Contains(new RdfTriple(dataset, Dcat + "theme", RdfTerm.Iri(HealthTheme))))
            _ = present.Remove(Dcat + "theme");

        // Required items first, then recommended ones, keeping the checklist's own order within each.
        foreach (Obligation needed in (ReadOnlySpan<Obligation>)
            [Obligation.Mandatory, Obligation.Recommended])
        foreach (Rule rule in Rules)
        {
            // Unknown rights fall to the Public column through the discard arm.
            Obligation why = level switch
            {
                AccessLevel.Restricted => rule.Restricted,
                AccessLevel.NonPublic => rule.NonPublic,
                _ => rule.Public,
            };
            // Each pass visits every rule, but a rule is reported only in the pass that matches
            // its obligation, so required items come before recommended ones and no rule is
            // reported twice.
            if (why != needed || present.Contains(rule.Predicate))
                continue;
            // This relies on the enum order Optional < Recommended < Mandatory. Keywords are
            // Mandatory for non-public data and only Recommended for public data, so the message
            // reads requires keywords for non-public data. An item at the same level as for public
            // data gets no suffix.
            string subject = why > rule.Public ? rule.Subject + suffix : rule.Subject;
            // The issue points to FieldUri when a rule sets one, so the population coverage is
            // reported against the datadoc universe field instead of its predicate.
            string field = rule.FieldUri ?? rule.Predicate;
            if (why == Obligation.Mandatory)
            {
                issues.Required($"{ProfileName} requires {subject}.", field);
            }
            else
            {
                issues.Recommended($"{ProfileName} recommends {subject}.", field);
            }
        }
    }

    // -- Concepts, schemes, and standards ---------------------------------

    private void AddConcepts(RdfTerm subject, string predicate, List<TermRecord> terms, string fieldUri, string? extraType = null)
    {
        // Each term is written through DcatExporter.AddConcept in the export language. fieldUri is
        // used only as the place where notes about skipped terms point.
        foreach (TermRecord term in terms)
        {
            if (term.Uri is null)
            {
                issues.Note($"\"{term.Label}\" has no concept IRI, so it was omitted.", fieldUri);
                continue;
            }
            DcatExporter.AddConcept(graph, subject, predicate, term, exportRecord.Language);
            if (extraType is not null)
                _ = AddTypeOnce(RdfTerm.Iri(term.Uri), extraType);
            // The scheme is passed on for every written term, but DescribeScheme ignores a null
            // scheme IRI and writes each scheme only once.
            DescribeScheme(term.SchemeUri, term.SchemeTitle);
        }
    }

    /// <summary>
    /// Describes a concept scheme as a skos:ConceptScheme with its title, once.
    /// </summary>
    private void DescribeScheme(string? schemeUri, string? title)
    {
        // AddTypeOnce doubles as the once-only guard: when the scheme already has
        // skos:ConceptScheme, whether from this writer or from earlier triples, no second title is
        // added.
        if (schemeUri is null || !AddTypeOnce(RdfTerm.Iri(schemeUri), Skos + "ConceptScheme"))
            return;
        graph.AddLiteral(RdfTerm.Iri(schemeUri), Dct + "title", title, exportRecord.Language);
    }

    /// <summary>
    /// Describes the standards a dataset conforms to that are in the health standard table.
    /// </summary>
    private void DescribeStandards(List<string> standards, string language)
    {
        // Without the bundled standard scheme, every lookup gives null and nothing is written.
        ConceptScheme? scheme = vocabularies.Get(StandardScheme);
        foreach (string uri in standards)
        {
            // Values are trimmed only for the lookup; the concept's own Uri is what gets written.
            Concept? concept = scheme?.FindByUri(uri.Trim());
            if (concept is null)
                continue;
            RdfTerm term = RdfTerm.Iri(concept.Uri);
            // A standard already typed dct:Standard, from an earlier value or as a coding system,
            // is not described again.
            if (!AddTypeOnce(term, Dct + "Standard"))
                continue;
            graph.AddType(term, Skos + "Concept");
            graph.AddLiteral(term, Skos + "prefLabel", concept.DisplayLabel(language), language);
            graph.AddIri(term, Skos + "inScheme", StandardScheme);
            // scheme cannot be null here, because concept was found through it. The scheme gets
            // its type and title only with the first standard written.
            DescribeScheme(StandardScheme, scheme!.DisplayTitle(language));
        }
    }

    // -- Agents -----------------------------------------------------------

    /// <summary>
    /// Writes an agent with the profile's agent shape: a type, a description, and a contact
    /// point, once per agent.
    /// </summary>
    private RdfTerm HealthAgent(AgentRecord agent, string role, string fieldUri)
    {
        // The term comes from the caller's function, so links written elsewhere point at the same
        // node.
        RdfTerm term = agentTerm(agent);
        // HashSet.Add returns false for a term already seen. A later role therefore reuses the
        // first description and contact point, and any Required issue about contacts is raised
        // only for the first role.
        if (!describedAgents.Add(term))
            return term;
        // The agent type is written only when it has a concept IRI; a type with only a label is
        // dropped without a note.
        if (agent.Type?.Uri is not null)
        {
            DcatExporter.AddConcept(graph, term, Dct + "type", agent.Type, exportRecord.Language);
            DescribeScheme(agent.Type.SchemeUri, agent.Type.SchemeTitle);
        }
        Dictionary<string, string> description = Texts(agent.Description);
        // The description in the export language is used if it is non-blank; otherwise the first
        // non-blank entry in dictionary order is used. Only one language is ever written.
        KeyValuePair<string, string> shown = description.ContainsKey(exportRecord.Language)
            ? new KeyValuePair<string, string>(exportRecord.Language, description[exportRecord.Language])
            : description.FirstOrDefault();
        graph.AddLiteral(term, Dct + "description", shown.Value, shown.Key);

        // With neither a contact email nor a contact page, the web address stands in as the
        // contact page, with a note.
        string? email = ExportFormatting.NullIfEmpty(agent.Email)?.Trim();
        string? contactPage = DcatExporter.ValidIri(agent.ContactPage, null, issues);
        // The web address stands in only when both the email and the contact page are absent and
        // the address passes IsValidIri, and it is trimmed before use.
        if (contactPage is null && email is null && RdfGraph.IsValidIri(agent.Url))
        {
            contactPage = agent.Url.Trim();
            issues.Note($"The {role}, {agent.Name}, has no contact email or contact page, so its web address was written as the contact page.", fieldUri);
        }
        // When the agent cannot be reached at all, no contact point node is written rather than an
        // empty one.
        if (email is null && contactPage is null)
        {
            issues.Required($"{ProfileName} requires a contact email or a contact page for the {role}, {agent.Name}.", fieldUri);
            return term;
        }
        // Either the email or the contact page may still be null here, and so may the telephone;
        // each is still passed to the graph's add methods.
        RdfTerm contact = graph.NewBlank("contactPoint");
        graph.AddType(contact, Cv + "ContactPoint");
        graph.AddLiteral(contact, Cv + "email", email);
        graph.AddIri(contact, Cv + "contactPage", contactPage);
        graph.AddLiteral(contact, Cv + "telephone", agent.Telephone);
        graph.Add(term, Cv + "contactPoint", contact);
        return term;
    }

    // -- Variables --------------------------------------------------------

    private void WriteVariables(RdfTerm dataset)
    {
        DescriptiveRecord descriptive = exportRecord.Descriptive;
        string language = exportRecord.Language;
        // Only data files that list variables are described; files without any are left out of the
        // table group.
        List<StructuralRecord> files = exportRecord.DataFiles.Where(file => file.Variables.Count > 0).ToList();
        // hasStructuredData is written before the check, so it is present even when the
        // requirement below is raised.
        graph.AddTyped(dataset, Health + "hasStructuredData", "true", Xsd + "boolean");
        if (files.Count == 0)
        {
            issues.Required($"{ProfileName} requires a description of the variables of structured data, and the file has none.");
            return;
        }
        // The title falls back to the first described file's name, then to the words the dataset.
        string datasetTitle = exportRecord.Text(descriptive.Title) ?? files[0].FileName ?? "the dataset";
        RdfTerm group = graph.NewBlank("variables");
        graph.AddType(group, Csvw + "TableGroup");
        graph.AddLiteral(group, Dct + "title", "Variables of " + datasetTitle, language);
        // usedLabel counts variables whose label stood in for a missing description. untitled
        // counts variables with neither, and both are reported once after the loop.
        int usedLabel = 0;
        int untitled = 0;
        foreach (StructuralRecord file in files)
        {
            RdfTerm table = graph.NewBlank("table");
            graph.AddType(table, Csvw + "Table");
            // Frame labels give one title per language. Without them, the file name, or else the
            // dataset title, is written in the export language.
            if (file.FrameLabel.Count > 0)
            {
                foreach (KeyValuePair<string, string> frame in file.FrameLabel)
                    graph.AddLiteral(table, Dct + "title", frame.Value, frame.Key);
            }
            else graph.AddLiteral(table, Dct + "title", file.FileName ?? datasetTitle, language);
            graph.Add(group, Csvw + "table", table);
            foreach (VariableRecord variable in file.Variables)
            {
                RdfTerm column = graph.NewBlank("column");
                graph.AddType(column, Csvw + "Column");
                // Every column carries its name as csvw:name, and also as its title when it has no
                // non-blank label.
                graph.AddLiteral(column, Csvw + "name", variable.Name);
                Dictionary<string, string> labels = Texts(variable.Label);
                Dictionary<string, string> descriptions = Texts(variable.Description);
                if (labels.Count > 0)
                {
                    foreach (KeyValuePair<string, string> label in labels)
                        graph.AddLiteral(column, Csvw + "title", label.Value, label.Key);
                }
                else graph.AddLiteral(column, Csvw + "title", variable.Name);
                // For example, a variable with only an English label gets that label as its
                // description and adds one to usedLabel. A variable with neither a label nor a
                // description adds one to untitled and gets no description triple.
                if (descriptions.Count == 0 && labels.Count > 0)
                {
                    // This shares the labels dictionary instead of copying it, which is harmless
                    // because it is only read afterwards.
                    descriptions = labels;
                    usedLabel++;
                }
                if (descriptions.Count == 0)
                    untitled++;
                foreach (KeyValuePair<string, string> description in descriptions)
                    graph.AddLiteral(column, Dct + "description", description.Value, description.Key);
                graph.AddLiteral(column, Csvw + "datatype", CsvwDatatypes.For(variable.DataType));
                graph.Add(table, Csvw + "column", column);
            }
        }
        // The group is linked to the dataset only after all its tables and columns are built.
        graph.Add(dataset, Health + "hasVariables", group);
        // The counts use the N0 format, so their digit grouping follows the current culture.
        if (usedLabel > 0)
            issues.Note($"{usedLabel:N0} {(usedLabel == 1 ? "variable has" : "variables have")} no description, so the label was written as the description.");
        if (untitled > 0)
            issues.Required($"{ProfileName} requires a description of every variable; {untitled:N0} {(untitled == 1 ? "variable has" : "variables have")} neither a description nor a label.");
    }

    // -- Helpers ----------------------------------------------------------

    /// <summary>The non-blank values of a per-language table.</summary>
    private static Dictionary<string, string> Texts(Dictionary<string, string> values)
        => values.Where(pair => !string.IsNullOrWhiteSpace(pair.Value)).ToDictionary(pair => pair.Key, pair => pair.Value);

    /// <summary>
    /// Adds a non-negative count, flagging a negative one.
    /// </summary>
    private void AddCount(RdfTerm dataset, string predicate, long? value, string subject, string fieldUri)
    {
        // Null means unknown and writes nothing, silently. A negative value is noted and dropped,
        // while zero is written.
        if (value is null)
            return;
        if (value < 0)
        {
            issues.Note($"The {subject} is negative, so it was omitted.", fieldUri);
            return;
        }
        graph.AddTyped(dataset, predicate, RdfGraph.FormatInteger(value.Value), Xsd + "nonNegativeInteger");
    }

    /// <summary>
    /// Adds a typed statement carrying the non-blank description in each language, if there is any.
    /// </summary>
    private void AddStatement(RdfTerm dataset, string predicate, string typeIri, string hint, Dictionary<string, string> text)
    {
        // Blank values are dropped first, so a statement whose only text is whitespace writes no
        // node.
        Dictionary<string, string> values = Texts(text);
        if (values.Count == 0)
            return;
        RdfTerm statement = graph.NewBlank(hint);
        graph.AddType(statement, typeIri);
        foreach (KeyValuePair<string, string> pair in values)
            graph.AddLiteral(statement, Dct + "description", pair.Value, pair.Key);
        graph.Add(dataset, predicate, statement);
    }

    /// <summary>
    /// Adds a distribution per valid URL under the dataset's <paramref name="predicate"/>: the
    /// samples and the analytics.
    /// </summary>
    private void AddDistributions(RdfTerm dataset, string predicate, string hint, string label, List<string> urls, string fieldUri, string language)
    {
        // The dataset title is read once and used in the title of every distribution.
        string? title = exportRecord.Text(exportRecord.Descriptive.Title);
        foreach (string url in ValidIris(urls, fieldUri))
        {
            RdfTerm distribution = graph.NewBlank(hint);
            graph.AddType(distribution, Dcat + "Distribution");
            graph.AddLiteral(distribution, Dct + "title", title is null ? label : $"{label} of {title}", language);
            graph.AddIri(distribution, Dcat + "accessURL", url);
            // The format is judged from the URL's path alone, so for a URL ending in /s.csv?v=2
            // only the path ending in .csv counts. A value that is not an absolute URI is passed
            // whole.
            string path = Uri.TryCreate(url, UriKind.Absolute, out Uri? uri) ? uri.AbsolutePath : url;
            graph.AddIri(distribution, Dct + "format", DcatExporter.EuFileTypeIri(path));
            graph.Add(dataset, predicate, distribution);
        }
    }

    /// <summary>
    /// The valid IRIs among the values, trimmed, after flagging the rest.
    /// </summary>
    private List<string> ValidIris(List<string> values, string fieldUri)
    {
        List<string> result = [];
        foreach (string value in values)
        {
            // Values are tested untrimmed by IsValidIri, then stored trimmed. Rejected values are
            // noted with their original text, and accepted ones keep their input order.
            if (RdfGraph.IsValidIri(value))
                result.Add(value.Trim());
            else issues.Note($"\"{value}\" is not a valid web address and was omitted.", fieldUri);
        }
        return result;
    }

    /// <summary>
    /// Adds a type unless the term already has it, returning whether it was added.
    /// </summary>
    private bool AddTypeOnce(RdfTerm term, string typeIri)
    {
        // Only this term's own triples are searched, for rdf:type with exactly this IRI. Callers
        // use the returned flag as a once-only guard, so that labels and titles follow only the
        // first typing.
        if (graph.About(term).Any(triple => triple.Predicate == "http://www.w3.org/1999/02/22-rdf-syntax-ns#type" && triple.Object.Value == typeIri))
            return false;
        graph.AddType(term, typeIri);
        return true;
    }

    /// <summary>
    /// An ISO 8601 duration, such as P1D or PT12H.
    /// </summary>
    [GeneratedRegex(@"^-?P(?=.)(\d+Y)?(\d+M)?(\d+W)?(\d+D)?(T(?=.)(\d+H)?(\d+M)?(\d+(\.\d+)?S)?)?$")]
    private static partial Regex Duration();
    }
