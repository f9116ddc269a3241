using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi.Serialization;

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
            AddVersionInformation(schemeType, scheme, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(schemeType, "p", "PhysicalStructureSchemeName", scheme.ItemName, doc);
            AddRepeatableXmlLangElement(schemeType, "r", "Label", scheme.Label, doc);
            AddRepeatableXmlLangElement(schemeType, "r", "Description", scheme.Description, doc);

            // In concise mode each physical structure is written only as a reference; otherwise it
            // is written in full.
            foreach (PhysicalStructure physicalStructure in scheme.PhysicalStructures)
            {
                XmlElement physicalStructureType;
                // This flag decides between a reference and the full body for every child here.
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
            AddVersionInformation(physicalStructure, item, DdiSeparatedIdentificationType.Versionable);

            // A placeholder LogicalProductReference is written for every physical structure,
            // whatever the item holds, with this comment placed in front of it in the output.
            physicalStructure.AppendChild(doc.CreateComment("This does not resolve any identification ambiguities, and should not be required."));
            physicalStructure.AppendChild(GetReferenceType("p", "LogicalProductReference", new IdentifierTriple(Guid.Empty, 0, "NotNeeded"), doc));

            // A format that is null or whitespace is omitted.
            if (!CodeValue.IsNullOrWhiteSpace(item.Format))
            {
                physicalStructure.AppendChild(GetSimpleElement("p", "Format", item.Format.Value, doc));
            }

            // An empty delimiter is treated as unset. A whitespace-only delimiter is still
            // written, since a space or tab can be a real delimiter.
            if (!String.IsNullOrEmpty(item.DefaultDelimiter))
            {
                physicalStructure.AppendChild(GetSimpleElement("p", "DefaultDelimiter", item.DefaultDelimiter, doc));
            }

            // Null means no default, so the element is omitted; zero is still written.
            if (item.DefaultDecimalPositions != null)
            {
                physicalStructure.AppendChild(
                    GetSimpleElement("p", "DefaultDecimalPositions", XmlConvert.ToString(item.DefaultDecimalPositions.Value),
                    doc));
            }

            // A null character means no separator is set, and the element is then left out.
            if (item.DefaultDecimalSeparator != '\0')
            {
                physicalStructure.AppendChild(GetSimpleElement("p", "DefaultDecimalSeparator", item.DefaultDecimalSeparator.ToString(), doc));
            }

            // A null character means no group separator is set, and the element is then left out.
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
            XmlElement recordStructure = doc.CreateElement("p", "GrossRecordStructure", NamespacePhysicalDataProduct);

            // The id attribute is the identifier's default string form.
            recordStructure.SetAttribute("id", item.Identifier.ToString());

            // With no logical record attached, a placeholder reference is still written so that a
            // LogicalRecordReference child is always present. The final flag differs between the
            // two branches.
            if (item.LogicalRecordReference != null)
            {
                recordStructure.AppendChild(
                    GetReferenceType("p", "LogicalRecordReference", item.LogicalRecordReference.Identifier,
                    item.LogicalRecordReference.Version, item.LogicalRecordReference.AgencyId, doc, true));
            }
            else
            {
                recordStructure.AppendChild(
                    GetReferenceType("p", "LogicalRecordReference", Guid.Empty, 0, "Unknown",
                    doc, false));
            }
            // One fixed-id PhysicalRecordSegment is always written, so every gross record
            // structure describes exactly one segment.
            var physicalRecordSegment = doc.CreateElement("p", "PhysicalRecordSegment", NamespacePhysicalDataProduct);
            physicalRecordSegment.SetAttribute("id", "ShouldNotBeRequiredForSingleSegmentProducts");
            recordStructure.AppendChild(physicalRecordSegment);

            return recordStructure;
        }

        private XmlElement GetLogicalRecordType(LogicalRecord item, IVersionable parent, XmlDocument doc)
        {
            XmlElement logicalRecord = doc.CreateElement("l", "LogicalRecord", NamespaceLogical);
            // Logical records are only Identifiable. Version, version date and agency come from
            // the parent passed in, which is the owning DataRelationship; only the identifier is
            // the record's own.
            AddVersionInformation(logicalRecord, item.Identifier, parent.Version,
                parent.VersionDate, parent.AgencyId, DdiSeparatedIdentificationType.Identifiable);

            AddRepeatableXmlLangElement(logicalRecord, "l", "LogicalRecordName", item.ItemName, doc);
            AddRepeatableXmlLangElement(logicalRecord, "r", "Label", item.Label, doc);
            AddRepeatableXmlLangElement(logicalRecord, "r", "Description", item.Description, doc);

            // hasLocator is always written, including when it is false.
            logicalRecord.SetAttribute("hasLocator", XmlConvert.ToString(item.HasLocator));
            if (item.LocatorVariableValue != null)
            {
                XmlElement locatorVariableValue = doc.CreateElement("l", "VariableValueReference", NamespaceLogical);
                locatorVariableValue.AppendChild(GetReferenceType("l", "VariableReference", item.LocatorVariableValue.Variable, doc));

                // With no locator value, the element holds only the variable reference.
                if (item.LocatorVariableValue.Value != null)
                {
                    XmlElement valueElement = doc.CreateElement("l", "Value", NamespaceLogical);
                    // The type attribute is the ComparisonType member name, so renaming a member
                    // changes the XML.
                    valueElement.SetAttribute("type", Enum.GetName(typeof(ComparisonType), item.LocatorVariableValue.EqualityType));
                    valueElement.AppendChild(doc.CreateTextNode(item.LocatorVariableValue.Value));
                    locatorVariableValue.AppendChild(valueElement);
                }

                logicalRecord.AppendChild(locatorVariableValue);
            }


            // CaseIdentification is left out entirely when there are no case identifiers. Each
            // identifier variable is wrapped in its own VariableSpecificationReference.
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

            // VariablesInRecord is always written, even when it ends up empty.
            // allVariablesInLogicalProduct is always false because the record lists its variables
            // explicitly.
            XmlElement variablesInRecord = doc.CreateElement("l", "VariablesInRecord", NamespaceLogical);
            variablesInRecord.SetAttribute("allVariablesInLogicalProduct", XmlConvert.ToString(false));
            // Whole variable schemes are listed before individual variables.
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

        /// <summary>
        /// Record relationships are only Identifiable. They take their version, version date and
        /// agency from the parent DataRelationship and only their identifier from the item itself.
        /// </summary>
        private XmlElement GetRecordRelationshipType(RecordRelationship item, IVersionable parent, XmlDocument doc, Collection<Note> notes)
        {
            XmlElement relationship = doc.CreateElement("l", "RecordRelationship", NamespaceLogical);
            // This triple keys the notes written below, so the notes point at this relationship
            // under the parent's version and agency.
            var tempRef = new IdentifierTriple(item.Identifier, parent.Version, parent.AgencyId);
            AddVersionInformation(relationship, tempRef.Identifier, tempRef.Version,
                parent.VersionDate, tempRef.AgencyId, DdiSeparatedIdentificationType.Identifiable);
            AddRepeatableXmlLangElement(relationship, "l", "RecordRelationshipName", item.ItemName, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Label", item.Label, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Description", item.Description, doc);

            XmlElement recordReferenceSource = doc.CreateElement("l", "RecordReferenceSource", NamespaceLogical);
            // With no source variable, RecordReferenceSource is still written, holding only the
            // relation attribute.
            if (item.SourceVariable != null) recordReferenceSource.AppendChild(GetReferenceType("l", "VariableReference", item.SourceVariable, doc));
            // The relation attribute is the enum member name, so renaming a RecordRelationshipType
            // member changes the XML.
            recordReferenceSource.SetAttribute("relation", Enum.GetName(typeof(RecordRelationshipType), item.RelationshipType));
            relationship.AppendChild(recordReferenceSource);

            // The source logical record is not written as an element. It goes into a note as an
            // identifier built with the parent's version and agency, and a comment is left in the
            // output to mark where it would have been.
            if (item.SourceRecordReference != null)
            {
                string isoId = CreateIsoIdentifier(item.SourceRecordReference.Identifier, parent.Version, parent.AgencyId);
                notes.Add(new Note(tempRef, "renbetra:RecordRelationship:Source:LogicalRecordReference", isoId));
                relationship.AppendChild(doc.CreateComment("The Source Logical Record Reference is recorded in a NoteType"));
            }

            if (item.TargetRecordReference != null)
            {
                // The target record reference is built from the record's identifier plus the
                // parent's version and agency, not from the record's own identification.
                relationship.AppendChild(GetReferenceType("l", "RecordReferenceTarget", item.TargetRecordReference.Identifier, parent.Version, parent.AgencyId, doc, false));
            }

            // Like the source record, the target variable goes into a note. Its identifier is
            // built from the variable itself rather than from the parent.
            if (item.TargetVariable != null)
            {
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
            AddVersionInformation(relationship, item, DdiSeparatedIdentificationType.Versionable);
            AddRepeatableXmlLangElement(relationship, "l", "DataRelationshipName", item.ItemName, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Label", item.Label, doc);
            AddRepeatableXmlLangElement(relationship, "r", "Description", item.Description, doc);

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
            // The group namespace is looked up through the namespace manager, so the "g" prefix
            // must be registered there.
            XmlElement groupType = doc.CreateElement("g", "LogicalProduct", NsManager.LookupNamespace("g"));

            // Only serialize the entire object, or just a reference.
            if (this.UseConciseBoundedDescription)
            {
                // In concise mode the prefix is looked up from the group namespace and only a
                // reference is written.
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
            AddVersionInformation(logicalProductType, logicalProduct, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(logicalProductType, "l", "LogicalProductName", logicalProduct.ItemName, doc);
            AddRepeatableXmlLangElement(logicalProductType, "r", "Label", logicalProduct.Label, doc);
            AddRepeatableXmlLangElement(logicalProductType, "r", "Description", logicalProduct.Description, doc);

            // Coverage is written only when the object exists and reports a value. The same check
            // is repeated below for each kind of coverage.
            if (logicalProduct.Coverage != null && logicalProduct.Coverage.HasValue)
            {
                logicalProductType.AppendChild(GetCoverageType(logicalProduct.Coverage, doc));
            }

            // Note children have to come before the scheme children but after the data
            // relationships. Serializing variable schemes can still add notes, so those nodes are
            // held here and appended only after every note has been collected.
            Collection<XmlNode> localNodeCache = new Collection<XmlNode>();
            Collection<Note> notes = new Collection<Note>();
            // Data relationships are appended straight away because they must come first. In full
            // mode each call can add notes to the shared collection.
            foreach (DataRelationship item in logicalProduct.DataRelationships)
            {
                if (this.UseConciseBoundedDescription)
                {
                    // In concise mode, children are written as references built from CompositeId
                    // rather than in full.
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
                // Other materials are always written in full, whatever the concise setting.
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

            // Notes come after all data relationships and before the cached other-material,
            // category, code and variable scheme nodes. In concise mode neither the data
            // relationship nor the variable scheme serializer runs, so nothing adds to the list
            // and no notes are written.
            foreach (Note note in notes)
            {
                logicalProductType.AppendChild(GetNoteType(note, doc));
            }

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
            AddVersionInformation(codeSchemeType, codes, DdiSeparatedIdentificationType.Maintainable);
            AddRepeatableXmlLangElement(codeSchemeType, "l", "CodeSchemeName", codes.ItemName, doc);
            AddRepeatableXmlLangElement(codeSchemeType, "r", "Label", codes.Label, doc);
            AddRepeatableXmlLangElement(codeSchemeType, "r", "Description", codes.Description, doc);

            // The category scheme reference is written only when a scheme is attached.
            if (codes.CategoryScheme is not null)
            {
                codeSchemeType.AppendChild(GetReferenceType("l", "CategorySchemeReference", codes.CategoryScheme, doc));
            }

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
            XmlElement codeType = doc.CreateElement("l", "Code", NamespaceLogical);

            // The category reference is optional, but Value is always written.
            if (code.Category is not null)
            {
                codeType.AppendChild(GetReferenceType("l", "CategoryReference", code.Category, doc));
            }
            codeType.AppendChild(GetSimpleElement("l", "Value", code.Value, doc));

            // Child codes nest recursively inside their parent Code element, so the depth of the
            // output follows the depth of the code hierarchy.
            foreach (Code childCode in code.ChildCodes)
            {
                codeType.AppendChild(GetLogicalCodeType(childCode, doc));
            }

            return codeType;
        }

        private XmlElement GetCoverageType(Coverage coverage, XmlDocument doc)
        {
            // Reusable-namespace elements are created through a prefix lookup, so the "r" prefix
            // must be registered in the namespace manager.
            XmlElement coverageType = doc.CreateElement("r", "Coverage", NsManager.LookupNamespace("r"));

            // Each kind of coverage is skipped when it is null or holds no value, so an empty
            // Coverage element can result if the parent check passes while every part is empty.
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

            foreach (var subject in topicalCoverage.Subjects)
            {
                // Subjects and keywords are converted to string explicitly before being written as
                // simple elements.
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

            // The bounding box is written only when it is present and has a value. It comes before
            // the description.
            if (spatialCoverage.BoundingBox != null && spatialCoverage.BoundingBox.HasValue)
            {
                spatialCoverageType.AppendChild(GetGeographicBoundingBoxType(spatialCoverage.BoundingBox, doc));
            }

            AddRepeatableXmlLangElement(spatialCoverageType, "r", "Description", spatialCoverage.Description, doc);

            // The top and lowest level references are always written, whatever the level names
            // contain.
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
            XmlElement boundingBox = doc.CreateElement("r", "BoundingBox", NsManager.LookupNamespace("r"));
            // XmlConvert writes the coordinates in invariant, culture-independent form, for
            // example -3.5 rather than -3,5. The order is west, east, south, north.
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

            foreach (DateSpecification date in temporalCoverage.Dates)
            {
                XmlNode dateType = GetDateSpecificationType("r", "ReferenceDate", date, doc);
                // A date that produces no node is skipped rather than appended.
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
            AddVersionInformation(methodologyType, methodology, DdiSeparatedIdentificationType.Versionable);

            // Only the first item of each methodology list is written. Any further items in
            // Methodology, TimeMethod, SamplingProcedure or DeviationFromSampleDesign are not
            // serialized.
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

            // All software entries are written, unlike the methodology lists above.
            foreach (Software software in methodology.Software)
            {
                methodologyType.AppendChild(GetSoftwareType(software, doc));
            }

            return methodologyType;
        }

        private XmlElement GetProcessingType(ProcessingEvent processing, XmlDocument doc)
        {
            XmlElement processingType = doc.CreateElement("d", "ProcessingEvent", NamespaceDataCollection);
            XmlAttribute idAttr = doc.CreateAttribute("id");
            idAttr.Value = processing.Identifier.ToString();
            processingType.Attributes.Append(idAttr);

            // Each operation is optional. When present, it is written with its description and one
            // reference for each organization.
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

            // Weighting is added whether or not control or cleaning operations are present.
            AddRepeatableIdentifiedElement(processingType, "d", "Weighting", processing.Weighting, doc);

            // The appraisal block is written when at least one of the three parts has a value. A
            // response rate is written only if its best value is not blank.
            if (processing.ResponseRateDescription.HasValue || processing.SamplingError.HasValue || processing.OtherAppraisalProcess.HasValue)
            {
                XmlElement appraisal = doc.CreateElement("d", "DataAppraisalInformation", NamespaceDataCollection);
                if (!String.IsNullOrWhiteSpace(processing.ResponseRateDescription.Best))
                {
                    // Only the single best-language string is written, not every language version.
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
