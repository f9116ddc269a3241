/*
 * Reads a DDI 2 codebook XML file and builds a DdiInstance object graph from it. Import loads the
 * file, captures the root IDNo and codebook version, strips namespaces so later lookups use bare
 * local names, and then ProcessCodeBook handles docDscr, stdyDscr, fileDscr, dataDscr and otherMat
 * in that order. fileDscr must come before dataDscr, because variables find their PhysicalInstance
 * through a dictionary keyed by file ID that fileDscr processing fills. Variables are created in
 * one pass and detailed in a second. Variable groups then find their PhysicalInstance through a
 * variable-to-instance map written when the variables were created.
 */
using System.Globalization;
using System.Text;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;
using Serilog;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

/// <summary>
/// fileName is loaded by Import and also gives the default document title. agencyId is set on both
/// the DdiInstance and the Instrument. language is the key for text written without an element
/// language, and it is passed to the helpers as their default language.
/// </summary>
public class Ddi2Deserializer(string fileName, string agencyId, string language)
{
    /// <summary>
    /// Path handed to XDocument.Load in Import. The same value, without directory and extension,
    /// seeds the document title in the ddiInstance initializer.
    /// </summary>
    private readonly string filename = fileName;
    private readonly string language = language;
    /// <summary>
    /// Maps a fileDscr ID to the PhysicalInstance built for it. ProcessFileDscr fills it with
    /// TryAdd, so when two fileDscr elements resolve to the same ID the first keeps the key. The
    /// key is the empty string when no ID is found, or when ProcessCodeBook creates the default
    /// instance. It is read only through GetPhysicalInstanceForFileId.
    /// </summary>
    private readonly Dictionary<string, PhysicalInstance> physicalInstancesByFileDscrId = [];
    /// <summary>
    /// Written once per created variable in CreateVariablesAndStoreByDdi2Id.
    /// FindPhysicalInstanceForGroup reads it to place a top-level variable group in the
    /// PhysicalInstance of its first variable.
    /// </summary>
    private readonly Dictionary<Variable, PhysicalInstance> variablesToPIs = [];
    /// <summary>
    /// Root IDNo attribute, null when absent; passed to every GetCitation and GetOtherMaterial
    /// call.
    /// </summary>
    private string? documentIdNo;
    /// <summary>
    /// Codebook version read from the root element. It is passed to each helper call that reads
    /// conceptual, coded, direct-concept or subject text, and to HasUsableConcept.
    /// </summary>
    private Version? ddiCodebookVersion;

    /// <summary>
    /// Result of Import. Its title starts as the file name without extension under the import
    /// language, for example "survey.xml" gives "survey". That title is kept only when no docDscr
    /// holds a citation, because ProcessDocDscr otherwise replaces the whole DublinCoreMetadata.
    /// </summary>
    private readonly DdiInstance ddiInstance = new()
    {
        AgencyId = agencyId,
        DublinCoreMetadata =
        {
            Title =
            {
                [language] = Path.GetFileNameWithoutExtension(fileName),
            },
        },
    };

    /// <summary>
    /// First StudyUnit created by ProcessStudyDscr, or a blank one added by ProcessCodeBook when
    /// there is no stdyDscr. It receives every PhysicalInstance, the dataDscr notes, study-level
    /// otherMat entries and the instrument, so it is set before fileDscr, dataDscr and otherMat are
    /// processed.
    /// </summary>
    private StudyUnit? primaryStudyUnit;

    /// <summary>
    /// ProcessQuestion adds question activities to instrument.Sequence, which that method
    /// dereferences without a null check. At the end of ProcessCodeBook the instrument is attached
    /// to the primary study unit's data collection, but only when that sequence holds at least one
    /// activity.
    /// </summary>
    private readonly Instrument instrument = new()
    {
        AgencyId = agencyId,
    };

    /// <summary>
    /// Import overwrites this with the loaded file before any processing, so Import never reads a
    /// value assigned beforehand.
    /// </summary>
    public XDocument? Document { get; set; }

    /// <summary>
    /// When true, every imported question is wrapped in its own <see cref="CustomSequenceActivity"/>
    /// even if the source document has no pre/post-question text. When false (default),
    /// questions are only wrapped in a sequence when rich question text is present.
    /// </summary>
    public bool AlwaysWrapQuestionsInSequences { get; set; } = false;

    /// <summary>
    /// Passed to Ddi2XmlHelpers.GetUniverses for the study universe, variable universes and
    /// variable-group universes alike; the effect of the flag lies in that helper.
    /// </summary>
    public bool AssignUniverseToDescription { get; set; } = false;

    /// <summary>
    /// Fixed field IDs for the six question-text custom fields that ProcessQuestion adds to
    /// variables. A given kind of text therefore carries the same field ID on every variable of
    /// every import.
    /// </summary>
    private static Guid preQTxtFieldId = new("77c8ae9c-434f-4f34-bfc6-554471e64798");
    private static Guid qstnLitTxtFieldId = new("7ad23a00-820a-4d84-96d8-3bb080fee672");
    private static Guid postQTxtFieldId = new("1d760d03-3ed6-4e4e-9c29-a1042a42c7cd");
    private static Guid ivuInstrFieldId = new("d2d57a69-2343-4fa4-8e47-9efb2eff75ee");
    private static Guid forwardFieldId = new("69758e8d-ed23-421c-a10e-5daec3652b25");
    private static Guid backwardFieldId = new("9a88c798-478a-43d1-b188-cd8d4a30aa39");

    /// <summary>
    /// Runs the whole conversion, and the order of the steps matters. The identifiers are read from
    /// the root before namespaces are removed, and ProcessCodeBook relies on bare element names.
    /// Load and parse failures from XDocument.Load are not caught and reach the caller.
    /// </summary>
    public DdiInstance Import()
    {
        // Load the xml document
        Document = XDocument.Load(filename);
        // Read from the unprefixed IDNo attribute of the root; null when the attribute is missing.
        documentIdNo = Document.Root?.Attribute("IDNo")?.Value;
        ddiCodebookVersion = Ddi2XmlHelpers.GetCodebookVersion(Document.Root);

        // After this call elements are found by local name alone, e.g. Elements("stdyDscr")
        // matches a stdyDscr that was in any namespace.
        RemoveNamespaces(Document);

        ProcessCodeBook();

        return ddiInstance;
    }

    /// <summary>
    /// Rewrites the tree in place so that no element or attribute keeps a namespace. Namespace
    /// declaration attributes are removed first; then each element is renamed to its local name and
    /// its attributes are rebuilt from local names and values.
    /// </summary>
    private static void RemoveNamespaces(XDocument document)
    {
        // Descendants of an XDocument include the root element. The query is lazy and is
        // enumerated twice: once to remove declarations and once to rename.
        IEnumerable<XElement> elements = document.Descendants();

        // Remove namespaces and prefixes. Adding namespaces for these is easy since
        // you can just use the namespace from the root element. A little harder is
        // adding additional namespaces to the root element.
        elements.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();

        // After that, go through and replace the prefix/namespaces with none.
        foreach (XElement element in elements)
        {
            // Assigning a string converts implicitly to an XName with no namespace, so a prefixed
            // name such as ddi:var becomes var.
            element.Name = element.Name.LocalName;
            // Attributes are snapshotted with ToArray before they are replaced. Each is recreated
            // under its local name, so a prefixed attribute such as xml:lang comes out as plain
            // lang with the same value.
            IEnumerable<object> replacedAttributes = element.Attributes().ToArray().Select(
                originalAttribute => new XAttribute(originalAttribute.Name.LocalName, originalAttribute.Value)
                );

            // The second ToArray creates every new attribute before ReplaceAttributes removes the
            // old ones from the element.
            element.ReplaceAttributes(replacedAttributes.ToArray());
        }
    }

    /// <summary>
    /// Walks the codebook sections in a fixed order. docDscr and stdyDscr are read first, so the
    /// document title and primary study unit exist before file descriptions, variables, other
    /// materials and the instrument are attached to them.
    /// </summary>
    private void ProcessCodeBook()
    {
        // Guards against a document without a root; in that case Import returns the DdiInstance
        // with only its initial title and agency.
        if (Document is null || Document.Root is null)
        {
            return;
        }

        // Every docDscr child of the root is gathered and handled in one call, so citations,
        // guides and notes from several docDscr elements are combined rather than processed one at
        // a time.
        List<XElement> stdyDscrElements = Document.Root.Elements("docDscr").ToList();
        ProcessDocDscr(stdyDscrElements);

        // We need one studyUnit, optionally in many stdyDscrs
        IEnumerable<XElement> stdyDscrElements2 = Document.Root.Elements("stdyDscr");
        // Each stdyDscr becomes its own StudyUnit. ProcessStudyDscr records the first one created
        // as primaryStudyUnit.
        if (stdyDscrElements2 is not null && stdyDscrElements2.Any())
        {
            foreach (XElement stdyDscrElement in stdyDscrElements2)
            {
                StudyUnit? studyUnit = ProcessStudyDscr(stdyDscrElement);
                if (studyUnit is not null)
                {
                    ddiInstance.StudyUnits.Add(studyUnit);
                }
            }
        }

        // When the codebook has no stdyDscr, a blank StudyUnit is added so that physical
        // instances, variables and other materials still have an owner.
        if (primaryStudyUnit is null)
        {
            primaryStudyUnit = new StudyUnit();
            ddiInstance.StudyUnits.Add(primaryStudyUnit);
        }

        // Copies the document title, as it stands after docDscr processing, into the instrument
        // label.
        instrument.Label.Merge(ddiInstance.DublinCoreMetadata.Title, false);

        IEnumerable<XElement> fileDscrElements = Document.Root.Elements("fileDscr");
        // Each fileDscr yields one PhysicalInstance on the primary study unit, registered by its
        // ID.
        if (fileDscrElements.Any())
        {
            foreach (XElement fileDscrElement in fileDscrElements)
            {
                ProcessFileDscr(fileDscrElement);
            }
        }
        else
        {
            // Some codebooks don't contain a fileDscr element but do include a dataDscr element.
            // Create a default PhysicalInstance to hold those variables.
            PhysicalInstance defaultPhysicalInstance = new();

            // The default instance gets the same PhysicalInstance, DataRelationship and
            // LogicalRecord chain that ProcessFileDscr builds. Variable creation reaches the
            // logical record through DataRelationships[0].LogicalRecords[0], so that chain must
            // exist.
            DataRelationship defaultDataRelationship = new();
            defaultPhysicalInstance.DataRelationships.Add(defaultDataRelationship);

            LogicalRecord defaultLogicalRecord = new();
            defaultDataRelationship.LogicalRecords.Add(defaultLogicalRecord);

            // Stored under an empty key as the only dictionary entry. GetPhysicalInstanceForFileId
            // therefore returns it for any variable whose files attribute is blank or absent,
            // while a variable that names a file ID finds no match here.
            physicalInstancesByFileDscrId.Add("", defaultPhysicalInstance);
            primaryStudyUnit.PhysicalInstances.Add(defaultPhysicalInstance);
        }

        // Must follow fileDscr processing, because variable creation looks up
        // physicalInstancesByFileDscrId.
        IEnumerable<XElement> dataDscrElements = Document.Root.Elements("dataDscr");
        if (dataDscrElements is not null && dataDscrElements.Any())
        {
            foreach (XElement dataDscrElement in dataDscrElements)
            {
                ProcessDataDscr(dataDscrElement);
            }
        }

        // otherMat comes after stdyDscr, so entries with level "study" can be placed on the
        // primary study unit.
        IEnumerable<XElement> otherMatElements = Document.Root.Elements("otherMat");
        if (otherMatElements is not null && otherMatElements.Any())
        {
            foreach (XElement otherMatElement in otherMatElements)
            {
                ProcessOtherMatr(otherMatElement);
            }
        }

        // With the null-conditional, a missing Sequence compares as not true and no instrument is
        // attached. An empty sequence is not attached either.
        if (instrument.Sequence?.Activities.Any() == true)
        {
            primaryStudyUnit.EnsureAndGetDataCollection().Instruments.Add(instrument);
        }
    }

