using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;
using System.Threading.Channels;
using System.Xml;
using System.Xml.Linq;
using Serilog;
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization;

public partial class DDIWorkflowSerializer : DDIWorkflowBase
{
    /// <summary>
    /// Write XmlElement.
    /// </summary>
    /// <returns>An XmlElement represents an element node in an XML document.</returns>
    public XmlElement GetStudyUnitType(StudyUnit studyUnit, XmlDocument doc)
    {
        // Both guards run before any element is created, so invalid input throws without touching
        // the document.
        if (studyUnit is null)
        {
            throw new InvalidOperationException("The study design of a project may never be null");
        }

        if (studyUnit.DublinCoreMetadata is null)
        {
            throw new InvalidOperationException("The study design citation may never be null");
        }

        var studyUnitType = doc.CreateElement("s", "StudyUnit", NsManager.LookupNamespace("s")!);
        AddVersionInformation(studyUnitType, studyUnit, DdiSeparatedIdentificationType.Maintainable);


        if (studyUnit.DublinCoreMetadata is not null)
        {
            var citationType = GetCitationType(studyUnit.DublinCoreMetadata, doc);
            studyUnitType.AppendChild(citationType);
        }

        AddRepeatableIdentifiedElement(studyUnitType, "s", "Abstract", studyUnit.StudyAbstract, doc);

        if (studyUnit.StudyUniverse != null)
        {
            var universeReferenceType = GetReferenceType("r", "UniverseReference", studyUnit.StudyUniverse, doc);
            studyUnitType.AppendChild(universeReferenceType);
        }
        else
        {
            // When no universe is set, a required reference to the empty Guid with version 0 under
            // the study's agency is written instead, so a UniverseReference is always present.
            var universeReferenceType = GetReferenceType("r", "UniverseReference", Guid.Empty, 0, studyUnit.AgencyId, doc, skipRequired: false);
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

        AddRepeatableIdentifiedElement(studyUnitType, "s", "Purpose", studyUnit.Purpose, doc);

        if (studyUnit.Coverage is not null && studyUnit.Coverage.HasValue)
        {
            var coverageType = GetCoverageType(studyUnit.Coverage, doc);
            studyUnitType.AppendChild(coverageType);
        }



        foreach (var value in studyUnit.AnalysisUnits)
        {

            // Blank code values are skipped, so an empty entry in the list produces no
            // AnalysisUnit element.
            if (!CodeValue.IsNullOrWhiteSpace(value))
            {
                studyUnitType.AppendChild(GetSimpleElement("r", "AnalysisUnit", value.Value!, doc));
            }
        }

        if (studyUnit.AnalysisUnitsCovered.HasValue)
        {
            AddRepeatableXmlLangElement(studyUnitType, "s", "AnalysisUnitsCovered", studyUnit.AnalysisUnitsCovered, doc);
        }

        foreach (var value in studyUnit.KindsOfData)
        {

            // Blank code values are skipped, so an empty entry in the list produces no KindOfData
            // element.
            if (!CodeValue.IsNullOrWhiteSpace(value))
            {
                studyUnitType.AppendChild(GetSimpleElement("s", "KindOfData", value.Value!, doc));
            }
        }

        foreach (var m in studyUnit.OtherMaterials)
        {
            var otherMaterialType = GetOtherMaterialType(m, doc);
            studyUnitType.AppendChild(otherMaterialType);
        }

        // Notes are collected in a fixed order before being written: resource packages, then
        // quality statements, then physical instance types, then custom fields.
        var notes = new Collection<Note>();

        foreach (var pkg in studyUnit.ResourcePackages)
        {
            // Each required resource package is stored as a note holding its ISO identifier, under
            // the study's composite id.
            var resourcePackageNote = new Note(studyUnit.CompositeId, "renbetra:RequiredPackage", this.CreateIsoIdentifier(pkg));
            notes.Add(resourcePackageNote);
        }

        foreach (var qs in studyUnit.QualityStatements)
        {
            var qualityStatementNote = new Note(studyUnit.CompositeId, "renbetra:QualityStatement", this.CreateIsoIdentifier(qs));
            notes.Add(qualityStatementNote);
        }

        if (studyUnit.PhysicalInstanceTypes.Count > 0)
        {
            // The mapping is serialized as a small XML string, for example
            // <PhysicalInstanceTypes><Item IRDI="...">value</Item></PhysicalInstanceTypes>, and
            // stored as the text of a single note.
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

        AddCustomFields(studyUnit, notes, doc);

        // Notes come after other materials and before embargoes in the output sequence, so this
        // loop has to stay in its current position.
        foreach (var noteToAdd in notes)
        {
            studyUnitType.AppendChild(GetNoteType(noteToAdd, doc));
        }

        foreach (var embargo in studyUnit.Embargos)
        {

            studyUnitType.AppendChild(GetEmbargo(embargo, doc));
        }

        foreach (var conceptualComponent in studyUnit.ConceptualComponents)
        {
            // In concise bounded description mode, child components are written as references
            // only; otherwise the full element is nested inline. The same switch governs the loops
            // that follow.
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

    /// <summary>
    /// Builds an embargo element from the item's names, date, rationale and agencies. The date is
    /// written only when it is not empty.
    /// </summary>
    private XmlElement GetEmbargo(Embargo item, XmlDocument doc)
    {

        XmlElement embargoType = doc.CreateElement("r", "Embargo", NamespaceReusable);
        embargoType.SetAttribute("id", item.Identifier.ToString());

        AddRepeatableXmlLangElement(embargoType, "r", "EmbargoName", item.ItemName, doc);
        AddRepeatableXmlLangElement(embargoType, "r", "Label", item.Label, doc);
        AddRepeatableXmlLangElement(embargoType, "r", "Description", item.Description, doc);

        if (!item.Date.IsEmpty)
        {
            embargoType.AppendChild(GetDateSpecificationType("r", "Date", item.Date, doc));
        }

        AddRepeatableXmlLangElement(embargoType, "r", "Rationale", item.Rationale, doc);

        if (item.Agency is not null)
        {
            // Only the agency's composite id is referenced; the organization itself is not written
            // here.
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
        AddVersionInformation(archiveType, item, DdiSeparatedIdentificationType.Maintainable);

        // The comment node goes into the output XML itself, just ahead of the placeholder
        // ArchiveSpecific element.
        archiveType.AppendChild(doc.CreateComment("ArchiveSpecific element is unused, but it is required by the 3.1 schema."));
        var archiveSpecific = doc.CreateElement("a", "ArchiveSpecific", NsManager.LookupNamespace("a")!);
        archiveType.AppendChild(archiveSpecific);

        // ArchiveSpecific always gets a fixed reference of empty Guid, version 0 and agency
        // "Unsupported"; no organization from the archive item is used here.
        archiveSpecific.AppendChild(GetReferenceType("a", "ArchiveOrganizationReference", new IdentifierTriple(Guid.Empty, 0, "Unsupported"), doc));

        var notes = new Collection<Note>();

        if (item.OrganizationSchemes.Count > 0)
        {
            // Only the first organization scheme is written; any later schemes in the list are not
            // output.
            var organizationScheme = item.OrganizationSchemes[0];

            if (this.UseConciseBoundedDescription)
            {
                archiveType.AppendChild(GetReferenceType("renbetra", "OrganizationSchemeReference", organizationScheme, doc));
            }
            else
            {
                // The notes collection is passed in but is never appended to the archive element
                // afterwards.
                archiveType.AppendChild(GetOrganizationSchemeType(organizationScheme, doc, notes));
            }
        }

        return archiveType;
    }


    public XmlElement GetPhysicalInstanceType(PhysicalInstance item, XmlDocument doc)
    {

        var physicalInstanceType = doc.CreateElement("pi", "PhysicalInstance", NamespacePhysicalInstance);
        AddVersionInformation(physicalInstanceType, item, DdiSeparatedIdentificationType.Maintainable);

        // A citation is written only when a title exists; metadata without a title is left out.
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
            // With no record layouts, a reference to the empty Guid, version 0 and
            // "EmptyReference" is written, so at least one RecordLayoutReference is always
            // present.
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
            // With no file identifications, a single entry with an empty Guid is still emitted, so
            // the physical instance always holds at least one DataFileIdentification.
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
            // GrossFileStructure is written only when a case count exists; a file structure
            // without CaseQuantity produces nothing.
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
        // ProprietaryInfo is written only when there is at least one usable format or a non-blank
        // delimiter. With neither, the element is left out entirely.
        if (formats.Count > 0 || !string.IsNullOrWhiteSpace(item.Delimiter))
        {
            var proprietaryInformation = doc.CreateElement("r", "ProprietaryInfo", NamespaceReusable);

            if (formats.Count > 0)
            {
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

        if (item.VariableReference is not null)
        {
            variableStatisticsType.AppendChild(GetReferenceType("pi", "VariableReference", item.VariableReference, doc));
        }

        if (item.TotalResponses.HasValue)
        {
            variableStatisticsType.AppendChild(GetSimpleElement("pi", "TotalResponses", XmlConvert.ToString(item.TotalResponses.Value), doc));
        }

        foreach (SummaryStatistic s in item.SummaryStatistics)
        {
            // NaN values are skipped, so a statistic that was never computed produces no
            // SummaryStatistic element.
            if (!double.IsNaN(s!.Value))
            {
                variableStatisticsType.AppendChild(GetSummaryStatisticType(s, doc));
            }
        }

        // Every unfiltered category statistic is written, with no NaN check, unlike the summary
        // statistics above.
        foreach (CategoryStatistics c in item.UnfilteredCategoryStatistics)
        {
            variableStatisticsType.AppendChild(GetCategoryStatisticsType(c, doc));
        }

        return variableStatisticsType;
    }

    private XmlElement GetCategoryStatisticsType(CategoryStatistics item, XmlDocument doc)
    {
        XmlElement categoryStatisticsType = doc.CreateElement("pi", "CategoryStatistics", NamespacePhysicalInstance);

        // The category value is dereferenced with the null-forgiving operator; the code assumes it
        // is set.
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
        // Both the statistic type and its Value are assumed non-null here.
        v.AppendChild(GetSimpleElement("pi", "CategoryStatisticType", item.CategoryStatisticType!.Value!, doc));
        v.AppendChild(GetSimpleElement("pi", "Weighted", XmlConvert.ToString(item.IsWeighted), doc));
        v.AppendChild(GetSimpleElement("pi", "Value", XmlConvert.ToString(item.Value), doc));

        return v;
    }

    private XmlElement GetSummaryStatisticType(SummaryStatistic item, XmlDocument doc)
    {
        XmlElement v = doc.CreateElement("pi", "SummaryStatistic", NamespacePhysicalInstance);
        // Both the summary statistic type and its Value are assumed non-null here.
        v.AppendChild(GetSimpleElement("pi", "SummaryStatisticType", item.SummaryStatisticType!.Value!, doc));
        v.AppendChild(GetSimpleElement("pi", "Weighted", XmlConvert.ToString(item.IsWeighted), doc));
        v.AppendChild(GetSimpleElement("pi", "Value", XmlConvert.ToString(item.Value), doc));

        return v;
    }

    private XmlElement GetDataFileIdentificationType(DataFileIdentification item, XmlDocument doc)
    {

        XmlElement dfi_node = doc.CreateElement("pi", "DataFileIdentification", NamespacePhysicalInstance);
        // The id attribute is always written as the empty Guid, whatever the identifier of the
        // item passed in, so every DataFileIdentification element produced here carries the same
        // id.
        dfi_node.SetAttribute("id", Guid.Empty.ToString());

        foreach (var key in item.HumanReadableLocation.KeysWithValues)
        {
            // Each location is written as "key|value", for example key "en" and value "Server
            // room" give "en|Server room". Only keys that hold a value are enumerated, so empty
            // entries produce no Location element.
            dfi_node.AppendChild(GetSimpleElement("pi", "Location", key + "|" + item.HumanReadableLocation[key], doc));
        }

        if (!string.IsNullOrEmpty(item.Path))
        {
            dfi_node.AppendChild(GetSimpleElement("pi", "Path", item.Path, doc));
        }

        if (item.Uri is not null)
        {
            var uriElement = GetSimpleElement("pi", "URI", item.Uri.ToString(), doc);
            uriElement.SetAttribute("isPublic", XmlConvert.ToString(item.IsPublic));
            dfi_node.AppendChild(uriElement);
        }
        else
        {
            // When no URI is set, a placeholder "urn:x:empty" URI is still written, so a URI
            // element with its isPublic attribute is always present.
            var uriElement = GetSimpleElement("pi", "URI", new Uri("urn:x:empty").ToString(), doc);
            uriElement.SetAttribute("isPublic", XmlConvert.ToString(item.IsPublic));
            dfi_node.AppendChild(uriElement);
        }

        return dfi_node;
    }

    private XmlElement GetFingerprintType(Fingerprint item, XmlDocument doc)
    {

        XmlElement fingerprintType = doc.CreateElement("pi", "Fingerprint", NamespacePhysicalInstance);

        fingerprintType.AppendChild(GetSimpleElement("pi", "Value", item.FingerprintValue, doc));
        fingerprintType.AppendChild(GetSimpleElement("pi", "AlgorithmSpecification", item.AlgorithmSpecification, doc));

        // AlgorithmVersion is optional and is left out when null or empty. Value and
        // AlgorithmSpecification are always written.
        if (!string.IsNullOrEmpty(item.AlgorithmVersion))
        {
            fingerprintType.AppendChild(GetSimpleElement("pi", "AlgorithmVersion", item.AlgorithmVersion, doc));
        }

        return fingerprintType;
    }

    /// <summary>
    /// Wraps a physical data product in a group element. The content is either a reference or the
    /// full product, depending on the concise mode.
    /// </summary>
    public XmlElement GetPhysicalDataProductGroupType(PhysicalProduct physicalProduct, XmlDocument doc)
    {
        var groupPhysicalDataProductType = doc.CreateElement("g", "PhysicalDataProduct", NsManager.LookupNamespace("g")!);

        if (UseConciseBoundedDescription)
        {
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
            // Schemes without physical structures are skipped in both modes.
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

            // In concise mode, a reference is written even for a scheme with no record layouts.
            // Empty schemes are skipped only when writing full elements.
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
        AddVersionInformation(rlSchemeType, scheme, DdiSeparatedIdentificationType.Maintainable);

        AddRepeatableXmlLangElement(rlSchemeType, "p", "RecordLayoutSchemeName", scheme.ItemName, doc);
        AddRepeatableXmlLangElement(rlSchemeType, "r", "Label", scheme.Label, doc);
        AddRepeatableXmlLangElement(rlSchemeType, "r", "Description", scheme.Description, doc);

        foreach (var rl in scheme.RecordLayouts)
        {
            XmlElement rlType;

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

    /// <summary>
    /// Writes a record layout with its physical structure reference and one DataItem per data item.
    /// Within each PhysicalLocation, the optional child elements are added in the order they appear
    /// below.
    /// </summary>
    public XmlElement GetRecordLayoutType(RecordLayout item, XmlDocument doc)
    {
        XmlElement rlType = doc.CreateElement("p", "RecordLayout", NamespacePhysicalDataProduct);
        AddVersionInformation(rlType, item, DdiSeparatedIdentificationType.Versionable);

        // XmlConvert writes the boolean as lowercase "true" or "false".
        rlType.SetAttribute("namesOnFirstRow", XmlConvert.ToString(item.IsFirstRowHeader));

        XmlElement psReferenceType;
        if (item.PhysicalStructure == null)
        {
            // A missing physical structure still yields a reference, to the empty Guid with
            // version 0 and "EmptyReference", so the record layout always holds one.
            psReferenceType = GetReferenceType("p", "PhysicalStructureReference", Guid.Empty, 0, "EmptyReference", doc, skipRequired: false);
        }
        else
        {
            psReferenceType = GetReferenceType("p", "PhysicalStructureReference", item.PhysicalStructure, doc);
        }

        // Include mandatory pointer to another physical record segment
        // (this will not be used for 99.9% of all use cases).
        var physicalRecordSegmentUsedType = GetSimpleElement("p", "PhysicalRecordSegmentUsed", "ShouldNotBeRequiredForSingleSegmentProducts", doc);
        psReferenceType.AppendChild(doc.CreateComment("This should not be required for single segment products"));
        psReferenceType.AppendChild(physicalRecordSegmentUsedType);

        rlType.AppendChild(psReferenceType);

        if (!CodeValue.IsNullOrWhiteSpace(item.CharacterSet))
        {
            rlType.AppendChild(GetSimpleElement("p", "CharacterSet", item.CharacterSet.Value!, doc));
        }

        // ArrayBase is always written, even when it keeps its default value.
        rlType.AppendChild(GetSimpleElement("p", "ArrayBase", XmlConvert.ToString(item.ArrayBase), doc));

        // -------------------------------------
        // PhysicalDataProduct/RecordLayout[x]/DataItem[]
        // -------------------------------------

        foreach (DataItem d in item.DataItems)
        {
            XmlElement dataItemType = doc.CreateElement("p", "DataItem", NamespacePhysicalDataProduct);

            if (d.Variable == null)
            {
                // A data item without a variable still gets a VariableReference, pointing at the
                // empty Guid with version 0 and "EmptyReference".
                dataItemType.AppendChild(GetReferenceType("p", "VariableReference", Guid.Empty, 0, "EmptyReference", doc, skipRequired: false));
            }
            else
            {
                dataItemType.AppendChild(GetReferenceType("p", "VariableReference", d.Variable, doc));
            }

            var physicalLocationType = doc.CreateElement("p", "PhysicalLocation", NamespacePhysicalDataProduct);

            // StorageFormat is written on every data item, with no check for a blank value.
            physicalLocationType.AppendChild(GetSimpleElement("p", "StorageFormat", d.StorageFormat.Value!, doc));

            if (d.Delimiter.HasValue && d.Delimiter.Value != Delimiter.None)
            {
                // The enum name is lowercased, so a member named Comma is written as "comma". Null
                // and Delimiter.None both leave the element out.
                physicalLocationType.AppendChild(GetSimpleElement("p", "Delimiter", d.Delimiter.Value.ToString()!.ToLowerInvariant(), doc));
            }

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

            if (d.DecimalSeparator != DecimalSeparator.None)
            {
                // The enum name is written exactly as it stands, with no lowercasing, unlike
                // Delimiter above.
                physicalLocationType.AppendChild(GetSimpleElement("p", "DecimalSeparator", d.DecimalSeparator.ToString()!, doc));
            }

            if (d.DigitGroupSeparator != DigitGroupSeparator.None)
            {
                physicalLocationType.AppendChild(GetSimpleElement("p", "DigitGroupSeparator", d.DigitGroupSeparator.ToString()!, doc));
            }

            if (d.CultureOfData is not null)
            {
                // Only the two-letter language code is kept, so "de-CH" gives "de".
                physicalLocationType.AppendChild(GetSimpleElement("p", "LanguageOfData", d.CultureOfData.TwoLetterISOLanguageName, doc));
                // Neutral cultures such as "de" have no region, so LocaleOfData is written only
                // for specific cultures. For "de-CH" the region is built from the LCID and "CH" is
                // written.
                if (!d.CultureOfData.IsNeutralCulture)
                {
                    var regionInfo = new RegionInfo(d.CultureOfData.LCID);
                    physicalLocationType.AppendChild(GetSimpleElement("p", "LocaleOfData", regionInfo.TwoLetterISORegionName, doc));
                }
            }

            dataItemType.AppendChild(physicalLocationType);
            rlType.AppendChild(dataItemType);
        }

        return rlType;
    }
}
