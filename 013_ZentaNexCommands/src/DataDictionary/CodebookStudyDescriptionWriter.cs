/*
 * Fills a DDI Codebook XML skeleton from a catalogue record. Apply sets the schema location for
 * DDI 2.5 or 2.6 and resolves one landing URL. It then runs a fixed sequence of writers over
 * docDscr, the study citation, stdyInfo, method, dataAccs, othrStdyMat, each fileDscr and each
 * var, and finally reports checklist issues. Most writers remove or empty the element they own,
 * rebuild it, and place it with Insert, InsertElement or Reorder against the static order arrays,
 * so siblings keep schema order. The only shared state is those read-only tables; version-specific
 * attributes are gated on options.DdiVersion, and gaps are reported to the ExportIssueCollector
 * rather than thrown.
 */
using System.Globalization;
using System.Xml.Linq;
using Renbetra.Catalog.Domain;
using Renbetra.Data.CommandContracts.Options;
using ZentaNex.Commands.Export;

namespace ZentaNex.Commands.DataDictionary;

/// <summary>
/// Fills in the study description and file description of a merged codebook skeleton: everything
/// that comes from the catalogue record rather than from the instance's own description.
/// </summary>
public static class CodebookStudyDescriptionWriter
{
    /// <summary>
    /// Used for every version other than Ddi26; the DDI 2.6 schema location is written inline in
    /// Apply.
    /// </summary>
    private const string Codebook25SchemaLocation =
        "ddi:codebook:2_5 https://ddialliance.org/Specification/DDI-Codebook/2.5/XMLSchema/codebook.xsd";
    /// <summary>
    /// The three COAR constants are written by WriteDataAccess only when CoarAccessRight maps the
    /// record's access right; vocabInstanceURI is CoarTermPrefix followed by the mapped id.
    /// </summary>
    private const string CoarVocabularyName = "COAR Access Right Vocabulary";
    private const string CoarVocabularyUri = "https://vocabularies.coar-repositories.org/access_rights/";
    private const string CoarTermPrefix = "http://purl.org/coar/access_right/";
    /// <summary>
    /// Compared with ordinal equality in CoarAccessRight, so only a scheme URI that matches
    /// exactly, in the same case and with no trailing slash, is mapped to a COAR term.
    /// </summary>
    private const string EuAccessRightScheme = "http://publications.europa.eu/resource/authority/access-right";
    /// <summary>
    /// VocabularyUri appends notation, version and a languageVersion query to this prefix for
    /// vocabularies it recognises by scheme URI.
    /// </summary>
    private const string CessdaVocabularyPrefix = "https://vocabularies.cessda.eu/v2/vocabularies/";

    /// <summary>
    /// Apply declares this namespace on the root under the xsi prefix, so the schemaLocation
    /// attribute serialises as xsi:schemaLocation instead of with a generated prefix.
    /// </summary>
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";

    // Vocabulary labels used by the CESSDA Data Catalogue profile (Appendix C), keyed by scheme
    // notation; other schemes keep the scheme's own title.
    private static readonly Dictionary<string, string> ProfileVocabularyNames =
        new(StringComparer.Ordinal)
        {
            ["AnalysisUnit"] = "DDI Analysis Unit",
            ["TimeMethod"] = "DDI Time Method",
            ["SamplingProcedure"] = "DDI Sampling Procedure",
            ["ModeOfCollection"] = "DDI Mode of Collection",
            ["TopicClassification"] = "CESSDA Topic Classification"
        };

    // Schema orders. The skeleton already follows them; insertions and additions are placed to
    // keep that order without disturbing anything else.
    private static readonly string[] CodebookOrder =
        { "docDscr", "stdyDscr", "fileDscr", "dataDscr", "otherMat" };

    /// <summary>
    /// Orders the children of citation; WriteCitation uses it for every Insert and InsertElement
    /// under citation, so elements created late (serStmt, verStmt, biblCit, holdings) still land
    /// between the right neighbours.
    /// </summary>
    private static readonly string[] CitationOrder =
        { "titlStmt", "rspStmt", "prodStmt", "distStmt", "serStmt", "verStmt", "biblCit", "holdings", "notes" };

    /// <summary>
    /// Applied with Reorder after prodStmt is rebuilt, so language, fundAg and grantNo end up
    /// grouped in this sequence.
    /// </summary>
    private static readonly string[] ProductionOrder =
        { "language", "producer", "copyright", "license", "prodDate", "prodPlac", "software", "fundAg", "grantNo" };

    /// <summary>
    /// Children of stdyDscr; method, dataAccs and othrStdyMat are rebuilt and placed by position in
    /// this list, not appended at the end.
    /// </summary>
    private static readonly string[] StudyDescriptionOrder =
        { "citation", "stdyAuthorization", "stdyInfo", "method", "dataAccs", "othrStdyMat", "notes" };

    /// <summary>
    /// WriteStudyInfo appends geography per spatial extent, interleaving geogCover and geoBndBox;
    /// Reorder with this list groups every geogCover before every geoBndBox.
    /// </summary>
    private static readonly string[] SummaryOrder =
        { "timePrd", "collDate", "nation", "geogCover", "geogUnit", "geoBndBox", "boundPoly", "anlyUnit",
          "universe", "dataKind" };

    /// <summary>
    /// restrctn, citReq and conditions are appended in varying order depending on the DDI version;
    /// Reorder with this list puts restrctn before citReq before conditions.
    /// </summary>
    private static readonly string[] UseStatementOrder =
        { "confDec", "specPerm", "restrctn", "contact", "citReq", "deposReq", "conditions", "disclaimer" };

    /// <summary>
    /// Children of fileTxt; dataFingerprint, fileCont, dimensns and fileType are added only when
    /// missing and are placed by this list among whatever the skeleton already has.
    /// </summary>
    private static readonly string[] FileTextOrder =
        { "fileName", "fileCitation", "dataFingerprint", "fileCont", "fileStrc", "dimensns", "fileType", "format",
          "filePlac", "dataChck", "ProcStat", "dataMsng", "software", "verStmt", "notes" };

    /// <summary>
    /// Used when adding labl translations, qstn, sumStat, invalrng, universe, txt and concept to a
    /// var, so each lands at its rank among the skeleton's existing children.
    /// </summary>
    private static readonly string[] VariableOrder =
        { "location", "labl", "imputation", "security", "embargo", "respUnit", "anlysUnit", "qstn", "valrng",
          "invalrng", "undocCod", "universe", "TotlResp", "sumStat", "txt", "stdCatgry", "catgryGrp", "catgry",
          "codInstr", "verStmt", "concept", "derivation", "varFormat", "geoMap", "notes" };

    // DDI 2.x sumStat @type values. Anything else is written as type="other" with the name in
    // @otherType, which keeps the XML valid while preserving the original value.
    private static readonly HashSet<string> SummaryStatisticTypes = new(StringComparer.Ordinal)
    {
        "mean", "medn", "mode", "vald", "invd", "min", "max", "stdev", "other"
    };

    /// <summary>
    /// Precondition: the document is a codebook skeleton whose root name carries the DDI namespace,
    /// since every element is built in root.Name.Namespace. The writers depend on this call order:
    /// stdyDscr exists before any study writer runs. WriteSubjects runs from inside WriteStudyInfo,
    /// and ReportChecklist runs last and only reads the record.
    /// </summary>
    public static void Apply(
        XDocument document,
        ExportRecord record,
        DdiStudyFields study,
        DdiExportOptions options,
        IReadOnlyList<DataFileFacts> files,
        ExportIssueCollector issues)
    {
        // A document without a root is left unchanged, and no issues are reported for it.
        var root = document.Root;
        if (root is null)
        {
            return;
        }

        var ns = root.Name.Namespace;
        // Declares xmlns:xsi on the root so that the next attribute gets the xsi prefix.
        root.SetAttributeValue(XNamespace.Xmlns + "xsi", Xsi.NamespaceName);
        root.SetAttributeValue(Xsi + "schemaLocation",
            options.DdiVersion == DdiVersion.Ddi26
                ? "ddi:codebook:2_6 https://ddialliance.org/Specification/DDI-Codebook/2.6/XMLSchema/codebook.xsd"
                : Codebook25SchemaLocation);

        // Landing URL precedence: the option's dataset URL (unless NullIfEmpty turns it into
        // null), then the record's landing page, then its DOI URL. The same value feeds docDscr
        // holdings, the study holdings, accsPlac and the checklist.
        var landing = ExportFormatting.NullIfEmpty(options.DatasetUrl) ??
                      record.Descriptive.LandingPage ?? record.Descriptive.DoiUrl;
        // Looked up first so a skeleton's stdyDscr is reused; when absent it is created between
        // docDscr and fileDscr per CodebookOrder.
        var studyDescription = root.Element(ns + "stdyDscr") ?? Insert(root, ns + "stdyDscr", CodebookOrder);

        // docDscr is written against the root, not stdyDscr; InsertElement still places it first
        // because docDscr ranks lowest in CodebookOrder.
        WriteDocumentDescription(ns, root, record, options, landing);
        WriteCitation(ns, studyDescription, record, study, options, landing, issues);
        WriteStudyInfo(ns, studyDescription, record, study, options, issues);
        WriteMethod(ns, studyDescription, record, study, options);
        WriteDataAccess(ns, studyDescription, record, options, landing);
        WriteOtherMaterial(ns, studyDescription, record, options);
        WriteFileDescription(ns, root, record, options, files);
        WriteVariables(ns, root, record, study);
        // Runs after all writing but only inspects the record, study fields, options and landing
        // value, so its issues do not depend on what the skeleton contained.
        ReportChecklist(record, study, options, landing, issues);
    }