    /// <summary>
    /// Processes a DDI 2.0 otherMat element, which contains an undifferentiated
    /// collection of associated materials whose `type` attribute defines the material's type
    /// (e.g., a questionnaire/data collection instrument, a data
    /// key/file, a codebook, a listing of electronic files with annotation, a diary, or "other").
    /// Populates the <see cref="OtherMaterial.MaterialType"/> with that value.
    /// </summary>
    /// <param name="otherMatElement">
    /// The XML element representing the otherMat element.
    /// </param>
    private void ProcessOtherMatr(XElement otherMatElement)
    {
        OtherMaterial currentMaterial = new();

        string materialType = Ddi2XmlHelpers.GetString(otherMatElement.Attribute("type"));
        currentMaterial.MaterialType = materialType;

        // Decides placement further down. Exactly "study" puts the material on the primary study
        // unit; any other value, including a missing attribute, puts it on the DdiInstance.
        string contentLevel = Ddi2XmlHelpers.GetString(otherMatElement.Attribute("level"));

        string materialUri = Ddi2XmlHelpers.GetString(otherMatElement.Attribute("URI"));
        // The URI is accepted as relative or absolute. When Uri.TryCreate fails, only a warning is
        // logged and the material is still added without a URL.
        if (!string.IsNullOrWhiteSpace(materialUri))
        {
            if (Uri.TryCreate(materialUri, UriKind.RelativeOrAbsolute, out Uri? uri))
            {
                currentMaterial.UrlReference = uri;
            }
            else
            {
                Log.Warning("Could not process {xpath} URI {uri}", "otherMatr/URI", materialUri);
            }
        }

        // The citation's DublinCoreMetadata object is taken whole. Its Title, SubTitle and
        // Description are then overwritten unconditionally from labl, txt and notes, so those
        // three fields never keep what the citation held.
        currentMaterial.DublinCoreMetadata = Ddi2XmlHelpers.GetCitation(otherMatElement.Element("citation"), ddiInstance, language, documentIdNo);
        currentMaterial.DublinCoreMetadata.Title = Ddi2XmlHelpers.GetFirstSimpleTextValue(otherMatElement.Elements("labl"), language);
        currentMaterial.DublinCoreMetadata.SubTitle = Ddi2XmlHelpers.GetMultilingualString(otherMatElement.Elements("txt"), language);
        currentMaterial.DublinCoreMetadata.Description = Ddi2XmlHelpers.GetMultilingualString(otherMatElement.Elements("notes"), language);

        if (contentLevel == "study" && primaryStudyUnit is not null)
        {
            primaryStudyUnit.OtherMaterials.Add(currentMaterial);
        }
        else
        {
            ddiInstance.OtherMaterials.Add(currentMaterial);
        }
    }

    /// <summary>
    /// Fills document-level Dublin Core metadata from all docDscr elements. When there are none,
    /// the method returns early and the title set in the field initializer stays.
    /// </summary>
    private void ProcessDocDscr(IEnumerable<XElement> docDscrElements)
    {
        List<XElement> docDscrElementList = docDscrElements.ToList();
        if (!docDscrElementList.Any())
        {
            return;
        }

        List<XElement> citationElements = docDscrElementList
            .SelectMany(x => x.Elements("citation"))
            .ToList();
        // All citations from all docDscr elements go to one GetCitation call. Its result replaces
        // ddiInstance.DublinCoreMetadata, including the file-name title.
        if (citationElements.Any())
        {
            ddiInstance.DublinCoreMetadata = Ddi2XmlHelpers.GetCitation(citationElements, ddiInstance, language, documentIdNo);
        }

        // Description is built from guide first, and notes are merged into it afterwards.
        // docStatus text goes to Source through the version-aware direct-concept helper.
        ddiInstance.DublinCoreMetadata.Description = Ddi2XmlHelpers.GetMergedSimpleTextValue(docDscrElementList.SelectMany(x => x.Elements("guide")), language);
        ddiInstance.DublinCoreMetadata.Source = Ddi2XmlHelpers.GetMergedDirectConceptTextValue(docDscrElementList.SelectMany(x => x.Elements("docStatus")), language, ddiCodebookVersion);
        ddiInstance.DublinCoreMetadata.Description.Merge(Ddi2XmlHelpers.GetMergedSimpleTextValue(docDscrElementList.SelectMany(x => x.Elements("notes")), language));
    }

    /// <summary>
    /// Builds one StudyUnit from a stdyDscr. The citation comes first and supplies the study's
    /// Dublin Core metadata; then stdyInfo, method, dataAccs, othrStdyMat and notes are processed.
    /// The first call also sets primaryStudyUnit, so later stdyDscr elements yield additional study
    /// units that are not primary.
    /// </summary>
    private StudyUnit? ProcessStudyDscr(XElement stdyDscrElement)
    {
        if (stdyDscrElement is null)
        {
            return null;
        }

        StudyUnit studyUnit = new();
        // Only the first StudyUnit created becomes primary.
        if (primaryStudyUnit is null)
        {
            primaryStudyUnit = studyUnit;
        }

        // The study citation contains things that are needed for project and core metadata
        studyUnit.DublinCoreMetadata = Ddi2XmlHelpers.GetCitation(stdyDscrElement.Elements("citation"), studyUnit, language, documentIdNo);

        XElement? stdyDscrElementStdyInfo = stdyDscrElement.Element("stdyInfo");
        // ProcessStdyInfo writes its notes into the Description of the DublinCoreMetadata that
        // GetCitation has just set, so the citation must be read first.
        ProcessStdyInfo(studyUnit, stdyDscrElementStdyInfo);

        XElement? methodNode = stdyDscrElement.Element("method");
        ProcessMethod(studyUnit, methodNode);

        XElement? dataAccsElement = stdyDscrElement.Element("dataAccs");
        ProcessDataAccs(studyUnit, dataAccsElement);

        XElement? othrStdyMatElement = stdyDscrElement.Element("othrStdyMat");
        ProcessOtherStdyMat(studyUnit, othrStdyMatElement);

        // Append Notes if present
        string? studyNotes = Ddi2XmlHelpers.GetString(stdyDscrElement.Element("notes"));
        // Only the first notes child is read, and blank text is not stored.
        if (studyNotes is not null && !string.IsNullOrWhiteSpace(studyNotes))
        {
            studyUnit.SetCustomField("Notes", studyNotes);
        }

        return studyUnit;
    }

    /// <summary>
    /// Maps four kinds of related-material children to OtherMaterials, each with a fixed
    /// material-type label. A missing othrStdyMat adds nothing.
    /// </summary>
    private void ProcessOtherStdyMat(StudyUnit studyUnit, XElement othrStdyMatElement)
    {
        if (othrStdyMatElement is null)
        {
            return;
        }

        AddOtherMaterials(studyUnit, othrStdyMatElement.Elements("relMat"), "Related Materials");
        AddOtherMaterials(studyUnit, othrStdyMatElement.Elements("relStdy"), "Related Studies");
        AddOtherMaterials(studyUnit, othrStdyMatElement.Elements("relPubl"), "Related Publications");
        AddOtherMaterials(studyUnit, othrStdyMatElement.Elements("othRefs"), "Related References");
    }

    /// <summary>
    /// Each text-value group that GetMaterialTextValueGroups produces from the given elements
    /// becomes one OtherMaterial of materialType on the study unit.
    /// </summary>
    private void AddOtherMaterials(StudyUnit studyUnit, IEnumerable<XElement> elements, string materialType)
    {
        foreach (Ddi2XmlHelpers.TextValue textValue in Ddi2XmlHelpers.GetMaterialTextValueGroups(elements, language))
        {
            studyUnit.OtherMaterials.Add(Ddi2XmlHelpers.GetOtherMaterial(textValue, materialType, language, documentIdNo));
        }
    }

