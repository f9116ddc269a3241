/*
 * Converts an in-memory DDI model (instances, groups, study units, resource packages and the
 * schemes inside them) into DDI XML built with System.Xml. The static EnsureCompliance methods run
 * first on the model: they fill required parts with placeholders and clear values that fail the
 * validation rules, and they change the objects in place. Serialize then builds an XmlDocument
 * through the Get...Type methods. Each one creates its element in the passed document, adds
 * identification through AddVersionInformation and appends its children, while
 * UseConciseBoundedDescription decides whether a child is nested in full or written as a
 * reference. Extra data with no DDI element is gathered into a caller-owned Collection<Note>, and
 * the owning element writes it as r:Note elements. Other public methods rework finished XML
 * through the prefixes in NsManager: they default agencies and versions, swap Guids for source
 * ids, wrap references in scheme references, or write fragment and pretty-printed files.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Xml;
using System.Xml.Schema;
using Ixvoria.Renbetra.Model.Validation;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Globalization;
using System.Threading.Channels;
using Serilog;
using Newtonsoft.Json;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Repository;
using System.Xml.Serialization;
 
namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{

/// <summary>
/// Serializes DDI items to XML and ensures that they meet the requirements of the DDI specification. 
/// </summary>
public partial class DDIWorkflowSerializer : DDIWorkflowBase
{
    /// <summary>
    /// Sets the default agency and version for versionable, maintainable, and reference elements. 
    /// </summary>
    /// <param name="doc">The DDI document.</param>
    /// <param name="agency">The default agency to use.</param>
    /// <param name="version">The default version to use.</param>
    public void DefaultAgencyAndVersion(XmlDocument doc, string agency, string version = "1.0.0")
    {
        // These four counters are only ever incremented inside the loops below; the method returns
        // nothing.
        int versionsSet = 0;
        int agenciesSet = 0;
        int refAgenciesSet = 0;
        int refVersionsSet = 0;

        // The XPath matches every element that carries an isVersionable attribute, whatever its
        // value. A missing version attribute is added, and one that is already there is left
        // alone.
        foreach (XmlNode node in doc.SelectNodes("//*[@isVersionable]", NsManager)!)
        {
            if (node.Attributes!["version"] == null)
            {
                // The attribute is created with no namespace, so it serializes as a plain version
                // attribute next to the marker attribute.
                var attr = doc.CreateAttribute("version");
                attr.Value = version;
                node.Attributes.Append(attr);
                versionsSet++;
            }
        }

        // Maintainable elements must carry both version and agency. Each one is checked and added
        // on its own, so an element that already has a version but no agency gets only the agency.
        foreach (XmlNode node in doc.SelectNodes("//*[@isMaintainable]", NsManager)!)
        {
            if (node.Attributes!["version"] == null)
            {
                var attr = doc.CreateAttribute("version");
                attr.Value = version;
                node.Attributes.Append(attr);
                versionsSet++;
            }

            // The agency parameter has no default, so every maintainable that lacks an agency gets
            // the caller's value.
            if (node.Attributes!["agency"] == null)
            {
                var attr = doc.CreateAttribute("agency");
                attr.Value = agency;
                node.Attributes.Append(attr);
                agenciesSet++;
            }
        }

        // Selects the r:ID child of each reference element. Reference children are expected in the
        // order ID, IdentifyingAgency, Version, which GetReferenceType also writes, and the
        // inserts below keep that order.
        foreach (XmlNode node in doc.SelectNodes("//*[@isReference]/r:ID", NsManager)!)
        {
            // The parent is the reference element itself. Both missing siblings are added there,
            // not beside the r:ID node.
            var parent = node.ParentNode;
            // If the reference already names an agency, anything inserted later goes after it.
            // Otherwise it goes after the r:ID node.
            var insertAfter = parent!["IdentifyingAgency", NamespaceReusable] ?? node;

            // A reference made by GetReferenceType with an empty agency id has no
            // IdentifyingAgency, so this supplies the default agency text.
            if (parent!["IdentifyingAgency", NamespaceReusable] == null)
            {
                var elem = doc.CreateElement("IdentifyingAgency", NamespaceReusable);
                var txt = doc.CreateTextNode(agency);
                elem.AppendChild(txt);
                parent.InsertAfter(elem, insertAfter);
                // Advancing insertAfter keeps Version after a newly added IdentifyingAgency; when
                // the agency element already exists, Version goes right after it.
                insertAfter = elem;
                refAgenciesSet++;
            }

            // A reference with no Version child gets the default version text, such as "1.0.0",
            // placed after the agency element.
            if (parent["Version", NamespaceReusable] == null)
            {
                var elem = doc.CreateElement("Version", NamespaceReusable);
                var txt = doc.CreateTextNode(version);
                elem.AppendChild(txt);
                parent.InsertAfter(elem, insertAfter);
                refVersionsSet++;
            }
        }
    }

    /// <summary>
    /// Replaces guid identifiers in the document with the source identifiers. 
    /// </summary>
    /// <param name="doc">The DDI document.</param>
    public void ConvertToSourceIds(XmlDocument doc)
    {
        // Get all user ids that are sources. 
        XmlNodeList? sourceIds = doc.SelectNodes("//r:UserID[@type='renbetra:sourceId']", NsManager);

        // Maps each Guid id that was replaced to its source id, so references can be rewritten in
        // the second pass. If two items share a Guid, the later one wins.
        var lookup = new Dictionary<Guid, string>();

        // Create a lookup between these and their proper identifiers. 
        foreach (XmlNode sourceId in sourceIds!)
        {
            // This is the source id
            string sourceIdValue = sourceId.InnerText;

            // A UserID with no parent element, or a parent with no id attribute, cannot be linked
            // to an item and is skipped.
            if (sourceId.ParentNode != null)
            {
                XmlAttribute? id = sourceId.ParentNode.Attributes!["id"];

                if (id != null)
                {
                    string idInnerText = id.InnerText;

                    if (!string.IsNullOrEmpty(idInnerText))
                    {
                        Guid g = System.Guid.Empty;
                        // Only ids that parse as a Guid are swapped. After a call the id holds the
                        // source id, so a second call leaves that item alone unless the source id
                        // is itself a Guid.
                        if (Guid.TryParse(idInnerText, out g))
                        {
                            // The id attribute is overwritten at once, so the item's own id and
                            // every reference to it change in the same call.
                            lookup[g] = sourceIdValue;
                            id.Value = sourceIdValue;
                        }
                    }
                }
            }
        }

        // Replace references with source IDs
        foreach (XmlNode node in doc.SelectNodes("//*[@isReference]/r:ID", NsManager)!)
        {
            // A reference whose text is a Guid with no source id in the lookup keeps its Guid.
            string refId = node.InnerText;
            Guid g = System.Guid.Empty;
            if (Guid.TryParse(refId, out g) && lookup.ContainsKey(g))
            {
                XmlText txt = doc.CreateTextNode(lookup[g]);
                // RemoveAll drops all child nodes and any attributes of r:ID before the new text
                // is added, so no leftover text survives next to the source id.
                node.RemoveAll();
                node.AppendChild(txt);
            }
        }
    }

    /// <summary>
    /// Ensures that the item and all of its children are compliant according to the DDI specification and Renbetra Designer.
    /// </summary>
    /// <param name="instance"></param>
    public static void EnsureCompliance(DdiInstance instance)
    {
        // Entry point for the compliance pass. It walks study units, then top-level resource
        // packages, then groups, and finally the instance's own other materials.
        if (instance == null)
        {
            throw new ArgumentNullException("instance");
        }

        // Each study unit is fixed up and validated, and so are the resource packages nested
        // inside it.
        foreach (var study in instance.StudyUnits)
        {
            EnsureCompliance(study);
        }

        foreach (var package in instance.ResourcePackages)
        {
            EnsureCompliance(package);
        }

        foreach (var group in instance.Groups)
        {
            EnsureCompliance(group);
        }

        EnsureOtherMaterialListCompliance(instance.OtherMaterials);
    }

    /// <summary>
    /// Ensures that the item and all of its children are compliant according to the DDI specification and Renbetra Designer.
    /// </summary>
    /// <param name="studyUnit"></param>
    public static void EnsureCompliance(StudyUnit studyUnit)
    {
        // Placeholders are filled first and then property values are validated. Both steps change
        // the study unit in place.
        EnsureStudyHasRequiredItems(studyUnit);
        ValidatePropertyInformation(studyUnit);

        // The study's own packages are processed in full here, as well as being chosen as a target
        // in EnsureStudyHasRequiredItems.
        foreach (var resourcePackage in studyUnit.ResourcePackages)
        {
            EnsureCompliance(resourcePackage);
        }

        EnsureOtherMaterialListCompliance(studyUnit.OtherMaterials);
    }

    /// <summary>
    /// Ensures that the item and all of its children are compliant according to the DDI specification and Renbetra Designer.
    /// </summary>
    /// <param name="resourcePackage"></param>
    public static void EnsureCompliance(ResourcePackage resourcePackage)
    {
        // A resource package is only fixed up and validated. It has no nested packages, so the
        // recursion stops here.
        EnsureResourcePackageHasRequiredItems(resourcePackage);
        ValidatePropertyInformation(resourcePackage);
        EnsureOtherMaterialListCompliance(resourcePackage.OtherMaterials);
    }

    /// <summary>
    /// Ensures that the item and all of its children are compliant according to the DDI specification and Renbetra Designer.
    /// </summary>
    /// <param name="group"></param>
    public static void EnsureCompliance(Group group)
    {
        // Mirrors the study-unit path: required items, then validation, then each resource package
        // the group holds, then the group's other materials.
        EnsureGroupHasRequiredItems(group);
        ValidatePropertyInformation(group);

        foreach (var package in group.ResourcePackages)
        {
            EnsureCompliance(package);
        }

        EnsureOtherMaterialListCompliance(group.OtherMaterials);
    }

    /// <summary>
    /// Ensures that the item and all of its children are compliant according to the DDI specification and Renbetra Designer.
    /// </summary>
    /// <param name="resourcePackage">A resource package.</param>
    private static void EnsureResourcePackageHasRequiredItems(ResourcePackage resourcePackage)
    {
        // Only this package path checks its argument. The group and study paths dereference their
        // argument at once.
        if (resourcePackage == null)
        {
            throw new ArgumentNullException(nameof(resourcePackage));
        }

        // KeysWithValues counts the languages that hold text. Zero means no language has a
        // purpose, so the placeholder is set for the current language.
        if (resourcePackage.Purpose.KeysWithValues.Count == 0)
        {
            resourcePackage.Purpose.Current = "Not specified";
        }

        EnsureCitationCompliance(resourcePackage.DublinCoreMetadata);
        EnsureOrganizationSchemeListCompliance(resourcePackage.OrganizationSchemes);
        EnsureFundingInformationListCompliance(resourcePackage.FundingInformations);
        EnsureOtherMaterialListCompliance(resourcePackage.OtherMaterials);
        // The package itself is passed as the target, so control constructs found in its data
        // collections' instruments end up in this package.
        EnsureDataCollectionListCompliance(resourcePackage.DataCollections, resourcePackage);

        // Schemes placed directly in the package are handled here. Schemes inside data collections
        // were handled in the call above.
        EnsureQuestionSchemeListCompliance(resourcePackage.QuestionSchemes);
        EnsureControlConstructSchemeListCompliance(resourcePackage.ControlConstructSchemes);



        // Record layout and physical structure schemes are padded so that each scheme has at least
        // one child when serialized.
        EnsureRecordLayoutSchemeListCompliance(resourcePackage.RecordLayoutSchemes);
        EnsurePhysicalStructureSchemeListCompliance(resourcePackage.PhysicalStructureSchemes);

        EnsurePhysicalDataProductListCompliance(resourcePackage.PhysicalProducts);

        EnsurePhysicalInstanceListCompliance(resourcePackage.PhysicalInstances);
    }

    /// <summary>
    /// Ensures that the item and all of its children are compliant according to the DDI specification and Renbetra Designer.
    /// </summary>
    /// <param name="group"></param>
    private static void EnsureGroupHasRequiredItems(Group group)
    {
        // Groups need both an abstract and a purpose. Empty ones get the placeholder text in the
        // current language.
        if (group.StudyAbstract.KeysWithValues.Count == 0)
        {
            group.StudyAbstract.Current = "Not specified";
        }

        if (group.Purpose.KeysWithValues.Count == 0)
        {
            group.Purpose.Current = "Not specified";
        }

        EnsureCitationCompliance(group.DublinCoreMetadata);

        // Use the first resource package, if it's there. 
        ResourcePackage resourcePackage = null;
        // Instruments in a group's data collections have their missing constructs moved into the
        // group's first package. With no package the reference stays null, and
        // EnsureInstrumentListCompliance then does nothing.
        if (group.ResourcePackages.Count > 0)
        {
            resourcePackage = group.ResourcePackages[0];
        }

        EnsureFundingInformationListCompliance(group.FundingSources);
        EnsureDataCollectionListCompliance(group.DataCollections, resourcePackage);

        EnsurePhysicalDataProductListCompliance(group.PhysicalProducts);

        EnsureOtherMaterialListCompliance(group.OtherMaterials);
    }

    /// <summary>
    /// Ensures that the item and all of its children are compliant according to the DDI specification and Renbetra Designer.
    /// </summary>
    /// <param name="studyUnit"></param>
    private static void EnsureStudyHasRequiredItems(StudyUnit studyUnit)
    {
        // Same placeholders as for groups: an empty abstract or purpose gets text in the current
        // language.
        if (studyUnit.StudyAbstract.KeysWithValues.Count == 0)
        {
            studyUnit.StudyAbstract.Current = "Not specified";
        }

        if (studyUnit.Purpose.KeysWithValues.Count == 0)
        {
            studyUnit.Purpose.Current = "Not specified";
        }

        EnsureCitationCompliance(studyUnit.DublinCoreMetadata);

        EnsureFundingInformationListCompliance(studyUnit.FundingSources);
        EnsureOtherMaterialListCompliance(studyUnit.OtherMaterials);

        // Use the first resource package, if it's there. 
        ResourcePackage resourcePackage = null;
        // The first package, if any, is where missing control constructs from instruments are
        // collected.
        if (studyUnit.ResourcePackages.Count > 0)
        {
            resourcePackage = studyUnit.ResourcePackages[0];
        }

        // A null package is allowed here: question and construct schemes are still fixed up and
        // only the instrument step is skipped.
        EnsureDataCollectionListCompliance(studyUnit.DataCollections, resourcePackage);

        EnsurePhysicalDataProductListCompliance(studyUnit.PhysicalProducts);

        EnsurePhysicalInstanceListCompliance(studyUnit.PhysicalInstances);
    }

    /// <summary>
    /// Ensure that all other materials have citations. 
    /// </summary>
    /// <param name="materialList">The list of other materials.</param>
    private static void EnsureOtherMaterialListCompliance(IList<OtherMaterial> materialList)
    {
        // A null list is treated as empty, so callers can pass lists that were never set.
        if (materialList == null) return;
        foreach (var material in materialList)
        {
            EnsureCitationCompliance(material.DublinCoreMetadata);
        }
    }

    private static void EnsurePhysicalStructureSchemeListCompliance(IList<PhysicalStructureScheme> list)
    {
        // Each scheme ends up with at least one PhysicalStructure, and each structure with at
        // least one GrossRecordStructure. GetPhysicalDataProductType skips schemes with no
        // structures.
        foreach (var item in list)
        {
            // Only an empty scheme gets a default structure. Existing structures are left as they
            // are and only padded in the loop below.
            if (item.PhysicalStructures.Count == 0)
            {
                var physStruct = new PhysicalStructure();
                item.PhysicalStructures.Add(physStruct);
            }

            foreach (var physStruct in item.PhysicalStructures)
            {
                // A structure with no record structures gets one default GrossRecordStructure.
                // When serialized it has a placeholder logical record reference because its
                // LogicalRecordReference is not set.
                if (physStruct.RecordStructures.Count == 0)
                {
                    var recStruct = new GrossRecordStructure();
                    physStruct.RecordStructures.Add(recStruct);
                }
            }
        }
    }

    private static void EnsureRecordLayoutSchemeListCompliance(IList<RecordLayoutScheme> list)
    {
        // Each record layout scheme gets at least one layout, and each layout gets at least one
        // data item.
        foreach (var item in list)
        {
            // The default layout is labelled and declares UTF-8, so it still writes a Description
            // and a CharacterSet element.
            if (item.RecordLayouts.Count == 0)
            {
                var recordLayout = new RecordLayout();
                recordLayout.Description.Current = "Default Item";
                recordLayout.CharacterSet = "UTF-8";
                item.RecordLayouts.Add(recordLayout);
            }

            foreach (var recordLayout in item.RecordLayouts)
            {
                // A layout with no data items gets one empty DataItem. Its variable reference is
                // later written as the empty placeholder reference.
                if (recordLayout.DataItems.Count == 0)
                {
                    var dataItem = new DataItem();
                    recordLayout.DataItems.Add(dataItem);
                }
            }
        }
    }

    private static void EnsurePhysicalDataProductListCompliance(IList<PhysicalProduct> list)
    {
        // Physical products carry their own record layout and structure schemes, which are padded
        // by the same rules as package-level schemes.
        foreach (var item in list)
        {
            EnsureRecordLayoutSchemeListCompliance(item.RecordLayoutSchemes);
            EnsurePhysicalStructureSchemeListCompliance(item.PhysicalStructureSchemes);
        }
    }

    private static void EnsurePhysicalInstanceListCompliance(IList<PhysicalInstance> piList)
    {
        foreach (var item in piList)
        {
            // A file with no URI gets a file: placeholder, so the URI element written later always
            // has a value from the model.
            foreach (var file in item.FileIdentifications)
            {
                if (file.Uri == null)
                {
                    file.Uri = new Uri("file:///NotSpecified");
                }
            }
        }
    }

    private static void EnsureControlConstructSchemeListCompliance(IList<ControlConstructScheme> ccsList)
    {
        // The gatherer walks the scheme and collects every construct it reaches, including ones
        // that are only nested. Any that the scheme does not list directly are appended, so the
        // flat list holds them all.
        foreach (var ccs in ccsList)
        {
            // The gatherer is given the scheme's agency id.
            var gatherer = new SimpleControlConstructGatherer(ccs.AgencyId);

            ccs.Accept(gatherer);

            foreach (var cc in gatherer.Constructs.ControlConstructs)
            {
                // Contains uses the list's equality for the construct type, so one construct
                // reached twice is added only once.
                if (!ccs.ControlConstructs.Contains(cc))
                {
                    ccs.ControlConstructs.Add(cc);
                }
            }
        }
    }

    /// <summary>
    /// Ensures that the instruments are all in control construct schemes and that the control construct schemes are added to the resource package.
    /// </summary>
    /// <param name="instrumentList">The list of instruments to review.</param>
    /// <param name="resourcePackage">The resource package that all control constructs must end up in.</param>
    public static void EnsureInstrumentListCompliance(IList<Instrument> instrumentList, ResourcePackage resourcePackage)
    {
        // With no target package there is nowhere to put missing constructs, so the instruments
        // are left untouched.
        if (resourcePackage == null)
        {
            return;
        }

        // Gather the control constructs in the resource package
        var currentConstructs = new List<ControlConstructScheme>(resourcePackage.ControlConstructSchemes);
        // Constructs already present include those in the package's top-level construct schemes
        // and those in every data collection's construct schemes.
        foreach (var dc in resourcePackage.DataCollections)
        {
            foreach (var ccs in dc.ControlConstructSchemes)
            {
                currentConstructs.Add(ccs);
            }
        }

        // Gather the control constructs in the instruments
        var newConstructs = new ControlConstructScheme();
        // Each instrument is walked on its own with a gatherer bound to that instrument's agency.
        foreach (var instrument in instrumentList)
        {
            var gatherer = new SimpleControlConstructGatherer(instrument.AgencyId);
            instrument.Accept(gatherer);

            foreach (var cc in gatherer.Constructs.ControlConstructs)
            {
                // A construct is added only if no existing scheme holds one with the same
                // CompositeId and the new scheme does not hold it yet. For example, an instrument
                // whose sequence is already in the package but whose question construct is not
                // adds only the question construct.
                if (currentConstructs.SelectMany(ccs => ccs.ControlConstructs, (ccs, cc) => new { ccs, cc }).Where(a => a.cc.CompositeId == cc.CompositeId).Select(a => a.cc).FirstOrDefault() == null
                    && !newConstructs.ControlConstructs.Any(n => n.CompositeId == cc.CompositeId))
                {
                    newConstructs.ControlConstructs.Add(cc);
                }
            }
        }

        // Put them in a place.
        if (newConstructs.ControlConstructs.Count > 0)
        {
            // The new scheme is added to the package only when it holds something, so a package
            // whose instruments are fully covered gains no empty scheme.
            resourcePackage.ControlConstructSchemes.Add(newConstructs);
        }
    }

    private static void EnsureQuestionSchemeListCompliance(IList<QuestionScheme> questionSchemeList)
    {
        // An empty question scheme gets one question with a text response domain, so it always has
        // at least one question when serialized.
        foreach (var item in questionSchemeList)
        {
            if (item.Questions.Count == 0)
            {
                var question = new Question();
                question.ResponseDomains.Add(new TextDomain());
                item.Questions.Add(question);
            }

            foreach (var question in item.Questions)
            {
                // External aids of each question are other materials, and they need citation
                // titles like any other material.
                EnsureOtherMaterialListCompliance(question.ExternalAids);
            }
        }
    }

    private static void EnsureFundingInformationListCompliance(IList<FundingInformation> fundingInfoList)
    {
        foreach (var item in fundingInfoList)
        {
            // A funding entry with no funder gets an Organization with an all-zero identifier.
            // GetFundingInformationType then writes a reference to that placeholder.
            if (item.Funders.Count == 0)
            {
                item.Funders.Add(new Organization() { Identifier = Guid.Empty });
            }
        }
    }

    private static void EnsureDataCollectionListCompliance(IList<DataCollection> items, ResourcePackage resourcePackage)
    {
        // For each data collection the order is question schemes, then control construct schemes,
        // then instruments. The instrument step may add a new construct scheme to the target
        // package.
        foreach (var item in items)
        {
            EnsureQuestionSchemeListCompliance(item.QuestionSchemes);
            EnsureControlConstructSchemeListCompliance(item.ControlConstructSchemes);
            EnsureInstrumentListCompliance(item.Instruments, resourcePackage);

            foreach (var collEvent in item.CollectionEvents)
            {
                // A collection event with no date, or an empty one, gets today's UTC date as a
                // single date, not a range.
                if (collEvent.DataCollectionDate == null || collEvent.DataCollectionDate.IsEmpty)
                {
                    var d = new Date();
                    d.SetDate(DateTime.UtcNow);

                    var dateSpec = new DateSpecification();
                    dateSpec.Date = d;
                    collEvent.DataCollectionDate = dateSpec;
                }
            }
        }
    }

    private static void EnsureOrganizationSchemeListCompliance(IList<OrganizationScheme> organizationSchemes)
    {
        foreach (var organizationScheme in organizationSchemes)
        {
            foreach (var organization in organizationScheme.Organizations)
            {
                // An organization with no name in the current language gets "Default".
                if (string.IsNullOrEmpty(organization.ItemName.Current))
                {
                    organization.ItemName.Current = "Default";
                }
            }
        }
    }

    private static void EnsureCitationCompliance(DublinCore citation)
    {
        // A missing citation is skipped. A present one with no title in any language gets "Not
        // Specified" in the current language.
        if (citation != null)
        {
            if (citation.Title.KeysWithValues.Count == 0)
            {
                citation.Title.Current = "Not Specified";
            }
        }
    }

    private static void ValidatePropertyInformation(Group group)
    {
        // Group validation covers spatial coverage, question time spans and the response domains
        // of both variables and questions.
        if (group == null)
        {
            throw new ArgumentNullException(nameof(group));
        }

        // Ensure that coverage properties are valid
        ValidateSpatialCoverage(group.Coverage.SpatialCoverage);

        // Ensure that questions have valid time spans
        foreach (var dataCollection in group.DataCollections)
        {
            ValidateTimeSpansInQuestionSchemeList(dataCollection.QuestionSchemes);
        }

        // Ensure that the properties of response domains are valid 
        foreach (var lp in group.LogicalProducts)
        {
            ValidateResponseDomainsInVariableSchemeList(lp.VariableSchemes);
        }
        foreach (var dataCollection in group.DataCollections)
        {
            // Code domains with no code list are removed from questions after the time-span pass
            // has validated every domain.
            ValidateResponseDomainInQuestionSchemeList(dataCollection.QuestionSchemes);
        }
    }

    /// <summary>
    /// Ensures that invalid values are not specified for properties in the item and its descendents.
    /// </summary>
    /// <param name="studyUnit"></param>
    private static void ValidatePropertyInformation(StudyUnit studyUnit)
    {
        // Same checks as for a group. The study's spatial coverage is dereferenced directly, so
        // Coverage and SpatialCoverage must not be null.
        if (studyUnit == null)
        {
            throw new ArgumentNullException(nameof(studyUnit));
        }

        // Ensure that coverage properties are valid
        ValidateSpatialCoverage(studyUnit.Coverage.SpatialCoverage);

        // Ensure that questions have valid time spans
        foreach (var dataCollection in studyUnit.DataCollections)
        {
            ValidateTimeSpansInQuestionSchemeList(dataCollection.QuestionSchemes);
        }

        // Ensure that the properties of response domains are valid 
        foreach (var lp in studyUnit.LogicalProducts)
        {
            ValidateResponseDomainsInVariableSchemeList(lp.VariableSchemes);
        }
        foreach (var dataCollection in studyUnit.DataCollections)
        {
            ValidateResponseDomainInQuestionSchemeList(dataCollection.QuestionSchemes);
        }
    }

    /// <summary>
    /// Ensures that invalid values are not specified for properties in the item and its descendents.
    /// </summary>
    /// <param name="resourcePackage"></param>
    private static void ValidatePropertyInformation(ResourcePackage resourcePackage)
    {
        // Resource packages have no coverage to check. They hold question and variable schemes
        // both directly and through data collections and logical products.
        if (resourcePackage == null)
        {
            throw new ArgumentNullException(nameof(resourcePackage));
        }

        // Ensure that questions have valid time spans
        ValidateTimeSpansInQuestionSchemeList(resourcePackage.QuestionSchemes);
        foreach (var collection in resourcePackage.DataCollections)
        {
            ValidateTimeSpansInQuestionSchemeList(collection.QuestionSchemes);
            ValidateResponseDomainInQuestionSchemeList(collection.QuestionSchemes);
        }
        // Package-level question schemes are pruned last, after their time spans and domain
        // properties have been validated.
        ValidateResponseDomainInQuestionSchemeList(resourcePackage.QuestionSchemes);

        // Ensure that the properties of response domains are valid 
        ValidateResponseDomainsInVariableSchemeList(resourcePackage.VariableSchemes);
        foreach (var lp in resourcePackage.LogicalProducts)
        {
            ValidateResponseDomainsInVariableSchemeList(lp.VariableSchemes);
        }
    }

    private static void ValidateResponseDomainsInVariableSchemeList(IList<VariableScheme> variableSchemeList)
    {
        foreach (var vs in variableSchemeList)
        {
            foreach (var vrb in vs.Variables)
            {
                // A code representation with no code list is dropped from the variable.
                if (vrb.CodeRepresentation is not null && vrb.CodeRepresentation.Codes is null)
                {
                    vrb.CodeRepresentation = null;
                }
                // Whatever representation the variable has after that step is validated, so
                // properties that fail the numeric rule are cleared.
                if (vrb.ActiveRepresentation != null)
                {
                    ValidateResponseDomainPropertyInformation(vrb.ActiveRepresentation);
                }
            }
        }
    }

    private static void ValidateResponseDomainInQuestionSchemeList(IList<QuestionScheme> questionSchemeList)
    {
        // toDel is created once per call and never cleared, so every question's removal pass works
        // through all code domains collected so far, including those from earlier questions.
        // Remove on a domain that is not in a question's list does nothing.
        var toDel = new List<ResponseDomain>();
        foreach (var qs in questionSchemeList)
        {
            foreach (var q in qs.Questions)
            {
                foreach (var rd in q.ResponseDomains)
                {
                    // A CodeDomain with no code list cannot be written as a CodeDomain reference,
                    // so it is marked for removal.
                    if (rd is CodeDomain cd && cd.Codes is null)
                    {
                        toDel.Add(cd);
                    }
                }
                // Removal runs after the foreach over ResponseDomains ends, because changing a
                // collection during foreach would break its enumerator.
                for (int i = 0; i < toDel.Count(); i++)
                {
                    ResponseDomain td = toDel[i];
                    q.ResponseDomains.Remove(td);
                }
            }
        }
    }

    private static void ValidateTimeSpansInQuestionSchemeList(IList<QuestionScheme> questionSchemes)
    {
        // One rule instance is reused for every question in the list.
        var v = new TimeSpanValidationRule();

        foreach (var qs in questionSchemes)
        {
            foreach (var q in qs.Questions)
            {
                // An estimated time that fails the rule is reset to a zero TimeSpan.
                // GetQuestionItemType writes no estimated-time note when the time is zero.
                var result = v.Validate(q.EstimatedTime);
                if (!result.IsValid)
                {
                    q.EstimatedTime = new TimeSpan();
                }

                // Every response domain is passed on, and a null domain in the list makes the next
                // call throw ArgumentNullException.
                foreach (var rd in q.ResponseDomains)
                {
                    ValidateResponseDomainPropertyInformation(rd);
                }
            }
        }
    }

    private static void ValidateSpatialCoverage(SpatialCoverage spatialCoverage)
    {
        var latitudeValidation = new LatitudeValidationRule();
        var longitudeValidation = new LongitudeValidationRule();

        // Each edge of the bounding box is checked on its own and reset to 0.0 when invalid. A box
        // with a latitude of 95 and a valid longitude keeps the longitude and gets 0.0 for the
        // latitude.
        if (spatialCoverage.BoundingBox != null)
        {
            var orValues = latitudeValidation.Validate(spatialCoverage.BoundingBox.NorthLatitude);
            if (!orValues.IsValid)
            {
                spatialCoverage.BoundingBox.NorthLatitude = 0.0;
            }

            var soValues = latitudeValidation.Validate(spatialCoverage.BoundingBox.SouthLatitude);
            if (!soValues.IsValid)
            {
                spatialCoverage.BoundingBox.SouthLatitude = 0.0;
            }

            var owValues = longitudeValidation.Validate(spatialCoverage.BoundingBox.WestLongitude);
            if (!owValues.IsValid)
            {
                spatialCoverage.BoundingBox.WestLongitude = 0.0;
            }

            var oeValues = longitudeValidation.Validate(spatialCoverage.BoundingBox.EastLongitude);
            if (!oeValues.IsValid)
            {
                spatialCoverage.BoundingBox.EastLongitude = 0.0;
            }
        }
    }

    private static void ValidateResponseDomainPropertyInformation(ResponseDomain responseDomain)
    {
        if (responseDomain == null)
        {
            throw new ArgumentNullException(nameof(responseDomain));
        }

        var nv = new NumericValidationRule();

        // Only TextDomain and NumericDomain have checked properties. Code and date-time domains
        // pass through unchanged.
        var textdomain = responseDomain as TextDomain;
        if (textdomain != null)
        {
            // Minimum and maximum lengths that the numeric rule rejects are cleared to null, so
            // the matching attributes are not written later.
            var minLengthResult = nv.Validate(textdomain.MinLength);
            if (!minLengthResult.IsValid)
            {
                textdomain.MinLength = null;
            }

            var maxLengthResult = nv.Validate(textdomain.MaxLength);
            if (!maxLengthResult.IsValid)
            {
                textdomain.MaxLength = null;
            }
        }

        var numericDomain = responseDomain as NumericDomain;
        if (numericDomain != null)
        {
            // Each numeric property is validated on its own and cleared to null when rejected.
            // Nulls are then left out of the XML by GetRepresentationType.
            var lowResult = nv.Validate(numericDomain.Low);
            if (!lowResult.IsValid)
            {
                numericDomain.Low = null;
            }

            var highResult = nv.Validate(numericDomain.High);
            if (!highResult.IsValid)
            {
                numericDomain.High = null;
            }

            var scaleResult = nv.Validate(numericDomain.Scale);
            if (!scaleResult.IsValid)
            {
                numericDomain.Scale = null;
            }

            var lowRangeResult = nv.Validate(numericDomain.Low);
            if (!lowRangeResult.IsValid)
            {
                numericDomain.Low = null;
            }

            var highRangeResult = nv.Validate(numericDomain.High);
            if (!highRangeResult.IsValid)
            {
                numericDomain.High = null;
            }

            var intervalResult = nv.Validate(numericDomain.Interval);
            if (!intervalResult.IsValid)
            {
                numericDomain.Interval = null;
            }

            var decimalPositionsResult = nv.Validate(numericDomain.DecimalPositions);
            if (!decimalPositionsResult.IsValid)
            {
                numericDomain.DecimalPositions = null;
            }
        }
    }

    /// <summary>
    /// Converts a DDI instance to XML form.
    /// </summary>
    /// <param name="instance">The DDI instance to serialize.</param>
    /// <returns>An XmlDocument.</returns>
    public XmlDocument Serialize(DdiInstance instance)
    {
        if (instance == null)
        {
            throw new ArgumentNullException("project");
        }

        // The document starts with an XML declaration only, and the instance element becomes its
        // root.
        XmlDocument doc = GetXmlDocument();

        doc.AppendChild(GetDdiInstanceType(instance, doc));
        // xmlns declarations for every prefix used anywhere in the tree are put on the root
        // element, after all elements have been created.
        AddUsedNamespaces(doc.DocumentElement);

        return doc;
    }

    public void SerializeFragments(string fileName, IVersionable item)
    {
        // Fragments are written in indented form with "\n" line endings, like SaveXml writes.
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.NewLineChars = "\n";

        // The visitor walks the item and collects the items to write as fragments.
        var ig = new ItemGathererVisitor();
        item.Accept(ig);

        // For getting fragments
        var xdoc = new XmlDocument();

        // XmlWriter.Create creates or overwrites the file, and it is flushed and closed when the
        // using block ends.
        using (XmlWriter writer = XmlWriter.Create(fileName, settings))
        {
            // Start the document
            writer.WriteStartDocument();
            // The root is ddi:FragmentInstance in the instance namespace.
            writer.WriteStartElement("ddi", "FragmentInstance", NamespaceInstance);

            // Write the item that the fragments refer to.
            GetReferenceType("ddi", "TopLevelReference", item.CompositeId, xdoc).WriteTo(writer);

            // Actually write the fragments
            foreach (var a in ig.FoundItems)
            {
                // Each found item builds its own fragment element through this serializer, using
                // xdoc only to create nodes. The nodes are written to the stream and never
                // attached to xdoc.
                a.GetDdiFragmentRepresentation(this, xdoc).WriteTo(writer);
            }

            // End the document
            writer.WriteEndElement();
            // WriteEndDocument closes any elements still open before the writer is disposed.
            writer.WriteEndDocument();
        }
    }

    private XmlDocument GetXmlDocument()
    {
        XmlDocument xdoc = new XmlDocument();
        // The declaration says version 1.0, UTF-8 encoding and standalone "no".
        XmlDeclaration decl = xdoc.CreateXmlDeclaration("1.0", "UTF-8", "no");
        xdoc.AppendChild(decl);
        return xdoc;
    }

    /// <summary>
    /// Generates an XmlElement representing the main DDI Instance.
    /// </summary>
    /// <param name="doc">The XmlDocument to use when creating the element, attributes, and text nodes.</param>
    /// <param name="ddiInstance">The DdiInstance to serialize.</param>
    /// <returns></returns>
    public XmlElement GetDdiInstanceType(DdiInstance ddiInstance, XmlDocument doc)
    {
        // The instance element is maintainable, so it carries id, version, versionDate and agency
        // attributes.
        XmlElement instanceEl = doc.CreateElement("ddi", "DDIInstance", NsManager.LookupNamespace("ddi")!);
        AddVersionInformation(instanceEl, ddiInstance, DdiSeparatedIdentificationType.Maintainable);
        // Adds the instance element to the document as its child.
        doc.AppendChild(instanceEl);

        // The citation is written first, before any groups, packages or study units.
        if (ddiInstance.DublinCoreMetadata != null)
        {
            XmlElement dcEl = GetCitationType(ddiInstance.DublinCoreMetadata, doc);
            instanceEl.AppendChild(dcEl);
        }

        // The children follow the order groups, resource packages, study units, other materials,
        // then notes for custom fields.
        foreach (Group group in ddiInstance.Groups)
        {
            // Do we want a concise bounded description? For Groups, it's a reference. 
            if (UseConciseBoundedDescription)
            {
                // In concise mode a group is written as a renbetra reference holding only id,
                // agency and version.
                instanceEl.AppendChild(GetReferenceType("renbetra", "GroupReference", group, doc));
            }
            else
            {
                instanceEl.AppendChild(GetGroupType(group, doc));
            }
        }

        foreach (ResourcePackage resourcePackage in ddiInstance.ResourcePackages)
        {
            if (UseConciseBoundedDescription)
            {
                instanceEl.AppendChild(GetReferenceType("renbetra", "ResourcePackageReference", resourcePackage, doc));
            }
            else
            {
                instanceEl.AppendChild(GetResourcePackageType(resourcePackage, doc));
            }
        }


        foreach (StudyUnit studyUnit in ddiInstance.StudyUnits)
        {
            if (UseConciseBoundedDescription)
            {
                instanceEl.AppendChild(GetReferenceType("renbetra", "StudyUnitReference", studyUnit, doc));
            }
            else
            {
                instanceEl.AppendChild(GetStudyUnitType(studyUnit, doc));
            }
        }

        // Top-level other materials use the r namespace, not the default d prefix.
        foreach (OtherMaterial om in ddiInstance.OtherMaterials)
        {
            XmlElement otherMaterialEl = GetOtherMaterialType(om, doc, "OtherMaterial", "r");
            instanceEl.AppendChild(otherMaterialEl);
        }

        // Ensure that boundary objects contain all custom fields as they are refered to.
        var customFields = new Collection<Ixvoria.Renbetra.Model.Utility.Note>();
        // Custom fields and user attributes of the instance become notes that are appended after
        // all the content.
        AddCustomFields(ddiInstance, customFields, doc);

        foreach (var cf in customFields)
        {
            instanceEl.AppendChild(GetNoteType(cf, doc));
        }

        return instanceEl;
    }

    public XmlElement GetOtherMaterialType(OtherMaterial other, XmlDocument doc, string elementName = "OtherMaterial", string prefix = "d")
    {
        // The prefix picks both the element's prefix and its namespace, so NsManager must know the
        // prefix.
        XmlElement otherMaterialEl = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix)!);

        XmlAttribute idAtt = doc.CreateAttribute("id");
        // The id attribute is the material's Guid in its default string form.
        idAtt.Value = other.Identifier.ToString();
        otherMaterialEl.Attributes.Append(idAtt);

        XmlAttribute typeAtt = doc.CreateAttribute("type");
        // With no material type the attribute value is null, which leaves the attribute value
        // empty.
        typeAtt.Value = other.MaterialType?.Value;
        otherMaterialEl.Attributes.Append(typeAtt);

        // The citation is always written, so DublinCoreMetadata must not be null here.
        otherMaterialEl.AppendChild(GetCitationType(other.DublinCoreMetadata, doc));

        if (other.UrlReference != null)
        {
            // Optional URL, URN and MIME type elements follow in that order and are written only
            // when set.
            otherMaterialEl.AppendChild(GetSimpleElement("r", "ExternalURLReference", other.UrlReference.ToString(), doc));
        }

        if (other.UrnReference != null)
        {
            otherMaterialEl.AppendChild(GetSimpleElement("r", "ExternalURNReference", other.UrnReference.ToString(), doc));
        }

        if (other.MimeType != null)
        {
            otherMaterialEl.AppendChild(GetSimpleElement("r", "MIMEType", other.MimeType, doc));
        }

        return otherMaterialEl;
    }

    /// <summary>
    /// Adds a ddi:Scheme element around identifiable objects in coded structures if the object has a scheme identifier. 
    /// </summary>
    /// <param name="fileName">The name of a file.</param>
    public void PostProcessReferences(string fileName)
    {
        // Anything that fails validation is left untouched on disk and the method returns without
        // saving.
        var validator = new DdiValidator(fileName, DdiFileFormat.Unknown);
        if (!validator.Validate())
        {
            return;
        }

        var doc = validator.ValidatedXml;

        // The XPath starts with //, so it searches the whole document for elements carrying an
        // isReference attribute.
        var refs = doc.DocumentElement!.SelectNodes("//*[@isReference]", NsManager);

        foreach (XmlNode referenceNode in refs)
        {
            // References whose qualified name contains "p:LogicalProductReference" are left
            // unchanged.
            if (!referenceNode.Name.Contains("p:LogicalProductReference"))
            {
                var id = referenceNode.SelectSingleNode("r:ID", NsManager);

                if (id != null)
                {
                    var refId = id.InnerText;

                    // Finds the first element whose id attribute equals the reference's r:ID text.
                    // A reference to an item not in the file is skipped.
                    var node = doc.DocumentElement.SelectSingleNode(string.Format("//*[@id=\"{0}\"]", refId), NsManager);
                    if (node != null)
                    {
                        var parentNode = node.ParentNode;

                        if (parentNode != null)
                        {
                            // Only items whose parent element's name contains "Scheme" get a
                            // wrapper reference, for example an item inside a CodeScheme.
                            if (parentNode.Name.Contains("Scheme"))
                            {
                                // Attributes are read with the indexer and dereferenced directly,
                                // so a parent whose name contains "Scheme" must carry agency, id
                                // and version attributes. The id is written as it stands, so a
                                // source id that is not a Guid is kept.
                                var agency = parentNode.Attributes!["agency"].Value;
                                // A scheme whose version attribute cannot be parsed makes
                                // ParseVersionString decide the outcome. The value is not checked
                                // here.
                                var schemeId = parentNode.Attributes!["id"].Value;
                                var schemeVersion = DDIWorkflowDeserializer.ParseVersionString(parentNode.Attributes!["version"].Value);

                                // The reference is built with an empty Guid and no late binding,
                                // and its r:ID text is then replaced with the scheme's real id
                                // string.
                                var schemeReference = GetReferenceType("r", "Scheme", Guid.Empty, schemeVersion, agency, doc, false);
                                schemeReference["ID", NamespaceReusable]!.InnerText = schemeId;
                                // The r:Scheme element is placed before r:ID, so it becomes the
                                // first child of the reference.
                                referenceNode.InsertBefore(schemeReference, id);
                            }
                        }
                    }
                }
            }
        }

        // Overwrites the input file with the changed document.
        SaveXml(fileName, doc);
    }

    /// <summary>
    /// Prettyprints an XmlDocument to file.
    /// </summary>
    /// <param name="fileName">The name of the file to write to.</param>
    /// <param name="doc">The XmlDocument to write.</param>
    public static void SaveXml(string fileName, XmlDocument doc)
    {
        // Indented output with "\n" line endings, matching SerializeFragments.
        var xws = new XmlWriterSettings();
        xws.Indent = true;
        xws.NewLineChars = "\n";

        using (XmlWriter xw = XmlWriter.Create(fileName, xws))
        {
            // doc.Save writes the XML declaration that is in the document, if any, through the
            // configured writer.
            doc.Save(xw);
            xw.Flush();
        }
    }

    public void AddNamespace(XmlNode element, string prefix)
    {
        // A null element is ignored. Otherwise the prefix must be known to NsManager, or the
        // dictionary lookup throws KeyNotFoundException.
        if (element == null) return;
        XmlDocument doc = element.OwnerDocument;

        // CreateAttribute("xmlns:" + prefix) yields a namespace declaration attribute, for example
        // xmlns:r.
        XmlAttribute xmlns = doc.CreateAttribute("xmlns:" + prefix);
        var namespaces = NsManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);

        xmlns.Value = namespaces[prefix];
        element.Attributes.Append(xmlns);
    }
}
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowSerializer : DDIWorkflowBase
    {
        #region Serialization

        /// <summary>
        /// Add namespace declarations to the current element for all used namespaces.
        /// </summary>
        /// <param name="element">An element to which to add namespaces.</param>
        public void AddUsedNamespaces(XmlNode element)
        {
            // A null element is ignored, so Serialize does not fail on a document that has no
            // root.
            if (element == null)
            {
                return;
            }

            XmlDocument doc = element.OwnerDocument;

            //Initialize the collection of prefixes used.
            Collection<string> prefixes = new Collection<string>();
            // Fills prefixes with each distinct prefix in the subtree, in the order it is first
            // met.
            GetNamespacesInTree(element, prefixes);

            IDictionary<string, string> namespacesInScope = NsManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);

            // Each prefix found must be declared in NsManager, or the dictionary lookup throws
            // KeyNotFoundException.
            foreach (string item in prefixes)
            {
                XmlAttribute attr = doc.CreateAttribute("xmlns:" + item);
                attr.Value = namespacesInScope[item];

                element.Attributes.Append(attr);
            }
        }

        /// <summary>
        /// Recursive depth-first walk over element, attribute, text and comment nodes. Nodes with
        /// no prefix add nothing, and duplicates are kept out by the Contains check.
        /// </summary>
        public void GetNamespacesInTree(System.Xml.XmlNode node, Collection<string> prefixes)
        {
            //Start with the current node.
            if (!string.IsNullOrEmpty(node.Prefix) && !prefixes.Contains(node.Prefix))
            {
                prefixes.Add(node.Prefix);
            }

            //Check attributes.
            if (node.Attributes != null)
            {
                foreach (XmlAttribute attr in node.Attributes)
                {
                    // xml and xmlns prefixes are left out because they are either predeclared or
                    // declarations themselves.
                    if (!string.IsNullOrEmpty(attr.Prefix) &&
                        !prefixes.Contains(attr.Prefix) &&
                        attr.Prefix != "xml" &&
                        attr.Prefix != "xmlns")
                    {
                        prefixes.Add(attr.Prefix);
                    }
                }
            }

            //Recurse to child nodes.
            foreach (System.Xml.XmlNode child in node.ChildNodes)
            {
                // Each child is visited with the same shared collection, so a prefix first met
                // deep in the tree is still declared once on the root.
                GetNamespacesInTree(child, prefixes);
            }
        }

        public XmlElement GetResourcePackageType(ResourcePackage library, XmlDocument doc)
        {
            //Start with adding the required API attributes.
            XmlElement root = doc.CreateElement("g", "ResourcePackage", NsManager.LookupNamespace("g"));
            // The package element is maintainable, so it has id, version, versionDate and agency
            // attributes.
            AddVersionInformation(root, library, DdiSeparatedIdentificationType.Maintainable);

            //Serialize the citation information.
            XmlElement citeElement = GetCitationType(library.DublinCoreMetadata, doc);
            root.AppendChild(citeElement);

            //Abstracts (optional)
            AddRepeatableIdentifiedElement(root, "g", "Abstract", library.Abstract, doc);

            //Defining purpose is mandatory.
            if (library.Purpose.IsEmpty)
            {
                MultilingualString purpose = new MultilingualString();
                purpose.Current = "Unknown";
                AddRepeatableIdentifiedElement(root, "g", "Purpose", purpose, doc);
            }
            else
            {
                AddRepeatableIdentifiedElement(root, "g", "Purpose", library.Purpose, doc);
            }

            //Create our lists of types.
            Collection<XmlNode> groupTypes = new Collection<XmlNode>();
            Collection<XmlNode> nodeTypes = new Collection<XmlNode>();
            Collection<Note> structureTypes = new Collection<Note>();

            // Serialize user attributes and custom fields to Note objects
            this.AddCustomFields(library, structureTypes, doc);

            //Then add the logical DDI content. Funding
            if (library.FundingInformations.Count > 0)
            {
                foreach (FundingInformation funding in library.FundingInformations)
                {
                    XmlElement fund = this.GetFundingInformationType(funding, doc);
                    groupTypes.Add(fund);
                }
            }

            //We still can't use the dereferencing object model to write OtherMaterials, so we iterate through them here.
            foreach (OtherMaterial material in library.OtherMaterials)
            {
                groupTypes.Add(this.GetOtherMaterialType(material, doc, "OtherMaterial", "r"));
            }

            //Add our sub-versionable items.
            foreach (ConceptualComponent cc in library.ConceptualComponents)
            {
                nodeTypes.Add(this.GetConceptualComponentGroupType(cc, doc));
            }

            foreach (DataCollection dc in library.DataCollections)
            {
                nodeTypes.Add(this.GetDataCollectionGroupType(dc, doc));
            }

            foreach (LogicalProduct lp in library.LogicalProducts)
            {
                nodeTypes.Add(this.GetLogicalProductGroupType(lp, doc));
            }

            foreach (PhysicalProduct pp in library.PhysicalProducts)
            {
                nodeTypes.Add(this.GetPhysicalDataProductGroupType(pp, doc));
            }

            foreach (PhysicalInstance pi in library.PhysicalInstances)
            {
                // Physical instances and schemes are written directly under the package, either as
                // renbetra references or in full.
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "PhysicalInstanceReference", pi, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetPhysicalInstanceType(pi, doc));
                }
            }

            foreach (OrganizationScheme om in library.OrganizationSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "OrganizationSchemeReference", om, doc));
                }
                else
                {
                    // The notes collection is passed on, so custom fields of organizations become
                    // package-level notes.
                    nodeTypes.Add(this.GetOrganizationSchemeType(om, doc, structureTypes));
                }
            }

            foreach (ConceptScheme cs in library.ConceptSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "ConceptSchemeReference", cs, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetConceptSchemeType(cs, doc, structureTypes));
                }
            }

            foreach (UniverseScheme us in library.UniverseSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "UniverseSchemeReference", us, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetUniverseSchemeType(us, doc, structureTypes));
                }
            }

            foreach (InterviewerInstructionScheme ins in library.InterviewerInstructionSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "InterviewerInstructionSchemeReference", ins, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetInterviewerInstructionSchemeType(ins, doc));
                }
            }

            foreach (ControlConstructScheme cc in library.ControlConstructSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "ControlConstructSchemeReference", cc, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetControlConstructSchemeType(cc, doc, structureTypes));
                }
            }

            foreach (QuestionScheme qs in library.QuestionSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "QuestionSchemeReference", qs, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetQuestionSchemeType(qs, doc, structureTypes));
                }
            }

            foreach (CategoryScheme cs in library.CategorySchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "CategorySchemeReference", cs, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetCategorySchemeType(cs, doc));
                }
            }

            foreach (CodeList cs in library.CodeSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "CodeSchemeReference", cs, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetCodeSchemeType(cs, doc));
                }
            }

            foreach (VariableScheme vs in library.VariableSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "VariableSchemeReference", vs, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetVariableSchemeType(vs, doc, structureTypes));
                }
            }

            foreach (PhysicalStructureScheme ps in library.PhysicalStructureSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    nodeTypes.Add(this.GetReferenceType("renbetra", "PhysicalStructureSchemeReference", ps, doc));
                }
                else
                {
                    nodeTypes.Add(this.GetPhysicalStructureSchemeType(ps, doc));
                }
            }

            foreach (RecordLayoutScheme ri in library.RecordLayoutSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    // In concise mode every record layout scheme becomes a reference. In full mode
                    // schemes with no layouts are left out.
                    nodeTypes.Add(this.GetReferenceType("renbetra", "RecordLayoutSchemeReference", ri, doc));
                }
                else if (ri.RecordLayouts.Count > 0)
                {
                    nodeTypes.Add(this.GetRecordLayoutSchemeType(ri, doc));
                }
            }

            foreach (QualityStatementScheme qs in library.QualityStatementSchemes)
            {
                // Quality statement schemes are not written as elements; each becomes a note whose
                // content is the scheme's agency:guid:version identifier.
                Note qsNote = new Note(library.CompositeId, "renbetra:QualityStatementScheme", this.CreateIsoIdentifier(qs));
                structureTypes.Add(qsNote);
            }

            //Add deferred group types.
            foreach (XmlNode node in groupTypes)
            {
                root.AppendChild(node);
            }

            //Add notes.
            foreach (Note note in structureTypes)
            {
                root.AppendChild(this.GetNoteType(note, doc));
            }

            //Then add node types.
            foreach (XmlNode node in nodeTypes)
            {
                root.AppendChild(node);
            }

            return root;
        }

        /// <summary>
        /// Serialize an item's user attribute objects and custom field objects.
        /// </summary>
        /// <param name="item">The item whose user attributes and custom fields to serialize.</param>
        /// <param name="notes">The collection to add Note objects to.</param>
        /// <param name="doc">The XmlDocument to use to create new objects.</param>
        private void AddCustomFields(IVersionable item, Collection<Note> notes, XmlDocument doc)
        {
            // Serialize user attributes as notes with a type prefix of extension:UserAttribute
            // followed by the user attribute's key
            foreach (UserAttribute userAttribute in ((IHasCustomFields)item).UserAttributes.Where(x => !((CodeValue.IsNullOrWhiteSpace(x.Key) || CodeValue.IsNullOrWhiteSpace(x.Value)))))
            {
                // The note type has the key appended, so a user attribute with key "color" becomes
                // type "extension:UserAttribute:color" with the attribute's value as content.
                // Pairs whose key or value is blank are skipped by the filter above.
                notes.Add(new Note(item.CompositeId, "extension:UserAttribute:" + userAttribute.Key.Value, userAttribute.Value.Value));
            }

            // Add custom fields for the library.
            foreach (CustomField field in ((IHasCustomFields)item).CustomFields)
            {
                // The custom field element is built only to take its OuterXml. The note stores
                // that markup as text content, which escapes it in the output.
                string content = GetCustomFieldType(field, doc).OuterXml;
                notes.Add(new Note(item.CompositeId, "renbetra:CustomField", content));
            }

            // Add custom fields for OtherMaterial objects.
            foreach (OtherMaterial om in item.OtherMaterials)
            {
                // Custom fields of each other material are stored as notes on the owning item, so
                // the material's id is added to tell which material each field belongs to.
                foreach (CustomField field in om.CustomFields)
                {
                    XmlElement customField = GetCustomFieldType(field, doc);

                    // Add a reference to the OtherMaterial.
                    customField.AppendChild(GetSimpleElement(
                        "renbetra",
                        "OtherMaterialId",
                        om.Identifier.ToString(),
                        doc));

                    string content = customField.OuterXml;
                    notes.Add(new Note(item.CompositeId, "renbetra:OtherMaterialCustomField", content));
                }
            }
        }

        /// <summary>
        /// Generate a renbetra:CustomField element representing a custom field.
        /// </summary>
        /// <param name="field">The custom field to serialize.</param>
        /// <param name="doc">The XmlDocument to create new objects.</param>
        /// <returns>A renbetra:CustomField element.</returns>
        private XmlElement GetCustomFieldType(CustomField field, XmlDocument doc)
        {
            // Child order is DefinedType, Title, Description, ValueType, then whichever value
            // elements are set.
            XmlElement root = doc.CreateElement("renbetra", "CustomField", NamespaceRenbetra);

            // Serialize the defined type.
            if (field.DefinedTypeId.HasValue)
            {
                root.AppendChild(this.GetSimpleElement("renbetra", "DefinedType", field.DefinedTypeId.Value.ToString(), doc));
            }

            // Add the title
            this.AddRepeatableXmlLangElement(root, "renbetra", "Title", field.Title, doc);

            // Add the description
            this.AddRepeatableXmlLangElement(root, "renbetra", "Description", field.Description, doc);

            // Add the value type
            var valueType = System.Enum.GetName(typeof(CustomFieldType), field.ValueType);
            root.AppendChild(this.GetSimpleElement("renbetra", "ValueType", valueType, doc));
            
            // Add the value data
            if (field.StringValue != null)
            {
                root.AppendChild(this.GetSimpleElement("renbetra", "StringValue", field.StringValue, doc));
            }
            
            // Multilingual values are written once per language with text, using xml:lang
            // attributes.
            if (field.MultilingualStringValue.HasValue)
            {
                this.AddRepeatableXmlLangElement(root, "renbetra", "MultilingualStringValue", field.MultilingualStringValue, doc);
            }

            // URI.
            if (field.UriValue != null)
            {
                root.AppendChild(this.GetSimpleElement("renbetra", "UriValue", field.UriValue.ToString(), doc));
            }
            
            // References
            if (field.RelatedItemIdValue != null)
            {
                root.AppendChild(this.GetSimpleElement("renbetra", "RelatedItemId", field.RelatedItemIdValue.ToString(), doc));
            }

            // An all-zero relationship target type counts as unset and writes no element.
            if (field.RelationshipTargetType != Guid.Empty)
            {
                root.AppendChild(this.GetSimpleElement("renbetra", "RelationshipTargetType", field.RelationshipTargetType.ToString(), doc));
            }

            if (field.ControlledVocabularyId != null)
            {
                root.AppendChild(this.GetSimpleElement("renbetra", "ControlledVocabularyId", field.ControlledVocabularyId.ToString(), doc));
            }

            return root;
        }

        /// <summary>
        /// Create an r:Note element.
        /// </summary>
        /// <param name="triple">The Note represented as a triple.</param>
        /// <param name="doc">A valid XmlDocument to use to create new elements.</param>
        /// <returns>An r:Note XmlElement.</returns>
        public XmlElement GetNoteType(Note triple, XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("r", "Note", this.NamespaceReusable);

            XmlAttribute idAttribute = doc.CreateAttribute("id");
            // Every note gets the same all-zero id. Notes are told apart by their relationship and
            // content, not by id.
            idAttribute.Value = Guid.Empty.ToString();
            root.Attributes.Append(idAttribute);

            XmlAttribute typeAttribute = doc.CreateAttribute("type");
            typeAttribute.Value = "System";
            root.Attributes.Append(typeAttribute);

            // The relationship holds a reference to the annotated item and the note type, and the
            // value goes in r:Content.
            root.AppendChild(this.GetNoteRelationshipType(triple, doc));

            root.AppendChild(this.GetSimpleElement("r", "Content", triple.Value, doc));

            return root;
        }

        public XmlElement GetUserIDType(string userID, string idType, XmlDocument doc)
        {
            // The type attribute names the identifier scheme, such as "11179-IRDI" for identifiers
            // built by AddVersionInformation.
            XmlElement root = doc.CreateElement("r", "UserID", this.NamespaceReusable);

            XmlAttribute typeAttribute = doc.CreateAttribute("type");
            typeAttribute.Value = idType;
            root.Attributes.Append(typeAttribute);

            XmlText content = doc.CreateTextNode(userID);
            root.AppendChild(content);

            return root;
        }

        private XmlElement GetNoteRelationshipType(Note triple, XmlDocument doc)
        {
            XmlElement relationship = doc.CreateElement("r", "Relationship", this.NamespaceReusable);
            // Item1 is the identifier of the item the note is attached to. Item3 becomes the
            // relationship description, which carries the note type string such as
            // "renbetra:CustomField".
            relationship.AppendChild(this.GetReferenceType("r", "RelatedToReference", triple.Item1, doc));
            relationship.AppendChild(this.GetSimpleElement("r", "RelationshipDescription", triple.Item3, doc));
            return relationship;
        }

        private XmlElement GetSeriesStatement(SeriesStatement ss, XmlDocument doc)
        {
            XmlElement root = doc.CreateElement("r", "SeriesStatement", this.NamespaceReusable);

            // The repository location comes before the name.
            if (ss.SeriesRepositoryLocation != null)
            {
                root.AppendChild(this.GetSimpleElement("r", "SeriesRepositoryLocation", ss.SeriesRepositoryLocation.ToString(), doc));
            }

            // An empty series name is set to "Unknown" on the model itself, so the placeholder
            // stays on the series statement afterwards.
            if (ss.SeriesName.IsEmpty)
            {
                ss.SeriesName.Current = "Unknown";
            }

            this.AddRepeatableXmlLangElement(root, "r", "SeriesName", ss.SeriesName, doc);

            foreach (CodeValue item in ss.Abbreviations)
            {
                // Each abbreviation is cast to string through CodeValue's conversion.
                string abbr = (string)item;
                root.AppendChild(this.GetSimpleElement("r", "Abbreviation", abbr, doc));
            }

            this.AddRepeatableXmlLangElement(root, "r", "SeriesDescription", ss.Description, doc);

            return root;
        }

        public XmlElement GetGroupType(Group group, XmlDocument doc)
        {
            if (group == null)
            {
                // A null group raises InvalidOperationException, not ArgumentNullException.
                throw new InvalidOperationException("The group design of a project may never be null");
            }
         
            //Build up the basic information.
            XmlElement groupElement = doc.CreateElement("g", "Group", this.NamespaceGroup);
            
            // Groups are maintainable: id, version, versionDate and agency attributes.
            AddVersionInformation(groupElement, group, DdiSeparatedIdentificationType.Maintainable);
            
            XmlAttribute attr = doc.CreateAttribute("time");
            // Each relationship enum becomes a letter followed by its integer value. A
            // TimeRelationship whose value is 2 is written as "T2", and the same pattern gives I,
            // P, G, D and L for the other attributes.
            attr.Value = "T" + ((int)group.TimeRelationship).ToString();
            groupElement.Attributes.Append(attr);

            attr = doc.CreateAttribute("instrument");
            attr.Value = "I" + ((int)group.InstrumentRelationship).ToString();
            groupElement.Attributes.Append(attr);

            attr = doc.CreateAttribute("panel");
            attr.Value = "P" + ((int)group.PanelRelationship).ToString();
            groupElement.Attributes.Append(attr);

            attr = doc.CreateAttribute("geography");
            attr.Value = "G" + ((int)group.GeographyRelationship).ToString();
            groupElement.Attributes.Append(attr);

            attr = doc.CreateAttribute("dataSet");
            attr.Value = "D" + ((int)group.DataSetRelationship).ToString();
            groupElement.Attributes.Append(attr);

            attr = doc.CreateAttribute("language");
            attr.Value = "L" + ((int)group.LanguageRelationship).ToString();
            groupElement.Attributes.Append(attr);
            
            // Filled below with notes for required packages, quality statements, related group
            // types and custom fields.
            Collection<Note> extraAnnotations;

            //Serialize Dublin Core, if available.
            if (group.DublinCoreMetadata != null)
            {
                XmlElement dublinCore = this.GetCitationType(group.DublinCoreMetadata, doc);
                groupElement.AppendChild(dublinCore);
            }

            //DataAbstract (optional)
            this.AddRepeatableIdentifiedElement(groupElement, "g", "Abstract", group.StudyAbstract, doc);

            //Defining purpose is mandatory.
            if (group.Purpose.IsEmpty)
            {
                MultilingualString purpose = new MultilingualString();
                purpose.Current = "Unknown";
                this.AddRepeatableIdentifiedElement(groupElement, "g", "Purpose", purpose, doc);
            }
            else
            {
                this.AddRepeatableIdentifiedElement(groupElement, "g", "Purpose", group.Purpose, doc);
            }

            //SeriesStatment (optional)
            if (group.SeriesStatement != null && group.SeriesStatement.HasValue)
            {
                groupElement.AppendChild(this.GetSeriesStatement(group.SeriesStatement, doc));
            }

            // Funding
            if (group.FundingSources.Count > 0)
            {
                foreach (FundingInformation fundingInfo in group.FundingSources)
                {
                    groupElement.AppendChild(this.GetFundingInformationType(fundingInfo, doc));
                }
            }

            //Coverage.
            if (group.Coverage != null && group.Coverage.HasValue)
            {
                XmlElement coverage = this.GetCoverageType(group.Coverage, doc);
                groupElement.AppendChild(coverage);      
            }

            //Universe (which won't be serialized by the code below, because it can't resolve the external reference!)
            if (group.StudyUniverse != null)
            {
                XmlElement universeElement = this.GetReferenceType("r", "UniverseReference", group.StudyUniverse, doc);
                groupElement.AppendChild(universeElement);
            }

            //Until we fix the dereferencing model, serialize other materials the old way.
            foreach (OtherMaterial material in group.OtherMaterials)
            {
                XmlElement materialElement = this.GetOtherMaterialType(material, doc, "OtherMaterial", "r");
                groupElement.AppendChild(materialElement);
            }

            // Serialize Group objects to notes.
            extraAnnotations = new Collection<Note>();

            // Each resource package the group uses is recorded as a RequiredPackage note with its
            // agency:guid:version identifier.
            foreach (ResourcePackage item in group.ResourcePackages)
            {
                Note qsNote = new Note(group.CompositeId, "renbetra:RequiredPackage", this.CreateIsoIdentifier(item));
                extraAnnotations.Add(qsNote);
            }
            
            foreach (QualityStatement item in group.QualityStatements)
            {
                Note qsNote = new Note(group.CompositeId, "renbetra:QualityStatement", this.CreateIsoIdentifier(item));
                extraAnnotations.Add(qsNote);
            }

            // Serialize RelatedItemAnnotation collection to notes.
            if (group.RelatedGroupTypes.Count > 0)
            {
                // Related group types are packed into one XML string stored in a single note. Each
                // RelatedItem carries IRDI and ItemType attributes, the label and an Annotation
                // child.
                XDocument relatedTypeDoc = new XDocument();
                XElement relatedTypeRoot = new XElement("RelatedGroupTypes");
                relatedTypeDoc.Add(relatedTypeRoot);
                foreach (RelatedItemAnnotation item in group.RelatedGroupTypes)
                {
                    // Annotations with no composite id have nothing to point at and are left out.
                    if (item.CompositeId == null)
                    {
                        continue;
                    }

                    var el = new XElement(
                        "RelatedItem",
                        new XAttribute("IRDI", item.CompositeId),
                        new XAttribute("ItemType", item.ItemType));
                    // The label uses its own 3.1 XElement serialization.
                    el.Add(item.Label.ToXElement31Serialization());
                    el.Add(new XElement("Annotation", item.Annotation));
                    relatedTypeRoot.Add(el);
                }

                // XDocument.ToString writes the markup without an XML declaration, so the note
                // content starts with the RelatedGroupTypes element.
                Note qsNote = new Note(group.CompositeId, "renbetra:RelatedGroupTypes", relatedTypeDoc.ToString());
                extraAnnotations.Add(qsNote);
            }

            // Add custom fields.
            this.AddCustomFields(group, extraAnnotations, doc);

            // Serialize the collected extra annotations.
            foreach (Note extraAnnotation in extraAnnotations)
            {
                // The notes are appended after the descriptive parts and before the module
                // wrappers below.
                groupElement.AppendChild(this.GetNoteType(extraAnnotation, doc));
            }

            //Conceptual components.
            foreach (ConceptualComponent component in group.ConceptualComponents)
            {
                // Each conceptual component gets its own g:Concepts wrapper, holding either a
                // g:Reference or the full component.
                XmlElement conceptElement = doc.CreateElement("g", "Concepts", this.NamespaceGroup);
                if (this.UseConciseBoundedDescription)
                {
                    conceptElement.AppendChild(this.GetReferenceType("g", "Reference", component, doc));
                }
                else
                {
                    conceptElement.AppendChild(this.GetConceptualComponentType(component, doc));
                }
                groupElement.AppendChild(conceptElement);
            }

            //Data Collections.
            foreach (DataCollection dc in group.DataCollections)
            {
                // Data collections, logical products, physical products and study units follow the
                // same pattern: one g: wrapper per item.
                XmlElement dcElement = doc.CreateElement("g", "DataCollection", this.NamespaceGroup);

                if (this.UseConciseBoundedDescription)
                {
                    dcElement.AppendChild(this.GetReferenceType("g", "Reference", dc, doc));
                }
                else
                {
                    dcElement.AppendChild(this.GetDataCollectionType(dc, doc));
                }

                groupElement.AppendChild(dcElement);
            }

            //Logical Products
            foreach (LogicalProduct logical in group.LogicalProducts)
            {
                XmlElement logicalElement = doc.CreateElement("g", "LogicalProduct", this.NamespaceGroup);

                if (this.UseConciseBoundedDescription)
                {
                    logicalElement.AppendChild(this.GetReferenceType("g", "Reference", logical, doc));
                }
                else
                {
                    logicalElement.AppendChild(this.GetLogicalProductType(logical, doc));
                }

                groupElement.AppendChild(logicalElement);
            }

            //Physical Data Products
            foreach (PhysicalProduct physical in group.PhysicalProducts)
            {
                XmlElement physicalElement = doc.CreateElement("g", "PhysicalDataProduct", this.NamespaceGroup);

                if (this.UseConciseBoundedDescription)
                {
                    physicalElement.AppendChild(this.GetReferenceType("g", "Reference", physical, doc));
                }
                else
                {
                    physicalElement.AppendChild(this.GetPhysicalDataProductType(physical, doc));
                }

                groupElement.AppendChild(physicalElement);
            }

            //Write out our StudyUnits.
            foreach (StudyUnit series in group.StudyUnits)
            {
                // Nested study units are written in full unless concise mode is on, so a group can
                // contain whole study units.
                XmlElement seriesElement = doc.CreateElement("g", "StudyUnit", this.NamespaceGroup);

                if (this.UseConciseBoundedDescription)
                {
                    seriesElement.AppendChild(this.GetReferenceType("g", "Reference", series, doc));
                }
                else
                {
                    seriesElement.AppendChild(this.GetStudyUnitType(series, doc));
                }

                groupElement.AppendChild(seriesElement);
            }

            //We're done.
            return groupElement;
        }
        #endregion
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{

public partial class DDIWorkflowSerializer : DDIWorkflowBase
{
    /// <summary>
    /// Write XmlElement.
    /// </summary>
    /// <returns>An XmlElement represents an element node in an XML document.</returns>
    public XmlElement GetStudyUnitType(StudyUnit studyUnit, XmlDocument doc)
    {
        if (studyUnit is null)
        {
            // Null study units and null citations raise InvalidOperationException before any
            // element is created.
            throw new InvalidOperationException("The study design of a project may never be null");
        }

        if (studyUnit.DublinCoreMetadata is null)
        {
            throw new InvalidOperationException("The study design citation may never be null");
        }

        // The study unit is maintainable, so it carries id, version, versionDate and agency.
        var studyUnitType = doc.CreateElement("s", "StudyUnit", NsManager.LookupNamespace("s")!);
        AddVersionInformation(studyUnitType, studyUnit, DdiSeparatedIdentificationType.Maintainable);


        if (studyUnit.DublinCoreMetadata is not null)
        {
            var citationType = GetCitationType(studyUnit.DublinCoreMetadata, doc);
            studyUnitType.AppendChild(citationType);
        }

        AddRepeatableIdentifiedElement(studyUnitType, "s", "Abstract", studyUnit.StudyAbstract, doc);

        // A study with no universe still gets a universe reference: an empty identifier, version 0
        // and the study's own agency.
        if (studyUnit.StudyUniverse != null)
        {
            var universeReferenceType = GetReferenceType("r", "UniverseReference", studyUnit.StudyUniverse, doc);
            studyUnitType.AppendChild(universeReferenceType);
        }
        else
        {
            var universeReferenceType = GetReferenceType("r", "UniverseReference", Guid.Empty, 0, studyUnit.AgencyId, doc);
            studyUnitType.AppendChild(universeReferenceType);
        }

        if (studyUnit.SeriesStatement is not null)
        {
            studyUnitType.AppendChild(GetSeriesStatement(studyUnit.SeriesStatement, doc));
        }

        if (studyUnit.FundingSources.Count > 0)
        {
            foreach (var fundingInformation in studyUnit.FundingSources)
            {
                studyUnitType.AppendChild(GetFundingInformationType(fundingInformation, doc));
            }
        }

        // The purpose is written as it is, so an empty purpose produces no element here, unlike
        // the group and package serializers.
        AddRepeatableIdentifiedElement(studyUnitType, "s", "Purpose", studyUnit.Purpose, doc);

        if (studyUnit.Coverage is not null && studyUnit.Coverage.HasValue)
        {
            var coverageType = GetCoverageType(studyUnit.Coverage, doc);
            studyUnitType.AppendChild(coverageType);
        }



        // Analysis units with blank values are skipped. The rest are written as r:AnalysisUnit in
        // model order.
        foreach (var value in studyUnit.AnalysisUnits)
        {

            if (!CodeValue.IsNullOrWhiteSpace(value))
            {
                studyUnitType.AppendChild(GetSimpleElement("r", "AnalysisUnit", value.Value!, doc));
            }
        }

        if (studyUnit.AnalysisUnitsCovered.HasValue)
        {
            AddRepeatableXmlLangElement(studyUnitType, "s", "AnalysisUnitsCovered", studyUnit.AnalysisUnitsCovered, doc);
        }

        // Kinds of data follow the same rule: blank values are skipped.
        foreach (var value in studyUnit.KindsOfData)
        {

            if (!CodeValue.IsNullOrWhiteSpace(value))
            {
                studyUnitType.AppendChild(GetSimpleElement("s", "KindOfData", value.Value!, doc));
            }
        }

        // Other materials here use the default d prefix, not r.
        foreach (var m in studyUnit.OtherMaterials)
        {
            var otherMaterialType = GetOtherMaterialType(m, doc);
            studyUnitType.AppendChild(otherMaterialType);
        }

        var notes = new Collection<Note>();

        // Required packages and quality statements become notes holding agency:guid:version
        // identifiers, not nested elements.
        foreach (var pkg in studyUnit.ResourcePackages)
        {
            var resourcePackageNote = new Note(studyUnit.CompositeId, "renbetra:RequiredPackage", this.CreateIsoIdentifier(pkg));
            notes.Add(resourcePackageNote);
        }

        foreach (var qs in studyUnit.QualityStatements)
        {
            var qualityStatementNote = new Note(studyUnit.CompositeId, "renbetra:QualityStatement", this.CreateIsoIdentifier(qs));
            notes.Add(qualityStatementNote);
        }

        // Physical instance types become one note holding an XML string, with one Item element per
        // entry. The entry key goes in the IRDI attribute and the value in the element text.
        if (studyUnit.PhysicalInstanceTypes.Count > 0)
        {
            var document = new XDocument();
            var root = new XElement("PhysicalInstanceTypes");
            document.Add(root);
            foreach (var physicalInstanceType in studyUnit.PhysicalInstanceTypes)
            {
                root.Add(new XElement("Item", new XAttribute("IRDI", physicalInstanceType.Key.ToString()), physicalInstanceType.Value));
            }

            var physicalInstanceTypesNote = new Note(studyUnit.CompositeId, "renbetra:PhysicalInstanceType", document.ToString());
            notes.Add(physicalInstanceTypesNote);
        }

        // Custom fields are added after the other notes, so they come last among the notes.
        AddCustomFields(studyUnit, notes, doc);

        foreach (var noteToAdd in notes)
        {
            studyUnitType.AppendChild(GetNoteType(noteToAdd, doc));
        }

        // Embargoes follow the notes and come before the module content.
        foreach (var embargo in studyUnit.Embargos)
        {

            studyUnitType.AppendChild(GetEmbargo(embargo, doc));
        }

        foreach (var conceptualComponent in studyUnit.ConceptualComponents)
        {
            if (UseConciseBoundedDescription)
            {
                studyUnitType.AppendChild(GetReferenceType("s", "ConceptualComponentReference", conceptualComponent, doc));
            }
            else
            {
                studyUnitType.AppendChild(GetConceptualComponentType(conceptualComponent, doc));
            }
        }

        foreach (var dataCollection in studyUnit.DataCollections)
        {
            if (UseConciseBoundedDescription)
            {
                studyUnitType.AppendChild(GetReferenceType("s", "DataCollectionReference", dataCollection, doc));
            }
            else
            {
                studyUnitType.AppendChild(GetDataCollectionType(dataCollection, doc));
            }
        }

        foreach (var logicalProduct in studyUnit.LogicalProducts)
        {
            if (UseConciseBoundedDescription)
            {
                studyUnitType.AppendChild(GetReferenceType("s", "LogicalProductReference", logicalProduct, doc));
            }
            else
            {
                studyUnitType.AppendChild(GetLogicalProductType(logicalProduct, doc));
            }
        }

        foreach (var physicalProduct in studyUnit.PhysicalProducts)
        {
            if (UseConciseBoundedDescription)
            {
                // In concise mode each module is written as a reference whose prefix matches the
                // module: s for components, collections and logical products, p for physical
                // products and pi for instances.
                studyUnitType.AppendChild(GetReferenceType("p", "PhysicalDataProductReference", physicalProduct, doc));
            }
            else
            {
                studyUnitType.AppendChild(GetPhysicalDataProductType(physicalProduct, doc));
            }
        }

        foreach (var physicalInstance in studyUnit.PhysicalInstances)
        {
            if (UseConciseBoundedDescription)
            {
                studyUnitType.AppendChild(GetReferenceType("pi", "PhysicalInstanceReference", physicalInstance, doc));
            }
            else
            {
                studyUnitType.AppendChild(GetPhysicalInstanceType(physicalInstance, doc));
            }
        }

        return studyUnitType;
    }

    private XmlElement GetEmbargo(Embargo item, XmlDocument doc)
    {

        XmlElement embargoType = doc.CreateElement("r", "Embargo", NamespaceReusable);
        // Embargoes are identified only by an id attribute. They carry no version or agency.
        embargoType.SetAttribute("id", item.Identifier.ToString());

        AddRepeatableXmlLangElement(embargoType, "r", "EmbargoName", item.ItemName, doc);
        AddRepeatableXmlLangElement(embargoType, "r", "Label", item.Label, doc);
        AddRepeatableXmlLangElement(embargoType, "r", "Description", item.Description, doc);

        // A date that is empty is left out. A date that is set but cannot be written would throw,
        // because the result of GetDateSpecificationType is appended without a null check.
        if (!item.Date.IsEmpty)
        {
            embargoType.AppendChild(GetDateSpecificationType("r", "Date", item.Date, doc));
        }

        AddRepeatableXmlLangElement(embargoType, "r", "Rationale", item.Rationale, doc);

        if (item.Agency is not null)
        {
            // Agencies are written as references to the organization's composite id.
            embargoType.AppendChild(GetReferenceType("r", "AgencyOrganizationReference", item.Agency.CompositeId, doc));
        }

        if (item.EnforcementAgency is not null)
        {
            embargoType.AppendChild(GetReferenceType("r", "EnforcementAgencyOrganizationReference", item.EnforcementAgency.CompositeId, doc));
        }

        return embargoType;
    }




    public XmlElement GetArchive(Archive item, XmlDocument doc)
    {
        var archiveType = doc.CreateElement("a", "Archive", NsManager.LookupNamespace("a")!);
        // Archives are maintainable and carry id, version, versionDate and agency.
        AddVersionInformation(archiveType, item, DdiSeparatedIdentificationType.Maintainable);

        archiveType.AppendChild(doc.CreateComment("ArchiveSpecific element is unused, but it is required by the 3.1 schema."));
        var archiveSpecific = doc.CreateElement("a", "ArchiveSpecific", NsManager.LookupNamespace("a")!);
        archiveType.AppendChild(archiveSpecific);

        // ArchiveSpecific holds a fixed organization reference with an empty id, version 0 and
        // agency "Unsupported".
        archiveSpecific.AppendChild(GetReferenceType("a", "ArchiveOrganizationReference", new IdentifierTriple(Guid.Empty, 0, "Unsupported"), doc));

        var notes = new Collection<Note>();

        // Only the first organization scheme is written. Any others are ignored.
        if (item.OrganizationSchemes.Count > 0)
        {
            var organizationScheme = item.OrganizationSchemes[0];

            if (this.UseConciseBoundedDescription)
            {
                archiveType.AppendChild(GetReferenceType("renbetra", "OrganizationSchemeReference", organizationScheme, doc));
            }
            else
            {
                archiveType.AppendChild(GetOrganizationSchemeType(organizationScheme, doc, notes));
            }
        }

        return archiveType;
    }


    public XmlElement GetPhysicalInstanceType(PhysicalInstance item, XmlDocument doc)
    {

        // The physical instance is maintainable.
        var physicalInstanceType = doc.CreateElement("pi", "PhysicalInstance", NamespacePhysicalInstance);
        AddVersionInformation(physicalInstanceType, item, DdiSeparatedIdentificationType.Maintainable);

        // The citation is written only when one exists and its title has a value.
        if (item.DublinCoreMetadata != null && item.DublinCoreMetadata.Title.HasValue)
        {
            XmlElement citationType = GetCitationType(item.DublinCoreMetadata, doc);
            physicalInstanceType.AppendChild(citationType);
        }

        foreach (var fingerprint in item.Fingerprints)
        {
            physicalInstanceType.AppendChild(GetFingerprintType(fingerprint, doc));
        }

        if (item.Coverage != null && item.Coverage.HasValue)
        {
            XmlElement CoverageType = GetCoverageType(item.Coverage, doc);
            physicalInstanceType.AppendChild(CoverageType);
        }

        foreach (var m in item.OtherMaterials)
        {
            var otherMaterialType = GetOtherMaterialType(m, doc);
            physicalInstanceType.AppendChild(otherMaterialType);
        }

        var notes = new Collection<Note>();

        AddCustomFields(item, notes, doc);

        foreach (var note in notes)
        {
            physicalInstanceType.AppendChild(GetNoteType(note, doc));
        }

        // Record Layouts
        if (item.RecordLayouts.Count == 0)
        {
            var emptyReference = new IdentifierTriple(Guid.Empty, 0, "EmptyReference");
            physicalInstanceType.AppendChild(GetReferenceType("pi", "RecordLayoutReference", emptyReference, doc));
        }

        foreach (var recordLayout in item.RecordLayouts)
        {
            physicalInstanceType.AppendChild(GetReferenceType("pi", "RecordLayoutReference", recordLayout, doc));
        }

        // This is all used to output file locations (file identification + URI).

        if (item.FileIdentifications.Count == 0)
        {
            var fileIdentification = new DataFileIdentification();
            fileIdentification.Identifier = Guid.Empty;
            physicalInstanceType.AppendChild(GetDataFileIdentificationType(fileIdentification, doc));
        }

        foreach (var entry in item.FileIdentifications)
        {
            physicalInstanceType.AppendChild(GetDataFileIdentificationType(entry, doc));
        }

        // Some of this stuff is used to output case count
        if (item.FileStructure is not null)
        {
            // Case quantity is written only when the file structure exists and has a count. The
            // gross file structure then reuses the structure's identifier as its id.
            if (item.FileStructure.CaseQuantity.HasValue)
            {
                var grossFileStructure = doc.CreateElement("pi", "GrossFileStructure", NamespacePhysicalInstance);
                grossFileStructure.SetAttribute("id", item.FileStructure.Identifier.ToString());

                var caseQuantityElement = GetSimpleElement("pi", "CaseQuantity", item.FileStructure!.CaseQuantity!.Value.ToString(), doc);

                grossFileStructure.AppendChild(caseQuantityElement);
                physicalInstanceType.AppendChild(grossFileStructure);
            }
        }

        // This is all used to output proprietary formats (including extension:Formats).
        // Basically we can use xml:lang for things we know are human-readable,
        // but these values could be software names or other non-readable things that xml:lang is not designed for.
        var formats = item.Formats.Where(x => !CodeValue.IsNullOrWhiteSpace(x)).ToList();
        if (formats.Count > 0 || !string.IsNullOrWhiteSpace(item.Delimiter))
        {
            var proprietaryInformation = doc.CreateElement("r", "ProprietaryInfo", NamespaceReusable);

            if (formats.Count > 0)
            {
                // The first remaining format is written as the extension:Format property. For
                // formats ["csv", "tab"] that property holds "csv".
                var formatX = GetSimpleElement("r", "ProprietaryProperty", formats[0].Value!, doc);
                var formatXNameAttribute = doc.CreateAttribute("name");
                formatXNameAttribute.Value = "extension:Format";
                formatX.Attributes.Append(formatXNameAttribute);
                proprietaryInformation.AppendChild(formatX);

                // This property is used for output but not natively in the DDI 3.2 schema
                var formatsJson = JsonConvert.SerializeObject(formats, new JsonSerializerSettings { NullValueHandling = NullValueHandling.Ignore });
                var formatsEl = GetSimpleElement("r", "ProprietaryProperty", formatsJson, doc); ;
                var formatsAttr = doc.CreateAttribute("name");
                formatsAttr.Value = "extension:Formats";
                formatsEl.Attributes.Append(formatsAttr);
                proprietaryInformation.AppendChild(formatsEl);
            }

            // A delimiter that is not blank is written as the extension:Delimiter property.
            if (!string.IsNullOrWhiteSpace(item.Delimiter))
            {
                var delimiterEl = GetSimpleElement("r", "ProprietaryProperty", item.Delimiter, doc); ;
                var delimiterAttr = doc.CreateAttribute("name");
                delimiterAttr.Value = "extension:Delimiter";
                delimiterEl.Attributes.Append(delimiterAttr);
                proprietaryInformation.AppendChild(delimiterEl);
            }

            physicalInstanceType.AppendChild(proprietaryInformation);
        }

        // Statistics are written only when at least one variable statistic exists.
        if (item.Statistics.Count > 0)
        {
            physicalInstanceType.AppendChild(GetStatisticsType(item.Statistics, doc));
        }

        return physicalInstanceType;
    }

    private XmlElement GetStatisticsType(ObservableCollection<VariableStatistic> item, XmlDocument doc)
    {

        XmlElement statisticsType = doc.CreateElement("pi", "Statistics", NamespacePhysicalInstance);
        foreach (VariableStatistic variableStatisticInformation in item)
        {
            statisticsType.AppendChild(GetVariableStatisticType(variableStatisticInformation, doc));
        }

        return statisticsType;
    }

    private XmlElement GetVariableStatisticType(VariableStatistic item, XmlDocument doc)
    {
        XmlElement variableStatisticsType = doc.CreateElement("pi", "VariableStatistics", NamespacePhysicalInstance);

        // A statistic with no variable reference is still written, without a VariableReference.
        if (item.VariableReference is not null)
        {
            variableStatisticsType.AppendChild(GetReferenceType("pi", "VariableReference", item.VariableReference, doc));
        }

        if (item.TotalResponses.HasValue)
        {
            // XmlConvert writes the count in invariant culture form.
            variableStatisticsType.AppendChild(GetSimpleElement("pi", "TotalResponses", XmlConvert.ToString(item.TotalResponses.Value), doc));
        }

        foreach (SummaryStatistic s in item.SummaryStatistics)
        {
            // Summary statistics whose value is NaN are left out.
            if (!double.IsNaN(s!.Value))
            {
                variableStatisticsType.AppendChild(GetSummaryStatisticType(s, doc));
            }
        }

        foreach (CategoryStatistics c in item.UnfilteredCategoryStatistics)
        {
            variableStatisticsType.AppendChild(GetCategoryStatisticsType(c, doc));
        }

        return variableStatisticsType;
    }

    private XmlElement GetCategoryStatisticsType(CategoryStatistics item, XmlDocument doc)
    {
        XmlElement categoryStatisticsType = doc.CreateElement("pi", "CategoryStatistics", NamespacePhysicalInstance);

        // The category value is written as it stands and must not be null.
        categoryStatisticsType.AppendChild(GetSimpleElement("pi", "CategoryValue", item.CategoryValue!, doc));

        foreach (CategoryStatistic s in item.Statistics)
        {
            categoryStatisticsType.AppendChild(GetCategoryStatisticType(s, doc));
        }

        return categoryStatisticsType;
    }

    private XmlElement GetCategoryStatisticType(CategoryStatistic item, XmlDocument doc)
    {
        XmlElement v = doc.CreateElement("pi", "CategoryStatistic", NamespacePhysicalInstance);
        // The statistic type must be set, since its Value is dereferenced directly. Weighted is
        // written as "true" or "false".
        v.AppendChild(GetSimpleElement("pi", "CategoryStatisticType", item.CategoryStatisticType!.Value!, doc));
        v.AppendChild(GetSimpleElement("pi", "Weighted", XmlConvert.ToString(item.IsWeighted), doc));
        v.AppendChild(GetSimpleElement("pi", "Value", XmlConvert.ToString(item.Value), doc));

        return v;
    }

    private XmlElement GetSummaryStatisticType(SummaryStatistic item, XmlDocument doc)
    {
        XmlElement v = doc.CreateElement("pi", "SummaryStatistic", NamespacePhysicalInstance);
        // Same layout as a category statistic: type, weighted flag and value.
        v.AppendChild(GetSimpleElement("pi", "SummaryStatisticType", item.SummaryStatisticType!.Value!, doc));
        v.AppendChild(GetSimpleElement("pi", "Weighted", XmlConvert.ToString(item.IsWeighted), doc));
        v.AppendChild(GetSimpleElement("pi", "Value", XmlConvert.ToString(item.Value), doc));

        return v;
    }

    private XmlElement GetDataFileIdentificationType(DataFileIdentification item, XmlDocument doc)
    {

        XmlElement dfi_node = doc.CreateElement("pi", "DataFileIdentification", NamespacePhysicalInstance);
        dfi_node.SetAttribute("id", item.Identifier.ToString());

        // Each language with text becomes one Location holding the culture and the text joined by
        // "|". English text "Shelf 3" becomes "en|Shelf 3".
        foreach (var key in item.HumanReadableLocation.KeysWithValues)
        {
            dfi_node.AppendChild(GetSimpleElement("pi", "Location", key + "|" + item.HumanReadableLocation[key], doc));
        }

        if (!string.IsNullOrEmpty(item.Path))
        {
            dfi_node.AppendChild(GetSimpleElement("pi", "Path", item.Path, doc));
        }

        // isPublic is written on the URI element whether or not a real URI is set.
        if (item.Uri is not null)
        {
            var uriElement = GetSimpleElement("pi", "URI", item.Uri.ToString(), doc);
            uriElement.SetAttribute("isPublic", XmlConvert.ToString(item.IsPublic));
            dfi_node.AppendChild(uriElement);
        }
        else
        {
            // Without a URI the element holds the fixed URN "urn:x:empty".
            var uriElement = GetSimpleElement("pi", "URI", new Uri("urn:x:empty").ToString(), doc);
            uriElement.SetAttribute("isPublic", XmlConvert.ToString(item.IsPublic));
            dfi_node.AppendChild(uriElement);
        }

        return dfi_node;
    }

    private XmlElement GetFingerprintType(Fingerprint item, XmlDocument doc)
    {

        XmlElement fingerprintType = doc.CreateElement("pi", "Fingerprint", NamespacePhysicalInstance);

        // Value and algorithm are always written. The algorithm version is written only when not
        // empty.
        fingerprintType.AppendChild(GetSimpleElement("pi", "Value", item.FingerprintValue, doc));
        fingerprintType.AppendChild(GetSimpleElement("pi", "AlgorithmSpecification", item.AlgorithmSpecification, doc));

        if (!string.IsNullOrEmpty(item.AlgorithmVersion))
        {
            fingerprintType.AppendChild(GetSimpleElement("pi", "AlgorithmVersion", item.AlgorithmVersion, doc));
        }

        return fingerprintType;
    }

    public XmlElement GetPhysicalDataProductGroupType(PhysicalProduct physicalProduct, XmlDocument doc)
    {
        var groupPhysicalDataProductType = doc.CreateElement("g", "PhysicalDataProduct", NsManager.LookupNamespace("g")!);

        if (UseConciseBoundedDescription)
        {
            // The reference prefix is looked up from the group namespace, so it follows whatever
            // prefix NsManager maps to that namespace.
            groupPhysicalDataProductType.AppendChild(GetReferenceType(NsManager.LookupPrefix(NamespaceGroup)!, "Reference", physicalProduct, doc));
        }
        else
        {
            groupPhysicalDataProductType.AppendChild(GetPhysicalDataProductType(physicalProduct, doc));
        }

        return groupPhysicalDataProductType;
    }

    /// <summary>
    /// Write method for Physical Data Product
    /// </summary>
    /// <returns>An XmlElement represents an element node in an XML document for Physical Data Product</returns>
    public XmlElement GetPhysicalDataProductType(PhysicalProduct item, XmlDocument doc)
    {

        // The physical data product is maintainable.
        XmlElement physicalDataProductType = doc.CreateElement("p", "PhysicalDataProduct", NamespacePhysicalDataProduct);
        AddVersionInformation(physicalDataProductType, item, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(physicalDataProductType, "p", "PhysicalDataProductName", item.ItemName, doc);
        AddRepeatableXmlLangElement(physicalDataProductType, "r", "Label", item.Label, doc);
        AddRepeatableXmlLangElement(physicalDataProductType, "r", "Description", item.Description, doc);

        foreach (var m in item.OtherMaterials)
        {
            var otherMaterialType = GetOtherMaterialType(m, doc);
            physicalDataProductType.AppendChild(otherMaterialType);
        }

        foreach (var physicalStructureScheme in item.PhysicalStructureSchemes)
        {
            // A structure scheme with no structures is skipped in both concise and full mode.
            if (physicalStructureScheme.PhysicalStructures.Count != 0)
            {
                if (UseConciseBoundedDescription)
                {
                    physicalDataProductType.AppendChild(GetReferenceType("renbetra", "PhysicalStructureSchemeReference", physicalStructureScheme, doc));
                }
                else
                {
                    physicalDataProductType.AppendChild(GetPhysicalStructureSchemeType(physicalStructureScheme, doc));
                }
            }
        }

        foreach (var recordLayoutScheme in item.RecordLayoutSchemes)
        {

            // In concise mode every record layout scheme becomes a reference. In full mode schemes
            // with no layouts are skipped.
            if (UseConciseBoundedDescription)
            {
                physicalDataProductType.AppendChild(GetReferenceType("renbetra", "RecordLayoutSchemeReference", recordLayoutScheme, doc));
            }
            else if (recordLayoutScheme.RecordLayouts.Count != 0)
            {
                physicalDataProductType.AppendChild(GetRecordLayoutSchemeType(recordLayoutScheme, doc));
            }
        }

        return physicalDataProductType;
    }

    public XmlElement GetRecordLayoutSchemeType(RecordLayoutScheme scheme, XmlDocument doc)
    {
        XmlElement rlSchemeType = doc.CreateElement("p", "RecordLayoutScheme", NamespacePhysicalDataProduct);
        // Record layout schemes are maintainable.
        AddVersionInformation(rlSchemeType, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(rlSchemeType, "p", "RecordLayoutSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(rlSchemeType, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(rlSchemeType, "r", "Description", scheme.Description, doc);

        foreach (var rl in scheme.RecordLayouts)
        {
            XmlElement rlType;

            // Each layout is written as a renbetra reference or in full.
            if (UseConciseBoundedDescription)
            {
                rlType = GetReferenceType("renbetra", "RecordLayoutReference", rl, doc);
                rlSchemeType.AppendChild(rlType);
            }
            else
            {
                rlType = GetRecordLayoutType(rl, doc);
                rlSchemeType.AppendChild(rlType);
            }

        }

        return rlSchemeType;
    }

    public XmlElement GetRecordLayoutType(RecordLayout item, XmlDocument doc)
    {
        XmlElement rlType = doc.CreateElement("p", "RecordLayout", NamespacePhysicalDataProduct);
        // A record layout is versionable: id, version and versionDate attributes plus an r:UserID
        // holding its agency:guid:version identifier.
        AddVersionInformation(rlType, item, DdiSeparatedIdentificationType.Versionable);

        // namesOnFirstRow is written as "true" or "false" from IsFirstRowHeader.
        rlType.SetAttribute("namesOnFirstRow", XmlConvert.ToString(item.IsFirstRowHeader));

        XmlElement psReferenceType;
        if (item.PhysicalStructure == null)
        {
            // A layout with no physical structure gets a reference with an empty id, version 0 and
            // agency "EmptyReference".
            psReferenceType = GetReferenceType("p", "PhysicalStructureReference", Guid.Empty, 0, "EmptyReference", doc);
        }
        else
        {
            psReferenceType = GetReferenceType("p", "PhysicalStructureReference", item.PhysicalStructure, doc);
        }

        // Include mandatory pointer to another physical record segment
        // (this will not be used for 99.9% of all use cases).
        var physicalRecordSegmentUsedType = GetSimpleElement("p", "PhysicalRecordSegmentUsed", "ShouldNotBeRequiredForSingleSegmentProducts", doc);
        psReferenceType.AppendChild(doc.CreateComment("This should not be required for single segment products"));
        // PhysicalRecordSegmentUsed is appended inside the reference element, after its r:Version.
        // Its text matches the id given to PhysicalRecordSegment in GetGrossRecordStructureType.
        psReferenceType.AppendChild(physicalRecordSegmentUsedType);

        rlType.AppendChild(psReferenceType);

        if (!CodeValue.IsNullOrWhiteSpace(item.CharacterSet))
        {
            rlType.AppendChild(GetSimpleElement("p", "CharacterSet", item.CharacterSet.Value!, doc));
        }

        // ArrayBase is always written, in invariant culture form.
        rlType.AppendChild(GetSimpleElement("p", "ArrayBase", XmlConvert.ToString(item.ArrayBase), doc));

        // -------------------------------------
        // PhysicalDataProduct/RecordLayout[x]/DataItem[]
        // -------------------------------------

        foreach (DataItem d in item.DataItems)
        {
            XmlElement dataItemType = doc.CreateElement("p", "DataItem", NamespacePhysicalDataProduct);

            // A data item with no variable gets the empty placeholder variable reference.
            if (d.Variable == null)
            {
                dataItemType.AppendChild(GetReferenceType("p", "VariableReference", Guid.Empty, 0, "EmptyReference", doc));
            }
            else
            {
                dataItemType.AppendChild(GetReferenceType("p", "VariableReference", d.Variable, doc));
            }

            var physicalLocationType = doc.CreateElement("p", "PhysicalLocation", NamespacePhysicalDataProduct);

            // StorageFormat is dereferenced directly, so every data item must have one.
            physicalLocationType.AppendChild(GetSimpleElement("p", "StorageFormat", d.StorageFormat.Value!, doc));

            if (d.Delimiter.HasValue && d.Delimiter.Value != DelimiterType.Empty)
            {
                // The enum name is lowercased, so a member named Comma is written as "comma". Null
                // and DelimiterType.Empty both leave the element out.
                physicalLocationType.AppendChild(GetSimpleElement("p", "Delimiter", d.Delimiter.Value.ToString()!.ToLowerInvariant(), doc));
            }

            // Each position and width value is written only when set, in invariant form.
            if (d.StartPosition.HasValue)
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "StartPosition", XmlConvert.ToString(d.StartPosition.Value), doc));
            }

            if (d.ArrayPosition.HasValue)
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "ArrayPosition", XmlConvert.ToString(d.ArrayPosition.Value), doc));
            }

            if (d.EndPosition.HasValue)
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "EndPosition", XmlConvert.ToString(d.EndPosition.Value), doc));
            }

            if (d.Width.HasValue)
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "Width", XmlConvert.ToString(d.Width.Value), doc));
            }

            if (d.DecimalPositions.HasValue)
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "DecimalPositions", XmlConvert.ToString(d.DecimalPositions.Value), doc));
            }

            // The NUL character marks an unset separator, so it writes no element.
            if (d.DecimalSeparator != '\0')
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "DecimalSeparator", d.DecimalSeparator.ToString()!, doc));
            }

            if (d.DigitGroupSeparator != '\0')
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "DigitGroupSeparator", d.DigitGroupSeparator.ToString()!, doc));
            }

            if (d.CultureOfData is not null)
            {
                // The language is the two-letter ISO code of the culture, such as "de" for de-CH.
                physicalLocationType.AppendChild(GetSimpleElement("p", "LanguageOfData", d.CultureOfData.TwoLetterISOLanguageName, doc));
                // Neutral cultures such as "de" and the invariant culture have no region, so
                // LocaleOfData is written only for specific cultures. For "de-CH" the region is
                // built from the name and "CH" is written.
                if (!d.CultureOfData.IsNeutralCulture && d.CultureOfData.Name != "")
                {
                    var regionInfo = new RegionInfo(d.CultureOfData.Name);
                    physicalLocationType.AppendChild(GetSimpleElement("p", "LocaleOfData", regionInfo.TwoLetterISORegionName, doc));
                }
            }

            dataItemType.AppendChild(physicalLocationType);
            rlType.AppendChild(dataItemType);
        }

        return rlType;
    }
}
}

#nullable disable
namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Serializes DDI assets to DDI XML
    /// </summary>
    public partial class DDIWorkflowSerializer : DDIWorkflowBase
    {

        /// <summary>
        /// Convert an PhysicalStructureScheme to a SchemeType XML node.
        /// </summary>
        /// <returns>SchemeType xml node.</returns>
        /// <param name="scheme">The PhysicalStructureScheme to convert.</param>
        /// <param name="doc">The XML document to put the results in.</param>
        public XmlElement GetPhysicalStructureSchemeType(PhysicalStructureScheme scheme, XmlDocument doc)
        {
            XmlElement schemeType = doc.CreateElement("p", "PhysicalStructureScheme", NamespacePhysicalDataProduct);
            // Physical structure schemes are maintainable.
            AddVersionInformation(schemeType, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeType, "p", "PhysicalStructureSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeType, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeType, "r", "Description", scheme.Description, doc);

            // Each structure is written as a renbetra reference or in full.
            foreach (PhysicalStructure physicalStructure in scheme.PhysicalStructures)
            {
                XmlElement physicalStructureType;
                if (this.UseConciseBoundedDescription)
                {
                    physicalStructureType = GetReferenceType("renbetra", "PhysicalStructureReference", physicalStructure, doc);
                }
                else
                {
                    physicalStructureType = GetPhysicalStructureType(physicalStructure, doc);
                }
                schemeType.AppendChild(physicalStructureType);
            }

            return schemeType;
        }

        /// <summary>
        /// Convert a PhysicalStructure item to an XML element.
        /// </summary>
        /// <param name="item">The PhysicalStructure to convert.</param>
        /// <param name="doc">The XML document to put the results in.</param>
        /// <returns>PhysicalStructure XML element.</returns>
        public XmlElement GetPhysicalStructureType(PhysicalStructure item, XmlDocument doc)
        {
            XmlElement physicalStructure = doc.CreateElement("p", "PhysicalStructure", NamespacePhysicalDataProduct);
            // Physical structures are versionable.
            AddVersionInformation(physicalStructure, item, DdiSeparatedIdentificationType.Versionable);

            physicalStructure.AppendChild(doc.CreateComment("This does not resolve any identification ambiguities, and should not be required."));
            // The logical product reference is a fixed placeholder with an empty id, version 0 and
            // agency "NotNeeded".
            physicalStructure.AppendChild(GetReferenceType("p", "LogicalProductReference", new IdentifierTriple(Guid.Empty, 0, "NotNeeded"), doc));

            // Format, default delimiter, decimal positions and separators are each written only
            // when set. A NUL separator counts as unset.
            if (!CodeValue.IsNullOrWhiteSpace(item.Format))
            {
                physicalStructure.AppendChild(GetSimpleElement("p", "Format", item.Format.Value, doc));
            }

            if (!String.IsNullOrEmpty(item.DefaultDelimiter))
            {
                physicalStructure.AppendChild(GetSimpleElement("p", "DefaultDelimiter", item.DefaultDelimiter, doc));
            }

            if (item.DefaultDecimalPositions != null)
            {
                physicalStructure.AppendChild(
                    GetSimpleElement("p", "DefaultDecimalPositions", XmlConvert.ToString(item.DefaultDecimalPositions.Value),
                    doc));
            }

            if (item.DefaultDecimalSeparator != '\0')
            {
                physicalStructure.AppendChild(GetSimpleElement("p", "DefaultDecimalSeparator", item.DefaultDecimalSeparator.ToString(), doc));
            }

            if (item.DefaultDigitGroupSeparator != '\0')
            {
                physicalStructure.AppendChild(GetSimpleElement("p", "DefaultDigitGroupSeparator", item.DefaultDigitGroupSeparator.ToString(), doc));
            }

            foreach (GrossRecordStructure recordStructure in item.RecordStructures)
            {
                physicalStructure.AppendChild(GetGrossRecordStructureType(recordStructure, doc));
            }

            return physicalStructure;
        }

        /// <summary>
        /// Convert a GrossRecordStructure to an XML element.
        /// </summary>
        /// <returns>GrossRecordStructure XML element.</returns>
        /// <param name="item">The GrossRecordStructure to convert.</param>
        /// <param name="doc">The XML document to put the results in.</param>
        public XmlElement GetGrossRecordStructureType(GrossRecordStructure item, XmlDocument doc)
        {
            // Gross record structures have only an id attribute, no version or agency.
            XmlElement recordStructure = doc.CreateElement("p", "GrossRecordStructure", NamespacePhysicalDataProduct);

            recordStructure.SetAttribute("id", item.Identifier.ToString());

            if (item.LogicalRecordReference != null)
            {
                // A real logical record reference is written with lateBound="true".
                recordStructure.AppendChild(
                    GetReferenceType("p", "LogicalRecordReference", item.LogicalRecordReference.Identifier,
                    item.LogicalRecordReference.Version, item.LogicalRecordReference.AgencyId, doc, true));
            }
            else
            {
                // With no logical record the reference has an empty id, version 0, agency
                // "Unknown" and no late binding.
                recordStructure.AppendChild(
                    GetReferenceType("p", "LogicalRecordReference", Guid.Empty, 0, "Unknown",
                    doc, false));
            }
            var physicalRecordSegment = doc.CreateElement("p", "PhysicalRecordSegment", NamespacePhysicalDataProduct);
            // This id matches the PhysicalRecordSegmentUsed text that GetRecordLayoutType writes.
            physicalRecordSegment.SetAttribute("id", "ShouldNotBeRequiredForSingleSegmentProducts");
            recordStructure.AppendChild(physicalRecordSegment);

            return recordStructure;
        }

        private XmlElement GetLogicalRecordType(LogicalRecord item, IVersionable parent, XmlDocument doc)
        {
            XmlElement logicalRecord = doc.CreateElement("l", "LogicalRecord", NamespaceLogical);
            // Logical records are identifiable and take the parent relationship's version and
            // agency, so they get an id attribute and an r:UserID, but no version attributes.
            AddVersionInformation(logicalRecord, item.Identifier, parent.Version,
                parent.VersionDate, parent.AgencyId, DdiSeparatedIdentificationType.Identifiable);

            AddRepeatableXmlLangElement(logicalRecord, "l", "LogicalRecordName", item.ItemName, doc);
            AddRepeatableXmlLangElement(logicalRecord, "r", "Label", item.Label, doc);
            AddRepeatableXmlLangElement(logicalRecord, "r", "Description", item.Description, doc);

            // hasLocator is written as "true" or "false".
            logicalRecord.SetAttribute("hasLocator", XmlConvert.ToString(item.HasLocator));
            if (item.LocatorVariableValue != null)
            {
                // A locator writes a reference to its variable. The comparison value is added only
                // when set, with a type attribute naming the comparison type enum member.
                XmlElement locatorVariableValue = doc.CreateElement("l", "VariableValueReference", NamespaceLogical);
                locatorVariableValue.AppendChild(GetReferenceType("l", "VariableReference", item.LocatorVariableValue.Variable, doc));

                if (item.LocatorVariableValue.Value != null)
                {
                    XmlElement valueElement = doc.CreateElement("l", "Value", NamespaceLogical);
                    valueElement.SetAttribute("type", Enum.GetName(typeof(ComparisonType), item.LocatorVariableValue.EqualityType));
                    valueElement.AppendChild(doc.CreateTextNode(item.LocatorVariableValue.Value));
                    locatorVariableValue.AppendChild(valueElement);
                }

                logicalRecord.AppendChild(locatorVariableValue);
            }


            // Case identifiers are grouped under one CaseIdentification element, with each
            // variable reference wrapped in its own VariableSpecificationReference.
            if (item.CaseIdentifiers.Count > 0)
            {
                XmlComment comment = doc.CreateComment("This portion of the DDI specification could use refactoring");
                logicalRecord.AppendChild(comment);
                XmlElement caseIdentification = doc.CreateElement("l", "CaseIdentification", NamespaceLogical);
                foreach (Variable variable in item.CaseIdentifiers)
                {
                    XmlElement wrapper = doc.CreateElement("l", "VariableSpecificationReference", NamespaceLogical);
                    wrapper.AppendChild(GetReferenceType("l", "VariableReference", variable, doc));
                    caseIdentification.AppendChild(wrapper);
                }

                logicalRecord.AppendChild(caseIdentification);
            }

            XmlElement variablesInRecord = doc.CreateElement("l", "VariablesInRecord", NamespaceLogical);
            // allVariablesInLogicalProduct is always "false", because the record lists its
            // variables and schemes explicitly.
            variablesInRecord.SetAttribute("allVariablesInLogicalProduct", XmlConvert.ToString(false));
            foreach (VariableScheme scheme in item.VariableSchemesInRecord)
            {
                variablesInRecord.AppendChild(GetReferenceType("l", "VariableSchemeReference", scheme, doc));
            }
            foreach (Variable variable in item.VariablesInRecord)
            {
                variablesInRecord.AppendChild(GetReferenceType("l", "VariableUsedReference", variable, doc));
            }
            logicalRecord.AppendChild(variablesInRecord);

            return logicalRecord;
        }

        private XmlElement GetRecordRelationshipType(RecordRelationship item, IVersionable parent, XmlDocument doc, Collection<Note> notes)
        {
            XmlElement relationship = doc.CreateElement("l", "RecordRelationship", NamespaceLogical);
            // The relationship has no version of its own, so its identifier is paired with the
            // parent's version and agency. The same triple is used as the subject of the notes
            // below.
            var tempRef = new IdentifierTriple(item.Identifier, parent.Version, parent.AgencyId);
            AddVersionInformation(relationship, tempRef.Identifier, tempRef.Version,
                parent.VersionDate, tempRef.AgencyId, DdiSeparatedIdentificationType.Identifiable);
            AddRepeatableXmlLangElement(relationship, "l", "RecordRelationshipName", item.ItemName, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Label", item.Label, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Description", item.Description, doc);

            XmlElement recordReferenceSource = doc.CreateElement("l", "RecordReferenceSource", NamespaceLogical);
            // The source variable reference is optional, but the relation attribute is always set
            // from the relationship type enum name.
            if (item.SourceVariable != null) recordReferenceSource.AppendChild(GetReferenceType("l", "VariableReference", item.SourceVariable, doc));
            recordReferenceSource.SetAttribute("relation", Enum.GetName(typeof(RecordRelationshipType), item.RelationshipType));
            relationship.AppendChild(recordReferenceSource);

            // The source record reference is not written as an element. Its agency:guid:version
            // identifier goes into a note, with an XML comment left in its place.
            if (item.SourceRecordReference != null)
            {
                string isoId = CreateIsoIdentifier(item.SourceRecordReference.Identifier, parent.Version, parent.AgencyId);
                notes.Add(new Note(tempRef, "renbetra:RecordRelationship:Source:LogicalRecordReference", isoId));
                relationship.AppendChild(doc.CreateComment("The Source Logical Record Reference is recorded in a NoteType"));
            }

            if (item.TargetRecordReference != null)
            {
                // The target record reference takes the parent's version and agency.
                relationship.AppendChild(GetReferenceType("l", "RecordReferenceTarget", item.TargetRecordReference.Identifier, parent.Version, parent.AgencyId, doc, false));
            }

            if (item.TargetVariable != null)
            {
                // The target variable also goes into a note rather than an element.
                var linkString = this.CreateIsoIdentifier(item.TargetVariable);
                notes.Add(new Note(tempRef, "renbetra:RecordRelationship:Target:VariableReference", linkString));
                relationship.AppendChild(doc.CreateComment("The Target Variable Reference is recorded in a NoteType"));
            }

            return relationship;
        }

        /// <summary>
        /// Convert a DataRelionship to an XML element.
        /// </summary>
        /// <returns>DataRelionship XML element.</returns>
        /// <param name="item">The DataRelionship to convert.</param>
        /// <param name="doc">The XML document to put the results in.</param>
        /// <param name="notes">Notes describing the object.</param>
        public XmlElement GetDataRelationshipType(DataRelationship item, XmlDocument doc, Collection<Note> notes)
        {
            XmlElement relationship = doc.CreateElement("l", "DataRelationship", NamespaceLogical);
            // Data relationships are versionable.
            AddVersionInformation(relationship, item, DdiSeparatedIdentificationType.Versionable);
            AddRepeatableXmlLangElement(relationship, "l", "DataRelationshipName", item.ItemName, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Label", item.Label, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Description", item.Description, doc);

            // Logical records and then record relationships are written. Both take this
            // relationship's version and agency, and record relationships add notes to the
            // caller's collection.
            foreach (LogicalRecord record in item.LogicalRecords)
            {
                relationship.AppendChild(GetLogicalRecordType(record, item, doc));
            }

            foreach (RecordRelationship otherRelationship in item.RecordRelationships)
            {
                relationship.AppendChild(GetRecordRelationshipType(otherRelationship, item, doc, notes));
            }

            return relationship;
        }

        /// <summary>
        /// Convert a LogicalProduct to a LogicalProductGroup.  The LogicalProduct is
        /// either serialized by reference or full reference based on the state of the
        /// UseConciseBoundedDescription property.
        /// </summary>
        /// <returns>LogicalProductGroup XML element.</returns>
        /// <param name="logicalProduct">The LogicalProduct to convert.</param>
        /// <param name="doc">The XML document to put the results in.</param>
        public XmlElement GetLogicalProductGroupType(LogicalProduct logicalProduct, XmlDocument doc)
        {
            // The group wrapper always uses the g namespace. The reference prefix inside it comes
            // from NsManager.
            XmlElement groupType = doc.CreateElement("g", "LogicalProduct", NsManager.LookupNamespace("g"));

            // Only serialize the entire object, or just a reference.
            if (this.UseConciseBoundedDescription)
            {
                groupType.AppendChild(GetReferenceType(NsManager.LookupPrefix(NamespaceGroup), "Reference", logicalProduct, doc));
            }
            else
            {
                groupType.AppendChild(GetLogicalProductType(logicalProduct, doc));
            }
            return groupType;
        }

        /// <summary>
        /// Convert a LogicalProduct to xml.
        /// </summary>
        /// <returns>logicalProduct XML element.</returns>
        /// <param name="logicalProduct">The LogicalProduct to convert.</param>
        /// <param name="doc">The XML document to put the results in.</param>
        public XmlElement GetLogicalProductType(LogicalProduct logicalProduct, XmlDocument doc)
        {
            XmlElement logicalProductType = doc.CreateElement("l", "LogicalProduct", NamespaceLogical);
            // Logical products are maintainable.
            AddVersionInformation(logicalProductType, logicalProduct, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(logicalProductType, "l", "LogicalProductName", logicalProduct.ItemName, doc);
            AddRepeatableXmlLangElement(logicalProductType, "r", "Label", logicalProduct.Label, doc);
            AddRepeatableXmlLangElement(logicalProductType, "r", "Description", logicalProduct.Description, doc);

            if (logicalProduct.Coverage != null && logicalProduct.Coverage.HasValue)
            {
                logicalProductType.AppendChild(GetCoverageType(logicalProduct.Coverage, doc));
            }

            // Other materials and schemes are held back so the notes they produce can be written
            // before them. Data relationships are appended at once and come first.
            Collection<XmlNode> localNodeCache = new Collection<XmlNode>();
            Collection<Note> notes = new Collection<Note>();
            foreach (DataRelationship item in logicalProduct.DataRelationships)
            {
                if (this.UseConciseBoundedDescription)
                {
                    // In concise mode the data relationship reference takes the item's composite
                    // id.
                    XmlElement subTypeNode = GetReferenceType("renbetra", "DataRelationshipReference", item.CompositeId, doc);
                    logicalProductType.AppendChild(subTypeNode);
                }
                else
                {
                    logicalProductType.AppendChild(GetDataRelationshipType(item, doc, notes));
                }
            }
            foreach (OtherMaterial om in logicalProduct.OtherMaterials)
            {
                localNodeCache.Add(GetOtherMaterialType(om, doc, "OtherMaterial", "r"));
            }

            foreach (CategoryScheme categoryScheme in logicalProduct.CategorySchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    XmlElement subTypeNode = GetReferenceType("l", "CategorySchemeReference", categoryScheme.CompositeId, doc);
                    localNodeCache.Add(subTypeNode);
                }
                else
                {
                    // Category and code schemes produce no notes. Variable schemes add
                    // custom-field and source-variable notes to notes.
                    localNodeCache.Add(GetCategorySchemeType(categoryScheme, doc));
                }
            }

            foreach (CodeList codes in logicalProduct.CodeLists)
            {
                if (this.UseConciseBoundedDescription)
                {
                    XmlElement subTypeNode = GetReferenceType("l", "CodeSchemeReference", codes.CompositeId, doc);
                    localNodeCache.Add(subTypeNode);
                }
                else
                {
                    localNodeCache.Add(GetCodeSchemeType(codes, doc));
                }
            }

            foreach (VariableScheme variable in logicalProduct.VariableSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    XmlElement subTypeNode = GetReferenceType("l", "VariableSchemeReference", variable.CompositeId, doc);
                    localNodeCache.Add(subTypeNode);
                }
                else
                {
                    localNodeCache.Add(GetVariableSchemeType(variable, doc, notes));
                }
            }

            // Notes are appended after all data relationships and variable schemes have been
            // serialized, so every note is complete.
            foreach (Note note in notes)
            {
                logicalProductType.AppendChild(GetNoteType(note, doc));
            }

            // The held-back other materials and schemes come last.
            foreach (XmlNode node in localNodeCache)
            {
                logicalProductType.AppendChild(node);
            }
            return logicalProductType;
        }

        /// <summary>
        /// Convert a CodeList to a CodeScheme
        /// </summary>
        /// <returns>CodeScheme XML element.</returns>
        /// <param name="codes">CodeList to convert.</param>
        /// <param name="doc">The XML document to put the results in.</param>
        public XmlElement GetCodeSchemeType(CodeList codes, XmlDocument doc)
        {
            XmlElement codeSchemeType = doc.CreateElement("l", "CodeScheme", NamespaceLogical);
            // Code schemes are maintainable.
            AddVersionInformation(codeSchemeType, codes, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(codeSchemeType, "l", "CodeSchemeName", codes.ItemName, doc);
            AddRepeatableXmlLangElement(codeSchemeType, "r", "Label", codes.Label, doc);
            AddRepeatableXmlLangElement(codeSchemeType, "r", "Description", codes.Description, doc);

            // The category scheme reference is optional and comes before the codes.
            if (codes.CategoryScheme is not null)
            {
                codeSchemeType.AppendChild(GetReferenceType("l", "CategorySchemeReference", codes.CategoryScheme, doc));
            }

            // Only top-level codes are iterated. Nested codes are written inside their parents by
            // GetLogicalCodeType.
            foreach (Code code in codes.Codes)
            {
                codeSchemeType.AppendChild(GetLogicalCodeType(code, doc));
            }

            return codeSchemeType;
        }

        /// <summary>
        /// Convert a Code to an XML element
        /// </summary>
        /// <returns>Code XML element.</returns>
        /// <param name="code">Code to convert.</param>
        /// <param name="doc">THe XML document to serialize to.</param>
        public XmlElement GetLogicalCodeType(Code code, XmlDocument doc)
        {
            // A code has no id or version of its own. It holds an optional category reference, its
            // value and then its child codes.
            XmlElement codeType = doc.CreateElement("l", "Code", NamespaceLogical);

            if (code.Category is not null)
            {
                codeType.AppendChild(GetReferenceType("l", "CategoryReference", code.Category, doc));
            }
            codeType.AppendChild(GetSimpleElement("l", "Value", code.Value, doc));

            // Child codes nest recursively, so a hierarchy three levels deep gives three levels of
            // l:Code elements.
            foreach (Code childCode in code.ChildCodes)
            {
                codeType.AppendChild(GetLogicalCodeType(childCode, doc));
            }

            return codeType;
        }

        private XmlElement GetCoverageType(Coverage coverage, XmlDocument doc)
        {
            // Each part of the coverage is written only when it exists and has a value, in the
            // order topical, spatial, temporal.
            XmlElement coverageType = doc.CreateElement("r", "Coverage", NsManager.LookupNamespace("r"));

            if (coverage.TopicalCoverage != null && coverage.TopicalCoverage.HasValue)
            {
                XmlElement topicalCoverageType = GetTopicalCoverageType(coverage.TopicalCoverage, doc);
                coverageType.AppendChild(topicalCoverageType);
            }

            if (coverage.SpatialCoverage != null && coverage.SpatialCoverage.HasValue)
            {
                XmlElement spatialCoverageType = GetSpatialCoverageType(coverage.SpatialCoverage, doc);
                coverageType.AppendChild(spatialCoverageType);
            }

            if (coverage.TemporalCoverage != null && coverage.TemporalCoverage.HasValue)
            {
                XmlElement temporalCoverageType = GetTemporalCoverageType(coverage.TemporalCoverage, doc);
                coverageType.AppendChild(temporalCoverageType);
            }

            return coverageType;
        }

        private XmlElement GetTopicalCoverageType(TopicalCoverage topicalCoverage, XmlDocument doc)
        {
            XmlElement topicalCoverageType = doc.CreateElement("r", "TopicalCoverage", NsManager.LookupNamespace("r"));

            XmlAttribute idAttr = doc.CreateAttribute("id");
            idAttr.Value = topicalCoverage.Identifier.ToString();
            topicalCoverageType.Attributes.Append(idAttr);

            // Subjects and keywords are cast to string and written in model order, subjects first.
            foreach (var subject in topicalCoverage.Subjects)
            {
                string subjValue = (string)subject;
                topicalCoverageType.AppendChild(GetSimpleElement("r", "Subject", subjValue, doc));
            }

            foreach (var keyword in topicalCoverage.Keywords)
            {
                string kwdValue = (string)keyword;
                topicalCoverageType.AppendChild(GetSimpleElement("r", "Keyword", kwdValue, doc));
            }

            return topicalCoverageType;
        }

        private XmlElement GetSpatialCoverageType(SpatialCoverage spatialCoverage, XmlDocument doc)
        {
            XmlElement spatialCoverageType = doc.CreateElement("r", "SpatialCoverage", NsManager.LookupNamespace("r"));

            XmlAttribute idAttr = doc.CreateAttribute("id");
            idAttr.Value = spatialCoverage.Identifier.ToString();
            spatialCoverageType.Attributes.Append(idAttr);

            // The bounding box is written only when present and set.
            if (spatialCoverage.BoundingBox != null && spatialCoverage.BoundingBox.HasValue)
            {
                spatialCoverageType.AppendChild(GetGeographicBoundingBoxType(spatialCoverage.BoundingBox, doc));
            }

            AddRepeatableXmlLangElement(spatialCoverageType, "r", "Description", spatialCoverage.Description, doc);

            // The highest and lowest levels are always written, each as a LevelName inside its own
            // reference element, even when the text is empty.
            XmlElement referenceType = doc.CreateElement("r", "TopLevelReference", NamespaceReusable);
            referenceType.AppendChild(GetSimpleElement("r", "LevelName", spatialCoverage.HighestLevel, doc));
            spatialCoverageType.AppendChild(referenceType);

            referenceType = doc.CreateElement("r", "LowestLevelReference", NamespaceReusable);
            referenceType.AppendChild(GetSimpleElement("r", "LevelName", spatialCoverage.LowestLevel, doc));
            spatialCoverageType.AppendChild(referenceType);

            return spatialCoverageType;
        }

        private XmlNode GetGeographicBoundingBoxType(GeographicBoundingBox geographicBoundingBox, XmlDocument doc)
        {
            // Coordinates are written in the order west, east, south, north, in invariant form.
            XmlElement boundingBox = doc.CreateElement("r", "BoundingBox", NsManager.LookupNamespace("r"));
            boundingBox.AppendChild(
                GetSimpleElement("r", "WestLongitude",
                XmlConvert.ToString(geographicBoundingBox.WestLongitude), doc));
            boundingBox.AppendChild(
                GetSimpleElement("r", "EastLongitude",
                XmlConvert.ToString(geographicBoundingBox.EastLongitude), doc));
            boundingBox.AppendChild(
                GetSimpleElement("r", "SouthLatitude",
                XmlConvert.ToString(geographicBoundingBox.SouthLatitude), doc));
            boundingBox.AppendChild(
                GetSimpleElement("r", "NorthLatitude",
                XmlConvert.ToString(geographicBoundingBox.NorthLatitude), doc));

            return boundingBox;
        }

        private XmlElement GetTemporalCoverageType(TemporalCoverage temporalCoverage, XmlDocument doc)
        {
            XmlElement temporalCoverageType = doc.CreateElement("r", "TemporalCoverage", NsManager.LookupNamespace("r"));

            XmlAttribute idAttr = doc.CreateAttribute("id");
            idAttr.Value = temporalCoverage.Identifier.ToString();
            temporalCoverageType.Attributes.Append(idAttr);

            // Date specifications that cannot be written come back as null and are skipped.
            foreach (DateSpecification date in temporalCoverage.Dates)
            {
                XmlNode dateType = GetDateSpecificationType("r", "ReferenceDate", date, doc);
                if (dateType is not null)
                {
                    temporalCoverageType.AppendChild(dateType);
                }
            }

            return temporalCoverageType;
        }


        /// <summary>
        /// Serialize a ConceptualComponent as a Conceptual component group in Group.
        /// The ConceptualComponent may either be serialized by reference or by full
        /// description, depending on the state of the UseConciseBoundedDescription
        /// property.
        /// </summary>
        /// <returns>Conceptual Group XML element.</returns>
        /// <param name="conceptualComponent">Conceptual component.</param>
        /// <param name="doc">The XML document to serialize into.</param>
        public XmlElement GetConceptualComponentGroupType(ConceptualComponent conceptualComponent, XmlDocument doc)
        {
            XmlElement groupType = doc.CreateElement("g", "Concepts", NsManager.LookupNamespace("g"));

            // Only serialize a reference or the ConceptualComponent, as instructed.
            if (this.UseConciseBoundedDescription)
            {
                // In concise mode the g: wrapper holds a reference whose prefix comes from the
                // group namespace.
                groupType.AppendChild(GetReferenceType(NsManager.LookupPrefix(NamespaceGroup), "Reference", conceptualComponent, doc));
            }
            else
            {
                groupType.AppendChild(GetConceptualComponentType(conceptualComponent, doc));
            }

            return groupType;
        }

        /// <summary>
        /// Serialize a DataCollection.  The output is a DataCollectionGroup.  The
        /// DataCollection may either be serialized by reference or by full
        /// description, depending on the state of the UseConciseBoundedDescription
        /// property.
        /// </summary>
        /// <returns>DataCollection XML element.</returns>
        /// <param name="dataCollection">DataCollection to serialize.</param>
        /// <param name="doc">The XML document to serializae into.</param>
        public XmlElement GetDataCollectionGroupType(DataCollection dataCollection, XmlDocument doc)
        {
            XmlElement groupType = doc.CreateElement("g", "DataCollection", NsManager.LookupNamespace("g"));

            // Only serialize a reference or the DataCollection, as instructed.
            if (this.UseConciseBoundedDescription)
            {
                // Same choice as for conceptual components: reference or full data collection.
                groupType.AppendChild(GetReferenceType(NsManager.LookupPrefix(NamespaceGroup), "Reference", dataCollection, doc));
            }
            else
            {
                groupType.AppendChild(GetDataCollectionType(dataCollection, doc));
            }

            return groupType;
        }

        private XmlElement GetMethodologyType(DataCollectionMethodology methodology, XmlDocument doc)
        {
            XmlElement methodologyType = doc.CreateElement("d", "Methodology", NamespaceDataCollection);
            // Methodology is versionable. GetDataCollectionType sets its version to the data
            // collection's first.
            AddVersionInformation(methodologyType, methodology, DdiSeparatedIdentificationType.Versionable);

            // Only the first item of each methodology list is written. Later items are ignored.
            var item = methodology.Methodology.FirstOrDefault<MethodologyItem>();
            if (item is not null)
            {
                AddRepeatableIdentifiedElement(methodologyType, "d", "DataCollectionMethodology", item.Description, doc);
            }

            item = methodology.TimeMethod.FirstOrDefault<MethodologyItem>();
            if (item is not null)
            {
                AddRepeatableIdentifiedElement(methodologyType, "d", "TimeMethod", item.Description, doc);
            }

            item = methodology.SamplingProcedure.FirstOrDefault<MethodologyItem>();
            if (item is not null)
            {
                AddRepeatableIdentifiedElement(methodologyType, "d", "SamplingProcedure", item.Description, doc);
            }

            item = methodology.DeviationFromSampleDesign.FirstOrDefault<MethodologyItem>();
            if (item is not null)
            {
                AddRepeatableIdentifiedElement(methodologyType, "d", "DeviationFromSampleDesign", item.Description, doc);
            }

            // Each piece of software used is written as r:Software.
            foreach (Software software in methodology.Software)
            {
                methodologyType.AppendChild(GetSoftwareType(software, doc));
            }

            return methodologyType;
        }

        private XmlElement GetProcessingType(ProcessingEvent processing, XmlDocument doc)
        {
            XmlElement processingType = doc.CreateElement("d", "ProcessingEvent", NamespaceDataCollection);
            // Processing events have only an id attribute.
            XmlAttribute idAttr = doc.CreateAttribute("id");
            idAttr.Value = processing.Identifier.ToString();
            processingType.Attributes.Append(idAttr);

            // Control and cleaning operations each write a description and references to the
            // organizations involved.
            if (processing.ControlOperation != null)
            {
                XmlElement control = doc.CreateElement("d", "ControlOperation", NamespaceDataCollection);
                AddRepeatableXmlLangElement(control, "r", "Description", processing.ControlOperation.Description, doc);

                foreach (Organization organization in processing.ControlOperation.Organizations)
                {
                    control.AppendChild(GetReferenceType("d", "AgencyOrganizationReference", organization, doc));
                }

                processingType.AppendChild(control);
            }

            if (processing.CleaningOperation != null)
            {
                XmlElement cleaning = doc.CreateElement("d", "CleaningOperation", NamespaceDataCollection);
                AddRepeatableXmlLangElement(cleaning, "r", "Description", processing.CleaningOperation.Description, doc);

                foreach (Organization organization in processing.CleaningOperation.Organizations)
                {
                    cleaning.AppendChild(GetReferenceType("d", "AgencyOrganizationReference", organization, doc));
                }

                processingType.AppendChild(cleaning);
            }

            // Weighting uses an id attribute, which AddRepeatableIdentifiedElement sets to an
            // empty Guid.
            AddRepeatableIdentifiedElement(processingType, "d", "Weighting", processing.Weighting, doc);

            // DataAppraisalInformation is written when any of its three parts has a value.
            if (processing.ResponseRateDescription.HasValue || processing.SamplingError.HasValue || processing.OtherAppraisalProcess.HasValue)
            {
                XmlElement appraisal = doc.CreateElement("d", "DataAppraisalInformation", NamespaceDataCollection);
                // Only the best string of the response rate is written, with no language
                // attribute.
                if (!String.IsNullOrWhiteSpace(processing.ResponseRateDescription.Best))
                {
                    appraisal.AppendChild(GetSimpleElement("d", "ResponseRate", processing.ResponseRateDescription.Best, doc));
                }
                AddRepeatableXmlLangElement(appraisal, "d", "SamplingError", processing.SamplingError, doc);
                AddRepeatableXmlLangElement(appraisal, "d", "OtherAppraisalProcess", processing.OtherAppraisalProcess, doc);
                processingType.AppendChild(appraisal);
            }

            return processingType;
        }
    }
}
#nullable restore

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowSerializer : DDIWorkflowBase
    {

        #region Data Collection

        private XmlElement GetCollectionEventType(CollectionEvent collectionEvent, XmlDocument doc)
        {
            XmlElement collectionElem = doc.CreateElement(PREFIX_DATACOLLECTION, "CollectionEvent", NamespaceDataCollection);

            // Collection events are identified only by an id attribute.
            var attrId = doc.CreateAttribute("id");
            attrId.Value = collectionEvent.Identifier.ToString();
            collectionElem.Attributes.Append(attrId);

            {
                // data collector organization
                foreach (var dataCollectorOrg in collectionEvent.DataCollectorOrganizations)
                {
                    // Each data collector organization becomes a reference in the data collection
                    // prefix.
                    collectionElem.AppendChild(GetReferenceType(PREFIX_DATACOLLECTION, "DataCollectorOrganizationReference", dataCollectorOrg, doc));
                }
            }

            {
                // data source
                foreach (var dataSource in collectionEvent.DataSources)
                {
                    XmlElement srcElem = doc.CreateElement(PREFIX_DATACOLLECTION, "DataSource", NamespaceDataCollection);
                    AddRepeatableXmlLangElement(srcElem, PREFIX_DATACOLLECTION, "SourceDescription", dataSource.Description, doc);
                    // Source type is written only when not blank. Origin is written when a
                    // citation or a location exists.
                    if (!CodeValue.IsNullOrWhiteSpace(dataSource.SourceType))
                    {
                        srcElem.AppendChild(GetSimpleElement(PREFIX_DATACOLLECTION, "SourceType", dataSource.SourceType.Value, doc));
                    }
                    if (dataSource.Citation != null || dataSource.Location != null)
                    {
                        var originElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Origin", NamespaceDataCollection);
                        if (dataSource.Citation != null)
                        {
                            originElem.AppendChild(this.GetCitationType(dataSource.Citation, doc));
                        }
                        if (dataSource.Location != null)
                        {
                            originElem.AppendChild(this.GetSimpleElement(this.PREFIX_DATACOLLECTION, "OriginLocation", dataSource.Location.ToString(), doc));
                        }
                        srcElem.AppendChild(originElem);
                    }
                    AddRepeatableXmlLangElement(srcElem, this.PREFIX_DATACOLLECTION, "Characteristic", dataSource.Characteristic, doc);
                    collectionElem.AppendChild(srcElem);
                }
            }

            {
                // date collection date
                if (collectionEvent.DataCollectionDate != null)
                {
                    // A date that cannot be written is skipped.
                    var e = this.GetDateSpecificationType(this.PREFIX_DATACOLLECTION, "DataCollectionDate", collectionEvent.DataCollectionDate, doc);
                    if (e != null)
                    {
                        collectionElem.AppendChild(e);
                    }
                }
                // The frequency element reuses the event's collection date and adds the intended
                // frequency, so it is written only when a date exists and can be written.
                if (collectionEvent.DataCollectionFrequency != null && collectionEvent.DataCollectionDate != null)
                {
                    var freq = new DataCollectionFrequency()
                    {
                        IsRange = collectionEvent.DataCollectionDate.IsRange,
                        Date = collectionEvent.DataCollectionDate.Date,
                        DateRange = collectionEvent.DataCollectionDate.DateRange,
                        IntendedFrequency = collectionEvent.DataCollectionFrequency.IntendedFrequency
                    };
                    var e = this.GetDataCollectionFrequencyType(this.PREFIX_DATACOLLECTION, "DataCollectionFrequency", freq, doc);
                    if (e != null)
                    {
                        collectionElem.AppendChild(e);
                    }
                }

                // modes of collection
                foreach (var item in collectionEvent.ModesOfCollection)
                {
                    // Each mode, situation and action keeps its own identifier as the id of the
                    // first element written for it.
                    this.AddRepeatableIdentifiedElement(collectionElem, this.PREFIX_DATACOLLECTION, "ModeOfCollection", item.Description, doc, item.Identifier.ToString());
                }

                // situations
                foreach (var item in collectionEvent.CollectionSituations)
                {
                    this.AddRepeatableIdentifiedElement(collectionElem, this.PREFIX_DATACOLLECTION, "CollectionSituation", item.Description, doc, item.Identifier.ToString());
                }

                // actions
                foreach (var item in collectionEvent.ActionsToMinimizeLosses)
                {
                    this.AddRepeatableIdentifiedElement(collectionElem, this.PREFIX_DATACOLLECTION, "ActionToMinimizeLosses", item.Description, doc, item.Identifier.ToString());
                }
            }

            return collectionElem;
        }

        /// <summary>
        /// Gets a ConceptualComponent element
        /// </summary>
        /// <param name="conceptualComponent">A ConceptualComponent object</param>
        /// <param name="doc">The parent XmlDocument.</param>
        /// <returns>An XmlElement, as described in the DDI 3.x specification.</returns>
        public XmlElement GetConceptualComponentType(ConceptualComponent conceptualComponent, XmlDocument doc)
        {
            // Conceptual components are maintainable.
            XmlElement cc = doc.CreateElement(PREFIX_CONCEPT, "ConceptualComponent", NamespaceConcept);

            this.AddVersionInformation(cc, conceptualComponent, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(cc, this.PREFIX_CONCEPT, "ConceptualComponentModuleName", conceptualComponent.ItemName, doc);
            this.AddRepeatableXmlLangElement(cc, this.PREFIX_REUSABLE, "Description", conceptualComponent.Description, doc);
            // Label comes after description here, unlike most other modules.
            this.AddRepeatableXmlLangElement(cc, this.PREFIX_REUSABLE, "Label", conceptualComponent.Label, doc);

            // Coverage
            if (conceptualComponent.Coverage != null)
            {
                if (conceptualComponent.Coverage.HasValue)
                {
                    cc.AppendChild(this.GetCoverageType(conceptualComponent.Coverage, doc));
                }
            }

            // Other material
            foreach (var om in conceptualComponent.OtherMaterials)
            {
                cc.AppendChild(this.GetOtherMaterialType(om, doc, "OtherMaterial", PREFIX_REUSABLE));
            }

            // Concept Schemes
            Collection<XmlNode> schemes = new Collection<XmlNode>();
            Collection<Note> notes = new Collection<Note>();
            foreach (var cs in conceptualComponent.ConceptSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType(this.PREFIX_CONCEPT, "ConceptSchemeReference", cs, doc));
                }
                else
                {
                    schemes.Add(this.GetConceptSchemeType(cs, doc, notes));
                }
            }

            // Universe Schemes
            foreach (var us in conceptualComponent.UniverseSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType(this.PREFIX_CONCEPT, "UniverseSchemeReference", us, doc));
                }
                else
                {
                    schemes.Add(this.GetUniverseSchemeType(us, doc, notes));
                }
            }

            // The component's own custom fields are added after the scheme notes.
            this.AddCustomFields(conceptualComponent, notes, doc);

            foreach (var note in notes)
            {
                cc.AppendChild(this.GetNoteType(note, doc));
            }

            foreach (var scheme in schemes)
            {
                cc.AppendChild(scheme);
            }

            return cc;
        }

        public XmlElement GetDataCollectionType(DataCollection dataCollection, XmlDocument doc)
        {
            // Data collections are maintainable.
            XmlElement colModule = doc.CreateElement(PREFIX_DATACOLLECTION, "DataCollection", NamespaceDataCollection);

            this.AddVersionInformation(colModule, dataCollection, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(colModule, this.PREFIX_DATACOLLECTION, "DataCollectionModuleName", dataCollection.ItemName, doc);
            this.AddRepeatableXmlLangElement(colModule, this.PREFIX_REUSABLE, "Description", dataCollection.Description, doc);
            this.AddRepeatableXmlLangElement(colModule, this.PREFIX_REUSABLE, "Label", dataCollection.Label, doc);

            // Coverage
            if (dataCollection.Coverage != null)
            {
                if (dataCollection.Coverage.HasValue)
                {
                    colModule.AppendChild(this.GetCoverageType(dataCollection.Coverage, doc));
                }
            }

            // Other material
            foreach (var om in dataCollection.OtherMaterials)
            {
                colModule.AppendChild(this.GetOtherMaterialType(om, doc, "OtherMaterial", PREFIX_REUSABLE));
            }

            // Build collection
            // Schemes are not in a particular order in the schema for DataCollection

            Collection<XmlNode> schemes = new Collection<XmlNode>();
            Collection<Note> itemNotes = new Collection<Note>();

            // Methodology
            if (dataCollection.Methodology != null)
            {
                // Methodology that exists but is empty is left out.
                if (!dataCollection.Methodology.IsEmpty)
                {
                    // Method uses the version of the parent DataCollection
                    dataCollection.Methodology.Version = dataCollection.Version;

                    schemes.Add(this.GetMethodologyType(dataCollection.Methodology, doc));
                }
            }

            // Collection Events
            foreach (CollectionEvent collectionEvent in dataCollection.CollectionEvents)
            {
                // Collection events always come right after methodology.
                schemes.Add(this.GetCollectionEventType(collectionEvent, doc));
            }

            // Starts empty and nothing below adds to it.
            Collection<InterviewerInstructionScheme> iiSchemes = new Collection<InterviewerInstructionScheme>();

            // Question Schemes                    
            foreach (QuestionScheme qs in dataCollection.QuestionSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    // In concise mode only a reference is written. It uses the fixed "renbetra"
                    // prefix rather than the data collection prefix used for other references.
                    schemes.Add(this.GetReferenceType("renbetra", "QuestionSchemeReference", qs, doc));
                }
                else
                {
                    // Question items add their notes to itemNotes.
                    schemes.Add(this.GetQuestionSchemeType(qs, doc, itemNotes));
                }
            }

            // Control Construct Schemes
            foreach (ControlConstructScheme cs in dataCollection.ControlConstructSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType("renbetra", "ControlConstructSchemeReference", cs, doc));
                }
                else
                {
                    schemes.Add(this.GetControlConstructSchemeType(cs, doc, itemNotes));
                }
            }

            // Interviewer Instruction Schemes
            foreach (InterviewerInstructionScheme scheme in iiSchemes)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType("renbetra", "InterviewerInstructionSchemeReference", scheme, doc));
                }
                else
                {
                    schemes.Add(this.GetInterviewerInstructionSchemeType(scheme, doc));
                }
            }

            // Instruments
            foreach (var instrument in dataCollection.Instruments)
            {
                if (this.UseConciseBoundedDescription)
                {
                    schemes.Add(this.GetReferenceType("renbetra", "InstrumentReference", instrument, doc));
                }
                else
                {
                    // Instruments add their custom fields to itemNotes.
                    schemes.Add(this.GetInstrumentType(instrument, doc, itemNotes));
                }
            }

            // Processing Events
            foreach (ProcessingEvent pe in dataCollection.ProcessingEvents)
            {
                schemes.Add(this.GetProcessingType(pe, doc));
            }

            // Custom fields of the data collection itself come after the notes from its children.
            this.AddCustomFields(dataCollection, itemNotes, doc);

            foreach (var note in itemNotes)
            {
                colModule.AppendChild(this.GetNoteType(note, doc));
            }

            foreach (var scheme in schemes)
            {
                colModule.AppendChild(scheme);
            }

            return colModule;
        }

        public XmlElement GetInstrumentType(Instrument instrument, XmlDocument doc, Collection<Note> notes)
        {
            XmlElement result = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Instrument", this.NamespaceDataCollection);

            // Instruments are maintainable.
            this.AddVersionInformation(result, instrument, DdiSeparatedIdentificationType.Maintainable);

            // The instrument's custom fields go to the caller's notes, not into this element.
            this.AddCustomFields(instrument, notes, doc);
            this.AddRepeatableXmlLangElement(result, this.PREFIX_DATACOLLECTION, "InstrumentName", instrument.ItemName, doc);
            this.AddRepeatableXmlLangElement(result, this.PREFIX_REUSABLE, "Label", instrument.Label, doc);
            this.AddRepeatableXmlLangElement(result, this.PREFIX_REUSABLE, "Description", instrument.Description, doc);
            if (!CodeValue.IsNullOrWhiteSpace(instrument.Type))
            {
                result.AppendChild(this.GetSimpleElement(this.PREFIX_DATACOLLECTION, "Type", instrument.Type.Value, doc));
            }

            // Every instrument names the software that wrote the file, using the fixed revision
            // information.
            result.AppendChild(this.GetSoftwareType(doc));

            foreach (var uri in instrument.ExternalInstrumentLocations)
            {
                result.AppendChild(this.GetSimpleElement(this.PREFIX_DATACOLLECTION, "ExternalInstrumentLocation", uri.ToString(), doc));
            }

            // Link to the question
            if (instrument.Sequence != null)
            {
                // The instrument's top construct is linked through a ControlConstructReference. An
                // instrument with no sequence writes no link.
                result.AppendChild(this.GetReferenceType(PREFIX_DATACOLLECTION, "ControlConstructReference", instrument.Sequence, doc));
            }

            return result;
        }

        private XmlElement GetSoftwareType(Software software, XmlDocument doc)
        {
            XmlElement result = doc.CreateElement(PREFIX_REUSABLE, "Software", NamespaceReusable);
            // Software entries are identified only by an id attribute.
            XmlAttribute atId = doc.CreateAttribute("id");
            atId.Value = software.Identifier.ToString();
            result.Attributes.Append(atId);

            AddRepeatableXmlLangElement(result, PREFIX_REUSABLE, "Name", software.Name, doc);

            // Package and version are written only when not blank.
            if (!CodeValue.IsNullOrWhiteSpace(software.SoftwarePackage))
            {
                result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "SoftwarePackage", software.SoftwarePackage.Value, doc));
            }

            if (!string.IsNullOrWhiteSpace(software.Version))
            {
                result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Version", software.Version, doc));
            }
            AddRepeatableXmlLangElement(result, PREFIX_REUSABLE, "Description", software.Description, doc);

            // A date that cannot be written is skipped.
            if (software.Date != null)
            {
                var element = GetDateSpecificationType(PREFIX_REUSABLE, "Date", software.Date, doc);
                if (element != null)
                {
                    result.AppendChild(element);
                }
            }

            return result;
        }

        /// <summary>
        /// Creates a Software element describing the program and version that wrote the document.
        /// </summary>
        private XmlElement GetSoftwareType(XmlDocument doc)
        {
            XmlElement result = doc.CreateElement(PREFIX_REUSABLE, "Software", NamespaceReusable);
            XmlAttribute atId = doc.CreateAttribute("id");
            // The id, name, version, description and date all come from RevisionInfo, so every
            // instrument written by one build gets the same Software element.
            atId.Value = RevisionInfo.SoftwareId.ToString();
            result.Attributes.Append(atId);

            result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Name", RevisionInfo.ProgramName, doc));
            result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Version", RevisionInfo.RevisionString, doc));
            result.AppendChild(GetSimpleElement(PREFIX_REUSABLE, "Description", RevisionInfo.Description, doc));

            // Written with round-trip kind, so the date keeps its UTC, local or unspecified kind.
            result.AppendChild(GetDateType(PREFIX_REUSABLE, "Date", RevisionInfo.Date, doc));

            return result;
        }

        #endregion

        #region Logical Product

        public XmlElement GetCategorySchemeType(CategoryScheme scheme, XmlDocument doc)
        {
            // Category schemes are maintainable and live in the logical namespace.
            XmlElement catScheme = doc.CreateElement(PREFIX_LOGICAL, "CategoryScheme", this.NsManager.LookupNamespace(PREFIX_LOGICAL));

            this.AddVersionInformation(catScheme, scheme, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(catScheme, this.PREFIX_LOGICAL, "CategorySchemeName", scheme.ItemName, doc);

            this.AddRepeatableXmlLangElement(catScheme, this.PREFIX_REUSABLE, "Label", scheme.Label, doc);
            this.AddRepeatableXmlLangElement(catScheme, this.PREFIX_REUSABLE, "Description", scheme.Description, doc);

            // Each category is written as a renbetra reference or in full.
            foreach (Category category in scheme.Categories)
            {
                if (this.UseConciseBoundedDescription)
                {
                    catScheme.AppendChild(this.GetReferenceType("renbetra", "CategoryReference", category, doc));
                }
                else
                {
                    catScheme.AppendChild(this.GetCategoryType(category, doc));
                }
            }

            return catScheme;
        }

        public XmlElement GetCategoryType(Category category, XmlDocument doc)
        {
            XmlElement cat = doc.CreateElement(PREFIX_LOGICAL, "Category", this.NsManager.LookupNamespace(PREFIX_LOGICAL));

            // Categories use the default Versionable type: id, version and versionDate attributes
            // plus an r:UserID with their agency:guid:version identifier.
            this.AddVersionInformation(cat, category);

            var isMissingAttribute = doc.CreateAttribute("missing");
            // missing is written as "true" or "false".
            isMissingAttribute.Value = System.Xml.XmlConvert.ToString(category.IsMissing);
            cat.Attributes.Append(isMissingAttribute);

            AddRepeatableXmlLangElement(cat, PREFIX_LOGICAL, "CategoryName", category.ItemName, doc);

            AddRepeatableXmlLangElement(cat, PREFIX_REUSABLE, "Label", category.Label, doc);
            AddRepeatableXmlLangElement(cat, PREFIX_REUSABLE, "Description", category.Description, doc);

            return cat;
        }

        public XmlElement GetQuestionSchemeType(QuestionScheme scheme, XmlDocument doc, Collection<Note> itemNotes)
        {
            XmlElement qs = doc.CreateElement(this.PREFIX_DATACOLLECTION, "QuestionScheme", this.NamespaceDataCollection);

            // Question schemes are maintainable and belong to the data collection namespace.
            this.AddVersionInformation(qs, scheme, DdiSeparatedIdentificationType.Maintainable);

            this.AddRepeatableXmlLangElement(qs, this.PREFIX_DATACOLLECTION, "QuestionSchemeName", scheme.ItemName, doc);

            this.AddRepeatableXmlLangElement(qs, this.PREFIX_REUSABLE, "Label", scheme.Label, doc);
            this.AddRepeatableXmlLangElement(qs, this.PREFIX_REUSABLE, "Description", scheme.Description, doc);

            foreach (Question question in scheme.Questions)
            {
                XmlElement elem;
                if (this.UseConciseBoundedDescription)
                {
                    elem = this.GetReferenceType("renbetra", "QuestionReference", question, doc);
                }
                else
                {
                    // Question items add their notes to the caller's collection.
                    elem = this.GetQuestionItemType(question, doc, itemNotes);
                }
                qs.AppendChild(elem);
            }


            return qs;
        }

        public XmlElement GetQuestionItemType(Question question, XmlDocument doc, Collection<Note> notes)
        {
            XmlElement element = doc.CreateElement(this.PREFIX_DATACOLLECTION, "QuestionItem", this.NamespaceDataCollection);

            // Questions are versionable by default.
            this.AddVersionInformation(element, question);

            this.AddCustomFields(question, notes, doc);
            this.AddRepeatableXmlLangElement(element, this.PREFIX_DATACOLLECTION, "QuestionItemName", question.ItemName, doc);

            // Multilingual question text
            foreach (string culture in question.QuestionText.KeysWithValues)
            {
                element.AppendChild(this.GetDynamicTextType(this.PREFIX_DATACOLLECTION, "QuestionText", culture, question.QuestionText[culture], doc));

            }

            this.AddRepeatableXmlLangElement(element, this.PREFIX_DATACOLLECTION, "QuestionIntent", question.QuestionIntent, doc);

            // This note is written for every question, whatever its domain count.
            notes.Add(new Note(question.CompositeId, "renbetra:MultipleResponseDomainHandling", question.MultipleResponseDomainType.ToString()));
            // More than one domain is wrapped in StructuredMixedResponseDomain. Zero domains get a
            // placeholder text domain, and exactly one is written directly.
            if (question.ResponseDomains.Count > 1)
            {
                var structuredElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "StructuredMixedResponseDomain", this.NamespaceDataCollection);

                foreach (ResponseDomain responseDomain in question.ResponseDomains)
                {
                    var codeDomain = responseDomain as CodeDomain;
                    // Code domains with no code list are not written, while every other domain is.
                    if ((codeDomain == null) || (codeDomain != null && codeDomain.Codes != null))
                    {
                        structuredElem.AppendChild(this.GetRepresentationType(responseDomain, doc, false));
                    }

                    if (codeDomain != null)
                    {
                        if (codeDomain.Codes != null)
                        {
                            // The note content joins the code list Guid and the choice type with
                            // ":", for example "<guid>:SelectUpToN".
                            notes.Add(new Note(question.CompositeId, "renbetra:MultipleChoiceType", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.MultipleChoiceType.ToString()));
                            if (codeDomain.MultipleChoiceType == MultipleChoiceType.SelectUpToN)
                            {
                                if (codeDomain.SelectUpTo != null)
                                {
                                    if (codeDomain.SelectUpTo.HasValue)
                                    {
                                        // For SelectUpToN a second note gives the limit in the
                                        // same form, such as "<guid>:3".
                                        notes.Add(new Note(question.CompositeId, "renbetra:SelectUpTo", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.SelectUpTo.Value.ToString()));
                                    }
                                }
                            }
                        }
                    }
                }

                element.AppendChild(structuredElem);
            }
            else if (question.ResponseDomains.Count == 0)
            {
                // this is not something you'd normally want to do but Renbetra does it
                var textDomain = new TextDomain() { Regex = "DeleteMe" };
                element.AppendChild(this.GetRepresentationType(textDomain, doc, false));
            }
            else
            {
                // The single-domain branch uses the same rule and the same notes as the mixed
                // branch.
                var codeDomain = question.ResponseDomains[0] as CodeDomain;
                if ((codeDomain == null) || (codeDomain != null && codeDomain.Codes != null))
                {
                    element.AppendChild(this.GetRepresentationType(question.ResponseDomains[0], doc, false));
                }

                if (codeDomain != null)
                {
                    if (codeDomain.Codes != null)
                    {
                        notes.Add(new Note(question.CompositeId, "renbetra:MultipleChoiceType", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.MultipleChoiceType.ToString()));
                        if (codeDomain.MultipleChoiceType == MultipleChoiceType.SelectUpToN)
                        {
                            if (codeDomain.SelectUpTo != null)
                            {
                                if (codeDomain.SelectUpTo.HasValue)
                                {
                                    notes.Add(new Note(question.CompositeId, "renbetra:SelectUpTo", codeDomain.Codes.Identifier.ToString() + ":" + codeDomain.SelectUpTo.Value.ToString()));
                                }
                            }
                        }
                    }
                }
            }

            // Concept references come after the response domain.
            foreach (var concept in question.Concepts)
            {
                var conceptReference = this.GetReferenceType(this.PREFIX_DATACOLLECTION, "ConceptReference", concept, doc);
                element.AppendChild(conceptReference);
            }

            // Times under a millisecond are treated as unset. 90.5 seconds is written as "90.500"
            // with invariant formatting.
            if (question.EstimatedTime.TotalSeconds >= 0.001)
            {
                notes.Add(new Note(question.CompositeId, "renbetra:QuestionEstimatedTime", question.EstimatedTime.TotalSeconds.ToString("F3", CultureInfo.InvariantCulture)));
            }

            // Interviewer instructions become a note in their 3.1 string form.
            if (question.InterviewerInstructions.HasValue)
            {
                notes.Add(new Note(question.CompositeId, "extension:QuestionInstruction", question.InterviewerInstructions.ToString31Serialization()));
            }

            // External aids are written as d:ExternalAid elements built like other materials.
            foreach (var om in question.ExternalAids)
            {
                element.AppendChild(this.GetOtherMaterialType(om, doc, "ExternalAid", PREFIX_DATACOLLECTION));
            }

            return element;
        }

        private void AddCommonRepresentationType(ResponseDomain responseDomain, XmlElement domain, XmlDocument doc, bool isRepresentation)
        {
            // Missing values
            string missingValue = default(string);
            // Several missing values are joined with single spaces, so ["-9", "-8"] becomes
            // missingValue="-9 -8". An empty result writes no attribute.
            if (responseDomain.MissingValues.Count == 1)
            {
                missingValue = responseDomain.MissingValues[0];
            }
            else if (responseDomain.MissingValues.Count > 1)
            {
                missingValue = responseDomain.MissingValues[0];
                for (int i = 1; i < responseDomain.MissingValues.Count; i++)
                {
                    missingValue = missingValue + " " + responseDomain.MissingValues[i];
                }
            }

            if (!string.IsNullOrEmpty(missingValue))
            {
                XmlAttribute attrMV = doc.CreateAttribute("missingValue");
                attrMV.Value = missingValue;
                domain.Attributes.Append(attrMV);
            }

            // Blank is missing value
            XmlAttribute attrIsBlank = doc.CreateAttribute("blankIsMissingValue");
            attrIsBlank.Value = XmlConvert.ToString(responseDomain.BlankIsMissingValue);
            domain.Attributes.Append(attrIsBlank);

            // Hierarchy
            if (responseDomain.ClassificationLevel != CategoryRelation.NoRelation)
            {
                XmlAttribute attrType = doc.CreateAttribute("classificationLevel");
                attrType.Value = Enum.GetName(typeof(CategoryRelation), responseDomain.ClassificationLevel);
                domain.Attributes.Append(attrType);
            }

            // Label and Description are written only for question domains, not for variable
            // representations. Text domain labels use the r namespace and the others use d.
            if (!isRepresentation)
            {
                //Skip these if it's being used in a Question Response Domain.
                if (responseDomain is TextDomain)
                {
                    AddRepeatableXmlLangElement(domain, this.PREFIX_REUSABLE, "Label", responseDomain.Label, doc);
                }
                else
                {
                    AddRepeatableXmlLangElement(domain, this.PREFIX_DATACOLLECTION, "Label", responseDomain.Label, doc);
                }
                this.AddRepeatableXmlLangElement(domain, this.PREFIX_REUSABLE, "Description", responseDomain.Description, doc);
            }
        }

        //Wrapper for backward compatibility.
        private XmlElement GetRepresentationType(ResponseDomain responseDomain, XmlDocument doc, bool isRepresentation)
        {
            // The suffix "Domain" gives names such as d:TextDomain, d:CodeDomain, d:NumericDomain
            // and d:DateTimeDomain.
            return this.GetRepresentationType(responseDomain, doc, "Domain", PREFIX_DATACOLLECTION, this.NamespaceDataCollection, isRepresentation);
        }

        //This method is for DDI 3.2 support, allowing us to reuse in either direction, such as these same ResponseDomains into Studies or eventually RepresentationSchemes.
        private XmlElement GetRepresentationType(ResponseDomain responseDomain, XmlDocument doc, string elementSuffix, string namespacePrefix, string namespaceURI, bool isRepresentation)
        {
            // The element name is the domain kind plus the suffix, so variable representations get
            // names such as l:TextRepresentation.
            if (responseDomain is TextDomain)
            {
                var td = responseDomain as TextDomain;
                var domain = doc.CreateElement(namespacePrefix, "Text" + elementSuffix, namespaceURI);

                // Length and regex attributes are added only when set.
                if (td.MaxLength.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("maxLength");
                    attrWidth.Value = XmlConvert.ToString(td.MaxLength.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (td.MinLength.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("minLength");
                    attrWidth.Value = XmlConvert.ToString(td.MinLength.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (!string.IsNullOrEmpty(td.Regex))
                {
                    XmlAttribute attrRegex = doc.CreateAttribute("regExp");
                    attrRegex.Value = td.Regex;
                    domain.Attributes.Append(attrRegex);
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is CodeDomain)
            {
                var cd = responseDomain as CodeDomain;
                var domain = doc.CreateElement(namespacePrefix, "Code" + elementSuffix, namespaceURI);

                // Reference to code list
                if (cd.Codes != null)
                {
                    // The code list reference always uses the r prefix, whatever namespace the
                    // domain uses.
                    domain.AppendChild(GetReferenceType("r", "CodeSchemeReference", cd.Codes, doc));
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is NumericDomain)
            {
                var nd = responseDomain as NumericDomain;
                var domain = doc.CreateElement(namespacePrefix, "Numeric" + elementSuffix, namespaceURI);

                // Type                   
                var attrType = doc.CreateAttribute("type");
                // The type attribute is always added. Its value is set only when a numeric type
                // exists.
                domain.Attributes.Append(attrType);

                if (nd.NumericType != null)
                {
                    attrType.Value = nd.NumericType.Value;
                }

                // Scale, decimal positions and interval are each added only when set. Values
                // cleared by validation are therefore left out.
                if (nd.Scale.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("scale");
                    attrWidth.Value = XmlConvert.ToString(nd.Scale.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (nd.DecimalPositions.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("decimalPositions");
                    attrWidth.Value = XmlConvert.ToString(nd.DecimalPositions.Value);
                    domain.Attributes.Append(attrWidth);
                }

                if (nd.Interval.HasValue)
                {
                    XmlAttribute attrWidth = doc.CreateAttribute("interval");
                    attrWidth.Value = XmlConvert.ToString(nd.Interval.Value);
                    domain.Attributes.Append(attrWidth);
                }

                // Range
                if (nd.Low.HasValue || nd.High.HasValue)
                {
                    domain.AppendChild(GetNumberRangeType(PREFIX_REUSABLE, "NumberRange", nd.Low, nd.High, doc));
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is DateTimeDomain)
            {
                var dd = responseDomain as DateTimeDomain;

                var domain = doc.CreateElement(namespacePrefix, "DateTime" + elementSuffix, namespaceURI);

                // The date-time type and format attributes are each optional.
                if (dd.DateTimeType != null)
                {
                    var attrType = doc.CreateAttribute("type");
                    attrType.Value = dd.DateTimeType.Value;
                    domain.Attributes.Append(attrType);
                }

                if (!string.IsNullOrEmpty(dd.DateFormat))
                {
                    var attrFormat = doc.CreateAttribute("format");
                    attrFormat.Value = dd.DateFormat;
                    domain.Attributes.Append(attrFormat);
                }

                this.AddCommonRepresentationType(responseDomain, domain, doc, isRepresentation);

                return domain;
            }
            else if (responseDomain is ResponseText)
            {
                var dd = responseDomain as ResponseText;

                // Response text ignores the suffix and namespace arguments and is always written
                // as d:ResponseText.
                var domain = doc.CreateElement(PREFIX_DATACOLLECTION, "ResponseText", NamespaceDataCollection);

                // With several audiences each language gets a div holding one inner div per
                // audience. A language whose audiences are all blank is left out.
                if (dd.Text.HasMultipleAudiences)
                {
                    foreach (var culture in dd.Text.KeysWithValuesInAnyAudience)
                    {
                        var literalTextElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "LiteralText", this.NamespaceDataCollection);

                        var textElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Text", this.NamespaceDataCollection);
                        literalTextElem.AppendChild(textElem);

                        this.AddXmlLangAttribute(textElem, culture, doc);

                        var divCount = 0;
                        var textValueElem = this.GetMultipleAudiencesDiv(dd.Text, culture, doc);
                        divCount = textValueElem.ChildNodes.Count;

                        textElem.AppendChild(textValueElem);

                        if (divCount > 0)
                        {
                            domain.AppendChild(literalTextElem);
                        }
                    }
                }
                else
                {
                    foreach (var culture in dd.Text.KeysWithValues)
                    {
                        var literalTextElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "LiteralText", this.NamespaceDataCollection);

                        var textElem = doc.CreateElement(this.PREFIX_DATACOLLECTION, "Text", this.NamespaceDataCollection);
                        literalTextElem.AppendChild(textElem);

                        this.AddXmlLangAttribute(textElem, culture, doc);

                        // A blank text leaves its LiteralText unattached.
                        if (!string.IsNullOrWhiteSpace(dd.Text[culture]))
                        {
                            textElem.AppendChild(doc.CreateTextNode(dd.Text[culture]));

                            domain.AppendChild(literalTextElem);
                        }
                    }
                }

                return domain;
            }
            else
            {
                // Any other response domain type makes serialization fail.
                throw new InvalidOperationException("Unknown response domain");
            }
        }

        private void AddXmlLangAttribute(XmlElement element, string culture, XmlDocument doc)
        {
            // An empty culture adds no xml:lang attribute.
            if (!string.IsNullOrEmpty(culture))
            {
                var attrXmlLang = doc.CreateAttribute("xml:lang");
                attrXmlLang.Value = culture;
                element.Attributes.Append(attrXmlLang);
            }
        }

        #endregion
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{

public partial class DDIWorkflowSerializer : DDIWorkflowBase
{
    private XmlElement GetNumberRangeType(string prefix, string elementName, decimal? low, decimal? high, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

        if (low.HasValue)
        {
            // Bounds are written with the r prefix and in invariant decimal form. An unset bound
            // writes nothing.
            element.AppendChild(GetSimpleElement("r", "Low", XmlConvert.ToString(low.Value), doc));
        }

        if (high.HasValue)
        {
            element.AppendChild(GetSimpleElement("r", "High", XmlConvert.ToString(high.Value), doc));
        }

        return element;
    }

    private XmlElement GetDynamicTextType(string prefix, string elementName, string culture, string text, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
        // Unlike AddXmlLangAttribute, xml:lang is always added here, even when the culture is
        // empty.
        XmlAttribute att = doc.CreateAttribute("xml:lang");
        att.Value = culture;
        element.Attributes.Append(att);

        XmlElement literalText = doc.CreateElement("d", "LiteralText", NamespaceDataCollection);
        element.AppendChild(literalText);

        // The text goes through GetStructuredSimpleElement, so text that parses as XML is imported
        // as elements rather than escaped.
        literalText.AppendChild(GetStructuredSimpleElement("d", "Text", text, doc));

        return element;
    }

    private XmlElement GetCodeType(string prefix, string elementName, Condition condition, XmlDocument doc)
    {
        SourceCodeCollection codes = new SourceCodeCollection();

        // A null condition or a null expression list gives an empty collection, and the overload
        // below then writes a placeholder.
        if (condition != null && condition.SourceCodeExpressions != null)
        {
            foreach (SourceCode code in condition.SourceCodeExpressions)
            {
                codes.Add(code);
            }
        }

        return GetCodeType(prefix, elementName, codes, doc);
    }

    private XmlElement GetCodeType(string prefix, string elementName, SourceCodeCollection codes, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

        // With no source code a warning is logged and a placeholder Code of "Not Specified" in
        // language "Not Specified" is written.
        if (codes.Count == 0)
        {
            Logger.Instance.Log.Warn("No source code specified");
            SourceCode code = new SourceCode("Not Specified", "Not Specified");
            XmlElement ce = GetSimpleElement("r", "Code", code.Code, doc);
            XmlAttribute cea = doc.CreateAttribute("programmingLanguage");
            cea.Value = code.Language;
            ce.Attributes.Append(cea);
            element.AppendChild(ce);
        }
        else
        {
            // Each source expression becomes an r:Code element with a programmingLanguage
            // attribute.
            foreach (SourceCode code in codes)
            {
                XmlElement ce = GetSimpleElement("r", "Code", code.Code, doc);
                XmlAttribute cea = doc.CreateAttribute("programmingLanguage");
                cea.Value = code.Language;
                ce.Attributes.Append(cea);
                element.AppendChild(ce);
            }
        }

        return element;
    }

    public XmlElement GetComputationItemType(ActionActivity action, XmlDocument doc, Collection<Note> triples)
    {
        XmlElement computationItem = doc.CreateElement("d", "ComputationItem", NamespaceDataCollection);
        // Computation items are versionable.
        AddVersionInformation(computationItem, action, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(computationItem, "d", "ConstructName", action.ItemName, doc);

        AddRepeatableXmlLangElement(computationItem, "r", "Label", action.Label, doc);
        AddRepeatableXmlLangElement(computationItem, "r", "Description", action.Description, doc);

        // The action's source code is written through GetCodeType, so an action with no code gets
        // the placeholder.
        computationItem.AppendChild(GetCodeType("d", "Code", action.ActionSourceCode, doc));

        return computationItem;
    }

    public XmlElement GetQuestionConstructType(QuestionActivity question, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "QuestionConstruct", NamespaceDataCollection);
        // Question constructs are versionable and link to their question by reference only.
        AddVersionInformation(element, question, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", question.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", question.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", question.Description, doc);

        if (question.Question != null)
        {
            XmlElement qRef = GetReferenceType("d", "QuestionReference", question.Question, doc);
            element.AppendChild(qRef);
        }
        return element;
    }

    public XmlElement GetControlConstructSchemeType(ControlConstructScheme scheme, XmlDocument doc, Collection<Note> triples)
    {
        XmlElement element = doc.CreateElement("d", "ControlConstructScheme", NamespaceDataCollection);
        // Control construct schemes are maintainable.
        AddVersionInformation(element, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(element, "d", "ControlConstructSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", scheme.Description, doc);

        foreach (IVersionable cc in scheme.ControlConstructs)
        {
            // A null result is skipped, but GetControlConstructType throws rather than returning
            // null for an unknown type.
            XmlElement ce = GetControlConstructType(cc, doc, triples);
            if (ce != null)
            {
                element.AppendChild(ce);
            }
        }

        return element;
    }

    private XmlElement GetControlConstructType(IVersionable cc, XmlDocument doc, Collection<Note> triples)
    {
        // Types are tested in this fixed order. Each branch writes either a renbetra reference or
        // the full element.
        if (cc is ActionActivity)
        {
            // In concise bounded description mode each construct is written as a reference in the
            // renbetra namespace instead of its full element, so nothing beneath it is serialized
            // here.
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "ComputationItemReference", cc, doc);
            }
            return GetComputationItemType((ActionActivity)cc, doc, triples);
        }
        else if (cc is CustomIfElseActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "IfThenElseReference", cc, doc);
            }
            return GetIfThenElseType((CustomIfElseActivity)cc, doc);
        }
        else if (cc is CustomLoopActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "LoopReference", cc, doc);
            }
            return GetLoopType((CustomLoopActivity)cc, doc);
        }
        else if (cc is QuestionActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "QuestionConstructReference", cc, doc);
            }
            return GetQuestionConstructType((QuestionActivity)cc, doc);
        }
        else if (cc is CustomUntilActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "RepeatUntilReference", cc, doc);
            }
            return GetRepeatUntilType((CustomUntilActivity)cc, doc);
        }
        else if (cc is CustomWhileActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "RepeatWhileReference", cc, doc);
            }
            return GetRepeatWhileType((CustomWhileActivity)cc, doc);
        }
        else if (cc is CustomSequenceActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "SequenceReference", cc, doc);
            }
            return GetSequenceType((CustomSequenceActivity)cc, doc, triples);
        }
        else if (cc is StatementActivity)
        {
            if (this.UseConciseBoundedDescription)
            {
                return GetReferenceType("renbetra", "StatementItemReference", cc, doc);
            }
            return GetStatementItemType((StatementActivity)cc, doc, triples);
        }

        // A construct type not handled above makes serialization fail.
        throw new InvalidOperationException("Unknown control construct");
    }

    public XmlElement GetStatementItemType(StatementActivity statement, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("d", "StatementItem", NamespaceDataCollection);
        // Statement items are versionable.
        AddVersionInformation(element, statement, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", statement.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", statement.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", statement.Description, doc);

        // A statement with no display text only logs a warning and is still written.
        if (statement.StatementText.KeysWithValues.Count == 0)
        {
            Logger.Instance.Log.Warn("No statement Display text found");
        }

        foreach (string culture in statement.StatementText.KeysWithValues)
        {
            element.AppendChild(GetDynamicTextType("d", "DisplayText", culture, statement.StatementText[culture], doc));
        }

        if (statement.InterviewerInstructions.HasValue)
        {
            // Interviewer instructions become a note in their 3.1 string form.
            notes.Add(new Note(statement.CompositeId, "extension:StatementInstruction", statement.InterviewerInstructions.ToString31Serialization()));
        }

        return element;
    }

    public XmlElement GetRepeatWhileType(CustomWhileActivity repeatWhile, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "RepeatWhile", NamespaceDataCollection);
        AddVersionInformation(element, repeatWhile, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", repeatWhile.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", repeatWhile.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", repeatWhile.Description, doc);

        // The condition always writes a Code element, using the placeholder when no code is set.
        element.AppendChild(GetCodeType("d", "WhileCondition", repeatWhile.Condition, doc));

        IVersionable child = repeatWhile.ChildSequence;
        // The body is linked by reference. A loop with no child sequence writes no link.
        if (child != null)
        {
            element.AppendChild(GetReferenceType("d", "WhileConstructReference", child, doc));
        }
        return element;
    }

    public XmlElement GetRepeatUntilType(CustomUntilActivity repeatUntil, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "RepeatUntil", NamespaceDataCollection);
        AddVersionInformation(element, repeatUntil, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", repeatUntil.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", repeatUntil.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", repeatUntil.Description, doc);

        // Same layout as RepeatWhile, with UntilCondition and UntilConstructReference.
        element.AppendChild(GetCodeType("d", "UntilCondition", repeatUntil.Condition, doc));

        IVersionable child = repeatUntil.ChildSequence;
        if (child != null)
        {
            element.AppendChild(GetReferenceType("d", "UntilConstructReference", child, doc));
        }
        return element;
    }

    public XmlElement GetLoopType(CustomLoopActivity loop, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "Loop", NamespaceDataCollection);
        AddVersionInformation(element, loop, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", loop.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", loop.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", loop.Description, doc);

        // Initial value, loop condition and step are each written through GetCodeType, so missing
        // ones get placeholder code.
        element.AppendChild(GetCodeType("d", "InitialValue", loop.InitialValue, doc));
        element.AppendChild(GetCodeType("d", "LoopWhile", loop.Condition, doc));
        element.AppendChild(GetCodeType("d", "StepValue", loop.StepValue, doc));

        IVersionable child = loop.ChildSequence;
        if (child != null)
        {
            element.AppendChild(GetReferenceType("d", "ControlConstructReference", child, doc));
        }
        return element;
    }

    public XmlElement GetIfThenElseType(CustomIfElseActivity ifElse, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "IfThenElse", NamespaceDataCollection);
        AddVersionInformation(element, ifElse, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", ifElse.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", ifElse.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", ifElse.Description, doc);

        // The first branch supplies the If condition and the Then reference.
        if (ifElse.Branches.Count > 0 && ifElse.Branches[0] != null)
        {
            CustomIfElseBranchActivity ifBranch = ifElse.Branches[0];
            element.AppendChild(GetCodeType("d", "IfCondition", ifBranch.Condition, doc));

            IVersionable child = ifBranch.ChildSequence;
            if (child != null)
            {
                element.AppendChild(GetReferenceType("d", "ThenConstructReference", child, doc));
            }
        }
        else
        {
            // With no branches, or a null first branch, a warning is logged and an empty condition
            // and an empty "EmptyReference" Then reference are written.
            Logger.Instance.Log.Warn("No branches in if than else");

            Condition condition = new Condition();
            element.AppendChild(GetCodeType("d", "IfCondition", condition, doc));

            element.AppendChild(GetReferenceType("d", "ThenConstructReference", Guid.Empty, 0, "EmptyReference", doc, false));
        }

        // Support for multiple else if nodes
        for (int i = 1; i < ifElse.Branches.Count; i++)
        {
            CustomIfElseBranchActivity elseIfBranch = ifElse.Branches[i];

            XmlElement elseIfElement = doc.CreateElement("d", "ElseIf", NamespaceDataCollection);
            elseIfElement.AppendChild(GetCodeType("d", "IfCondition", elseIfBranch.Condition, doc));

            IVersionable child = elseIfBranch.ChildSequence;
            if (child != null)
            {
                elseIfElement.AppendChild(GetReferenceType("d", "ThenConstructReference", child, doc));
            }

            element.AppendChild(elseIfElement);
        }

        return element;
    }

    public XmlElement GetSequenceType(CustomSequenceActivity sequence, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("d", "Sequence", NamespaceDataCollection);
        AddVersionInformation(element, sequence, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "ConstructName", sequence.ItemName, doc);

        AddRepeatableXmlLangElement(element, "r", "Label", sequence.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", sequence.Description, doc);

        // The execution order is written as a note by enum name, and only when it is not the
        // default.
        if (sequence.ExecutionOrder != default(SequenceExecutionOrder))
        {
            notes.Add(new Note(sequence.CompositeId, "renbetra:SequenceOrder", Enum.GetName(typeof(SequenceExecutionOrder), sequence.ExecutionOrder)));
        }

        // Prefer embedded children over referenced children.
        if (sequence.Activities.Count > 0 || sequence.ChildrenDereferenced)
        {
            foreach (IVersionable child in sequence.Activities)
            {
                if (child != null)
                {
                    XmlElement childRefElement = GetReferenceType("d", "ControlConstructReference", child, doc);
                    string ddiType;

                    // When the child's type maps to a DDI type name, a URN such as
                    // "urn:ddi:<agency>:<type>:<guid>:2.0.0" for version 2 is inserted as the
                    // first child of the reference.
                    if (DdiItemType.TryGetDdiTypeOfObject(child.ItemType, out ddiType))
                    {
                        XmlElement urn = GetSimpleElement("r", "URN", string.Format("urn:ddi:{0}:{1}:{2}:{3}.0.0", child.AgencyId, ddiType, child.Identifier, child.Version), doc);
                        childRefElement.InsertBefore(urn, childRefElement.FirstChild);
                    }

                    element.AppendChild(childRefElement);
                }
            }
        }
        else
        {
            // Stored references are written as references, with no URN.
            foreach (IdentifierTriple childRef in sequence.ItemReferences)
            {
                XmlElement childRefElement = GetReferenceType("d", "ControlConstructReference", childRef, doc);
                element.AppendChild(childRefElement);
            }
        }
        return element;
    }

    public XmlElement GetInterviewerInstructionSchemeType(InterviewerInstructionScheme scheme, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "InterviewerInstructionScheme", NamespaceDataCollection);
        // Interviewer instruction schemes are maintainable.
        AddVersionInformation(element, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(element, "d", "InterviewerInstructionSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", scheme.Description, doc);

        // In concise mode each instruction becomes only a renbetra reference. Otherwise its full
        // Instruction element is embedded.
        foreach (InterviewerInstruction instruction in scheme.InterviewerInstructions)
        {
            XmlElement instructionElement;
            if (this.UseConciseBoundedDescription)
            {
                instructionElement = GetReferenceType("renbetra", "InstructionReference", instruction, doc);
            }
            else
            {
                instructionElement = GetInstructionType(instruction, doc);
            }
            element.AppendChild(instructionElement);
        }
        return element;
    }

    public XmlElement GetInstructionType(InterviewerInstruction instruction, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("d", "Instruction", NamespaceDataCollection);
        // Instructions are versionable.
        AddVersionInformation(element, instruction, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "d", "InstructionName", instruction.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", instruction.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", instruction.Description, doc);

        // Each language with text becomes one InstructionText built through GetDynamicTextType.
        foreach (string culture in instruction.Instructions.KeysWithValues)
        {
            XmlElement instructionText = GetDynamicTextType("d", "InstructionText", culture, instruction.Instructions[culture], doc);
            element.AppendChild(instructionText);
        }
        return element;
    }

    public XmlElement GetUniverseSchemeType(UniverseScheme scheme, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("c", "UniverseScheme", NsManager.LookupNamespace("c"));
        // Universe schemes are maintainable and live in the concept namespace.
        AddVersionInformation(element, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(element, "c", "UniverseSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(element, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", scheme.Description, doc);

        foreach (Universe universe in scheme.Universes)
        {
            XmlElement uElement;
            if (this.UseConciseBoundedDescription)
            {
                uElement = GetReferenceType("renbetra", "UniverseReference", universe, doc);
            }
            else
            {
                // Universes add their custom-field notes to the caller's collection.
                uElement = GetUniverseType(universe, doc, notes);
            }
            element.AppendChild(uElement);
        }
        return element;
    }

    public XmlElement GetOrganizationType(Organization organization, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("a", "Organization", NsManager.LookupNamespace("a"));
        // Organizations are versionable.
        AddVersionInformation(element, organization, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "a", "OrganizationName", organization.ItemName, doc);
        AddRepeatableXmlLangElement(element, "a", "Nickname", organization.Nickname, doc);

        AddCustomFields(organization, notes, doc);

        {
            // The maintenance agency id is always written, with its registryID attribute, even
            // when the values are empty.
            XmlElement it = GetSimpleElement("a", "DDIMaintenanceAgencyID", organization.OrganizationId, doc);
            XmlAttribute itAtt = doc.CreateAttribute("registryID");
            itAtt.Value = organization.OrganizationIDRegistryId;
            it.Attributes.Append(itAtt);
            element.AppendChild(it);
        }

        AddRepeatableXmlLangElement(element, "r", "Description", organization.Description, doc);

        foreach (CodeValue keyword in organization.Keywords)
        {
            // Keywords are always tagged as English.
            element.AppendChild(GetInternationalString("a", "Keyword", "en", keyword.Value, doc));
        }

        foreach (Location location in organization.Locations)
        {
            element.AppendChild(GetLocationType(location, doc));
        }

        // The image URI is written only when set.
        if (organization.OrganizationImageUri != null)
        {
            element.AppendChild(GetSimpleElement("r", "Image", organization.OrganizationImageUri.ToString(), doc));
        }

        return element;
    }

    public XmlElement GetVariableType(Variable variable, XmlDocument doc, Collection<Note> notes)
    {
        XmlElement element = doc.CreateElement("l", "Variable", NamespaceLogical);

        // Custom fields go to the caller's notes. The variable element itself is started next.
        AddCustomFields(variable, notes, doc);
        AddVersionInformation(element, variable, DdiSeparatedIdentificationType.Versionable);

        AddRepeatableXmlLangElement(element, "l", "VariableName", variable.ItemName, doc);

        AddRepeatableXmlLangElement(element, "r", "Label", variable.Label, doc);
        AddRepeatableXmlLangElement(element, "r", "Description", variable.Description, doc);

        // References come in the order universes, concept, source questions.
        foreach (Universe universe in variable.Universes)
        {
            element.AppendChild(GetReferenceType("r", "UniverseReference", universe, doc));
        }

        if (variable.Concept != null)
        {
            element.AppendChild(GetReferenceType("l", "ConceptReference", variable.Concept, doc));
        }

        foreach (Question question in variable.SourceQuestions)
        {
            element.AppendChild(GetReferenceType("l", "QuestionReference", question, doc));
        }

        // Response and analysis units are always written, as empty elements when unset.
        element.AppendChild(GetSimpleElement("l", "ResponseUnit", variable.ResponseUnit, doc));
        element.AppendChild(GetSimpleElement("r", "AnalysisUnit", variable.AnalysisUnit, doc));

        // isWeight is written whenever a numeric representation object exists, even if the active
        // representation type is not numeric.
        if (variable.NumericRepresentation != null)
        {
            XmlAttribute att = doc.CreateAttribute("isWeight");
            att.Value = XmlConvert.ToString(variable.NumericRepresentation.IsWeight);
            element.Attributes.Append(att);
        }

        XmlElement valueRepresentation = null;

        // Only the active representation type is written, using the Representation suffix in the
        // logical namespace.
        switch (variable.RepresentationType)
        {
            case RepresentationType.Code:
                // A code representation with no code list writes no representation.
                if (variable.CodeRepresentation.Codes != null)
                {
                    valueRepresentation = GetRepresentationType(variable.CodeRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                }
                break;
            case RepresentationType.DateTime:
                valueRepresentation = GetRepresentationType(variable.DateTimeRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                break;
            case RepresentationType.Numeric:
                valueRepresentation = GetRepresentationType(variable.NumericRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                break;
            case RepresentationType.Text:
                valueRepresentation = GetRepresentationType(variable.TextRepresentation, doc, "Representation", "l", NamespaceLogical, true);
                break;
        }

        // The l:Representation wrapper is added only when a representation was built. It carries
        // the unit and method attributes, an optional role and the representation itself.
        if (valueRepresentation != null)
        {
            XmlElement rep = doc.CreateElement("l", "Representation", NamespaceLogical);

            if (!string.IsNullOrEmpty(variable.MeasurementUnit))
            {
                XmlAttribute att = doc.CreateAttribute("measurementUnit");
                att.Value = variable.MeasurementUnit;
                rep.Attributes.Append(att);
            }

            // AggregationMethodType.Unspecified and AdditivityType.Unspecified mean the attribute is left off. Any
            // other value is written using its enum name.
            if (variable.AggregationMethod != AggregationMethodType.Unspecified)
            {
                XmlAttribute att = doc.CreateAttribute("aggregationMethod");
                att.Value = variable.AggregationMethod.ToString();
                rep.Attributes.Append(att);
            }

            if (!String.IsNullOrEmpty(variable.Role?.Value))
            {
                rep.AppendChild(GetSimpleElement("l", "Role", variable.Role?.Value, doc));
            }

            if (variable.Additivity != AdditivityType.Unspecified)
            {
                XmlAttribute att = doc.CreateAttribute("additivity");
                att.Value = variable.Additivity.ToString();
                rep.Attributes.Append(att);
            }

            rep.AppendChild(valueRepresentation);
            element.AppendChild(rep);
        }

        // Each source variable becomes a note holding its agency:guid:version identifier.
        foreach (Variable sourceVar in variable.SourceVariables)
        {
            Note note = new Note(variable.CompositeId, "renbetra:SourceVariable", this.CreateIsoIdentifier(sourceVar));
            notes.Add(note);
        }

        return element;
    }

    private XmlElement GetFundingInformationType(FundingInformation funding, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("r", "FundingInformation", NsManager.LookupNamespace("r"));

        // The role attribute is written only when not blank.
        if (!CodeValue.IsNullOrWhiteSpace(funding.Role))
        {
            XmlAttribute att = doc.CreateAttribute("role");
            att.Value = funding.Role.Value;
            element.Attributes.Append(att);
        }

        // Every funder becomes a reference, including the placeholder organization added by
        // compliance when a funding entry had none.
        foreach (Agent agent in funding.Funders)
        {
            element.AppendChild(GetReferenceType("r", "AgencyOrganizationReference", agent.CompositeId, doc));
        }

        if (!string.IsNullOrEmpty(funding.GrantNumber))
        {
            element.AppendChild(GetSimpleElement("r", "GrantNumber", funding.GrantNumber, doc));
        }

        AddRepeatableXmlLangElement(element, "r", "Description", funding.Description, doc);

        return element;
    }

    private XmlElement GetLocationType(Location location, XmlDocument doc)
    {
        XmlElement element = doc.CreateElement("a", "Location", NsManager.LookupNamespace("a"));

        // Locations are identifiable with fixed placeholder values: an empty id, version 0 and
        // agency "empty". They therefore get an id attribute and an r:UserID holding
        // "empty:<guid>:0".
        AddVersionInformation(element, Guid.Empty, 0, DateTime.Now, "empty", DdiSeparatedIdentificationType.Identifiable);

        AddRepeatableXmlLangElement(element, "a", "LocationName", location.Name, doc);
        AddRepeatableXmlLangElement(element, "a", "Nickname", location.Nickame, doc);

        foreach (Address addr in location.Addresses)
        {
            element.AppendChild(GetAddressType(addr, doc));
        }

        // The country is written with its name as text and its two-letter code as an attribute.
        if (location.Country != null)
        {
            XmlElement country = GetSimpleElement("a", "Country", location.Country.CountryName, doc);
            XmlAttribute codeAttr = doc.CreateAttribute("code");
            codeAttr.Value = location.Country.Iso2LetterCountryCode;
            country.Attributes.Append(codeAttr);
            element.AppendChild(country);
        }

        foreach (Telephone telephone in location.TelephoneNumbers)
        {
            element.AppendChild(GetTelephoneType(telephone, doc));
        }

        foreach (System.Uri url in location.Urls)
        {
            element.AppendChild(GetSimpleElement("a", "URL", url.ToString(), doc));
        }

        foreach (string email in location.Emails)
        {
            element.AppendChild(GetSimpleElement("a", "Email", email, doc));
        }

        foreach (InstantMessaging mailMessageer in location.IMs)
        {
            XmlElement imElement = GetSimpleElement("a", "InstantMessaging", mailMessageer.Address, doc);
            XmlAttribute att = doc.CreateAttribute("type");
            // Instant messaging entries with a blank type get "Unknown".
            if (CodeValue.IsNullOrWhiteSpace(mailMessageer.Type))
            {
                att.Value = "Unknown";
            }
            else
            {
                att.Value = mailMessageer.Type.Value;
            }
            imElement.Attributes.Append(att);
            element.AppendChild(imElement);
        }

        return element;
    }

    private XmlElement GetTelephoneType(Telephone phone, XmlDocument doc)
    {
        XmlElement tel = GetSimpleElement("a", "Telephone", phone.TelephoneNumber, doc);
        XmlAttribute att = doc.CreateAttribute("type");
        // The phone type is dereferenced directly, so each telephone must have one.
        att.Value = phone.Type.Value;
        tel.Attributes.Append(att);
        return tel;
    }
}
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Xml;
    using Ixvoria.Renbetra.Model;
    using Ixvoria.Renbetra.Model.Ddi.Utility;
    using Ixvoria.Renbetra.Model.Utility;

    public partial class DDIWorkflowSerializer : DDIWorkflowBase
    {
        private XmlElement GetAddressType(Address address, XmlDocument doc)
        {
            var elementAddress = doc.CreateElement("a", "Address", NsManager.LookupNamespace("a"));

            //add optional attributes
            if (!CodeValue.IsNullOrWhiteSpace(address.AddressType))
            {
                var typeAttribute = doc.CreateAttribute("type");
                typeAttribute.Value = address.AddressType.Value;
                elementAddress.Attributes.Append(typeAttribute);
            }
            elementAddress.AppendChild(GetSimpleElement("a", "Line", address.Line, doc));
            elementAddress.AppendChild(GetSimpleElement("a", "City", address.City, doc));
            elementAddress.AppendChild(GetSimpleElement("a", "State", address.State, doc));
            elementAddress.AppendChild(GetSimpleElement("a", "Postal", address.Postal, doc));
            return elementAddress;
        }

        public XmlElement GetOrganizationSchemeType(OrganizationScheme scheme, XmlDocument doc, Collection<Model.Utility.Note> itemNotes)
        {
            var schemeElement = doc.CreateElement("a", "OrganizationScheme", NsManager.LookupNamespace("a"));
            // Organization schemes are maintainable.
            AddVersionInformation(schemeElement, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeElement, "a", "OrganizationSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Description", scheme.Description, doc);
            foreach (var organization in scheme.Organizations)
            {
                XmlElement orgElement;
                if (this.UseConciseBoundedDescription)
                {
                    orgElement = GetReferenceType("renbetra", "OrganizationReference", organization, doc);
                }
                else
                {
                    // Organizations add their custom fields to the caller's notes.
                    orgElement = GetOrganizationType(organization, doc, itemNotes);
                }

                schemeElement.AppendChild(orgElement);
            }

            return schemeElement;
        }

        public XmlElement GetVariableSchemeType(VariableScheme scheme, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var schemeElement = doc.CreateElement("l", "VariableScheme", NsManager.LookupNamespace("l"));
            // Variable schemes are maintainable. All variables are written first, then all
            // variable groups.
            AddVersionInformation(schemeElement, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeElement, "l", "VariableSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Description", scheme.Description, doc);
            foreach (var variable in scheme.Variables)
            {
                XmlElement variableElement;
                if (this.UseConciseBoundedDescription)
                {
                    variableElement = GetReferenceType("l", "VariableReference", variable, doc);
                }
                else
                {
                    variableElement = GetVariableType(variable, doc, notes);
                }

                schemeElement.AppendChild(variableElement);
            }
            
            foreach (var group in scheme.VariableGroups)
            {
                XmlElement variableGroupElement;
                if (this.UseConciseBoundedDescription)
                {
                    variableGroupElement = GetReferenceType("l", "VariableGroupReference", group, doc);
                }
                else
                {
                    variableGroupElement = GetVariableGroupType(group, doc);
                }
               
                schemeElement.AppendChild(variableGroupElement);
            }

            return schemeElement;
        }

        public XmlElement GetVariableGroupType(VariableGroup group, XmlDocument doc)
        {
            var element = doc.CreateElement("l", "VariableGroup", NamespaceLogical);
            // Variable groups are versionable. GroupType is written before the names.
            AddVersionInformation(element, group, DdiSeparatedIdentificationType.Versionable);
            if (!CodeValue.IsNullOrWhiteSpace(group.TypeOfGroup))
            {
                element.AppendChild(GetSimpleElement("l", "GroupType", group.TypeOfGroup.Value, doc));
            }

            AddRepeatableXmlLangElement(element, "l", "VariableGroupName", group.ItemName, doc);
            AddRepeatableXmlLangElement(element, "r", "Label", group.Label, doc);
            AddRepeatableXmlLangElement(element, "r", "Description", group.Description, doc);
            foreach (var universe in group.Universes)
            {
                element.AppendChild(GetReferenceType("r", "UniverseReference", universe, doc));
            }

            if (group.Concept != null)
            {
                element.AppendChild(GetReferenceType("l", "ConceptReference", group.Concept, doc));
            }

            // Member variables and child groups are linked by reference only, never nested.
            foreach (var variable in group.Items)
            {
                element.AppendChild(GetReferenceType("l", "VariableReference", variable, doc));
            }

            foreach (var subGroup in group.ChildGroups)
            {
                element.AppendChild(GetReferenceType("l", "VariableGroupReference", subGroup, doc));
            }

            return element;
        }

        public XmlElement GetConceptSchemeType(ConceptScheme scheme, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var schemeElement = doc.CreateElement("c", "ConceptScheme", NsManager.LookupNamespace("c"));
            // Concept schemes are maintainable.
            AddVersionInformation(schemeElement, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeElement, "c", "ConceptSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeElement, "r", "Description", scheme.Description, doc);
            
            foreach (var concept in scheme.Concepts)
            {
                XmlElement conceptElement;
                if (this.UseConciseBoundedDescription)
                {
                    conceptElement = GetReferenceType("renbetra", "ConceptReference", concept, doc);
                }
                else
                {
                    conceptElement = GetConceptType(concept, doc, notes);
                }

                schemeElement.AppendChild(conceptElement);
            }

            return schemeElement;
        }

        public XmlElement GetUniverseType(Universe universe, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var element = doc.CreateElement("c", "Universe", NamespaceConcept);
            // Universes are versionable. isInclusive is written as "true" or "false".
            AddVersionInformation(element, universe, DdiSeparatedIdentificationType.Versionable);
            element.SetAttribute("isInclusive", XmlConvert.ToString(universe.IsInclusive));
            AddCustomFields(universe, notes, doc);
            AddRepeatableXmlLangElement(element, "c", "UniverseName", universe.ItemName, doc);
            AddRepeatableXmlLangElement(element, "r", "Label", universe.Label, doc);
            // The description is written as c:HumanReadable.
            AddRepeatableXmlLangElement(element, "c", "HumanReadable", universe.Description, doc);
            
            // Sub-universes nest recursively in full mode and become renbetra references in
            // concise mode.
            foreach (var subUniverse in universe.SubUniverses)
            {
                if (this.UseConciseBoundedDescription)
                {
                    element.AppendChild(GetReferenceType("renbetra", "SubUniverseReference", subUniverse, doc));
                }
                else
                {
                    element.AppendChild(GetUniverseType(subUniverse, doc, notes));
                }
            }

            return element;
        }

        public XmlElement GetConceptType(Concept concept, XmlDocument doc, Collection<Model.Utility.Note> notes)
        {
            var element = doc.CreateElement("c", "Concept", NsManager.LookupNamespace("c"));
            // Concepts are versionable.
            AddVersionInformation(element, concept, DdiSeparatedIdentificationType.Versionable);
            AddRepeatableXmlLangElement(element, "c", "ConceptName", concept.ItemName, doc);
            // The main label is tagged type="label".
            AddRepeatableXmlLangElement(element, "r", "Label", concept.Label, doc, "label");
            AddCustomFields(concept, notes, doc);

            // synonyms
            for (int i = 0; i < concept.Synonyms.Count; i++)
            {
                var synonym = concept.Synonyms[i];
                AddRepeatableXmlLangElement(element, "r", "Label", synonym, doc, "synonym" + i.ToString());
            }

            AddRepeatableXmlLangElement(element, "r", "Description", concept.Description, doc);
            // Parent concepts are written as SimilarConcept with the difference "rdfs:subClassOf",
            // and TypeOf entries with "rdf:type".
            foreach (var subClassOf in concept.SubclassOf)
            {
                element.AppendChild(GetSimilarConceptType(subClassOf.CompositeId, "rdfs:subClassOf", doc));
            }

            foreach (var typeOf in concept.TypeOf)
            {
                element.AppendChild(GetSimilarConceptType(typeOf.CompositeId, "rdf:type", doc));
            }

            return element;
        }

        private XmlElement GetSimilarConceptType(IdentifierTriple reference, string difference, XmlDocument doc)
        {
            var element = doc.CreateElement("c", "SimilarConcept", NamespaceConcept);
            element.AppendChild(GetReferenceType("c", "SimilarConceptReference", reference, doc));
            element.AppendChild(GetSimpleElement("c", "Difference", difference, doc));
            return element;
        }

        private void AddVersionInformation(
            XmlElement element,
            Guid identifier,
            long version,
            DateTime versionDate,
            string agency,
            DdiSeparatedIdentificationType idType)
        {
            // Short form for items with no user ids, responsibility, publication flag or
            // rationale.
            this.AddVersionInformation(element, identifier, version, versionDate, agency, idType, null, null, false, null);
        }

        private void AddAttribute(XmlElement element, string name, string value, XmlDocument doc)
        {
            var attribute = doc.CreateAttribute(name);
            attribute.Value = value;
            element.Attributes.Append(attribute);
        }

        private void AddVersionInformation(
            XmlElement element,
            Guid identifier,
            long version,
            DateTime versionDate,
            string agency,
            DdiSeparatedIdentificationType idType,
            ObservableCollection<UserId> userIDs,
            string versionResponsibility,
            bool isPublished,
            MultilingualString versionRationale)
        {
            // Attributes and child elements are created from the element's own document.
            var doc = element.OwnerDocument;
            var identifierAttribute = doc.CreateAttribute("id");
            // Every identified element gets an id attribute.
            identifierAttribute.Value = identifier.ToString();
            element.Attributes.Append(identifierAttribute);
            if (idType == DdiSeparatedIdentificationType.Versionable || idType == DdiSeparatedIdentificationType.Maintainable)
            {
                var versionAttribute = doc.CreateAttribute("version");
                // Version 4 is written as "4.0.0".
                versionAttribute.Value = version.ToString() + ".0.0"; // must use a dotted string between 1.0.0 and 999.999.999
                element.Attributes.Append(versionAttribute);
                var versionDateAttribute = doc.CreateAttribute("versionDate");
                // The date is converted to UTC and written in the sortable "s" pattern,
                // yyyy-MM-ddTHH:mm:ss, with no zone suffix.
                versionDateAttribute.Value = versionDate.ToUniversalTime().ToString("s");
                element.Attributes.Append(versionDateAttribute);
            }

            // An empty agency throws. The element name and id are put in the message.
            if (String.IsNullOrEmpty(agency))
            {
                throw new InvalidOperationException(String.Format("Agency ID must be set on {0} with ID {1}", element.Name, identifier));
            }

            // Maintainables get an agency attribute, and isPublished only when true.
            if (idType == DdiSeparatedIdentificationType.Maintainable)
            {
                var agencyElement = doc.CreateAttribute("agency");
                agencyElement.Value = agency;
                element.Attributes.Append(agencyElement);
                if (isPublished)
                {
                    var publishedElement = doc.CreateAttribute("isPublished");
                    publishedElement.Value = XmlConvert.ToString(isPublished);
                    element.Attributes.Append(publishedElement);
                }
            }
            else
            {
                // Versionable and identifiable items instead carry their agency:guid:version
                // identifier as an r:UserID of type "11179-IRDI".
                var isoId = CreateIsoIdentifier(identifier, version, agency);
                var isoIdElement = this.GetUserIDType(isoId, "11179-IRDI", doc);
                element.AppendChild(isoIdElement);
            }

            // The item's own user ids follow, each with its type.
            if (userIDs != null)
            {
                foreach (var userId in userIDs)
                {
                    var userIdElement = this.GetUserIDType(userId.Identifier, userId.Type, doc);
                    element.AppendChild(userIdElement);
                }
            }

            // Version responsibility and rationale are written only for versionable and
            // maintainable items.
            if (idType == DdiSeparatedIdentificationType.Versionable || idType == DdiSeparatedIdentificationType.Maintainable)
            {
                if (!String.IsNullOrEmpty(versionResponsibility))
                {
                    element.AppendChild(GetSimpleElement("r", "VersionResponsibility", versionResponsibility, doc));
                }

                AddRepeatableXmlLangElement(element, "r", "VersionRationale", versionRationale, doc);
            }
        }

        private string CreateIsoIdentifier(IVersionable item)
        {
            // Uses the item's own id, version and agency.
            return CreateIsoIdentifier(item.Identifier, item.Version, item.AgencyId);
        }

        /// <summary>
        /// Creates an ISO 11179 International Registration Data Identifier, for use
        /// as a UserID on individually-identifiable items.
        /// </summary>
        /// <remarks>
        /// http://www.iso.org/iso/iso11179-5_v2_an4.pdf
        /// Section A.3.1.c
        /// </remarks>
        public static string CreateIsoIdentifier(Guid identifier, long version, string agency)
        {
            // Agency "ag1", a Guid g and version 3 give "ag1:" followed by g in default form, then
            // ":3".
            return agency + ":" + identifier.ToString() + ":" + version.ToString();
        }

        public static string CreateIsoIdentifier(IdentifierTriple id)
        {
            // Same format, built from an identifier triple.
            return id.AgencyId + ":" + id.Identifier.ToString() + ":" + id.Version.ToString();
        }

        private void AddVersionInformation(XmlElement element, IVersionable basicActivity, DdiSeparatedIdentificationType idType = DdiSeparatedIdentificationType.Versionable)
        {
            // Passes every identification part of the item through. The id type defaults to
            // Versionable.
            this.AddVersionInformation(
                element,
                basicActivity.Identifier,
                basicActivity.Version,
                basicActivity.VersionDate,
                basicActivity.AgencyId,
                idType,
                basicActivity.UserIds,
                basicActivity.VersionResponsibility,
                basicActivity.IsPublished,
                basicActivity.VersionRationale);
        }

        private XmlElement GetReferenceType(string prefix, string elementName, IdentifierTriple identifier, XmlDocument doc)
        {
            return GetReferenceType(prefix, elementName, identifier.Identifier, identifier.Version, identifier.AgencyId, doc);
        }

        private XmlElement GetReferenceType(string prefix, string elementName, Guid identifier, long version, string agencyId, XmlDocument doc, bool lateBound = false)
        {
            // The prefix picks both the element name prefix and its namespace.
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

            if (lateBound)
            {
                var lateBindingAttribute = doc.CreateAttribute("lateBound");
                lateBindingAttribute.Value = "true";
                element.Attributes.Append(lateBindingAttribute);
            }

            // Children come in the order r:ID, optional r:IdentifyingAgency, r:Version.
            // DefaultAgencyAndVersion keeps that order when it adds missing parts.
            element.AppendChild(GetSimpleElement("r", "ID", identifier.ToString(), doc));
            if (!String.IsNullOrEmpty(agencyId))
            {
                element.AppendChild(GetSimpleElement("r", "IdentifyingAgency", agencyId, doc));
            }

            // The version here is the plain number, such as "3", not the dotted form used in
            // version attributes.
            element.AppendChild(GetSimpleElement("r", "Version", version.ToString(), doc));
            return element;
        }

        private XmlElement GetReferenceType(string prefix, string elementName, IVersionable item, XmlDocument doc)
        {
            return GetReferenceType(prefix, elementName, item.Identifier, item.Version, item.AgencyId, doc);
        }

        private void AddRepeatableIdentifiedElement(
            XmlElement parent,
            string prefix,
            string elementName,
            MultilingualString multilingualString,
            XmlDocument doc,
            string identifier = null)
        {
            // A null string writes nothing.
            if (multilingualString == null)
            {
                return;
            }

            // Without an explicit id, every element gets the empty Guid text.
            if (identifier == null)
            {
                identifier = Guid.Empty.ToString();
            }

            // With several audiences each language's r:Content holds a div of audience divs, and a
            // language whose audiences are all blank is left out.
            if (multilingualString.HasMultipleAudiences)
            {
                foreach (var culture in multilingualString.KeysWithValuesInAnyAudience)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddAttribute(element, "id", identifier, doc);
                    var content = doc.CreateElement("r", "Content", NamespaceReusable);
                    element.AppendChild(content);

                    AddXmlLangAttribute(content, culture, doc);

                    var multipleAudiencesDiv = this.GetMultipleAudiencesDiv(multilingualString, culture, doc);
                    int count = multipleAudiencesDiv.ChildNodes.Count;

                    content.AppendChild(multipleAudiencesDiv);
                    if (count > 0)
                    {
                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                        // Only the first element written gets the caller's identifier. Later
                        // languages get the empty Guid, so with English and French text the
                        // English element keeps the id.
                        identifier = Guid.Empty.ToString();
                    }
                }
            }
            else
            {
                foreach (var culture in multilingualString.KeysWithValues)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddAttribute(element, "id", identifier, doc);
                    var content = doc.CreateElement("r", "Content", NamespaceReusable);
                    element.AppendChild(content);

                    AddXmlLangAttribute(content, culture, doc);

                    var value = multilingualString[culture];
                    // An empty value leaves its element unattached.
                    if (!String.IsNullOrEmpty(value))
                    {
                        content.AppendChild(doc.CreateTextNode(value));

                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                        identifier = Guid.Empty.ToString();
                    }
                }
            }
        }

        private XmlElement GetMultipleAudiencesDiv(MultilingualString multilingualString, string culture, XmlDocument doc)
        {
            // The outer div has class "multi-audience", and each audience with non-blank text gets
            // an inner div classed "audience-" followed by the audience name.
            var div = doc.CreateElement("xhtml", "div", NamespaceXhtml);
            var classAttr = doc.CreateAttribute("class");
            classAttr.Value = "multi-audience";
            div.Attributes.Append(classAttr);
            var count = 0;
            foreach (var audience in multilingualString.GetAudiences())
            {
                var value = multilingualString.GetString(culture, audience, false);
                if (!string.IsNullOrWhiteSpace(value))
                {
                    ++count;

                    var span = doc.CreateElement("xhtml", "div", NamespaceXhtml);
                    classAttr = doc.CreateAttribute("class");
                    classAttr.Value = "audience-" + audience;
                    span.Attributes.Append(classAttr);
                    span.AppendChild(doc.CreateTextNode(value));
                    div.AppendChild(span);
                }
            }

            return div;
        }

        private void AddRepeatableXmlLangElement(
            XmlElement parent,
            string prefix,
            string elementName,
            MultilingualString multilingualString,
            XmlDocument doc,
            string labelType = null)
        {
            // Same per-language logic as AddRepeatableIdentifiedElement, but with no id or
            // r:Content wrapper. The language goes on the element itself.
            if (multilingualString == null)
            {
                return;
            }

            if (multilingualString.HasMultipleAudiences)
            {
                foreach (var culture in multilingualString.KeysWithValuesInAnyAudience)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddXmlLangAttribute(element, culture, doc);
                    // An optional type attribute, used for concept labels and synonyms.
                    if (!String.IsNullOrEmpty(labelType))
                    {
                        var typeAttribute = doc.CreateAttribute("type");
                        typeAttribute.Value = labelType;
                        element.Attributes.Append(typeAttribute);
                    }

                    var multipleAudiencesDiv = this.GetMultipleAudiencesDiv(multilingualString, culture, doc);
                    int count = multipleAudiencesDiv.ChildNodes.Count;
                    element.AppendChild(multipleAudiencesDiv);

                    if (count > 0)
                    {
                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                    }
                }
            }
            else
            {
                foreach (var culture in multilingualString.KeysWithValues)
                {
                    var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
                    AddXmlLangAttribute(element, culture, doc);
                    if (!String.IsNullOrEmpty(labelType))
                    {
                        var typeAttribute = doc.CreateAttribute("type");
                        typeAttribute.Value = labelType;
                        element.Attributes.Append(typeAttribute);
                    }

                    var value = multilingualString[culture];
                    // Only languages with a non-empty value are attached.
                    if (!String.IsNullOrEmpty(value))
                    {
                        element.AppendChild(doc.CreateTextNode(value));

                        // Only add the new element if something has content to be serialized.
                        parent.AppendChild(element);
                    }
                }
            }
        }

        private XmlElement GetInternationalString(string prefix, string elementName, string culture, string elementValue, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            AddXmlLangAttribute(element, culture, doc);
            // An empty value still gives the element, with no text.
            if (!string.IsNullOrEmpty(elementValue))
            {
                var value = doc.CreateTextNode(elementValue);
                element.AppendChild(value);
            }

            return element;
        }

        internal XmlElement GetSimpleElement(string prefix, string elementName, string elementValue, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            // The element is always returned, with no child when the value is null or empty.
            if (!string.IsNullOrEmpty(elementValue))
            {
                var value = doc.CreateTextNode(elementValue);
                element.AppendChild(value);
            }

            return element;
        }

        internal XmlElement GetStructuredSimpleElement(string prefix, string elementName, string elementValue, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            // Same as GetSimpleElement, except that the text may become imported markup.
            if (!string.IsNullOrEmpty(elementValue))
            {
                var value = this.GetNodeForText(elementValue, doc);
                element.AppendChild(value);
            }

            return element;
        }

        private XmlNode GetNodeForText(string elementValue, XmlDocument doc)
        {
            // Text that IsStringLikelyXml flags is parsed as its own document, and its root
            // element is imported into doc.
            if (elementValue.IsStringLikelyXml())
            {
                try
                {
                    var newDoc = new XmlDocument();
                    newDoc.LoadXml(elementValue);
                    XmlNode newNode = newDoc.DocumentElement;
                    newNode = doc.ImportNode(newNode, true);
                    return newNode;
                }
                catch
                {
                    return doc.CreateTextNode(elementValue);
                }
            }

            return doc.CreateTextNode(elementValue);
        }

        private XmlElement GetDateType(string prefix, string elementName, DateTime date, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));
            // Round-trip kind gives "Z" for UTC times, an offset for local times and no suffix for
            // unspecified ones.
            element.AppendChild(GetSimpleElement("r", "SimpleDate", XmlConvert.ToString(date, System.Xml.XmlDateTimeSerializationMode.RoundtripKind), doc));
            return element;
        }

        private XmlNode GetDataCollectionFrequencyType(string prefix, string elementName, DataCollectionFrequency date, XmlDocument doc)
        {
            // The intended frequency is added only when the date part could be written and the
            // frequency is not blank.
            var element = this.GetDateSpecificationType(prefix, elementName, date, doc);
            if (element != null && !CodeValue.IsNullOrWhiteSpace(date.IntendedFrequency))
            {
                element.AppendChild(this.GetSimpleElement("d", "IntendedFrequency", date.IntendedFrequency.Value, doc));
            }

            return element;
        }

        private XmlNode GetDateSpecificationType(string prefix, string elementName, DateSpecification date, XmlDocument doc)
        {
            var element = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix));

            // Returns null when there is nothing to write: a single date that is missing or has no
            // value, or a range with no start. Callers skip null results.
            if (!date.IsRange)
            {
                if (date.Date == null)
                {
                    return null;
                }

                if (date.Date.HasValue)
                {
                    element.AppendChild(GetSimpleElement("r", "SimpleDate", date.Date.StringValue, doc));
                }
                else
                {
                    return null;
                }
            }
            else
            {
                if (date.DateRange == null)
                {
                    return null;
                }

                if (date.DateRange.StartDate.HasValue)
                {
                    element.AppendChild(GetSimpleElement("r", "StartDate", date.DateRange.StartDate.StringValue, doc));
                }
                else
                {
                    return null;
                }

                // A range with no end is written with only its start date.
                if (date.DateRange.EndDate.HasValue)
                {
                    element.AppendChild(GetSimpleElement("r", "EndDate", date.DateRange.EndDate.StringValue, doc));
                }
            }

            return element;
        }

        private XmlElement GetCitationType(DublinCore data, XmlDocument doc)
        {
            var citation = doc.CreateElement("r", "Citation", NsManager.LookupNamespace("r"));
            var elementDc = doc.CreateElement("dc", "DCElements", NsManager.LookupNamespace("dc"));

            // A missing title is written as "Unknown" in r:Title without changing the model, while
            // the Dublin Core title below uses the model title as it is.
            MultilingualString title = new MultilingualString();
            if (data.Title.KeysWithValues.Count > 0)
            {
                title = data.Title;
            }
            else
            {
                title.Current = "Unknown";
            }

            AddRepeatableXmlLangElement(citation, "r", "Title", title, doc);
            AddRepeatableXmlLangElement(citation, "r", "SubTitle", data.SubTitle, doc);
            AddRepeatableXmlLangElement(citation, "r", "AlternateTitle", data.AlternateTitle, doc);
            // Only the first creator, publisher and contributor are written. With none, null is
            // passed and nothing is written.
            AddRepeatableXmlLangElement(citation, "r", "Creator", data.Creators.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(citation, "r", "Publisher", data.Publishers.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(citation, "r", "Contributor", data.Contributors.FirstOrDefault()?.Name, doc);
            // The publication date is written with round-trip kind.
            if (data.Date.HasValue)
            {
                if (data.Date.HasValue)
                {
                    citation.AppendChild(GetDateType("r", "PublicationDate", data.Date.Value, doc));
                }
            }

            foreach (var identifier in data.Identifiers)
            {
                var identifierElement = this.GetSimpleElement("r", "InternationalIdentifier", identifier.Identifier, doc);
                var typeAttr = doc.CreateAttribute("type");
                // An identifier whose managing agency is blank gets type "Unknown".
                typeAttr.Value = CodeValue.IsNullOrWhiteSpace(identifier.ManagingAgency) ? "Unknown" : identifier.ManagingAgency.Value;
                identifierElement.Attributes.Append(typeAttr);
                citation.AppendChild(identifierElement);
            }

            AddRepeatableXmlLangElement(citation, "r", "Copyright", data.Rights, doc);
            // The Dublin Core block repeats several citation fields in the dc2 namespace and is
            // appended after all r: children.
            AddRepeatableXmlLangElement(elementDc, "dc2", "title", data.Title, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "creator", data.Creators.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "subject", data.Subject, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "description", data.Description, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "publisher", data.Publishers.FirstOrDefault()?.Name, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "contributor", data.Contributors.FirstOrDefault()?.Name, doc);
            if (data.Date.HasValue)
            {
                if (data.Date.HasValue)
                {
                    var date = doc.CreateElement("dc2", "date", NsManager.LookupNamespace("dc2"));
                    var value = doc.CreateTextNode(XmlConvert.ToString(data.Date.Value, System.Xml.XmlDateTimeSerializationMode.RoundtripKind));
                    date.AppendChild(value);
                    elementDc.AppendChild(date);
                }
            }

            AddRepeatableXmlLangElement(elementDc, "dc2", "type", data.Type, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "format", data.Format, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "source", data.Source, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "relation", data.Relation, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "coverage", data.Coverage, doc);
            AddRepeatableXmlLangElement(elementDc, "dc2", "rights", data.Rights, doc);
            citation.AppendChild(elementDc);
            return citation;
        }

        private XmlElement GetUserAttributePairReference(string key, IdentifierTriple id, XmlDocument doc)
        {
            // The attribute value is the triple's ToString text.
            return this.GetUserAttributePair(key, id.ToString(), doc);
        }

        private XmlElement GetUserAttributePair(string key, string value, XmlDocument doc)
        {
            // Key and value text nodes are added even when empty.
            var element = doc.CreateElement("r", "UserAttributePair", NamespaceReusable);
            var elementKey = doc.CreateElement("r", "AttributeKey", NamespaceReusable);
            var elementVal = doc.CreateElement("r", "AttributeValue", NamespaceReusable);
            elementKey.AppendChild(doc.CreateTextNode(key));
            elementVal.AppendChild(doc.CreateTextNode(value));
            element.AppendChild(elementKey);
            element.AppendChild(elementVal);
            return element;
        }
    }
}

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{

public partial class DDIWorkflowSerializer : DDIWorkflowBase
{
    public XmlElement GetQualityStatementType(QualityStatement qualityStatement, XmlDocument doc, Collection<Note> notes)
    {
        // Quality statements use the r prefix for the element and all its children.
        const string prefix = "r";
        XmlElement ele = doc.CreateElement(prefix, "QualityStatement", NamespaceReusable);
        // Quality statements are versionable. Their custom fields go to the caller's notes.
        AddVersionInformation(ele, qualityStatement, DdiSeparatedIdentificationType.Versionable);
        AddCustomFields(qualityStatement, notes, doc);

        // Gathered and included concept ids are written as UserAttributePairs keyed by kind,
        // before the names.
        foreach (var id in qualityStatement.GatheredQualityConceptIds)
        {
            ele.AppendChild(GetUserAttributePairReference("GatheredConceptIdentifier", id, doc));
        }
        foreach (var id in qualityStatement.IncludedStatisticalConceptIds)
        {
            ele.AppendChild(GetUserAttributePairReference("IncludedStatisticalConceptIdentifier", id, doc));
        }

        AddRepeatableXmlLangElement(ele, prefix, "QualityStatementName", qualityStatement.ItemName, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Label", qualityStatement.Label, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Description", qualityStatement.Description, doc);

        // A statement with other-quality text writes only that. Otherwise it writes a Standard
        // element with the standard used and each compliance item.
        if (qualityStatement.OtherQualityStatement.HasValue)
        {
            AddRepeatableXmlLangElement(ele, prefix, "OtherQualityStatement", qualityStatement.OtherQualityStatement, doc);
        }
        else
        {
            var standard = doc.CreateElement(prefix, "Standard", NamespaceReusable);
            ele.AppendChild(standard);
            if (qualityStatement.StandardUsed != null)
            {
                standard.AppendChild(GetOtherMaterialType(qualityStatement.StandardUsed, doc, "StandardUsed", prefix));
            }
            foreach (var item in qualityStatement.Items)
            {
                standard.AppendChild(GetCompliance(item, doc));
            }
        }

        return ele;
    }

    private XmlNode GetCompliance(QualityStatementItem item, XmlDocument doc)
    {
        const string prefix = "r";
        var ele = doc.CreateElement(prefix, "Compliance", NamespaceReusable);

        // Each part of a compliance item is written only when set: concept reference, external
        // code, then description.
        if (item.ComplianceConcept != null)
        {
            ele.AppendChild(GetReferenceType(prefix, "ComplianceConceptReference", item.ComplianceConcept.CompositeId, doc));
        }
        if (!CodeValue.IsNullOrWhiteSpace(item.ExternalComplianceCode))
        {
            ele.AppendChild(GetSimpleElement(prefix, "ExternalComplianceCode", item.ExternalComplianceCode.Value, doc));
        }
        if (item.ComplianceDescription.HasValue)
        {
            AddRepeatableXmlLangElement(ele, prefix, "ComplianceDescription", item.ComplianceDescription, doc);
        }

        return ele;
    }

    public XmlElement GetQualityStatementSchemeType(QualityStatementScheme scheme, XmlDocument doc, Collection<Note> notes)
    {
        const string prefix = "r";
        var ele = doc.CreateElement(prefix, "QualityStatementScheme", NamespaceReusable);
        // Quality statement schemes are maintainable.
        AddVersionInformation(ele, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(ele, prefix, "QualityStatementSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(ele, prefix, "Description", scheme.Description, doc);

        foreach (var qualityStatement in scheme.QualityStatements)
        {
            XmlElement qualityStatementEle;
            // Each statement is written as a reference or in full, and full statements add their
            // notes to the caller's collection.
            if (UseConciseBoundedDescription)
            {
                qualityStatementEle = GetReferenceType(prefix, "QualityStatementReference", qualityStatement, doc);
            }
            else
            {
                qualityStatementEle = GetQualityStatementType(qualityStatement, doc, notes);
            }
            ele.AppendChild(qualityStatementEle);
        }

        return ele;
    }

    public XmlElement GetQualityStandardType(QualityStandard qualityStandard, XmlDocument doc, Collection<Note> notes)
    {
        // Unlike the r-prefixed types above, this element lives in the Renbetra namespace, so its
        // children use that prefix too.
        const string prefix = "renbetra";
        var ele = doc.CreateElement(prefix, "QualityStandard", NamespaceRenbetra);
        // Quality standards are versionable, and their custom fields go to the caller's notes.
        AddVersionInformation(ele, qualityStandard, DdiSeparatedIdentificationType.Versionable);
        AddCustomFields(qualityStandard, notes, doc);

        // The other material and the concept scheme reference are each optional.
        if (qualityStandard.OtherMaterial != null)
        {
            ele.AppendChild(GetOtherMaterialType(qualityStandard.OtherMaterial, doc, "OtherMaterial", prefix));
        }
        if (qualityStandard.ConceptScheme != null)
        {
            ele.AppendChild(GetReferenceType(prefix, "ConceptSchemeReference", qualityStandard.ConceptScheme, doc));
        }

        return ele;
    }
}
}
