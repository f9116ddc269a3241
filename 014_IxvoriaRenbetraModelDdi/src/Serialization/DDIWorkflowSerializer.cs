using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using System.Xml;
using System.Xml.Schema;
using Ixvoria.Renbetra.Model.Validation;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi.Utility;
 
namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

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
        // The counters are only incremented and not returned or read here.
        int versionsSet = 0;
        int agenciesSet = 0;
        int refAgenciesSet = 0;
        int refVersionsSet = 0;

        foreach (XmlNode node in doc.SelectNodes("//*[@isVersionable]", NsManager)!)
        {
            if (node.Attributes!["version"] == null)
            {
                var attr = doc.CreateAttribute("version");
                attr.Value = version;
                node.Attributes.Append(attr);
                versionsSet++;
            }
        }

        // Maintainable elements get both a version and an agency, while versionable elements get
        // only a version; existing attributes are never overwritten.
        foreach (XmlNode node in doc.SelectNodes("//*[@isMaintainable]", NsManager)!)
        {
            if (node.Attributes!["version"] == null)
            {
                var attr = doc.CreateAttribute("version");
                attr.Value = version;
                node.Attributes.Append(attr);
                versionsSet++;
            }

            if (node.Attributes!["agency"] == null)
            {
                var attr = doc.CreateAttribute("agency");
                attr.Value = agency;
                node.Attributes.Append(attr);
                agenciesSet++;
            }
        }

        // For references, agency and version are child elements placed directly after r:ID, ID
        // then IdentifyingAgency then Version, because element order matters in the schema.
        foreach (XmlNode node in doc.SelectNodes("//*[@isReference]/r:ID", NsManager)!)
        {
            var parent = node.ParentNode;
            var insertAfter = node;

            if (parent!["IdentifyingAgency", NamespaceReusable] == null)
            {
                var elem = doc.CreateElement("IdentifyingAgency", NamespaceReusable);
                var txt = doc.CreateTextNode(agency);
                elem.AppendChild(txt);
                parent.InsertAfter(elem, insertAfter);
                // Advancing insertAfter keeps Version after a newly added IdentifyingAgency; when
                // the agency element already exists, Version goes right after ID.
                insertAfter = elem;
                refAgenciesSet++;
            }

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

        var lookup = new Dictionary<Guid, string>();

        // Create a lookup between these and their proper identifiers. 
        foreach (XmlNode sourceId in sourceIds!)
        {
            // This is the source id
            string sourceIdValue = sourceId.InnerText;

            // A UserID with no parent or whose parent has no id attribute contributes nothing to
            // the lookup.
            if (sourceId.ParentNode != null)
            {
                XmlAttribute? id = sourceId.ParentNode.Attributes!["id"];

                if (id != null)
                {
                    string idInnerText = id.InnerText;

                    if (!string.IsNullOrEmpty(idInnerText))
                    {
                        Guid g = System.Guid.Empty;
                        if (Guid.TryParse(idInnerText, out g))
                        {
                            // The lookup maps the old Guid id to its source id, so the reference
                            // pass below can rewrite references that point at the element being
                            // renamed here.
                            lookup[g] = sourceIdValue;
                            // The element's own id is replaced at once; only ids that parse as
                            // Guids are replaced, other ids are left as they are.
                            id.Value = sourceIdValue;
                        }
                    }
                }
            }
        }

        // Replace references with source IDs
        foreach (XmlNode node in doc.SelectNodes("//*[@isReference]/r:ID", NsManager)!)
        {
            string refId = node.InnerText;
            Guid g = System.Guid.Empty;
            // References whose ID is not a Guid or whose Guid has no source id keep their original
            // text.
            if (Guid.TryParse(refId, out g) && lookup.ContainsKey(g))
            {
                XmlText txt = doc.CreateTextNode(lookup[g]);
                // RemoveAll also clears attributes of the ID element, not only its text.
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
        if (instance == null)
        {
            throw new ArgumentNullException("instance");
        }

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
        // Required items are filled before property values are checked, so defaults added here are
        // also checked.
        EnsureStudyHasRequiredItems(studyUnit);
        ValidatePropertyInformation(studyUnit);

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
        if (resourcePackage == null)
        {
            throw new ArgumentNullException(nameof(resourcePackage));
        }

        if (resourcePackage.Purpose.KeysWithValues.Count == 0)
        {
            resourcePackage.Purpose.Current = "Not specified";
        }

        EnsureCitationCompliance(resourcePackage.DublinCoreMetadata);
        EnsureOrganizationSchemeListCompliance(resourcePackage.OrganizationSchemes);
        EnsureFundingInformationListCompliance(resourcePackage.FundingInformations);
        EnsureOtherMaterialListCompliance(resourcePackage.OtherMaterials);
        EnsureDataCollectionListCompliance(resourcePackage.DataCollections, resourcePackage);

        EnsureQuestionSchemeListCompliance(resourcePackage.QuestionSchemes);
        EnsureControlConstructSchemeListCompliance(resourcePackage.ControlConstructSchemes);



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
        if (studyUnit.ResourcePackages.Count > 0)
        {
            resourcePackage = studyUnit.ResourcePackages[0];
        }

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
        // Only this list helper tolerates a null list; the other list helpers enumerate their
        // argument directly.
        if (materialList == null) return;
        foreach (var material in materialList)
        {
            EnsureCitationCompliance(material.DublinCoreMetadata);
        }
    }

    private static void EnsurePhysicalStructureSchemeListCompliance(IList<PhysicalStructureScheme> list)
    {
        foreach (var item in list)
        {
            // Likewise, each structure scheme gets at least one structure, and each structure gets
            // a record structure.
            if (item.PhysicalStructures.Count == 0)
            {
                var physStruct = new PhysicalStructure();
                item.PhysicalStructures.Add(physStruct);
            }

            foreach (var physStruct in item.PhysicalStructures)
            {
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
        foreach (var item in list)
        {
            // Each level of the layout gets at least one child: a layout in every scheme and a
            // data item in every layout.
            if (item.RecordLayouts.Count == 0)
            {
                var recordLayout = new RecordLayout();
                recordLayout.Description.Current = "Default Item";
                recordLayout.CharacterSet = "UTF-8";
                item.RecordLayouts.Add(recordLayout);
            }

            foreach (var recordLayout in item.RecordLayouts)
            {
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
            foreach (var file in item.FileIdentifications)
            {
                if (file.Uri == null)
                {
                    // A file identification without a URI gets a placeholder file URI.
                    file.Uri = new Uri("file:///NotSpecified");
                }
            }
        }
    }

    private static void EnsureControlConstructSchemeListCompliance(IList<ControlConstructScheme> ccsList)
    {
        foreach (var ccs in ccsList)
        {
            // The gatherer walks the scheme itself, collecting constructs reachable from it so
            // they are listed directly in the scheme.
            var gatherer = new SimpleControlConstructGatherer(ccs.AgencyId);

            ccs.Accept(gatherer);

            foreach (var cc in gatherer.Constructs.ControlConstructs)
            {
                // Contains uses the list's equality check, so the visitor can return constructs
                // already in the scheme without them being added twice.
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
        // Without a resource package there is nowhere to put gathered constructs, so instruments
        // are left as they are.
        if (resourcePackage == null)
        {
            return;
        }

        // Gather the control constructs in the resource package
        var currentConstructs = new List<ControlConstructScheme>(resourcePackage.ControlConstructSchemes);
        foreach (var dc in resourcePackage.DataCollections)
        {
            foreach (var ccs in dc.ControlConstructSchemes)
            {
                currentConstructs.Add(ccs);
            }
        }

        // Gather the control constructs in the instruments
        var newConstructs = new ControlConstructScheme();
        foreach (var instrument in instrumentList)
        {
            var gatherer = new SimpleControlConstructGatherer(instrument.AgencyId);
            instrument.Accept(gatherer);

            foreach (var cc in gatherer.Constructs.ControlConstructs)
            {
                // A construct is new only when no scheme already in the package or its data
                // collections holds one with the same CompositeId; this compares ids, not object
                // references.
                if (currentConstructs.SelectMany(ccs => ccs.ControlConstructs, (ccs, cc) => new { ccs, cc }).Where(a => a.cc.CompositeId == cc.CompositeId).Select(a => a.cc).FirstOrDefault() == null)
                {
                    newConstructs.ControlConstructs.Add(cc);
                }
            }
        }

        // Put them in a place.
        if (newConstructs.ControlConstructs.Count > 0)
        {
            resourcePackage.ControlConstructSchemes.Add(newConstructs);
        }
    }

    private static void EnsureQuestionSchemeListCompliance(IList<QuestionScheme> questionSchemeList)
    {
        foreach (var item in questionSchemeList)
        {
            // An empty question scheme gets a single question with a text response domain so the
            // scheme is never empty.
            if (item.Questions.Count == 0)
            {
                var question = new Question();
                question.ResponseDomains.Add(new TextDomain());
                item.Questions.Add(question);
            }

            foreach (var question in item.Questions)
            {
                EnsureOtherMaterialListCompliance(question.ExternalAids);
            }
        }
    }

    private static void EnsureFundingInformationListCompliance(IList<FundingInformation> fundingInfoList)
    {
        foreach (var item in fundingInfoList)
        {
            if (item.Funders.Count == 0)
            {
                // A placeholder funder with an empty Guid identifier fills the required funder
                // slot.
                item.Funders.Add(new Organization() { Identifier = Guid.Empty });
            }
        }
    }

    private static void EnsureDataCollectionListCompliance(IList<DataCollection> items, ResourcePackage resourcePackage)
    {
        foreach (var item in items)
        {
            EnsureQuestionSchemeListCompliance(item.QuestionSchemes);
            EnsureControlConstructSchemeListCompliance(item.ControlConstructSchemes);
            EnsureInstrumentListCompliance(item.Instruments, resourcePackage);

            foreach (var collEvent in item.CollectionEvents)
            {
                // An empty collection date is replaced with today's UTC date, so output depends on
                // when the serializer runs.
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
                if (string.IsNullOrEmpty(organization.ItemName.Current))
                {
                    organization.ItemName.Current = "Default";
                }
            }
        }
    }

    private static void EnsureCitationCompliance(DublinCore citation)
    {
        if (citation != null)
        {
            // Only a missing title is filled; a null citation is skipped.
            if (citation.Title.KeysWithValues.Count == 0)
            {
                citation.Title.Current = "Not Specified";
            }
        }
    }

    private static void ValidatePropertyInformation(Group group)
    {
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
            ValidateResponseDomainInQuestionSchemeList(dataCollection.QuestionSchemes);
        }
    }

    /// <summary>
    /// Ensures that invalid values are not specified for properties in the item and its descendents.
    /// </summary>
    /// <param name="studyUnit"></param>
    private static void ValidatePropertyInformation(StudyUnit studyUnit)
    {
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
                // A code representation with no codes is dropped rather than serialized empty.
                if (vrb.CodeRepresentation is not null && vrb.CodeRepresentation.Codes is null)
                {
                    vrb.CodeRepresentation = null;
                }
                if (vrb.ActiveRepresentation != null)
                {
                    ValidateResponseDomainPropertyInformation(vrb.ActiveRepresentation);
                }
            }
        }
    }

    private static void ValidateResponseDomainInQuestionSchemeList(IList<QuestionScheme> questionSchemeList)
    {
        var toDel = new List<ResponseDomain>();
        foreach (var qs in questionSchemeList)
        {
            foreach (var q in qs.Questions)
            {
                foreach (var rd in q.ResponseDomains)
                {
                    // Removal is deferred to after this loop because removing from ResponseDomains
                    // while enumerating it would break the enumeration.
                    if (rd is CodeDomain cd && cd.Codes is null)
                    {
                        toDel.Add(cd);
                    }
                }
                // toDel is created once per call and never cleared, so code domains collected for
                // earlier questions are also passed to Remove on later questions; Remove returns
                // false where the domain is absent, so nothing else changes.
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
        var v = new TimeSpanValidationRule();

        foreach (var qs in questionSchemes)
        {
            foreach (var q in qs.Questions)
            {
                var result = v.Validate(q.EstimatedTime);
                // An invalid estimated time is reset to zero rather than rejected.
                if (!result.IsValid)
                {
                    q.EstimatedTime = new TimeSpan();
                }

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

        // Each bound that fails its range rule is reset to 0.0 on its own, so a box can end up
        // with mixed original and zero values.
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

        var textdomain = responseDomain as TextDomain;
        if (textdomain != null)
        {
            // Invalid numeric properties are cleared to null so they are left out instead of
            // written with a bad value.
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

            // Low and High are checked a second time here; after the first pass they are already
            // valid or null, so this pass changes nothing.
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

        XmlDocument doc = GetXmlDocument();

        doc.AppendChild(GetDdiInstanceType(instance, doc));
        // Namespace declarations are added after the tree is built so every prefix used is
        // declared on the root.
        AddUsedNamespaces(doc.DocumentElement);

        return doc;
    }

    public void SerializeFragments(string fileName, IVersionable item)
    {
        XmlWriterSettings settings = new XmlWriterSettings();
        settings.Indent = true;
        settings.NewLineChars = "\n";

        var ig = new ItemGathererVisitor();
        item.Accept(ig);

        // For getting fragments
        var xdoc = new XmlDocument();

        using (XmlWriter writer = XmlWriter.Create(fileName, settings))
        {
            // Start the document
            writer.WriteStartDocument();
            // All fragments are wrapped in one FragmentInstance root, led by a reference to the
            // item they were gathered from.
            writer.WriteStartElement("ddi", "FragmentInstance", NamespaceInstance);

            // Write the item that the fragments refer to.
            GetReferenceType("ddi", "TopLevelReference", item.CompositeId, xdoc).WriteTo(writer);

            // Actually write the fragments
            foreach (var a in ig.FoundItems)
            {
                // One scratch document creates every node, and nodes are streamed to the writer
                // rather than added to it.
                a.GetDdiFragmentRepresentation(this, xdoc).WriteTo(writer);
            }

            // End the document
            writer.WriteEndElement();
            writer.WriteEndDocument();
        }
    }

    private XmlDocument GetXmlDocument()
    {
        XmlDocument xdoc = new XmlDocument();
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
        // The ddi prefix must be registered in NsManager; the element is appended to the document
        // here and appended again in Serialize.
        XmlElement instanceEl = doc.CreateElement("ddi", "DDIInstance", NsManager.LookupNamespace("ddi")!);
        AddVersionInformation(instanceEl, ddiInstance, DdiSeparatedIdentificationType.Maintainable);
        doc.AppendChild(instanceEl);

        if (ddiInstance.DublinCoreMetadata != null)
        {
            XmlElement dcEl = GetCitationType(ddiInstance.DublinCoreMetadata, doc);
            instanceEl.AppendChild(dcEl);
        }

        foreach (Group group in ddiInstance.Groups)
        {
            // Do we want a concise bounded description? For Groups, it's a reference. 
            if (UseConciseBoundedDescription)
            {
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

        foreach (OtherMaterial om in ddiInstance.OtherMaterials)
        {
            XmlElement otherMaterialEl = GetOtherMaterialType(om, doc, "OtherMaterial", "r");
            instanceEl.AppendChild(otherMaterialEl);
        }

        // Ensure that boundary objects contain all custom fields as they are refered to.
        var customFields = new Collection<Ixvoria.Renbetra.Model.Utility.Note>();
        AddCustomFields(ddiInstance, customFields, doc);

        foreach (var cf in customFields)
        {
            instanceEl.AppendChild(GetNoteType(cf, doc));
        }

        return instanceEl;
    }

    public XmlElement GetOtherMaterialType(OtherMaterial other, XmlDocument doc, string elementName = "OtherMaterial", string prefix = "d")
    {
        XmlElement otherMaterialEl = doc.CreateElement(prefix, elementName, NsManager.LookupNamespace(prefix)!);

        XmlAttribute idAtt = doc.CreateAttribute("id");
        idAtt.Value = other.Identifier.ToString();
        otherMaterialEl.Attributes.Append(idAtt);

        XmlAttribute typeAtt = doc.CreateAttribute("type");
        // When MaterialType is null the type attribute is still added, with a null value.
        typeAtt.Value = other.MaterialType?.Value;
        otherMaterialEl.Attributes.Append(typeAtt);

        otherMaterialEl.AppendChild(GetCitationType(other.DublinCoreMetadata, doc));

        if (other.UrlReference != null)
        {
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
        var validator = new DdiValidator(fileName, DdiFileFormat.Unknown);
        // When the file does not validate, the method returns without writing, so the file on disk
        // is left exactly as it was.
        if (!validator.Validate())
        {
            return;
        }

        var doc = validator.ValidatedXml;

        var refs = doc.DocumentElement!.SelectNodes("//*[@isReference]", NsManager);

        foreach (XmlNode referenceNode in refs)
        {
            // Logical product references are left without a scheme wrapper; Contains matches the
            // qualified name, so this depends on the "p" prefix being used.
            if (!referenceNode.Name.Contains("p:LogicalProductReference"))
            {
                var id = referenceNode.SelectSingleNode("r:ID", NsManager);

                if (id != null)
                {
                    // The id is spliced into the XPath inside double quotes, so this lookup only
                    // works for ids that contain no double quote; the first element with a
                    // matching id attribute anywhere in the document is taken.
                    var refId = id.InnerText;

                    var node = doc.DocumentElement.SelectSingleNode(string.Format("//*[@id=\"{0}\"]", refId), NsManager);
                    if (node != null)
                    {
                        var parentNode = node.ParentNode;

                        if (parentNode != null)
                        {
                            if (parentNode.Name.Contains("Scheme"))
                            {
                                // Attributes are read with the indexer and dereferenced directly,
                                // so a parent whose name contains "Scheme" must carry agency, id
                                // and version attributes, and its id must parse as a Guid for the
                                // constructor below.
                                var agency = parentNode.Attributes!["agency"].Value;
                                var schemeId = parentNode.Attributes!["id"].Value;
                                var schemeVersion = DDIWorkflowDeserializer.ParseVersionString(parentNode.Attributes!["version"].Value);

                                // The Scheme reference goes before r:ID, so in the reference the
                                // scheme comes first and the item identifier follows it.
                                referenceNode.InsertBefore(GetReferenceType("r", "Scheme", new Guid(schemeId), schemeVersion, agency, doc, false), id);
                            }
                        }
                    }
                }
            }
        }

        // The file that was read is overwritten in place with the scheme references added.
        SaveXml(fileName, doc);
    }

    /// <summary>
    /// Prettyprints an XmlDocument to file.
    /// </summary>
    /// <param name="fileName">The name of the file to write to.</param>
    /// <param name="doc">The XmlDocument to write.</param>
    public static void SaveXml(string fileName, XmlDocument doc)
    {
        var xws = new XmlWriterSettings();
        xws.Indent = true;
        xws.NewLineChars = "\n";

        using (XmlWriter xw = XmlWriter.Create(fileName, xws))
        {
            doc.Save(xw);
            xw.Flush();
        }
    }

    public void AddNamespace(XmlNode element, string prefix)
    {
        if (element == null) return;
        XmlDocument doc = element.OwnerDocument;

        XmlAttribute xmlns = doc.CreateAttribute("xmlns:" + prefix);
        var namespaces = NsManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);

        // The prefix must be known to NsManager, or the dictionary indexer throws.
        xmlns.Value = namespaces[prefix];
        element.Attributes.Append(xmlns);
    }
}
