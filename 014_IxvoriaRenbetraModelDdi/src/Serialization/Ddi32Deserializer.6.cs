using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// DdiDeserializer for version 3.2 of the DDI specification.
    /// </summary>
    public partial class Ddi32Deserializer : Ddi32Base
    {
        #region Physical Data Product

        /// <summary>
        /// Fills a record layout scheme. Names, label and description are read first, then every
        /// direct child is checked for a layout, in document order.
        /// </summary>
        internal void Populate(XElement element, RecordLayoutScheme item)
        {
            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
                item.UserAttributes.Add(userAttribute);

            PopulateInternationalString(element, $"{NamespacePhysicalDataProduct}RecordLayoutSchemeName", item.ItemName);
            PopulateStructuredString(element, $"{NamespaceReusable}Label", item.Label);
            PopulateStructuredString(element, $"{NamespaceReusable}Description", item.Description);

            // Records layouts, either inline or referenced.
            foreach (XElement e in element.Elements())
            {
                // A child matching either the reference name or the standard physical data product
                // inline name is handled here, and the loop moves on when this call reports a
                // match. A reference is always consumed by this first call, so the second call can
                // only add layouts written inline in the proprietary namespace.
                if (AddReferenceOrInline(
                    item.RecordLayouts, e,
                    $"{NamespaceReusable}RecordLayoutReference", id => GetRecordLayout(id),
                    $"{NamespacePhysicalDataProduct}RecordLayout", x => GetRecordLayout(x)))
                    continue;

                // Children that match neither name in either call are ignored, so unknown siblings
                // such as the name, label and description elements do not reach RecordLayouts.
                AddReferenceOrInline(
                    item.RecordLayouts, e,
                    $"{NamespaceReusable}RecordLayoutReference", id => GetRecordLayout(id),
                    $"{NamespacePhysicalDataProductProprietary}RecordLayout", x => GetRecordLayout(x));
            }

            // The scheme is marked populated only after all its layouts have been gathered.
            item.IsPopulated = true;
        }

        #endregion

        #region Conceptual

        /// <summary>
        /// Returns the one cached instance for this identifier. When none exists yet, it stores an
        /// unpopulated placeholder so that references can be resolved before, or without, the
        /// element that defines the item. Because every caller gets the same object, a cycle of
        /// references ends at the placeholder rather than recursing. A null triple yields null and
        /// touches no cache entry.
        /// </summary>
        protected RepresentedVariable GetRepresentedVariable(IdentifierTriple triple)
        {
            if (triple == null) return null;
            RepresentedVariable item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new RepresentedVariable { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        /// <summary>
        /// Reads the identifier from the element and fetches or creates the cached item. An item
        /// that is already populated is returned unchanged, so a variable that appears several
        /// times in a document is parsed only once and the first definition read wins.
        /// </summary>
        public RepresentedVariable GetRepresentedVariable(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetRepresentedVariable(versionInfo);
            if (item.IsPopulated) return item;

            // Property events stay suspended while the item is filled, so listeners see the
            // finished state once instead of one change per field.
            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Fills a represented variable from its element. References to conceptual variables,
        /// universes, concepts and category schemes resolve to cached placeholders and are not
        /// parsed here. A missing reference element leaves the matching property as it was.
        /// </summary>
        internal virtual void Populate(XElement element, RepresentedVariable item)
        {
            // Generic population method based on the information model, where data is structured about
            // the raw, auto-generated model.

            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                // This extension attribute carries a URN that is turned into a universe link
                // instead of being kept as a user attribute. It is read before the
                // UniverseReference element, so when both are present the element's universe is
                // the one that remains.
                if (userAttribute.Key.Value == "extension:Universe")
                {
                    IdentifierTriple universeReference = ParseItemUrn(userAttribute.Value.Value);
                    item.Universe = GetUniverse(universeReference);
                }
                else
                    item.UserAttributes.Add(userAttribute);
            }

            // name
            PopulateInternationalString(element, $"{NamespaceLogical}RepresentedVariableName", item.ItemName);

            // Label
            PopulateStructuredString(element, $"{NamespaceReusable}{"Label"}", item.Label);

            // Description
            PopulateStructuredString(element, $"{NamespaceReusable}{"Description"}", item.Description);

            // ConceptualVariableReference
            XElement referenceElement = element.Element($"{NamespaceReusable}ConceptualVariableReference");
            IdentifierTriple reference = GetReference(referenceElement);
            if (reference != null)
                item.ConceptualVariable = GetConceptualVariable(reference);

            // UniverseReference
            referenceElement = element.Element($"{NamespaceReusable}UniverseReference");
            reference = GetReference(referenceElement);
            if (reference != null)
                item.Universe = GetUniverse(reference);

            // Concept
            referenceElement = element.Element($"{NamespaceReusable}ConceptReference");
            reference = GetReference(referenceElement);
            if (reference != null)
                item.Concept = GetConcept(reference);

            // CategorySchemeReference
            referenceElement = element.Element($"{NamespaceReusable}CategorySchemeReference");
            reference = GetReference(referenceElement);
            if (reference != null)
                item.CategoryScheme = GetCategoryScheme(reference);

            // CodeDomain
            referenceElement = element.Element($"{NamespaceReusable}CodeRepresentation");
            // Each representation below assigns the same property. When several are present, the
            // last one checked wins, in the order code, date-time, numeric, then text.
            if (referenceElement != null)
                item.ValueRepresentation = GetCodeDomainType(referenceElement);

            // DateTimeDomain
            referenceElement = element.Element($"{NamespaceReusable}DateTimeRepresentation");
            if (referenceElement != null)
                item.ValueRepresentation = GetDateTimeDomainType(referenceElement);

            // NumericDomain
            referenceElement = element.Element($"{NamespaceReusable}NumericRepresentation");
            if (referenceElement != null)
                item.ValueRepresentation = GetNumericDomainType(referenceElement);

            // TextDomain
            referenceElement = element.Element($"{NamespaceReusable}TextRepresentation");
            if (referenceElement != null)
                item.ValueRepresentation = GetTextDomainType(referenceElement);

            // The flag is set only after every field is read. If parsing throws part way through,
            // the item stays unpopulated, and a later call with the element tries again.
            item.IsPopulated = true;
        }

        private RepresentedVariableGroup GetRepresentedVariableGroup(IdentifierTriple triple)
        {
            if (triple == null) return null;
            RepresentedVariableGroup item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new RepresentedVariableGroup { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public RepresentedVariableGroup GetRepresentedVariableGroup(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetRepresentedVariableGroup(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        internal void Populate(XElement element, RepresentedVariableGroup item)
        {
            // Reads the fields shared by all groups, passing the element name stem
            // "RepresentedVariable" so that the group-specific names can be built from it.
            PopulateGroupBase(element, item, NamespaceLogical, "RepresentedVariable");

            // References to variables.
            foreach (XElement e in element.Elements())
            {
                // Only the 3.2 schema puts the variable reference in the logical product
                // namespace. Every other schema version puts it in the reusable namespace, so
                // matching the wrong one would silently leave the group empty.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                    AddReference(item.Items, e, $"{NamespaceLogical}RepresentedVariableReference", id => GetRepresentedVariable(id));
                else
                    AddReference(item.Items, e, $"{NamespaceReusable}RepresentedVariableReference", id => GetRepresentedVariable(id));

                // No distinction between child groups and other groups in 3.2.
                AddReference(item.ChildGroups, e, $"{NamespaceLogical}RepresentedVariableGroupReference", id => GetRepresentedVariableGroup(id));
            }

            item.IsPopulated = true;
        }

        protected RepresentedVariableScheme GetRepresentedVariableScheme(IdentifierTriple triple)
        {
            if (triple == null) return null;
            RepresentedVariableScheme item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new RepresentedVariableScheme { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public RepresentedVariableScheme GetRepresentedVariableScheme(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetRepresentedVariableScheme(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Fills a scheme with its variables and groups in document order, whether each one is
        /// written inline or referenced. Inline entries are parsed fully, while references become
        /// cached placeholders.
        /// </summary>
        internal void Populate(XElement element, RepresentedVariableScheme item)
        {
            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
                item.UserAttributes.Add(userAttribute);

            PopulateInternationalString(element, $"{NamespaceLogical}RepresentedVariableSchemeName", item.ItemName);
            PopulateStructuredString(element, $"{NamespaceReusable}{"Label"}", item.Label);
            PopulateStructuredString(element, $"{NamespaceReusable}{"Description"}", item.Description);

            // Represented Variables, either inline or referenced.
            foreach (XElement e in element.Elements())
            {
                // The inline variable element uses the same name in every version, and only the
                // reference element changes namespace with the schema version.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                    AddReferenceOrInline(
                        item.RepresentedVariables, e,
                        $"{NamespaceLogical}RepresentedVariableReference", id => GetRepresentedVariable(id),
                        $"{NamespaceLogical}RepresentedVariable", x => GetRepresentedVariable(x));
                else
                    AddReferenceOrInline(
                        item.RepresentedVariables, e,
                        $"{NamespaceReusable}RepresentedVariableReference", id => GetRepresentedVariable(id),
                        $"{NamespaceLogical}RepresentedVariable", x => GetRepresentedVariable(x));

                // Represented Variable Groups, either inline or referenced.
                AddReferenceOrInline(
                    item.RepresentedVariableGroups, e,
                    $"{NamespaceLogical}RepresentedVariableGroupReference", id => GetRepresentedVariableGroup(id),
                    $"{NamespaceLogical}RepresentedVariableGroup", x => GetRepresentedVariableGroup(x));
            }

            item.IsPopulated = true;
        }

        #endregion

        #region Resources

        private ResourcePackage GetResourcePackage(IdentifierTriple triple)
        {
            if (triple == null) return null;
            ResourcePackage item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new ResourcePackage { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        public ResourcePackage GetResourcePackage(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetResourcePackage(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Fills a resource package. Citation, type, abstract, funding, purpose and other material
        /// are read first, and then one pass over the children collects every packaged scheme or
        /// component, in document order.
        /// </summary>
        internal virtual void Populate(XElement element, ResourcePackage item)
        {
            // Generic population method based on the information model, where data is structured about
            // the raw, auto-generated model.

            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
            {
                // The value is a JSON array of URN strings. Entries that give no identifier are
                // dropped before lookup, so each remaining entry adds exactly one code list. The
                // attribute is not kept among the user attributes.
                if (userAttribute.Key.Value == "extension:CodeListReferences")
                {
                    // A value that is not a JSON string array makes the JSON conversion throw, and
                    // that stops population of the whole package.
                    foreach (var cl in Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(userAttribute.Value.Value).FromUrns().Where(id => id != null))
                        item.CodeSchemes.Add(GetCodeList(cl));
                }
                else
                    item.UserAttributes.Add(userAttribute);
            }

            // Citation
            PopulateCitationType(element.Element($"{NamespaceReusable}Citation"), item.DublinCoreMetadata);

            // TypeOfResourcePackage
            item.TypeOfResourcePackage = GetCodeValueType(element.Element($"{NamespaceGroup}TypeOfResourcePackage"));

            PopulateStructuredString(element, $"{NamespaceReusable}Abstract", item.Abstract);

            // FundingInformation
            foreach (XElement e in element.Elements($"{NamespaceReusable}FundingInformation"))
            {
                item.FundingInformations.Add(GetFundingInformation(e));
            }

            PopulateStructuredString(element, $"{NamespaceReusable}Purpose", item.Purpose);

            // OtherMaterial
            foreach (XElement e in element.Elements($"{NamespaceReusable}OtherMaterial"))
            {
                var om = GetOtherMaterial32(e);
                item.OtherMaterials.Add(om);
            }

            // References to the packaged resources. 
            foreach (var e in element.Elements())
            {
                #region Conceptualization Resources

                if (e.Name == $"{NamespaceReusable}ConceptualComponentReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ConceptualComponents.Add(GetConceptualComponent(reference));
                }
                else if (e.Name == $"{NamespaceConcept}ConceptualComponent")
                {
                    item.ConceptualComponents.Add(GetConceptualComponent(e));
                }

                #endregion

                #region Data Collection Resources

                else if (e.Name == $"{NamespaceReusable}DataCollectionReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.DataCollections.Add(GetDataCollection(reference));
                }
                else if (e.Name == $"{NamespaceDataCollection}DataCollection")
                {
                    item.DataCollections.Add(GetDataCollection(e));
                }

                #endregion

                #region Logical Product Resources

                else if (e.Name == $"{NamespaceReusable}LogicalProductReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.LogicalProducts.Add(GetLogicalProduct(reference));
                }
                else if (e.Name == $"{NamespaceLogical}LogicalProduct")
                {
                    item.LogicalProducts.Add(GetLogicalProduct(e));
                }

                #endregion

                #region Physical Data Product Resources

                else if (e.Name == $"{NamespaceReusable}PhysicalDataProductReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.PhysicalProducts.Add(GetPhysicalDataProduct(reference));
                }
                else if (e.Name == $"{NamespacePhysicalDataProduct}PhysicalDataProduct")
                {
                    item.PhysicalProducts.Add(GetPhysicalDataProduct(e));
                }

                #endregion

                #region Physical Instance Resources

                else if (e.Name == $"{NamespaceReusable}PhysicalInstanceReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.PhysicalInstances.Add(GetPhysicalInstance(reference));
                }
                else if (e.Name == $"{NamespacePhysicalInstance}PhysicalInstance")
                {
                    item.PhysicalInstances.Add(GetPhysicalInstance(e));
                }

                #endregion

                #region Physical Instance Group Resources

                else if (e.Name == $"{NamespaceReusable}PhysicalInstanceGroupReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    // Physical instance groups are resolved by the same lookup whether they are
                    // referenced or written inline.
                    item.PhysicalInstanceGroups.Add(GetPhysicalInstanceGroup33(reference));
                }
                else if (e.Name == $"{NamespacePhysicalInstance}PhysicalInstanceGroup")
                {
                    item.PhysicalInstanceGroups.Add(GetPhysicalInstanceGroup33(e));
                }

                #endregion

                #region Archive Resources

                else if (e.Name == $"{NamespaceReusable}ArchiveReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.Archives.Add(GetArchive(reference));
                }
                else if (e.Name == $"{NamespaceArchive}Archive")
                {
                    item.Archives.Add(GetArchive(e));
                }

                #endregion

                #region Organization Resources

                else if (e.Name == $"{NamespaceReusable}OrganizationSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.OrganizationSchemes.Add(GetOrganizationScheme(reference));
                }
                else if (e.Name == $"{NamespaceArchive}OrganizationScheme")
                {
                    item.OrganizationSchemes.Add(GetOrganizationScheme(e));
                }

                #endregion

                #region Concept Resources

                else if (e.Name == $"{NamespaceReusable}ConceptSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ConceptSchemes.Add(GetConceptScheme(reference));
                }
                else if (e.Name == $"{NamespaceConcept}ConceptScheme")
                {
                    item.ConceptSchemes.Add(GetConceptScheme(e));
                }

                #endregion

                #region Universes

                else if (e.Name == $"{NamespaceReusable}UniverseSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.UniverseSchemes.Add(GetUniverseScheme(reference));
                }
                else if (e.Name == $"{NamespaceConcept}UniverseScheme")
                {
                    item.UniverseSchemes.Add(GetUniverseScheme(e));
                }

                #endregion

                #region ConceptualVariable Resources

                else if (e.Name == $"{NamespaceReusable}ConceptualVariableSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(reference));
                }
                else if (e.Name == $"{NamespaceConcept}ConceptualVariableScheme")
                {
                    item.ConceptualVariableSchemes.Add(GetConceptualVariableScheme(e));
                }

                #endregion

                #region RepresentedVariable Resources

                else if (e.Name == $"{NamespaceReusable}RepresentedVariableSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.RepresentedVariableSchemes.Add(GetRepresentedVariableScheme(reference));
                }
                else if (e.Name == $"{NamespaceLogical}RepresentedVariableScheme")
                {
                    item.RepresentedVariableSchemes.Add(GetRepresentedVariableScheme(e));
                }

                #endregion

                #region GeographicCoverage

                else if (e.Name == $"{NamespaceReusable}GeographicLocationSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.GeographicLocationSchemes.Add(GetGeographicLocationScheme(reference));
                }
                else if (e.Name == $"{NamespaceConcept}GeographicLocationScheme")
                {
                    item.GeographicLocationSchemes.Add(GetGeographicLocationScheme(e));
                }

                #endregion

                #region InterviewerInstructions

                else if (e.Name == $"{NamespaceReusable}InterviewerInstructionSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.InterviewerInstructionSchemes.Add(GetInterviewerInstructionScheme(reference));
                }
                else if (e.Name == $"{NamespaceDataCollection}InterviewerInstructionScheme")
                {
                    item.InterviewerInstructionSchemes.Add(GetInterviewerInstructionScheme(e));
                }

                #endregion

                #region ControlConstruct Resources

                else if (e.Name == $"{NamespaceReusable}ControlConstructSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ControlConstructSchemes.Add(GetControlConstructScheme(reference));
                }
                else if (e.Name == $"{NamespaceDataCollection}ControlConstructScheme")
                {
                    item.ControlConstructSchemes.Add(GetControlConstructScheme(e));
                }

                #endregion

                #region Questions

                else if (e.Name == $"{NamespaceReusable}QuestionSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.QuestionSchemes.Add(GetQuestionScheme(reference));
                }
                else if (e.Name == $"{NamespaceDataCollection}QuestionScheme")
                {
                    item.QuestionSchemes.Add(GetQuestionScheme(e));
                }

                #endregion

                #region Category Resources

                else if (e.Name == $"{NamespaceReusable}CategorySchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.CategorySchemes.Add(GetCategoryScheme(reference));
                }
                else if (e.Name == $"{NamespaceLogical}CategoryScheme")
                {
                    item.CategorySchemes.Add(GetCategoryScheme(e));
                }

                #endregion

                #region CodeList Resources

                else if (e.Name == $"{NamespaceReusable}CodeListSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.CodeListSchemes.Add(GetCodeListScheme(reference));
                }
                else if (e.Name == $"{NamespaceLogical}CodeListScheme")
                {
                    item.CodeListSchemes.Add(GetCodeListScheme(e));
                }

                #endregion

                #region NCube Resources

                else if (e.Name == $"{NamespaceReusable}NCubeSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.NCubeSchemes.Add(GetNCubeScheme(reference));
                }
                else if (e.Name == $"{NamespaceLogical}NCubeScheme")
                {
                    item.NCubeSchemes.Add(GetNCubeScheme(e));
                }

                #endregion

                #region VariableResources

                else if (e.Name == $"{NamespaceReusable}VariableSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.VariableSchemes.Add(GetVariableScheme(reference));
                }
                else if (e.Name == $"{NamespaceLogical}VariableScheme")
                {
                    item.VariableSchemes.Add(GetVariableScheme(e));
                }

                #endregion

                #region PhysicalStructure Scheme Resources

                else if (e.Name == $"{NamespaceReusable}PhysicalStructureSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.PhysicalStructureSchemes.Add(GetPhysicalStructureScheme(reference));
                }
                else if (e.Name == $"{NamespacePhysicalDataProduct}PhysicalStructureScheme")
                {
                    item.PhysicalStructureSchemes.Add(GetPhysicalStructureScheme(e));
                }

                #endregion

                #region RecordLayout Scheme Resources

                else if (e.Name == $"{NamespaceReusable}RecordLayoutSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.RecordLayoutSchemes.Add(GetRecordLayoutScheme(reference));
                }
                else if (e.Name == $"{NamespacePhysicalDataProduct}RecordLayoutScheme")
                {
                    item.RecordLayoutSchemes.Add(GetRecordLayoutScheme(e));
                }

                #endregion

                #region QualityStatement Scheme Resources

                else if (e.Name == $"{NamespaceReusable}QualityStatementSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(reference));
                }
                else if (e.Name == $"{NamespaceReusable}QualityStatementScheme")
                {
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(e));
                }

                #endregion

                #region Quality Scheme Resources
                else if (e.Name == $"{NamespaceReusable}QualitySchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(reference));
                }
                else if (e.Name == $"{NamespaceReusable}QualityScheme")
                {
                    item.QualityStatementSchemes.Add(GetQualityStatementScheme(e));
                }
                #endregion
                #region Instrument Scheme Resources

                else if (e.Name == $"{NamespaceReusable}InstrumentSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.InstrumentSchemes.Add(GetInstrumentScheme(reference));
                }
                else if (e.Name == $"{NamespaceDataCollection}InstrumentScheme")
                {
                    item.InstrumentSchemes.Add(GetInstrumentScheme(e));
                }

                #endregion

                #region ProcessingEvent Scheme Resources

                else if (e.Name == $"{NamespaceDataCollection}ProcessingEventSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ProcessingEventSchemes.Add(GetProcessingEventScheme(reference));
                }
                else if (e.Name == $"{NamespaceDataCollection}ProcessingEventScheme")
                {
                    item.ProcessingEventSchemes.Add(GetProcessingEventScheme(e));
                }

                #endregion

                #region ProcessingInstruction Scheme Resources

                else if (e.Name == $"{NamespaceDataCollection}ProcessingInstructionSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ProcessingInstructionSchemes.Add(GetProcessingInstructionScheme(reference));
                }
                else if (e.Name == $"{NamespaceDataCollection}ProcessingInstructionScheme")
                {
                    item.ProcessingInstructionSchemes.Add(GetProcessingInstructionScheme(e));
                }

                #endregion

                #region ManagedRepresentation Scheme Resources

                else if (e.Name == $"{NamespaceReusable}ManagedRepresentationScheme")
                {
                    item.ManagedRepresentationSchemes.Add(GetManagedRepresentationScheme(e));
                }

                else if (e.Name == $"{NamespaceReusable}ManagedRepresentationSchemeReference")
                {
                    IdentifierTriple reference = GetReference(e);
                    item.ManagedRepresentationSchemes.Add(GetManagedRepresentationScheme(reference));
                }
                #endregion
            }

            // The package is marked populated only after every child has been handled. Nested
            // inline schemes have already been marked populated by their own getters.
            item.IsPopulated = true;
        }

        #endregion

        #region Instrument

        /// <summary>
        /// Returns the cached sequence for this identifier, or an unpopulated placeholder that is
        /// stored so that control construct references can point at it before it is parsed.
        /// </summary>
        internal CustomSequenceActivity GetSequence(IdentifierTriple triple)
        {
            if (triple == null) return null;
            CustomSequenceActivity item;
            // If we haven't already retrieved this item, create it and add it to the item cache.
            if (!ItemCache.TryGetItem(triple, out item))
            {
                item = new CustomSequenceActivity { CompositeId = triple, IsPopulated = false };
                ItemCache[triple] = item;
            }
            return item;
        }

        /// <summary>
        /// A sequence that is already populated is returned as is, so repeated definitions in a
        /// document are read only once.
        /// </summary>
        public CustomSequenceActivity GetSequence(XElement element)
        {
            var versionInfo = GetVersionInfo(element);
            var item = GetSequence(versionInfo);
            if (item.IsPopulated) return item;

            item.SuspendPropertyEvents();
            Populate(element, item);
            item.ResumePropertyEvents();

            return item;
        }

        /// <summary>
        /// Fills a sequence construct. Its parameters, bindings and sequence types are merged into
        /// the collections that already exist, and its child activities are added in the order of
        /// their references.
        /// </summary>
        internal void Populate(XElement element, CustomSequenceActivity item)
        {
            AddVersionInfo(element, item);

            foreach (Ixvoria.Renbetra.Model.UserAttribute userAttribute in GetItemUserAttributes(element, item))
                item.UserAttributes.Add(userAttribute);

            PopulateInternationalString(element, $"{NamespaceDataCollection}ConstructName", item.ItemName);
            PopulateStructuredString(element, $"{NamespaceReusable}Label", item.Label);
            PopulateStructuredString(element, $"{NamespaceReusable}Description", item.Description);

            // Parameters
            item.InParameters.Merge(GetParameters(element.Elements($"{NamespaceReusable}InParameter")));
            item.OutParameters.Merge(GetParameters(element.Elements($"{NamespaceReusable}OutParameter")));

            // Bindings
            item.Bindings.Merge(GetBindings(element.Elements($"{NamespaceReusable}Binding")));

            // External Aides
            foreach (XElement e in element.Elements($"{NamespaceDataCollection}ExternalAid"))
            {
                // External aids are read according to the schema version. Under any version other
                // than 3.2 and 3.3 the aids are skipped.
                if (SchemaVersion == DdiSchemaVersion.DDI32)
                {
                    item.ExternalAids.Add(GetOtherMaterial32(e));
                        }
                else if (SchemaVersion == DdiSchemaVersion.DDI33)
                {
                    item.ExternalAids.Add(GetOtherMaterialsFromWrapper(e));
                        }
            }

            // InterviewerInstructionReference
            XElement referenceElement = element.Element($"{NamespaceDataCollection}InterviewerInstructionReference");
            // Only the first interviewer instruction reference is read. Any further ones are
            // ignored.
            if (referenceElement != null)
            {
                IdentifierTriple reference = GetReference(referenceElement);
                InterviewerInstruction instruction = GetInterviewerInstruction(reference);
                item.OtherInterviewerInstruction = instruction;
            }

            // TypeOfSequence
            item.TypeOfSequence.Merge(GetCodeValueTypes(element.Elements($"{NamespaceDataCollection}TypeOfSequence")));

            // ControlConstructReference
            foreach (XElement e in element.Elements($"{NamespaceDataCollection}ControlConstructReference"))
            {
                TypedIdTriple reference = GetTypedReference(e);
                ActivityBase activity = GetControlConstruct(reference);
                // A reference that resolves to no activity is left out, so Activities never holds
                // a null from this loop.
                if (activity != null)
                    item.Activities.Add(activity);
            }

            // ConstructSequence
            XElement constructSequenceElement = element.Element($"{NamespaceDataCollection}ConstructSequence");
            if (constructSequenceElement != null)
            {
                // The explicit string conversion yields null when the element is absent. That
                // null, or any unrecognised value, matches no branch below and leaves
                // ExecutionOrder at its current value.
                string sequence = (string)constructSequenceElement.Element($"{NamespaceDataCollection}ItemSequenceType");
                if (sequence == "InOrderOfAppearance")
                    item.ExecutionOrder = SequenceExecutionOrder.InOrderOfAppearance;
                else if (sequence == "Random")
                    item.ExecutionOrder = SequenceExecutionOrder.Random;
                else if (sequence == "Rotate")
                    item.ExecutionOrder = SequenceExecutionOrder.Rotate;
                else if (sequence == "Other")
                    item.ExecutionOrder = SequenceExecutionOrder.Other;
            }

            // The flag is set last, for the same reason as in the other Populate methods: a
            // failure part way through leaves the item open to being parsed again.
            item.IsPopulated = true;
        }

        #endregion
    }
}
