using Ixvoria.Renbetra.Model.Utility;
using System;
using System.Collections.ObjectModel;
using System.Xml;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    public partial class DDIWorkflowDeserializer : DDIWorkflowBase
    {
        /// <summary>
        /// Each of the four text parts becomes at most one MethodologyItem. A part whose element is
        /// missing or has no text in any language adds nothing.
        /// </summary>
        public void PopulateMethodology(XmlNode node, DataCollectionMethodology methodology)
        {
            AddVersionInfo(methodology, node);

            MultilingualString elementDescription;
            Guid identifier;

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "DataCollectionMethodology", elementDescription);
            // KeysWithValues counts languages that actually carry text, so an element holding only
            // empty strings is dropped.
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                // The false argument is passed through to Merge on a freshly created Description.
                elementValue.Description.Merge(elementDescription, false);
                // An element without an identifier gets a freshly generated one, so the identifier
                // differs on each read of the same document.
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.Methodology.Add(elementValue);
            }

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "TimeMethod", elementDescription);
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                elementValue.Description.Merge(elementDescription, false);
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.TimeMethod.Add(elementValue);
            }

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "SamplingProcedure", elementDescription);
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                elementValue.Description.Merge(elementDescription, false);
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.SamplingProcedure.Add(elementValue);
            }

            elementDescription = new MultilingualString();
            identifier = PopulateIdentifiableString(node, "DeviationFromSampleDesign", elementDescription);
            if (elementDescription.KeysWithValues.Count > 0)
            {
                MethodologyItem elementValue = new MethodologyItem();
                elementValue.Description.Merge(elementDescription, false);
                elementValue.Identifier = (identifier == Guid.Empty) ? IdentifierService.GetNewIdentifier() : identifier;
                methodology.DeviationFromSampleDesign.Add(elementValue);
            }

            // Software entries are appended. Populating the same methodology object twice adds
            // them twice.
            var softwares = GetNodes(node, "Software");
            foreach (XmlNode softwareNode in softwares)
            {
                var software = GetSoftware(softwareNode);
                methodology.Software.Add(software);
            }
        }

        /// <summary>
        /// Builds a new CollectionEvent on every call. Collection events are not cached by triple.
        /// </summary>
        public CollectionEvent GetCollectionEvent(XmlNode node)
        {
            CollectionEvent collectionEvent = new CollectionEvent();
            collectionEvent.Identifier = GetIdAttribute(node, collectionEvent);

            foreach (XmlNode organizationNode in GetNodes(node, "DataCollectorOrganizationReference"))
            {
                IdentifierTriple dataCollectorReference = GetReferenceType(organizationNode);
                // Organizations come through GetOrganization by reference triple, so the same
                // collector named in several events is one shared instance.
                collectionEvent.DataCollectorOrganizations.Add(GetOrganization(dataCollectorReference));
            }

            foreach (XmlNode dataSourceNode in GetNodes(node, "DataSource"))
            {
                DataSource dataSource = new DataSource();
                PopulateMultilingualString(dataSourceNode, "SourceDescription", dataSource.Description);

                var sourceTypeNode = dataSourceNode["SourceType", NamespaceDataCollection];
                if (sourceTypeNode != null)
                {
                    dataSource.SourceType = sourceTypeNode.InnerText;
                }

                var originNode = dataSourceNode["Origin", NamespaceDataCollection];
                if (originNode != null)
                {
                    var citationNode = originNode["Citation", NamespaceReusable];
                    if (citationNode != null)
                    {
                        dataSource.Citation = GetDublinCore(citationNode);
                    }

                    var originLocationNode = originNode["OriginLocation", NamespaceDataCollection];
                    if (originLocationNode != null)
                    {
                        var url = originLocationNode.InnerText;
                        // Text that Uri.TryCreate cannot parse leaves Location unset instead of
                        // failing the read. Relative paths are kept as relative URIs.
                        if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
                        {
                            dataSource.Location = uri;
                        }
                    }
                }

                PopulateMultilingualString(dataSourceNode, "Characteristic", dataSource.Characteristic);
                collectionEvent.DataSources.Add(dataSource);
            }

            // Only the first DataCollectionDate and DataCollectionFrequency elements are read.
            var potentialDateNode = node["DataCollectionDate", NamespaceDataCollection];
            if (potentialDateNode != null)
            {
                collectionEvent.DataCollectionDate = GetDateSpecification(potentialDateNode);
            }

            var potentialFrequencyNode = node["DataCollectionFrequency", NamespaceDataCollection];
            if (potentialFrequencyNode != null)
            {
                collectionEvent.DataCollectionFrequency = GetDataCollectionFrequency(potentialFrequencyNode);
            }

            // These three fill existing collections on the event rather than replacing them.
            PopulateIdentifiableString(node, "ModeOfCollection", collectionEvent.ModesOfCollection);
            PopulateIdentifiableString(node, "CollectionSituation", collectionEvent.CollectionSituations);
            PopulateIdentifiableString(node, "ActionToMinimizeLosses", collectionEvent.ActionsToMinimizeLosses);

            return collectionEvent;
        }

        /// <summary>
        /// AddVersionInfo runs first because ProcessingEvent children below copy
        /// dataCollection.AgencyId and Version.
        /// </summary>
        public void PopulateDataCollection(XmlNode node, DataCollection dataCollection)
        {
            AddVersionInfo(dataCollection, node);
            PopulateMultilingualString(node, "DataCollectionModuleName", dataCollection.ItemName);
            PopulateMultilingualString(node, "Label", dataCollection.Label);
            PopulateMultilingualString(node, "Description", dataCollection.Description);
            PopulateCoverage(node, dataCollection.Coverage);

            foreach (XmlNode materialNode in GetNodes(node, "OtherMaterial"))
            {
                dataCollection.OtherMaterials.Add(GetOtherMaterial(materialNode));
            }

            // One notes collection is shared by the data collection, its control construct schemes
            // and its instruments, so all of them see notes from this node.
            Collection<Note> notes = new Collection<Note>();
            InstantiatePopulateNotes(node, notes);

            AddCustomFields(dataCollection, notes);

            var methodologyNode = node["Methodology", NamespaceDataCollection];
            if (methodologyNode != null)
            {
                // An existing Methodology object is kept and filled further, not replaced.
                if (dataCollection.Methodology == null)
                {
                    dataCollection.Methodology = new DataCollectionMethodology();
                }
                PopulateMethodology(methodologyNode, dataCollection.Methodology);
            }

            foreach (XmlNode collectionEventNode in GetNodes(node, "CollectionEvent"))
            {
                CollectionEvent collectionEvent = GetCollectionEvent(collectionEventNode);
                dataCollection.CollectionEvents.Add(collectionEvent);
            }

            foreach (XmlNode questionSchemeNode in GetNodes(node, "QuestionScheme"))
            {
                QuestionScheme questionScheme = GetQuestionScheme(questionSchemeNode);
                dataCollection.QuestionSchemes.Add(questionScheme);
            }

            // Reference elements are looked up in the NamespaceRenbetra namespace, unlike the
            // inline elements above.
            foreach (XmlNode questionSchemeNode in GetNodes(node, "QuestionSchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(questionSchemeNode);
                QuestionScheme questionScheme = GetQuestionScheme(referenceFamily);
                dataCollection.QuestionSchemes.Add(questionScheme);
            }

            foreach (XmlNode controlConstructSchemeNode in GetNodes(node, "ControlConstructScheme"))
            {
                ControlConstructScheme controlConstructScheme = GetControlConstructScheme(controlConstructSchemeNode, notes);
                dataCollection.ControlConstructSchemes.Add(controlConstructScheme);
            }

            foreach (XmlNode controlConstructSchemeNode in GetNodes(node, "ControlConstructSchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(controlConstructSchemeNode);
                ControlConstructScheme controlConstructScheme = GetControlConstructScheme(referenceFamily);
                dataCollection.ControlConstructSchemes.Add(controlConstructScheme);
            }

            foreach (XmlNode instrumentNode in GetNodes(node, "Instrument"))
            {
                Instrument instrument = GetInstrument(instrumentNode, notes);
                dataCollection.Instruments.Add(instrument);
            }

            foreach (XmlNode instrumentNode in GetNodes(node, "InstrumentReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(instrumentNode);
                Instrument instrument = GetInstrument(referenceFamily);
                dataCollection.Instruments.Add(instrument);
            }

            // Processing events carry no version info of their own here. They take the parent's
            // agency and version.
            foreach (XmlNode processingNode in GetNodes(node, "ProcessingEvent"))
            {
                ProcessingEvent processingEvent = GetProcessing(processingNode, dataCollection.AgencyId, dataCollection.Version);
                dataCollection.ProcessingEvents.Add(processingEvent);
            }

            // Set last so a read that throws part way leaves the item marked unpopulated.
            dataCollection.IsPopulated = true;
        }

        /// <summary>
        /// Always creates a new ProcessingEvent. It is not cached, so each parent holds its own
        /// copies.
        /// </summary>
        private ProcessingEvent GetProcessing(XmlNode node, string agencyId, long version)
        {
            ProcessingEvent processingEvent = new ProcessingEvent();
            processingEvent.Identifier = GetIdAttribute(node, processingEvent);
            processingEvent.AgencyId = agencyId;
            processingEvent.Version = version;

            var controlOperationNode = node["ControlOperation", NamespaceDataCollection];
            if (controlOperationNode != null)
            {
                processingEvent.ControlOperation = GetOperation(controlOperationNode);
            }

            var cleaningOperationNode = node["CleaningOperation", NamespaceDataCollection];
            if (cleaningOperationNode != null)
            {
                processingEvent.CleaningOperation = GetOperation(cleaningOperationNode);
            }

            PopulateIdentifiableString(node, "Weighting", processingEvent.Weighting);

            var appraisalNode = node["DataAppraisalInformation", NamespaceDataCollection];
            if (appraisalNode != null)
            {
                var responseRateNode = appraisalNode["ResponseRate", NamespaceDataCollection];
                if (responseRateNode != null)
                {
                    // The response rate text goes into the current language only, not into every
                    // language.
                    processingEvent.ResponseRateDescription.Current = responseRateNode.InnerText;
                }

                PopulateMultilingualString(appraisalNode, "SamplingError", processingEvent.SamplingError);
                PopulateMultilingualString(appraisalNode, "OtherAppraisalProcess", processingEvent.OtherAppraisalProcess);
            }

            processingEvent.IsPopulated = true;
            return processingEvent;
        }

        /// <summary>
        /// Builds a new Operation each time. Only its description and organizations are read.
        /// </summary>
        private Operation GetOperation(XmlNode node)
        {
            Operation operation = new Operation();
            PopulateMultilingualString(node, "Description", operation.Description);

            foreach (XmlNode organizationNode in GetNodes(node, "AgencyOrganizationReference"))
            {
                IdentifierTriple controlReference = GetReferenceType(organizationNode);
                Organization controlgency = GetOrganization(controlReference);
                operation.Organizations.Add(controlgency);
            }

            return operation;
        }

        /// <summary>
        /// Looks up a logical product by its triple, creating an unpopulated placeholder if none is
        /// cached. The placeholder is cached before any population so every later reference to the
        /// same triple, including one met while this item is still being read, resolves to this
        /// same instance.
        /// </summary>
        private LogicalProduct GetLogicalProduct(IdentifierTriple triple)
        {
            LogicalProduct logicalProduct = null;
            if (ItemCache.TryGetItem(triple, out logicalProduct))
            {
                return logicalProduct;
            }

            // Only reached on a cache miss. IsPopulated stays false until PopulateLogicalProduct
            // finishes, which lets the XmlNode overload tell a bare reference from a fully read
            // item.
            logicalProduct = new LogicalProduct();
            logicalProduct.CompositeId = triple;
            logicalProduct.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = logicalProduct;
            return logicalProduct;
        }

        /// <summary>
        /// Returns the cached item unchanged when it has already been populated, so a second inline
        /// copy of the same identity in the document is ignored rather than merged.
        /// </summary>
        public LogicalProduct GetLogicalProduct(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            LogicalProduct logicalProduct = GetLogicalProduct(identifierTriple);
            // Because IsPopulated is set only as the last step of population, an item whose
            // population threw part way stays unpopulated and is read again the next time it is
            // met.
            if (logicalProduct.IsPopulated)
            {
                return logicalProduct;
            }

            PopulateLogicalProduct(node, logicalProduct);

            return logicalProduct;
        }

        /// <summary>
        /// Inline children are added before referenced ones of the same kind, which fixes the order
        /// in each collection.
        /// </summary>
        public void PopulateLogicalProduct(XmlNode node, LogicalProduct logicalProduct)
        {
            AddVersionInfo(logicalProduct, node);

            PopulateMultilingualString(node, "LogicalProductName", logicalProduct.ItemName);
            PopulateMultilingualString(node, "Label", logicalProduct.Label);
            PopulateMultilingualString(node, "Description", logicalProduct.Description);
            PopulateCoverage(node, logicalProduct.Coverage);

            foreach (XmlNode materialNode in GetNodes(node, "OtherMaterial"))
            {
                logicalProduct.OtherMaterials.Add(GetOtherMaterial(materialNode));
            }

            // Data relationships are read without a namespace argument here, unlike the scheme
            // readers further down that pass NamespaceLogical.
            foreach (XmlNode dataRelationshipNode in GetNodes(node, "DataRelationship"))
            {
                var dataRelationship = GetDataRelationship(dataRelationshipNode, notes);
                logicalProduct.DataRelationships.Add(dataRelationship);
            }

            foreach (XmlNode dataRelationshipNode in GetNodes(node, "DataRelationshipReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(dataRelationshipNode);
                DataRelationship dataRelationship = GetDataRelationship(referenceFamily);
                logicalProduct.DataRelationships.Add(dataRelationship);
            }

            foreach (XmlNode categorySchemeNode in GetNodes(node, "CategoryScheme"))
            {
                CategoryScheme categoryScheme = GetCategoryScheme(categorySchemeNode);
                logicalProduct.CategorySchemes.Add(categoryScheme);
            }

            foreach (XmlNode categorySchemeNode in GetNodes(node, "CategorySchemeReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(categorySchemeNode);
                var categorySchemeReference = GetCategoryScheme(referenceFamily);
                logicalProduct.CategorySchemes.Add(categorySchemeReference);
            }

            foreach (XmlNode codeSchemeNode in GetNodes(node, "CodeScheme"))
            {
                CodeList codeScheme = GetCodeScheme(codeSchemeNode);
                logicalProduct.CodeLists.Add(codeScheme);
            }

            foreach (XmlNode codeSchemeNode in GetNodes(node, "CodeSchemeReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(codeSchemeNode);
                var codeScheme = GetCodeScheme(referenceFamily);
                logicalProduct.CodeLists.Add(codeScheme);
            }

            foreach (XmlNode variableSchemeNode in GetNodes(node, "VariableScheme"))
            {
                VariableScheme variableScheme = GetVariableScheme(variableSchemeNode);
                logicalProduct.VariableSchemes.Add(variableScheme);
            }

            foreach (XmlNode variableSchemeNode in GetNodes(node, "VariableSchemeReference"))
            {
                IdentifierTriple referenceFamily = GetReferenceType(variableSchemeNode);
                var variableScheme = GetVariableScheme(referenceFamily);
                logicalProduct.VariableSchemes.Add(variableScheme);
            }

            logicalProduct.IsPopulated = true;
        }

        /// <summary>
        /// Same cache-or-placeholder rule as GetLogicalProduct(IdentifierTriple): one Instrument
        /// instance per triple for the whole read.
        /// </summary>
        private Instrument GetInstrument(IdentifierTriple triple)
        {
            Instrument instrument = null;
            if (ItemCache.TryGetItem(triple, out instrument))
            {
                return instrument;
            }

            instrument = new Instrument();
            instrument.CompositeId = triple;
            instrument.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = instrument;

            return instrument;
        }

        /// <summary>
        /// A populated cached instrument is returned as is, and itemNotes are not applied to it a
        /// second time.
        /// </summary>
        public Instrument GetInstrument(XmlNode node, Collection<Note> itemNotes)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            Instrument instrument = GetInstrument(identifierTriple);
            if (instrument.IsPopulated)
            {
                return instrument;
            }

            PopulateInstrument(node, instrument, itemNotes);

            return instrument;
        }

        public void PopulateInstrument(System.Xml.XmlNode node, Instrument instrument, Collection<Note> itemNotes)
        {
            AddVersionInfo(instrument, node);
            AddCustomFields(instrument, itemNotes);

            PopulateMultilingualString(node, "Description", instrument.Description);
            PopulateMultilingualString(node, "InstrumentName", instrument.ItemName);
            PopulateMultilingualString(node, "Label", instrument.Label);

            // Type
            XmlNode typeNode = node["Type", NamespaceDataCollection];
            if (typeNode != null)
            {
                instrument.Type = typeNode.InnerText;
            }

            // Source URLs
            foreach (XmlNode innerNode in GetNodes(node, "ExternalInstrumentLocation"))
            {
                var url = innerNode.InnerText;
                if (Uri.TryCreate(url, UriKind.RelativeOrAbsolute, out var uri))
                {
                    instrument.ExternalInstrumentLocations.Add(uri);
                }
            }

            // Sequence
            var sequenceNode = node["ControlConstructReference", NamespaceDataCollection];
            if (sequenceNode != null)
            {
                var triple = GetReferenceType(sequenceNode);
                // The activity may already have been read under this triple. If it has not, the
                // else branch resolves the triple through GetCustomSequenceActivity instead.
                if (activities.ContainsKey(triple))
                {
                    ActivityBase activity = activities[triple];
                    // A referenced activity that is not a CustomSequenceActivity cannot be
                    // assigned directly, so it is wrapped in a new sequence holding just that one
                    // activity.
                    if (activity is CustomSequenceActivity seq)
                    {
                        instrument.Sequence = seq;
                    }
                    else
                    {
                        // This is an error in DDI, but seen in the wild.
                        // It should be a CustomSequenceActivity.
                        Logger.Instance.Log.Warn("Could not find instrument sequence:" + node.Name);
                        // The wrapper copies only the agency from the reference triple. It is not
                        // put in the activities map, so each instrument hitting this case gets its
                        // own wrapper.
                        CustomSequenceActivity seqActivity = new CustomSequenceActivity();
                        seqActivity.AgencyId = triple.AgencyId;
                        seqActivity.Activities.Add(activity);

                        instrument.Sequence = seqActivity;
                    }
                }
                else
                {
                    instrument.Sequence = GetCustomSequenceActivity(triple);
                }
            }

            instrument.IsPopulated = true;
        }

        /// <summary>
        /// Entry point for a DdiInstance node. It uses the same cache rule as the other item types,
        /// and the two-argument overload below does the actual reading.
        /// </summary>
        public DdiInstance PopulateDdiInstance(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            DdiInstance instance = GetDdiInstance(identifierTriple);
            if (instance.IsPopulated)
            {
                return instance;
            }

            PopulateDdiInstance(node, instance);
            return instance;
        }

        /// <summary>
        /// Groups, packages and study units are each added inline first, then by reference, so one
        /// instance can appear twice when a document uses both forms.
        /// </summary>
        public void PopulateDdiInstance(XmlNode node, DdiInstance instance)
        {
            AddVersionInfo(instance, node);

            var citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                instance.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            foreach (XmlNode innerNode in GetNodes(node, "Group", NamespaceGroup))
            {
                Group group = GetGroup(innerNode);
                instance.Groups.Add(group);
            }

            foreach (XmlNode innerNode in GetNodes(node, "GroupReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                Group group = GetGroup(referenceFamily);
                instance.Groups.Add(group);
            }

            foreach (XmlNode innerNode in GetNodes(node, "ResourcePackage", NamespaceGroup))
            {
                var resourcePackage = GetResourcePackage(innerNode);
                instance.ResourcePackages.Add(resourcePackage);
            }

            foreach (XmlNode innerNode in GetNodes(node, "ResourcePackageReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                ResourcePackage resourcePackage = GetResourcePackage(referenceFamily);
                instance.ResourcePackages.Add(resourcePackage);
            }

            foreach (XmlNode innerNode in GetNodes(node, "StudyUnit", NamespaceStudyUnit))
            {
                StudyUnit studyUnit = GetStudyUnit(innerNode);
                instance.StudyUnits.Add(studyUnit);
            }

            foreach (XmlNode innerNode in GetNodes(node, "StudyUnitReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                StudyUnit studyUnit = GetStudyUnit(referenceFamily);
                instance.StudyUnits.Add(studyUnit);
            }

            // Other materials on the instance are looked up in the reusable namespace.
            PopulateOtherMaterial(node, instance.OtherMaterials, NamespaceReusable);
            Collection<Note> notes = new Collection<Note>();
            InstantiatePopulateNotes(node, notes);

            AddCustomFields(instance, notes);
            instance.IsPopulated = true;
        }

        /// <summary>
        /// Same cache-or-placeholder rule as the other GetX(IdentifierTriple) methods.
        /// </summary>
        private ResourcePackage GetResourcePackage(IdentifierTriple triple)
        {
            ResourcePackage resourcePackage = null;
            if (ItemCache.TryGetItem(triple, out resourcePackage))
            {
                return resourcePackage;
            }

            resourcePackage = new ResourcePackage();
            resourcePackage.CompositeId = triple;
            resourcePackage.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = resourcePackage;

            return resourcePackage;
        }

        public ResourcePackage GetResourcePackage(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            ResourcePackage resourcePackage = GetResourcePackage(identifierTriple);
            if (resourcePackage.IsPopulated)
            {
                return resourcePackage;
            }


            PopulateResourcePackage(node, resourcePackage);
            return resourcePackage;
        }

        public void PopulateResourcePackage(XmlNode node, ResourcePackage library)
        {
            AddVersionInfo(library, node);

            var citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                library.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            // Abstract
            PopulateIdentifiableString(node, "Abstract", library.Abstract);

            // Purpose
            PopulateIdentifiableString(node, "Purpose", library.Purpose);

            // Funding
            PopulateFundingInformation(node, library.FundingInformations);

            // Other Materials
            PopulateOtherMaterial(node, library.OtherMaterials, NamespaceReusable);

            // Notes are read before the quality statement loop because scheme links are carried as
            // notes, not as elements.
            Collection<Note> notes = new Collection<Note>();
            InstantiatePopulateNotes(node, notes);

            // Custom fields are applied before any child scheme is read.
            AddCustomFields(library, notes);
            foreach (Note note in notes)
            {
                // Only notes attached to this package's own CompositeId are considered. Notes
                // about other items in the same package are skipped here.
                if (note.ObjectId != null && ((IdentifierTriple)note.ObjectId).Equals(library.CompositeId))
                {
                    // The note value is an IRDI naming the scheme. The scheme is resolved through
                    // the cache, so it may be an unpopulated placeholder if its content has not
                    // been read yet.
                    if (note.Predicate == "renbetra:QualityStatementScheme")
                    {
                        IdentifierTriple triple = ParseIrdi(note.Value);
                        QualityStatementScheme scheme = GetQualityStatementScheme(triple);
                        library.QualityStatementSchemes.Add(scheme);
                    }
                }
            }

            // Organizations
            var archiveNode = node["Archive", NamespaceArchive];
            if (archiveNode != null)
            {
                PopulateOrganizationSchemes(archiveNode, library.OrganizationSchemes);
            }

            // Conceptual 
            PopulateConceptualComponentGroups(node, library.ConceptualComponents);

            // Data Collections
            PopulateDataCollectionGroups(node, library.DataCollections);

            // Logical Products
            PopulateLogicalProductGroups(node, library.LogicalProducts);

            // Data Products (Physical)
            PopulatePhysicalDataProductGroups(node, library.PhysicalProducts);

            // Instances (Physical)
            PopulatePhysicalInstances(node, library.PhysicalInstances);

            PopulateOrganizationSchemes(node, library.OrganizationSchemes);
            PopulateConceptSchemes(node, library.ConceptSchemes);
            PopulateUniverseSchemes(node, library.UniverseSchemes);
            PopulateInterviewerInstructionSchemes(node, library.InterviewerInstructionSchemes);
            PopulateControlConstructSchemes(node, library.ControlConstructSchemes);
            PopulateQuestionSchemes(node, library.QuestionSchemes);
            PopulateCategorySchemes(node, library.CategorySchemes);
            PopulateCodeSchemes(node, library.CodeSchemes);
            PopulateVariableSchemes(node, library.VariableSchemes);
            PopulatePhysicalStructureSchemes(node, library.PhysicalStructureSchemes);
            PopulateRecordLayoutSchemes(node, library.RecordLayoutSchemes);

            library.IsPopulated = true;
        }

        /// <summary>
        /// * Coverage
        /// ** Spatial
        /// ** Subject
        /// ** Keyword
        /// ** Temporal
        /// </summary>
        private void PopulateCoverage(XmlNode node, Coverage coverage)
        {
            // A missing Coverage element leaves the passed coverage object untouched, and so does
            // any missing child.
            var coverageNode = node["Coverage", NamespaceReusable];
            if (coverageNode != null)
            {
                var topicalCoverageNode = coverageNode["TopicalCoverage", NamespaceReusable];
                if (topicalCoverageNode != null)
                {
                    PopulateTopicalCoverage(topicalCoverageNode, coverage.TopicalCoverage);
                }

                var spatialCoverageNode = coverageNode["SpatialCoverage", NamespaceReusable];
                if (spatialCoverageNode != null)
                {
                    PopulateSpatialCoverage(spatialCoverageNode, coverage.SpatialCoverage);
                }

                var temporalCoverageNode = coverageNode["TemporalCoverage", NamespaceReusable];
                if (temporalCoverageNode != null)
                {
                    PopulateTemporalCoverage(temporalCoverageNode, coverage.TemporalCoverage);
                }
            }
        }

        /// <summary>
        /// Populate Topic coverage.
        /// </summary>
        private void PopulateTopicalCoverage(XmlElement node, TopicalCoverage topicalCoverage)
        {
            topicalCoverage.Identifier = GetIdAttribute(node, topicalCoverage);

            foreach (XmlNode innerNode in GetNodes(node, "Subject", NamespaceReusable))
            {
                topicalCoverage.Subjects.Add(innerNode.InnerText);
            }

            foreach (XmlNode innerNode in GetNodes(node, "Keyword", NamespaceReusable))
            {
                topicalCoverage.Keywords.Add(innerNode.InnerText);
            }
        }

        /// <summary>
        /// Populate spatial coverage: geography.
        /// </summary>
        private void PopulateSpatialCoverage(XmlElement node, SpatialCoverage spatialCoverage)
        {
            // Identifier
            spatialCoverage.Identifier = GetIdAttribute(node, spatialCoverage);

            // Bounding Box
            var boundingExtentNode = node["BoundingBox", NamespaceReusable];
            if (boundingExtentNode != null)
            {
                // A BoundingBox element always replaces the previous box. Sides whose elements are
                // absent keep the default value of a new GeographicBoundingBox.
                spatialCoverage.BoundingBox = new GeographicBoundingBox();

                var valueNode = boundingExtentNode["WestLongitude", NamespaceReusable];
                if (valueNode != null)
                {
                    // XmlConvert parses with XML Schema rules, independent of the current culture,
                    // so "12.5" is always 12.5. Text that is not a valid xs:double throws a
                    // FormatException and stops the read.
                    spatialCoverage.BoundingBox.WestLongitude = XmlConvert.ToDouble(valueNode.InnerText);
                }

                valueNode = boundingExtentNode["EastLongitude", NamespaceReusable];
                if (valueNode != null)
                {
                    spatialCoverage.BoundingBox.EastLongitude = XmlConvert.ToDouble(valueNode.InnerText);
                }

                valueNode = boundingExtentNode["SouthLatitude", NamespaceReusable];
                if (valueNode != null)
                {
                    spatialCoverage.BoundingBox.SouthLatitude = XmlConvert.ToDouble(valueNode.InnerText);
                }

                valueNode = boundingExtentNode["NorthLatitude", NamespaceReusable];
                if (valueNode != null)
                {
                    spatialCoverage.BoundingBox.NorthLatitude = XmlConvert.ToDouble(valueNode.InnerText);
                }
            }

            // Description
            PopulateMultilingualString(node, "Description", spatialCoverage.Description);

            // Highest Level
            var potentialTopLevelNode = node["TopLevelReference", NamespaceReusable];
            if (potentialTopLevelNode != null)
            {
                // Only the LevelName text is kept. The level reference itself is not resolved to
                // an item.
                potentialTopLevelNode = potentialTopLevelNode["LevelName", NamespaceReusable];
                if (potentialTopLevelNode != null)
                {
                    spatialCoverage.HighestLevel = potentialTopLevelNode.InnerText;
                }
            }

            // Lowest Level
            var potentialLowestLevelNode = node["LowestLevelReference", NamespaceReusable];
            if (potentialLowestLevelNode != null)
            {
                potentialLowestLevelNode = potentialLowestLevelNode["LevelName", NamespaceReusable];
                if (potentialLowestLevelNode != null)
                {
                    spatialCoverage.LowestLevel = potentialLowestLevelNode.InnerText;
                }
            }
        }

        /// <summary>
        /// Populate temporal coverage. (When)
        /// </summary>
        private void PopulateTemporalCoverage(XmlElement node, TemporalCoverage temporalCoverage)
        {
            temporalCoverage.Identifier = GetIdAttribute(node, temporalCoverage);

            foreach (XmlNode innerNode in GetNodes(node, "ReferenceDate", NamespaceReusable))
            {
                var spec = GetDateSpecification(innerNode);
                // Date specifications that come back null are skipped, so Dates holds only parsed
                // entries.
                if (spec != null)
                {
                    temporalCoverage.Dates.Add(spec);
                }
            }
        }

        /// <summary>
        /// elementName defaults to OtherMaterial but callers may read another element name into the
        /// same kind of collection.
        /// </summary>
        private void PopulateOtherMaterial(XmlNode parent, ObservableCollection<OtherMaterial> others, string ns, string elementName = "OtherMaterial")
        {
            foreach (XmlNode innerNode in GetNodes(parent, elementName, ns))
            {
                OtherMaterial other = GetOtherMaterial(innerNode);
                others.Add(other);
            }
        }

        private void PopulateFundingInformation(XmlNode parent, ObservableCollection<FundingInformation> fundings)
        {
            foreach (XmlNode innerNode in GetNodes(parent, "FundingInformation", NamespaceReusable))
            {
                FundingInformation funding = GetFundingInformation(innerNode);
                fundings.Add(funding);
            }
        }

        /// <summary>
        /// Every call returns a new OtherMaterial marked as embedded in its parent, never a cached
        /// shared item.
        /// </summary>
        public OtherMaterial GetOtherMaterial(XmlNode node)
        {
            OtherMaterial other = new OtherMaterial();
            other.Identifier = GetIdAttribute(node, other);

            // This is the case where the item appears embedded in the complex type
            other.PopulatedEmbededFromParent = true;

            // MaterialType stays unset when the type attribute is absent.
            if (node.Attributes["type"] != null)
            {
                other.MaterialType = node.Attributes["type"].InnerText;
            }

            var citationNode = node["Citation", NamespaceReusable];
            if (citationNode != null)
            {
                other.DublinCoreMetadata = GetDublinCore(citationNode);
            }

            var externalUrlNode = node["ExternalURLReference", NamespaceReusable];
            if (externalUrlNode != null)
            {
                other.UrlReference = GetUri(externalUrlNode);
            }

            var externalUrnNode = node["ExternalURNReference", NamespaceReusable];
            if (externalUrnNode != null)
            {
                other.UrnReference = GetUri(externalUrnNode);
            }

            var mimeTypeNode = node["MIMEType", NamespaceReusable];
            if (mimeTypeNode != null)
            {
                other.MimeType = mimeTypeNode.InnerText;
            }

            return other;
        }

        private FundingInformation GetFundingInformation(XmlNode node)
        {
            FundingInformation funding = new FundingInformation();

            // Role stays unset when the role attribute is absent.
            if (node.Attributes["role"] != null)
            {
                funding.Role = node.Attributes["role"].InnerText;
            }

            // References whose identifier is Guid.Empty are skipped, so a funder entry without a
            // usable id adds no organization.
            foreach (XmlNode innerNode in GetNodes(node, "AgencyOrganizationReference", NamespaceReusable))
            {
                IdentifierTriple referenceFamily = GetReferenceType(innerNode);
                if (referenceFamily.Identifier != Guid.Empty)
                {
                    funding.Funders.Add(GetOrganization(referenceFamily));
                }
            }

            var potentialGrantNode = node["GrantNumber", NamespaceReusable];
            if (potentialGrantNode != null)
            {
                funding.GrantNumber = potentialGrantNode.InnerText;
            }

            PopulateMultilingualString(node, "Description", funding.Description);

            return funding;
        }

        /// <summary>
        /// Inline schemes come from NamespaceLogical and references from NamespaceRenbetra. Both
        /// resolve through the cache, so a scheme given both ways is added twice as the same
        /// instance.
        /// </summary>
        private void PopulateCategorySchemes(XmlNode parent, Collection<CategoryScheme> schemes)
        {
            foreach (XmlNode categorySchemeNode in GetNodes(parent, "CategoryScheme", NamespaceLogical))
            {
                CategoryScheme categoryScheme = GetCategoryScheme(categorySchemeNode);
                schemes.Add(categoryScheme);
            }

            foreach (XmlNode categorySchemeNode in GetNodes(parent, "CategorySchemeReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(categorySchemeNode);
                CategoryScheme categoryScheme = GetCategoryScheme(referenceFamily);
                schemes.Add(categoryScheme);
            }
        }

        /// <summary>
        /// Same cache-or-placeholder rule as the other GetX(IdentifierTriple) methods.
        /// </summary>
        private CategoryScheme GetCategoryScheme(IdentifierTriple triple)
        {
            CategoryScheme categoryScheme = null;
            if (ItemCache.TryGetItem(triple, out categoryScheme))
            {
                return categoryScheme;
            }

            categoryScheme = new CategoryScheme();
            categoryScheme.CompositeId = triple;
            categoryScheme.IsPopulated = false;

            // Insert it into the cache.
            ItemCache[triple] = categoryScheme;

            return categoryScheme;
        }

        /// <summary>
        /// Inline CategoryScheme elements and CategorySchemeReference elements both end up here or
        /// in the triple overload, so a scheme listed both ways appears twice in the parent
        /// collection but as one shared instance.
        /// </summary>
        public CategoryScheme GetCategoryScheme(XmlNode node)
        {
            IdentifierTriple identifierTriple = GetVersionInfo(node);

            CategoryScheme categoryScheme = GetCategoryScheme(identifierTriple);
            if (categoryScheme.IsPopulated)
            {
                return categoryScheme;
            }

            PopulateCategoryScheme(node, categoryScheme);
            return categoryScheme;
        }

        /// <summary>
        /// Inline categories are added before referenced ones, and that sets the order of
        /// scheme.Categories.
        /// </summary>
        public void PopulateCategoryScheme(XmlNode node, CategoryScheme scheme)
        {
            AddVersionInfo(scheme, node);

            PopulateMultilingualString(node, "CategorySchemeName", scheme.ItemName);
            PopulateMultilingualString(node, "Description", scheme.Description);
            PopulateMultilingualString(node, "Label", scheme.Label);

            foreach (XmlNode categoryNode in GetNodes(node, "Category", NamespaceLogical))
            {
                var category = GetCategory(categoryNode);
                scheme.Categories.Add(category);
            }

            foreach (XmlNode categoryNode in GetNodes(node, "CategoryReference", NamespaceRenbetra))
            {
                IdentifierTriple referenceFamily = GetReferenceType(categoryNode);
                Category category = GetCategory(referenceFamily);
                scheme.Categories.Add(category);
            }

            scheme.IsPopulated = true;
        }
    }
}