    // --- docDscr -------------------------------------------------------------------------------

    private static void WriteDocumentDescription(XNamespace ns, XElement root, ExportRecord record,
        DdiExportOptions options, string? landing)
    {
        var descriptive = record.Descriptive;
        var language = record.Language;
        // True only for DDI 2.6; it gates 2.6-only attributes such as isPersistentIdentifier and
        // agent attributes.
        var ddi2 = options.DdiVersion == DdiVersion.Ddi26;

        var docDescription = root.Element(ns + "docDscr") ?? Insert(root, ns + "docDscr", CodebookOrder);
        // docDscr is rebuilt from scratch, so whatever the skeleton held there is discarded.
        docDescription.RemoveNodes();

        var citation = new XElement(ns + "citation");

        var titleStatement = new XElement(ns + "titlStmt");
        // record.Text returning null falls back to an empty string, so titl is always present in
        // the document citation.
        var title = new XElement(ns + "titl", record.Text(descriptive.Title) ?? string.Empty);
        title.SetAttributeValue(XNamespace.Xml + "lang", language);
        titleStatement.Add(title);
        // The record's DOI is written as stored with agency DOI; unlike the study-level IDNo
        // elements it is not passed through ToBareDoi.
        if (descriptive.Doi is not null)
        {
            var identifier = new XElement(ns + "IDNo", descriptive.Doi);
            identifier.SetAttributeValue("agency", "DOI");
            if (ddi2)
            {
                identifier.SetAttributeValue("isPersistentIdentifier", "true");
            }

            titleStatement.Add(identifier);
        }

        citation.Add(titleStatement);

        var productionStatement = new XElement(ns + "prodStmt");
        // The CESSDA profile allows only YYYY or YYYY-MM-DD on dates: the production date is today.
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        // The same yyyy-MM-dd string is both the element text and its @date, taken from UTC, so an
        // export near midnight may carry the next or previous local day.
        var productionDate = new XElement(ns + "prodDate", today);
        productionDate.SetAttributeValue("date", today);
        productionStatement.Add(productionDate);
        var software = new XElement(ns + "software", "Renbetra Datasets");
        // The version attribute is omitted when ExportSoftware.Version is null, leaving the
        // software element with only its name.
        if (ExportSoftware.Version is not null)
        {
            software.SetAttributeValue("version", ExportSoftware.Version);
        }

        productionStatement.Add(software);
        citation.Add(productionStatement);

        var distribution = new XElement(ns + "distStmt");
        // The publisher yields one distrbtr per name translation, record language first; see
        // DistributorElements.
        if (descriptive.Publisher is not null)
        {
            foreach (var element in DistributorElements(ns, descriptive.Publisher, language, options))
            {
                distribution.Add(element);
            }
        }

        // distDate is DDI's distribution date.
        var issued = ExportFormatting.DateOnly(descriptive.Issued);
        if (issued is not null)
        {
            distribution.Add(DateElement(ns, "distDate", issued, null));
        }

        // An empty distStmt is not written; this happens when there is neither a publisher nor a
        // date that DateOnly accepts.
        if (distribution.HasElements)
        {
            citation.Add(distribution);
        }

        if (descriptive.Version is not null)
        {
            citation.Add(new XElement(ns + "verStmt", VersionElement(ns, descriptive)));
        }

        // Without any landing URL the document citation has no holdings; ReportChecklist raises a
        // Required issue for that case.
        if (landing is not null)
        {
            citation.Add(HoldingsElement(ns, landing, language));
        }

        docDescription.Add(citation);
    }

    // --- citation ------------------------------------------------------------------------------

