/*
 * Turns DDI Codebook XML into the library's model objects: trimmed strings, multilingual strings,
 * code values, date ranges, agents, universes, other-material records and Dublin Core citations.
 * Sibling elements are wrapped in TextSource subclasses, which decide what text an element
 * contributes and what identifies it. GroupTextSources then collects the language variants of one
 * logical value into a group, using shared URN attributes, shared concept identity or position
 * within each language. Each group is folded into a MultilingualString keyed by language.
 * GetCitation consumes most of these helpers and writes both into the DublinCore it returns and
 * into the item passed in. The version from GetCodebookVersion decides whether DDI 2.6 concept
 * attributes are read at all.
 */
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;
using static Ixvoria.Renbetra.Model.Ddi.Utility.Extensions;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;
internal static class Ddi2XmlHelpers
{
    /// <summary>
    /// Threshold for IsDdi26OrHigher. Version(2, 6) has an undefined build number, which compares
    /// lower than any defined one. So a parsed "2.6" is equal to it, "2.6.0" is greater, and "2.5"
    /// is lower.
    /// </summary>
    private static readonly Version Ddi26Version = new(2, 6);

    /// <summary>
    /// Resolves the codebook version in two steps. An explicit version attribute on the root wins.
    /// Otherwise the namespace is read, so "ddi:codebook:2_5" gives 2.5. Null is returned for a
    /// null root, for a namespace without the "ddi:codebook:" prefix, and for any text Version
    /// cannot parse. For example, a namespace suffix of just "2" fails, because Version needs at
    /// least two components.
    /// </summary>
    internal static Version GetCodebookVersion(XElement root)
    {
        if (root == null)
        {
            return null;
        }

        // Version.TryParse returns false for null, so a missing attribute simply falls through to
        // the namespace check.
        if (Version.TryParse(root.Attribute("version")?.Value?.Trim(), out var explicitVersion))
        {
            return explicitVersion;
        }

        var ns = root.Name.NamespaceName;
        const string codebookPrefix = "ddi:codebook:";
        if (!ns.StartsWith(codebookPrefix, StringComparison.Ordinal))
        {
            return null;
        }

        // Namespace suffixes use underscores where version strings use dots, for example "2_6"
        // becomes "2.6".
        var versionText = ns.Substring(codebookPrefix.Length).Replace('_', '.');
        return Version.TryParse(versionText, out var version) ? version : null;
    }

    /// <summary>
    /// Extension form used throughout the file. A missing element yields the empty string rather
    /// than null; otherwise the element's full descendant text, trimmed.
    /// </summary>
    internal static string GetString(this XElement element)
    {
        if (element == null)
        {
            return string.Empty;
        }

        return element.Value?.Trim();
    }

    /// <summary>
    /// Attribute counterpart of GetString. It is deliberately not an extension method, so it does
    /// not compete with the XElement overload. A missing attribute yields the empty string.
    /// </summary>
    internal static string GetString(XAttribute attribute)
    {
        if (attribute == null)
        {
            return string.Empty;
        }

        return attribute.Value.Trim();
    }

    /// <summary>
    /// Falls back to defaultLanguage only when the lang attribute is absent. An element with
    /// lang="" keeps the empty string as its language, because ?? only replaces null.
    /// </summary>
    internal static string GetElementLanguage(XElement element, string defaultLanguage)
    {
        return element?.Attribute("lang")?.Value?.Trim() ?? defaultLanguage;
    }