    /// <summary>
    /// Reads only the first setAvail, but every useStmt and every notes child of dataAccs. A null
    /// element adds nothing.
    /// </summary>
    private void ProcessDataAccs(StudyUnit studyUnit, XElement dataAccsElement)
    {
        if (dataAccsElement is null)
        {
            return;
        }

        XElement? setAvail = dataAccsElement.Element("setAvail");
        if (setAvail is not null)
        {
            // accsPlac becomes an identifier of the study. The managing agency is set to DOI only
            // when the text starts with lowercase "doi": "doi:x" qualifies, while "DOI:x" does
            // not.
            string? archive = Ddi2XmlHelpers.GetString(setAvail.Element("accsPlac"));
            if (archive is not null && !string.IsNullOrWhiteSpace(archive))
            {
                InternationalIdentifier identifier = new()
                {
                    Identifier = archive,
                };

                if (archive.StartsWith("doi"))
                {
                    identifier.ManagingAgency = "DOI";
                }

                studyUnit.DublinCoreMetadata.Identifiers.Add(identifier);
            }

            studyUnit.AssignCustomFieldIfPresent(setAvail.Element("origArch"), "Original Archive");

            // All avlStatus values are merged into one multilingual string before being offered as
            // a single custom field.
            MultilingualString availabilityStatuses = new();
            MergeConceptualTextValues(setAvail.Elements("avlStatus"), availabilityStatuses);
            studyUnit.AssignMultilingualCustomFieldIfPresent(availabilityStatuses, "Availability Status");

            studyUnit.AssignCustomFieldIfPresent(setAvail.Element("collSize"), "Collection Size");
            studyUnit.AssignCustomFieldIfPresent(setAvail.Element("fileQnty"), "File Quantity");

            studyUnit.AssignCustomFieldIfPresent(setAvail.Element("notes"), "Availability Notes");
        }

        IEnumerable<XElement> useStmtElements = dataAccsElement.Elements("useStmt");
        // Each useStmt creates a separate Access through CreateAccess, so two useStmt elements
        // give two Access objects.
        foreach (XElement useStmtElement in useStmtElements)
        {
            Access access = studyUnit.CreateAccess();

            IEnumerable<XElement> confDecElements = useStmtElement.Elements("confDec");
            // Non-blank confDec texts are keyed by their element language. A later one in the same
            // language overwrites an earlier one.
            foreach (XElement confDecElement in confDecElements)
            {
                string? confDec = Ddi2XmlHelpers.GetString(confDecElement);
                if (!string.IsNullOrWhiteSpace(confDec))
                {
                    string lang = Ddi2XmlHelpers.GetElementLanguage(confDecElement, language);
                    access.ConfidentialityStatement[lang] = confDec;
                }
            }

            MergeSimpleTextValues(useStmtElement.Elements("restrctn"), access.Restrictions);

            // Only the first contact agent is used, as the access's ContactOrganization.
            Ddi2XmlHelpers.AgentTextValue? contactAgent = Ddi2XmlHelpers.GetAgentTextValues(useStmtElement.Elements("contact"), language).FirstOrDefault();
            if (contactAgent is not null)
            {
                access.ContactOrganization = Ddi2XmlHelpers.CreateAgent(contactAgent);
            }

            MergeSimpleTextValues(useStmtElement.Elements("citReq"), access.CitationRequirement);
            MergeSimpleTextValues(useStmtElement.Elements("deposReq"), access.DepositRequirement);

            MergeSimpleTextValues(useStmtElement.Elements("conditions"), access.AccessConditions);

            // Disclaimers follow the same rule as confDec: one per language, and the last
            // non-blank one wins.
            foreach (XElement disclaimerElement in useStmtElement.Elements("disclaimer"))
            {
                string? disclaimer = Ddi2XmlHelpers.GetString(disclaimerElement);
                if (!string.IsNullOrWhiteSpace(disclaimer))
                {
                    string lang = Ddi2XmlHelpers.GetElementLanguage(disclaimerElement, language);
                    access.Disclaimer[lang] = disclaimer;
                }
            }
        }

        // dataAccs notes are written through EnsureAndGetAccess instead of CreateAccess. Within
        // one language the last non-blank note is kept, because each assignment uses the same key.
        foreach (XElement noteElement in dataAccsElement.Elements("notes"))
        {
            string? note = Ddi2XmlHelpers.GetString(noteElement);
            if (!string.IsNullOrWhiteSpace(note))
            {
                Access access = studyUnit.EnsureAndGetAccess();
                string lang = Ddi2XmlHelpers.GetElementLanguage(noteElement, language);
                access.Description[lang] = note;
            }
        }
    }

    /// <summary>
    /// Folds every simple text value found in elements into target, in document order, through
    /// MultilingualString.Merge.
    /// </summary>
    private void MergeSimpleTextValues(IEnumerable<XElement> elements, MultilingualString target)
    {
        foreach (MultilingualString value in Ddi2XmlHelpers.GetSimpleTextValues(elements, language))
        {
            target.Merge(value);
        }
    }

    /// <summary>
    /// Same as MergeSimpleTextValues, but for conceptual values, each turned into text with
    /// GetConceptualText first.
    /// </summary>
    private void MergeConceptualTextValues(IEnumerable<XElement> elements, MultilingualString target)
    {
        foreach (Ddi2XmlHelpers.ConceptualTextValue value in Ddi2XmlHelpers.GetConceptualTextValues(elements, language, ddiCodebookVersion))
        {
            target.Merge(GetConceptualText(value));
        }
    }

    /// <summary>
    /// Prefers the plain text of a conceptual value. If it has none, the coded text is copied into
    /// a new string; with neither, a new empty MultilingualString is returned.
    /// </summary>
    private MultilingualString GetConceptualText(Ddi2XmlHelpers.ConceptualTextValue value)
    {
        if (value.Text.HasValue)
        {
            return value.Text;
        }

        MultilingualString text = new();
        if (value.CodedText.HasValue)
        {
            text.Copy(value.CodedText);
        }

        return text;
    }

    /// <summary>
    /// Chooses the code for a conceptual value. Its CodedValue wins when present; otherwise a
    /// CodeValue is built from the best text, with the language of the value's primary element.
    /// When neither exists it returns null, and callers then create no item.
    /// </summary>
    private CodeValue? GetConceptualCodeValue(Ddi2XmlHelpers.ConceptualTextValue value)
    {
        if (value.CodedValue is not null)
        {
            return value.CodedValue;
        }

        return value.Text.HasValue ? new(value.Text.Best)
        {
            Language = Ddi2XmlHelpers.GetElementLanguage(value.PrimaryElement, language),
        } : null;
    }

    /// <summary>
    /// Turns conceptual values into MethodologyItems added to target. Values that share a
    /// ConceptIdentity within this call are folded into the first item's description; e.g. an
    /// English and a German stdyClas with the same identity give one item holding both languages.
    /// Each value without an identity starts a new item, and values that yield no code are skipped.
    /// </summary>
    private void AddConceptualMethodologyItems(IEnumerable<XElement> elements, ICollection<MethodologyItem> target)
    {
        // The map lives for a single call. Items from separate calls that share a target list,
        // such as stdyClas and dataProcessing, are therefore never merged with each other.
        Dictionary<string, MethodologyItem> itemsByConceptIdentity = new(StringComparer.Ordinal);
        foreach (Ddi2XmlHelpers.ConceptualTextValue value in Ddi2XmlHelpers.GetConceptualTextValues(elements, language, ddiCodebookVersion))
        {
            // The identity check comes before the code check, so a later duplicate contributes its
            // text even when it carries no code of its own.
            if (value.ConceptIdentity is not null && itemsByConceptIdentity.TryGetValue(value.ConceptIdentity, out MethodologyItem? existingItem))
            {
                existingItem.Description.Merge(GetConceptualText(value));
                continue;
            }

            CodeValue? codeValue = GetConceptualCodeValue(value);
            if (codeValue is null)
            {
                continue;
            }

            MethodologyItem item = new()
            {
                TypeOfMethodology = codeValue,
            };
            item.Description.Copy(GetConceptualText(value));
            target.Add(item);
            if (value.ConceptIdentity is not null)
            {
                itemsByConceptIdentity.Add(value.ConceptIdentity, item);
            }
        }
    }

    /// <summary>
    /// Same algorithm as AddConceptualMethodologyItems, but it produces DataCollectionItems whose
    /// CodedType holds the chosen code.
    /// </summary>
    private void AddConceptualDataCollectionItems(IEnumerable<XElement> elements, ICollection<DataCollectionItem> target)
    {
        Dictionary<string, DataCollectionItem> itemsByConceptIdentity = new(StringComparer.Ordinal);
        foreach (Ddi2XmlHelpers.ConceptualTextValue value in Ddi2XmlHelpers.GetConceptualTextValues(elements, language, ddiCodebookVersion))
        {
            if (value.ConceptIdentity is not null && itemsByConceptIdentity.TryGetValue(value.ConceptIdentity, out DataCollectionItem? existingItem))
            {
                existingItem.Description.Merge(GetConceptualText(value));
                continue;
            }

            CodeValue? codeValue = GetConceptualCodeValue(value);
            if (codeValue is null)
            {
                continue;
            }

            DataCollectionItem item = new()
            {
                CodedType = codeValue,
            };
            item.Description.Copy(GetConceptualText(value));
            target.Add(item);
            if (value.ConceptIdentity is not null)
            {
                itemsByConceptIdentity.Add(value.ConceptIdentity, item);
            }
        }
    }

    /// <summary>
    /// Handles a study's method element in this order: dataColl, method notes, analysis info, then
    /// study classification and data-processing items. With no method element, nothing is created
    /// here, not even a DataCollection.
    /// </summary>
    private void ProcessMethod(StudyUnit studyUnit, XElement? method)
    {
        if (method is null)
        {
            return;
        }

        // Data collection goes in a sub class
        ProcessDataColl(studyUnit, method.Element("dataColl"));
        // ProcessDataColl may already have created this DataCollection and written resInstru text
        // into its Description. The notes copied below go into that same Description.
        DataCollection dataCollection = studyUnit.EnsureAndGetDataCollection();

        // Methodology is created only when absent, so items added by ProcessDataColl are kept.
        dataCollection.Methodology ??= new();
        MultilingualString description = Ddi2XmlHelpers.GetMultilingualString(method.Elements("notes"), language);
        if (description.HasValue)
        {
            dataCollection.Description.Copy(description);
        }

        // respRate and EstSmpErr are stored under the import language rather than the element's
        // language, and dataAppr values are merged into OtherAppraisalProcess. A ProcessingEvent
        // is ensured here only when anlyInfo exists.
        XElement? anlyInfo = method.Element("anlyInfo");
        if (anlyInfo is not null)
        {
            ProcessingEvent processingEvent = dataCollection.EnsureAndGetProcessingEvent();
            string? respRate = Ddi2XmlHelpers.GetString(anlyInfo.Element("respRate"));
            if (!string.IsNullOrWhiteSpace(respRate))
            {
                processingEvent.ResponseRateDescription[language] = respRate;
            }

            string? samplingError = Ddi2XmlHelpers.GetString(anlyInfo.Element("EstSmpErr"));
            if (!string.IsNullOrWhiteSpace(samplingError))
            {
                processingEvent.SamplingError[language] = samplingError;
            }

            MergeConceptualTextValues(anlyInfo.Elements("dataAppr"), processingEvent.OtherAppraisalProcess);
        }

        // stdyClas and dataProcessing both land in the general Methodology list, but through
        // separate calls, so their concept identities are matched independently.
        AddConceptualMethodologyItems(method.Elements("stdyClas"), dataCollection.Methodology.Methodology);
        AddConceptualMethodologyItems(method.Elements("dataProcessing"), dataCollection.Methodology.Methodology);
    }