    private static void WriteCitation(
        XNamespace ns,
        XElement studyDescription,
        ExportRecord record,
        DdiStudyFields study,
        DdiExportOptions options,
        string? landing,
        ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;
        var language = record.Language;
        var ddi2 = options.DdiVersion == DdiVersion.Ddi26;
        // The study citation is reused from the skeleton when present; unlike docDscr it is edited
        // in place, so titl and IDNo come from the skeleton.
        var citation = studyDescription.Element(ns + "citation") ??
                       Insert(studyDescription, ns + "citation", StudyDescriptionOrder);

        // Translated titles ride along as parallel titles; the main title keeps its own xml:lang.
        var titleStatement = citation.Element(ns + "titlStmt") ??
                             Insert(citation, ns + "titlStmt", CitationOrder);
        // Every title translation other than the record language becomes a parTitl. Translations
        // are added without first removing existing parTitl elements.
        foreach (var translation in descriptive.Title.Where(pair => pair.Key != language))
        {
            var parallel = new XElement(ns + "parTitl", translation.Value);
            parallel.SetAttributeValue(XNamespace.Xml + "lang", translation.Key);
            // The anchor is the last parTitl, so each new one follows the previous; for
            // translations de then fr the result is titl, parTitl(de), parTitl(fr). With no
            // parTitl it goes after altTitl, then after titl, else at the end.
            var anchor = titleStatement.Elements(ns + "parTitl").LastOrDefault() ??
                         titleStatement.Element(ns + "altTitl") ?? titleStatement.Element(ns + "titl");
            if (anchor is not null)
            {
                anchor.AddAfterSelf(parallel);
            }
            else
            {
                titleStatement.Add(parallel);
            }
        }

        var title = titleStatement.Element(ns + "titl");
        // An xml:lang already on the skeleton's titl is kept; only a missing one is filled with
        // the record language.
        if (title is not null && title.Attribute(XNamespace.Xml + "lang") is null)
        {
            title.SetAttributeValue(XNamespace.Xml + "lang", language);
        }

        // Each existing IDNo is classified and annotated: a DOI is rewritten through ToBareDoi.
        // The agency is the identifier type, else the publisher name, else options.AgencyId. For
        // example "hdl:1234/5" gets agency Handle, while "STUDY-42" gets the publisher's name.
        foreach (var identifier in titleStatement.Elements(ns + "IDNo"))
        {
            var type = PersistentIdentifierType(identifier.Value);
            if (type == "DOI")
            {
                identifier.Value = ExportIdentifiers.ToBareDoi(identifier.Value)!;
            }

            identifier.SetAttributeValue("agency", type ?? descriptive.Publisher?.Name ?? options.AgencyId);
            identifier.SetAttributeValue("level", "study");
            identifier.SetAttributeValue(XNamespace.Xml + "lang", language);
            // isPersistentIdentifier is only added in 2.6, and only when PersistentIdentifierType
            // recognised the value.
            if (ddi2 && type is not null)
            {
                identifier.SetAttributeValue("isPersistentIdentifier", "true");
            }
        }

        // Authors and contributors.
        var responsibility = citation.Element(ns + "rspStmt") ??
                             Insert(citation, ns + "rspStmt", CitationOrder);
        // rspStmt is emptied and refilled: creators become AuthEnty and contributors become othId,
        // each with an inverted name and the record language.
        responsibility.RemoveNodes();
        foreach (var creator in descriptive.Creators)
        {
            var element = new XElement(ns + "AuthEnty", ExportFormatting.InvertedName(creator));
            element.SetAttributeValue(XNamespace.Xml + "lang", language);
            // In 2.6 the identifier is carried by SetAgentAttributes instead, so exactly one of
            // the two forms appears per version.
            if (creator.Iri is not null && !ddi2)
            {
                // DDI 2.5 has no ORCID/ROR attributes; a persistent identifier rides as an ExtLink.
                var link = new XElement(ns + "ExtLink");
                link.SetAttributeValue("URI", creator.Iri);
                link.SetAttributeValue("role", "PID");
                // The label assumes a person's IRI is an ORCID and an organisation's is a ROR,
                // with no check of the IRI itself.
                link.SetAttributeValue("title", creator.IsPerson ? "ORCID" : "ROR");
                element.Add(link);
            }

            SetAgentAttributes(element, creator, options);
            responsibility.Add(element);
        }

        foreach (var contributor in descriptive.Contributors)
        {
            var element = new XElement(ns + "othId", ExportFormatting.InvertedName(contributor));
            element.SetAttributeValue(XNamespace.Xml + "lang", language);
            SetAgentAttributes(element, contributor, options);
            responsibility.Add(element);
        }

        // With no creators or contributors the empty rspStmt is removed rather than left empty.
        if (!responsibility.HasElements)
        {
            responsibility.Remove();
        }

        // Production: languages, funders and grants (Appendix A).
        var production = citation.Element(ns + "prodStmt");
        // Any existing prodStmt content is cleared; the element is then either refilled below or
        // removed in the else branch.
        production?.RemoveNodes();
        // Languages are written only for 2.6; in 2.5 a record with languages but no funders or
        // grants ends up with no prodStmt.
        var hasLanguages = ddi2 && descriptive.Languages.Count > 0;
        if (hasLanguages || descriptive.Funders.Count > 0 || descriptive.GrantNumbers.Count > 0)
        {
            // Created only when there is something to write, at its CitationOrder position after
            // rspStmt.
            production ??= Insert(citation, ns + "prodStmt", CitationOrder);
            if (hasLanguages)
            {
                foreach (var code in descriptive.Languages)
                {
                    // The text is the culture's English name when .NET knows the tag, else the raw
                    // code; the code itself is kept in languageCode.
                    var languageElement = new XElement(ns + "language", LanguageName(code));
                    languageElement.SetAttributeValue("typeOfLanguageCode", "RFC5646");
                    languageElement.SetAttributeValue("languageCode", code);
                    production.Add(languageElement);
                }
            }

            for (var i = 0; i < descriptive.Funders.Count; i++)
            {
                var funder = new XElement(ns + "fundAg", descriptive.Funders[i].Name);
                funder.SetAttributeValue(XNamespace.Xml + "lang", language);
                if (ddi2)
                {
                    // Funder IDs are 1-based by position, e.g. the first funder gets ID FA1, and
                    // grants reference the same value through fundAgRefs.
                    funder.SetAttributeValue("ID", FunderId(i));
                }

                SetAgentAttributes(funder, descriptive.Funders[i], options);
                production.Add(funder);
            }

            for (var i = 0; i < descriptive.GrantNumbers.Count; i++)
            {
                var grant = new XElement(ns + "grantNo", descriptive.GrantNumbers[i]);
                grant.SetAttributeValue(XNamespace.Xml + "lang", language);
                // Grants map to funders by position, or all to a single funder. With funders [A,
                // B] and grants [g1, g2, g3], g1 gets A, g2 gets B, and g3 gets -1, so it has no
                // agency and a Recommended issue is raised.
                var funderIndex = GrantFunderIndex(descriptive, i);
                if (funderIndex >= 0)
                {
                    grant.SetAttributeValue("agency", descriptive.Funders[funderIndex].Name);
                    if (ddi2)
                    {
                        grant.SetAttributeValue("fundAgRefs", FunderId(funderIndex));
                    }
                }
                else
                {
                    issues.Recommended(
                        $"Grant number '{descriptive.GrantNumbers[i]}' has no funder, so grantNo/@agency, which the CESSDA profile requires with a grant, is empty.",
                        "https://schema.org/funder");
                }

                production.Add(grant);
            }

            // OrderBy is stable, so funders and grants keep their record order within their
            // groups.
            Reorder(production, ProductionOrder);
        }
        else
        {
            production?.Remove();
        }

        // Distribution and the distribution date (Appendix A, B.1, B.3).
        var distribution = citation.Element(ns + "distStmt") ?? Insert(citation, ns + "distStmt", CitationOrder);
        // distStmt is rebuilt in the order distrbtr, contact, distDate, whatever the skeleton
        // held.
        distribution.RemoveNodes();
        if (descriptive.Publisher is not null)
        {
            foreach (var element in DistributorElements(ns, descriptive.Publisher, language, options))
            {
                distribution.Add(element);
            }
        }

        if (descriptive.Contact is not null)
        {
            var contact = new XElement(ns + "contact", ExportFormatting.InvertedName(descriptive.Contact));
            contact.SetAttributeValue(XNamespace.Xml + "lang", language);
            if (descriptive.Contact.Email is not null)
            {
                contact.SetAttributeValue("email", descriptive.Contact.Email);
            }

            // A URI is written on the contact only for organisations; a person contact carries at
            // most an email.
            if (!descriptive.Contact.IsPerson && descriptive.Contact.Url is not null)
            {
                contact.SetAttributeValue("URI", descriptive.Contact.Url);
            }

            SetAgentAttributes(contact, descriptive.Contact, options);
            distribution.Add(contact);
        }

        var distributionDate = ExportFormatting.DateOnly(descriptive.Issued);
        if (distributionDate is not null)
        {
            distribution.Add(DateElement(ns, "distDate", distributionDate, null));
        }

        // An empty distStmt is removed, as in docDscr.
        if (!distribution.HasElements)
        {
            distribution.Remove();
        }

        // Series. The study's series name wins over the catalogue series title; serInfo is
        // written only when the catalogue series has a description, and a series without a
        // name is not written at all.
        citation.Element(ns + "serStmt")?.Remove();
        // Only the first catalogue series is used; any others are ignored.
        var series = descriptive.Series.Count > 0 ? descriptive.Series[0] : null;
        // The study's own series name replaces the catalogue title entirely. With neither, the
        // name is an empty dictionary, and the Count check below skips serStmt.
        var seriesName = study.SeriesName.Count > 0
            ? study.SeriesName
            : series?.Title ?? new Dictionary<string, string>();
        if (seriesName.Count > 0)
        {
            // The serStmt removed above is recreated at its CitationOrder slot, before verStmt and
            // after distStmt.
            var serieStatement = Insert(citation, ns + "serStmt", CitationOrder);
            if (series?.LandingPage is not null)
            {
                // The series landing page becomes serStmt/@URI even if the name came from the
                // study fields.
                serieStatement.SetAttributeValue("URI", series.LandingPage);
            }

            var nameElement = new XElement(ns + "serName", record.Text(seriesName));
            nameElement.SetAttributeValue(XNamespace.Xml + "lang", language);
            serieStatement.Add(nameElement);

            // serInfo needs a catalogue series; a series name taken from the study alone never
            // gets serInfo.
            var information = series is null ? null : record.Text(series.Description);
            if (information is not null)
            {
                var informationElement = new XElement(ns + "serInfo", information);
                informationElement.SetAttributeValue(XNamespace.Xml + "lang", language);
                serieStatement.Add(informationElement);
            }
        }

        // Version information comes from the record; a citation carries at most one verStmt.
        citation.Element(ns + "verStmt")?.Remove();
        if (descriptive.Version is not null)
        {
            // The removal just above keeps at most one verStmt; VersionElement supplies the
            // version text and its date.
            Insert(citation, ns + "verStmt", CitationOrder).Add(VersionElement(ns, descriptive));
        }

        // The whole-study quotation replaces the skeleton's one-per-file citations in biblCit.
        citation.Element(ns + "biblCit")?.Remove();
        var bibliographicCitation = record.Text(descriptive.BibliographicCitation);
        if (bibliographicCitation is not null)
        {
            // The text goes straight into biblCit as its value, and the same text is reused as
            // citReq in WriteDataAccess.
            Insert(citation, ns + "biblCit", CitationOrder).Value = bibliographicCitation;
        }

        // The holdings point at the study page rather than the file.
        citation.Elements(ns + "holdings").Remove();
        if (landing is not null)
        {
            // InsertElement places holdings before any notes, after biblCit when present.
            InsertElement(citation, HoldingsElement(ns, landing, language), CitationOrder);
        }
    }

    /// <summary>
    /// A lazy iterator; both callers enumerate it fully. Without translations it yields one
    /// distrbtr keyed by the record language. With names {en: X, de: Y} and language de it yields
    /// Y(de) then X(en); OrderBy is stable, so the other translations keep their dictionary order.
    /// </summary>
    private static IEnumerable<XElement> DistributorElements(
        XNamespace ns,
        AgentRecord publisher,
        string language,
        DdiExportOptions options)
    {
        var names = publisher.MultilingualName.Count > 0
            ? publisher.MultilingualName
            : new Dictionary<string, string> { [language] = publisher.Name };

        foreach (var translation in names.OrderBy(pair => pair.Key == language ? 0 : 1))
        {
            var element = new XElement(ns + "distrbtr", translation.Value);
            element.SetAttributeValue(XNamespace.Xml + "lang", translation.Key);
            if (publisher.Url is not null)
            {
                element.SetAttributeValue("URI", publisher.Url);
            }

            // The URI and the agent attributes are repeated on every translation element, not only
            // on the first.
            SetAgentAttributes(element, publisher, options);
            yield return element;
        }
    }

    private static XElement HoldingsElement(XNamespace ns, string landing, string language)
    {
        // The holdings element has no text: the URL is only in @URI, alongside the record
        // language.
        var holdings = new XElement(ns + "holdings");
        holdings.SetAttributeValue("URI", landing);
        holdings.SetAttributeValue(XNamespace.Xml + "lang", language);
        return holdings;
    }

    /// <summary>Renders the catalogue's free-text version information as a DDI verStmt body.</summary>
    private static XElement VersionElement(XNamespace ns, DescriptiveRecord descriptive)
    {
        var element = new XElement(ns + "version", descriptive.Version);
        // Modified takes precedence over Issued for the version date; when DateOnly yields null
        // the date attribute is omitted.
        var date = ExportFormatting.DateOnly(descriptive.Modified ?? descriptive.Issued);
        if (date is not null)
        {
            element.SetAttributeValue("date", date);
        }

        return element;
    }