    /// <summary>
    /// Returns null for a missing element or blank text. The language comes only from the element's
    /// own lang attribute and stays null without one; no default is applied here.
    /// </summary>
    internal static CodeValue GetCodeValue(XElement element)
    {
        var value = GetString(element);
        if (element == null || string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        return new CodeValue(value)
        {
            Language = element.Attribute("lang")?.Value?.Trim()
        };
    }

    /// <summary>
    /// Convenience overload. It starts with no shared deduplication set and no text fallback, so
    /// concepts are deduplicated only within this one sequence.
    /// </summary>
    internal static IEnumerable<CodeValue> GetConceptualTextCodeValues(IEnumerable<XElement> elements, Version ddiCodebookVersion)
    {
        return GetConceptualTextCodeValues(elements, ddiCodebookVersion, null, null);
    }

    /// <summary>
    /// Yields one CodeValue per usable concept child, then a plain-text value for any element whose
    /// concept children gave no term at all. As an iterator, its body runs only during enumeration.
    /// A caller-supplied seenConcepts set is mutated as items are produced, which lets
    /// deduplication span several calls that share the set. With null, each enumeration gets its
    /// own fresh set.
    /// </summary>
    internal static IEnumerable<CodeValue> GetConceptualTextCodeValues(
        IEnumerable<XElement> elements,
        Version ddiCodebookVersion,
        ISet<string> seenConcepts,
        Func<XElement, string> getTextFallback)
    {
        seenConcepts ??= new HashSet<string>(StringComparer.Ordinal);

        foreach (var element in elements)
        {
            var hasUsableConcept = false;
            // Children are matched by local name only, so concept elements in any namespace count.
            foreach (var conceptElement in element.Elements().Where(x => x.Name.LocalName == "concept"))
            {
                var term = GetConceptTerm(conceptElement, ddiCodebookVersion);
                // Concepts without a term are skipped and do not count as usable. An element with
                // only empty concepts therefore still reaches the text fallback below.
                if (string.IsNullOrWhiteSpace(term))
                {
                    continue;
                }

                hasUsableConcept = true;
                var vocabularyUri = GetTrimmedAttributeValue(conceptElement, "vocabURI");
                // A null key means the concept has neither an instance URI (in 2.6 or later) nor a
                // vocabURI. Such a concept is always yielded and never deduplicated. For example,
                // two concepts "Health" under vocabURI "V" give the same key, so only the first is
                // yielded.
                var key = GetConceptDeduplicationKey(conceptElement, ddiCodebookVersion, vocabularyUri, term);
                if (key == null || seenConcepts.Add(key))
                {
                    yield return new CodeValue(term)
                    {
                        Language = GetTrimmedAttributeValue(conceptElement, "lang")
                            ?? GetTrimmedAttributeValue(element, "lang"),
                        CodeListUrn = vocabularyUri,
                        CodeListName = GetTrimmedAttributeValue(conceptElement, "vocab")
                    };
                }
            }

            // The fallback runs only when no concept child produced a term. An element with even
            // one usable concept contributes no free text.
            if (!hasUsableConcept)
            {
                // The caller's fallback is tried first. If it gives blank text, the element's own
                // text minus its concept children is used instead.
                var text = getTextFallback?.Invoke(element);
                if (string.IsNullOrWhiteSpace(text))
                {
                    text = GetTextWithoutConcepts(element);
                }

                if (!string.IsNullOrWhiteSpace(text))
                {
                    yield return new CodeValue(text.Trim())
                    {
                        Language = GetTrimmedAttributeValue(element, "lang")
                    };
                }
            }
        }
    }

    /// <summary>
    /// Applies the same usability test as the loop in GetConceptualTextCodeValues. Callers can use
    /// it to predict whether an element will yield concepts or fallback text.
    /// </summary>
    internal static bool HasUsableConcept(XElement element, Version ddiCodebookVersion)
    {
        return element.Elements()
            .Where(x => x.Name.LocalName == "concept")
            .Any(x => !string.IsNullOrWhiteSpace(GetConceptTerm(x, ddiCodebookVersion)));
    }

    /// <summary>
    /// Builds the identity used to spot repeated concepts. In 2.6 or later, a vocabInstanceURI
    /// alone identifies the concept. Otherwise the vocabulary URI plus the term does, so the same
    /// term in two vocabularies stays distinct. The "instance" and "vocabulary" prefixes keep the
    /// two kinds of key from colliding. The NUL separators stop adjacent parts from running
    /// together, for example "ab"+"c" versus "a"+"bc".
    /// </summary>
    private static string GetConceptDeduplicationKey(
        XElement conceptElement,
        Version ddiCodebookVersion,
        string vocabularyUri,
        string term)
    {
        if (IsDdi26OrHigher(ddiCodebookVersion))
        {
            var instanceUri = GetTrimmedAttributeValue(conceptElement, "vocabInstanceURI");
            if (instanceUri != null)
            {
                return string.Concat("instance\0", instanceUri);
            }
        }

        return vocabularyUri == null ? null : string.Concat("vocabulary\0", vocabularyUri, "\0", term);
    }

    /// <summary>
    /// In 2.6 or later, the vocabInstanceCodeTerm attribute is preferred. The element text is the
    /// fallback, and before 2.6 it is the only source. The result is trimmed, or null when blank.
    /// </summary>
    private static string GetConceptTerm(XElement conceptElement, Version ddiCodebookVersion)
    {
        var term = IsDdi26OrHigher(ddiCodebookVersion)
            ? GetTrimmedAttributeValue(conceptElement, "vocabInstanceCodeTerm")
            : null;

        if (string.IsNullOrWhiteSpace(term))
        {
            term = GetString(conceptElement);
        }

        return string.IsNullOrWhiteSpace(term) ? null : term!.Trim();
    }

    private static bool IsDdi26OrHigher(Version ddiCodebookVersion)
    {
        return ddiCodebookVersion != null && ddiCodebookVersion.CompareTo(Ddi26Version) >= 0;
    }

    /// <summary>
    /// Concatenates the text of direct child nodes, skipping concept elements. A kept child element
    /// contributes all of its descendant text, while comments and processing instructions
    /// contribute nothing. Pieces are joined without separators and only the outer ends are
    /// trimmed. For example, "Adults &lt;concept&gt;A&lt;/concept&gt; aged 18" gives "Adults  aged
    /// 18". Whitespace-only results become null.
    /// </summary>
    internal static string GetTextWithoutConcepts(XElement element)
    {
        var result = string.Concat(
                element.Nodes()
                    .Where(node => node is not XElement child || child.Name.LocalName != "concept")
                    .Select(node => node switch
                    {
                        XElement child => child.Value,
                        XText text => text.Value,
                        _ => string.Empty
                    }))
            .Trim();

        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    private static string GetTrimmedAttributeValue(XElement element, string localName)
    {
        // Matches the attribute by local name, ignoring its namespace, and takes the first match.
        // Blank values become null, so callers can use ?? chains.
        var value = element.Attributes().FirstOrDefault(x => x.Name.LocalName == localName)?.Value;
        return string.IsNullOrWhiteSpace(value) ? null : value!.Trim();
    }

    /// <summary>
    /// A null sequence yields an empty MultilingualString. Null or blank elements are skipped.
    /// Elements without lang take the given language, and a later element overwrites an earlier one
    /// with the same language.
    /// </summary>
    internal static MultilingualString GetMultilingualString(IEnumerable<XElement> elements, string language)
    {
        if (elements == null)
        {
            return new MultilingualString();
        }

        var result = new MultilingualString();
        foreach (var element in elements)
        {
            var value = element?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var elementLanguage = GetElementLanguage(element, language);
            result[elementLanguage] = value;
        }

        return result;
    }

    /// <summary>
    /// Picks one string by preference. First comes the first element whose trimmed lang equals
    /// language exactly (case-sensitive). Next comes the first element with no lang attribute at
    /// all. Last comes the first element of any kind. An empty sequence gives null. Unlike
    /// GetMultilingualString, elements must not be null, since ToList is called on it directly.
    /// </summary>
    internal static string GetStringForLanguage(IEnumerable<XElement> elements, string language)
    {
        var candidates = elements.ToList();
        var matchingLanguage = candidates.FirstOrDefault(e => e.Attribute("lang")?.Value?.Trim() == language);
        if (matchingLanguage != null)
        {
            return matchingLanguage.Value?.Trim();
        }

        var noLanguage = candidates.FirstOrDefault(e => e.Attribute("lang") == null);
        if (noLanguage != null)
        {
            return noLanguage.Value?.Trim();
        }

        return candidates.FirstOrDefault()?.Value?.Trim();
    }

    /// <summary>
    /// A blank or missing element gives an empty MultilingualString. Otherwise there is one entry
    /// under the given language, and the element's own lang attribute is not consulted.
    /// </summary>
    internal static MultilingualString GetLabel(XElement element, string language)
    {
        var value = element?.Value?.Trim();
        return string.IsNullOrWhiteSpace(value) ? new MultilingualString() : new MultilingualString(value, language);
    }

    /// <summary>
    /// Multi-element label. Each element's lang attribute overrides the default, as in
    /// GetMultilingualString.
    /// </summary>
    internal static MultilingualString GetLabel(IEnumerable<XElement> elements, string language)
    {
        return GetMultilingualString(elements, language);
    }

    /// <summary>
    /// Wraps a single element as a one-element TextValue, with its text keyed by the element's
    /// language, so it can share the grouped overload below.
    /// </summary>
    internal static OtherMaterial GetOtherMaterial(XElement element, string type, string language, string documentIdNo)
    {
        var text = new MultilingualString();
        var value = GetString(element);
        if (!string.IsNullOrWhiteSpace(value))
        {
            text[GetElementLanguage(element, language)] = value;
        }

        return GetOtherMaterial(new TextValue(text, element, new[] { element }), type, language, documentIdNo);
    }

    /// <summary>
    /// Builds an OtherMaterial from a grouped value. The type string becomes the material type
    /// through an assignment conversion to CodeValue. Citation children of every element in the
    /// group are combined into one citation. The group's text is merged into the citation's
    /// subtitle. A URL is taken from the elements or their holdings.
    /// </summary>
    internal static OtherMaterial GetOtherMaterial(TextValue value, string type, string language, string documentIdNo)
    {
        CodeValue materialType = type;

        var otherMaterial = new OtherMaterial()
        {
            MaterialType = materialType
        };

        // Citation children from every language variant are gathered, so their content is combined
        // into a single citation.
        var citationElements = value.Elements.SelectMany(x => x.Elements("citation")).ToList();
        if (citationElements.Any())
        {
            // The synthetic wrapper holds copies of the children, so building it leaves the source
            // document's tree in place.
            var otherMaterialCitation = new XElement(
                "citation",
                citationElements.SelectMany(x => x.Elements()).Select(x => new XElement(x)));

            otherMaterial.DublinCoreMetadata = GetCitation(otherMaterialCitation, otherMaterial, language, documentIdNo);
        }

        // The material's own text is merged into the subtitle. This runs after the citation has
        // been parsed, which may already have set a subtitle.
        otherMaterial.DublinCoreMetadata.SubTitle.Merge(value.Text, true);

        // A URI attribute directly on the material elements takes precedence. The holdings URIs
        // inside the citations are consulted only when none of those parse. The xpath strings are
        // used only in warning messages.
        var uri = GetFirstValidUri(value.Elements.Select(x => x.Attribute("URI")), "othrStdyMat/*/@URI");
        if (uri == null)
        {
            uri = GetFirstValidUri(
                citationElements.SelectMany(x => x.Elements("holdings")).Select(x => x.Attribute("URI")),
                "othrStdyMat/*/citation/holdings/@URI");
        }
        otherMaterial.UrlReference = uri;

        return otherMaterial;
    }

    /// <summary>
    /// Returns the first attribute value that parses as a relative or absolute URI. Blank values
    /// are skipped silently. Values that fail to parse are logged as warnings and skipped, so a
    /// later valid value can still win. Returns null when none parses.
    /// </summary>
    private static Uri GetFirstValidUri(IEnumerable<XAttribute> uriAttributes, string xpath)
    {
        foreach (var uriAttribute in uriAttributes)
        {
            var uriString = uriAttribute?.Value?.Trim();
            if (string.IsNullOrWhiteSpace(uriString))
            {
                continue;
            }

            if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out Uri uri))
            {
                return uri;
            }

            Serilog.Log.Warning("Could not process {xpath} URI {uri}", xpath, uriString);
        }

        return null;
    }

    /// <summary>
    /// Keywords and topic classifications are read as direct concept elements. Each call keeps its
    /// own deduplication set, so a keyword and a subject with the same concept identity are both
    /// kept.
    /// </summary>
    internal static void ProcessSubjectElement(TopicalCoverage topicalCoverage, XElement subjectElement, string language,
        Version ddiCodebookVersion)
    {
        foreach (var keyword in GetDirectConceptCodeValues(subjectElement.Elements("keyword"), language, ddiCodebookVersion))
        {
            topicalCoverage.Keywords.Add(keyword);
        }

        foreach (var subject in GetDirectConceptCodeValues(subjectElement.Elements("topcClas"), language, ddiCodebookVersion))
        {
            topicalCoverage.Subjects.Add(subject);
        }
    }

