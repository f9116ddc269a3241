/*
 * Builds a DDI XML document from the metadata in a data frame context. The output is a Codebook
 * 2.5 or 2.6 codeBook, or a DDI-Lifecycle 3.3 fragment. Build allows one call per instance and
 * holds a static lock. Inside it, BuildXml reads the export record and study fields, sets the
 * SDK's static culture and default agency, and stamps one version number. It then builds SDK
 * objects: study units, physical instances, variables, code lists and agents. The SDK serializer
 * turns them into XML, which is then patched with what the serializer does not write. In Lifecycle
 * output a series becomes a group tree with one study unit per dataset. Problems found along the
 * way go into an issue collector returned with the text.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Serialization;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Commands.Export;
using Group = Ixvoria.Renbetra.Model.Ddi.Group;

namespace ZentaNex.Commands.DataDictionary;

/// <summary>
/// An exporter of metadata defined in the native schema as an XML file in the Data Documentation Initiative "Codebook"
/// schema. Version 2 produces a codeBook; version 3 produces a DDI-Lifecycle 3.3 file, which is a study unit for a
/// single dataset and a group of group and study units for a series.
/// </summary>
#pragma warning disable CA1812
#pragma warning disable MA0048
public class ExportDataDictionaryAsDdi : IMetadataExporter
#pragma warning restore MA0048
#pragma warning restore CA1812
{
    /// <summary>
    /// The Codebook 2.5 namespace.
    /// </summary>
    public const string Codebook25Namespace = "ddi:codebook:2_5";

    /// <summary>
    /// The Codebook 2.6 namespace.
    /// </summary>
    public const string Codebook26Namespace = "ddi:codebook:2_6";

    /// <summary>
    /// The schema location attribute of a Codebook 2.6 file.
    /// </summary>
    public const string Codebook26SchemaLocation =
        "ddi:codebook:2_6 https://ddialliance.org/Specification/DDI-Codebook/2.6/XMLSchema/codebook.xsd";

    /// <summary>
    /// The XML namespace of DDI-Lifecycle 3.3 instances.
    /// </summary>
    public const string Lifecycle33Namespace = "ddi:instance:3_3";

    /// <summary>
    /// The schema location attribute of a DDI-Lifecycle 3.3 instance.
    /// </summary>
    public const string Lifecycle33SchemaLocation =
        "ddi:instance:3_3 https://ddialliance.org/Specification/DDI-Lifecycle/3.3/XMLSchema/instance.xsd";

    /// <summary>
    /// Used for the xmlns:xsi declaration and the schemaLocation attribute that
    /// CompleteLifecycleRoot adds to the Lifecycle root.
    /// </summary>
    private static readonly XNamespace Xsi = "http://www.w3.org/2001/XMLSchema-instance";
    /// <summary>
    /// The namespaces below are used to find elements in the serialized Lifecycle XML. They must
    /// match the names the serializer writes, or the lookups find nothing and the completion steps
    /// quietly do nothing.
    /// </summary>
    private static readonly XNamespace Reusable = "ddi:reusable:3_3";
    private static readonly XNamespace PhysicalInstanceNs = "ddi:physicalinstance:3_3";
    private static readonly XNamespace DataCollectionNs = "ddi:datacollection:3_3";
    private static readonly XNamespace StudyUnitNs = "ddi:studyunit:3_3";
    /// <summary>
    /// The Dublin Core element and terms namespaces receive the relation elements that
    /// CompleteStudyUnit adds to a study unit's citation.
    /// </summary>
    private static readonly XNamespace DcElements = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace DcTerms = "http://purl.org/dc/terms/";

    // A dotted agency name: the form of a Lifecycle URN agency.
    private static readonly Regex AgencyPattern =
        new("^[a-zA-Z0-9-]{1,63}(\\.[a-zA-Z0-9-]{1,63})*$", RegexOptions.CultureInvariant);

    // User attributes the exporter writes for its own settings; they are not metadata.
    private static readonly HashSet<string> InternalAttributeKeys = new(StringComparer.Ordinal)
    {
        "extension:ShouldCalculateFrequenciesForValidValues",
        "extension:ShouldCalculateFrequenciesForInvalidValues",
        "extension:Formats",
        "ddi31:Paths",
    };

    // The SDK's culture and default agency are static, so documents are built one at a time.
    private static readonly Lock DdiGate = new();

    /// <summary>
    /// The options select the DDI version and the target file, and supply the agency, the DOI, the
    /// download and dataset URLs, and the language used for agent names.
    /// </summary>
    private readonly DdiExportOptions options;
    private readonly DataFrameContext context;
    /// <summary>
    /// Describes each data file on disk, such as its name, size and SHA-256. The results are
    /// matched to structures by position in every list built from it.
    /// </summary>
    private readonly ExportFileFactsCache facts;
    /// <summary>
    /// Every versionable passed through Track is appended here. BuildStudyUnit takes its data
    /// collection back out when the collection stays empty.
    /// </summary>
    private readonly List<IVersionable> items;
    /// <summary>
    /// Agents built so far, keyed by the record's Id. A person named as creator and again as
    /// contact reuses one Agent object, so the study unit references a single agent.
    /// </summary>
    private readonly Dictionary<Guid, Agent> agents;

    /// <summary>
    /// Set once per build in BuildXml and given to every versionable, so all items of one document
    /// carry the same version number.
    /// </summary>
    private long version;
    /// <summary>
    /// Marks the instance as used. The items, agents and version state would otherwise leak into a
    /// second document.
    /// </summary>
    private bool built;

    /// <summary>
    /// Initializes a new instance of the <see cref="ExportDataDictionaryAsDdi"/> class.
    /// </summary>
    /// <param name="options">The DDI export options.</param>
    /// <param name="context">The data frame context.</param>
    /// <param name="fileFacts">The facts about data files observed on disk; a new cache when null.</param>
    public ExportDataDictionaryAsDdi(DdiExportOptions options, DataFrameContext context,
        ExportFileFactsCache? fileFacts = null)
    {
        this.options = options;
        this.context = context;
        // With no cache supplied, a fresh one is created, so Describe can be called without a null
        // check.
        facts = fileFacts ?? new ExportFileFactsCache(null);
        items = [];
        agents = [];
    }

    /// <inheritdoc/>
    public ExportResult Export() => Build().Export(options.TargetFileName);

    /// <summary>
    /// Builds the export as an XML document.
    /// </summary>
    /// <param name="cancellationToken">The token that cancels the build.</param>
    /// <returns>The exported document and the issues found.</returns>
    public ExportDocument Build(CancellationToken cancellationToken = default)
    {
        // The instance is single-use: items, agents and version accumulate during a build and are
        // never reset.
        if (built)
        {
            throw new InvalidOperationException("This exporter has already built its document; create a new instance for another build.");
        }

        // Set before any work starts, so a build that throws or is cancelled also leaves the
        // instance unusable.
        built = true;
        // Cancellation is checked only before and after the locked build. BuildXml itself runs to
        // completion once started.
        cancellationToken.ThrowIfCancellationRequested();
        var issues = new ExportIssueCollector();
        XDocument document;

        // The lock covers the whole XML build, because the SDK statics set in BuildXml are read
        // while objects are created and serialized.
        lock (DdiGate)
        {
            document = BuildXml(issues);
        }

        cancellationToken.ThrowIfCancellationRequested();

        // The document becomes text, is labelled with the "xml" extension, and is returned with
        // the issues collected during the build.
        return new ExportDocument(ExportXml.Text(document), "xml", issues.Items);
    }

    private XDocument BuildXml(ExportIssueCollector issues)
    {
        // The export record is produced in the options' language. Later steps use record.Language,
        // including for the study fields, so every text written comes from that one language
        // choice.
        var record = ExportRecordBuilder.Build(context, options.Language);
        var study = DdiStudyFields.Read(context, record.Language);

        // These statics are set before any SDK object is created. They stay set after the lock is
        // released, and the next build overwrites them.
        MultilingualString.CurrentCulture = record.Language;
        IdentifiableBase.DefaultAgencyId = options.AgencyId;
        // Milliseconds since the Unix epoch, truncated by the cast. For example, 2.5 seconds after
        // the epoch gives 2500. Each build therefore gets a larger version than an earlier one.
        version = (long)(DateTimeOffset.UtcNow - DateTimeOffset.UnixEpoch).TotalMilliseconds;

        // Only Lifecycle output has a group form for a series. In Codebook output a series record
        // falls through and is exported as one study with its own data files.
        if (options.DdiVersion == DdiVersion.Ddi33 && record.IsSeries)
        {
            return BuildLifecycleGroup(record, issues);
        }

        // Lists are materialized so dataFiles[i] and observedFacts[i] stay paired by index for the
        // loop below and for CompleteLifecycle.
        var dataFiles = record.DataFiles.ToList();
        // The data file path option describes the file only when exactly one structure exists.
        // With two or more structures each is described with a null path, since one path cannot
        // belong to all of them.
        var observedFacts = dataFiles.Select(structure =>
            facts.Describe(dataFiles.Count == 1 ? options.DataFilePath : null, structure)).ToList();

        // The study unit is built first so the physical instances can be added to it in data file
        // order.
        var studyUnit = BuildStudyUnit(record, study);

        for (int index = 0; index < dataFiles.Count; index++)
        {
            studyUnit.PhysicalInstances.Add(BuildPhysicalInstance(record, dataFiles[index], study,
                observedFacts[index], issues));
        }

        // These checks report issues without stopping the build. A document without a title or
        // creator is still produced.
        if (record.Descriptive.Title.Count == 0)
        {
            issues.Required("DDI requires a study title.", "http://purl.org/dc/terms/title");
        }

        if (record.Descriptive.Creators.Count == 0)
        {
            issues.Recommended("A principal investigator (creator) is recommended.", "http://purl.org/dc/terms/creator");
        }

        // The agency is required for Lifecycle output and only recommended for Codebook output.
        // Its dotted format is checked later, in ReportLifecycleChecklist.
        if (string.IsNullOrWhiteSpace(options.AgencyId))
        {
            if (options.DdiVersion == DdiVersion.Ddi33)
            {
                issues.Required("A DDI agency identifier is required.", option: nameof(DdiExportOptions.AgencyId));
            }
            else
            {
                issues.Recommended(
                    "A DDI agency identifier is recommended; it names the agency of the Lifecycle URNs and of a " +
                    "local identifier without a publisher.", option: nameof(DdiExportOptions.AgencyId));
            }
        }

        if (options.DdiVersion == DdiVersion.Ddi33)
        {
            // The SDK writes the study unit and everything it references as a fragment.
            // CompleteLifecycle then edits that XML in place, so it must run before the document
            // is wrapped.
            var fragment = new Ddi33Serializer().SerializeAsFragment(studyUnit);
            CompleteLifecycle(fragment, record, study, dataFiles, observedFacts);
            // The checklist only reads the record, options and file facts, so its position after
            // the XML edits has no effect on the document.
            ReportLifecycleChecklist(record, observedFacts, issues);

            return new XDocument(new XDeclaration("1.0", "utf-8", null), fragment);
        }

        // version 2
        var instance = new DdiInstance();
        // Codebook output wraps the study unit in an instance so the version 2 serializer can
        // produce a whole codeBook document.
        instance.StudyUnits.Add(studyUnit);
        var document = new Ddi2Serializer().GetDdi2(instance);

        // The study description writer edits the serialized document directly and may add issues
        // of its own.
        CodebookStudyDescriptionWriter.Apply(document, record, study, options, observedFacts, issues);

        if (options.DdiVersion == DdiVersion.Ddi26)
        {
            // The upgrade runs last, so any element in the 2.5 namespace added by the writer above
            // is renamed along with the serializer's output.
            UpgradeCodebookTo26(document);
        }

        return document;
    }

    /// <summary>
    /// Serializes a series and its datasets as DDI-Lifecycle 3.3: a group for the series and a study unit for each
    /// dataset, related to one another by reference.
    /// </summary>
    /// <param name="record">The exported record for the series.</param>
    /// <param name="issues">The collector for export issues.</param>
    /// <returns>The document.</returns>
    private XDocument BuildLifecycleGroup(ExportRecord record, ExportIssueCollector issues)
    {
        // BuildGroup fills this list depth-first, one entry per dataset. Each entry keeps the
        // record, study fields, structures and facts needed to complete that study unit after
        // serialization.
        var parts = new List<StudyPart>();
        var group = BuildGroup(record, context, parts, issues);

        if (record.Descriptive.Title.Count == 0)
        {
            issues.Required("DDI requires a title for the series.", "http://purl.org/dc/terms/title");
        }

        // The series path never calls ReportLifecycleChecklist, so the agency presence and dotted
        // format checks are repeated here.
        if (string.IsNullOrWhiteSpace(options.AgencyId))
        {
            issues.Required("A DDI agency identifier is required.", option: nameof(DdiExportOptions.AgencyId));
        }
        else if (!AgencyPattern.IsMatch(options.AgencyId))
        {
            issues.Required(
                "The DDI agency identifier must be dot-separated segments of letters, digits, and hyphens, " +
                "such as int.example.", option: nameof(DdiExportOptions.AgencyId));
        }

        // An empty series still produces a group element, with this note to explain why it holds
        // no study units.
        if (parts.Count == 0)
        {
            issues.Note("The series holds no datasets, so the group has no study units.");
        }

        var root = new Ddi33Serializer().SerializeAsFragment(group);
        // The xsi declaration and the removal of internal user attributes are applied once to the
        // shared root, before each study unit is completed.
        CompleteLifecycleRoot(root);

        foreach (var part in parts)
        {
            // A study unit's ID is its dataset's DatasetId, as set in BuildStudyUnit, so that ID
            // locates the element anywhere in the tree, including inside subgroups.
            string studyId = part.Record.Descriptive.DatasetId.ToString();
            // The IDs are compared ignoring case. If two datasets share a DatasetId, both parts
            // match the first study unit with that ID.
            var studyUnit = root.Descendants(StudyUnitNs + "StudyUnit").FirstOrDefault(element =>
                string.Equals(element.Element(Reusable + "ID")?.Value, studyId, StringComparison.OrdinalIgnoreCase));

            if (studyUnit is not null)
            {
                // The scope is limited to what this study unit references. Without that limit the
                // physical instances of another dataset in the same fragment would be patched with
                // this dataset's file facts.
                CompleteStudyUnit(root, studyUnit, Reachable(root, studyUnit), part.Record, part.Study,
                    part.DataFiles, part.Files);
            }
        }

        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    private Group BuildGroup(
        ExportRecord record,
        DataFrameContext node,
        List<StudyPart> studies,
        ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;

        // The group takes the series' DatasetId as its identifier and the shared build version.
        var group = Track(new Group
        {
            Identifier = descriptive.DatasetId,
            Version = version,
        });

        Copy(group.DublinCoreMetadata.Title, descriptive.Title);
        Copy(group.DublinCoreMetadata.AlternateTitle, descriptive.AlternativeTitle);
        Copy(group.DublinCoreMetadata.Description, descriptive.Description);
        Copy(group.Label, descriptive.Title);
        Copy(group.Description, descriptive.Description);

        // Files attached directly to a series are skipped with a note. Only the datasets' own
        // files become physical instances.
        if (record.DataFiles.Count > 0)
        {
            issues.Note(
                $"{record.DataFiles.Count} data file(s) are attached to the series itself and are not described; " +
                "a data file is described with the dataset it belongs to.");
        }

        // Record members and context members are walked in step by position. The loop stops at the
        // shorter list, so an extra member on either side is silently skipped.
        for (int index = 0; index < record.Members.Count && index < node.Members.Count; index++)
        {
            var member = record.Members[index];
            var memberNode = node.Members[index];

            if (member.IsSeries)
            {
                // A nested series becomes a subgroup. It receives its own context node and the
                // same parts list, so parts stay in depth-first order.
                group.SubGroups.Add(BuildGroup(member, memberNode, studies, issues));
            }
            else
            {
                // Study fields come from the member's own context node, not from the series node.
                var memberStudy = DdiStudyFields.Read(memberNode, member.Language);
                var structures = member.DataFiles.ToList();
                // Member files are described without the data file path option, which applies only
                // to a single-dataset export.
                var observedFacts = structures.Select(structure => facts.Describe(null, structure)).ToList();

                var studyUnit = BuildStudyUnit(member, memberStudy);

                for (int item = 0; item < structures.Count; item++)
                {
                    studyUnit.PhysicalInstances.Add(BuildPhysicalInstance(member, structures[item], memberStudy,
                        observedFacts[item], issues));
                }

                if (member.Descriptive.Title.Count == 0)
                {
                    issues.Required(
                        "DDI requires a title for every study; a dataset of the series has none.",
                        "http://purl.org/dc/terms/title");
                }

                // The study unit and its part are added together, so the parts list matches the
                // order of study units in the tree.
                group.StudyUnits.Add(studyUnit);
                studies.Add(new StudyPart(member, memberStudy, structures, observedFacts));
            }
        }

        return group;
    }

    /// <summary>
    /// The elements reachable from a start element by following references between the fragment's root elements.
    /// </summary>
    /// <param name="root">The fragment root.</param>
    /// <param name="start">The element to start from.</param>
    /// <returns>Every element reachable from the start element.</returns>
    private static List<XElement> Reachable(XElement root, XElement start)
    {
        // Maps each reusable ID to an item element. The root's children are treated as fragments
        // and their children as the items. TryAdd keeps the first element when an ID repeats.
        var elements = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);

        foreach (var element in root.Elements().SelectMany(fragment => fragment.Elements()))
        {
            string? identifier = element.Element(Reusable + "ID")?.Value;

            if (identifier is not null)
            {
                elements.TryAdd(identifier, element);
            }
        }

        // A breadth-first walk. The result list doubles as the queue, so the index loop also
        // visits elements added during the walk.
        var result = new List<XElement> { start };
        var seen = new HashSet<XElement> { start };

        for (int index = 0; index < result.Count; index++)
        {
            // Any descendant whose local name ends in "Reference" counts as a reference. Its
            // reusable ID child names the target.
            foreach (var reference in result[index].Descendants()
                .Where(element => element.Name.LocalName.EndsWith("Reference", StringComparison.Ordinal)))
            {
                string? identifier = reference.Element(Reusable + "ID")?.Value;

                // Study unit targets are not followed, so a reference back to another study unit
                // cannot pull that study's items into this scope. The seen set stops cycles. For
                // example, StudyUnit → PhysicalInstance A → DataRelationship B → Variable C yields
                // [StudyUnit, A, B, C].
                if (identifier is not null && elements.TryGetValue(identifier, out var target) &&
                    target.Name != StudyUnitNs + "StudyUnit" && seen.Add(target))
                {
                    result.Add(target);
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Renames every element of a Codebook 2.5 document and its namespace to Codebook 2.6.
    /// </summary>
    /// <param name="document">The document to upgrade.</param>
    public static void UpgradeCodebookTo26(XDocument document)
    {
        XNamespace from = Codebook25Namespace;
        XNamespace to = Codebook26Namespace;

        // Only element names are renamed; attribute names are left as they are. Elements in other
        // namespaces are untouched.
        foreach (var element in document.Descendants().Where(element => element.Name.Namespace == from))
        {
            element.Name = to + element.Name.LocalName;
        }

        var root = document.Root;

        if (root is null)
        {
            return;
        }

        // ToList is needed because attributes are removed and added while the declarations are
        // enumerated. Each declaration is removed and set again under the same name with the 2.6
        // URI, so its prefix, or the default namespace, now binds to ddi:codebook:2_6.
        foreach (var declaration in root.Attributes().Where(attribute =>
                     attribute.IsNamespaceDeclaration && attribute.Value == Codebook25Namespace).ToList())
        {
            declaration.Remove();
            root.SetAttributeValue(declaration.Name, Codebook26Namespace);
        }

        // The version and schemaLocation attributes are rewritten only when the serializer wrote
        // them; the method adds neither.
        if (root.Attribute("version") is not null)
        {
            root.SetAttributeValue("version", "2.6");
        }

        XNamespace xsi = (XNamespace)"http://www.w3.org/2001/XMLSchema-instance";
        if (root.Attribute(xsi + "schemaLocation") is not null)
        {
            root.SetAttributeValue(xsi + "schemaLocation", Codebook26SchemaLocation);
        }
    }

    private StudyUnit BuildStudyUnit(ExportRecord record, DdiStudyFields study)
    {
        var descriptive = record.Descriptive;
        // The DatasetId is the study unit's identifier, which BuildLifecycleGroup relies on to
        // find the element after serialization.
        var studyUnit = Track(new StudyUnit
        {
            Identifier = descriptive.DatasetId,
            Version = version,
        });

        Copy(studyUnit.DublinCoreMetadata.Title, descriptive.Title);
        Copy(studyUnit.DublinCoreMetadata.AlternateTitle, descriptive.AlternativeTitle);
        Copy(studyUnit.Label, descriptive.Title);
        // The description becomes the abstract in both outputs.
        Copy(studyUnit.StudyAbstract, descriptive.Description);

        // The Dublin Core description repeats the abstract only for the Codebook output.
        if (options.DdiVersion != DdiVersion.Ddi33)
        {
            // In Lifecycle output the description therefore appears only as the abstract.
            Copy(studyUnit.DublinCoreMetadata.Description, descriptive.Description);
        }

        Copy(studyUnit.Purpose, study.Purpose);
        Copy(studyUnit.AnalysisUnitsCovered, study.AnalysisUnitsCovered);

        foreach (var creator in descriptive.Creators)
        {
            // GetAgent returns a cached agent for a repeated record Id. The contributor's display
            // name is set separately through SetName.
            var contributor = new Contributor { AgentReference = GetAgent(creator) };
            SetName(contributor.Name, creator, record.Language);
            studyUnit.DublinCoreMetadata.Creators.Add(contributor);
        }

        if (descriptive.Publisher is not null)
        {
            var publisher = new ContributorWithRoles { AgentReference = GetAgent(descriptive.Publisher) };
            SetName(publisher.Name, descriptive.Publisher, record.Language);
            studyUnit.DublinCoreMetadata.Publishers.Add(publisher);
        }

        foreach (var contributor in descriptive.Contributors)
        {
            var item = new ContributorWithRoles { AgentReference = GetAgent(contributor) };
            SetName(item.Name, contributor, record.Language);
            studyUnit.DublinCoreMetadata.Contributors.Add(item);
        }

        // The contact is a contributor with the Contact role.
        if (descriptive.Contact is not null)
        {
            var contact = new ContributorWithRoles { AgentReference = GetAgent(descriptive.Contact) };
            SetName(contact.Name, descriptive.Contact, record.Language);
            contact.Roles.Add(DdiVocabularies.ContributorRole("Contact"));
            studyUnit.DublinCoreMetadata.Contributors.Add(contact);
        }

        AddIdentifiers(studyUnit, descriptive);

        // The issue date is a Dublin Core date only in the Lifecycle output, and only when it is not a range.
        var issued = ToDateTime(descriptive.Issued);

        // The `!= true` test also lets a null Issued through, but issued has no value in that case
        // anyway.
        if (issued.HasValue && options.DdiVersion == DdiVersion.Ddi33 &&
            descriptive.Issued?.IsRange != true)
        {
            studyUnit.DublinCoreMetadata.Date = issued;
        }

        foreach (string language in descriptive.Languages)
        {
            studyUnit.DublinCoreMetadata.Languages.Add(new CodeValue(language));
        }

        if (descriptive.KindOfData is not null)
        {
            studyUnit.KindsOfData.Add(Code(descriptive.KindOfData));
            // A kind of data is written twice: as a coded value, and as its label in the Dublin
            // Core type in the record's language.
            studyUnit.DublinCoreMetadata.Type[record.Language] = descriptive.KindOfData.Label;
        }

        if (study.AnalysisUnit is not null)
        {
            studyUnit.AnalysisUnits.Add(Code(study.AnalysisUnit));
        }

        Copy(studyUnit.DublinCoreMetadata.Rights, descriptive.Rights);

        if (descriptive.License is not null)
        {
            studyUnit.DublinCoreMetadata.License[record.Language] = descriptive.License;
        }

        if (descriptive.AccessRights is not null)
        {
            studyUnit.DublinCoreMetadata.AccessRights[record.Language] = descriptive.AccessRights.Label;
        }

        // Relations and subject text are Dublin Core text only in the Codebook output; the Lifecycle citation
        // receives the relations as elements when it is completed.
        if (options.DdiVersion != DdiVersion.Ddi33)
        {
            Copy(studyUnit.DublinCoreMetadata.Relation, FromList(descriptive.RelatedResources, record.Language));
        }

        if (options.DdiVersion != DdiVersion.Ddi33)
        {
            Copy(studyUnit.DublinCoreMetadata.Subject, FromList(descriptive.SubjectText, record.Language));
        }

        // Keywords are plain code values tagged with the record language. Subjects go through Code
        // so that controlled terms keep their vocabulary details.
        foreach (string keyword in descriptive.Keywords)
        {
            studyUnit.Coverage.TopicalCoverage.Keywords.Add(
                new CodeValue(keyword) { Language = record.Language });
        }

        foreach (var subject in descriptive.Subjects)
        {
            studyUnit.Coverage.TopicalCoverage.Subjects.Add(Code(subject, record.Language));
        }

        Copy(studyUnit.Coverage.SpatialCoverage.Description, descriptive.GeographicCoverage);

        // Each extent with a box or a point overwrites the bounding box, so the last such extent
        // wins.
        foreach (var extent in descriptive.SpatialExtent.Select(GeoSummary.From))
        {
            if (extent.Box is var (west, south, east, north))
            {
                studyUnit.Coverage.SpatialCoverage.BoundingBox = new GeographicBoundingBox
                {
                    WestLongitude = west,
                    EastLongitude = east,
                    SouthLatitude = south,
                    NorthLatitude = north,
                };
            }
            else if (extent.Point is var (latitude, longitude))
            {
                studyUnit.Coverage.SpatialCoverage.BoundingBox = new GeographicBoundingBox
                {
                    WestLongitude = longitude,
                    EastLongitude = longitude,
                    SouthLatitude = latitude,
                    NorthLatitude = latitude,
                };
            }

            // The extent name fills the spatial description only while it is still empty.
            // Geographic coverage text wins, and otherwise the first named extent does.
            if (extent.Name is not null && !studyUnit.Coverage.SpatialCoverage.Description.HasValue)
            {
                studyUnit.Coverage.SpatialCoverage.Description[record.Language] = extent.Name;
            }
        }

        foreach (var period in descriptive.TemporalCoverage)
        {
            // Periods that cannot be turned into a date specification, such as a range with
            // neither endpoint, are dropped.
            var date = ToDateSpecification(period);

            if (date is not null)
            {
                studyUnit.Coverage.TemporalCoverage.Dates.Add(date);
            }
        }

        if (descriptive.Universe.Count > 0 || study.Universe.Count > 0)
        {
            // A new version 7 GUID is generated on each build, so the universe's identifier
            // differs between two exports of the same record.
            var universe = Track(new Universe
            {
                Identifier = Guid.CreateVersion7(),
                Version = version,
            });

            // The record's universe takes precedence over the study fields' universe. The same
            // text fills both the label and the description.
            Copy(universe.Label, descriptive.Universe.Count > 0 ? descriptive.Universe : study.Universe);
            Copy(universe.Description, descriptive.Universe.Count > 0 ? descriptive.Universe : study.Universe);
            studyUnit.StudyUniverse = universe;
        }

        for (int index = 0; index < descriptive.Funders.Count; index++)
        {
            var funding = new FundingInformation();
            funding.Funders.Add(GetAgent(descriptive.Funders[index]));

            // Grant numbers are paired with funders by position. For example, funders [A, B] with
            // grants ["g1"] give A g1 and B none. Grants beyond the number of funders are not
            // written when funders exist.
            string? grantNumber = descriptive.GrantNumbers.ElementAtOrDefault(index) ??
                (descriptive.Funders.Count == 1 ? descriptive.GrantNumbers.FirstOrDefault() : null);

            if (grantNumber is not null)
            {
                funding.GrantNumber = grantNumber;
            }

            studyUnit.FundingSources.Add(funding);
        }

        // With no funders, all grant numbers go into one funding source, joined by "; ". For
        // example, ["g1", "g2"] becomes "g1; g2".
        if (descriptive.Funders.Count == 0 && descriptive.GrantNumbers.Count > 0)
        {
            studyUnit.FundingSources.Add(new FundingInformation
            {
                GrantNumber = string.Join("; ", descriptive.GrantNumbers),
            });
        }

        // The series name comes from the study fields, else from the first series' title. The
        // description comes only from the first series.
        if (study.SeriesName.Count > 0 || descriptive.Series.Count > 0)
        {
            Copy(studyUnit.SeriesStatement.SeriesName,
                study.SeriesName.Count > 0 ? study.SeriesName : descriptive.Series[0].Title);

            if (descriptive.Series.Count > 0)
            {
                Copy(studyUnit.SeriesStatement.Description, descriptive.Series[0].Description);
            }
        }

        // The collection is tracked before it is known to have content. The else branch at the end
        // removes it from the items when it stays empty.
        var collection = Track(new DataCollection
        {
            Identifier = Guid.CreateVersion7(),
            Version = version,
        });

        Copy(collection.Label, descriptive.Title);

        // The event is added to the collection only when one of the following steps sets nonempty.
        var collectionEvent = new CollectionEvent { Identifier = Guid.CreateVersion7() };

        Copy(collectionEvent.Label, descriptive.Title);

        bool nonempty = false;
        var collectionPeriod = ToDateSpecification(descriptive.CollectionPeriod);

        if (collectionPeriod is not null)
        {
            collectionEvent.DataCollectionDate = collectionPeriod;
            nonempty = true;
        }

        foreach (var mode in study.ModesOfCollection)
        {
            collectionEvent.ModesOfCollection.Add(new DataCollectionItem
            {
                Identifier = Guid.CreateVersion7(),
                CodedType = Code(mode),
            });

            nonempty = true;
        }

        foreach (var collector in study.DataCollectors)
        {
            collectionEvent.DataCollectorOrganizations.Add(GetAgent(collector));
            nonempty = true;
        }

        // A copy, so appending the response rate does not change the study's own collection
        // situation.
        var situation = new Dictionary<string, string>(study.CollectionSituation);

        if (study.ResponseRate.HasValue && options.DdiVersion != DdiVersion.Ddi33)
        {
            // Outside the Lifecycle output the response rate is part of the collection situation.
            string responseRate = "Response rate: " + study.ResponseRate.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%";

            situation[record.Language] = situation.TryGetValue(record.Language, out string? existing)
                ? existing + " " + responseRate
                : responseRate;
        }

        if (situation.Count > 0)
        {
            var item = new DataCollectionItem { Identifier = Guid.CreateVersion7() };
            Copy(item.Description, situation);
            collectionEvent.CollectionSituations.Add(item);
            nonempty = true;
        }

        if (nonempty)
        {
            collection.CollectionEvents.Add(collectionEvent);
        }

        // Records that a processing event was added. That alone is enough to keep the data
        // collection.
        bool lifecycle = false;

        // In the Lifecycle output the response rate is described by a processing event.
        if (study.ResponseRate.HasValue && options.DdiVersion == DdiVersion.Ddi33)
        {
            // The processing event sits in its own scheme under the collection. CompleteStudyUnit
            // later adds the specific numeric rate to the serialized XML.
            var processingEvent = Track(new ProcessingEvent { Identifier = Guid.CreateVersion7(), Version = version });

            processingEvent.ResponseRateDescription[record.Language] =
                "Response rate: " + study.ResponseRate.Value.ToString("0.##", CultureInfo.InvariantCulture) + "%";

            var scheme = Track(new ProcessingEventScheme { Identifier = Guid.CreateVersion7(), Version = version });
            scheme.ProcessingEvents.Add(processingEvent);
            collection.ProcessingEventSchemes.Add(scheme);
            lifecycle = true;
        }

        // The methodology is tracked and attached only when at least one of its parts below is
        // filled.
        var methodology = new DataCollectionMethodology
        {
            Identifier = Guid.CreateVersion7(),
            Version = version,
        };

        bool methodologyNonempty = false;

        if (study.TimeMethod is not null)
        {
            methodology.TimeMethod.Add(new MethodologyItem
            {
                Identifier = Guid.CreateVersion7(),
                TypeOfMethodology = Code(study.TimeMethod),
            });
            methodologyNonempty = true;
        }

        // A sampling procedure item is created when either its type or its description exists. The
        // type is left unset when only a description is given.
        if (study.SamplingProcedureType is not null || study.SamplingProcedure.Count > 0)
        {
            var item = new MethodologyItem { Identifier = Guid.CreateVersion7() };

            if (study.SamplingProcedureType is not null)
            {
                item.TypeOfMethodology = Code(study.SamplingProcedureType);
            }

            Copy(item.Description, study.SamplingProcedure);
            methodology.SamplingProcedure.Add(item);
            methodologyNonempty = true;
        }

        if (study.DeviationFromSampleDesign.Count > 0)
        {
            var item = new MethodologyItem { Identifier = Guid.CreateVersion7() };
            Copy(item.Description, study.DeviationFromSampleDesign);
            methodology.DeviationFromSampleDesign.Add(item);
            methodologyNonempty = true;
        }

        if (study.Weighting.Count > 0)
        {
            // The explicit type argument tracks the weighting methodology as that type.
            var weighting = Track<WeightingMethodology>(new WeightingMethodology
            {
                Identifier = Guid.CreateVersion7(),
                Version = version,
            });

            Copy(weighting.Description, study.Weighting);
            methodology.WeightingMethodologies.Add(weighting);
            methodologyNonempty = true;
        }

        if (methodologyNonempty)
        {
            Track(methodology);
            collection.Methodology = methodology;
        }

        // The collection is kept when it has an event, a methodology or a processing event.
        // Otherwise it is taken back out of the tracked items.
        if (nonempty || methodologyNonempty || lifecycle)
        {
            studyUnit.DataCollections.Add(collection);
        }
        else
        {
            items.Remove(collection);
        }

        return studyUnit;
    }

    private void AddIdentifiers(StudyUnit studyUnit, DescriptiveRecord descriptive)
    {
        // Identifiers and alternate identifiers are merged in that order, with blank values
        // dropped.
        var identifiers = descriptive.Identifiers.Concat(descriptive.AlternateIdentifiers)
            .Where(value => !string.IsNullOrWhiteSpace(value)).ToList();

        // The DOI of the export options is added when the record has none of its own.
        string? surplusDoi = descriptive.Doi is null
            ? ExportIdentifiers.ToBareDoi(options.Doi) : null;

        if (options.DdiVersion != DdiVersion.Ddi33)
        {
            // Each identifier is a DOI, a URL, or a local identifier.
            foreach (string value in identifiers)
            {
                string? doi = ExportIdentifiers.ToBareDoi(value);

                // Each value is classified in order: DOI, then URL, then local. A DOI is written
                // bare, and any other value is written as given.
                string agency = doi is not null ? "DOI"
                    : ExportIdentifiers.IsUrl(value) ? "URL"
                    : "Local";

                studyUnit.DublinCoreMetadata.Identifiers.Add(new InternationalIdentifier
                {
                    Identifier = doi ?? value,
                    ManagingAgency = new CodeValue(agency),
                });
            }

            if (surplusDoi is not null)
            {
                studyUnit.DublinCoreMetadata.Identifiers.Add(new InternationalIdentifier
                {
                    Identifier = surplusDoi,
                    ManagingAgency = new CodeValue("DOI"),
                });
            }

            return;
        }

        // Persistent identifiers are international identifiers; URLs and other identifiers are user identifiers.
        string? primary = null;
        bool hasStudyNumber = false;

        foreach (string identifier in identifiers)
        {
            // A non-null agency marks a persistent identifier. The first one found, or the surplus
            // DOI when there is none, becomes the primary identifier.
            string? agency = CodebookStudyDescriptionWriter.PersistentIdentifierType(identifier);

            if (agency is not null)
            {
                // A DOI is written bare; other persistent identifiers as given.
                string value = agency == "DOI"
                    ? ExportIdentifiers.ToBareDoi(identifier) !
                    : identifier.Trim();

                studyUnit.DublinCoreMetadata.Identifiers.Add(new InternationalIdentifier
                {
                    Identifier = value,
                    ManagingAgency = new CodeValue(agency),
                });

                primary ??= value;
            }
            else if (ExportIdentifiers.IsUrl(identifier))
            {
                // Identifiers are trimmed before they are stored as user IDs.
                studyUnit.UserIds.Add(new UserId("URLServiceProvider", identifier.Trim()));
            }
            else
            {
                studyUnit.UserIds.Add(new UserId("StudyNumber", identifier.Trim()));
                hasStudyNumber = true;
            }
        }

        if (surplusDoi is not null)
        {
            studyUnit.DublinCoreMetadata.Identifiers.Add(new InternationalIdentifier
            {
                Identifier = surplusDoi,
                ManagingAgency = new CodeValue("DOI"),
            });

            primary ??= surplusDoi;
        }

        // When no plain identifier became a StudyNumber, the primary persistent identifier is used
        // as one. The study therefore has a StudyNumber whenever it has any persistent identifier.
        if (!hasStudyNumber && primary is not null)
        {
            studyUnit.UserIds.Add(new UserId("StudyNumber", primary));
        }

        // The dataset URL option wins, then the record's landing page, then its DOI URL.
        string? landingPage = ExportFormatting.NullIfEmpty(options.DatasetUrl) ?? descriptive.LandingPage
            ?? descriptive.DoiUrl;

        // The landing page is skipped when a URLServiceProvider user ID with exactly the same text
        // already exists, which avoids a duplicate.
        if (landingPage is not null && !studyUnit.UserIds
            .Any(userId => userId.Type == "URLServiceProvider" && userId.Identifier == landingPage))
        {
            studyUnit.UserIds.Add(new UserId("URLServiceProvider", landingPage));
        }
    }

    private PhysicalInstance BuildPhysicalInstance(
        ExportRecord record,
        StructuralRecord structure,
        DdiStudyFields study,
        DataFileFacts file,
        ExportIssueCollector issues)
    {
        var descriptive = record.Descriptive;

        // The frame's identifier becomes the physical instance ID. CompleteStudyUnit matches file
        // facts to the serialized element through it.
        var physicalInstance = Track(new PhysicalInstance
        {
            Identifier = structure.FrameId,
            Version = version,
        });

        // Frame texts are used when present, with the dataset's title and description as
        // fallbacks. The same fallback applies to the relationship and the logical record below.
        Copy(physicalInstance.DublinCoreMetadata.Title,
            structure.FrameLabel.Count > 0 ? structure.FrameLabel : descriptive.Title);

        Copy(physicalInstance.Label, structure.FrameLabel.Count > 0 ? structure.FrameLabel : descriptive.Title);
        Copy(physicalInstance.Description,
            structure.FrameDescription.Count > 0 ? structure.FrameDescription : descriptive.Description);

        string? downloadUrl = ExportFormatting.NullIfEmpty(options.DownloadUrl);

        if (options.DdiVersion != DdiVersion.Ddi33)
        {
            // Codebook output gives only the file name, as the master file path. Nothing is
            // written without a name.
            if (file.FileName is not null)
            {
                physicalInstance.FileIdentifications.Add(new DataFileIdentification
                {
                    Identifier = Guid.CreateVersion7(),
                    Path = file.FileName,
                    IsMaster = true,
                });
            }
        }
        else if (file.FileName is not null || downloadUrl is not null)
        {
            // The Lifecycle output locates the file by the download URL when it is absolute, else by its name.
            var fileIdentification = new DataFileIdentification
            {
                Identifier = Guid.CreateVersion7(),
                IsMaster = true,
            };

            // An absolute download URL is used as a public URI. Otherwise the file name, or the
            // download URL text when there is no name, becomes an escaped relative URI. For
            // example, "my data.csv" becomes "my%20data.csv", and a slash in the text is escaped
            // as well.
            if (downloadUrl is not null && Uri.TryCreate(downloadUrl, UriKind.Absolute, out var uri))
            {
                fileIdentification.Uri = uri;
                fileIdentification.IsPublic = true;
            }
            else
            {
                fileIdentification.Uri = new Uri(Uri.EscapeDataString(file.FileName ?? downloadUrl!),
                    UriKind.Relative);
                fileIdentification.IsPublic = false;
            }

            if (file.FileName is not null)
            {
                fileIdentification.HumanReadableLocation[record.Language] = file.FileName;
            }

            physicalInstance.FileIdentifications.Add(fileIdentification);
        }

        if (file.FileName is not null)
        {
            string? format = ExportMediaTypes.FormatLabel(file.FileName);

            if (format is not null)
            {
                physicalInstance.Formats.Add(new CodeValue(format));
            }
        }

        if (file.Sha256 is not null)
        {
            physicalInstance.Fingerprints.Add(new Fingerprint
            {
                AlgorithmSpecification = "SHA-256",
                FingerprintValue = file.Sha256,
                ContentType = FingerprintContent.DataFile,
            });
        }

        // The case count is set only for positive counts that fit in an int, so the cast cannot
        // overflow. A count of zero is left out.
        if (structure.RecordCount > 0 && structure.RecordCount <= int.MaxValue)
        {
            physicalInstance.FileStructure.CaseQuantity = (int)structure.RecordCount;
        }

        // Each file gets one relationship with one logical record, and every variable of the
        // structure goes into that logical record.
        var relationship = Track(new DataRelationship
        {
            Identifier = Guid.CreateVersion7(),
            Version = version,
        });

        Copy(relationship.Label, structure.FrameLabel.Count > 0 ? structure.FrameLabel : descriptive.Title);

        var logicalRecord = new LogicalRecord { Identifier = Guid.CreateVersion7() };
        Copy(logicalRecord.Label, structure.FrameLabel.Count > 0 ? structure.FrameLabel : descriptive.Title);

        physicalInstance.DataRelationships.Add(relationship);
        relationship.LogicalRecords.Add(logicalRecord);

        // Code lists are cached per physical instance by code list Id, so variables sharing a code
        // list share one CodeList object.
        var codeLists = new Dictionary<Guid, CodeList>();

        foreach (var variableRecord in structure.Variables)
        {
            var variable = Track<Variable>(new Variable
            {
                Identifier = variableRecord.Id,
                Version = version,
            });

            logicalRecord.VariablesInRecord.Add(variable);
            // The variable name is written in the record's language. Labels and descriptions keep
            // all of their languages.
            variable.ItemName[record.Language] = variableRecord.Name;

            Copy(variable.Label, variableRecord.Label);
            Copy(variable.Description, variableRecord.Description);

            if (variableRecord.Role is not null)
            {
                // The role is written as the enum member's name, for example "Weight" or
                // "Identifier".
                variable.Role = new CodeValue(variableRecord.Role.Value.ToString());
            }

            variable.IsWeight = variableRecord.Role == VariableRole.Weight;
            variable.IsGeographic = variableRecord.GeographicRole is not null;

            variable.IsTemporal = variableRecord.DataType
                is DataType.DateTime or DataType.DateTime64 or DataType.DateOnly;

            if (variableRecord.Role == VariableRole.Identifier)
            {
                logicalRecord.CaseIdentifiers.Add(variable);
            }

            // A variable without study fields gets an empty set of fields, so the checks below do
            // not need a null test.
            var studyVariable = study.Variables.GetValueOrDefault(variableRecord.Id) ?? new DdiVariableFields();

            if (studyVariable.Concept.Count > 0)
            {
                var concept = Track(new Concept
                {
                    Identifier = Guid.CreateVersion7(),
                    Version = version,
                });

                Copy(concept.Label, studyVariable.Concept);
                variable.Concept = concept;
            }

            if (studyVariable.Universe.Count > 0)
            {
                var universe = Track(new Universe
                {
                    Identifier = Guid.CreateVersion7(),
                    Version = version,
                });

                Copy(universe.Label, studyVariable.Universe);
                Copy(universe.Description, studyVariable.Universe);
                variable.Universes.Add(universe);
            }

            if (studyVariable.MeasurementUnit is not null)
            {
                variable.MeasurementUnit = studyVariable.MeasurementUnit;
            }

            // A code list is built only when the variable's code list has at least one code.
            // Without one, CreateDomain picks a domain from the data type.
            var codes = structure.GetCodeList(variableRecord.CodeListId);
            var codeList = codes is { Codes.Count: > 0 } ? GetCodeList(codeLists, codes, record, false) : null;

            // CreateDomain is called again for the question, so the question and the variable each
            // get their own domain object, both pointing at the same code list.
            var representation = CreateDomain(variableRecord, codeList, studyVariable.MeasurementUnit);

            SetRepresentation(variable, representation);

            if (studyVariable.QuestionText.Count > 0)
            {
                var question = Track(new Question { Identifier = Guid.CreateVersion7(), Version = version });
                question.MultipleResponseDomainType = MultipleResponseDomainType.Simple;
                question.ItemName[record.Language] = variableRecord.Name;
                Copy(question.QuestionText, studyVariable.QuestionText);
                question.ResponseDomains.Add(CreateDomain(variableRecord, codeList, studyVariable.MeasurementUnit));
                variable.SourceQuestions.Add(question);
            }

            // A missing-values code list becomes a managed missing values representation.
            var missingCodes = structure.GetCodeList(variableRecord.MissingValuesCodeListId);

            // A non-empty missing-values code list becomes a managed representation, whose
            // categories GetCodeList marks as missing.
            if (missingCodes is { Codes.Count: > 0 })
            {
                variable.MissingValues = Track(new ManagedMissingValuesRepresentation
                {
                    Identifier = Guid.CreateVersion7(),
                    Version = version,
                });

                var missingDomain = new CodeDomain
                {
                    Codes = GetCodeList(codeLists, missingCodes, record, true),
                };

                variable.MissingValues.MissingRepresentations.Add(missingDomain);
            }
            else if (options.DdiVersion == DdiVersion.Ddi33 && codes is not null)
            {
                // Invalid values that are also ordinary codes of the code list are reported.
                var countedInvalid = variableRecord.Statistics?.InvalidCategoryStatistics;

                if (countedInvalid is { Count: > 0 })
                {
                    var flagged = countedInvalid.Select(category => category.Notation).Where(notation =>
                            codes.Codes.Any(code => code.Notation == notation)).ToList();

                    if (flagged.Count > 0)
                    {
                        issues.Note(
                            $"Variable '{variableRecord.Name}' counts {string.Join(", ", flagged)} as invalid, but " +
                            "its code list presents the code as an ordinary category and no missing-values column " +
                            "is flagged; the DDI code list carries no MissingValuesReference.",
                            "https://datadocumentation.org/ns/datadoc#missingValuesColumnNames");
                    }
                }
            }

            // Each variable with statistics adds one statistic to the physical instance,
            // referencing that variable.
            if (variableRecord.Statistics is not null)
            {
                physicalInstance.Statistics.Add(BuildStatistics(variable, variableRecord.Statistics, version));
            }
        }

        return physicalInstance;
    }

    /// <summary>
    /// Gets the code list for a column's code values, created once per column and reused.
    /// </summary>
    /// <param name="codeLists">The code lists created for the file, by column identifier.</param>
    /// <param name="codes">The column's code values.</param>
    /// <param name="record">The exported record, for the culture of names.</param>
    /// <param name="isMissing">Whether the codes are the column's missing values.</param>
    /// <returns>The code list.</returns>
    private CodeList GetCodeList(
        Dictionary<Guid, CodeList> codeLists,
        CodeListRecord codes,
        ExportRecord record,
        bool isMissing)
    {
        // The cache is keyed by code list Id. A second request returns the first CodeList
        // unchanged, including the missing flag its categories were created with.
        if (codeLists.TryGetValue(codes.Id, out var existing))
        {
            return existing;
        }

        var codeList = Track(new CodeList
        {
            Identifier = codes.Id,
            Version = version,
        });

        if (codes.Name is not null)
        {
            codeList.ItemName[record.Language] = codes.Name;
        }

        Copy(codeList.Label, codes.Label);

        foreach (var code in codes.Codes)
        {
            // Each code gets a new category and code with version 7 GUIDs, so these identifiers
            // change on every export.
            var category = Track(new Category
            {
                Identifier = Guid.CreateVersion7(),
                Version = version,
                IsMissing = isMissing,
            });

            Copy(category.Label, code.Label);

            // The code's notation becomes the code value, and its label becomes the category
            // label.
            codeList.Codes.Add(new Code
            {
                Identifier = Guid.CreateVersion7(),
                Value = code.Notation,
                Category = category,
            });
        }

        codeLists[codes.Id] = codeList;

        return codeList;
    }

    /// <summary>
    /// Builds the DDI statistics for a variable: the response count, the summary statistics, and the category
    /// frequencies.
    /// </summary>
    /// <param name="variable">The variable the statistics are for.</param>
    /// <param name="statistics">The counted values.</param>
    /// <param name="version">The version for the tracked items.</param>
    /// <returns>The variable statistic.</returns>
    private VariableStatistic BuildStatistics(Variable variable, Renbetra.Catalog.Domain.Entities.SummaryStatistics statistics, long version)
    {
        bool lifecycle = options.DdiVersion == DdiVersion.Ddi33;

        var result = new VariableStatistic
        {
            Identifier = Guid.CreateVersion7(),
            Version = version,
            VariableReference = variable,
        };

        if (statistics.ValidCount.HasValue || statistics.InvalidCount.HasValue)
        {
            // The total is set only when at least one count exists, and an absent count counts as
            // zero. For example, 120 valid and no invalid count give 120.
            result.TotalResponses = (statistics.ValidCount ?? 0) + (statistics.InvalidCount ?? 0);
        }

        // A statistic with no value is skipped. Lifecycle output takes the type from the
        // vocabulary code, and Codebook output uses the SDK name. The two differ only for the mean
        // (ArithmeticMean/Mean), kurtosis (Beta2/Kurtosis) and skewness (Beta1/Skewness).
        void AddSummary(string code, string sdkName, double? value)
        {
            if (value is not null)
            {
                // The Lifecycle output codes the type from its vocabulary; the Codebook output uses the SDK's name.
                var statisticType = lifecycle
                    ? DdiVocabularies.SummaryStatisticType(code)
                    : new CodeValue(sdkName);

                result.SummaryStatistics.Add(new SummaryStatistic
                {
                    SummaryStatisticType = statisticType,
                    Value = value.Value,
                });
            }
        }

        AddSummary("ValidCases", "ValidCases", statistics.ValidCount);
        AddSummary("InvalidCases", "InvalidCases", statistics.InvalidCount);
        AddSummary("Minimum", "Minimum", statistics.Minimum);
        AddSummary("Maximum", "Maximum", statistics.Maximum);
        AddSummary("ArithmeticMean", "Mean", statistics.Mean);
        AddSummary("StandardDeviation", "StandardDeviation", statistics.StandardDeviation);
        AddSummary("Variance", "Variance", statistics.Variance);
        AddSummary("Beta2", "Kurtosis", statistics.Kurtosis);
        AddSummary("Beta1", "Skewness", statistics.Skewness);
        AddSummary("Median", "Median", statistics.Median);
        AddSummary("Mode", "Mode", statistics.Mode);
        AddSummary("FirstQuartile", "FirstQuartile", statistics.FirstQuartile);
        AddSummary("ThirdQuartile", "ThirdQuartile", statistics.ThirdQuartile);

        // Valid and then invalid category frequencies both go into the one unfiltered list. A null
        // list is treated as empty.
        foreach (var category in statistics.ValidCategoryStatistics ?? new List<Renbetra.Catalog.Domain.Entities.CategoryStatistic>())
        {
            result.UnfilteredCategoryStatistics.Add(new CategoryStatistics
            {
                CategoryValue = category.Notation,
                Frequency = category.Frequency,
            });
        }

        foreach (var category in statistics.InvalidCategoryStatistics ?? new List<Renbetra.Catalog.Domain.Entities.CategoryStatistic>())
        {
            result.UnfilteredCategoryStatistics.Add(new CategoryStatistics
            {
                CategoryValue = category.Notation,
                Frequency = category.Frequency,
            });
        }

        return result;
    }

    private static ResponseDomain CreateDomain(VariableRecord record, CodeList? codes, string? measurementUnit)
    {
        // The measurement unit is attached to code and numeric domains only. Date, boolean and
        // text domains ignore it.
        var unit = measurementUnit is null ? null : new CodeValue(measurementUnit);
        bool isWeight = record.Role == VariableRole.Weight;

        // A code list takes precedence over the data type: any coded variable gets a code domain,
        // nominal unless a level of measurement is given.
        if (codes is not null)
        {
            var domain = new CodeDomain { Codes = codes };
            domain.ClassificationLevel = ToCategoryRelation(record.LevelOfMeasurement, CategoryRelation.Nominal);

            if (unit is not null)
            {
                domain.MeasurementUnit = unit;
            }

            return domain;
        }

        switch (record.DataType)
        {
            case DataType.Double:
            case DataType.Decimal:
            case DataType.Float:
            case DataType.Half:
            {
                // Half and Float both map to "Float", Decimal to "Decimal", and Double to
                // "Double". These are continuous unless a level is given.
                string numericType = record.DataType == DataType.Decimal ? "Decimal"
                    : record.DataType == DataType.Double ? "Double"
                    : "Float";

                var domain = new NumericDomain { NumericType = DdiVocabularies.NumericType(numericType) };
                domain.RecommendedDataType = DdiVocabularies.DataType(numericType);
                domain.ClassificationLevel = ToCategoryRelation(record.LevelOfMeasurement, CategoryRelation.Continuous);
                domain.IsWeight = isWeight;

                if (unit is not null)
                {
                    domain.MeasurementUnit = unit;
                }

                return domain;
            }

            case DataType.Int8:
            case DataType.Int16:
            case DataType.Int32:
            case DataType.Int64:
            case DataType.UInt8:
            case DataType.UInt16:
            case DataType.UInt32:
            case DataType.UInt64:
            {
                // Each pair gives the base numeric type and the recommended data type. Unsigned
                // types move up one base size because their maximum exceeds the signed type of the
                // same width. For example, UInt16 reaches 65535, beyond a short's 32767, so it
                // maps to Int. UInt64 falls through to Integer.
                var (baseType, recommended) = record.DataType switch
                {
                    DataType.Int8 => ("Short", "Byte"),
                    DataType.Int16 => ("Short", "Short"),
                    DataType.Int32 => ("Int", "Int"),
                    DataType.Int64 => ("Long", "Long"),
                    DataType.UInt8 => ("Int", "UnsignedByte"),
                    DataType.UInt16 => ("Int", "UnsignedShort"),
                    DataType.UInt32 => ("Long", "UnsignedInt"),
                    _ => ("Integer", "UnsignedLong"),
                };

                var domain = new NumericDomain { NumericType = DdiVocabularies.NumericType(baseType) };
                domain.RecommendedDataType = DdiVocabularies.DataType(recommended);
                // With no level of measurement, integer domains fall back to the enum's default
                // value rather than to a named relation.
                domain.ClassificationLevel = ToCategoryRelation(record.LevelOfMeasurement, default(CategoryRelation));
                domain.IsWeight = isWeight;

                if (unit is not null)
                {
                    domain.MeasurementUnit = unit;
                }

                return domain;
            }

            // Date and time domains carry no classification level, weight flag or unit.
            case DataType.DateTime64:
            case DataType.DateTime:
            case DataType.DateTime96:
            {
                var domain = new DateTimeDomain { DateTimeType = DdiVocabularies.DateType("DateTime") };
                domain.RecommendedDataType = DdiVocabularies.DataType("DateTime");

                return domain;
            }

            case DataType.DateOnly:
            {
                var domain = new DateTimeDomain { DateTimeType = DdiVocabularies.DateType("Date") };
                domain.RecommendedDataType = DdiVocabularies.DataType("Date");

                return domain;
            }

            case DataType.TimeSpan:
            case DataType.TimeSpan64:
            {
                var domain = new DateTimeDomain { DateTimeType = DdiVocabularies.DateType("Duration") };
                domain.RecommendedDataType = DdiVocabularies.DataType("Duration");

                return domain;
            }

            case DataType.Boolean:
            {
                // A boolean is a nominal integer domain of the Boolean data type.
                var domain = new NumericDomain { NumericType = DdiVocabularies.NumericType("Integer") };
                domain.RecommendedDataType = DdiVocabularies.DataType("Boolean");
                domain.ClassificationLevel = CategoryRelation.Nominal;

                return domain;
            }

            case DataType.String:
            {
                var domain = new TextDomain();
                domain.RecommendedDataType = DdiVocabularies.DataType("String");

                return domain;
            }

            // Any other data type gets a text domain with no recommended data type.
            default:
                return new TextDomain();
        }
    }

    private static void SetRepresentation(Variable variable, ResponseDomain domain)
    {
        // Exactly one representation property is set, chosen by the domain's runtime type. A
        // domain of any other type leaves the variable without a representation.
        switch (domain)
        {
            case CodeDomain code:
                variable.CodeRepresentation = code;
                break;
            case NumericDomain numeric:
                variable.NumericRepresentation = numeric;
                break;
            case DateTimeDomain dateTime:
                variable.DateTimeRepresentation = dateTime;
                break;
            case TextDomain text:
                variable.TextRepresentation = text;
                break;
        }
    }

    /// <summary>
    /// A null level, or a level with no matching relation, returns the fallback.
    /// </summary>
    private static CategoryRelation ToCategoryRelation(LevelOfMeasurement? level, CategoryRelation fallback) =>
        level switch
        {
            LevelOfMeasurement.Nominal => CategoryRelation.Nominal,
            LevelOfMeasurement.Ordinal => CategoryRelation.Ordinal,
            LevelOfMeasurement.Interval => CategoryRelation.Interval,
            LevelOfMeasurement.Ratio => CategoryRelation.Ratio,
            _ => fallback,
        };

    private Agent GetAgent(AgentRecord record)
    {
        // The cache makes every use of one record Id return the same agent object, with its first
        // built form.
        if (agents.TryGetValue(record.Id, out var existing))
        {
            return existing;
        }

        Agent agent;

        if (record.IsPerson)
        {
            var individual = new Individual
            {
                Identifier = record.Id,
                Version = version,
            };

            // Name parts are set only when present. The full name is written in the options'
            // language, which can differ from the record language used by SetName.
            var name = new IndividualName { IsPreferred = true };

            if (record.GivenName is not null)
            {
                name.First = record.GivenName;
            }

            if (record.FamilyName is not null)
            {
                name.Last = record.FamilyName;
            }

            if (record.HonorificPrefix is not null)
            {
                name.Prefix = record.HonorificPrefix;
            }

            name.FullName[options.Language] = record.Name;
            individual.Names.Add(name);

            if (record.OrcidUrl is not null)
            {
                individual.ORCID = record.OrcidUrl;
            }

            if (record.Email is not null)
            {
                var location = new Location();
                location.Emails.Add(record.Email);
                individual.Locations.Add(location);
            }

            agent = individual;
        }
        else
        {
            var organization = new Organization
            {
                Identifier = record.Id,
                Version = version,
            };

            // An organization's multilingual name takes precedence. Otherwise its plain name is
            // written in the options' language.
            if (record.MultilingualName.Count > 0)
            {
                Copy(organization.ItemName, record.MultilingualName);
            }
            else
            {
                organization.ItemName[options.Language] = record.Name;
            }

            // A ROR value that parses as an absolute URI is stored twice: as the ROR identifier
            // and as a "ROR" user ID. A value that does not parse is dropped.
            if (record.Ror is not null && Uri.TryCreate(record.Ror, UriKind.Absolute, out var ror))
            {
                organization.RorId = ror;
                organization.UserIds.Add(new UserId("ROR", record.Ror));
            }

            // A URL that does not parse as an absolute URI is dropped.
            if (record.Url is not null && Uri.TryCreate(record.Url, UriKind.Absolute, out var url))
            {
                var location = new Location();
                location.Urls.Add(url);
                organization.Locations.Add(location);
            }

            agent = organization;
        }

        // The agent is tracked once, when first built. Later calls return it from the cache
        // without tracking it again.
        Track(agent);
        agents[record.Id] = agent;

        return agent;
    }

    private static void SetName(MultilingualString target, AgentRecord agent, string language)
    {
        // All non-blank languages of the multilingual name are copied. Otherwise the plain name
        // goes under the given language.
        if (agent.MultilingualName.Count > 0)
        {
            Copy(target, agent.MultilingualName);
        }
        else
        {
            target[language] = agent.Name;
        }
    }

    /// <summary>
    /// Completes a DDI-Lifecycle 3.3 export of a single study unit with what the SDK does not serialize.
    /// </summary>
    /// <param name="root">The serialized fragment root.</param>
    /// <param name="record">The exported record.</param>
    /// <param name="study">The study fields.</param>
    /// <param name="dataFiles">The data files, one per physical instance.</param>
    /// <param name="files">The file facts, matched by file name.</param>
    private static void CompleteLifecycle(
        XElement root,
        ExportRecord record,
        DdiStudyFields study,
        IReadOnlyList<StructuralRecord> dataFiles,
        IReadOnlyList<DataFileFacts> files)
    {
        // The root is completed first. Its user attribute cleanup does not depend on the study
        // unit edits.
        CompleteLifecycleRoot(root);

        // A single-study fragment holds one study unit. The whole root is therefore its scope, and
        // no Reachable walk is needed.
        var studyUnit = root.Descendants(StudyUnitNs + "StudyUnit").FirstOrDefault();

        if (studyUnit is not null)
        {
            CompleteStudyUnit(root, studyUnit, new[] { root }, record, study, dataFiles, files);
        }
    }

    /// <summary>
    /// The XML Schema declaration of a DDI-Lifecycle 3.3 root element and the cleanup of internal user attributes.
    /// </summary>
    /// <param name="root">The serialized fragment root.</param>
    private static void CompleteLifecycleRoot(XElement root)
    {
        // Declares the xsi prefix on the root, so the schemaLocation attribute set next is written
        // with that prefix.
        root.SetAttributeValue(XNamespace.Xmlns + "xsi", Xsi.NamespaceName);
        root.SetAttributeValue(Xsi + "schemaLocation", Lifecycle33SchemaLocation);

        // The exporter's own settings, stored as Lifecycle user attributes, are not metadata.
        foreach (var pair in root.Descendants(Reusable + "UserAttributePair").ToList())
        {
            string? key = pair.Element(Reusable + "AttributeKey")?.Value;

            if (key is not null && InternalAttributeKeys.Contains(key))
            {
                pair.Remove();
            }
        }
    }

    /// <summary>
    /// Completes a study unit and the elements reachable from it.
    /// </summary>
    /// <param name="root">The serialized fragment root, for physical instances standing by themselves.</param>
    /// <param name="studyUnit">The study unit element.</param>
    /// <param name="scope">The elements reachable from the study unit, searched for physical instances.</param>
    /// <param name="record">The exported record.</param>
    /// <param name="study">The study fields.</param>
    /// <param name="dataFiles">The data files, one per physical instance of the study unit.</param>
    /// <param name="files">The file facts, matched by file name.</param>
    private static void CompleteStudyUnit(
        XElement root,
        XElement studyUnit,
        IReadOnlyList<XElement> scope,
        ExportRecord record,
        DdiStudyFields study,
        IReadOnlyList<StructuralRecord> dataFiles,
        IReadOnlyList<DataFileFacts> files)
    {
        var descriptive = record.Descriptive;

        var citation = studyUnit.Element(Reusable + "Citation");

        if (citation is not null)
        {
            // The publication date is the start of the issue date.
            string? start = ExportFormatting.IsoStart(descriptive.Issued);
            var simpleDate = citation.Element(Reusable + "PublicationDate")?.Element(Reusable + "SimpleDate");

            if (simpleDate is not null && start is not null)
            {
                simpleDate.Value = start;
            }

            // Related resources become Dublin Core relation elements appended to the end of the
            // citation, trimmed, with blank values skipped.
            foreach (string relation in descriptive.RelatedResources.Where(value => !string.IsNullOrWhiteSpace(value)))
            {
                citation.Add(new XElement(DcElements + "relation", relation.Trim()));
            }

            // The coded relations outside the Dublin Core element set, serialized as DC terms.
            var codedRelations = descriptive.TypedRelations.Where(relation =>
                !string.IsNullOrWhiteSpace(relation.Identifier)).ToList();

            foreach (var relation in codedRelations)
            {
                // The element name is the text after the property's last slash, so a property
                // ending in /isPartOf gives a DC terms isPartOf element. A property with no slash
                // is used whole, because LastIndexOf returns -1 and the slice starts at 0.
                string name = relation.Property[(relation.Property.LastIndexOf('/') + 1)..];
                citation.Add(new XElement(DcTerms + name, relation.Identifier.Trim()));
            }
        }

        // DescendantsAndSelf is used because the scope elements may themselves be physical
        // instances, as in a list returned by Reachable.
        var physicalInstances = scope.SelectMany(item => item.DescendantsAndSelf(PhysicalInstanceNs + "PhysicalInstance"))
            .ToList();

        // Each physical instance receives the observed file size and the file's format and media type.
        for (int index = 0; index < dataFiles.Count; index++)
        {
            var file = files[index];
            string frameId = dataFiles[index].FrameId.ToString();

            // A physical instance is matched by frame ID, ignoring case, and otherwise by
            // position. A file with neither match is skipped.
            var physicalInstance = physicalInstances.FirstOrDefault(element =>
                string.Equals(element.Element(Reusable + "ID")?.Value, frameId, StringComparison.OrdinalIgnoreCase)) ??
                (index < physicalInstances.Count ? physicalInstances[index] : null);

            if (physicalInstance is null)
            {
                continue;
            }

            var identification = physicalInstance.Element(PhysicalInstanceNs + "DataFileIdentification");
            var uri = identification?.Element(PhysicalInstanceNs + "DataFileURI");

            // The size goes directly after the data file URI and only when both exist. A
            // Codebook-style identification without a URI gets no size.
            if (uri is not null)
            {
                if (file.Size is not null)
                {
                    uri.AddAfterSelf(new XElement(Reusable + "SizeInBytes", file.Size.Value));
                }
            }

            string? formatLabel = ExportMediaTypes.FormatLabel(file.FileName);
            string? mediaType = ExportMediaTypes.FromFileName(file.FileName);

            // The file name is passed even when it is null. When it yields neither a format nor a
            // media type, no proprietary info is added.
            if (formatLabel is null && mediaType is null)
            {
                continue;
            }

            var proprietaryInfo = new XElement(Reusable + "ProprietaryInfo");

            if (formatLabel is not null)
            {
                proprietaryInfo.Add(ProprietaryProperty("Format", formatLabel));
            }

            if (mediaType is not null)
            {
                proprietaryInfo.Add(ProprietaryProperty("MediaType", mediaType));
            }

            // The proprietary info follows the gross file structure, or else precedes the statistical summary or
            // the byte order.
            var fileStructure = physicalInstance.Element(PhysicalInstanceNs + "GrossFileStructure");

            var anchorAfter = physicalInstance.Element(PhysicalInstanceNs + "StatisticalSummary") ??
                physicalInstance.Element(PhysicalInstanceNs + "ByteOrder");

            // The proprietary info goes after the gross file structure. Otherwise it goes before
            // the statistical summary or byte order, and as a last resort at the end of the
            // element.
            if (fileStructure is not null)
            {
                fileStructure.AddAfterSelf(proprietaryInfo);
            }
            else if (anchorAfter is not null)
            {
                anchorAfter.AddBeforeSelf(proprietaryInfo);
            }
            else
            {
                physicalInstance.Add(proprietaryInfo);
            }
        }

        if (study.ResponseRate.HasValue)
        {
            // The response rate receives its specific value, and the processing events lose their empty operations.
            foreach (var responseRate in scope.SelectMany(item => item.DescendantsAndSelf(DataCollectionNs + "ResponseRate")).ToList())
            {
                // Up to six decimals, invariant culture. For example, 82.4567891 becomes
                // "82.456789", inserted as the first child of each response rate element in scope.
                string value = study.ResponseRate.Value.ToString("0.######", CultureInfo.InvariantCulture);
                responseRate.AddFirst(new XElement(DataCollectionNs + "SpecificResponseRate", value));
            }

            foreach (var processingEvent in scope.SelectMany(item => item.DescendantsAndSelf(DataCollectionNs + "ProcessingEvent")).ToList())
            {
                // Only empty control and cleaning operation children of a processing event are
                // removed. ToList allows removal while enumerating.
                foreach (var empty in processingEvent.Elements()
                    .Where(element => element.Name.LocalName is "ControlOperation" or "CleaningOperation" && element.IsEmpty)
                    .ToList())
                {
                    empty.Remove();
                }
            }
        }
    }

    /// <summary>
    /// Builds one key/value proprietary property in the reusable namespace.
    /// </summary>
    private static XElement ProprietaryProperty(string key, string value) =>
        new(Reusable + "ProprietaryProperty",
            new XElement(Reusable + "AttributeKey", key),
            new XElement(Reusable + "AttributeValue", value));

    private void ReportLifecycleChecklist(
        ExportRecord record,
        IReadOnlyList<DataFileFacts> files,
        ExportIssueCollector issues)
    {
        // The fields the CESSDA Data Catalogue requires or recommends.
        var descriptive = record.Descriptive;

        // The format is checked only for a non-blank agency, because a blank one was already
        // reported in BuildXml. For example, "int.example" passes, while "int..example" fails on
        // its empty segment. Each segment allows 1 to 63 letters, digits or hyphens.
        if (!string.IsNullOrWhiteSpace(options.AgencyId) && !AgencyPattern.IsMatch(options.AgencyId))
        {
            issues.Required(
                "The DDI agency identifier must be dot-separated segments of letters, digits, and hyphens, " +
                "such as int.example.", option: nameof(DdiExportOptions.AgencyId));
        }

        if (descriptive.Publisher is null)
        {
            issues.Recommended(
                "The CESSDA Data Catalogue requires a publisher reference (Citation/Publisher/PublisherReference).",
                "http://purl.org/dc/terms/publisher");
        }

        if (descriptive.Description.Count == 0)
        {
            issues.Recommended(
                "The CESSDA Data Catalogue requires an abstract (Abstract/Content).", "http://purl.org/dc/terms/description");
        }

        // The options' DOI joins the candidates, with null replaced by an empty string that the
        // filter then drops.
        var persistentCandidates = descriptive.Identifiers.Concat(descriptive.AlternateIdentifiers)
            .Append(options.Doi ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value));

        if (!persistentCandidates.Any())
        {
            issues.Recommended(
                "A persistent identifier (DOI, Handle, ARK, or URN) is recommended; the CESSDA Data Catalogue " +
                "requires one in Citation/InternationalIdentifier and as the StudyNumber UserID.",
                "http://purl.org/dc/terms/identifier");
        }
        else if (!persistentCandidates.Any(identifier =>
                     CodebookStudyDescriptionWriter.PersistentIdentifierType(identifier) is not null))
        {
            issues.Recommended(
                "None of the identifiers is a persistent identifier (DOI, Handle, ARK, or URN), which the CESSDA " +
                "Data Catalogue requires in Citation/InternationalIdentifier.", "http://purl.org/dc/terms/identifier");
        }

        if (descriptive.Issued is null)
        {
            issues.Recommended(
                "A publication date (Citation/PublicationDate) is recommended.", "http://purl.org/dc/terms/issued");
        }

        if (descriptive.Keywords.Count == 0 && descriptive.Subjects.Count == 0)
        {
            issues.Recommended(
                "Keywords or a topic classification (Coverage/TopicalCoverage) are recommended.",
                "http://www.w3.org/ns/dcat#keyword");
        }

        // A file location is recommended only when there are files, none of them has a name, and
        // no download URL is set.
        if (files.Count > 0 && files.All(file => file.FileName is null) &&
            ExportFormatting.NullIfEmpty(options.DownloadUrl) is null)
        {
            issues.Recommended(
                "A data file location (DataFileIdentification/DataFileURI) is recommended; set the download URL " +
                "or the data file path.", option: nameof(DdiExportOptions.DownloadUrl));
        }
    }

    /// <summary>
    /// Adds an item to the exported items and returns it.
    /// </summary>
    /// <typeparam name="T">The type of the item.</typeparam>
    /// <param name="item">The item.</param>
    /// <returns>The item.</returns>
    private T Track<T>(T item) where T : IVersionable
    {
        // Returns the item itself, so construction and registration fit in one expression.
        items.Add(item);

        return item;
    }

    private static CodeValue Code(TermRecord term, string? language = null)
    {
        // A controlled term uses its code as the value, and an uncontrolled term uses its label.
        // The code is assumed to be present when the term is controlled.
        var value = new CodeValue(term.IsControlled ? term.Code! : term.Label);

        if (language is not null)
        {
            value.Language = language;
        }

        if (!term.IsControlled)
        {
            return value;
        }

        // Scheme details are filled only for controlled terms. The list Id prefers the notation
        // over the URI, and the URN falls back to the version URI and then the URI.
        value.CodeListId = term.SchemeNotation ?? term.SchemeUri;
        value.CodeListName = DdiVocabularies.VocabularyName(term);
        value.CodeListAgency = term.SchemePublisher;
        value.CodeListVersion = term.SchemeVersion;
        value.CodeListUrn = term.SchemeUrn ?? term.SchemeVersionUri ?? term.SchemeUri;

        return value;
    }

    private static void Copy(MultilingualString target, IReadOnlyDictionary<string, string> source)
    {
        // Blank values are skipped. Keys already in the target are overwritten, and other keys are
        // kept.
        foreach (var item in source)
        {
            if (!string.IsNullOrWhiteSpace(item.Value))
            {
                target[item.Key] = item.Value;
            }
        }
    }

    private static Dictionary<string, string> FromList(IEnumerable<string> values, string language)
    {
        // Non-blank values are joined under one language. For example, ["a", " ", "b"] gives
        // {language: "a; b"}. An empty result returns an empty dictionary, so Copy adds nothing.
        var items = values.Where(value => !string.IsNullOrWhiteSpace(value)).ToList();

        return items.Count == 0 ? new Dictionary<string, string>() : new Dictionary<string, string>
        {
            [language] = string.Join("; ", items),
        };
    }

    private static DateTime? ToDateTime(Iso8601TemporalExpression? expression)
    {
        // Only the start date is used. A start given as a year alone becomes the first of January
        // at midnight, with an unspecified kind.
        var start = expression?.StartDate;

        if (start is null)
        {
            return null;
        }

        return new DateTime(start.Year, start.Month ?? 1, start.Day ?? 1, start.Hour ?? 0, start.Minute ?? 0,
            start.Second ?? 0, DateTimeKind.Unspecified);
    }

    private static DateSpecification? ToDateSpecification(Iso8601TemporalExpression? expression)
    {
        if (expression is null)
        {
            return null;
        }

        var start = ToDate(expression.StartDate);

        // A non-range expression uses only its start, and yields null when the start is missing.
        if (!expression.IsRange)
        {
            return start is null ? null : new DateSpecification { Date = start, IsRange = false };
        }

        var end = ToDate(expression.EndDate);

        // A range with one endpoint gets an empty date for the other.
        if (start is null && end is null)
        {
            return null;
        }

        return new DateSpecification
        {
            IsRange = true,
            DateRange =
            {
                StartDate = start ?? new Date(),
                EndDate = end ?? new Date(),
            },
        };
    }

    private static Date? ToDate(PartialDateTime? partial)
    {
        if (partial is null)
        {
            return null;
        }

        var date = new Date();

        // The precision follows what is set. A day needs a month, and a time needs an hour and a
        // minute, with seconds defaulting to 0. A day without a month falls through to the year
        // only. For example, a year and month with no day give a year-month date.
        if (partial.Day is not null && partial.Month is not null)
        {
            if (partial.Hour is not null && partial.Minute is not null)
            {
                date.SetDateTime(new DateTime(partial.Year, partial.Month.Value, partial.Day.Value, partial.Hour.Value,
                    partial.Minute.Value, partial.Second ?? 0, DateTimeKind.Unspecified));
            }
            else
            {
                date.SetDate(new DateTime(partial.Year, partial.Month.Value, partial.Day.Value));
            }
        }
        else if (partial.Month is not null)
        {
            date.SetYearMonth(partial.Year, partial.Month.Value);
        }
        else
        {
            date.SetYear(partial.Year);
        }

        return date;
    }

    /// <summary>
    /// A study of a series: the study's record, its study description fields, and the structures and facts of its
    /// data files.
    /// </summary>
    private sealed record StudyPart(
        ExportRecord Record,
        DdiStudyFields Study,
        List<StructuralRecord> DataFiles,
        List<DataFileFacts> Files);
}