    /// <summary>
    /// Maps dataColl children onto the study's DataCollection, its Methodology and one
    /// CollectionEvent. The collection event is ensured up front, so any dataColl element yields
    /// one even when it has no children. A ProcessingEvent is ensured only for ConOps, weight or
    /// cleanOps content.
    /// </summary>
    private void ProcessDataColl(StudyUnit studyUnit, XElement? dataCollElement)
    {
        if (dataCollElement is null)
        {
            return;
        }

        DataCollection dataCollection = studyUnit.EnsureAndGetDataCollection();

        dataCollection.Methodology ??= new();
        CollectionEvent collectionEvent = dataCollection.EnsureAndGetCollectionEvent();

        // Each list has its own target. timeMeth goes to TimeMethod and sampProc to
        // SamplingProcedure. collectorTraining, sampleFrame/updateProcedure and
        // instrumentDevelopment all go to the general Methodology list.
        AddConceptualMethodologyItems(dataCollElement.Elements("timeMeth"), dataCollection.Methodology.TimeMethod);

        foreach (Ddi2XmlHelpers.AgentTextValue collectorAgent in Ddi2XmlHelpers.GetAgentTextValues(dataCollElement.Elements("dataCollector"), language))
        {
            collectionEvent.DataCollectorOrganizations.Add(Ddi2XmlHelpers.CreateAgent(collectorAgent));
        }

        AddConceptualMethodologyItems(dataCollElement.Elements("collectorTraining"), dataCollection.Methodology.Methodology);

        // Only the first frequenc value is read. It sets IntendedFrequency only when
        // GetConceptualCodeValue yields a code.
        Ddi2XmlHelpers.ConceptualTextValue? frequency = Ddi2XmlHelpers.GetConceptualTextValues(dataCollElement.Elements("frequenc"), language, ddiCodebookVersion).FirstOrDefault();
        if (frequency is not null)
        {
            CodeValue? intendedFrequency = GetConceptualCodeValue(frequency);
            if (intendedFrequency is not null)
            {
                collectionEvent.DataCollectionFrequency.IntendedFrequency = intendedFrequency;
            }
        }

        AddConceptualMethodologyItems(dataCollElement.Elements("sampProc"), dataCollection.Methodology.SamplingProcedure);
        AddConceptualMethodologyItems(dataCollElement.Elements("sampleFrame").SelectMany(x => x.Elements("updateProcedure")), dataCollection.Methodology.Methodology);

        // Each deviat text group becomes an untyped MethodologyItem that holds only a description.
        foreach (Ddi2XmlHelpers.TextValue deviationValue in Ddi2XmlHelpers.GetSimpleTextValueGroups(dataCollElement.Elements("deviat"), language))
        {
            MethodologyItem methodologyItem = new();
            methodologyItem.Description.Copy(deviationValue.Text);
            dataCollection.Methodology.DeviationFromSampleDesign.Add(methodologyItem);
        }

        AddConceptualDataCollectionItems(dataCollElement.Elements("collMode"), collectionEvent.ModesOfCollection);

        // resInstru text is written to the DataCollection description under the import language.
        // ProcessMethod later copies method notes into the same description.
        string? resInstru = Ddi2XmlHelpers.GetString(dataCollElement.Element("resInstru"));
        if (!string.IsNullOrWhiteSpace(resInstru))
        {
            dataCollection.Description[language] = resInstru;
        }

        AddConceptualMethodologyItems(dataCollElement.Elements("instrumentDevelopment"), dataCollection.Methodology.Methodology);

        // Only dataSrc children of the first sources element become DataSources.
        XElement? sourcesElement = dataCollElement.Element("sources");
        if (sourcesElement is not null)
        {
            foreach (Ddi2XmlHelpers.TextValue sourceValue in Ddi2XmlHelpers.GetSimpleTextValueGroups(sourcesElement.Elements("dataSrc"), language))
            {
                DataSource source = new();
                source.Description.Copy(sourceValue.Text);
                collectionEvent.DataSources.Add(source);
            }
        }

        foreach (Ddi2XmlHelpers.TextValue situationValue in Ddi2XmlHelpers.GetSimpleTextValueGroups(dataCollElement.Elements("collSitu"), language))
        {
            DataCollectionItem situation = new();
            situation.Description.Copy(situationValue.Text);
            collectionEvent.CollectionSituations.Add(situation);
        }

        AddConceptualDataCollectionItems(dataCollElement.Elements("actMin"), collectionEvent.ActionsToMinimizeLosses);

        // ConOps and cleanOps are each read from the first such element and stored under the
        // import language.
        string? controlOperation = Ddi2XmlHelpers.GetString(dataCollElement.Element("ConOps"));
        if (!string.IsNullOrEmpty(controlOperation))
        {
            ProcessingEvent processingEvent = dataCollection.EnsureAndGetProcessingEvent();
            processingEvent.ControlOperation.Description[language] = controlOperation;
        }

        // All weight elements are merged into a single Weighting string.
        if (dataCollElement.Elements("weight").Any())
        {
            ProcessingEvent processingEvent = dataCollection.EnsureAndGetProcessingEvent();
            MergeConceptualTextValues(dataCollElement.Elements("weight"), processingEvent.Weighting);
        }

        string? cleaningOperation = Ddi2XmlHelpers.GetString(dataCollElement.Element("cleanOps"));
        if (!string.IsNullOrEmpty(cleaningOperation))
        {
            ProcessingEvent processingEvent = dataCollection.EnsureAndGetProcessingEvent();
            processingEvent.CleaningOperation.Description[language] = cleaningOperation;
        }
    }

    /// <summary>
    /// Fills topical coverage, abstract, summary description and notes of a StudyUnit from
    /// stdyInfo. A DataCollection with a Methodology is ensured at the end, so a stdyInfo element
    /// always leads to a DataCollection on its study unit, even without evaluation items.
    /// </summary>
    private void ProcessStdyInfo(StudyUnit studyUnit, XElement? stdyInfoElement)
    {
        if (stdyInfoElement is null)
        {
            return;
        }

        XElement? subjectElement = stdyInfoElement.Element("subject");
        if (subjectElement is not null)
        {
            Ddi2XmlHelpers.ProcessSubjectElement(studyUnit.Coverage.TopicalCoverage, subjectElement, language, ddiCodebookVersion);
        }

        // All abstract elements are merged into one multilingual abstract.
        MultilingualString abstractStudy = Ddi2XmlHelpers.GetMergedSimpleTextValue(stdyInfoElement.Elements("abstract"), language);
        if (abstractStudy.HasValue)
        {
            studyUnit.StudyAbstract.Copy(abstractStudy);
        }

        XElement? sumDscrElement = stdyInfoElement.Element("sumDscr");
        if (sumDscrElement is not null)
        {
            ProcessSumDscr(studyUnit, sumDscrElement);
        }

        // Only the first notes child is read. It is assigned under the import language into the
        // description that GetCitation produced.
        string? notes = Ddi2XmlHelpers.GetString(stdyInfoElement.Element("notes"));
        studyUnit.DublinCoreMetadata.Description[language] = notes;

        DataCollection dataCollection = studyUnit.EnsureAndGetDataCollection();
        dataCollection.Methodology ??= new DataCollectionMethodology();
        // Only evaluationProcess children nested inside exPostEvaluation become methodology items.
        AddConceptualMethodologyItems(stdyInfoElement.Elements("exPostEvaluation").SelectMany(x => x.Elements("evaluationProcess")), dataCollection.Methodology.Methodology);
    }

    /// <summary>
    /// Maps summary-description children onto the study's coverage, collection date, analysis
    /// units, universe and kinds of data.
    /// </summary>
    private void ProcessSumDscr(StudyUnit studyUnit, XElement sumDscrElement)
    {
        // All timePrd elements are passed together, and when the helper returns a specification
        // one entry is added to the temporal coverage. collDate likewise becomes the collection
        // event's date.
        DateSpecification? timePrd = Ddi2XmlHelpers.GetDateSpecification(sumDscrElement.Elements("timePrd"));
        if (timePrd is not null)
        {
            studyUnit.Coverage.TemporalCoverage.Dates.Add(timePrd);
        }

        DateSpecification? collDate = Ddi2XmlHelpers.GetDateSpecification(sumDscrElement.Elements("collDate"));
        if (collDate is not null)
        {
            studyUnit.EnsureAndGetDataCollection().EnsureAndGetCollectionEvent().DataCollectionDate = collDate;
        }

        // Both sets span all nation elements of this sumDscr. countryCodes drops repeated code
        // values, and nationalListCodeSchemes is handed to the helper on every call.
        HashSet<string> countryCodes = new(StringComparer.Ordinal);
        HashSet<string> nationalListCodeSchemes = new(StringComparer.Ordinal);
        foreach (XElement nationElement in sumDscrElement.Elements("nation"))
        {
            // When the nation element has a usable concept, all its code values are kept.
            // Otherwise a value is kept only the first time it appears.
            bool retainAllValues = Ddi2XmlHelpers.HasUsableConcept(nationElement, ddiCodebookVersion);
            foreach (CodeValue countryCode in Ddi2XmlHelpers.GetConceptualTextCodeValues(
                [nationElement],
                ddiCodebookVersion,
                nationalListCodeSchemes,
                element => element.Attribute("abbr")?.Value?.Trim()))
            {
                // Short-circuiting means codes kept because of a usable concept are not recorded
                // in countryCodes. Example: nation A has a concept and yields "X", then nation B
                // has none and also yields "X". Both are added, because "X" was never recorded. If
                // both lacked a concept, only A's code would be added.
                if (retainAllValues || countryCodes.Add(countryCode.Value!))
                {
                    studyUnit.Coverage.SpatialCoverage.CountryCodes.Add(new CountryCode
                    {
                        Value = countryCode,
                    });
                }
            }
        }

        // geogCover and geogUnit are each reduced to one string for the import language and set
        // only when not blank.
        string? highestLevel = Ddi2XmlHelpers.GetStringForLanguage(sumDscrElement.Elements("geogCover"), language);
        if (highestLevel is not null && !string.IsNullOrWhiteSpace(highestLevel))
        {
            studyUnit.Coverage.SpatialCoverage.HighestLevel = highestLevel;
        }

        string? lowestLevel = Ddi2XmlHelpers.GetStringForLanguage(sumDscrElement.Elements("geogUnit"), language);
        if (lowestLevel is not null && !string.IsNullOrWhiteSpace(lowestLevel))
        {
            studyUnit.Coverage.SpatialCoverage.LowestLevel = lowestLevel;
        }

        // Every anlyUnit and dataKind code value is added without deduplication.
        foreach (CodeValue analysisUnit in Ddi2XmlHelpers.GetConceptualTextCodeValues(sumDscrElement.Elements("anlyUnit"), ddiCodebookVersion))
        {
            studyUnit.AnalysisUnits.Add(analysisUnit);
        }

        // Only the first universe returned by GetUniverses becomes the study universe; further
        // ones are dropped.
        List<XElement> universeElements = sumDscrElement.Elements("universe").ToList();
        if (universeElements.Any())
        {
            studyUnit.StudyUniverse = Ddi2XmlHelpers.GetUniverses(universeElements, language, AssignUniverseToDescription, ddiCodebookVersion).First();
        }

        foreach (CodeValue kindOfData in Ddi2XmlHelpers.GetConceptualTextCodeValues(sumDscrElement.Elements("dataKind"), ddiCodebookVersion))
        {
            studyUnit.KindsOfData.Add(kindOfData);
        }
    }