    /// <summary>
    /// Returns null for a null or empty sequence. The first "start" and first "end" events are
    /// read. If only one of them has a value, it is copied to the other, so a single date becomes a
    /// one-point range. A full date/time parse is tried first, then whole-number years. If neither
    /// form parses for both ends, the result is null. DateTime.TryParse here uses the current
    /// culture.
    /// </summary>
    internal static DateSpecification GetDateSpecification(IEnumerable<XElement> dateElements)
    {
        if (dateElements == null || !dateElements.Any())
        {
            return null;
        }

        string startDateString = dateElements.FirstOrDefault(x => x.Attribute("event")?.Value == "start")?.Attribute("date")?.Value;
        string endDateString = dateElements.FirstOrDefault(x => x.Attribute("event")?.Value == "end")?.Attribute("date")?.Value;

        // Example: only an end event with date="1999" makes startDateString "1999" too. Unless
        // DateTime accepts it, both ends then parse as year 1999.
        if (string.IsNullOrWhiteSpace(startDateString) && !string.IsNullOrWhiteSpace(endDateString))
        {
            startDateString = endDateString;
        }
        else if (!string.IsNullOrWhiteSpace(startDateString) && string.IsNullOrWhiteSpace(endDateString))
        {
            endDateString = startDateString;
        }

        if (DateTime.TryParse(startDateString, out var startDate)
            && DateTime.TryParse(endDateString, out var endDate))
        {
            return new DateSpecification()
            {
                IsRange = true,
                DateRange = new DateRange()
                {
                    StartDate = new Date() { DateTime = startDate },
                    EndDate = new Date() { DateTime = endDate }
                }
            };
        }

        // Year-only fallback, which records year precision instead of a full DateTime.
        if (int.TryParse(startDateString, out var startYear)
            && int.TryParse(endDateString, out var endYear))
        {
            return new DateSpecification()
            {
                IsRange = true,
                DateRange = new DateRange()
                {
                    StartDate = new Date()
                    {
                        Precision = DatePrecisionType.Year,
                        Year = startYear
                    },
                    EndDate = new Date()
                    {
                        Precision = DatePrecisionType.Year,
                        Year = endYear
                    }
                }
            };
        }

        return null;
    }

