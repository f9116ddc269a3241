using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Ixvoria.Renbetra.Model.Utility;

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
            if (element == null)
            {
                return;
            }

            // Attributes are created through the owner document, so the node must belong to an
            // XmlDocument.
            XmlDocument doc = element.OwnerDocument;

            //Initialize the collection of prefixes used.
            Collection<string> prefixes = new Collection<string>();
            // The prefix list is built from the whole subtree, so one pass declares every prefix
            // used below this element. Each prefix appears once because duplicates are skipped
            // during the walk.
            GetNamespacesInTree(element, prefixes);

            // The URIs come from NsManager rather than the nodes themselves. Every prefix used in
            // the tree must therefore be registered in NsManager, or the indexer below throws
            // KeyNotFoundException.
            IDictionary<string, string> namespacesInScope = NsManager.GetNamespacesInScope(XmlNamespaceScope.ExcludeXml);

            foreach (string item in prefixes)
            {
                // An attribute is added for every prefix found, including one the element may
                // already declare. Calling this twice on the same element repeats the attempt.
                XmlAttribute attr = doc.CreateAttribute("xmlns:" + item);
                attr.Value = namespacesInScope[item];

                element.Attributes.Append(attr);
            }
        }

        /// <summary>
        /// This is a depth-first walk that collects each distinct non-empty prefix in order of
        /// first appearance. The result is appended to the caller's collection, so prefixes already
        /// in it are not added again.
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
                    // "xml" is bound by the XML standard and "xmlns" marks the declarations
                    // themselves, so neither may be declared again as an ordinary prefix.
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
                GetNamespacesInTree(child, prefixes);
            }
        }

        public XmlElement GetResourcePackageType(ResourcePackage library, XmlDocument doc)
        {
            //Start with adding the required API attributes.
            XmlElement root = doc.CreateElement("g", "ResourcePackage", NsManager.LookupNamespace("g"));
            // The package is identified as a maintainable item before any child content is
            // written.
            AddVersionInformation(root, library, DdiSeparatedIdentificationType.Maintainable);

            //Serialize the citation information.
            XmlElement citeElement = GetCitationType(library.DublinCoreMetadata, doc);
            // The citation is written immediately after the identification and before abstracts
            // and purpose.
            root.AppendChild(citeElement);

            //Abstracts (optional)
            AddRepeatableIdentifiedElement(root, "g", "Abstract", library.Abstract, doc);

            //Defining purpose is mandatory.
            if (library.Purpose.IsEmpty)
            {
                // Purpose is required in the output. An empty purpose is replaced by the text
                // "Unknown" on a new string, so the library's own Purpose is left unchanged.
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
            // Children go into three buckets so they can be appended in a fixed order: funding and
            // other materials first, then notes, then schemes and components. This order does not
            // follow the order in which they are built.
            Collection<XmlNode> nodeTypes = new Collection<XmlNode>();
            // Notes are only collected here. The scheme serializers below can add their own notes
            // to this list, so all notes are written only after every scheme has been processed.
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
                // In concise mode only a reference to each versionable item is written, not its
                // full content. This applies to every scheme loop below. Components above are
                // always written in full.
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
                    nodeTypes.Add(this.GetReferenceType("renbetra", "RecordLayoutSchemeReference", ri, doc));
                }
                else if (ri.RecordLayouts.Count > 0)
                {
                    nodeTypes.Add(this.GetRecordLayoutSchemeType(ri, doc));
                }
            }

            foreach (QualityStatementScheme qs in library.QualityStatementSchemes)
            {
                // Quality statement schemes produce no element. They are recorded only as system
                // notes that link the package to the scheme's identifier.
                Note qsNote = new Note(library.CompositeId, "renbetra:QualityStatementScheme", this.CreateIsoIdentifier(qs));
                structureTypes.Add(qsNote);
            }

            //Add deferred group types.
            foreach (XmlNode node in groupTypes)
            {
                // Group types are appended first and node types last. Moving either loop changes
                // the element order in the output.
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
                // The note type carries the attribute key after the "extension:UserAttribute:"
                // prefix, and the content holds the value. Attributes whose key or value is blank
                // are dropped by the filter above.
                notes.Add(new Note(item.CompositeId, "extension:UserAttribute:" + userAttribute.Key.Value, userAttribute.Value.Value));
            }

            // Add custom fields for the library.
            foreach (CustomField field in ((IHasCustomFields)item).CustomFields)
            {
                // The custom field is first built as an element and then stored as escaped text in
                // the note content. It does not appear as child markup in the output.
                string content = GetCustomFieldType(field, doc).OuterXml;
                notes.Add(new Note(item.CompositeId, "renbetra:CustomField", content));
            }

            // Add custom fields for OtherMaterial objects.
            foreach (OtherMaterial om in item.OtherMaterials)
            {
                // Custom fields of other materials become notes on the owning item. The material's
                // identifier is appended to each field so the field can be tied back to that
                // material.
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
            // Child order is fixed: defined type, title, description, value type, then each value
            // or reference that is present. Only ValueType is always written.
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

            // An empty Guid means no target type, so the element is left out in that case.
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
            // Every note gets the same all-zero id. The note is identified by its relationship and
            // content, not by this attribute.
            idAttribute.Value = Guid.Empty.ToString();
            root.Attributes.Append(idAttribute);

            XmlAttribute typeAttribute = doc.CreateAttribute("type");
            // Every note written here is marked as a system note.
            typeAttribute.Value = "System";
            root.Attributes.Append(typeAttribute);

            root.AppendChild(this.GetNoteRelationshipType(triple, doc));

            root.AppendChild(this.GetSimpleElement("r", "Content", triple.Value, doc));

            return root;
        }

        public XmlElement GetUserIDType(string userID, string idType, XmlDocument doc)
        {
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

            if (ss.SeriesRepositoryLocation != null)
            {
                root.AppendChild(this.GetSimpleElement("r", "SeriesRepositoryLocation", ss.SeriesRepositoryLocation.ToString(), doc));
            }

            if (ss.SeriesName.IsEmpty)
            {
                // The name is required. Unlike Purpose, this writes "Unknown" into the caller's
                // SeriesStatement, so the model object is changed by serialization.
                ss.SeriesName.Current = "Unknown";
            }

            this.AddRepeatableXmlLangElement(root, "r", "SeriesName", ss.SeriesName, doc);

            foreach (CodeValue item in ss.Abbreviations)
            {
                // Each abbreviation is converted to a string and written as its own element in
                // list order.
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
                // A null group is rejected with an exception rather than skipped.
                throw new InvalidOperationException("The group design of a project may never be null");
            }
         
            //Build up the basic information.
            XmlElement groupElement = doc.CreateElement("g", "Group", this.NamespaceGroup);
            
            AddVersionInformation(groupElement, group, DdiSeparatedIdentificationType.Maintainable);
            
            XmlAttribute attr = doc.CreateAttribute("time");
            // Each relationship enum is written as a letter tag followed by its numeric value. For
            // example, TimeRelationship with value 2 becomes "T2". Renumbering any of these enums
            // changes the output.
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
                // The study universe is written only as a reference.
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

            // Required packages, quality statements and related group types are not written as
            // elements. Each is stored as a system note on the group.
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
                XDocument relatedTypeDoc = new XDocument();
                XElement relatedTypeRoot = new XElement("RelatedGroupTypes");
                relatedTypeDoc.Add(relatedTypeRoot);
                foreach (RelatedItemAnnotation item in group.RelatedGroupTypes)
                {
                    // Entries without an identifier are left out. If every entry is skipped, an
                    // empty RelatedGroupTypes wrapper is still stored.
                    if (item.CompositeId == null)
                    {
                        continue;
                    }

                    var el = new XElement(
                        "RelatedItem",
                        new XAttribute("IRDI", item.CompositeId),
                        new XAttribute("ItemType", item.ItemType));
                    el.Add(item.Label.ToXElement31Serialization());
                    el.Add(new XElement("Annotation", item.Annotation));
                    relatedTypeRoot.Add(el);
                }

                // The whole related-items document is stored as text in a single note, not as one
                // note per item.
                Note qsNote = new Note(group.CompositeId, "renbetra:RelatedGroupTypes", relatedTypeDoc.ToString());
                extraAnnotations.Add(qsNote);
            }

            // Add custom fields.
            this.AddCustomFields(group, extraAnnotations, doc);

            // Serialize the collected extra annotations.
            foreach (Note extraAnnotation in extraAnnotations)
            {
                groupElement.AppendChild(this.GetNoteType(extraAnnotation, doc));
            }

            //Conceptual components.
            foreach (ConceptualComponent component in group.ConceptualComponents)
            {
                // Each child item gets its own wrapper element, which holds either a reference or
                // the full content depending on concise mode.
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