    /// <summary>
    /// Creates one PhysicalInstance per fileDscr on the primary study unit and registers it by ID.
    /// The instance is attached before its ID is known, so it stays on the study unit even when
    /// TryAdd keeps an earlier instance under the same key.
    /// </summary>
    private void ProcessFileDscr(XElement? fileDscrElement)
    {
        if (fileDscrElement is null || primaryStudyUnit is null)
        {
            return;
        }

        // ProcessFileTxt and CreateVariablesAndStoreByDdi2Id reach the DataRelationship and
        // LogicalRecord built here through First() and [0].
        PhysicalInstance physicalInstance = new();
        primaryStudyUnit.PhysicalInstances.Add(physicalInstance);

        DataRelationship dataRelationship = new();
        physicalInstance.DataRelationships.Add(dataRelationship);

        LogicalRecord logicalRecord = new();
        dataRelationship.LogicalRecords.Add(logicalRecord);

        string? id = fileDscrElement.Attribute("ID")?.Value;

        // Some documents don't put the ID on the fileDscr but do put it on fileTxt.
        // I don't know if this is according to schema, but it happens in the
        // wild.
        if (string.IsNullOrWhiteSpace(id))
        {
            // Falls back to the ID of the first fileTxt's fileName.
            id = fileDscrElement.Element("fileTxt")?.Element("fileName")?.Attribute("ID")?.Value;
        }

        // A missing ID becomes the empty string, the same key the default instance uses.
        id = id ?? "";

        // Example: two fileDscr elements without IDs both resolve to "". Only the first is
        // registered, and every variable without a files attribute is placed in it. With two
        // different IDs registered, such variables find no instance at all.
        physicalInstancesByFileDscrId.TryAdd(id, physicalInstance);

        // ToList avoids re-running the Elements query each time ProcessFileTxt enumerates the
        // list.
        IEnumerable<XElement> fileTxtElements = fileDscrElement.Elements("fileTxt").ToList();
        // CSV files might have multiple fileTxt. Use the first one.
        ProcessFileTxt(physicalInstance, fileTxtElements.FirstOrDefault(), fileTxtElements);

        physicalInstance.AssignCustomFieldIfPresent(fileDscrElement.Element("notes"), "File Notes");
    }

    /// <summary>
    /// Fills a PhysicalInstance from its fileTxt elements. The ID, dimensions, file type,
    /// missing-data text and version come from the first fileTxt only. Names, contents, formats,
    /// places, checks and processing status are gathered across all of them.
    /// </summary>
    private void ProcessFileTxt(PhysicalInstance physicalInstance, XElement? fileTxtElement, IEnumerable<XElement> fileTxtSourceElements)
    {
        if (fileTxtElement is null)
        {
            return;
        }

        // Relies on the single DataRelationship and LogicalRecord that ProcessFileDscr added.
        DataRelationship dataRelationship = physicalInstance.DataRelationships.First();
        LogicalRecord logicalRecord = dataRelationship.LogicalRecords.First();

        List<XElement> fileTxtElementList = fileTxtSourceElements.ToList();

        // DDI 2 requires the fileName element. There should be one per language.
        // Set the labels for the physical instance, data relation, and
        // logical record.
        List<XElement> fileNameElements = fileTxtElementList.SelectMany(x => x.Elements("fileName")).ToList();
        if (fileNameElements.Any())
        {
            foreach (XElement fileNameElement in fileNameElements)
            {
                string? name = Ddi2XmlHelpers.GetString(fileNameElement);

                if (!string.IsNullOrWhiteSpace(name))
                {
                    string lang = Ddi2XmlHelpers.GetElementLanguage(fileNameElement, language);
                    // Each fileName sets the title in its own language, with the extension
                    // removed. A later name in the same language overwrites an earlier one.
                    physicalInstance.DublinCoreMetadata.Title[lang] = Path.GetFileNameWithoutExtension(name);
                }
            }

            // The data relationship and logical record labels mirror the physical instance title.
            dataRelationship.Label.Copy(physicalInstance.DublinCoreMetadata.Title);
            logicalRecord.Label.Copy(dataRelationship.Label);

            // Picks the fileName whose language equals the import language, else the first one,
            // and keeps its full text, extension included, as the file URI. For example
            // "wave1.sav" gives the title "wave1" and the URI "wave1.sav".
            string? fileName = Ddi2XmlHelpers.GetString(
                fileNameElements.FirstOrDefault(e => Ddi2XmlHelpers.GetElementLanguage(e, language) == language) ?? fileNameElements.First()
                );
            if (!string.IsNullOrWhiteSpace(fileName))
            {
                DataFileIdentification identification = new();
                if (Uri.TryCreate(fileName, UriKind.RelativeOrAbsolute, out Uri? uri))
                {
                    identification.Uri = uri;
                    physicalInstance.FileIdentifications.Add(identification);
                }
                else
                {
                    Log.Warning("Could not process {xpath} URI {uri}", "fileTxt/fileName", fileName);
                }
            }
        }

        // The ddi2 user ID comes only from the first fileTxt's fileName.
        string? fileTxtID = (string?)fileTxtElement.Element("fileName")?.Attribute("ID");
        if (fileTxtID is not null && !string.IsNullOrWhiteSpace(fileTxtID))
        {
            physicalInstance.SetUserId("ddi2", fileTxtID);
        }

        MultilingualString content = Ddi2XmlHelpers.GetMergedSimpleTextValue(fileTxtElementList.SelectMany(x => x.Elements("fileCont")), language);
        if (content.HasValue)
        {
            physicalInstance.Description.Copy(content);
        }

        XElement? dimensions = fileTxtElement.Element("dimensns");
        if (dimensions is not null)
        {
            // DDI2 has case but no DataFile in sight

            string? caseQuantity = Ddi2XmlHelpers.GetString(dimensions.Element("caseQnty"));
            // caseQnty must parse as a plain integer in the current culture. A value such as
            // "1,200" fails int.TryParse and is dropped, and no GrossFileStructure is created for
            // it.
            if (!string.IsNullOrWhiteSpace(caseQuantity))
            {
                if (int.TryParse(caseQuantity, out int i))
                {
                    physicalInstance.EnsureAndGetGrossFileStructure().CaseQuantity = i;
                }
            }
        }

        // The first fileTxt's fileType text is added as a format code when it is not blank.
        string? fileType = Ddi2XmlHelpers.GetString(fileTxtElement.Element("fileType"));
        if (fileType is not null && !string.IsNullOrWhiteSpace(fileType))
        {
            physicalInstance.Formats.Add(new CodeValue(fileType));
        }

        physicalInstance.DublinCoreMetadata.Format.Merge(Ddi2XmlHelpers.GetMergedDirectConceptTextValue(fileTxtElementList.SelectMany(x => x.Elements("format")), language, ddiCodebookVersion));

        // Each place agent becomes a publisher whose name, affiliation and agent reference all
        // come from that agent.
        foreach (Ddi2XmlHelpers.AgentTextValue filePlace in Ddi2XmlHelpers.GetAgentTextValues(fileTxtElementList.SelectMany(x => x.Elements("filePlac")), language))
        {
            ContributorWithRoles publisher = new()
            {
                AgentReference = Ddi2XmlHelpers.CreateAgent(filePlace),
                Affiliation = filePlace.Affiliation.Best,
            };

            publisher.Name.Copy(filePlace.Name);

            physicalInstance.DublinCoreMetadata.Publishers.Add(publisher);
        }

        // A GrossFileStructure is created only when there are dataChck elements, a ProcStat code
        // or a parsed case quantity.
        IEnumerable<XElement> dataChecks = fileTxtElementList.SelectMany(x => x.Elements("dataChck"));
        if (dataChecks.Any())
        {
            GrossFileStructure chck = physicalInstance.EnsureAndGetGrossFileStructure();
            MergeConceptualTextValues(dataChecks, chck.ProcessingCheck);
        }

        // Only the first ProcStat code value is used.
        CodeValue? status = Ddi2XmlHelpers.GetDirectConceptCodeValues(fileTxtElementList.SelectMany(x => x.Elements("ProcStat")), language, ddiCodebookVersion)
            .FirstOrDefault();
        if (status is not null)
        {
            physicalInstance.EnsureAndGetGrossFileStructure().ProcessingStatus = status;
        }

        string? missingData = Ddi2XmlHelpers.GetString(fileTxtElement.Element("dataMsng"));
        if (missingData is not null && !string.IsNullOrWhiteSpace(missingData))
        {
            physicalInstance.SetCustomField("Missing Data", missingData);
        }

        // The verStmt of the first fileTxt supplies the version text, its date and type
        // attributes, the responsibility and the notes.
        XElement? versionStatement = fileTxtElement.Element("verStmt");
        if (versionStatement is not null)
        {
            XElement? versionElement = versionStatement.Element("version");
            if (versionElement is not null)
            {
                string? version = Ddi2XmlHelpers.GetString(versionElement);
                if (version is not null && !string.IsNullOrWhiteSpace(version))
                {
                    physicalInstance.DataFileVersionNumber = version;
                }

                string? date = ((string?)versionElement.Attribute("date"))?.Trim();
                if (date is not null && !string.IsNullOrWhiteSpace(date))
                {
                    // Parsed with DateTime.TryParse in the current culture. Text that does not
                    // parse, such as "spring", is stored in a "Date" custom field instead.
                    if (DateTime.TryParse(date, out DateTime parsedDate))
                    {
                        physicalInstance.DataFileVersionDate = new Date
                        {
                            DateOnly = parsedDate,
                        };
                    }
                    else
                    {
                        // The date conversion failed, so just put it into a custom field.
                        physicalInstance.SetCustomField("Date", date);
                    }
                }

                string? type = ((string?)versionElement.Attribute("type"))?.Trim();
                if (type is not null && !string.IsNullOrWhiteSpace(type))
                {
                    physicalInstance.DataFileVersionType = type;
                }
            }

            physicalInstance.AssignCustomFieldIfPresent(versionStatement.Element("verResp"), "Responsibility");

            // Version notes are merged into the description that may already hold fileCont text.
            MultilingualString? verNotes = Ddi2XmlHelpers.GetMultilingualString(versionStatement.Elements("notes"), language);
            physicalInstance.Description.Merge(verNotes, false);
        }
    }

    /// <summary>
    /// Turns one dataDscr into variables and variable groups. All variables are created and indexed
    /// by ID before any is filled in, so a wgt-var reference to a variable declared later in the
    /// document still resolves. Groups come last because they refer to variables by ID.
    /// </summary>
    private void ProcessDataDscr(XElement? dataDscrElement)
    {
        if (dataDscrElement is null)
        {
            return;
        }

        if (primaryStudyUnit is null)
        {
            throw new InvalidOperationException("No primary StudyUnit found.");
        }

        IEnumerable<XElement> varElements = dataDscrElement.Elements("var");

        // Each dataDscr builds its own ID map, so weight and group references across separate
        // dataDscr elements do not resolve.
        Dictionary<string, Variable?> variablesByDdi2Id = CreateVariablesAndStoreByDdi2Id(varElements);

        ProcessVariables(varElements, variablesByDdi2Id);

        IEnumerable<XElement> varGroups = dataDscrElement.Elements("varGrp");
        ProcessVariableGroups(varGroups, variablesByDdi2Id);

        primaryStudyUnit.AssignCustomFieldIfPresent(dataDscrElement.Element("notes"), "Data Notes");
    }

