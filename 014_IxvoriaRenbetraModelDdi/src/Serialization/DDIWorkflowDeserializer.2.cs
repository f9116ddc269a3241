using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.ObjectModel;
using System.Xml;
using System.Linq;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        public ItemCache ItemCache { get; set; }

        /// <summary>
        /// Reads a fragment document. Every child of the root except a TopLevelReference becomes an
        /// item, and the TopLevelReference children list which of those items are top-level.
        /// </summary>
        public FragmentInstance LoadFragments(System.Xml.XmlDocument doc)
        {
            FragmentInstance fragmentInstance = new FragmentInstance();

            try
            {
                // The root must be a FragmentInstance. Any other root, or any failure while
                // reading the children, ends in the single InvalidOperationException thrown by the
                // catch below.
                if (doc.DocumentElement.LocalName != "FragmentInstance")
                {
                    throw new InvalidOperationException("Fragment file must begin with a FragmentInstance.");
                }

                DdiItemFormatter formatter = new DdiItemFormatter();

                List<IdentifierTriple> topLevelIdentifiers = new List<IdentifierTriple>();

                foreach (XmlNode node in doc.DocumentElement.ChildNodes)
                {
                    if (node.LocalName == "TopLevelReference")
                    {
                        IdentifierTriple triple = GetReferenceType(node);
                        topLevelIdentifiers.Add(triple);
                    }
                    else
                    {
                        // The formatter receives this deserializer, so items it builds go through
                        // this instance's lookups and ItemCache.
                        IVersionable ddiItem = formatter.GetItem(node, this);

                        fragmentInstance.Items.Add(ddiItem);
                    }

                }

                // Determine if any of the items are top-level.
                foreach (IVersionable ddiItem in fragmentInstance.Items)
                {
                    if (topLevelIdentifiers.Contains(ddiItem.CompositeId))
                    {
                        fragmentInstance.TopLevelItems.Add(ddiItem);
                    }
                }

                return fragmentInstance;
            }
            catch (Exception ex)
            {
                // The original exception is logged here and is not attached to the exception
                // thrown next, so the log is the only record of the cause.
                Logger.Instance.Log.Warn("Could not load the file or XML fragments for DDI validation.", ex);
                throw new InvalidOperationException("Fragment file could not be loaded correctly.");
            }

        }

        /// <summary>
        /// Loads a file in three gates: schema validation, then identifier harmonization, then
        /// object building. Each gate throws InvalidOperationException when it fails, so a returned
        /// instance is never null.
        /// </summary>
        public DdiInstance LoadDdiFile(string filename)
        {
            DdiValidator validator = new DdiValidator(filename, DdiFileFormat.Unknown);

            if (!validator.Validate())
            {
                throw new InvalidOperationException("FileFormat validation failed");
            }

            System.Xml.XmlDocument doc = validator.ValidatedXml;

            if (doc == null)
            {
                throw new InvalidOperationException("FileFormat validation failed");
            }

            // The harmonizing and object building are done by a separate deserializer, so the
            // objects it builds go into that deserializer's ItemCache and not into this instance's
            // cache.
            DDIWorkflowDeserializer deserializer = new DDIWorkflowDeserializer();

            if (!deserializer.HarmonizeIdentifiers(doc.DocumentElement, doc).Success)
            {
                throw new InvalidOperationException("Second level validation failed");
            }

            DdiInstance instance = null;

            try
            {

                instance = deserializer.GetDdiInstance(doc.DocumentElement);

            }
            catch (Exception e)
            {
                // A failure while building objects is wrapped with the cause attached, so callers
                // handle only InvalidOperationException.
                throw new InvalidOperationException("Could not load DDIInstance", e);
            }

            if (instance == null)
            {
                throw new InvalidOperationException("Could not load DDIInstance");
            }

            return instance;
        }

        /// <summary>
        /// Builds or reuses the DdiInstance whose identity comes from the element's version info. A
        /// second call with the same identity returns the cached object without populating it
        /// again.
        /// </summary>
        public DdiInstance GetDdiInstance(XmlNode instanceElement)
        {
            if (instanceElement == null)
            {
                throw new ArgumentNullException("instance");
            }

            IdentifierTriple triple = GetVersionInfo(instanceElement);

            // Populate the object first.
            // If there are circular dependencies, then recursive calls will get the object,
            // but it will be incomplete
            PopulateObjects(instanceElement);

            // Instantiate the objects.
            DdiInstance ddiInstance = GetDdiInstance(triple);

            if (ddiInstance.IsPopulated)
            {
                return ddiInstance;
            }

            PopulateDdiInstance(instanceElement, ddiInstance);

            return ddiInstance;
        }

        // Instantiate or retrieve.
        private DdiInstance GetDdiInstance(IdentifierTriple triple)
        {
            DdiInstance retval = null;
            if (ItemCache.TryGetItem<DdiInstance>(triple, out retval))
            {
                return retval;
            }

            retval = new DdiInstance()
            {
                CompositeId = triple,
                IsPopulated = false

            };

            this.ItemCache[triple] = retval;

            return retval;
        }

        /// <summary>
        /// Collects every r:Note at any depth below rootNode, not only direct children. Notes that
        /// cannot be read come back as null and are skipped.
        /// </summary>
        private void InstantiatePopulateNotes(XmlNode rootNode, Collection<Note> itemNotes)
        {
            foreach (XmlNode noteNode in rootNode.SelectNodes(".//r:Note", NsManager))
            {
                Note note = GetNoteType(noteNode);
                if (note != null)
                {
                    itemNotes.Add(note);
                }
            }
        }

        /// <summary>
        /// Returns a Note object.
        /// </summary>
        public Note GetNoteType(XmlNode node)
        {
            // A note must have Relationship/RelatedToReference,
            // Relationship/RelationshipDescription and Content. If any of them is missing,
            // indexing a null element throws, and the method logs a warning and returns null.
            try
            {

                IdentifierTriple relatedClass = GetReferenceType(node["Relationship", NamespaceReusable]
                    ["RelatedToReference", NamespaceReusable]
                    );

                string type = node["Relationship", NamespaceReusable]
                    ["RelationshipDescription", NamespaceReusable].InnerText;

                string val = node["Content", NamespaceReusable].InnerText;

                return new Note(relatedClass, type, val);
            }
            catch (Exception ex)
            {
                Logger.Instance.Log.Warn("Unknown note type found" + ex.Message);
            }
            return null;
        }


        /// <summary>
        /// Turns a reference element into an IdentifierTriple. Only the major part of the version
        /// is kept: "3.1" becomes 3. A version that starts with a dot, such as ".5", is left whole
        /// and fails to convert.
        /// </summary>
        public IdentifierTriple GetReferenceType(XmlNode parent)
        {
            if (parent == null)
            {
                throw new ArgumentNullException("parent");
            }

            string id = null;

            // The ID and agency are optional here. A missing ID or version still reaches the Guid
            // and Int64 conversions below, and those throw.
            if (parent["ID", NamespaceReusable] != null)
            {
                id = parent["ID", NamespaceReusable].InnerText;
            }
            string agency = null;
            string version = null;

            XmlNode node = parent["IdentifyingAgency", NamespaceReusable];
            if (node != null)
            {
                agency = node.InnerText;
            }
            node = parent["Version", NamespaceReusable];
            if (node != null)
            {
                version = node.InnerText;
                int dotIndex = version.IndexOf('.');
                if (dotIndex > 0)
                {
                    version = version.Substring(0, dotIndex);
                }
            }


            // A malformed ID or version surfaces as InvalidOperationException, with the parse
            // error kept as the inner exception.
            try
            {
                Guid uuid = new Guid(id);
                long verl = XmlConvert.ToInt64(version);
                return new IdentifierTriple(uuid, verl, agency);
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Unsupported reference type", ex);
            }
        }

        // Instantiate or retrieve.
        private Archive GetArchive(IdentifierTriple triple)
        {
            Archive archive = null;
            if (ItemCache.TryGetItem<Archive>(triple, out archive))
            {
                return archive;
            }

            archive = new Archive()
            {
                CompositeId = triple,
                IsPopulated = false
            };


            this.ItemCache[triple] = archive;

            return archive;
        }

        /// <summary>
        /// Returns the cached Archive for this identity, or populates a new one. itemNotes is
        /// passed through to PopulateArchive and is not filled here.
        /// </summary>
        public Archive GetArchive(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            Archive archive = GetArchive(triple);

            if (archive.IsPopulated)
            {
                return archive;
            }

            PopulateArchive(node, archive, itemNotes);

            return archive;
        }

        public void PopulateArchive(XmlNode node, Archive item, Collection<Note> itemNotes)
        {
            AddVersionInfo(item, node);

            // The XPath has a leading ".//", so it finds OrganizationSchemeReference elements at
            // any depth below the archive node.
            foreach (XmlNode n in node.SelectNodes(".//renbetra:OrganizationSchemeReference", NsManager))
            {
                IdentifierTriple id = GetReferenceType(n);
                OrganizationScheme scheme = GetOrganizationScheme(id);
                item.OrganizationSchemes.Add(scheme);
            }

            PopulateOtherMaterial(node, item.OtherMaterials, NamespaceReusable, "OtherMaterial");

            // IsPopulated is set only after every reference has been resolved, so an exception
            // partway through leaves the cached object marked as unpopulated.
            item.IsPopulated = true;

        }


        // Instantiate or retrieve.
        private Group GetGroup(IdentifierTriple triple)
        {
            Group group = null;
            if (ItemCache.TryGetItem<Group>(triple, out group))
            {
                return group;
            }

            group = new Group()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = group;

            return group;
        }

        public Group GetGroup(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            Group group = GetGroup(triple);

            if (group.IsPopulated)
            {
                return group;
            }

            PopulateGroup(node, group);

            return group;
        }

        /// <summary>
        /// Reads an enum value from an attribute by skipping the first character and parsing the
        /// rest as an integer, so "x3" gives the value 3. A missing attribute, a value of one
        /// character or less, or a non-numeric tail all give the enum's zero value. A parsed number
        /// is not checked against the enum's defined members.
        /// </summary>
        private T GetSillyGroupRelationshipFromAttribute<T>(XmlNode node, string attributeName)
        {
            XmlAttribute attribute = node.Attributes[attributeName];
            if (attribute != null)
            {
                int value = 0;
                if (attribute.Value.Length > 1 && Int32.TryParse(attribute.Value.Substring(1), out value))
                {
                    return (T)Enum.ToObject(typeof(T), value);
                }
            }
            return (T)Enum.ToObject(typeof(T), 0);
        }

        public void PopulateGroup(XmlNode node, Group group)
        {

            AddVersionInfo(group, node);

            group.TimeRelationship = GetSillyGroupRelationshipFromAttribute<TimeGroupRelationship>(node, "time");
            group.InstrumentRelationship = GetSillyGroupRelationshipFromAttribute<InstrumentGroupRelationship>(node, "instrument");
            group.PanelRelationship = GetSillyGroupRelationshipFromAttribute<PanelGroupRelationship>(node, "panel");
            group.GeographyRelationship = GetSillyGroupRelationshipFromAttribute<GeographyGroupRelationship>(node, "geography");
            group.DataSetRelationship = GetSillyGroupRelationshipFromAttribute<DataSetGroupRelationship>(node, "dataSet");
            group.LanguageRelationship = GetSillyGroupRelationshipFromAttribute<LanguageGroupRelationship>(node, "language");

            XmlElement citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                group.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            PopulateIdentifiableString(node, "Abstract", group.StudyAbstract);

            PopulateIdentifiableString(node, "Purpose", group.Purpose);

            XmlElement seriesStatementNode = node["SeriesStatement", NamespaceReusable];
            if (seriesStatementNode != null)
            {
                PopulateSeriesStatement(seriesStatementNode, group.SeriesStatement);
            }

            PopulateFundingInformation(node, group.FundingSources);

            PopulateCoverage(node, group.Coverage);

            // Study Universe
            XmlElement universeReference = node["UniverseReference", NamespaceReusable];
            if (universeReference != null)
            {
                // A reference whose identifier is Guid.Empty is treated as no universe, and
                // StudyUniverse is left unchanged.
                IdentifierTriple universeId = GetReferenceType(universeReference);

                if (universeId.Identifier != Guid.Empty)
                {
                    group.StudyUniverse = GetUniverse(universeId);
                }
            }

            PopulateOtherMaterial(node, group.OtherMaterials, NamespaceReusable, "OtherMaterial");

            Collection<Note> itemNotes = new Collection<Note>();
            InstantiatePopulateNotes(node, itemNotes);
            AddCustomFields(group, itemNotes);

            // Each note is handled inside its own try block, so a malformed note is logged and
            // skipped while the remaining notes and the rest of the group still load.
            foreach (Note note in itemNotes)
            {
                try
                {
                    // RequiredPackage notes count only when the note is related to this group's
                    // own identity. QualityStatement notes below have no such identity check.
                    if (note.Predicate.Equals("renbetra:RequiredPackage") && note.ObjectId.Equals(group.CompositeId))
                    {
                        IdentifierTriple packageId = ParseIrdi(note.Value);
                        ResourcePackage package = GetResourcePackage(packageId);
                        group.ResourcePackages.Add(package);
                    }

                    if (note.Predicate == "renbetra:QualityStatement")
                    {
                        IdentifierTriple statementId = this.ParseIrdi(note.Value);
                        QualityStatement statement = this.GetQualityStatement(statementId);
                        group.QualityStatements.Add(statement);
                    }

                    // The note value is itself an XML document whose root holds RelatedItem
                    // elements. A RelatedItem without an IRDI, a MultilingualString or an
                    // Annotation throws, and the rest of that note is abandoned.
                    if (note.Predicate.Equals("renbetra:RelatedGroupTypes") && note.ObjectId.Equals(group.CompositeId))
                    {
                        foreach (var groupTypeElem in System.Xml.Linq.XDocument.Parse(note.Value).Root.Elements("RelatedItem"))
                        {
                            RelatedItemAnnotation relatedItem = new RelatedItemAnnotation();
                            var irdiAttr = groupTypeElem.Attribute("IRDI").Value;
                            relatedItem.CompositeId = this.ParseIrdi(irdiAttr);
                            Guid itemType;
                            // An ItemType that cannot be parsed leaves the Guid empty instead of
                            // failing the note.
                            Guid.TryParse(groupTypeElem.Attribute("ItemType").Value, out itemType);
                            relatedItem.ItemType = itemType;
                            relatedItem.Label = new MultilingualString();
                            relatedItem.Label.FromString31Serialization(groupTypeElem.Element("MultilingualString").ToString());
                            relatedItem.Annotation = groupTypeElem.Element("Annotation").Value;

                            group.RelatedGroupTypes.Add(relatedItem);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Log.Warn("Unable to read group note." + ex.Message);
                }
            }


            // Concepts
            foreach (XmlNode conceptNode in node.SelectNodes(".//g:Concepts/c:ConceptualComponent", NsManager))
            {
                ConceptualComponent cc = GetConceptualComponent(conceptNode);
                group.ConceptualComponents.Add(cc);
            }

            // Concept References
            foreach (XmlNode conceptNode in node.SelectNodes(".//g:Concepts/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(conceptNode);
                ConceptualComponent cc = GetConceptualComponent(triple);
                group.ConceptualComponents.Add(cc);
            }

            // Data Collection
            foreach (XmlNode dcNode in node.SelectNodes(".//g:DataCollection/d:DataCollection", NsManager))
            {
                DataCollection dc = GetDataCollection(dcNode);
                group.DataCollections.Add(dc);
            }

            // Data Collection References
            foreach (XmlNode dcNode in node.SelectNodes(".//g:DataCollection/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(dcNode);
                DataCollection dc = GetDataCollection(triple);
                group.DataCollections.Add(dc);
            }

            // Logical Product
            foreach (XmlNode productNode in node.SelectNodes(".//g:LogicalProduct/l:LogicalProduct", NsManager))
            {
                LogicalProduct logicalProduct = GetLogicalProduct(productNode);
                group.LogicalProducts.Add(logicalProduct);
            }

            // Logical Product References
            foreach (XmlNode productNode in node.SelectNodes(".//g:LogicalProduct/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                LogicalProduct logicalProduct = GetLogicalProduct(triple);
                group.LogicalProducts.Add(logicalProduct);
            }

            // Physical Data Product
            foreach (XmlNode productNode in node.SelectNodes(".//g:PhysicalDataProduct/p:PhysicalDataProduct", NsManager))
            {
                PhysicalProduct physicalProduct = GetPhysicalDataProduct(productNode);
                group.PhysicalProducts.Add(physicalProduct);
            }

            // Physical Data Product References
            foreach (XmlNode productNode in node.SelectNodes(".//g:PhysicalDataProduct/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                PhysicalProduct physicalProduct = GetPhysicalDataProduct(triple);
                group.PhysicalProducts.Add(physicalProduct);
            }

            // Study Units
            foreach (XmlNode unitNode in node.SelectNodes(".//g:StudyUnit/s:StudyUnit", NsManager))
            {
                StudyUnit su = GetStudyUnit(unitNode);
                group.StudyUnits.Add(su);
            }

            // Study Unit References
            foreach (XmlNode unitNode in node.SelectNodes(".//g:StudyUnit/g:Reference", NsManager))
            {
                IdentifierTriple triple = GetReferenceType(unitNode);
                StudyUnit su = GetStudyUnit(triple);
                group.StudyUnits.Add(su);
            }

            // This is set last, so a reentrant request for the same group during population gets
            // the partly filled object and does not start a second population.
            group.IsPopulated = true;
        }

        /// <summary>
        /// A node is required. An unparsable repository location is left unset and is not treated
        /// as an error. UriKind.RelativeOrAbsolute accepts relative paths as well as full URIs.
        /// </summary>
        void PopulateSeriesStatement(XmlNode node, SeriesStatement ss)
        {
            if (node == null)
            {
                throw new ArgumentNullException("node", "Series Statement Node is missing");
            }

            XmlElement repositoryNode = node["SeriesRepositoryLocation", NamespaceReusable];
            if (repositoryNode != null)
            {
                try
                {
                    Uri relativeLocation;
                    if (Uri.TryCreate(repositoryNode.InnerText, UriKind.RelativeOrAbsolute, out relativeLocation))
                    {
                        ss.SeriesRepositoryLocation = relativeLocation;
                    }
                }
                catch (Exception)
                {
                }
            }

            PopulateMultilingualString(node, "SeriesName", ss.SeriesName);

            foreach (XmlNode abbrNode in GetNodes(node, "Abbreviation", NamespaceReusable))
            {
                ss.Abbreviations.Add(abbrNode.InnerText);
            }

            PopulateMultilingualString(node, "SeriesDescription", ss.Description);
        }


        // Instantiate or retrieve.
        private StudyUnit GetStudyUnit(IdentifierTriple triple)
        {
            StudyUnit su = null;
            if (ItemCache.TryGetItem<StudyUnit>(triple, out su))
            {
                return su;
            }

            su = new StudyUnit()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = su;

            return su;
        }

        public StudyUnit GetStudyUnit(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            StudyUnit studyUnit = GetStudyUnit(triple);

            if (studyUnit.IsPopulated)
            {
                return studyUnit;
            }

            PopulateStudyUnit(node, studyUnit);

            return studyUnit;
        }

        /// <summary>
        /// Fills a StudyUnit from its element. Unlike the group, it mostly reads named children
        /// through GetNodes instead of descendant XPath, while notes are still gathered from any
        /// depth.
        /// </summary>
        public void PopulateStudyUnit(XmlNode node, StudyUnit studyUnit)
        {
            AddVersionInfo(studyUnit, node);
            XmlNode dublinCore = node["Citation", NamespaceReusable];
            if (dublinCore != null)
            {
                studyUnit.DublinCoreMetadata = this.GetDublinCore(dublinCore);
            }

            PopulateIdentifiableString(node, "Abstract", studyUnit.StudyAbstract);

            // Study Universe
            XmlElement universeReference = node["UniverseReference", NamespaceReusable];
            if (universeReference != null)
            {
                IdentifierTriple universeId = GetReferenceType(universeReference);

                if (universeId.Identifier != Guid.Empty)
                {
                    studyUnit.StudyUniverse = GetUniverse(universeId);
                }
            }

            XmlElement seriesStatementNode = node["SeriesStatement", NamespaceReusable];
            if (seriesStatementNode != null)
            {
                PopulateSeriesStatement(seriesStatementNode, studyUnit.SeriesStatement);
            }

            PopulateFundingInformation(node, studyUnit.FundingSources);

            PopulateIdentifiableString(node, "Purpose", studyUnit.Purpose);

            PopulateCoverage(node, studyUnit.Coverage);

            // AnalysisUnit
            foreach (XmlNode analysisNode in GetNodes(node, "AnalysisUnit", NamespaceReusable))
            {
                if (analysisNode != null)
                {
                    studyUnit.AnalysisUnits.Add(analysisNode.InnerText);
                }
            }

            PopulateMultilingualString(node, "AnalysisUnitsCovered", studyUnit.AnalysisUnitsCovered);

            // KindOfData
            foreach (XmlElement dataNode in GetNodes(node, "KindOfData", NamespaceStudyUnit))
            {
                if (dataNode != null)
                {
                    studyUnit.KindsOfData.Add(dataNode.InnerText);
                }
            }

            PopulateOtherMaterial(node, studyUnit.OtherMaterials, NamespaceReusable, "OtherMaterial");

            Collection<Note> itemNotes = new Collection<Note>();
            InstantiatePopulateNotes(node, itemNotes);
            AddCustomFields(studyUnit, itemNotes);

            foreach (Note note in itemNotes)
            {
                try
                {
                    // As in the group, packages are taken only from notes related to this study
                    // unit. Quality statements are taken from every note.
                    if (note.Predicate.Equals("renbetra:RequiredPackage") && note.ObjectId.Equals(studyUnit.CompositeId))
                    {
                        IdentifierTriple packageId = this.ParseIrdi(note.Value);
                        ResourcePackage package = GetResourcePackage(packageId);
                        studyUnit.ResourcePackages.Add(package);
                    }

                    if (note.Predicate == "renbetra:QualityStatement")
                    {
                        IdentifierTriple statementId = this.ParseIrdi(note.Value);
                        QualityStatement statement = this.GetQualityStatement(statementId);
                        studyUnit.QualityStatements.Add(statement);
                    }

                    if (note.Predicate.Equals("renbetra:PhysicalInstanceType") && note.ObjectId.Equals(studyUnit.CompositeId))
                    {
                        // The note value is an XML document whose root holds Item elements,
                        // mapping an IRDI to text. A repeated IRDI overwrites the earlier entry
                        // instead of adding a new one.
                        foreach (var instanceTypeElem in System.Xml.Linq.XDocument.Parse(note.Value).Root.Elements("Item"))
                        {
                            var irdiAttr = instanceTypeElem.Attribute("IRDI").Value;
                            var id = this.ParseIrdi(irdiAttr);
                            studyUnit.PhysicalInstanceTypes[id] = instanceTypeElem.Value;
                        }
                    }

                }
                catch (Exception ex)
                {
                    Logger.Instance.Log.Warn("Unable to read study unit note." + ex.Message);
                }
            }


            // Embargo
            foreach (XmlNode embargoNode in GetNodes(node, "Embargo", NamespaceReusable))
            {
                Embargo embargo = GetEmbargo(embargoNode);
                studyUnit.Embargos.Add(embargo);
            }

            // Conceptual Component
            foreach (XmlNode ccNode in GetNodes(node, "ConceptualComponent", NamespaceConcept))
            {
                ConceptualComponent cc = GetConceptualComponent(ccNode);
                studyUnit.ConceptualComponents.Add(cc);
            }

            // Conceptual Component Reference
            foreach (XmlNode ccNode in GetNodes(node, "ConceptualComponentReference", NamespaceStudyUnit))
            {
                IdentifierTriple triple = GetReferenceType(ccNode);
                ConceptualComponent cc = GetConceptualComponent(triple);
                studyUnit.ConceptualComponents.Add(cc);
            }

            // Data Collection
            foreach (XmlNode dcNode in GetNodes(node, "DataCollection", NamespaceDataCollection))
            {
                DataCollection dc = GetDataCollection(dcNode);
                studyUnit.DataCollections.Add(dc);
            }

            // Data Collection Reference
            foreach (XmlNode dcNode in GetNodes(node, "DataCollectionReference", NamespaceStudyUnit))
            {
                IdentifierTriple triple = GetReferenceType(dcNode);
                DataCollection dc = GetDataCollection(triple);
                studyUnit.DataCollections.Add(dc);
            }

            // Logical Product
            foreach (XmlNode productNode in GetNodes(node, "LogicalProduct", NamespaceLogical))
            {
                LogicalProduct logicalProduct = GetLogicalProduct(productNode);
                studyUnit.LogicalProducts.Add(logicalProduct);
            }

            // Logical Product Reference
            foreach (XmlNode productNode in GetNodes(node, "LogicalProductReference", NamespaceStudyUnit))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                LogicalProduct logicalProduct = GetLogicalProduct(triple);
                studyUnit.LogicalProducts.Add(logicalProduct);
            }

            // Physical Data Product
            foreach (XmlNode productNode in GetNodes(node, "PhysicalDataProduct", NamespacePhysicalDataProduct))
            {
                PhysicalProduct physicalProductNode = GetPhysicalDataProduct(productNode);
                studyUnit.PhysicalProducts.Add(physicalProductNode);
            }

            // Physical Data Product Reference
            foreach (XmlNode productNode in GetNodes(node, "PhysicalDataProductReference", NamespacePhysicalDataProduct))
            {
                IdentifierTriple triple = GetReferenceType(productNode);
                PhysicalProduct physicalProduct = GetPhysicalDataProduct(triple);
                studyUnit.PhysicalProducts.Add(physicalProduct);
            }

            // Physical Instance
            foreach (XmlNode instanceNode in GetNodes(node, "PhysicalInstance", NamespacePhysicalInstance))
            {
                PhysicalInstance physicalInstance = GetPhysicalInstance(instanceNode);
                studyUnit.PhysicalInstances.Add(physicalInstance);
            }

            // Physical Instance Reference
            foreach (XmlNode instanceNode in GetNodes(node, "PhysicalInstanceReference", NamespacePhysicalInstance))
            {
                IdentifierTriple triple = GetReferenceType(instanceNode);
                PhysicalInstance physicalInstance = GetPhysicalInstance(triple);
                studyUnit.PhysicalInstances.Add(physicalInstance);
            }

            studyUnit.IsPopulated = true;

        }

        /// <summary>
        /// Embargoes are not cached, so each call builds a fresh object.
        /// </summary>
        Embargo GetEmbargo(XmlNode node)
        {
            Embargo embargo = new Embargo();

            embargo.Identifier = GetIdAttribute(node, embargo);

            PopulateMultilingualString(node, "EmbargoName", embargo.ItemName);

            PopulateMultilingualString(node, "Label", embargo.Label);

            PopulateMultilingualString(node, "Description", embargo.Description);

            XmlNode dateNode = node["Date", NamespaceReusable];
            if (dateNode != null)
            {
                embargo.Date = GetDateSpecification(dateNode);
            }

            PopulateMultilingualString(node, "Rationale", embargo.Rationale);

            XmlElement agencyRef = node["AgencyOrganizationReference", NamespaceReusable];
            if (agencyRef != null)
            {
                IdentifierTriple agencyId = GetReferenceType(agencyRef);

                // An agency reference with an empty identifier is skipped. The enforcement agency
                // reference below is resolved without that check.
                if (agencyId.Identifier != Guid.Empty)
                {
                    embargo.Agency = GetOrganization(agencyId);
                }
            }

            agencyRef = node["EnforcementAgencyOrganizationReference", NamespaceReusable];
            if (agencyRef != null)
            {
                IdentifierTriple agencyId = GetReferenceType(agencyRef);

                embargo.EnforcementAgency = GetOrganization(agencyId);
            }

            return embargo;
        }

        // Instantiate or retrieve.
        private ConceptualComponent GetConceptualComponent(IdentifierTriple triple)
        {
            ConceptualComponent cc = null;
            if (ItemCache.TryGetItem<ConceptualComponent>(triple, out cc))
            {
                return cc;
            }

            cc = new ConceptualComponent()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = cc;

            return cc;
        }

        /// <summary>
        /// Returns the cached ConceptualComponent for this identity, or populates a new one.
        /// </summary>
        public ConceptualComponent GetConceptualComponent(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            ConceptualComponent conceptualComponent = GetConceptualComponent(triple);

            if (conceptualComponent.IsPopulated)
            {
                return conceptualComponent;
            }

            PopulateConceptualComponent(node, conceptualComponent);

            return conceptualComponent;
        }

        public void PopulateConceptualComponent(XmlNode node, ConceptualComponent conceptualComponent)
        {
            AddVersionInfo(conceptualComponent, node);

            PopulateMultilingualString(node, "ConceptualComponentModuleName", conceptualComponent.ItemName);

            PopulateMultilingualString(node, "Label", conceptualComponent.Label);

            PopulateMultilingualString(node, "Description", conceptualComponent.Description);

            PopulateCoverage(node, conceptualComponent.Coverage);

            // Other Material
            foreach (XmlNode otherMaterialNode in GetNodes(node, "OtherMaterial"))
            {
                conceptualComponent.OtherMaterials.Add(GetOtherMaterial(otherMaterialNode));
            }

            Collection<Note> itemNotes = new Collection<Note>();
            InstantiatePopulateNotes(node, itemNotes);
            // The notes are passed only to AddCustomFields. No note is interpreted as a package or
            // quality statement for a conceptual component.
            AddCustomFields(conceptualComponent, itemNotes);

            // Concept Systems
            PopulateConceptSchemes(node, conceptualComponent.ConceptSchemes);

            // Universe Systems
            PopulateUniverseSchemes(node, conceptualComponent.UniverseSchemes);

            conceptualComponent.IsPopulated = true;
        }

        // Instantiate or retrieve.
        private DataCollection GetDataCollection(IdentifierTriple triple)
        {
            DataCollection dc = null;
            if (ItemCache.TryGetItem<DataCollection>(triple, out dc))
            {
                return dc;
            }

            dc = new DataCollection()
            {
                CompositeId = triple,
                IsPopulated = false
            };

            this.ItemCache[triple] = dc;

            return dc;
        }

        /// <summary>
        /// Returns the cached DataCollection for this identity, or populates a new one.
        /// </summary>
        public DataCollection GetDataCollection(XmlNode node)
        {
            IdentifierTriple triple = GetVersionInfo(node);

            // Instantiate the object
            DataCollection dataCollection = GetDataCollection(triple);

            if (dataCollection.IsPopulated)
            {
                return dataCollection;
            }

            PopulateDataCollection(node, dataCollection);

            return dataCollection;
        }



        /// <summary>
        /// Walks every g:Concepts child and adds both inline components and referenced ones.
        /// References resolve to cached placeholders that may still be unpopulated.
        /// </summary>
        void PopulateConceptualComponentGroups(XmlNode parent, ObservableCollection<ConceptualComponent> ccList)
        {
            foreach (XmlNode conceptsNode in GetNodes(parent, "Concepts", NamespaceGroup))
            {
                // Conceptual Component
                foreach (XmlNode ccNode in GetNodes(conceptsNode, "ConceptualComponent", NamespaceConcept))
                {
                    ConceptualComponent cc = GetConceptualComponent(ccNode);
                    ccList.Add(cc);
                }

                // Conceptual Component References
                foreach (XmlNode referenceNode in GetNodes(conceptsNode, "Reference", NamespaceGroup))
                {
                    IdentifierTriple triple = GetReferenceType(referenceNode);
                    ConceptualComponent cc = GetConceptualComponent(triple);
                    ccList.Add(cc);
                }
            }
        }

        /// <summary>
        /// The same pattern for g:DataCollection children. An item that is both inline and
        /// referenced is added twice, as one shared object.
        /// </summary>
        void PopulateDataCollectionGroups(XmlNode parent, Collection<DataCollection> schemes)
        {
            foreach (XmlNode dcNode in GetNodes(parent, "DataCollection", NamespaceGroup))
            {
                // Data Collection
                foreach (XmlNode schemeNode in GetNodes(dcNode, "DataCollection", NamespaceDataCollection))
                {
                    DataCollection scheme = GetDataCollection(schemeNode);
                    schemes.Add(scheme);
                }

                // Data Collection Reference
                foreach (XmlNode referenceNode in GetNodes(dcNode, "Reference", NamespaceGroup))
                {
                    IdentifierTriple triple = GetReferenceType(referenceNode);
                    DataCollection scheme = GetDataCollection(triple);
                    schemes.Add(scheme);
                }
            }
        }

        /// <summary>
        /// Software is not cached, so each call returns a new object. The Version text is kept
        /// exactly as written, unlike reference versions, which are cut to their major part.
        /// </summary>
        public Software GetSoftware(XmlNode node)
        {
            Software soft = new Software();

            soft.Identifier = GetIdAttribute(node, soft);

            PopulateMultilingualString(node, "Name", soft.Name);

            XmlNode softNode = node["SoftwarePackage", NamespaceReusable];
            if (softNode != null)
            {
                soft.SoftwarePackage = softNode.InnerText;
            }

            XmlNode versionNode = node["Version", NamespaceReusable];
            if (versionNode != null)
            {
                soft.Version = versionNode.InnerText;
            }

            PopulateMultilingualString(node, "Description", soft.Description);

            XmlNode dateNode = node["Date", NamespaceReusable];
            if (dateNode != null)
            {
                soft.Date = GetDateSpecification(dateNode);
            }

            return soft;
        }
    }
}