    private static void SetAgentAttributes(XElement element, AgentRecord agent, DdiExportOptions options)
    {
        // In DDI 2.5 this is a no-op; creators get an ExtLink instead, and other agents get no
        // identifier at all.
        if (options.DdiVersion != DdiVersion.Ddi26)
        {
            return;
        }

        element.SetAttributeValue("agentType", agent.IsPerson ? "individual" : "organization");
        if (agent.Iri is not null)
        {
            // Identifier attributes are written only when the agent has an IRI; agentType is
            // written for every agent in 2.6.
            element.SetAttributeValue("agentIdentifier", agent.Iri);
            element.SetAttributeValue("typeOfAgentIdentifier", agent.IsPerson ? "ORCID" : "ROR");
            element.SetAttributeValue("isPersistentIdentifier", "true");
        }
    }

    /// <summary>Positional first; a single funder then covers every grant (Appendix A note 5).</summary>
    private static int GrantFunderIndex(DescriptiveRecord descriptive, int grantIndex)
    {
        // With zero funders every grant returns -1, since the index is not below 0 and the count
        // is not 1.
        if (grantIndex < descriptive.Funders.Count)
        {
            return grantIndex;
        }

        return descriptive.Funders.Count == 1 ? 0 : -1;
    }

    private static string FunderId(int index)
    {
        // Invariant culture keeps the digits ASCII: index 0 gives FA1, index 9 gives FA10.
        return "FA" + (index + 1).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>The DDI persistent-identifier type of an identifier, or null when it is not one DDI records.</summary>
    public static string? PersistentIdentifierType(string identifier)
    {
        // Checks run in a fixed order and the first match wins: DOI via ToBareDoi, then Handle,
        // ARK and URN by case-insensitive prefix or path. Blank or whitespace input returns null,
        // and so does any other scheme such as a plain web URL.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            return null;
        }

        var trimmed = identifier.Trim();

        if (ExportIdentifiers.ToBareDoi(trimmed) is not null)
        {
            return "DOI";
        }

        // Both the hdl: prefix and a resolver URL containing hdl.handle.net/ count, so either form
        // is typed Handle.
        if (trimmed.StartsWith("hdl:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("hdl.handle.net/", StringComparison.OrdinalIgnoreCase))
        {
            return "Handle";
        }

        if (trimmed.StartsWith("ark:", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Contains("/ark:", StringComparison.OrdinalIgnoreCase))
        {
            return "ARK";
        }

        return trimmed.StartsWith("urn:", StringComparison.OrdinalIgnoreCase) ? "URN" : null;
    }

    /// <summary>A human-readable name for an RFC 5646 primary-tag code.</summary>
    private static string LanguageName(string code)
    {
        try
        {
            // With predefinedOnly set, an unknown tag throws CultureNotFoundException instead of
            // producing a custom culture, e.g. "de" gives "German" while an unrecognised tag is
            // returned unchanged.
            return CultureInfo.GetCultureInfo(code, true).EnglishName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    // --- study description ---------------------------------------------------------------------

    private static void WriteStudyInfo(
        XNamespace ns,
        XElement studyDescription,
        ExportRecord record,
        DdiStudyFields study,
        DdiExportOptions options,
        ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;
        var language = record.Language;
        // stdyInfo is reused or created at its StudyDescriptionOrder slot after citation.
        var information = studyDescription.Element(ns + "stdyInfo") ?? Insert(studyDescription, ns + "stdyInfo", StudyDescriptionOrder);
        // The inline order places a new sumDscr after subject and abstract and before notes.
        var summary = information.Element(ns + "sumDscr") ??
                      Insert(information, ns + "sumDscr", ["subject", "abstract", "sumDscr", "notes"]);
        // sumDscr is emptied and fully rebuilt, then sorted into SummaryOrder and removed if it
        // stays empty.
        summary.RemoveNodes();

        foreach (var temporal in descriptive.TemporalCoverage)
        {
            // Each temporal coverage yields one timePrd, or a start and end pair for a range, via
            // AddDateRange.
            AddDateRange(ns, summary, "timePrd", temporal);
        }

        if (descriptive.CollectionPeriod is not null)
        {
            AddDateRange(ns, summary, "collDate", descriptive.CollectionPeriod);
        }

        // Geography is deduplicated on language plus newline plus text; e.g. coverage {en:
        // "Norway"} and a spatial extent named "Norway" with record language en produce only one
        // geogCover.
        var emittedGeography = new HashSet<string>(StringComparer.Ordinal);
        foreach (var geographic in descriptive.GeographicCoverage)
        {
            if (emittedGeography.Add(geographic.Key + "\n" + geographic.Value))
            {
                var coverage = new XElement(ns + "geogCover", geographic.Value);
                coverage.SetAttributeValue(XNamespace.Xml + "lang", geographic.Key);
                summary.Add(coverage);
            }
        }

        foreach (var geographic in
                 descriptive.SpatialExtent.Select(f => GeoSummary.From(f)))
        {
            // Names from spatial extents have no language of their own, so they are tagged with
            // the record language.
            if (geographic.Name is not null && emittedGeography.Add(language + "\n" + geographic.Name))
            {
                var coverage = new XElement(ns + "geogCover", geographic.Name);
                coverage.SetAttributeValue(XNamespace.Xml + "lang", language);
                summary.Add(coverage);
            }

            // A feature with a box uses it; one with only a point gets a box built from the
            // point's longitude and latitude; one with neither gets no geoBndBox.
            var box = geographic.Box ?? (geographic.Point is { } point
                ? (point.Longitude, point.Latitude, point.Longitude, point.Latitude)
                : ((double, double, double, double)?)null);
            if (box is { } bounds)
            {
                // The four bounds are written west, east, south, north, each formatted by
                // GeoSummary.Fmt.
                summary.Add(new XElement(ns + "geoBndBox",
                    new XElement(ns + "westBL", GeoSummary.Fmt(bounds.West)),
                    new XElement(ns + "eastBL", GeoSummary.Fmt(bounds.East)),
                    new XElement(ns + "southBL", GeoSummary.Fmt(bounds.South)),
                    new XElement(ns + "northBL", GeoSummary.Fmt(bounds.North))));
            }
        }

        // sumDscr/nation needs an ISO 3166-1 code the catalogue does not record; the country
        // name stays in sumDscr/geogCover rather than being mapped.
        if (descriptive.GeographicCoverage.Count == 0 && descriptive.SpatialExtent.Count == 0)
        {
            // Exactly one of these two issues is raised on every export: Recommended when there is
            // no geography at all, otherwise a Note that nation is omitted.
            issues.Recommended(
                "Geographic coverage (sumDscr/nation or geogCover) is recommended by the CESSDA profile.",
                "http://purl.org/dc/terms/spatial");
        }
        else
        {
            issues.Note(
                "sumDscr/nation is not written: no field identifies a country with an ISO 3166-1 code.",
                "http://purl.org/dc/terms/spatial");
        }

        if (study.AnalysisUnit is not null)
        {
            summary.Add(ConceptualElement(ns, "anlyUnit", study.AnalysisUnit, language, options));
        }

        // The record's universe wins outright; the study's universe is used only when the record
        // has none, never merged.
        foreach (var universe in descriptive.Universe.Count > 0 ? descriptive.Universe : study.Universe)
        {
            var element = new XElement(ns + "universe", universe.Value);
            element.SetAttributeValue(XNamespace.Xml + "lang", universe.Key);
            summary.Add(element);
        }

        if (descriptive.KindOfData is not null)
        {
            summary.Add(ConceptualElement(ns, "dataKind", descriptive.KindOfData, language, options));
        }

        // Appends ran in field order; Reorder groups them by SummaryOrder, and the stable sort
        // keeps the order within each group.
        Reorder(summary, SummaryOrder);
        if (!summary.HasElements)
        {
            summary.Remove();
        }

        // Subjects are written last; WriteSubjects positions itself relative to abstract,
        // independent of sumDscr.
        WriteSubjects(ns, information, record, options);
    }

    /// <summary>
    /// Writes the study-level subject element: free keywords (keyword) and the controlled topic
    /// classification (topcClas), placed before the abstract.
    /// </summary>
    private static void WriteSubjects(
        XNamespace ns,
        XElement information,
        ExportRecord record,
        DdiExportOptions options)
    {
        var descriptive = record.Descriptive;
        // Any skeleton subject is always removed, so with no keywords or classifications the study
        // has no subject element.
        information.Element(ns + "subject")?.Remove();
        if (descriptive.Keywords.Count == 0 && descriptive.Subjects.Count == 0)
        {
            return;
        }

        var subject = new XElement(ns + "subject");
        foreach (var keyword in descriptive.Keywords)
        {
            // Keywords have no language of their own and get the record language.
            var element = new XElement(ns + "keyword", keyword);
            element.SetAttributeValue(XNamespace.Xml + "lang", record.Language);
            subject.Add(element);
        }

        foreach (var classification in descriptive.Subjects)
        {
            var element = new XElement(ns + "topcClas", classification.Label);
            element.SetAttributeValue(XNamespace.Xml + "lang", record.Language);
            // Uncontrolled subjects keep only label and language; SetVocabularyAttributes returns
            // without adding anything.
            SetVocabularyAttributes(element, classification, record.Language, options);
            subject.Add(element);
        }

        var anchor = information.Element(ns + "abstract");
        if (anchor is not null)
        {
            // subject goes directly before abstract; with no abstract it becomes the first child
            // of stdyInfo.
            anchor.AddBeforeSelf(subject);
        }
        else
        {
            information.AddFirst(subject);
        }
    }

    /// <summary>A DDI conceptual-component element such as anlyUnit or dataKind, which is mixed.</summary>
    private static XElement ConceptualElement(
        XNamespace ns,
        string name,
        TermRecord term,
        string language,
        DdiExportOptions options)
    {
        // Mixed content: the label is the first text node, and a controlled term adds a concept
        // child whose text is term.Code. WriteMethod relies on the label being FirstNode to insert
        // free text after it.
        var element = new XElement(ns + name, term.Label);
        element.SetAttributeValue(XNamespace.Xml + "lang", language);
        if (term.IsControlled)
        {
            var concept = new XElement(ns + "concept", term.Code);
            SetVocabularyAttributes(concept, term, language, options);
            element.Add(concept);
        }

        return element;
    }

    /// <summary>
    /// CESSDA Vocabularies attributes on a controlled term (metadata profile Appendix F): vocab,
    /// vocabURI, vocabInstanceURI (the term), vocabInstanceCodeTerm, vocabID, and, for vocabularies
    /// that version their schemes, vocabVersionID and vocabSchemeURN identifying that release.
    /// </summary>
    private static void SetVocabularyAttributes(XElement element, TermRecord term, string language,
        DdiExportOptions options)
    {
        if (!term.IsControlled)
        {
            return;
        }

        // vocab and vocabURI are written in both versions; SetAttributeValue with a null value
        // writes nothing, so a missing URI just omits the attribute.
        element.SetAttributeValue("vocab", VocabularyName(term));
        element.SetAttributeValue("vocabURI", VocabularyUri(term, language));
        // DDI 2.5 stops here; the instance, code, agency, version and URN attributes are 2.6 only,
        // and any of them that is null is omitted.
        if (options.DdiVersion != DdiVersion.Ddi26)
        {
            return;
        }

        element.SetAttributeValue("vocabInstanceURI", term.Uri);
        element.SetAttributeValue("vocabInstanceCodeTerm", term.Notation);
        element.SetAttributeValue("vocabID", term.SchemeNotation);
        element.SetAttributeValue("vocabAgencyName", term.SchemePublisher);
        element.SetAttributeValue("vocabVersionID", term.SchemeVersion);
        element.SetAttributeValue("vocabSchemeURN", term.SchemeUrn);
    }

    /// <summary>
    /// CESSDA vocabulary name: one of the profile's Appendix C names for the schemes it uses;
    /// otherwise the scheme's title, or its notation when it has none.
    /// </summary>
    public static string VocabularyName(TermRecord term)
    {
        // Lookup is ordinal and case-sensitive: notation TimeMethod gives "DDI Time Method", but
        // timemethod falls through to the scheme title.
        if (term.SchemeNotation is not null && ProfileVocabularyNames.TryGetValue(term.SchemeNotation, out var known))
        {
            return known;
        }

        // Without a listed notation the scheme title is used, else the notation.
        return term.SchemeTitle ?? term.SchemeNotation!;
    }

    /// <summary>
    /// CESSDA vocabulary download URI: the vocabularies service for a Skosmos-published vocabulary
    /// in the term's language, otherwise the version or scheme URL.
    /// </summary>
    public static string? VocabularyUri(TermRecord term, string language)
    {
        // All four conditions must hold: the scheme URI starts with one of the two known prefixes,
        // and the term has both a notation and a version.
        if (term.SchemeUri is not null &&
            (term.SchemeUri.StartsWith("http://rdf-vocabulary.ddialliance.org/cv/", StringComparison.OrdinalIgnoreCase) ||
             term.SchemeUri.StartsWith("https://vocabularies.cessda.eu/vocabulary/", StringComparison.OrdinalIgnoreCase)) &&
            term.SchemeNotation is not null &&
            term.SchemeVersion is not null)
        {
            // E.g. notation TimeMethod, version 1.2 and language de with a de label gives
            // CessdaVocabularyPrefix + "TimeMethod/1.2?languageVersion=de-1.2"; without a de label
            // it uses en-1.2.
            var lang = term.Labels.ContainsKey(language) ? language : "en";
            return $"{CessdaVocabularyPrefix}{term.SchemeNotation}/{term.SchemeVersion}" +
                   $"?languageVersion={lang}-{term.SchemeVersion}";
        }

        // Otherwise the version URI is preferred over the scheme URI; both null leaves vocabURI
        // unwritten.
        return term.SchemeVersionUri ?? term.SchemeUri;
    }

    private static void WriteMethod(XNamespace ns, XElement studyDescription, ExportRecord record,
        DdiStudyFields study, DdiExportOptions options)
    {
        var language = record.Language;
        // method is always removed and rebuilt, and only reinserted when it gains children.
        studyDescription.Element(ns + "method")?.Remove();

        // There is no Reorder here: children are appended as timeMeth, dataCollector, sampProc,
        // deviat, collMode, collSitu, weight, and that append order is the order written.
        var collection = new XElement(ns + "dataColl");
        if (study.TimeMethod is not null)
        {
            collection.Add(ConceptualElement(ns, "timeMeth", study.TimeMethod, language, options));
        }

        foreach (var collector in study.DataCollectors)
        {
            // Persons get inverted names; organisations keep their plain name.
            var element = new XElement(ns + "dataCollector",
                collector.IsPerson ? ExportFormatting.InvertedName(collector) : collector.Name);
            element.SetAttributeValue(XNamespace.Xml + "lang", language);
            SetAgentAttributes(element, collector, options);
            collection.Add(element);
        }

        var samplingProcedure = record.Text(study.SamplingProcedure);
        if (study.SamplingProcedureType is not null)
        {
            var element = ConceptualElement(ns, "sampProc", study.SamplingProcedureType, language, options);
            if (samplingProcedure is not null)
            {
                // The free text is placed after the label and before the concept child; e.g. label
                // "Probability" and text "Stratified" give "Probability. Stratified" followed by
                // concept.
                element.FirstNode!.AddAfterSelf(new XText(". " + samplingProcedure));
            }

            collection.Add(element);
        }
        else if (samplingProcedure is not null)
        {
            // Without a controlled type the free text alone becomes sampProc, with no concept
            // child.
            var element = new XElement(ns + "sampProc", samplingProcedure);
            element.SetAttributeValue(XNamespace.Xml + "lang", language);
            collection.Add(element);
        }

        var deviation = record.Text(study.DeviationFromSampleDesign);
        if (deviation is not null)
        {
            collection.Add(TextElement(ns, "deviat", deviation, language));
        }

        foreach (var mode in study.ModesOfCollection)
        {
            collection.Add(ConceptualElement(ns, "collMode", mode, language, options));
        }

        var situation = record.Text(study.CollectionSituation);
        if (situation is not null)
        {
            collection.Add(TextElement(ns, "collSitu", situation, language));
        }

        var weighting = record.Text(study.Weighting);
        if (weighting is not null)
        {
            collection.Add(TextElement(ns, "weight", weighting, language));
        }

        var method = new XElement(ns + "method");
        if (collection.HasElements)
        {
            method.Add(collection);
        }

        // Response rate has no CESSDA Vocabulary terms, so it is prose.
        if (study.ResponseRate.HasValue)
        {
            // The rate is formatted with at most two decimals and a percent sign: 72.456 gives
            // "72.46%" and 80 gives "80%".
            method.Add(new XElement(ns + "anlyInfo",
                new XElement(ns + "respRate",
                    $"{study.ResponseRate.Value.ToString("0.##", CultureInfo.InvariantCulture)}%")));
        }

        if (method.HasElements)
        {
            // Placed by StudyDescriptionOrder after stdyInfo and before dataAccs.
            InsertElement(studyDescription, method, StudyDescriptionOrder);
        }
    }

    // --- data access ---------------------------------------------------------------------------

    private static void WriteDataAccess(XNamespace ns, XElement studyDescription, ExportRecord record,
        DdiExportOptions options, string? landing)
    {
        var descriptive = record.Descriptive;
        var language = record.Language;
        var ddi2 = options.DdiVersion == DdiVersion.Ddi26;
        // dataAccs is always rebuilt; it is inserted only if something ends up inside it.
        studyDescription.Element(ns + "dataAccs")?.Remove();

        var dataAccess = new XElement(ns + "dataAccs");

        // Computed once and used by both branches: typeOfAccess in 2.6 and useStmt/conditions in
        // 2.5.
        var mappedRight = CoarAccessRight(descriptive.AccessRights);
        if (ddi2 && descriptive.AccessRights is not null)
        {
            var typeOfAccess = new XElement(ns + "typeOfAccess",
                mappedRight?.label ?? descriptive.AccessRights.Label);
            // A mapped term uses the English COAR label, so its language is en; an unmapped one
            // keeps its own label in the record language.
            typeOfAccess.SetAttributeValue(XNamespace.Xml + "lang", mappedRight is not null ? "en" : language);
            if (mappedRight is not null)
            {
                // The profile's Appendix A requirements for the mapped COAR access-right term.
                typeOfAccess.SetAttributeValue("vocab", CoarVocabularyName);
                typeOfAccess.SetAttributeValue("vocabURI", CoarVocabularyUri);
                typeOfAccess.SetAttributeValue("vocabInstanceURI", CoarTermPrefix + mappedRight.Value.coarId);
                typeOfAccess.SetAttributeValue("vocabInstanceCodeTerm", mappedRight.Value.coarId);
            }
            else
            {
                // Unmapped access rights keep their own vocabulary attributes.
                SetVocabularyAttributes(typeOfAccess, descriptive.AccessRights, language, options);
            }

            dataAccess.Add(typeOfAccess);
        }

        if (landing is not null)
        {
            // The landing URL is both the text and @URI of accsPlac, inside setAvail.
            var place = new XElement(ns + "accsPlac", landing);
            place.SetAttributeValue("URI", landing);
            dataAccess.Add(new XElement(ns + "setAvail", place));
        }

        var knownLicense = ExportLicenses.Lookup(descriptive.License);
        if (ddi2 && descriptive.License is not null)
        {
            // A known licence shows its title; otherwise the raw licence string is the text, and
            // it gets a URI only if it is a URL.
            var license = new XElement(ns + "license", knownLicense?.Title ?? descriptive.License);
            if (ExportIdentifiers.IsUrl(descriptive.License))
            {
                license.SetAttributeValue("URI", descriptive.License);
            }

            license.SetAttributeValue("type", "data");
            dataAccess.Add(license);
        }

        var usage = new XElement(ns + "useStmt");
        if (descriptive.ConditionsOfAccess.Count > 0)
        {
            foreach (var condition in descriptive.ConditionsOfAccess)
            {
                // Each access condition keeps its own language; the access-rights label is used
                // only when there are no conditions.
                usage.Add(TextElement(ns, "restrctn", condition.Value, condition.Key));
            }
        }
        else if (descriptive.AccessRights is not null)
        {
            usage.Add(TextElement(ns, "restrctn", descriptive.AccessRights.Label, language));
        }

        var bibliographicCitation = record.Text(descriptive.BibliographicCitation);
        if (bibliographicCitation is not null)
        {
            // Same text as citation/biblCit, repeated as the citation requirement.
            usage.Add(TextElement(ns, "citReq", bibliographicCitation, language));
        }

        // Appendix A note 16: DDI 2.5 carries neither typeOfAccess nor license, so the access
        // right and the licence ride along in useStmt as conditions.
        if (!ddi2 && descriptive.AccessRights is not null)
        {
            var condition = TextElement(ns, "conditions", mappedRight?.label ?? descriptive.AccessRights.Label,
                mappedRight is not null ? "en" : language);
            if (mappedRight is not null)
            {
                condition.SetAttributeValue("elementVersion", CoarVocabularyName);
            }

            usage.Add(condition);
        }

        if (!ddi2 && descriptive.License is not null)
        {
            // In 2.5 a known licence is written as "Title (Url)"; an unknown one as the raw
            // string.
            var value = knownLicense is not null ? $"{knownLicense.Title} ({knownLicense.Url})" : descriptive.License;
            usage.Add(TextElement(ns, "conditions", value, language));
        }

        foreach (var rights in descriptive.Rights)
        {
            // Rights statements are appended in both versions, each with its own language.
            usage.Add(TextElement(ns, "conditions", rights.Value, rights.Key));
        }

        // Sorts to restrctn, citReq, conditions regardless of append order, e.g. the 2.5
        // access-right conditions end up after citReq.
        Reorder(usage, UseStatementOrder);
        if (usage.HasElements)
        {
            dataAccess.Add(usage);
        }

        if (dataAccess.HasElements)
        {
            InsertElement(studyDescription, dataAccess, StudyDescriptionOrder);
        }
    }

    /// <summary>
    /// The COAR Access Right controlled vocabulary term corresponding to an EU access-right
    /// concept (metadata profile Appendix A: typeOfAccess in DDI 2.6).
    /// </summary>
    public static (string label, string coarId)? CoarAccessRight(TermRecord? accessRights)
    {
        // Only terms from the exact EU access-right scheme are mapped; any other scheme or an
        // unknown notation returns null and the caller falls back to the term's own label.
        if (accessRights is null || accessRights.SchemeUri != EuAccessRightScheme)
        {
            return null;
        }

        // Two notations share each restricted and metadata-only result, so RESTRICTED and
        // SENSITIVE both map to restricted access.
        return accessRights.Notation switch
        {
            "PUBLIC" => ("open access", "c_abf2"),
            "RESTRICTED" or "SENSITIVE" => ("restricted access", "c_16ec"),
            "NON_PUBLIC" or "CONFIDENTIAL" => ("metadata only access", "c_14cb"),
            _ => null
        };
    }

    // --- other material ------------------------------------------------------------------------

    private static void WriteOtherMaterial(XNamespace ns, XElement studyDescription, ExportRecord record,
        DdiExportOptions options)
    {
        var descriptive = record.Descriptive;
        // The catalogue's related resources and typed relations replace the skeleton's one relMat
        // per data file.
        studyDescription.Element(ns + "othrStdyMat")?.Remove();
        // With no related resources or relations, othrStdyMat stays removed.
        if (descriptive.RelatedResources.Count == 0 && descriptive.TypedRelations.Count == 0)
        {
            return;
        }

        var otherMaterial = new XElement(ns + "othrStdyMat");
        foreach (var related in descriptive.RelatedResources)
        {
            otherMaterial.Add(RelatedMaterial(ns, related, null, record.Language, options));
        }

        foreach (var relation in descriptive.TypedRelations)
        {
            // The relation type is whatever follows the last slash or hash, e.g. a property ending
            // in terms/references gives references. With neither character LastIndexOfAny returns
            // -1, so the whole property is kept.
            var type = relation.Property[(relation.Property.LastIndexOfAny(['/', '#']) + 1)..];
            otherMaterial.Add(RelatedMaterial(ns, relation.Identifier, type, record.Language, options));
        }

        // Placed by StudyDescriptionOrder after dataAccs and before notes.
        InsertElement(studyDescription, otherMaterial, StudyDescriptionOrder);
    }

    private static XElement RelatedMaterial(XNamespace ns, string identifier, string? type, string language,
        DdiExportOptions options)
    {
        var element = new XElement(ns + "relMat", identifier);
        if (type is not null)
        {
            element.SetAttributeValue("type", type);
        }

        // A non-URL identifier is written as plain relMat text, with no nested citation.
        if (!ExportIdentifiers.IsUrl(identifier))
        {
            return element;
        }

        // A DOI gets an IDNo in the citation block; every URL gets holdings pointing at the resource.
        var title = new XElement(ns + "titlStmt", TextElement(ns, "titl", identifier, language));
        var doi = ExportIdentifiers.ToBareDoi(identifier);
        if (doi is not null)
        {
            var identifierElement = new XElement(ns + "IDNo", doi);
            identifierElement.SetAttributeValue("agency", "DOI");
            if (options.DdiVersion == DdiVersion.Ddi26)
            {
                identifierElement.SetAttributeValue("isPersistentIdentifier", "true");
            }

            title.Add(identifierElement);
        }

        var holdings = new XElement(ns + "holdings");
        holdings.SetAttributeValue("URI", identifier);
        element.Add(new XElement(ns + "citation", title, holdings));
        return element;
    }

    // --- file description ----------------------------------------------------------------------

    private static void WriteFileDescription(
        XNamespace ns,
        XElement root,
        ExportRecord record,
        DdiExportOptions options,
        IReadOnlyList<DataFileFacts> files)
    {
        // fileDscr/@URI is the download link (metadata profile Appendix A, B.2); with several
        // files there is no single link to give and B.2 says none.
        var downloadUrl = files.Count == 1 ? ExportFormatting.NullIfEmpty(options.DownloadUrl) : null;
        // fileDscr elements, file facts and structural records are matched by position, and the
        // loop stops at the shortest list. With two fileDscr and three files only the first two
        // are filled.
        var descriptions = root.Elements(ns + "fileDscr").ToList();
        for (var index = 0; index < descriptions.Count && index < files.Count && index < record.DataFiles.Count; index++)
        {
            var description = descriptions[index];
            var facts = files[index];
            var structural = record.DataFiles[index];
            // The file facts' name wins over the structural record's; it drives the format label
            // and the media type below.
            var fileName = facts.FileName ?? structural.FileName;

            if (downloadUrl is not null)
            {
                // The URI is set before the fileTxt check, so it is written even on a fileDscr
                // without fileTxt.
                description.SetAttributeValue("URI", downloadUrl);
            }

            var fileText = description.Element(ns + "fileTxt");
            if (fileText is null)
            {
                // Without fileTxt nothing else is added to this description.
                continue;
            }

            // DDI namedItemBaseType: translations ride on the fileName elements' xml:lang.
            foreach (var name in fileText.Elements(ns + "fileName").Where(name => name.Attribute(XNamespace.Xml + "lang") is null))
            {
                name.SetAttributeValue(XNamespace.Xml + "lang", record.Language);
            }

            // The fingerprint is added only when a SHA-256 is known and the skeleton has none, and
            // placed by FileTextOrder after fileCitation.
            if (facts.Sha256 is not null && fileText.Element(ns + "dataFingerprint") is null)
            {
                var fingerprint = new XElement(ns + "dataFingerprint",
                    new XElement(ns + "digitalFingerprintValue", facts.Sha256),
                    new XElement(ns + "algorithmSpecification", "SHA-256"));
                fingerprint.SetAttributeValue("type", "dataFile");
                InsertElement(fileText, fingerprint, FileTextOrder);
            }

            if (structural.FrameDescription.Count > 0 && fileText.Element(ns + "fileCont") is null)
            {
                InsertElement(fileText,
                    TextElement(ns, "fileCont", record.Text(structural.FrameDescription)!, record.Language),
                    FileTextOrder);
            }

            // Case and variable counts come from the catalogue's structural record.
            if (fileText.Element(ns + "dimensns") is null)
            {
                var dimension = new XElement(ns + "dimensns");
                // caseQnty is written only for a positive record count; varQnty is always written,
                // even as 0.
                if (structural.RecordCount > 0)
                {
                    dimension.Add(new XElement(ns + "caseQnty", structural.RecordCount.ToString(CultureInfo.InvariantCulture)));
                }

                dimension.Add(new XElement(ns + "varQnty", structural.Variables.Count.ToString(CultureInfo.InvariantCulture)));
                InsertElement(fileText, dimension, FileTextOrder);
            }

            // fileType is written only when FormatLabel recognises the name and the skeleton has
            // none.
            if (ExportMediaTypes.FormatLabel(fileName) is { } fileType && fileText.Element(ns + "fileType") is null)
            {
                InsertElement(fileText, new XElement(ns + "fileType", fileType), FileTextOrder);
            }

            // DDI 2.6 makes the whole fileTxt carry @mimeType, so the file's media type lands there.
            if (ExportMediaTypes.FromFileName(fileName) is { } mediaType &&
                options.DdiVersion == DdiVersion.Ddi26)
            {
                // In 2.6 the media type overwrites any existing fileTxt/@mimeType; in 2.5 it is
                // not written.
                fileText.SetAttributeValue("mimeType", mediaType);
            }
        }
    }

    // --- variables -----------------------------------------------------------------------------

    private static void WriteVariables(XNamespace ns, XElement root, ExportRecord record, DdiStudyFields study)
    {
        // The skeleton's variables, matched to the catalogue's by name.
        var pending = new Dictionary<string, Queue<(StructuralRecord File, VariableRecord Variable)>>(StringComparer.Ordinal);
        // Queues catalogue variables per name across all files in file order, matched ordinally,
        // so duplicates are consumed in sequence: the first var named age in the document gets the
        // first catalogue variable named age.
        foreach (var file in record.DataFiles)
        {
            foreach (var variable in file.Variables)
            {
                if (!pending.TryGetValue(variable.Name, out var queue))
                {
                    pending[variable.Name] = queue = new();
                }

                queue.Enqueue((file, variable));
            }
        }

        // Descendants returns vars in document order, which the queue matching above depends on.
        foreach (var variableElement in root.Descendants(ns + "var"))
        {
            var name = variableElement.Attribute("name")?.Value;
            // A var with no name, an unknown name, or an exhausted queue is left entirely
            // untouched.
            if (name is null || !pending.TryGetValue(name, out var queue) || queue.Count == 0)
            {
                continue;
            }

            var (file, variable) = queue.Dequeue();

            // Summary statistics with a type DDI does not know are rewritten: median becomes medn,
            // an empty type is dropped, and anything else keeps its name as otherType under
            // type="other".
            foreach (var existing in variableElement.Elements(ns + "sumStat").ToList())
            {
                // The known-type set is case-sensitive, so MEAN becomes type other with otherType
                // MEAN, while the median check ignores case, so Median becomes medn.
                var existingType = existing.Attribute("type")?.Value ?? string.Empty;
                if (SummaryStatisticTypes.Contains(existingType))
                {
                    continue;
                }

                if (string.Equals(existingType, "median", StringComparison.OrdinalIgnoreCase))
                {
                    existing.SetAttributeValue("type", "medn");
                }
                else if (existingType.Length == 0)
                {
                    existing.Remove();
                }
                else
                {
                    existing.SetAttributeValue("otherType", existingType);
                    existing.SetAttributeValue("type", "other");
                }
            }

            // InsertElement puts each quartile after the existing sumStat elements, because only
            // later-ranked siblings count as followers.
            AddOtherStatistic(ns, variableElement, "FirstQuartile", variable.Statistics?.FirstQuartile);
            AddOtherStatistic(ns, variableElement, "ThirdQuartile", variable.Statistics?.ThirdQuartile);

            // A variable without study fields gets empty fields, so the question, universe and
            // concept steps write nothing.
            var fields = study.Variables.GetValueOrDefault(variable.Id) ?? new DdiVariableFields();

            // Measurement nature is available whenever a scale level is present.
            var nature = variable.LevelOfMeasurement switch
            {
                LevelOfMeasurement.Nominal => "nominal",
                LevelOfMeasurement.Ordinal => "ordinal",
                LevelOfMeasurement.Interval => "interval",
                LevelOfMeasurement.Ratio => "ratio",
                _ => null
            };
            // Levels other than the four listed leave any existing nature attribute unchanged.
            if (nature is not null)
            {
                variableElement.SetAttributeValue("nature", nature);
            }

            if (variable.Role == VariableRole.Weight)
            {
                // wgt == "wgt" marks a weighting variable (Codebook 2.5 variableType).
                variableElement.SetAttributeValue("wgt", "wgt");
            }

            // Translations next to the main label, which already carries an xml:lang.
            foreach (var label in variable.Label.Where(pair => pair.Key != record.Language))
            {
                // Each translation goes before the first sibling ranked after labl, so
                // translations follow the main label in enumeration order.
                InsertElement(variableElement, TextElement(ns, "labl", label.Value, label.Key), VariableOrder);
            }

            var questionText = record.Text(fields.QuestionText);
            if (questionText is not null && variableElement.Element(ns + "qstn") is null)
            {
                InsertElement(variableElement,
                    new XElement(ns + "qstn", new XElement(ns + "qstnLit", questionText)),
                    VariableOrder);
            }

            // Missing and invalid values are listed in invalrng: codes from the missing-values
            // list, including ones the value statistics never observed, and the invalid
            // categories the statistics found.
            var invalidNotations = new List<string>();
            // Missing-value codes come first, then invalid categories, without duplicates: codes
            // [-9, -8] and categories [-8, 99] give [-9, -8, 99].
            foreach (var code in file.GetCodeList(variable.MissingValuesCodeListId)?.Codes ?? [])
            {
                if (!invalidNotations.Contains(code.Notation, StringComparer.Ordinal))
                {
                    invalidNotations.Add(code.Notation);
                }
            }

            foreach (var category in variable.Statistics?.InvalidCategoryStatistics ?? [])
            {
                if (!invalidNotations.Contains(category.Notation, StringComparer.Ordinal))
                {
                    invalidNotations.Add(category.Notation);
                }
            }

            // invalrng is written only when the skeleton has none, but the list is still used
            // below for the missing flags.
            if (invalidNotations.Count > 0 && variableElement.Element(ns + "invalrng") is null)
            {
                var invalid = new XElement(ns + "invalrng");
                foreach (var notation in invalidNotations)
                {
                    var item = new XElement(ns + "item");
                    item.SetAttributeValue("VALUE", notation);
                    invalid.Add(item);
                }

                InsertElement(variableElement, invalid, VariableOrder);
            }

            // Every category gets @missing against the same classification: Y for missing and
            // invalid values, N otherwise.
            foreach (var element in variableElement.Elements(ns + "catgry"))
            {
                var categoryValue = element.Element(ns + "catValu")?.Value;
                // The catValu text is compared exactly: with the list above, catValu -9 gets Y,
                // catValu 1 gets N, and a category without catValu gets N.
                element.SetAttributeValue("missing", categoryValue is not null && invalidNotations.Contains(categoryValue, StringComparer.Ordinal) ? "Y" : "N");
            }

            var universe = record.Text(fields.Universe);
            // universe, txt and concept are each added only when absent, and placed by
            // VariableOrder.
            if (universe is not null && variableElement.Element(ns + "universe") is null)
            {
                InsertElement(variableElement, TextElement(ns, "universe", universe, record.Language), VariableOrder);
            }

            var description = record.Text(variable.Description);
            if (description is not null && variableElement.Element(ns + "txt") is null)
            {
                InsertElement(variableElement, TextElement(ns, "txt", description, record.Language), VariableOrder);
            }

            var concept = record.Text(fields.Concept);
            if (concept is not null && variableElement.Element(ns + "concept") is null)
            {
                InsertElement(variableElement, TextElement(ns, "concept", concept, record.Language), VariableOrder);
            }

            var codeList = file.GetCodeList(variable.CodeListId);
            foreach (var categoryElement in variableElement.Elements(ns + "catgry"))
            {
                var notation = categoryElement.Element(ns + "catValu")?.Value;
                // Category codes are matched by exact notation; categories with no matching code
                // are skipped.
                var code = codeList?.Codes.FirstOrDefault(entry => entry.Notation == notation);
                if (code is null)
                {
                    continue;
                }

                foreach (var label in code.Label.Where(pair => pair.Key != record.Language))
                {
                    // Each translation is inserted directly after the category's first labl, so
                    // several appear in reverse enumeration order; a category without labl gets
                    // none.
                    categoryElement.Element(ns + "labl")?.AddAfterSelf(
                        TextElement(ns, "labl", label.Value, label.Key));
                }
            }
        }
    }

    private static void AddOtherStatistic(XNamespace ns, XElement variableElement, string name, double? value)
    {
        // Null statistics write nothing; values use invariant formatting, so 2.5 is written as
        // "2.5" in every culture.
        if (!value.HasValue)
        {
            return;
        }

        var statistic = new XElement(ns + "sumStat",
            value.Value.ToString(CultureInfo.InvariantCulture));
        statistic.SetAttributeValue("type", "other");
        statistic.SetAttributeValue("otherType", name);
        InsertElement(variableElement, statistic, VariableOrder);
    }

    // --- issue checklist -----------------------------------------------------------------------

    private static void ReportChecklist(ExportRecord record, DdiStudyFields study, DdiExportOptions options,
        string? landing, ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;
        // Identifiers, alternate identifiers and options.Doi are pooled, and blank entries,
        // including an unset DOI option, are dropped.
        var identifiers = descriptive.Identifiers
            .Concat(descriptive.AlternateIdentifiers)
            .Append(options.Doi ?? string.Empty)
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .ToList();
        if (!identifiers.Any())
        {
            // Required only when no identifier exists at all; when some exist but none is typed,
            // the next branch raises Recommended instead.
            issues.Required(
                "The CESSDA Data Catalogue requires a persistent identifier (DOI, Handle, ARK, or URN) in citation/titlStmt/IDNo.",
                "http://purl.org/dc/terms/identifier");
        }
        else if (!identifiers.Any(identifier => PersistentIdentifierType(identifier) is not null))
        {
            // E.g. only "STUDY-42" reaches here, because PersistentIdentifierType returns null for
            // it.
            issues.Recommended("None of the identifiers is a persistent identifier (DOI, Handle, ARK, or URN), which the CESSDA Data Catalogue requires.",
                "http://purl.org/dc/terms/identifier");
        }

        if (descriptive.Publisher is null)
        {
            issues.Required("The CESSDA Data Catalogue requires a publisher (distStmt/distrbtr).",
                "http://purl.org/dc/terms/publisher");
        }

        if (descriptive.Description.Count == 0)
        {
            issues.Required("The CESSDA Data Catalogue requires an abstract (stdyInfo/abstract).",
                "http://purl.org/dc/terms/description");
        }

        if (landing is null)
        {
            // The extra argument names the DatasetUrl option as the setting that resolves this
            // issue.
            issues.Required("The CESSDA Data Catalogue requires the study page URL (citation/holdings/@URI); set the dataset URL or a landing page.",
                "http://www.w3.org/ns/dcat#landingPage", nameof(DdiExportOptions.DatasetUrl));
        }

        if (descriptive.Issued is null)
        {
            issues.Recommended("A publication date (distStmt/distDate) is recommended; the CESSDA Data Catalogue sorts by it.",
                "http://purl.org/dc/terms/issued");
        }

        if (descriptive.CollectionPeriod is null)
        {
            issues.Recommended("A data collection period (sumDscr/collDate) is recommended.",
                "http://rdf-vocabulary.ddialliance.org/lifecycle#dataCollectionDate");
        }

        if (descriptive.Keywords.Count == 0 && descriptive.Subjects.Count == 0)
        {
            issues.Recommended("Keywords or a topic classification (stdyInfo/subject) are recommended.",
                "http://www.w3.org/ns/dcat#keyword");
        }

        if (study.AnalysisUnit is null)
        {
            issues.Recommended("An analysis unit (sumDscr/anlyUnit) is recommended.",
                "http://rdf-vocabulary.ddialliance.org/lifecycle#analysisUnit");
        }

        if (study.TimeMethod is null)
        {
            issues.Recommended("A time method (dataColl/timeMeth) is recommended.",
                "http://rdf-vocabulary.ddialliance.org/lifecycle#timeMethod");
        }

        if (study.ModesOfCollection.Count == 0)
        {
            issues.Recommended("A mode of collection (dataColl/collMode) is recommended.",
                "http://rdf-vocabulary.ddialliance.org/lifecycle#modeOfCollection");
        }

        if (descriptive.Universe.Count == 0 && study.Universe.Count == 0)
        {
            issues.Recommended("A universe (sumDscr/universe) is recommended.",
                "https://datadocumentation.org/ns/datadoc#universe");
        }

        // Either access rights or conditions of access suffice to avoid this recommendation.
        if (descriptive.AccessRights is null && descriptive.ConditionsOfAccess.Count == 0)
        {
            issues.Recommended("Access conditions (useStmt/restrctn) are recommended.",
                "http://purl.org/dc/terms/accessRights");
        }
    }

    // --- helpers -------------------------------------------------------------------------------

    private static void AddDateRange(XNamespace ns, XElement parent, string elementName,
        Renbetra.Catalog.Domain.Entities.Iso8601TemporalExpression period)
    {
        // Start and end are both resolved first; a period with neither writes nothing.
        var date = ExportFormatting.IsoStart(period);
        var end = ExportFormatting.IsoEnd(period);
        if (date is null && end is null)
        {
            return;
        }

        // A range writes separate start and end elements, each only when known; a non-range writes
        // one single element from the start value.
        if (period.IsRange)
        {
            if (date is not null)
            {
                parent.Add(DateElement(ns, elementName, date, "start"));
            }

            if (end is not null)
            {
                parent.Add(DateElement(ns, elementName, end, "end"));
            }
        }
        else
        {
            parent.Add(DateElement(ns, elementName, date, "single"));
        }
    }

    private static XElement DateElement(XNamespace ns, string name, string date, string? eventType)
    {
        // The same string is the text and @date; event is omitted when null, as for distDate.
        var element = new XElement(ns + name, date);
        element.SetAttributeValue("date", date);
        if (eventType is not null)
        {
            element.SetAttributeValue("event", eventType);
        }

        return element;
    }

    private static XElement TextElement(XNamespace ns, string name, string text, string language)
    {
        // Builds the common text-plus-xml:lang element used for most prose fields.
        var element = new XElement(ns + name, text);
        element.SetAttributeValue(XNamespace.Xml + "lang", language);
        return element;
    }

    /// <summary>Creates an element at its schema position within its parent.</summary>
    private static XElement Insert(XElement parent, XName name, string[] order)
    {
        // Returns the new empty element, already placed, so callers can fill it.
        var element = new XElement(name);
        InsertElement(parent, element, order);
        return element;
    }

    /// <summary>Places an element before the first sibling the order says comes after it.</summary>
    private static void InsertElement(XElement parent, XElement element, string[] order)
    {
        // An unlisted element gets position -1, so it goes before the first listed sibling.
        // Unlisted siblings are never followers, and same-name siblings are not followers either,
        // so a new element lands after existing ones of its name. E.g. adding serStmt to titlStmt,
        // distStmt, holdings lands before holdings.
        var position = Array.IndexOf(order, element.Name.LocalName);
        var follower = parent.Elements().FirstOrDefault(sibling =>
            Array.IndexOf(order, sibling.Name.LocalName) > position);
        if (follower is not null)
        {
            follower.AddBeforeSelf(element);
        }
        else
        {
            parent.Add(element);
        }
    }

    /// <summary>Sorts a parent's child elements into the given order; names the order does not list come first.</summary>
    private static void Reorder(XElement parent, string[] order)
    {
        // OrderBy is stable, so same-name children keep their order, and unlisted names rank -1
        // and come first.
        var children = parent.Elements()
            .OrderBy(child => Array.IndexOf(order, child.Name.LocalName))
            .ToList();
        // RemoveNodes also drops text and comment nodes between the children; only elements are
        // re-added.
        parent.RemoveNodes();
        foreach (var child in children)
        {
            parent.Add(child);
        }
    }
}