    /// <summary>
    /// Creates a map between DDI2 var IDs and variables with relevant information.
    /// </summary>
    /// <param name="varElements">
    /// A collection of XML elements representing variables.
    /// </param>
    /// <returns>
    /// A dictionary mapping each DDI2 var ID to it's respective Variable object with the appropriate variable name.
    /// </returns>
    private Dictionary<string, Variable?> CreateVariablesAndStoreByDdi2Id(IEnumerable<XElement> varElements)
    {
        // The map key is the var ID, or the name when the ID is blank. TryAdd keeps the first
        // variable for a given key. A later duplicate is still created and added to its logical
        // record, but it cannot be found by ID.
        Dictionary<string, Variable?> variablesByDDI2Id = [];
        foreach (XElement varElement in varElements)
        {
            if (varElement is null)
            {
                continue;
            }

            string? varDdi2Name = Ddi2XmlHelpers.GetString(varElement.Attribute("name"));
            string? varDdi2Id = Ddi2XmlHelpers.GetString(varElement.Attribute("ID"));
            string? varFiles = Ddi2XmlHelpers.GetString(varElement.Attribute("files"));

            if (string.IsNullOrWhiteSpace(varDdi2Id))
            {
                varDdi2Id = varDdi2Name;
            }

            // In DDI2 the ID is optional, so to create a variable, we need a PhysicalInstance
            // corresponding to the variable's files.
            PhysicalInstance? correspondingPI = GetPhysicalInstanceForFileId(varFiles);

            // A variable whose files value resolves to no PhysicalInstance is not created at all,
            // so the second pass later logs it as not found.
            if (correspondingPI is null)
            {
                Log.Warning("No PhysicalInstance found for variable {variable}, file ID {fileID}", varDdi2Id, varFiles);
                continue;
            }

            // Variables go into the first logical record of their instance, in document order.
            LogicalRecord logicalRecord = correspondingPI.DataRelationships[0].LogicalRecords[0];

            Variable variable = new();
            // The name attribute becomes ItemName under the import language. The ID is kept
            // separately, as a ddi2 user ID added in ProcessVariables.
            variable.ItemName[language] = varDdi2Name;

            // We need to look up the PI using the variable later and can't do so via
            // the fileDscr's ID; in our converted documents, the PhysicalInstances share
            // the same file ID.

            variablesToPIs.Add(variable, correspondingPI);

            // Every variable here has just been entered in variablesToPIs, which is what
            // FindPhysicalInstanceForGroup later reads for any variable a group holds.
            logicalRecord.VariablesInRecord.Add(variable);

            if (varDdi2Id is null || string.IsNullOrWhiteSpace(varDdi2Id))
            {
                Log.Warning("Could not find variable");
            }
            else
            {
                // Copy the variable into the dictionary
                variablesByDDI2Id.TryAdd(varDdi2Id, variable);
            }
        }

        return variablesByDDI2Id;
    }

    /// <summary>
    /// Second pass over the same var elements, filling in each variable created by the first pass.
    /// Only variables found in the ID map are processed.
    /// </summary>
    private void ProcessVariables(IEnumerable<XElement> varElements, Dictionary<string, Variable?> variablesByDdi2Id)
    {
        int position = 0;
        foreach (XElement varElement in varElements)
        {
            // Incremented before any check, so ArrayPosition is the 1-based position among all var
            // elements, skipped ones included; the third var gets 3 even if the second was
            // skipped.
            position++;

            string? varDdi2Id = Ddi2XmlHelpers.GetString(varElement.Attribute("ID"));
            string? varDdi2Name = Ddi2XmlHelpers.GetString(varElement.Attribute("name"));
            if (string.IsNullOrWhiteSpace(varDdi2Id))
            {
                varDdi2Id = varDdi2Name;
            }

            if (string.IsNullOrWhiteSpace(varDdi2Id) || varDdi2Id is null)
            {
                Log.Warning("Variable with no ID or name");
            }
            else if (!variablesByDdi2Id.ContainsKey(varDdi2Id))
            {
                Log.Warning("Could not find variable {id}", varDdi2Id);
            }
            else
            {
                Variable? variable = variablesByDdi2Id[varDdi2Id];
                variable!.ArrayPosition = position;
                variable.UserIds!.Add(new UserId("ddi2", varDdi2Id));

                string? weight = Ddi2XmlHelpers.GetString(varElement.Attribute("wgt"));
                // Any non-blank wgt attribute marks the variable as a weight; the attribute's
                // value is not examined.
                variable.IsWeight = !string.IsNullOrWhiteSpace(weight);

                string? weightVar = Ddi2XmlHelpers.GetString(varElement.Attribute("wgt-var"));
                // wgt-var is looked up as a single ID in this dataDscr's map. An unknown ID leaves
                // WeightVariableReference unset.
                if (!string.IsNullOrWhiteSpace(weightVar)
                    && weightVar is not null
                    && variablesByDdi2Id.TryGetValue(weightVar, out Variable? weightVariable)
                    && weightVariable is not null)
                {
                    variable.WeightVariableReference = weightVariable;
                }

                string? varDdi2FileIds = Ddi2XmlHelpers.GetString(varElement.Attribute("files"));
                PhysicalInstance? correspondingPI = GetPhysicalInstanceForFileId(varDdi2FileIds);

                if (correspondingPI is null)
                {
                    Log.Warning("No PhysicalInstance found for variable {variable}, file ID {fileID}", varDdi2Id, varDdi2FileIds);
                    continue;
                }

                if (varDdi2FileIds is not null)
                {
                    // The files value is kept verbatim as a user attribute.
                    variable.SetUserAttribute("files", varDdi2FileIds);
                }

                XElement? location = varElement.Element("location");
                if (location is not null)
                {
                    // Each of EndPos, StartPos and width is set only when it parses as an integer;
                    // the others stay unset.
                    if (int.TryParse(Ddi2XmlHelpers.GetString(location.Attribute("EndPos")), out int end))
                    {
                        variable.EndPosition = end;
                    }

                    if (int.TryParse(Ddi2XmlHelpers.GetString(location.Attribute("StartPos")), out int start))
                    {
                        variable.StartPosition = start;
                    }

                    if (int.TryParse(Ddi2XmlHelpers.GetString(location.Attribute("width")), out int width))
                    {
                        variable.Width = width;
                    }
                }

                // Only the first labl provides the label.
                MultilingualString label = Ddi2XmlHelpers.GetFirstSimpleTextValue(varElement.Elements("labl"), language);
                variable.Label.Copy(label);

                MultilingualString imputation = Ddi2XmlHelpers.GetMergedDirectConceptTextValue(varElement.Elements("imputation"), language, ddiCodebookVersion);
                if (imputation.HasValue)
                {
                    variable.Imputation = new GeneralInstructionCoding();
                    variable.Imputation.Description.Copy(imputation);
                }

                variable.AssignCustomFieldIfPresent(varElement.Element("security"), "Security");

                // Only the first respUnit is used, reduced to its best single string.
                Ddi2XmlHelpers.ConceptualTextValue? responseUnit = Ddi2XmlHelpers.GetConceptualTextValues(varElement.Elements("respUnit"), language, ddiCodebookVersion).FirstOrDefault();
                if (responseUnit is not null)
                {
                    variable.ResponseUnit = GetConceptualText(responseUnit).Best;
                }

                string? analysisUnit = Ddi2XmlHelpers.GetString(varElement.Element("anlysUnit"));
                if (analysisUnit is not null && !string.IsNullOrWhiteSpace(analysisUnit))
                {
                    variable.AnalysisUnit = analysisUnit;
                }

                XElement? qstnElement = varElement.Element("qstn");
                Question? questionConcept = null;

                if (qstnElement is not null)
                {
                    // The question is built here, before representations are chosen. Its response
                    // domain is attached at the end of the loop body, after the code or numeric
                    // representation has been assigned.
                    questionConcept = ProcessQuestion(qstnElement, variable);
                }

                // Process valrng ranges
                XElement? valrng = varElement.Element("valrng");
                // A valrng element creates a NumericRepresentation even when it has no range
                // child, and only its first range is read. min and max are set only for integer
                // text, so "1.5" is ignored.
                if (valrng is not null)
                {
                    XElement? range = valrng.Element("range");

                    variable.NumericRepresentation = new();

                    if (range is not null)
                    {
                        string? unit = Ddi2XmlHelpers.GetString(range.Attribute("UNITS"));
                        if (unit is not null && !string.IsNullOrWhiteSpace(unit))
                        {
                            variable.MeasurementUnit = unit;
                        }

                        string? lowString = Ddi2XmlHelpers.GetString(range.Attribute("min"));
                        if (!string.IsNullOrWhiteSpace(lowString) && int.TryParse(lowString, out int low))
                        {
                            variable.NumericRepresentation.Low = low;
                        }

                        string? highString = Ddi2XmlHelpers.GetString(range.Attribute("max"));
                        if (!string.IsNullOrWhiteSpace(highString) && int.TryParse(highString, out int high))
                        {
                            variable.NumericRepresentation.High = high;
                        }
                    }
                }

                // Every variable universe is kept, unlike the study universe, which keeps only the
                // first.
                foreach (Universe universe in Ddi2XmlHelpers.GetUniverses(varElement.Elements("universe"), language, AssignUniverseToDescription, ddiCodebookVersion))
                {
                    variable.Universes.Add(universe);
                }

                // A statistics record is created for every processed variable and added to the
                // physical instance at the end, even when it holds no statistics.
                VariableStatistic statistics = new()
                {
                    VariableReference = variable,
                };

                foreach (XElement sumStatElement in varElement.Elements("sumStat"))
                {
                    string? statType = Ddi2XmlHelpers.GetString(sumStatElement.Attribute("type"));
                    // A statistic counts as weighted only when wgtd is exactly "wgtd".
                    bool isWeighted = sumStatElement.Attribute("wgtd")?.Value == "wgtd";

                    // Parsed with the invariant culture, allowing thousands separators and
                    // exponents: "1,234.5" gives 1234.5 and "1e3" gives 1000. Non-numeric text
                    // adds no statistic.
                    if (double.TryParse(Ddi2XmlHelpers.GetString(sumStatElement), NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double sumStatNumber))
                    {
                        SummaryStatistic stat = new();
                        statistics.SummaryStatistics.Add(stat);
                        stat.IsWeighted = isWeighted;
                        stat.Value = sumStatNumber;

                        // The statistic is added before its type is set, so an unrecognized type
                        // attribute still keeps the value, with no SummaryStatisticType.
                        switch (statType)
                        {
                            case "vald":
                                stat.SummaryStatisticType = SummaryStatisticType.ValidCases.ToString();
                                break;
                            case "invd":
                                stat.SummaryStatisticType = SummaryStatisticType.InvalidCases.ToString();
                                break;
                            case "min":
                                stat.SummaryStatisticType = SummaryStatisticType.Minimum.ToString();
                                break;
                            case "max":
                                stat.SummaryStatisticType = SummaryStatisticType.Maximum.ToString();
                                break;
                            case "mean":
                                stat.SummaryStatisticType = SummaryStatisticType.Mean.ToString();
                                break;
                            case "medn":
                                stat.SummaryStatisticType = SummaryStatisticType.Median.ToString();
                                break;
                            case "mode":
                                stat.SummaryStatisticType = SummaryStatisticType.Mode.ToString();
                                break;
                            case "stdev":
                                stat.SummaryStatisticType = SummaryStatisticType.StandardDeviation.ToString();
                                break;
                            case "other":
                                stat.SummaryStatisticType = SummaryStatisticType.UseOther.ToString();
                                break;
                        }
                    }
                }

                // Each txt is stored under its own language, and a later one overwrites an earlier
                // one in that language. Notes are merged into the same description further down.
                foreach (XElement txtElement in varElement.Elements("txt"))
                {
                    string? txt = Ddi2XmlHelpers.GetString(txtElement);
                    if (txt is not null)
                    {
                        string lang = Ddi2XmlHelpers.GetElementLanguage(txtElement, language);
                        variable.Description[lang] = txt;
                    }
                }

                variable.AssignCustomFieldIfPresent(varElement.Element("stdCatgry"), "Standard Categories");

                // Coding instructions come from the first codInstr element only.
                string? codingInstructions = Ddi2XmlHelpers.GetString(varElement.Element("codInstr"));
                if (codingInstructions is not null)
                {
                    variable.SetCustomField("Coding Instructions", codingInstructions);
                }

                // A new Concept holding only a label is created for each variable; concepts are
                // not shared between variables.
                string? conceptString = Ddi2XmlHelpers.GetStringForLanguage(varElement.Elements("concept"), language);
                if (!string.IsNullOrWhiteSpace(conceptString))
                {
                    Concept concept = new();
                    concept.Label[language] = conceptString;
                    variable.Concept = concept;
                }

                XElement? varFormat = varElement.Element("varFormat");
                if (varFormat is not null)
                {
                    // An unrecognized type value leaves RepresentationType as it was.
                    switch (Ddi2XmlHelpers.GetString(varFormat.Attribute("type")))
                    {
                        case "unknown":
                            variable.RepresentationType = RepresentationType.Unknown;
                            break;
                        case "mixed":
                            variable.RepresentationType = RepresentationType.Mixed;
                            break;
                        case "category":
                            variable.RepresentationType = RepresentationType.Category;
                            break;
                        case "code":
                            variable.RepresentationType = RepresentationType.Code;
                            break;
                        case "datetime":
                            variable.RepresentationType = RepresentationType.DateTime;
                            break;
                        case "geography":
                            variable.RepresentationType = RepresentationType.Geography;
                            break;
                        case "numeric":
                            variable.RepresentationType = RepresentationType.Numeric;
                            break;
                        case "text":
                            variable.RepresentationType = RepresentationType.Text;
                            break;
                        case "scale":
                            variable.RepresentationType = RepresentationType.Scale;
                            break;
                    }
                }

                // Applied only when a NumericRepresentation already exists at this point, which
                // means the variable had a valrng. For example, dcml="2" without valrng is
                // dropped, even though a representation may be created below.
                if (int.TryParse(Ddi2XmlHelpers.GetString(varElement.Attribute("dcml")), out int decimalPositions))
                {
                    if (variable.NumericRepresentation is not null)
                    {
                        variable.NumericRepresentation.DecimalPositions = decimalPositions;
                    }
                }

                // Only the exact value "contin" marks the active representation as continuous.
                if (Ddi2XmlHelpers.GetString(varElement.Attribute("intrvl")) == "contin")
                {
                    variable.ActiveRepresentation.ClassificationLevel = CategoryRelation.Continuous;
                }

                foreach (XElement noteElement in varElement.Elements("notes"))
                {
                    string? note = Ddi2XmlHelpers.GetString(noteElement);
                    if (!string.IsNullOrWhiteSpace(note))
                    {
                        string lang = Ddi2XmlHelpers.GetElementLanguage(noteElement, language);
                        MultilingualString noteMultilingualString = new()
                        {
                            [lang] = note,
                        };
                        variable.Description.Merge(noteMultilingualString);
                    }
                }

                // Lazy query: Count() enumerates it once and the loop enumerates it again.
                IEnumerable<XElement> categoryElements = varElement.Elements("catgry");
                // Variables with categories get a code representation. Variables without
                // categories keep the numeric representation built from valrng, or get a fresh
                // one when there is none.
                if (categoryElements is not null && categoryElements.Count() > 0)
                {
                    CodeList codeList = new();
                    CodeDomain codeRepresentation = new()
                    {
                        Codes = codeList,
                    };

                    variable.CodeRepresentation = codeRepresentation;

                    foreach (XElement categoryElement in categoryElements)
                    {
                        // Each catgry becomes a Code with its own Category, added to the list
                        // before its fields are set.
                        Code code = new()
                        {
                            Category = new Category(),
                        };
                        codeList.Codes.Add(code);
                        // Set the code's text and merge in any UserIDs
                        string? catValu = Ddi2XmlHelpers.GetString(categoryElement.Element("catValu"));
                        if (catValu is not null)
                        {
                            code.Value = catValu;
                        }

                        code.Category.Label.Copy(Ddi2XmlHelpers.GetFirstSimpleTextValue(categoryElement.Elements("labl"), language));
                        code.Category.Description.Copy(Ddi2XmlHelpers.GetMultilingualString(categoryElement.Elements("txt"), language));

                        string? missing = Ddi2XmlHelpers.GetString(categoryElement.Attribute("missing"));
                        // A category is missing only for the exact value "Y".
                        code.Category.IsMissing = (missing is not null) && missing.Equals("Y");

                        IEnumerable<XElement> catStatElements = categoryElement.Elements("catStat");
                        CategoryStatistics? categoryStatistics = null;
                        // A CategoryStatistics is created only when the category has catStat
                        // children. It takes the code's value at that moment, which is unset when
                        // catValu was absent.
                        if (catStatElements.Any())
                        {
                            categoryStatistics = new()
                            {
                                CategoryValue = code.Value,
                            };
                            statistics.UnfilteredCategoryStatistics.Add(categoryStatistics);
                        }

                        foreach (XElement catStatElement in catStatElements)
                        {
                            string? statText = Ddi2XmlHelpers.GetString(catStatElement);
                            bool isWeighted = catStatElement.Attribute("wgtd")?.Value == "wgtd";

                            // Unweighted values go to Frequency and weighted ones to
                            // WeightedFrequency. With several of one kind, the last parseable
                            // value wins.
                            if (double.TryParse(statText, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out double categoryStatFrequency) && categoryStatistics is not null)
                            {
                                if (isWeighted)
                                {
                                    categoryStatistics.WeightedFrequency = categoryStatFrequency;
                                }
                                else
                                {
                                    categoryStatistics.Frequency = categoryStatFrequency;
                                }
                            }
                        }
                    }
                }
                else
                {
                    variable.NumericRepresentation ??= new();
                }

                // Only the VALUE attribute of the first item in invalrng is added as a missing
                // value.
                XElement? invalrng = varElement.Element("invalrng");
                if (invalrng is not null)
                {
                    XElement? item = invalrng.Element("item");
                    if (item is not null)
                    {
                        string? missingValue = Ddi2XmlHelpers.GetString(item.Attribute("VALUE"));
                        if (missingValue is not null && !string.IsNullOrWhiteSpace(missingValue))
                        {
                            variable.ActiveRepresentation.MissingValues.Add(missingValue);
                        }
                    }
                }

                if (questionConcept is not null)
                {
                    // Added after the code-or-numeric choice above, so the question's response
                    // domain matches the variable's final active representation.
                    questionConcept.ResponseDomains.Add(variable.ActiveRepresentation);
                }

                // Statistics go to the same PhysicalInstance that holds the variable.
                correspondingPI.Statistics.Add(statistics);
            }
        }
    }