    /// <summary>
    /// Maps a contact element to an Organization. Text and abbr are stored under the given
    /// language. Affiliation and email become custom fields. The URI attribute fills
    /// OrganizationImageUri, and a value that does not parse is logged with a fixed xpath instead.
    /// </summary>
    internal static Organization GetOrganizationFromContactElement(XElement contactElement, string language)
    {
        var funder = new Organization();
        funder.ItemName[language] = GetString(contactElement);
        funder.Nickname[language] = GetString(contactElement.Attribute("abbr"));
        var affiliation = GetString(contactElement.Attribute("affiliation"));
        if (affiliation != null && !string.IsNullOrWhiteSpace(affiliation))
        {
            funder.SetCustomField("Affiliation", affiliation);
        }
        var uriString = GetString(contactElement.Attribute("URI"));
        if (!string.IsNullOrEmpty(uriString))
        {
            if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out var uri))
            {
                funder.OrganizationImageUri = uri;
            }
            else
            {
                Serilog.Log.Warning("Could not process {xpath} URI {uri}", "dataAccs/useStmt/contact/URI", uriString);
            }
        }
        var email = GetString(contactElement.Attribute("email"));
        if (email != null && !string.IsNullOrWhiteSpace(email))
        {
            funder.SetCustomField("Email", email);
        }

        return funder;
    }

    /// <summary>
    /// An empty sequence gives an empty DublinCore, and item is left untouched. Otherwise the
    /// children of every citation element are copied under one synthetic citation and parsed once,
    /// so repeated statements across elements are all seen.
    /// </summary>
    internal static DublinCore GetCitation(IEnumerable<XElement> citationElements, IVersionable item, string language,
        string documentIdNo)
    {
        var citationElementsList = citationElements.ToList();
        if (!citationElementsList.Any())
        {
            return new DublinCore();
        }

        return GetCitation(
            new XElement(
                "citation",
                citationElementsList.SelectMany(x => x.Elements()).Select(x => new XElement(x))),
            item,
            language,
            documentIdNo);
    }



    /// <summary>
    /// Reads one citation element. It fills the returned DublinCore, and also writes into item
    /// through user ids, custom fields and, when item is a StudyBase, funding, archives and series
    /// data. A null element gives an empty DublinCore. The order of sections matters. Dates from
    /// verStmt overwrite the prodDate, and holdings copy the title, so titles must be read first.
    /// </summary>
    internal static DublinCore GetCitation(XElement citationElement, IVersionable item, string language, string documentIdNo)
    {
        var dublinCore = new DublinCore();

        if (citationElement is null)
        {
            return dublinCore;
        }

        // Ex18
        // E.g. http://rdf-vocabulary.ddialliance.org/discovery?lang=en&version=2.5#//stdyDscr/citation/titlStmt
        // <titlStmt>
        //   <titl> </titl>
        // Ex19
        // xref rather than subtitle
        // <subTitl> </subTitl>
        // Ex20
        // <altTitl></altTitl>
        // Ex21
        // <parTitl> </parTitl>
        // <IDNo agency> </IDNo>
        var titlStmtElements = citationElement.Elements("titlStmt").ToList();
        if (titlStmtElements.Any())
        {
            // Only the first titl group is used, with its language variants combined. Later groups
            // are ignored, and the same applies to subTitl and altTitl.
            dublinCore.Title.Copy(GetFirstSimpleTextValue(titlStmtElements.SelectMany(x => x.Elements("titl")), language));
            dublinCore.SubTitle.Copy(GetFirstSimpleTextValue(titlStmtElements.SelectMany(x => x.Elements("subTitl")), language));
            dublinCore.AlternateTitle.Copy(GetFirstSimpleTextValue(titlStmtElements.SelectMany(x => x.Elements("altTitl")), language));
            // Parallel titles are folded into the same Title after the main title has been copied
            // in, so they sit alongside it as further languages.
            dublinCore.Title.Merge(GetFirstSimpleTextValue(titlStmtElements.SelectMany(x => x.Elements("parTitl")), language), false);
            var idNoElements = titlStmtElements.SelectMany(x => x.Elements("IDNo")).ToList();
            // Other-material citations keep all IDNo values as identifiers. Any other item gets a
            // single StudyNumber user id.
            if (item is OtherMaterial)
            {
                AddOtherMaterialIdentifiers(dublinCore, idNoElements);
            }
            else
            {
                // Takes the first non-blank IDNo. The document's ID number is the fallback, which
                // is only reached when a titlStmt exists.
                var studyNumberValue = idNoElements.Select(GetString).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
                if (string.IsNullOrWhiteSpace(studyNumberValue))
                {
                    studyNumberValue = documentIdNo;
                }
                if (!string.IsNullOrWhiteSpace(studyNumberValue))
                {
                    item.UserIds.Add(new UserId("StudyNumber", studyNumberValue));
                }
            }
        }

        // <biblCit format="APA"> </biblCit>
        // format is a string like "APA" or "MLA"
        var biblCit = GetString(citationElement.Element("biblCit"));
        if (biblCit != null && !string.IsNullOrWhiteSpace(biblCit))
        {
            item.SetCustomField("Bibliographic Citation", biblCit);
        }

        // The note mentioned in info element here is not a custom field
        var notes = GetString(citationElement.Element("notes"));
        if (notes != null && !string.IsNullOrWhiteSpace(notes))
        {
            dublinCore.Description[language] = notes;
        }

        //
        // prodStmt
        //
        var prodStmtElements = citationElement.Elements("prodStmt").ToList();
        if (prodStmtElements.Any())
        {
            dublinCore.Rights.Merge(GetMergedSimpleTextValue(prodStmtElements.SelectMany(x => x.Elements("copyright")), language), true);

            // Ex22 is located here
            var productionDate = prodStmtElements.Select(x => GetString(x.Element("prodDate"))).FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (productionDate != null && DateTime.TryParse(productionDate, out var date))
            {
                dublinCore.Date = date;
            }

            // Funding is only recorded on studies. Other items ignore fundAg and grantNo.
            if (item is StudyBase study)
            {

                // Ex23
                // prodStmt/fundAg will probably usually be a string
                // but it could also be an organization that links to another element
                // [e.g. element/@attribute="ExampleOrganization", where the Organization's @attribute="ExampleOrganization"]
                var fundingSources = GetAgentTextValues(prodStmtElements.SelectMany(x => x.Elements("fundAg")), language).ToList();
                var fundingInformationList = new List<FundingInformation>();
                foreach (var fa in fundingSources)
                {
                    FundingInformation fundingInformation = new();
                    fundingInformation.Funders.Add(CreateAgent(fa, false));
                    var role = fa.Roles.FirstOrDefault();
                    if (role != null)
                    {
                        fundingInformation.Role = new(role);
                    }
                    fundingInformationList.Add(fundingInformation);
                    study.FundingSources.Add(fundingInformation);
                }

                // Ex24 is here
                // prodStmt/grantNo may be a sequence with corresponding prodStmt/fundAg/@role values,
                // e.g. the first grant number has the corresponding funding agency in the first element sequentially
                // but that values does not need to be guaranteed to be there
                // there are also examples where grant numbers correspond to specific funding agencies
                var grantNumbers = GetSimpleTextValueGroups(prodStmtElements.SelectMany(x => x.Elements("grantNo")), language).ToList();
                // Grant numbers are paired with funding entries by position. For example, two
                // fundAg and three grantNo give the first two funders a grant number each, and
                // then a third entry holding only a grant number. With fewer grant numbers, the
                // remaining funders keep none.
                for (int grantIndex = 0; grantIndex < grantNumbers.Count; grantIndex++)
                {
                    FundingInformation fundingInformation;
                    if (grantIndex < fundingInformationList.Count)
                    {
                        fundingInformation = fundingInformationList[grantIndex];
                    }
                    else
                    {
                        fundingInformation = new FundingInformation();
                        fundingInformationList.Add(fundingInformation);
                        study.FundingSources.Add(fundingInformation);
                    }

                    fundingInformation.GrantNumber = grantNumbers[grantIndex].Text.Best;
                }
            }

            // Only the first non-blank production place is stored.
            var productionPlace = prodStmtElements.Select(x => GetString(x.Element("prodPlac")))
                .FirstOrDefault(x => !string.IsNullOrWhiteSpace(x));
            if (productionPlace != null)
            {
                item.SetCustomField("Production Place", productionPlace);
            }

            // Producers become contributors carrying all their distinct roles. Each keeps its
            // grouped multilingual name and the best affiliation text.
            foreach (var producer in GetAgentTextValues(prodStmtElements.SelectMany(x => x.Elements("producer")), language))
            {
                var contributor = new Model.ContributorWithRoles()
                {
                    AgentReference = CreateAgent(producer, false),
                    Affiliation = producer.Affiliation.Best
                };
                contributor.Name.Copy(producer.Name);
                foreach (var role in producer.Roles)
                {
                    contributor.Roles.Add(role);
                }
                dublinCore.Contributors.Add(contributor);
            }
        }

        //
        // rspStmt
        //

        var rspStmtElements = citationElement.Elements("rspStmt").ToList();
        if (rspStmtElements.Any())
        {
            // Authors become creators. Passing true lets an author with an affiliation become an
            // Individual unless agentType says organization.
            foreach (var author in GetAgentTextValues(rspStmtElements.SelectMany(x => x.Elements("AuthEnty")), language))
            {
                var contributor = new Model.Contributor()
                {
                    AgentReference = CreateAgent(author, true),
                    Affiliation = author.Affiliation.Best
                };
                contributor.Name.Copy(author.Name);
                dublinCore.Creators.Add(contributor);
            }

            // Other identified responsible parties are added as contributors with their own roles.
            foreach (var resp in GetAgentTextValues(rspStmtElements.SelectMany(x => x.Elements("othId")), language))
            {
                var contributor = new Model.ContributorWithRoles()
                {
                    AgentReference = CreateAgent(resp, false),
                    Affiliation = resp.Affiliation.Best
                };
                contributor.Name.Copy(resp.Name);
                foreach (var role in resp.Roles)
                {
                    contributor.Roles.Add(role);
                }
                dublinCore.Contributors.Add(contributor);
            }
        }

        //
        // distStmt
        //
        var distStmtElements = citationElement.Elements("distStmt").ToList();
        if (distStmtElements.Any())
        {
            // Contacts always get the "Contact" role first. Element roles are added only when not
            // already present under an ordinal, case-sensitive comparison. So role="Contact" is
            // not duplicated, but role="contact" is added.
            foreach (var contact in GetAgentTextValues(distStmtElements.SelectMany(x => x.Elements("contact")), language))
            {
                var contributor = new Model.ContributorWithRoles()
                {
                    AgentReference = CreateAgent(contact, false),
                    Affiliation = contact.Affiliation.Best
                };
                contributor.Name.Copy(contact.Name);
                contributor.Roles.Add("Contact");
                foreach (var role in contact.Roles)
                {
                    if (!contributor.Roles.Any(x => string.Equals(x.Value, role, StringComparison.Ordinal)))
                    {
                        contributor.Roles.Add(role);
                    }
                }
                dublinCore.Contributors.Add(contributor);
            }

            // Distributors go to Publishers rather than Contributors, with roles copied as given.
            foreach (var distributor in GetAgentTextValues(distStmtElements.SelectMany(x => x.Elements("distrbtr")), language))
            {
                var contributor = new Model.ContributorWithRoles()
                {
                    AgentReference = CreateAgent(distributor, false),
                    Affiliation = distributor.Affiliation.Best
                };
                contributor.Name.Copy(distributor.Name);
                foreach (var role in distributor.Roles)
                {
                    contributor.Roles.Add(role);
                }
                dublinCore.Publishers.Add(contributor);
            }

            // Depositors always get a "Depositor" role first, with the same duplicate check as for
            // contacts.
            foreach (var depositor in GetAgentTextValues(distStmtElements.SelectMany(x => x.Elements("depositr")), language))
            {
                var contributor = new Model.ContributorWithRoles()
                {
                    AgentReference = CreateAgent(depositor, false),
                    Affiliation = depositor.Affiliation.Best
                };
                contributor.Name.Copy(depositor.Name);
                contributor.Roles.Add("Depositor");
                foreach (var role in depositor.Roles)
                {
                    if (!contributor.Roles.Any(x => string.Equals(x.Value, role, StringComparison.Ordinal)))
                    {
                        contributor.Roles.Add(role);
                    }
                }
                dublinCore.Contributors.Add(contributor);
            }

            // SetCustomField is called once for each depDate and distDate element, using the date
            // attribute text unparsed.
            foreach (var depDate in distStmtElements.SelectMany(x => x.Elements("depDate")))
            {
                var date = GetString(depDate.Attribute("date"));
                if (date != null)
                {
                    item.SetCustomField("Deposition Date", date);
                }
            }
            foreach (var distDate in distStmtElements.SelectMany(x => x.Elements("distDate")))
            {
                var date = GetString(distDate.Attribute("date"));
                if (date != null)
                {
                    item.SetCustomField("Distribution Date", date);
                }
            }

        }

        //
        // verStmt
        // <verStmt source="DataCite">
        //   <version date="2014-05-30" type="version"> <version/>
        //   <verResp affiliation="Example"> </verResp>
        //   <notes> </notes>
        // </verStmt>

        var verStmtElement = citationElement.Element("verStmt");
        if (verStmtElement != null)
        {

            // Each version element adds a StudyVersion user id from its text. A date that parses
            // overwrites dublinCore.Date, including one set from prodDate. An unparseable date is
            // kept as the custom field "Date".
            foreach (var version in verStmtElement.Elements("version"))
            {
                if (version != null)
                {
                    //Add version user ID
                    item.UserIds.Add(new UserId("StudyVersion", version.Value.Trim()));

                    //Handle date and type
                    var date = GetString(version.Attribute("date"));
                    if (date != null && !string.IsNullOrWhiteSpace(date))
                    {
                        if (DateTime.TryParse(date, out DateTime versionDate))
                        {
                            dublinCore.Date = versionDate;
                        }
                        else
                        {
                            item.SetCustomField("Date", date);
                        }
                    }
                    var type = GetString(version.Attribute("type"));
                    if (type != null)
                    {
                        item.SetCustomField("Type", type);
                    }
                }
            }

            // Each verResp writes the custom fields "Affiliation" and "Version Responsibility",
            // and each notes element writes "Version Notes".
            foreach (var verResp in verStmtElement.Elements("verResp"))
            {
                var affiliation = GetString(verResp.Attribute("affiliation"));
                if (affiliation != null)
                {
                    item.SetCustomField("Affiliation", affiliation);
                }
                var responsibility = GetString(verResp);
                if (responsibility != null)
                {
                    item.SetCustomField("Version Responsibility", responsibility);
                }
            }

            foreach (var note in verStmtElement.Elements("notes"))
            {
                var value = GetString(note);
                if (value != null)
                {
                    item.SetCustomField("Version Notes", value);
                }
            }
        }

        //
        // <holdings URI="https://doi.org/10.5064/F6IQ1X14" location="Example Location" callno="MLA Citation" /> 
        // Ex 25 is e.g.
        // <holdings URI="https://doi.org/10.5064/F6IQ1X14" location="Example Location" callno="MLA Citation" /> 
        foreach (var holding in GetSimpleTextValueGroups(citationElement.Elements("holdings"), language))
        {
            // Holdings only populate studies. Each grouped holding becomes an archive labelled
            // with the citation title read above. Its location is named by the holding text, with
            // the location attribute as a city and a parseable URI added as a URL.
            if (item is StudyBase loc)
            {
                var organization = new Organization();
                var archiveInformation = new HoldingInformation()
                {
                    ArchiveOrganization = organization
                };
                Archive archive = new();
                archive.Label.Copy(dublinCore.Title);
                Location location = new();
                location.Name.Copy(holding.Text);
                var locationValue = GetTrimmedAttributeValue(holding.PrimaryElement, "location");
                if (locationValue != null)
                {
                    location.Addresses.Add(new() { City = locationValue });
                }
                var holdingUri = GetTrimmedAttributeValue(holding.PrimaryElement, "URI");
                if (holdingUri != null)
                {
                    // A URI that does not parse is logged and skipped. The location is still added
                    // without it.
                    if (Uri.TryCreate(holdingUri, UriKind.RelativeOrAbsolute, out var uri))
                    {
                        location.Urls.Add(uri);
                    }
                    else
                    {
                        Serilog.Log.Warning("Could not process {xpath} URI {uri}", "citation/holdings/@URI", holdingUri);
                    }
                }
                var callNo = GetTrimmedAttributeValue(holding.PrimaryElement, "callno");
                if (callNo != null)
                {
                    location.TelephoneNumbers.Add(new() { TelephoneNumber = callNo });
                }
                organization.Locations.Add(location);
                archive.ArchiveSpecifics.Add(archiveInformation);
                loc.Archives.Add(archive);
            }
        }

        //
        // serStmt
        // <serStmt>
        //   <serName>Recent Improvements in Algorithmic Methods for Homotopy Classification</serName>
        //   <serInfo>some unstructured text can go here
        //   <URL> </URL>
        // </serStmt>
        //
        var serStmtElements = citationElement.Elements("serStmt");
        // serStmt data is only applied to studies. The series name is the first serName group, and
        // the description merges every serInfo group.
        if (serStmtElements.Any())
        {

            if (item is StudyBase study)
            {
                var seriesNameElements = serStmtElements.SelectMany(s => s.Elements("serName"));
                var seriesInfoElements = serStmtElements.SelectMany(s => s.Elements("serInfo"));

                study.SeriesStatement.SeriesName.Copy(GetFirstSimpleTextValue(seriesNameElements, language));
                study.SeriesStatement.Description.Copy(GetMergedSimpleTextValue(seriesInfoElements, language));

                // The repository location comes from the first serStmt with a non-blank URI
                // attribute. A value that does not parse is logged and ignored.
                var seriesStatementUrl = serStmtElements.FirstOrDefault(s => !string.IsNullOrWhiteSpace(s.Attribute("URI")?.Value));
                if (seriesStatementUrl != null)
                {
                    var url = GetString(seriesStatementUrl.Attribute("URI"));
                    if (!string.IsNullOrEmpty(url))
                    {
                        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
                        {
                            study.SeriesStatement.SeriesRepositoryLocation = uri;
                        }
                        else
                        {
                            Serilog.Log.Warning("Could not process {xpath} URI {uri}", "serStmt/URL", url);
                        }
                    }
                }
            }
        }

        return dublinCore;
    }

    /// <summary>
    /// Adds each non-blank IDNo as an international identifier. Duplicates are skipped when the
    /// value and agency both match. A missing or blank agency counts as empty for this check, so
    /// two agency-less "123" entries give one identifier, while "123" from agencies A and B gives
    /// two.
    /// </summary>
    private static void AddOtherMaterialIdentifiers(DublinCore dublinCore, IEnumerable<XElement> idNoElements)
    {
        var seenIdentifiers = new HashSet<string>(StringComparer.Ordinal);
        foreach (var idNo in idNoElements)
        {
            var value = GetString(idNo)?.Trim();
            if (string.IsNullOrWhiteSpace(value))
            {
                continue;
            }

            var agency = GetTrimmedAttributeValue(idNo, "agency");
            var key = (agency ?? string.Empty) + "\0" + value;
            if (!seenIdentifiers.Add(key))
            {
                continue;
            }

            var identifier = new InternationalIdentifier
            {
                Identifier = value
            };
            if (agency != null)
            {
                identifier.ManagingAgency = new CodeValue(agency);
            }

            dublinCore.Identifiers.Add(identifier);
        }
    }

    private static ContributorWithRoles GetContributorWithRoles(XElement producerElement, string language, string defaultRole = null)
    {
        var name = GetString(producerElement);
        var affiliation = GetString(producerElement.Attribute("affiliation"));
        var role = GetString(producerElement.Attribute("role"));

        var result = new ContributorWithRoles();
        result.Name[language] = name == null ? null : name.StripHTML().Trim();
        result.Affiliation = affiliation;
        if (!string.IsNullOrWhiteSpace(role))
        {
            result.Roles.Add(role);
        }
        else if (defaultRole != null)
        {
            result.Roles.Add(defaultRole);
        }
        return result;
    }

    /// <summary>
    /// Text-only projection of GetSimpleTextValueGroups. Groups with no text at all are not
    /// included.
    /// </summary>
    internal static IEnumerable<MultilingualString> GetSimpleTextValues(IEnumerable<XElement> elements, string language)
    {
        return GetSimpleTextValueGroups(elements, language).Select(x => x.Text);
    }

    /// <summary>
    /// Groups the elements into language variants and yields each group with its combined text.
    /// Groups whose text is entirely blank are dropped. The primary element is the first source in
    /// the group, whose attributes callers read later.
    /// </summary>
    internal static IEnumerable<TextValue> GetSimpleTextValueGroups(IEnumerable<XElement> elements, string language)
    {
        var sourceValues = elements.Select((element, index) => new TextSource(element, index, language));
        foreach (var sources in GroupTextSources(sourceValues))
        {
            var text = GetTextValue(sources);
            if (text.HasValue)
            {
                yield return new TextValue(
                    text,
                    sources[0].Element,
                    sources.Select(x => x.Element).ToList());
            }
        }
    }

    /// <summary>
    /// Like GetSimpleTextValueGroups, but an element's citation children are excluded from its
    /// text. A group is still kept when it has no text, provided one of its elements carries a
    /// citation.
    /// </summary>
    internal static IEnumerable<TextValue> GetMaterialTextValueGroups(IEnumerable<XElement> elements, string language)
    {
        var sourceValues = elements.Select((element, index) => new MaterialTextSource(element, index, language));
        foreach (var sources in GroupTextSources(sourceValues))
        {
            var text = GetTextValue(sources);
            if (!text.HasValue && !sources.Any(x => x.Element.Elements("citation").Any()))
            {
                continue;
            }

            yield return new TextValue(
                text,
                sources[0].Element,
                sources.Select(x => x.Element).ToList());
        }
    }

    /// <summary>
    /// Merges every group into one MultilingualString, so separate values in the same language are
    /// combined by Merge rather than kept apart.
    /// </summary>
    internal static MultilingualString GetMergedSimpleTextValue(IEnumerable<XElement> elements, string language)
    {
        var result = new MultilingualString();
        foreach (var value in GetSimpleTextValues(elements, language))
        {
            result.Merge(value, true);
        }
        return result;
    }

    /// <summary>
    /// Returns the first group's text, or an empty MultilingualString when there is none.
    /// </summary>
    internal static MultilingualString GetFirstSimpleTextValue(IEnumerable<XElement> elements, string language)
    {
        return GetSimpleTextValues(elements, language).FirstOrDefault() ?? new MultilingualString();
    }

    /// <summary>
    /// One Universe per grouped element. The flag picks whether the text fills Description or
    /// Label. A clusion attribute equal to "E" (any case) makes it exclusive. Any other value, or
    /// none, makes it inclusive.
    /// </summary>
    internal static IEnumerable<Universe> GetUniverses(IEnumerable<XElement> universeElements, string language,
        bool assignUniverseToDescription, Version ddiCodebookVersion)
    {
        foreach (var universeValue in GetConceptualTextValues(universeElements, language, ddiCodebookVersion))
        {

            var universe = new Universe();

            if (assignUniverseToDescription)
            {
                universe.Description.Copy(universeValue.Text);
            }
            else
            {
                universe.Label.Copy(universeValue.Text);
            }

            if (universeValue.DefiningConcept != null)
            {
                universe.DefiningConcept = universeValue.DefiningConcept;
            }

            var clusion = GetTrimmedAttributeValue(universeValue.PrimaryElement, "clusion");
            universe.IsInclusive = !string.Equals(clusion, "E", StringComparison.OrdinalIgnoreCase);

            yield return universe;
        }
    }

    /// <summary>
    /// Groups elements that may carry concept children. For each group it yields the text without
    /// concepts, and a defining Concept whose label gets one entry per concept language. It also
    /// yields the first coded value, the coded text across languages, and the first concept
    /// identity. The defining concept stays null when no source has a concept label.
    /// </summary>
    internal static IEnumerable<ConceptualTextValue> GetConceptualTextValues(
        IEnumerable<XElement> elements,
        string language,
        Version ddiCodebookVersion)
    {
        var sourceValues = elements.Select((element, index) => new ConceptualTextSource(element, index, language, ddiCodebookVersion));
        foreach (var sources in GroupTextSources(sourceValues))
        {
            Concept definingConcept = null;
            foreach (var source in sources)
            {
                if (source.ConceptLabel == null)
                {
                    continue;
                }

                definingConcept ??= new Concept();
                definingConcept.Label[source.ConceptLanguage] = source.ConceptLabel;
            }

            yield return new ConceptualTextValue(
                GetTextValue(sources),
                definingConcept,
                sources.FirstOrDefault(x => x.CodedValue != null)?.CodedValue,
                GetCodedTextValue(sources),
                sources.FirstOrDefault(x => x.ConceptIdentity != null)?.ConceptIdentity,
                sources[0].Element,
                sources.Select(x => x.Element).ToList());
        }
    }

    /// <summary>
    /// Each element is itself a concept, as keyword and topcClas are. Per group, the first source
    /// with a coded value is yielded. A group is skipped when no source has a term. A group is also
    /// skipped when its concept identity was already seen in this call. Groups without an identity
    /// are never treated as repeats.
    /// </summary>
    internal static IEnumerable<CodeValue> GetDirectConceptCodeValues(
        IEnumerable<XElement> elements,
        string language,
        Version ddiCodebookVersion)
    {
        var sourceValues = elements.Select((element, index) => new DirectConceptSource(element, index, language, ddiCodebookVersion));
        var seenConcepts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sources in GroupTextSources(sourceValues))
        {
            var codedValue = sources.FirstOrDefault(x => x.CodedValue != null);
            if (codedValue?.CodedValue == null)
            {
                continue;
            }

            if (codedValue.ConceptIdentity != null && !seenConcepts.Add(codedValue.ConceptIdentity))
            {
                continue;
            }

            yield return codedValue.CodedValue;
        }
    }

    /// <summary>
    /// Same group selection and deduplication as GetDirectConceptCodeValues. Instead of yielding
    /// values, it merges each surviving group's coded text, in all its languages, into one result.
    /// </summary>
    internal static MultilingualString GetMergedDirectConceptTextValue(
        IEnumerable<XElement> elements,
        string language,
        Version ddiCodebookVersion)
    {
        var result = new MultilingualString();
        var sourceValues = elements.Select((element, index) => new DirectConceptSource(element, index, language, ddiCodebookVersion));
        var seenConcepts = new HashSet<string>(StringComparer.Ordinal);
        foreach (var sources in GroupTextSources(sourceValues))
        {
            var codedValue = sources.FirstOrDefault(x => x.CodedValue != null);
            if (codedValue?.CodedValue == null)
            {
                continue;
            }

            if (codedValue.ConceptIdentity != null && !seenConcepts.Add(codedValue.ConceptIdentity))
            {
                continue;
            }

            result.Merge(GetCodedTextValue(sources), true);
        }

        return result;
    }

    /// <summary>
    /// Builds text from each source's coded value, keyed by the code's own language or else the
    /// source's language. Only conceptual and direct-concept sources carry coded values; any other
    /// TextSource contributes nothing. A later source overwrites an earlier one in the same
    /// language.
    /// </summary>
    private static MultilingualString GetCodedTextValue<TSource>(IEnumerable<TSource> sources)
        where TSource : TextSource
    {
        var result = new MultilingualString();
        foreach (var source in sources)
        {
            CodeValue codedValue = null;
            if (source is ConceptualTextSource conceptualSource)
            {
                codedValue = conceptualSource.CodedValue;
            }
            else if (source is DirectConceptSource directConceptSource)
            {
                codedValue = directConceptSource.CodedValue;
            }

            if (codedValue != null && !string.IsNullOrWhiteSpace(codedValue.Value))
            {
                result[codedValue.Language ?? source.Language] = codedValue.Value;
            }
        }
        return result;
    }

    /// <summary>
    /// Groups agent elements and yields those with a non-blank name. Affiliation and abbreviation
    /// are kept per language. Roles, URIs and emails are de-duplicated across the group. Identifier
    /// and agent type come from the first source that has each attribute.
    /// </summary>
    internal static IEnumerable<AgentTextValue> GetAgentTextValues(IEnumerable<XElement> elements, string language)
    {
        var sourceValues = elements.Select((element, index) => new AgentTextSource(element, index, language));
        foreach (var sources in GroupTextSources(sourceValues))
        {
            var name = GetTextValue(sources);
            if (name.HasValue)
            {
                yield return new AgentTextValue(
                    name,
                    GetAttributeTextValue(sources, "affiliation"),
                    GetAttributeTextValue(sources, "abbr"),
                    GetDistinctAttributeValues(sources, "role"),
                    GetFirstAttributeValue(sources, "agentIdentifier"),
                    GetFirstAttributeValue(sources, "typeOfAgentIdentifier"),
                    GetFirstAttributeValue(sources, "agentType"),
                    GetDistinctAttributeValues(sources, "URI"),
                    GetDistinctAttributeValues(sources, "email"),
                    sources[0].Element,
                    sources.Select(x => x.Element).ToList());
            }
        }
    }

    /// <summary>
    /// Chooses Individual or Organization. Examples: agentType "Individual" gives an individual.
    /// With inference on, an affiliation and no agentType also give an individual. With inference
    /// on, agentType "organization" plus an affiliation gives an organization. Anything else gives
    /// an organization. An identifier without a type is stored under "ddi2:agentIdentifier". A
    /// Location is attached only when at least one URL parsed or an email exists.
    /// </summary>
    internal static Agent CreateAgent(AgentTextValue value, bool inferIndividualFromAffiliation = false)
    {
        Agent agent;
        if (string.Equals(value.AgentType, "individual", StringComparison.OrdinalIgnoreCase)
            || (inferIndividualFromAffiliation
                && !string.Equals(value.AgentType, "organization", StringComparison.OrdinalIgnoreCase)
                && value.Affiliation.HasValue))
        {
            var name = new IndividualName();
            name.FullName.Copy(value.Name);
            name.Abbreviation.Copy(value.Abbreviation);

            var individual = new Individual();
            individual.Names.Add(name);
            if (value.Affiliation.HasValue)
            {
                var affiliation = new Organization();
                affiliation.ItemName.Copy(value.Affiliation);
                individual.Affiliation = affiliation;
            }

            agent = individual;
        }
        else
        {
            var organization = new Organization();
            organization.ItemName.Copy(value.Name);
            organization.Abbreviation.Copy(value.Abbreviation);
            // The abbreviation fills both Abbreviation and Nickname on organizations.
            organization.Nickname.Copy(value.Abbreviation);
            agent = organization;
        }

        if (!string.IsNullOrWhiteSpace(value.AgentIdentifier))
        {
            var type = string.IsNullOrWhiteSpace(value.TypeOfAgentIdentifier)
                ? "ddi2:agentIdentifier"
                : value.TypeOfAgentIdentifier!;
            agent.UserIds.AddUserId(type, value.AgentIdentifier!);
        }

        var location = new Location();
        foreach (var uriString in value.Uris)
        {
            // URIs that do not parse are logged and left out. The rest of the agent is still
            // built.
            if (Uri.TryCreate(uriString, UriKind.RelativeOrAbsolute, out var uri))
            {
                location.Urls.Add(uri);
            }
            else
            {
                Serilog.Log.Warning("Could not process DDI 2 agent URI {uri}", uriString);
            }
        }
        foreach (var email in value.Emails)
        {
            location.Emails.Add(email);
        }
        if (location.Urls.Any() || location.Emails.Any())
        {
            agent.Locations.Add(location);
        }

        return agent;
    }

    /// <summary>
    /// Reads one attribute from every source into a MultilingualString under each source's
    /// language. A later source in the same language overwrites an earlier one.
    /// </summary>
    private static MultilingualString GetAttributeTextValue<TSource>(IEnumerable<TSource> sources, string attributeName)
        where TSource : TextSource
    {
        var result = new MultilingualString();
        foreach (var source in sources)
        {
            var value = GetTrimmedAttributeValue(source.Element, attributeName);
            if (value != null)
            {
                result[source.Language] = value;
            }
        }
        return result;
    }

    private static string GetFirstAttributeValue<TSource>(IEnumerable<TSource> sources, string attributeName)
        where TSource : TextSource
    {
        return sources.Select(x => GetTrimmedAttributeValue(x.Element, attributeName))
            .FirstOrDefault(x => x != null);
    }

    /// <summary>
    /// Keeps non-blank values in source order, dropping exact (ordinal) duplicates.
    /// </summary>
    private static IReadOnlyList<string> GetDistinctAttributeValues<TSource>(IEnumerable<TSource> sources, string attributeName)
        where TSource : TextSource
    {
        return sources.Select(x => GetTrimmedAttributeValue(x.Element, attributeName))
            .Where(x => x != null)
            .Cast<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// Uses each source's virtual Text, so the subclass decides what counts as text. That may strip
    /// concepts, strip HTML or strip citations. Blank text is skipped, and a later source
    /// overwrites an earlier one in the same language.
    /// </summary>
    private static MultilingualString GetTextValue<TSource>(IEnumerable<TSource> sources)
        where TSource : TextSource
    {
        var result = new MultilingualString();
        foreach (var source in sources)
        {
            var value = source.Text;
            if (value != null && !string.IsNullOrWhiteSpace(value))
            {
                result[source.Language] = value;
            }
        }
        return result;
    }

    /// <summary>
    /// Decides which sources are language variants of one value. Sources with an identity are
    /// grouped by identity. Sources without one are paired by position across languages. Identified
    /// and unidentified sources are never mixed. Groups come back ordered by their lowest document
    /// index.
    /// </summary>
    private static IEnumerable<List<TSource>> GroupTextSources<TSource>(IEnumerable<TSource> sourceValues)
        where TSource : TextSource
    {
        var sources = sourceValues.ToList();
        var groups = new List<List<TSource>>();

        foreach (var source in sources.Where(x => x.HasIdentity))
        {
            // A source joins the first existing group that has no source in its language
            // (case-insensitive) and at least one member with a matching identity. Otherwise it
            // starts a new group. A second English variant with the same URN therefore opens a new
            // group instead of replacing the first.
            var target = groups.FirstOrDefault(group =>
                group.All(x => !string.Equals(x.Language, source.Language, StringComparison.OrdinalIgnoreCase))
                && group.Any(x => x.HasMatchingIdentity(source)));
            if (target == null)
            {
                target = new List<TSource>();
                groups.Add(target);
            }
            target.Add(source);
        }

        var unidentifiedSources = sources.Where(x => !x.HasIdentity).ToList();
        var unidentifiedGroups = unidentifiedSources.GroupBy(x => x.Language, StringComparer.OrdinalIgnoreCase).ToList();
        // Positional pairing needs at least two languages, each with the same number of sources.
        // For example, en A, en B, fr A, fr B give the groups {A en, A fr} and {B en, B fr}. If
        // French had only one element, all three or four sources would stand alone.
        if (unidentifiedGroups.Count > 1
            && unidentifiedGroups.Select(x => x.Count()).Distinct().Count() == 1)
        {
            var orderedGroups = unidentifiedGroups
                .Select(x => x.OrderBy(source => source.Index).ToList())
                .ToList();
            // Each group takes the k-th source of every language, counted in document order within
            // that language.
            for (int index = 0; index < orderedGroups[0].Count; index++)
            {
                groups.Add(orderedGroups.Select(bucket => bucket[index]).ToList());
            }
        }
        else
        {
            // Also covers a single language and no unidentified sources at all. Each source
            // becomes its own group, or nothing is added.
            groups.AddRange(unidentifiedSources.Select(source => new List<TSource> { source }));
        }

        return groups.OrderBy(group => group.Min(source => source.Index));
    }

    /// <summary>
    /// Reverses GetConceptTerm's preference. The element text is the label, and the 2.6
    /// vocabInstanceCodeTerm attribute is used only when the text is blank.
    /// </summary>
    private static string GetConceptLabel(XElement conceptElement, Version ddiCodebookVersion)
    {
        var label = GetString(conceptElement);
        if (string.IsNullOrWhiteSpace(label) && IsDdi26OrHigher(ddiCodebookVersion))
        {
            label = GetTrimmedAttributeValue(conceptElement, "vocabInstanceCodeTerm");
        }

        return string.IsNullOrWhiteSpace(label) ? null : label.Trim();
    }

    /// <summary>
    /// Same text rule as GetTextWithoutConcepts, but with the excluded child name as a parameter,
    /// compared ordinally.
    /// </summary>
    private static string GetTextWithoutDirectChildren(XElement element, string childName)
    {
        var result = string.Concat(element.Nodes()
                .Where(node => node is not XElement child || !string.Equals(child.Name.LocalName, childName, StringComparison.Ordinal))
                .Select(node => node switch
                {
                    XElement child => child.Value,
                    XText text => text.Value,
                    _ => string.Empty
                }))
            .Trim();

        return string.IsNullOrWhiteSpace(result) ? null : result;
    }

    /// <summary>
    /// Null when the concept has no term. Otherwise the code value keeps the concept's vocabulary
    /// URI and name, and takes the concept's language or else the fallback.
    /// </summary>
    private static CodeValue GetConceptCodeValue(
        XElement conceptElement,
        string fallbackLanguage,
        Version ddiCodebookVersion)
    {
        var term = GetConceptTerm(conceptElement, ddiCodebookVersion);

        if (string.IsNullOrWhiteSpace(term))
        {
            return null;
        }

        return new CodeValue(term)
        {
            Language = GetTrimmedAttributeValue(conceptElement, "lang") ?? fallbackLanguage,
            CodeListUrn = GetTrimmedAttributeValue(conceptElement, "vocabURI"),
            CodeListName = GetTrimmedAttributeValue(conceptElement, "vocab")
        };
    }

    /// <summary>
    /// Result of grouping one value. PrimaryElement is the first source's element, used later to
    /// read attributes such as clusion, location and URI. Elements lists every element in the
    /// group.
    /// </summary>
    internal sealed class TextValue
    {
        internal TextValue(MultilingualString text, XElement primaryElement,
            IReadOnlyList<XElement> elements)
        {
            Text = text;
            PrimaryElement = primaryElement;
            Elements = elements;
        }

        internal MultilingualString Text { get; }
        internal XElement PrimaryElement { get; }
        internal IReadOnlyList<XElement> Elements { get; }
    }

    /// <summary>
    /// Wraps one element with its document index and resolved language. The two URN attributes,
    /// when present, mark elements that describe the same value in different languages.
    /// </summary>
    internal class TextSource
    {
        internal TextSource(XElement element, int index, string defaultLanguage)
        {
            Element = element;
            Index = index;
            Language = GetElementLanguage(element, defaultLanguage);
            DdiLifecycleUrn = GetTrimmedAttributeValue(element, "ddiLifecycleUrn");
            DdiCodebookUrn = GetTrimmedAttributeValue(element, "ddiCodebookUrn");
        }

        internal XElement Element { get; }
        internal int Index { get; }
        internal string Language { get; }
        internal string DdiLifecycleUrn { get; }
        internal string DdiCodebookUrn { get; }

        internal virtual bool HasIdentity => DdiLifecycleUrn != null || DdiCodebookUrn != null;

        internal virtual string Text => GetString(Element);

        /// <summary>
        /// Sources match when either URN kind is present on both and equal, compared ordinally. A
        /// source with no URNs matches nothing here.
        /// </summary>
        internal virtual bool HasMatchingIdentity(TextSource other)
        {
            return (DdiLifecycleUrn != null
                    && other.DdiLifecycleUrn != null
                    && string.Equals(DdiLifecycleUrn, other.DdiLifecycleUrn, StringComparison.Ordinal))
                || (DdiCodebookUrn != null
                    && other.DdiCodebookUrn != null
                    && string.Equals(DdiCodebookUrn, other.DdiCodebookUrn, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// Source for elements that may contain concept children. Only the first concept child with a
    /// term is used, because the loop breaks there. In 2.6 or later it gains a grouping identity
    /// from vocabInstanceURI, or else from vocabulary plus term when a vocabURI exists. Before 2.6,
    /// concepts never add a grouping identity.
    /// </summary>
    internal sealed class ConceptualTextSource : TextSource
    {
        internal ConceptualTextSource(XElement element, int index, string defaultLanguage, Version ddiCodebookVersion)
            : base(element, index, defaultLanguage)
        {
            foreach (var conceptElement in element.Elements().Where(x => x.Name.LocalName == "concept"))
            {
                var codedValue = GetConceptCodeValue(conceptElement, Language, ddiCodebookVersion);
                if (codedValue != null)
                {
                    CodedValue = codedValue;
                    ConceptLabel = GetConceptLabel(conceptElement, ddiCodebookVersion);
                    ConceptLanguage = GetTrimmedAttributeValue(conceptElement, "lang") ?? Language;
                    VocabularyInstanceUri = IsDdi26OrHigher(ddiCodebookVersion)
                        ? GetTrimmedAttributeValue(conceptElement, "vocabInstanceURI")
                        : null;
                    ConceptIdentity = GetConceptDeduplicationKey(
                        conceptElement,
                        ddiCodebookVersion,
                        codedValue.CodeListUrn,
                        codedValue.Value);
                    GroupingConceptIdentity = VocabularyInstanceUri;
                    if (GroupingConceptIdentity == null && IsDdi26OrHigher(ddiCodebookVersion) && codedValue.CodeListUrn != null)
                    {
                        GroupingConceptIdentity = ConceptIdentity;
                    }

                    break;
                }
            }
        }

        /// <summary>
        /// Stays empty when no concept was found. It is only read together with a non-null
        /// ConceptLabel.
        /// </summary>
        internal string ConceptLanguage { get; } = string.Empty;
        /// <summary>
        /// Concept children are excluded so the concept term is not repeated in the free text.
        /// </summary>
        internal override string Text => Ddi2XmlHelpers.GetTextWithoutConcepts(Element);
        internal string ConceptLabel { get; }
        internal CodeValue CodedValue { get; }
        internal string ConceptIdentity { get; }
        internal string VocabularyInstanceUri { get; }
        internal string GroupingConceptIdentity { get; }
        internal override bool HasIdentity => base.HasIdentity || GroupingConceptIdentity != null;

        internal override bool HasMatchingIdentity(TextSource other)
        {
            if (base.HasMatchingIdentity(other))
            {
                return true;
            }

            // Concept-based matching only applies between two ConceptualTextSources that both have
            // a grouping identity. URN matching from the base class is still checked first.
            return other is ConceptualTextSource conceptualOther
                && GroupingConceptIdentity != null
                && conceptualOther.GroupingConceptIdentity != null
                && string.Equals(GroupingConceptIdentity, conceptualOther.GroupingConceptIdentity, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Source where the element itself is the concept, read with the same term, deduplication and
    /// grouping rules as a concept child. Its text is the plain trimmed element text from the base
    /// class.
    /// </summary>
    internal sealed class DirectConceptSource : TextSource
    {
        internal DirectConceptSource(XElement element, int index, string defaultLanguage, Version ddiCodebookVersion)
            : base(element, index, defaultLanguage)
        {
            CodedValue = GetConceptCodeValue(element, Language, ddiCodebookVersion);
            if (CodedValue != null)
            {
                VocabularyInstanceUri = IsDdi26OrHigher(ddiCodebookVersion)
                    ? GetTrimmedAttributeValue(element, "vocabInstanceURI")
                    : null;
                ConceptIdentity = GetConceptDeduplicationKey(
                    element,
                    ddiCodebookVersion,
                    CodedValue.CodeListUrn,
                    CodedValue.Value);
                GroupingConceptIdentity = VocabularyInstanceUri;
                if (GroupingConceptIdentity == null && IsDdi26OrHigher(ddiCodebookVersion) && CodedValue.CodeListUrn != null)
                {
                    GroupingConceptIdentity = ConceptIdentity;
                }
            }
        }

        internal CodeValue CodedValue { get; }
        internal string ConceptIdentity { get; }
        internal string VocabularyInstanceUri { get; }
        internal string GroupingConceptIdentity { get; }
        internal override bool HasIdentity => base.HasIdentity || GroupingConceptIdentity != null;

        internal override bool HasMatchingIdentity(TextSource other)
        {
            if (base.HasMatchingIdentity(other))
            {
                return true;
            }

            // Concept-based matching is limited to other DirectConceptSources. Base URN matching
            // still applies across all types.
            return other is DirectConceptSource directConceptOther
                && GroupingConceptIdentity != null
                && directConceptOther.GroupingConceptIdentity != null
                && string.Equals(GroupingConceptIdentity, directConceptOther.GroupingConceptIdentity, StringComparison.Ordinal);
        }
    }

    /// <summary>
    /// Agent names are passed through StripHTML and trimmed. Identity and language handling are the
    /// base class's.
    /// </summary>
    internal sealed class AgentTextSource : TextSource
    {
        internal AgentTextSource(XElement element, int index, string defaultLanguage)
            : base(element, index, defaultLanguage)
        {
        }

        internal override string Text
        {
            get
            {
                var value = GetString(Element);
                return value == null ? null : value.StripHTML().Trim();
            }
        }
    }

    internal sealed class MaterialTextSource : TextSource
    {
        internal MaterialTextSource(XElement element, int index, string defaultLanguage)
            : base(element, index, defaultLanguage)
        {
        }

        /// <summary>
        /// Excludes citation children, so a material's embedded citation does not leak into its own
        /// text.
        /// </summary>
        internal override string Text => Ddi2XmlHelpers.GetTextWithoutDirectChildren(Element, "citation");
    }

    /// <summary>
    /// Grouped agent data handed to CreateAgent. Name, Affiliation and Abbreviation are per
    /// language. Roles, Uris and Emails are distinct values. The single-valued fields are taken
    /// from the first source that had them.
    /// </summary>
    internal sealed class AgentTextValue
    {
        internal AgentTextValue(MultilingualString name, MultilingualString affiliation,
            MultilingualString abbreviation, IReadOnlyList<string> roles, string agentIdentifier,
            string typeOfAgentIdentifier, string agentType, IReadOnlyList<string> uris,
            IReadOnlyList<string> emails, XElement primaryElement, IReadOnlyList<XElement> elements)
        {
            Name = name;
            Affiliation = affiliation;
            Abbreviation = abbreviation;
            Roles = roles;
            AgentIdentifier = agentIdentifier;
            TypeOfAgentIdentifier = typeOfAgentIdentifier;
            AgentType = agentType;
            Uris = uris;
            Emails = emails;
            PrimaryElement = primaryElement;
            Elements = elements;
        }

        internal MultilingualString Name { get; }
        internal MultilingualString Affiliation { get; }
        internal MultilingualString Abbreviation { get; }
        internal IReadOnlyList<string> Roles { get; }
        internal string AgentIdentifier { get; }
        internal string TypeOfAgentIdentifier { get; }
        internal string AgentType { get; }
        internal IReadOnlyList<string> Uris { get; }
        internal IReadOnlyList<string> Emails { get; }
        internal XElement PrimaryElement { get; }
        internal IReadOnlyList<XElement> Elements { get; }
    }

    /// <summary>
    /// Grouped conceptual value. It holds the free text, an optional defining concept, the first
    /// coded value and its text across languages, and the first deduplication identity.
    /// PrimaryElement is read later for attributes such as clusion.
    /// </summary>
    internal sealed class ConceptualTextValue
    {
        internal ConceptualTextValue(MultilingualString text, Concept definingConcept, CodeValue codedValue,
            MultilingualString codedText, string conceptIdentity, XElement primaryElement, IReadOnlyList<XElement> elements)
        {
            Text = text;
            DefiningConcept = definingConcept;
            CodedValue = codedValue;
            CodedText = codedText;
            ConceptIdentity = conceptIdentity;
            PrimaryElement = primaryElement;
            Elements = elements;
        }

        internal MultilingualString Text { get; }
        internal Concept DefiningConcept { get; }
        internal CodeValue CodedValue { get; }
        internal MultilingualString CodedText { get; }
        internal string ConceptIdentity { get; }
        internal XElement PrimaryElement { get; }
        internal IReadOnlyList<XElement> Elements { get; }
    }
}
