/*
 * Reads DDI XML nodes into model objects: physical data products, logical records, data
 * relationships, quality statement schemes, statements and standards, plus Dublin Core metadata,
 * date specifications and multilingual strings. Each identifiable type follows one pattern. A
 * private getter keyed by an IdentifierTriple returns the object from ItemCache or stores an
 * unpopulated placeholder. A public node-based getter reads the node's version triple, takes that
 * cached object, and fills it through a Populate method only while IsPopulated is still false. A
 * reference and an inline definition with the same triple therefore resolve to one shared
 * instance, whichever comes first in the document. Child elements are found with GetNodes, which
 * matches direct children by local name and optionally by namespace, and text goes into
 * MultilingualString values keyed by xml:lang, falling back to the current culture.
 */
namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Xml;
    using Ixvoria.Renbetra.Model;
    using Ixvoria.Renbetra.Model.Ddi.Compat;
    using Ixvoria.Renbetra.Model.Ddi.Utility;
    using Ixvoria.Renbetra.Model.Utility;
    using Extensions = Ixvoria.Renbetra.Model.Utility.Extensions;

    public partial class DDIWorkflowDeserializer
    {
        /// <summary>
        /// For every group-namespace PhysicalDataProduct wrapper under parent, appends that
        /// wrapper's inline products first and then its referenced ones to items. A product that
        /// appears both inline and by reference with the same triple is added twice, but as the
        /// same cached instance.
        /// </summary>
        private void PopulatePhysicalDataProductGroups(XmlNode parent, Collection<PhysicalProduct> items)
        {
            foreach (XmlNode group in GetNodes(parent, "PhysicalDataProduct", NamespaceGroup))
            {
                // The wrapper and the product share the local name PhysicalDataProduct; only the
                // namespace argument tells them apart.
                foreach (XmlNode node in GetNodes(group, "PhysicalDataProduct", NamespacePhysicalDataProduct))
                {
                    PhysicalProduct item = this.GetPhysicalDataProduct(node);
                    items.Add(item);
                }

                foreach (XmlNode reference in GetNodes(group, "Reference", NamespaceGroup))
                {
                    IdentifierTriple triple = this.GetReferenceType(reference);
                    // When the referenced product has not been read yet, this yields an
                    // unpopulated placeholder from the cache, which is filled in place if its
                    // definition is met later.
                    PhysicalProduct item = this.GetPhysicalDataProduct(triple);
                    items.Add(item);
                }
            }
        }
    
        /// <summary>
        /// Cache lookup shared by references and inline definitions: the first request for a
        /// triple, of either kind, creates the instance and every later request returns it. A new
        /// placeholder carries only CompositeId and IsPopulated set to false.
        /// </summary>
        private PhysicalProduct GetPhysicalDataProduct(IdentifierTriple triple)
        {
            PhysicalProduct product = null;
            if (this.ItemCache.TryGetItem(triple, out product))
            {
                return product;
            }

            product = new PhysicalProduct { CompositeId = triple, IsPopulated = false };
            // The placeholder is stored before returning, so a later inline definition with this
            // triple finds and fills this same object instead of creating a second one.
            this.ItemCache[triple] = product;
            return product;
        }

        public PhysicalProduct GetPhysicalDataProduct(XmlNode node)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            PhysicalProduct item = this.GetPhysicalDataProduct(triple);
            // An already populated product is returned unchanged, so a second inline copy of the
            // same identifier is not read again and its children are not appended twice.
            if (item.IsPopulated) { return item; }

            this.PopulatePhysicalDataProduct(node, item);
            return item;
        }

        /// <summary>
        /// Fills item from node and then marks it populated. This method does not check IsPopulated
        /// itself, so calling it directly on a populated item appends its materials and schemes
        /// again.
        /// </summary>
        public void PopulatePhysicalDataProduct(XmlNode node, PhysicalProduct item)
        {
            this.AddVersionInfo(item, node);
            this.PopulateMultilingualString(node, "PhysicalDataProductName", item.ItemName);
            this.PopulateMultilingualString(node, "Label", item.Label);
            this.PopulateMultilingualString(node, "Description", item.Description);

            // GetNodes without a namespace matches direct children of any namespace by local name
            // alone.
            foreach (XmlNode otherMaterialNode in GetNodes(node, "OtherMaterial"))
            {
                item.OtherMaterials.Add(this.GetOtherMaterial(otherMaterialNode));
            }

            // Inline schemes are appended before referenced ones, so the list order follows kind
            // first and document order second, not the interleaving in the XML.
            foreach (XmlNode scheme in GetNodes(node, "PhysicalStructureScheme"))
            {
                PhysicalStructureScheme schemeItem = this.GetPhysicalStructureScheme(scheme);
                item.PhysicalStructureSchemes.Add(schemeItem);
            }

            foreach (XmlNode schemeReference in GetNodes(node, "PhysicalStructureSchemeReference"))
            {
                IdentifierTriple reference = this.GetReferenceType(schemeReference);
                PhysicalStructureScheme schemeItem = this.GetPhysicalStructureScheme(reference);
                item.PhysicalStructureSchemes.Add(schemeItem);
            }

            foreach (XmlNode scheme in GetNodes(node, "RecordLayoutScheme"))
            {
                RecordLayoutScheme schemeItem = this.GetRecordLayoutScheme(scheme);
                item.RecordLayoutSchemes.Add(schemeItem);
            }

            foreach (XmlNode schemeReference in this.GetNodes(node, "RecordLayoutSchemeReference"))
            {
                IdentifierTriple reference = this.GetReferenceType(schemeReference);
                RecordLayoutScheme schemeItem = this.GetRecordLayoutScheme(reference);
                item.RecordLayoutSchemes.Add(schemeItem);
            }

            // IsPopulated is set only after every child collection has been read.
            item.IsPopulated = true;
        }

        /// <summary>
        /// Same cache-or-placeholder lookup as for physical products, applied to logical records.
        /// </summary>
        private Ddi31LogicalRecord GetLogicalRecord(IdentifierTriple triple)
        {
            Ddi31LogicalRecord record = null;
            if (ItemCache.TryGetItem(triple, out record))
            {
                return record;
            }

            record = new Ddi31LogicalRecord { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = record;
            return record;
        }

        /// <summary>
        /// Reads the record's triple, reuses the cached instance and populates it only on first
        /// sight.
        /// </summary>
        public Ddi31LogicalRecord GetLogicalRecord(XmlNode node)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            Ddi31LogicalRecord item = this.GetLogicalRecord(triple);
            if (item.IsPopulated) { return item; }

            this.PopulateLogicalRecord(node, item);
            return item;
        }

        public void PopulateLogicalRecord(XmlNode node, Ddi31LogicalRecord item)
        {
            this.AddVersionInfo(item, node);
            PopulateMultilingualString(node, "LogicalRecordName", item.ItemName);
            PopulateMultilingualString(node, "Label", item.Label);
            PopulateMultilingualString(node, "Description", item.Description);

            // HasLocator
            if (node.Attributes["hasLocator"] != null)
            {
                // XmlConvert.ToBoolean accepts only true, false, 1 or 0 (with surrounding
                // whitespace) and throws FormatException for anything else. When the attribute is
                // absent, HasLocator keeps its existing value.
                item.HasLocator = XmlConvert.ToBoolean(node.Attributes["hasLocator"].InnerText);
            }

            // LocatorVariableValue
            var lvvNode = node["VariableValueReference", NamespaceLogical];
            if (lvvNode != null)
            {
                // A VariableValue is created whenever the reference element exists, even if it has
                // neither a VariableReference nor a Value child.
                item.LocatorVariableValue = new VariableValue();

                if (lvvNode["VariableReference", NamespaceLogical] != null)
                {
                    IdentifierTriple reference = this.GetReferenceType(lvvNode["VariableReference", NamespaceLogical]);
                    item.LocatorVariableValue.Variable = this.GetVariable(reference);
                }

                var valueNode = lvvNode["Value", NamespaceLogical];
                if (valueNode != null)
                {
                    item.LocatorVariableValue.Value = valueNode.InnerText;
                    // The optional type attribute is converted to a ComparisonType. Without it,
                    // EqualityType keeps whatever value VariableValue starts with.
                    var comparisonType = valueNode.Attributes["type"]?.InnerText;
                    if (comparisonType != null)
                    {
                        item.LocatorVariableValue.EqualityType = Extensions.ToEnum<ComparisonType>(comparisonType);
                    }
                }
            }

            // CaseIdentification
            foreach (XmlNode variableNode in node.SelectNodes("./l:CaseIdentification/l:VariableSpecificationReference/l:VariableReference", this.NsManager))
            {
                // Each variable reached through the CaseIdentification,
                // VariableSpecificationReference, VariableReference path is resolved by reference
                // and appended to CaseIdentifiers. The l prefix is resolved through NsManager.
                IdentifierTriple reference = this.GetReferenceType(variableNode);
                Variable variable = this.GetVariable(reference);
                item.CaseIdentifiers.Add(variable);
            }

            // Both the scheme references and the variable references sit under one optional
            // VariablesInRecord element; without it, both collections stay untouched.
            var variablesInRecord = node["VariablesInRecord", NamespaceLogical];
            if (variablesInRecord != null)
            {
                // VariableSchemesInRecord
                foreach (XmlNode schemeNode in variablesInRecord.SelectNodes("./l:VariableSchemeReference", this.NsManager))
                {
                    // Referenced schemes come from the shared cache, so they may still be
                    // unpopulated placeholders at this point.
                    IdentifierTriple reference = this.GetReferenceType(schemeNode);
                    VariableScheme scheme = this.GetVariableScheme(reference);
                    item.VariableSchemesInRecord.Add(scheme);
                }

                // VariablesInRecord
                foreach (XmlNode variableNode in variablesInRecord.SelectNodes("./l:VariableUsedReference", this.NsManager))
                {
                    IdentifierTriple reference = this.GetReferenceType(variableNode);
                    Variable variable = this.GetVariable(reference);
                    item.VariablesInRecord.Add(variable);
                }
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Cache-or-placeholder lookup for data relationships, used only by the node-based overload
        /// below.
        /// </summary>
        private DataRelationship GetDataRelationship(IdentifierTriple triple)
        {
            DataRelationship dataRelationship = null;
            if (ItemCache.TryGetItem(triple, out dataRelationship))
            {
                return dataRelationship;
            }

            dataRelationship = new DataRelationship { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = dataRelationship;
            return dataRelationship;
        }

        /// <summary>
        /// itemNotes is not used by the relationship itself; it is passed on to inline
        /// RecordRelationship definitions.
        /// </summary>
        public DataRelationship GetDataRelationship(XmlNode node, Collection<Note> itemNotes)
        {
            var triple = this.GetVersionInfo(node);
            DataRelationship item = this.GetDataRelationship(triple);
            if (item.IsPopulated) { return item; }

            this.PopulateDataRelationship(node, item, itemNotes);
            return item;
        }

        public void PopulateDataRelationship(XmlNode node, DataRelationship item, Collection<Note> itemNotes)
        {
            this.AddVersionInfo(item, node);
            this.PopulateMultilingualString(node, "DataRelationshipName", item.ItemName);
            this.PopulateMultilingualString(node, "Label", item.Label);
            this.PopulateMultilingualString(node, "Description", item.Description);

            foreach (XmlNode lrNode in GetNodes(node, "LogicalRecord"))
            {
                // The node-based GetLogicalRecord returns a Ddi31LogicalRecord, which is stored in
                // the LogicalRecords collection typed as LogicalRecord.
                LogicalRecord logicalRecord = this.GetLogicalRecord(lrNode);
                item.LogicalRecords.Add(logicalRecord);
            }

            foreach (XmlNode lrReference in GetNodes(node, "LogicalRecordReference"))
            {
                // A referenced record resolves through the same cache as inline ones, so a record
                // defined elsewhere in the document ends up as the same object.
                IdentifierTriple reference = this.GetReferenceType(lrReference);
                LogicalRecord logicalRecord = this.GetLogicalRecord(reference);
                item.LogicalRecords.Add(logicalRecord);
            }

            foreach (XmlNode relationshipNode in GetNodes(node, "RecordRelationship"))
            {
                RecordRelationship relationship = this.GetRecordRelationship(relationshipNode, itemNotes);
                item.RecordRelationships.Add(relationship);
            }

            // Record relationship references are matched in the Renbetra namespace only, while
            // inline relationships match any namespace.
            foreach (XmlNode relationshipReference in this.GetNodes(node, "RecordRelationshipReference", NamespaceRenbetra))
            {
                IdentifierTriple reference = this.GetReferenceType(relationshipReference);
                RecordRelationship relationship = this.GetRecordRelationship(reference);
                item.RecordRelationships.Add(relationship);
            }

            item.IsPopulated = true;
        }

        /// <summary>
        /// Cache-or-placeholder lookup for quality statement schemes, keyed by triple.
        /// </summary>
        private QualityStatementScheme GetQualityStatementScheme(IdentifierTriple triple)
        {
            QualityStatementScheme source = null;
            if (ItemCache.TryGetItem(triple, out source))
            {
                return source;
            }

            source = new QualityStatementScheme { CompositeId = triple, IsPopulated = false };
            ItemCache[triple] = source;
            return source;
        }

        /// <summary>
        /// Convenience overload that supplies the deserializer's notes field as the notes
        /// collection.
        /// </summary>
        public QualityStatementScheme GetQualityStatementScheme(XmlNode node)
        {
            return this.GetQualityStatementScheme(node, notes);
        }

        public QualityStatementScheme GetQualityStatementScheme(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            QualityStatementScheme item = this.GetQualityStatementScheme(triple);
            if (item.IsPopulated) { return item; }

            this.PopulateQualityStatementScheme(node, item, itemNotes);
            return item;
        }

        public void PopulateQualityStatementScheme(XmlNode node, QualityStatementScheme scheme, Collection<Note> itemNotes)
        {
            this.AddVersionInfo(scheme, node);
            this.PopulateMultilingualString(node, "QualityStatementSchemeName", scheme.ItemName);
            this.PopulateMultilingualString(node, "Description", scheme.Description);
            this.PopulateMultilingualString(node, "Label", scheme.Label);

            // Statements and statement references are matched only in the reusable namespace,
            // whereas the name, label and description above match any namespace.
            foreach (XmlNode qsNode in GetNodes(node, "QualityStatement", NamespaceReusable))
            {
                QualityStatement qualityStatement = this.GetQualityStatement(qsNode, this.notes);
                scheme.QualityStatements.Add(qualityStatement);
            }

            foreach (XmlNode reference in GetNodes(node, "QualityStatementReference", NamespaceReusable))
            {
                IdentifierTriple triple = this.GetReferenceType(reference);
                QualityStatement qualityStatement = this.GetQualityStatement(triple);
                scheme.QualityStatements.Add(qualityStatement);
            }

            scheme.IsPopulated = true;
        }

        /// <summary>
        /// Cache-or-placeholder lookup for quality statements.
        /// </summary>
        private QualityStatement GetQualityStatement(IdentifierTriple triple)
        {
            QualityStatement source = null;
            if (this.ItemCache.TryGetItem(triple, out source))
            {
                return source;
            }

            source = new QualityStatement { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = source;
            return source;
        }

        /// <summary>
        /// Convenience overload that supplies the deserializer's notes field as the notes
        /// collection.
        /// </summary>
        public QualityStatement GetQualityStatement(System.Xml.XmlNode node)
        {
            return this.GetQualityStatement(node, notes);
        }

        public QualityStatement GetQualityStatement(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            QualityStatement item = this.GetQualityStatement(triple);
            if (item.IsPopulated) { return item; }

            this.PopulateQualityStatement(node, item, itemNotes);
            return item;
        }

        public void PopulateQualityStatement(XmlNode node, QualityStatement qualityStatement, Collection<Note> itemNotes)
        {
            this.AddVersionInfo(qualityStatement, node);
            // Custom fields are taken from itemNotes, not from node.
            this.AddCustomFields(qualityStatement, itemNotes);
            this.PopulateMultilingualString(node, "QualityStatementName", qualityStatement.ItemName);
            this.PopulateMultilingualString(node, "Label", qualityStatement.Label);
            this.PopulateMultilingualString(node, "Description", qualityStatement.Description);
            this.PopulateMultilingualString(node, "OtherQualityStatement", qualityStatement.OtherQualityStatement);

            Collection<XmlNode> userAttributeNodes = this.GetNodes(node, "UserAttributePair");
            if (userAttributeNodes != null)
            {
                foreach (XmlNode uapNode in userAttributeNodes)
                {
                    XmlElement keyNode = uapNode["AttributeKey", NamespaceReusable];
                    XmlElement valueNode = uapNode["AttributeValue", NamespaceReusable];

                    // A pair that lacks its key or its value is logged with its inner text and
                    // skipped; the remaining pairs are still read.
                    if (keyNode == null || valueNode == null) { Logger.Instance.Log.Warn("Incomplete user attribute pair: " + uapNode.InnerText); continue; }

                    // Only two keys are recognised, and any other key is ignored. A value that
                    // IdentifierTriple.TryParse rejects is dropped without a warning.
                    if (keyNode.InnerText == "GatheredConceptIdentifier")
                    {
                        IdentifierTriple cid = null;
                        if (IdentifierTriple.TryParse(valueNode.InnerText, out cid))
                        {
                            qualityStatement.GatheredQualityConceptIds.Add(cid);
                        }
                    }
                    else if (keyNode.InnerText == "IncludedStatisticalConceptIdentifier")
                    {
                        IdentifierTriple cid = null;
                        if (IdentifierTriple.TryParse(valueNode.InnerText, out cid))
                        {
                            qualityStatement.IncludedStatisticalConceptIds.Add(cid);
                        }
                    }
                }
            }

            // The Standard element is optional. Its StandardUsed child becomes an OtherMaterial,
            // and each Compliance child becomes one QualityStatementItem.
            XmlElement standardNode = node["Standard", NamespaceReusable];
            if (standardNode != null)
            {
                XmlElement usedNode = standardNode["StandardUsed", NamespaceReusable];
                if (usedNode != null)
                {
                    qualityStatement.StandardUsed = this.GetOtherMaterial(usedNode);
                }

                Collection<XmlNode> complianceNodes = this.GetNodes(standardNode, "Compliance", NamespaceReusable);

                foreach (XmlNode complianceNode in complianceNodes)
                {
                    // The item is appended before its children are read, so a Compliance element
                    // with none of the recognised children still yields an empty
                    // QualityStatementItem.
                    QualityStatementItem item = new QualityStatementItem();
                    qualityStatement.Items.Add(item);

                    XmlElement conceptNode = complianceNode["ComplianceConceptReference", NamespaceReusable];
                    if (conceptNode != null)
                    {
                        IdentifierTriple triple = this.GetReferenceType(conceptNode);

                        // The compliance concept is resolved by reference through the cache and
                        // may still be unpopulated here.
                        Concept concept = this.GetConcept(triple);
                        item.ComplianceConcept = concept;
                    }

                    XmlElement conceptExternalCodeNode = complianceNode["ExternalComplianceCode", NamespaceReusable];
                    if (conceptExternalCodeNode != null)
                    {
                        item.ExternalComplianceCode = conceptExternalCodeNode.InnerText;
                    }

                    // This guard keeps PopulateMultilingualString, which always raises a change
                    // notification, from being called when the description is absent.
                    if (complianceNode["ComplianceDescription", NamespaceReusable] != null)
                    {
                        this.PopulateMultilingualString(complianceNode, "ComplianceDescription", item.ComplianceDescription);
                    }
                }
            }

            qualityStatement.IsPopulated = true;
        }

        /// <summary>
        /// Cache-or-placeholder lookup for quality standards.
        /// </summary>
        private QualityStandard GetQualityStandard(IdentifierTriple triple)
        {
            QualityStandard source = null;
            if (ItemCache.TryGetItem(triple, out source))
            {
                return source;
            }

            source = new QualityStandard { CompositeId = triple, IsPopulated = false };
            this.ItemCache[triple] = source;
            return source;
        }

        /// <summary>
        /// Convenience overload that supplies the deserializer's notes field as the notes
        /// collection.
        /// </summary>
        public QualityStandard GetQualityStandard(System.Xml.XmlNode node)
        {
            return this.GetQualityStandard(node, notes);
        }

        public QualityStandard GetQualityStandard(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = this.GetVersionInfo(node);
            QualityStandard item = this.GetQualityStandard(triple);
            if (item.IsPopulated) { return item; }

            this.PopulateQualityStandard(node, item, itemNotes);
            return item;
        }

        /// <summary>
        /// Unlike a quality statement, a standard reads no name, label or description here. Only
        /// version info, custom fields, one OtherMaterial and one concept scheme reference are
        /// read.
        /// </summary>
        public void PopulateQualityStandard(XmlNode node, QualityStandard qualityStandard, Collection<Note> itemNotes)
        {
            this.AddVersionInfo(qualityStandard, node);
            this.AddCustomFields(qualityStandard, itemNotes);

            // Both children of a quality standard are matched in the Renbetra namespace only.
            XmlElement otherMaterialNode = node["OtherMaterial", NamespaceRenbetra];
            if (otherMaterialNode != null)
            {
                OtherMaterial material = this.GetOtherMaterial(otherMaterialNode);
                qualityStandard.OtherMaterial = material;
            }

            XmlElement conceptSchemeReference = node["ConceptSchemeReference", NamespaceRenbetra];
            if (conceptSchemeReference != null)
            {
                IdentifierTriple reference = this.GetReferenceType(conceptSchemeReference);
                // The concept scheme is resolved by reference and may still be an unpopulated
                // placeholder.
                qualityStandard.ConceptScheme = this.GetConceptScheme(reference);
            }

            qualityStandard.IsPopulated = true;
        }

        /// <summary>
        /// Scans only direct children, not deeper descendants, and keeps document order. A null ns
        /// accepts any namespace; otherwise NamespaceURI must equal ns exactly, so an element with
        /// the right name in another namespace is skipped. When nothing matches, the result is an
        /// empty collection, never null.
        /// </summary>
        private Collection<XmlNode> GetNodes(XmlNode node, string localName, string ns)
        {
            Collection<XmlNode> nodes = new Collection<XmlNode>();
            foreach (XmlNode child in node.ChildNodes)
            {
                bool namespaceMatch = ns == null || ns == child.NamespaceURI;
                if (namespaceMatch && localName == child.LocalName)
                {
                    nodes.Add(child);
                }
            }

            return nodes;
        }

        private Collection<XmlNode> GetNodes(XmlNode node, string localName)
        {
            return this.GetNodes(node, localName, null);
        }

        /// <summary>
        /// Builds a new DublinCore from element each time; the result is not cached.
        /// </summary>
        private DublinCore GetDublinCore(XmlNode element)
        {
            DublinCore dc = new DublinCore();

            this.PopulateMultilingualString(element, "Title", dc.Title);
            this.PopulateMultilingualString(element, "SubTitle", dc.SubTitle);
            this.PopulateMultilingualString(element, "AlternateTitle", dc.AlternateTitle);

            // Creator, Publisher and Contributor are each read into a temporary string and wrapped
            // only if it ended up with a value. All same-named elements merge into that one string
            // by language, so each role gets at most one entry. For example, two Creator elements
            // with xml:lang en and fr yield one Contributor whose name holds both languages.
            MultilingualString creator = new MultilingualString();
            this.PopulateMultilingualString(element, "Creator", creator);
            if (creator.HasValue)
            {
                Contributor contributor = new Contributor();
                contributor.Name.Copy(creator);
                dc.Creators.Add(contributor);
            }

            MultilingualString publisher = new MultilingualString();
            this.PopulateMultilingualString(element, "Publisher", publisher);
            if (publisher.HasValue)
            {
                ContributorWithRoles contributor = new ContributorWithRoles();
                contributor.Name.Copy(publisher);
                dc.Publishers.Add(contributor);
            }

            MultilingualString contributorString = new MultilingualString();
            this.PopulateMultilingualString(element, "Contributor", contributorString);
            if (contributorString.HasValue)
            {
                ContributorWithRoles contributor = new ContributorWithRoles();
                contributor.Name.Copy(contributorString);
                dc.Contributors.Add(contributor);
            }

            // PublicationDate goes through GetDateType, which looks for a SimpleDate child and
            // returns null when it is missing or cannot be parsed.
            if (element["PublicationDate", NamespaceReusable] != null)
            {
                dc.Date = this.GetDateType(element["PublicationDate", NamespaceReusable]);
            }

            foreach (XmlNode identifierNode in this.GetNodes(element, "InternationalIdentifier"))
            {
                InternationalIdentifier ii = new InternationalIdentifier();

                // The type attribute is stored as ManagingAgency, and the element text, untrimmed,
                // is stored as Identifier.
                XmlAttribute agencyAttribute = identifierNode.Attributes["type"];
                if (agencyAttribute != null)
                {
                    ii.ManagingAgency = agencyAttribute.InnerText;
                }

                ii.Identifier = identifierNode.InnerText;
                dc.Identifiers.Add(ii);
            }

            this.PopulateMultilingualString(element, "Copyright", dc.Rights);

            // The DCElements block is looked up in NamespaceDC only, and the names inside it are
            // lower-case.
            XmlElement dcElements = element["DCElements", NamespaceDC];
            if (dcElements != null)
            {
                this.PopulateMultilingualString(dcElements, "subject", dc.Subject);
                this.PopulateMultilingualString(dcElements, "description", dc.Description);
                this.PopulateMultilingualString(dcElements, "subject", dc.Subject);
                // This assignment comes after the PublicationDate one, so when both are present
                // the dc:date value replaces it.
                if (dcElements["date", NamespaceDC] != null)
                {
                    string dateString = dcElements["date", NamespaceDC].InnerText;
                    // RoundtripKind keeps the Kind implied by the text, for example Utc for a
                    // trailing Z. A malformed value throws FormatException, which is not caught
                    // here.
                    dc.Date = XmlConvert.ToDateTime(dateString, XmlDateTimeSerializationMode.RoundtripKind);
                }

                this.PopulateMultilingualString(dcElements, "type", dc.Type);
                this.PopulateMultilingualString(dcElements, "format", dc.Format);
                this.PopulateMultilingualString(dcElements, "source", dc.Source);
                this.PopulateMultilingualString(dcElements, "relation", dc.Relation);
                this.PopulateMultilingualString(dcElements, "coverage", dc.Coverage);
            }

            return dc;
        }

        /// <summary>
        /// The date part is filled first through PopulateDateSpecification, then IntendedFrequency
        /// is copied as raw text from the data collection namespace.
        /// </summary>
        private DataCollectionFrequency GetDataCollectionFrequency(XmlNode node)
        {
            DataCollectionFrequency frequency = new DataCollectionFrequency();
            this.PopulateDateSpecification(node, frequency);

            var intendedNode = node["IntendedFrequency", NamespaceDataCollection];
            if (intendedNode != null)
            {
                frequency.IntendedFrequency = intendedNode.InnerText;
            }

            return frequency;
        }

        private DateSpecification GetDateSpecification(XmlNode node)
        {
            DateSpecification spec = new DateSpecification();
            this.PopulateDateSpecification(node, spec);
            return spec;
        }

        /// <summary>
        /// SimpleDate takes priority: when it is present, StartDate and EndDate are never read,
        /// even if the simple date fails to parse. With no SimpleDate and no StartDate, dateSpec is
        /// left unchanged.
        /// </summary>
        private void PopulateDateSpecification(XmlNode node, DateSpecification dateSpec)
        {
            var simpleDate = node["SimpleDate", NamespaceReusable];
            if (simpleDate != null)
            {
                Date simpleDateTime = this.GetBaseDateType(simpleDate);
                // The cast to object turns this into a reference null test that bypasses any
                // equality operator Date may define.
                if ((object)simpleDateTime != null)
                {
                    dateSpec.Date = simpleDateTime;
                }

                return;
            }

            var startDate = node["StartDate", NamespaceReusable];
            if (startDate != null)
            {
                // IsRange is set before parsing, so an unparseable StartDate still leaves the spec
                // marked as a range with no start date.
                dateSpec.IsRange = true;
                Date baseStartDate = this.GetBaseDateType(startDate);
                if ((object)baseStartDate != null)
                {
                    dateSpec.DateRange.StartDate = baseStartDate;

                    // EndDate is considered only after a start date has parsed; an end date on its
                    // own is ignored.
                    var endDateNode = node["EndDate", NamespaceReusable];
                    if (endDateNode != null)
                    {
                        Date baseEndDate = this.GetBaseDateType(endDateNode);
                        if ((object)baseEndDate != null)
                        {
                            dateSpec.DateRange.EndDate = baseEndDate;
                        }
                    }
                }

                return;
            }
        }

        /// <summary>
        /// Returns null when the StringValue setter rejects the text with a FormatException; other
        /// exception types still propagate.
        /// </summary>
        private Date GetBaseDateType(XmlNode node)
        {
            try
            {
                return new Date { StringValue = node.InnerText };
            }
            catch (FormatException)
            {
                // Handle incomplete dates, like '11'
                return null;
            }
        }

        /// <summary>
        /// Reads a SimpleDate child of node and returns a UTC DateTime, or null when the child is
        /// missing or neither parse succeeds.
        /// </summary>
        private DateTime? GetDateType(XmlNode node)
        {
            var simpleDate = node["SimpleDate", NamespaceReusable];
            if (simpleDate != null)
            {
                try
                {
                    DateTime sda;
                    // Check exact date first, then fall back on a looser parse.
                    if (DateTime.TryParseExact(simpleDate.InnerText, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out sda))
                    {
                        // With AssumeUniversal and AdjustToUniversal, "2020-03-15" becomes
                        // midnight of that day with Kind Utc.
                        return sda;
                    }

                    if (DateTime.TryParse(simpleDate.InnerText, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal, out sda))
                    {
                        // SpecifyKind only relabels the Kind as Utc; it does not shift the ticks.
                        return DateTime.SpecifyKind(sda, DateTimeKind.Utc);
                    }
                }
                catch
                {
                    // Handle invalid dates, like "11"
                    Logger.Instance.Log.Warn("Invalid date time: " + simpleDate.InnerText);
                }
            }

            return null;
        }

        /// <summary>
        /// For each matching element, a new DataCollectionItem is appended to list, and its
        /// Description is filled in the Content child's language, defaulting to the current
        /// culture.
        /// </summary>
        private void PopulateIdentifiableString(XmlNode node, string localName, ObservableCollection<DataCollectionItem> list)
        {
            Collection<XmlNode> nodes = this.GetNodes(node, localName);
            for (int i = 0; i < nodes.Count; i++)
            {
                XmlNode element = nodes[i]["Content", NamespaceReusable];
                string key = null;
                XmlAttribute attribute = element.Attributes["xml:lang"];
                if (attribute != null)
                {
                    key = attribute.InnerText;
                }

                if (key == null)
                {
                    key = MultilingualString.CurrentCulture;
                }

                DataCollectionItem item = new DataCollectionItem();
                list.Add(item);

                if (item.Description.ContainsKey(key))
                {
                    Logger.Instance.Log.Warn("Multiple identical languages found:" + element.Name);
                }

                // Content whose first child is in the xhtml namespace goes to
                // PopulateCultureAndAudiences so its markup is handled there; any other content is
                // stored as trimmed plain text.
                if (element.HasChildNodes && element.FirstChild.NamespaceURI == DDIWorkflowBase.NamespaceXhtml)
                {
                    PopulateCultureAndAudiences(element, item.Description, key);
                }
                else
                {
                    item.Description[key] = element.InnerText.Trim();
                }

                // Only the first element's id is read, and it goes into the first item; later
                // items keep their default Identifier.
                if (i == 0)
                {
                    item.Identifier = this.GetIdAttribute(nodes[i], item);
                }
            }
        }

        /// <summary>
        /// Merges the Content of every matching element into s. Returns the first id attribute that
        /// parses as a Guid, or Guid.Empty when none does.
        /// </summary>
        private Guid PopulateIdentifiableString(XmlNode node, string localName, MultilingualString s)
        {
            Collection<XmlNode> nodes = this.GetNodes(node, localName);
            Guid identifier = Guid.Empty;
            foreach (XmlNode no in nodes)
            {
                // Once a Guid has been found, later ids are not parsed. A failed parse leaves
                // identifier empty, so the next node's id is tried.
                if (identifier == Guid.Empty)
                {
                    Guid.TryParse(no.Attributes["id"].Value, out identifier);
                }

                XmlNode element = no["Content", NamespaceReusable];
                string key = null;
                XmlAttribute attribute = element.Attributes["xml:lang"];
                if (attribute != null)
                {
                    key = attribute.InnerText;
                }

                if (key == null)
                {
                    key = MultilingualString.CurrentCulture;
                }

                if (s.ContainsKey(key))
                {
                    Logger.Instance.Log.Warn("Multiple identical languages found:" + element.Name);
                }

                PopulateCultureAndAudiences(element, s, key);
            }

            return identifier;
        }

        /// <summary>
        /// Get the Multilingual strings for this element.
        /// </summary>
        /// <param name="node">Node with label elements.</param>
        /// <returns>The multilingual strings.</returns>
        private Dictionary<string, MultilingualString> GetMultilingualStringsFromLabel(XmlNode node)
        {
            // Groups Label elements by their type attribute, giving one MultilingualString per
            // type.
            Dictionary<string, MultilingualString> mlStrings = new Dictionary<string, MultilingualString>();

            foreach (XmlNode no in this.GetNodes(node, "Label"))
            {
                // A Label without a type attribute goes under the empty-string key. For example, a
                // Label with type="short" and xml:lang="en" plus an untyped Label produce two
                // entries, "short" and "".
                string type = string.Empty;
                XmlAttribute attribute = no.Attributes["type"];
                if (attribute != null)
                {
                    type = attribute.InnerText;
                }

                if (!mlStrings.ContainsKey(type))
                {
                    mlStrings[type] = new MultilingualString();
                }

                MultilingualString s = mlStrings[type];

                string key = null;
                XmlAttribute langAttr = no.Attributes["xml:lang"];
                if (langAttr != null)
                {
                    key = langAttr.InnerText;
                }

                if (key == null)
                {
                    key = MultilingualString.CurrentCulture;
                }

                if (s.ContainsKey(key))
                {
                    Logger.Instance.Log.Warn("Multiple identical languages found:" + no.Name);
                }

                // Stored as raw InnerText with no xhtml handling. A repeated language within the
                // same type is logged and then overwritten by the later label.
                s[key] = no.InnerText;
            }

            return mlStrings;
        }

        /// <summary>
        /// LINQ overload: Elements(localName) matches the full XName, namespace included, so unlike
        /// the XmlNode overload it does not accept any namespace. Each element is passed to
        /// ddi32Deserializer with its language key.
        /// </summary>
        private void PopulateMultilingualString(System.Xml.Linq.XElement element, System.Xml.Linq.XName localName, MultilingualString s)
        {
            bool changed = false;
            foreach (var node in element.Elements(localName))
            {
                changed = true;

                string key = null;
                var attribute = node.Attribute(System.Xml.Linq.XNamespace.Xml + "lang");
                if (attribute != null)
                {
                    key = attribute.Value;
                }

                if (key == null)
                {
                    key = MultilingualString.CurrentCulture;
                }

                if (s.ContainsKey(key))
                {
                    Logger.Instance.Log.Warn("Multiple identical languages found:" + node.Name?.ToString());
                }

                this.ddi32Deserializer.PopulateCultureAndAudiences(node, s, key);
            }

            // The change notification is raised only when at least one element was found.
            if (changed)
            {
                s.OnPropertyChanged("string");
            }
        }

        /// <summary>
        /// Reads every direct child named localName, in any namespace, into s under its xml:lang
        /// key or the current culture. The notification at the end is raised even when nothing
        /// matched.
        /// </summary>
        internal void PopulateMultilingualString(XmlNode node, string localName, MultilingualString s, bool fromDynamicText = false)
        {
            foreach (XmlNode no in this.GetNodes(node, localName))
            {
                string key = null;
                XmlAttribute attribute = no.Attributes["xml:lang"];
                if (attribute != null)
                {
                    key = attribute.InnerText;
                }

                if (key == null)
                {
                    key = MultilingualString.CurrentCulture;
                }

                // A repeated language is logged, and the value is still written afterwards.
                if (s.ContainsKey(key))
                {
                    Logger.Instance.Log.Warn("Multiple identical languages found:" + no.Name);
                }

                if (fromDynamicText)
                {
                    // In dynamic-text mode, only conditional expression code and literal text
                    // parts are read. Each part goes into a fresh string that is then merged into
                    // s.
                    foreach (XmlNode dynamicNode in no.SelectNodes("./d:ConditionalText/r:Expression/r:Code | ./d:LiteralText/d:Text", this.NsManager))
                    {
                        MultilingualString ms = new MultilingualString();
                        PopulateCultureAndAudiences(dynamicNode, ms, key);
                        s.Merge(ms, true);
                    }
                }
                else
                {
                    // No nested element except for spurious xhtml.
                    if (localName == "Label" && !(no.FirstChild is XmlText) && no.InnerText != null && no.InnerText.Trim().StartsWith("<xhtml"))
                    {
                        // Reached for a Label whose first child is not plain text but whose text
                        // starts with "<xhtml", such as a CDATA section that holds the markup as
                        // text. That text is parsed, and the explicit string conversion of the
                        // result is stored.
                        var xhtml = Extensions.GetXhtmlElement(no.InnerText.Trim());
                        if (xhtml != null)
                        {
                            string labelText = (string)xhtml;
                            s[key] = labelText;
                        }
                        else
                        {
                            // When the markup cannot be turned into an element, the raw trimmed
                            // text is kept instead.
                            s[key] = no.InnerText.Trim();
                        }
                    }
                    else
                    {
                        // Every other element is handed to PopulateCultureAndAudiences, which
                        // writes it into s under key.
                        PopulateCultureAndAudiences(no, s, key);
                    }
                }
            }

            s.OnPropertyChanged("string");
        }
    }
}