    /// <summary>
    /// Copies the question texts of a qstn element into custom fields on the variable. When there
    /// is literal question text, it also builds a Question linked to the variable, plus instrument
    /// activities. Returns null when there is no qstnLit, though the other texts are still stored
    /// as custom fields.
    /// </summary>
    private Question? ProcessQuestion(XElement qstnElement, Variable variable)
    {
        Question? questionConcept = null;

        // Handle pre, post, and ivuInstr elements

        MultilingualString preQuestionText = Ddi2XmlHelpers.GetMergedSimpleTextValue(qstnElement.Elements("preQTxt"), language);

        if (preQuestionText.HasValue)
        {
            // Each text kind uses its fixed field ID and is added only when it has a value.
            variable.CustomFields.Add(new CustomField(preQTxtFieldId, "Pre-Question Text", preQuestionText));
        }

        MultilingualString questionLiteral = Ddi2XmlHelpers.GetMergedSimpleTextValue(qstnElement.Elements("qstnLit"), language);
        if (questionLiteral.HasValue)
        {
            variable.CustomFields.Add(new CustomField(qstnLitTxtFieldId, "Question Text", questionLiteral));
        }

        MultilingualString postQuestionText = Ddi2XmlHelpers.GetMergedSimpleTextValue(qstnElement.Elements("postQTxt"), language);
        if (postQuestionText.HasValue)
        {
            variable.CustomFields.Add(new CustomField(postQTxtFieldId, "Post-Question Text", postQuestionText));
        }

        MultilingualString ivuInstruction = Ddi2XmlHelpers.GetMergedSimpleTextValue(qstnElement.Elements("ivuInstr"), language);
        if (ivuInstruction.HasValue)
        {
            variable.CustomFields.Add(new CustomField(ivuInstrFieldId, "Interviewer Instructions", ivuInstruction));
        }

        MultilingualString forwardText = Ddi2XmlHelpers.GetMergedSimpleTextValue(qstnElement.Elements("forward"), language);
        if (forwardText.HasValue)
        {
            variable.CustomFields.Add(new CustomField(forwardFieldId, "Forward", forwardText));
        }

        MultilingualString backwardText = Ddi2XmlHelpers.GetMergedSimpleTextValue(qstnElement.Elements("backward"), language);
        if (backwardText.HasValue)
        {
            variable.CustomFields.Add(new CustomField(backwardFieldId, "Backward", backwardText));
        }

        // Only qstnLit triggers the Question and its activities; interviewer instructions are
        // copied into it.
        if (questionLiteral.HasValue)
        {
            // Create the instructions as a question concept. By reimporting this into the instrument's sequence,
            // we associate the question text and instructions with a reimportable instrument sequence.
            questionConcept = new Question();
            questionConcept.ItemName.Copy(variable.ItemName);
            questionConcept.QuestionText.Copy(questionLiteral);
            questionConcept.InterviewerInstructions.Copy(ivuInstruction);

            variable.SourceQuestions.Add(questionConcept);

            // Example with the flag false: variable Q1 with preQTxt and qstnLit gets a new
            // "RichQuestion" sequence holding statement Q1_Statement1, then the question activity.
            // With qstnLit alone, the question activity goes straight into the instrument
            // sequence. With the flag true, a sequence is created even when it holds only the
            // question activity.
            bool wrapInSequence = AlwaysWrapQuestionsInSequences || preQuestionText.HasValue || postQuestionText.HasValue;

            CustomSequenceActivity qstnContainer = instrument.Sequence!;
            if (wrapInSequence)
            {
                qstnContainer = new CustomSequenceActivity();
                qstnContainer.ItemName.Copy(questionConcept.ItemName);
                qstnContainer.TypeOfSequence.Add(new CodeValue("RichQuestion"));
                instrument.Sequence!.Activities.Add(qstnContainer);
            }

            if (preQuestionText.HasValue)
            {
                StatementActivity preQuestionTextActivity = new();
                preQuestionTextActivity.ItemName[language] = variable.ItemName.Best + "_Statement1";
                preQuestionTextActivity.StatementText.Copy(preQuestionText);
                qstnContainer.Activities.Add(preQuestionTextActivity);
            }

            QuestionActivity questionActivity = new();
            questionActivity.ItemName.Copy(variable.ItemName);
            questionActivity.Question = questionConcept;

            qstnContainer.Activities.Add(questionActivity);

            if (postQuestionText.HasValue)
            {
                StatementActivity postQuestionTextActivity = new();
                postQuestionTextActivity.ItemName[language] = variable.ItemName.Best + "_Statement2";
                postQuestionTextActivity.StatementText.Copy(postQuestionText);
                qstnContainer.Activities.Add(postQuestionTextActivity);
            }
        }

        return questionConcept;
    }

    /// <summary>
    /// Builds the variable groups, then links parents to children by ID, then attaches each group
    /// that no other group claims as a child to a PhysicalInstance. Child links are resolved only
    /// after all groups exist, so a varGrp may name a group declared later.
    /// </summary>
    private void ProcessVariableGroups(IEnumerable<XElement> varGroups, Dictionary<string, Variable?> variablesByDdi2Id)
    {
        if (varGroups is null)
        {
            return;
        }

        Dictionary<string, VariableGroup> variableGroupsByOldId = [];
        Dictionary<VariableGroup, List<string>> childVariableGroupsToAdd = new();
        List<VariableGroup> variableGroups = [];
        foreach (XElement varGrpElement in varGroups)
        {
            VariableGroup vargrp = GetVariableGroup(varGrpElement, childVariableGroupsToAdd, variableGroupsByOldId, variablesByDdi2Id);
            variableGroups.Add(vargrp);
        }

        if (!variableGroups.Any())
        {
            // no variable groups
            return;
        }

        // Go through the groups and add any child variable groups as appropriate.
        List<VariableGroup> addedGroups = new();
        foreach (KeyValuePair<VariableGroup, List<string>> entry in childVariableGroupsToAdd)
        {
            VariableGroup parent = entry.Key;
            foreach (string childVarGrpID in entry.Value)
            {
                // Unknown child IDs are ignored.
                if (variableGroupsByOldId.ContainsKey(childVarGrpID))
                {
                    VariableGroup child = variableGroupsByOldId[childVarGrpID];
                    parent.ChildGroups.Add(child);
                    addedGroups.Add(child);
                }
            }
        }

        // Some groups may not have had parents, so we need to assign them to PIs as appropriate.
        // The logic is: if the group is contained in another group, it can't go in a PI directly.
        Dictionary<PhysicalInstance, List<VariableGroup>> groupsByPI = new();
        // A group named as a child anywhere is not top-level; it reaches a PhysicalInstance only
        // through its parent.
        List<VariableGroup> topLevelGroups = variableGroups.Except(addedGroups).ToList();
        foreach (VariableGroup group in topLevelGroups)
        {
            // It's either a child of a DataRelationship or LogicalRecord with no parent, or it's top-level.
            // This is listed in the schema as the defaultLocation property for a variable group.
            PhysicalInstance? physicalInstance = FindPhysicalInstanceForGroup(group);
            // A top-level group whose variables and descendants yield no instance is not attached
            // anywhere. Example: group A lists child B and no variables, and B lists variable v1.
            // B becomes A's child and A is top-level; FindPhysicalInstanceForGroup recurses into
            // B, returns v1's instance, and A is added to it.
            if (physicalInstance is not null)
            {
                // Add it to PIs after setting defaults
                if (!groupsByPI.ContainsKey(physicalInstance))
                {
                    groupsByPI.Add(physicalInstance, new List<VariableGroup>());
                }

                groupsByPI[physicalInstance].Add(group);
            }
        }

        foreach (KeyValuePair<PhysicalInstance, List<VariableGroup>> entry in groupsByPI)
        {
            PhysicalInstance physicalInstance = entry.Key;
            foreach (VariableGroup varGrp in entry.Value)
            {
                physicalInstance.VariableGroups.Add(varGrp);
            }
        }
    }

    /// <summary>
    /// Builds one VariableGroup from a varGrp and records it for later linking. It is registered by
    /// ID, or by name when the ID is blank, and its child group IDs are recorded when a varGrp
    /// attribute is present.
    /// </summary>
    private VariableGroup GetVariableGroup(
        XElement varGrpElement,
        Dictionary<VariableGroup, List<string>> childVariableGroupsToAdd,
        Dictionary<string, VariableGroup> variableGroupsByOldId,
        Dictionary<string, Variable?> variablesByDdi2Id
        )
    {
        VariableGroup variableGroup = new();

        // The name element wins over the name attribute.
        string? name = Ddi2XmlHelpers.GetString(varGrpElement.Element("name"));
        if (string.IsNullOrWhiteSpace(name))
        {
            name = Ddi2XmlHelpers.GetString(varGrpElement.Attribute("name"));
        }

        if (!string.IsNullOrWhiteSpace(name))
        {
            variableGroup.ItemName[language] = name;
        }

        string? id = Ddi2XmlHelpers.GetString(varGrpElement.Attribute("ID"));
        if (id is not null && !string.IsNullOrWhiteSpace(id))
        {
            variableGroup.SetUserId("ddi2", id);
            // Dictionary.Add throws ArgumentException when two groups share an ID or fallback
            // name, which ends the import. When the ID is blank and the name is null, the group is
            // not registered and cannot be named as a child.
            variableGroupsByOldId.Add(id, variableGroup);
        }
        else if (name is not null)
        {
            variableGroupsByOldId.Add(name, variableGroup);
        }

        string? type = Ddi2XmlHelpers.GetString(varGrpElement.Attribute("type"));
        if (!string.IsNullOrWhiteSpace(type))
        {
            variableGroup.TypeOfGroup = type;
        }

        variableGroup.Label.Copy(Ddi2XmlHelpers.GetFirstSimpleTextValue(varGrpElement.Elements("labl"), language));
        variableGroup.Description.Copy(Ddi2XmlHelpers.GetMultilingualString(varGrpElement.Elements("txt"), language));

        // Use the description as the label if there isn't a label.
        if (variableGroup.Label.IsEmpty)
        {
            // The txt text moves from description to label. defntn and notes are merged in
            // afterwards, so they stay in the description.
            variableGroup.Label.Copy(variableGroup.Description);
            variableGroup.Description.Clear();
        }

        variableGroup.Description.Merge(Ddi2XmlHelpers.GetMergedSimpleTextValue(varGrpElement.Elements("defntn"), language));

        foreach (XElement noteElement in varGrpElement.Elements("notes"))
        {
            string? note = Ddi2XmlHelpers.GetString(noteElement);
            if (!string.IsNullOrWhiteSpace(note))
            {
                string lang = Ddi2XmlHelpers.GetElementLanguage(noteElement, language);
                MultilingualString multilingualString = new()
                {
                    [lang] = note,
                };
                variableGroup.Description.Merge(multilingualString);
            }
        }

        List<XElement> universeElements = varGrpElement.Elements("universe").ToList();
        if (universeElements.Any())
        {
            foreach (Universe universe in Ddi2XmlHelpers.GetUniverses(universeElements, language, AssignUniverseToDescription, ddiCodebookVersion))
            {
                variableGroup.Universes.Add(universe);
            }
        }

        // The var attribute is split on single spaces. Empty pieces from repeated spaces match no
        // key, and IDs not in this dataDscr's map are skipped; "v1 v3" with only v1 known adds
        // just v1.
        string? variableRefsString = Ddi2XmlHelpers.GetString(varGrpElement.Attribute("var"));
        if (variableRefsString is not null && !string.IsNullOrWhiteSpace(variableRefsString))
        {
            foreach (string varID in variableRefsString.Split(' '))
            {
                if (variablesByDdi2Id.ContainsKey(varID))
                {
                    Variable? variable = variablesByDdi2Id[varID];
                    if (variable is not null)
                    {
                        variableGroup.Items.Add(variable);
                    }
                }
            }
        }

        // Child group IDs are stored so ProcessVariableGroups can resolve them once all groups
        // exist.
        string? varGrps = Ddi2XmlHelpers.GetString(varGrpElement.Attribute("varGrp"));
        if (varGrps is not null && !string.IsNullOrEmpty(varGrps))
        {
            List<string> childGroupIDs = [];
            childVariableGroupsToAdd.Add(variableGroup, childGroupIDs);

            string[] stringArray = varGrps.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string str in stringArray)
            {
                childGroupIDs.Add(str);
            }
        }

        return variableGroup;
    }

    /// <summary>
    /// Resolves a variable's files attribute to a PhysicalInstance. A blank or missing value means
    /// the only registered instance when exactly one exists, and null otherwise. Any other value is
    /// used whole as one key, so "F1 F2" matches only an instance registered under that exact text.
    /// </summary>
    private PhysicalInstance? GetPhysicalInstanceForFileId(string? fileID)
    {
        if (string.IsNullOrWhiteSpace(fileID))
        {
            if (physicalInstancesByFileDscrId.Count == 1)
            {
                return physicalInstancesByFileDscrId.FirstOrDefault().Value;
            }

            return null;
        }

        if (fileID is not null)
        {
            if (!physicalInstancesByFileDscrId.ContainsKey(fileID))
            {
                return null;
            }

            return physicalInstancesByFileDscrId[fileID];
        }

        return null;
    }

    // Recursive function for checking for a PhysicalInstance
    private PhysicalInstance? FindPhysicalInstanceForGroup(VariableGroup group)
    {
        // The first variable decides the instance. The lookup finds a key because each variable
        // that can reach a group was entered in variablesToPIs when it was created. A group
        // without variables searches its children depth-first, and the first instance found wins.
        Variable? variable = group.Items.FirstOrDefault();
        if (variable is not null)
        {
            // This is via a custom dictionary I created when creating the variables.
            // It'd be cleaner to do this via a method on Variable, but that doesn't
            // exist.
            return variablesToPIs[variable];
        }
        else
        {
            foreach (VariableGroup childGroup in group.ChildGroups)
            {
                PhysicalInstance? physicalInstance = FindPhysicalInstanceForGroup(childGroup);
                if (physicalInstance is not null)
                {
                    return physicalInstance;
                }
            }
        }

        return null;
    }
}
