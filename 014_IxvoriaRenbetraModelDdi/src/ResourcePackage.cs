/*
 * Models a package of reusable metadata objects, plus the package's own Dublin Core metadata,
 * abstract, purpose, label and type code. AddItem, which AddChild also calls, routes an object by
 * its ItemType into the matching collection. It adds a scheme-level object directly and first
 * wraps a single member, such as a Concept or Variable, in a new scheme of its kind. GetChildren,
 * ReplaceChild and RemoveChild walk the same collections, the funding entries and the Dublin Core
 * metadata to list, swap or drop child references and report counts. When change tracking is on,
 * metadata edits are forwarded as DisplayLabel changes, and WatchProperties registers the text
 * properties and collections with the base class's watchers.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// As of DDI 3.2, a ResourcePackage is used to describe a group of reusable objects.  The objects can then be used as such in
    /// one or more StudyUnits.
    /// </summary>
    public class ResourcePackage : VersionableBase, IVisitable, IDescribable, IDublinCoreDescribable
    {
        /// <summary>
        /// Starts as an empty DublinCore, so DisplayLabel, Description and ItemName have an object
        /// to read on a freshly built package. The constructor attaches its DisplayLabel handler to
        /// this initial instance, not to any object assigned later through the setter.
        /// </summary>
        private DublinCore dublinCoreMetadata = new DublinCore();
        /// <summary>
        /// Backs Abstract, which has no setter, so this one object is kept for the package's
        /// lifetime and its contents are edited in place. Formatting support is switched on here,
        /// unlike the plain label field further down.
        /// </summary>
        private MultilingualString abstractText = new MultilingualString { SupportsFormatting = true };
        /// <summary>
        /// Backs Purpose, which is also read-only. Like the abstract, it is created once with
        /// formatting support enabled, and callers change its text rather than replacing the
        /// object.
        /// </summary>
        private MultilingualString purpose = new MultilingualString { SupportsFormatting = true };
        /// <summary>
        /// A collection of Notes that describe the object
        /// </summary>
        [NoDiff]
        public Collection<Note> Notes { get; } = new Collection<Note>();
        /// <summary>
        /// A collection of information on the funding of the resource package
        /// </summary>
        public ObservableCollection<FundingInformation> FundingInformations { get; } = new ObservableCollection<FundingInformation>();
        /// <summary>
        /// A collection of ConceptSchemes describing this set of reusable concepts
        /// </summary>
        public ObservableCollection<ConceptScheme> ConceptSchemes { get; } = new ObservableCollection<ConceptScheme>();
        /// <summary>
        /// A collection of OrganizationSchemes describing organizations and information
        /// </summary>
        public ObservableCollection<OrganizationScheme> OrganizationSchemes { get; } = new ObservableCollection<OrganizationScheme>();
        /// <summary>
        /// A collection of UniverseSchemes describing a set of reusable population descriptions
        /// </summary>
        public ObservableCollection<UniverseScheme> UniverseSchemes { get; } = new ObservableCollection<UniverseScheme>();
        /// <summary>
        /// A collection of CategorySchemes describing a set of reusable categories
        /// </summary>
        public ObservableCollection<CategoryScheme> CategorySchemes { get; } = new ObservableCollection<CategoryScheme>();
        /// <summary>
        /// A collection of CodeLists describing a set of reusable category sets
        /// </summary>
        public ObservableCollection<CodeList> CodeSchemes { get; } = new ObservableCollection<CodeList>();
        /// <summary>
        /// A collection of QuestionSchemes describing a set of reusable questions
        /// </summary>
        public ObservableCollection<QuestionScheme> QuestionSchemes { get; } = new ObservableCollection<QuestionScheme>();
        /// <summary>
        /// A collection of MeasurementSchemes describing a set of reusable measurements
        /// </summary>
        public ObservableCollection<MeasurementScheme> MeasurementSchemes { get; } = new ObservableCollection<MeasurementScheme>();
        /// <summary>
        /// A collection of InterviewerInstructionSchemes describing a set of reusable interviewer instructions
        /// </summary>
        public ObservableCollection<InterviewerInstructionScheme> InterviewerInstructionSchemes { get; } = new ObservableCollection<InterviewerInstructionScheme>();
        /// <summary>
        /// A collection of ControlConstructSchemes describing a set of reusable flows
        /// </summary>
        public ObservableCollection<ControlConstructScheme> ControlConstructSchemes { get; } = new ObservableCollection<ControlConstructScheme>();
        /// <summary>
        /// A collection of GeographicLocationSchemes describing a set of information about geographic locations
        /// </summary>
        public ObservableCollection<GeographicLocationScheme> GeographicLocationSchemes { get; } = new ObservableCollection<GeographicLocationScheme>();
        /// <summary>
        /// A collection of VariableSchemes describing a set of reusable variables
        /// </summary>
        public ObservableCollection<VariableScheme> VariableSchemes { get; } = new ObservableCollection<VariableScheme>();
        /// <summary>
        /// A collection of DataCollections describing a set of reusable data collections
        /// </summary>
        public ObservableCollection<DataCollection> DataCollections { get; } = new ObservableCollection<DataCollection>();
        /// <summary>
        /// A collection of ConceptualComponents describing a set of reusable conceptual variables and structures
        /// </summary>
        public ObservableCollection<ConceptualComponent> ConceptualComponents { get; } = new ObservableCollection<ConceptualComponent>();
        /// <summary>
        /// A collection of LogicalProducts describing a set of reusable logical data products
        /// </summary>
        public ObservableCollection<LogicalProduct> LogicalProducts { get; } = new ObservableCollection<LogicalProduct>();
        /// <summary>
        /// A collection of PhysicalProducts describing a set of reusable physical data products
        /// </summary>
        public ObservableCollection<PhysicalProduct> PhysicalProducts { get; } = new ObservableCollection<PhysicalProduct>();
        /// <summary>
        /// A collection of PhysicalStructureSchemes describing a set of reusable physical structures (which exist inside of Physical Data Products)
        /// </summary>
        public ObservableCollection<PhysicalStructureScheme> PhysicalStructureSchemes { get; } = new ObservableCollection<PhysicalStructureScheme>();
        /// <summary>
        /// A collection of RecordLayoutSchemes describing a set of reusable record layouts (which exist inside of PhysicalStructures inside of Physical Data Products)
        /// </summary>
        public ObservableCollection<RecordLayoutScheme> RecordLayoutSchemes { get; } = new ObservableCollection<RecordLayoutScheme>();
        /// <summary>
        /// A collection of PhysicalInstances describing a set of reusable information about individual data files
        /// </summary>
        public ObservableCollection<PhysicalInstance> PhysicalInstances { get; } = new ObservableCollection<PhysicalInstance>();
        /// <summary>
        /// A collection of PhysicalInstanceGroups describing a set of reusable information about groups of data files
        /// </summary>
        public ObservableCollection<PhysicalInstanceGroup> PhysicalInstanceGroups { get; } = new ObservableCollection<PhysicalInstanceGroup>();
        /// <summary>
        /// A collection of Archives describing a group of files as part of an archive
        /// </summary>
        public ObservableCollection<Archive> Archives { get; } = new ObservableCollection<Archive>();

        /// <summary>
        /// A collection of ClassificationFamilies describing a set of reusable classifications
        /// </summary>
        public ObservableCollection<ClassificationFamily> ClassificationFamilies { get; } = new ObservableCollection<ClassificationFamily>();

        /// <summary>
        /// A collection of ClassificationCorrespondenceTables describing a set of reusable conceptual information
        /// </summary>
        public ObservableCollection<ClassificationCorrespondenceTable> ClassificationCorrespondenceTables { get; } = new ObservableCollection<ClassificationCorrespondenceTable>();

        /// <summary>
        /// A collection of UnitTypeSchemes describing a set of reusable definitions of subject fields
        /// </summary>
        public ObservableCollection<UnitTypeScheme> UnitTypeSchemes { get; } = new ObservableCollection<UnitTypeScheme>();

        /// <summary>
        /// A collection of OtherMaterial describing a set of reusable documents
        /// </summary>
        public ObservableCollection<OtherMaterialScheme> OtherMaterialSchemes { get; } = new ObservableCollection<OtherMaterialScheme>();
        /// <summary>
        /// A collection of InformationClassifications describing a set of reusable concepts covering pivate information
        /// </summary>
        public ObservableCollection<InformationClassification> InformationClassifications { get; } = new ObservableCollection<InformationClassification>();
        /// <summary>
        /// A collection of QualityStatementSchemes describing a set of reusable quality statements
        /// </summary>
        public ObservableCollection<QualityStatementScheme> QualityStatementSchemes { get; } = new ObservableCollection<QualityStatementScheme>();
        /// <summary>
        /// A collection of ConceptualVariableSchemes describing a set of reusable conceptual variables
        /// </summary>
        public ObservableCollection<ConceptualVariableScheme> ConceptualVariableSchemes { get; } = new ObservableCollection<ConceptualVariableScheme>();
        /// <summary>
        /// A collection of RepresentedVariableSchemes describing a set of reusable represented variables
        /// </summary>
        public ObservableCollection<RepresentedVariableScheme> RepresentedVariableSchemes { get; } = new ObservableCollection<RepresentedVariableScheme>();
        /// <summary>
        /// A collection of InstrumentSchemes describing a set of reusable instruments
        /// </summary>
        public ObservableCollection<InstrumentScheme> InstrumentSchemes { get; } = new ObservableCollection<InstrumentScheme>();
        /// <summary>
        /// A collection of CodeListSchemes describing a set of reusable code lists
        /// </summary>
        public ObservableCollection<CodeListScheme> CodeListSchemes { get; } = new ObservableCollection<CodeListScheme>();
        /// <summary>
        /// A collection of NCubeSchemes describing a set of reusable n-cubes
        /// </summary>
        public ObservableCollection<NCubeScheme> NCubeSchemes { get; } = new ObservableCollection<NCubeScheme>();        
        /// <summary>
        /// A collection of ManagedRepresentationSchemes describing a set of reusable representations for value domains
        /// </summary>
        public ObservableCollection<ManagedRepresentationScheme> ManagedRepresentationSchemes { get; } = new ObservableCollection<ManagedRepresentationScheme>();
        /// <summary>
        /// A collection of ProcessingEventSchemes describing a set of reusable processing events
        /// </summary>
        public ObservableCollection<ProcessingEventScheme> ProcessingEventSchemes { get; } = new ObservableCollection<ProcessingEventScheme>();
        /// <summary>
        /// A collection of ProcessingInstructionSchemes describing a set of reusable processing instructions
        /// </summary>
        public ObservableCollection<ProcessingInstructionScheme> ProcessingInstructionSchemes { get; } = new ObservableCollection<ProcessingInstructionScheme>();

        /// <summary>
        /// Initializes a new instance of the <see cref="ResourcePackage"/> class.
        /// </summary>
        public ResourcePackage()
        {
            // The handler is wired only when change tracking is on. With tracking disabled, edits
            // to the metadata's title raise no DisplayLabel notification from this package.
            if (!DisableChangeTracking)
            {
                // DisplayLabel is computed from the metadata's Title, so every property change on
                // the metadata object is forwarded as a DisplayLabel change. This handler raises
                // only DisplayLabel, while the one the DublinCoreMetadata setter attaches to a
                // replacement object also raises DublinCoreMetadata.
                DublinCoreMetadata.PropertyChanged += (s, e) =>
                {
                    OnPropertyChanged(nameof(DisplayLabel));
                };
            }
        }

        /// <summary>
        /// Gets the type of this item.
        /// </summary>
        public override Guid ItemType
        {
            get
            {
                // Returns the fixed ResourcePackage type identifier. ReplaceChild and AddItem
                // compare other objects' ItemType values against constants from the same
                // DdiItemType class to pick a collection.
                return DdiItemType.ResourcePackage;
            }
        }

        /// <summary>
        /// Gets this object's children.
        /// </summary>
        /// <returns>A list of this object's children</returns>
        public override ChildItemCollection GetChildren()
        {
            // Starts from the list the base class reports. Everything below is added onto that
            // same ChildItemCollection, and that collection is the one returned.
            var children = base.GetChildren();

            // A funding entry is not merged as an object itself. Its own GetChildren result is
            // merged instead, so the items it references appear as children of the package.
            foreach (var fi in FundingInformations)
            {
                children.Merge(fi.GetChildren());
            }

            // Each item collection is merged whole. The same set of collections also appears in
            // RemoveChild and WatchProperties, so a new collection on this class needs a line in
            // all three places as well as branches in AddItem and ReplaceChild.
            children.Merge(ConceptSchemes);
            children.Merge(OrganizationSchemes);
            children.Merge(UniverseSchemes);
            children.Merge(CategorySchemes);
            children.Merge(CodeSchemes);
            children.Merge(QuestionSchemes);
            children.Merge(MeasurementSchemes);
            children.Merge(InterviewerInstructionSchemes);
            children.Merge(ControlConstructSchemes);
            children.Merge(VariableSchemes);
            children.Merge(DataCollections);
            children.Merge(ConceptualComponents);
            children.Merge(LogicalProducts);
            children.Merge(PhysicalProducts);
            children.Merge(PhysicalStructureSchemes);
            children.Merge(RecordLayoutSchemes);
            children.Merge(PhysicalInstances);
            children.Merge(PhysicalInstanceGroups);
            children.Merge(QualityStatementSchemes);
            children.Merge(ConceptualVariableSchemes);
            children.Merge(RepresentedVariableSchemes);
            children.Merge(InstrumentSchemes);
            children.Merge(CodeListSchemes);
            children.Merge(NCubeSchemes);
            children.Merge(ManagedRepresentationSchemes);
            children.Merge(ProcessingEventSchemes);
            children.Merge(ProcessingInstructionSchemes);
            children.Merge(ClassificationFamilies);
            children.Merge(ClassificationCorrespondenceTables);
            children.Merge(UnitTypeSchemes);
            children.Merge(OtherMaterialSchemes);
            children.Merge(Archives);
            children.Merge(InformationClassifications);
            children.Merge(GeographicLocationSchemes);


            // The setter accepts null for DublinCoreMetadata, so the metadata is checked before
            // use. Its GetChildren receives this package as an argument, and each result is added
            // one at a time with Add rather than merged.
            if (DublinCoreMetadata is not null)
            {
                foreach (var o in DublinCoreMetadata.GetChildren(this))
                {
                    children.Add(o);
                }
            }

            return children;
        }

        /// <summary>
        /// Replaces a child of this object.
        /// </summary>
        /// <param name="toReplace">The identifier of the item that should be replaced, to identify the reference that should be updated</param>
        /// <param name="child">The new child.  This method checks if a child with the same identifier exists, and replaces that child.</param>
        /// <returns>The number of child references updated</returns>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // A null child is rejected before any work, because the type dispatch below reads
            // child.ItemType.
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }

            // The base class gets the first chance to update references it holds, and its count
            // seeds the running total in replaced.
            int replaced = base.ReplaceChild(toReplace, child);

            // Organizations and individuals can be referenced from funding entries and from the
            // Dublin Core metadata, so both are searched and their counts are added to the base
            // count. For example, if the base updates 0, two funding entries update one reference
            // each and the metadata updates one, the result is 3.
            if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
            {
                foreach (var fi in FundingInformations)
                {
                    replaced += fi.ReplaceChild(toReplace, child);
                }

                // The null-conditional call with ?? 0 makes a missing metadata object add nothing
                // instead of failing.
                replaced += DublinCoreMetadata?.ReplaceChild(toReplace, child) ?? 0;
            }
            else if (child.ItemType == DdiItemType.ConceptScheme)
            {
                // From here on, each scheme-level type maps to one collection, and the method
                // returns that collection's ReplaceChild count directly instead of adding it to
                // replaced. For example, a replacement ConceptScheme that matches one entry in
                // ConceptSchemes returns whatever ConceptSchemes.ReplaceChild reports.
                return ConceptSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.OrganizationScheme)
            {
                return OrganizationSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.UniverseScheme)
            {
                return UniverseSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.CategoryScheme)
            {
                return CategorySchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.CodeList)
            {
                // A CodeList goes to the collection named CodeSchemes, not CodeListSchemes. The
                // latter is chosen only when the type is CodeListScheme, further down.
                return CodeSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.QuestionScheme)
            {
                return QuestionSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.MeasurementScheme)
            {
                return MeasurementSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.InterviewerInstructionScheme)
            {
                return InterviewerInstructionSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ControlConstructScheme)
            {
                return ControlConstructSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.VariableScheme)
            {
                return VariableSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.DataCollection)
            {
                return DataCollections.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ConceptualComponent)
            {
                return ConceptualComponents.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.LogicalProduct)
            {
                return LogicalProducts.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.PhysicalDataProduct)
            {
                // The PhysicalDataProduct type maps to the PhysicalProducts collection, whose name
                // does not match the type name.
                return PhysicalProducts.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.PhysicalStructureScheme)
            {
                return PhysicalStructureSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.RecordLayoutScheme)
            {
                return RecordLayoutSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.PhysicalInstance)
            {
                return PhysicalInstances.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.PhysicalInstanceGroup)
            {
                return PhysicalInstanceGroups.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.QualityStatementScheme)
            {
                return QualityStatementSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ConceptualVariableScheme)
            {
                return ConceptualVariableSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.RepresentedVariableScheme)
            {
                return RepresentedVariableSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.GeographicLocationScheme)
            {
                return GeographicLocationSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.InstrumentScheme)
            {
                return InstrumentSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.CodeListScheme)
            {
                return CodeListSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.NCubeScheme)
            {
                return NCubeSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ManagedRepresentationScheme)
            {
                return ManagedRepresentationSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ProcessingEventScheme)
            {
                return ProcessingEventSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ProcessingInstructionScheme)
            {
                return ProcessingInstructionSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ClassificationFamily)
            {
                return ClassificationFamilies.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.ClassificationCorrespondenceTable)
            {
                return ClassificationCorrespondenceTables.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.UnitTypeScheme)
            {
                return UnitTypeSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.OtherMaterialScheme)
            {
                return OtherMaterialSchemes.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.Archive)
            {
                return Archives.ReplaceChild(toReplace, child);
            }
            else if (child.ItemType == DdiItemType.InformationClassification)
            {
                return InformationClassifications.ReplaceChild(toReplace, child);
            }
            // This line is reached for organizations, individuals and any type with no branch
            // above, such as a single Concept or Variable. The result is then the base count plus,
            // for the first two only, the funding and metadata counts.
            return replaced;
        }

        /// <summary>
        /// Backs Label. It is created without formatting support, unlike Abstract and Purpose, and
        /// is never replaced because Label has no setter.
        /// </summary>
        private MultilingualString label = new MultilingualString();
        /// <summary>
        /// The short textual label for this identifiable artifact
        /// </summary>
        [NoDiff]
        public MultilingualString Label
        {
            get
            {
                return label;
            }
        }

        /// <summary>
        /// A Dublin Core-based Metadata element used for commonly used properties of the ResourcePackage
        /// such as title, creator, and description
        /// </summary>
        public DublinCore DublinCoreMetadata
        {
            get
            {
                return dublinCoreMetadata;
            }
            set
            {
                // If the new value is the same object, or one that Equals treats as equal, the
                // setter returns early: no events fire and no extra handler is attached.
                if (Equals(dublinCoreMetadata, value))
                {
                    return;
                }

                // Description and ItemName are read through the metadata object, so they are
                // announced as changed together with it, before the handler is attached.
                dublinCoreMetadata = value;
                RaisePropertyChanged(nameof(Description));
                RaisePropertyChanged(nameof(ItemName));
                // A null value is allowed. A handler is attached only to a non-null new object and
                // only while change tracking is enabled. Inner edits to that object then raise
                // both DublinCoreMetadata and DisplayLabel.
                if (DublinCoreMetadata is not null && !DisableChangeTracking)
                {
                    DublinCoreMetadata.PropertyChanged += (s, e) =>
                    {
                        OnPropertyChanged(nameof(DublinCoreMetadata));
                        OnPropertyChanged(nameof(DisplayLabel));
                    };
                }
                // These two are raised after the handler is attached, so a listener that reacts by
                // reading DisplayLabel already sees the new object's title.
                OnPropertyChanged(nameof(DublinCoreMetadata));
                OnPropertyChanged(nameof(DisplayLabel));
            }
        }

        /// <summary>
        /// Gets the display label, describing this item in a user interface.
        /// </summary>
        [NoDiff]
        public override string DisplayLabel
        {
            get
            {
                // Returns the Best value of the metadata Title. When the metadata object is null,
                // the label is the empty string, never null.
                if (DublinCoreMetadata is not null)
                {
                    return DublinCoreMetadata.Title.Best;
                }

                return string.Empty;
            }
        }

        /// <summary>
        /// Gets the Description of this item.
        /// </summary>
        [NoDiff]
        public MultilingualString Description
        {
            get
            {
                // Reads through DublinCoreMetadata without a null check, so this getter needs a
                // non-null metadata object. The value comes straight from the metadata's
                // Description property.
                return DublinCoreMetadata.Description;
            }
        }

        /// <summary>
        /// Gets the item name of this item.
        /// </summary>
        [NoDiff]
        public MultilingualString ItemName
        {
            get
            {
                // Draws on the same source as DisplayLabel but returns the whole Title
                // multilingual value rather than its Best string. Like Description, it needs a
                // non-null DublinCoreMetadata.
                return DublinCoreMetadata.Title;
            }
        }

        /// <summary>
        /// A textual abstract of the resource package
        /// </summary>
        public MultilingualString Abstract
        {
            get
            {
                // Always returns the object created at field initialization. The property itself
                // cannot be reassigned.
                return abstractText;
            }
        }

        /// <summary>
        /// The purpose of the resource package
        /// </summary>
        public MultilingualString Purpose
        {
            get
            {
                return purpose;
            }
        }

        /// <summary>
        /// Builds a new collection on every read, so callers may modify the result without
        /// affecting later reads. It lists scheme-level and container types. Single members such as
        /// Concept or Variable, which AddItem wraps into new schemes, are not among them.
        /// </summary>
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return new Collection<Guid>
                {
                    DdiItemType.ConceptScheme,
                    DdiItemType.OrganizationScheme,
                    DdiItemType.UniverseScheme,
                    DdiItemType.CategoryScheme,
                    DdiItemType.CodeList,
                    DdiItemType.QuestionScheme,
                    DdiItemType.MeasurementScheme,
                    DdiItemType.ControlConstructScheme,
                    DdiItemType.VariableScheme,
                    DdiItemType.DataCollection,
                    DdiItemType.ConceptualComponent,
                    DdiItemType.LogicalProduct,
                    DdiItemType.PhysicalDataProduct,
                    DdiItemType.PhysicalStructureScheme,
                    DdiItemType.RecordLayoutScheme,
                    DdiItemType.PhysicalInstance,
                    DdiItemType.PhysicalInstanceGroup,
                    DdiItemType.QualityStatementScheme,
                    DdiItemType.ConceptualVariableScheme,
                    DdiItemType.RepresentedVariableScheme,
                    DdiItemType.NCubeScheme,
                    DdiItemType.InterviewerInstructionScheme,
                    DdiItemType.InstrumentScheme,
                    DdiItemType.CodeListScheme,
                    DdiItemType.ProcessingEventScheme,
                    DdiItemType.ProcessingInstructionScheme,
                    DdiItemType.Archive,
                    DdiItemType.InformationClassification,
                };
            }
        }

        /// <summary>
        /// Gets the type of ResourcePackage (Questionnaire, Variables, etc)
        /// </summary>
        public CodeValue TypeOfResourcePackage
        {
            get
            {
                return TypeOfResourcePackageField;
            }
            set
            {
                // An equal value returns early, so no change event is raised and WatchProperty is
                // not called again for the same value.
                if (Equals(TypeOfResourcePackageField, value))
                {
                    return;
                }
                // The field is assigned before the event is raised, so handlers reading
                // TypeOfResourcePackage see the new value. WatchProperty then registers that new
                // value under this property's name.
                TypeOfResourcePackageField = value;
                RaisePropertyChanged(nameof(TypeOfResourcePackage));
                WatchProperty(TypeOfResourcePackage, nameof(TypeOfResourcePackage));
            }
        }

        #region Code Adjunct -- not from the DDI Model

        /// <summary>
        /// Sends the base class's AddChild entry point to AddItem, so both paths share the same
        /// type rules, wrapping and exceptions.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            AddItem(child);
        }

        /// <summary>
        /// Adds an item to the appropriate Scheme.  (For example, a Concept passed alone is added to a new ConceptScheme, while a ConceptScheme is added directly.)
        /// </summary>
        /// <param name="item">The item to add</param>
        public void AddItem(IVersionable item)
        {
            // A null item throws before its ItemType is read.
            if (item == null)
            {
                throw new ArgumentNullException(nameof(item));
            }

            // DdiInstance, StudyUnit and ResourcePackage items are each refused with an
            // InvalidOperationException whose message includes the item's type identifier. The
            // ResourcePackage check also stops a package from being added to itself.
            if (item.ItemType == DdiItemType.DdiInstance)
            {
                throw new InvalidOperationException("Cannot add " + item.ItemType + " to a ResourcePackage");
            }

            if (item.ItemType == DdiItemType.StudyUnit)
            {
                throw new InvalidOperationException("Cannot add " + item.ItemType + " to a ResourcePackage");
            }

            if (item.ItemType == DdiItemType.ResourcePackage)
            {
                throw new InvalidOperationException("Cannot add " + item.ItemType + " to a ResourcePackage");
            }

            #region OrganizationScheme

            // From here, each check either stores the item and returns or falls through to the
            // next one. Only one branch ever acts on a given call.
            if (item.ItemType == DdiItemType.OrganizationScheme)
            {
                // The as cast yields null when the object's class does not match the ItemType it
                // reports. Callers must therefore pass objects whose class fits their type for a
                // real object to be stored.
                OrganizationSchemes.Add(item as OrganizationScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.Organization)
            {
                // A single member gets a new wrapper scheme on every call, stamped with this
                // package's AgencyId. For example, adding two Organization objects one after
                // another yields two new OrganizationSchemes, each holding one organization, not
                // one scheme with both.
                var os = new OrganizationScheme { AgencyId = AgencyId };
                os.Organizations.Add(item as Organization);
                OrganizationSchemes.Add(os);
                return;
            }

            #endregion OrganizationScheme

            #region Concepts

            if (item.ItemType == DdiItemType.ConceptScheme)
            {
                ConceptSchemes.Add(item as ConceptScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.Concept)
            {
                // A single Concept follows the same pattern: one new ConceptScheme per call,
                // carrying the package's AgencyId.
                var cs = new ConceptScheme { AgencyId = AgencyId };
                cs.Concepts.Add(item as Concept);
                ConceptSchemes.Add(cs);
                return;
            }
            #endregion ConceptScheme

            #region Universes

            if (item.ItemType == DdiItemType.UniverseScheme)
            {
                UniverseSchemes.Add(item as UniverseScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.Universe)
            {
                // A single Universe is wrapped in its own new UniverseScheme, which is then added
                // to UniverseSchemes.
                var us = new UniverseScheme { AgencyId = AgencyId };
                us.Universes.Add(item as Universe);
                UniverseSchemes.Add(us);
                return;
            }

            #endregion Universes

            #region Instructions

            if (item.ItemType == DdiItemType.InterviewerInstructionScheme)
            {
                InterviewerInstructionSchemes.Add(item as InterviewerInstructionScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.Instruction)
            {
                // An item of type Instruction is cast to InterviewerInstruction and placed in a
                // new InterviewerInstructionScheme. The type name and the collection name differ,
                // so a search by type name would miss this branch.
                var via = new InterviewerInstructionScheme { AgencyId = AgencyId };
                via.InterviewerInstructions.Add(item as InterviewerInstruction);
                InterviewerInstructionSchemes.Add(via);
                return;
            }

            #endregion Instructions

            #region ControlConstructs

            if (item.ItemType == DdiItemType.ControlConstructScheme)
            {
                ControlConstructSchemes.Add(item as ControlConstructScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.ComputationItem ||
                item.ItemType == DdiItemType.IfThenElse ||
                item.ItemType == DdiItemType.Loop ||
                item.ItemType == DdiItemType.QuestionConstruct ||
                item.ItemType == DdiItemType.RepeatUntil ||
                item.ItemType == DdiItemType.RepeatWhile ||
                item.ItemType == DdiItemType.Sequence ||
                item.ItemType == DdiItemType.StatementItem)
            {
                // Eight construct types share this branch. They are added to ControlConstructs as
                // the IVersionable passed in, without a cast, so no type check narrows them here.
                var cc = new ControlConstructScheme { AgencyId = AgencyId };
                cc.ControlConstructs.Add(item);
                ControlConstructSchemes.Add(cc);
                return;
            }

            #endregion ControlConstructs

            #region Questions

            if (item.ItemType == DdiItemType.QuestionScheme)
            {
                QuestionSchemes.Add(item as QuestionScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.MeasurementScheme)
            {
                // MeasurementScheme is checked inside the questions group but stored in its own
                // MeasurementSchemes collection, not in QuestionSchemes.
                MeasurementSchemes.Add(item as MeasurementScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.QuestionItem)
            {
                // An item of type QuestionItem is cast to Question and wrapped in a new
                // QuestionScheme.
                var qs = new QuestionScheme { AgencyId = AgencyId };
                qs.Questions.Add(item as Question);
                QuestionSchemes.Add(qs);
                return;
            }

            #endregion Questions

            #region Categories

            if (item.ItemType == DdiItemType.CategoryScheme)
            {
                CategorySchemes.Add(item as CategoryScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.Category)
            {
                // A single Category gets a new one-category CategoryScheme, in line with the other
                // wrappers.
                var cs = new CategoryScheme { AgencyId = AgencyId };
                cs.Categories.Add(item as Category);
                CategorySchemes.Add(cs);
                return;
            }
            else if (item.ItemType == DdiItemType.CodeList)
            {
                // A CodeList is stored directly in CodeSchemes and is not wrapped. CodeListSchemes
                // is filled only by the CodeListScheme branch further down.
                CodeSchemes.Add(item as CodeList);
                return;
            }

            #endregion Categories

            #region Instruments

            if (item.ItemType == DdiItemType.Instrument)
            {
                // A single Instrument is handled here, well ahead of the InstrumentScheme branch
                // near the end. Both end up in InstrumentSchemes, this one through a new
                // one-instrument scheme.
                var @is = new InstrumentScheme { AgencyId = AgencyId };
                @is.Instruments.Add(item as Instrument);
                InstrumentSchemes.Add(@is);
                return;
            }

            #endregion Instruments

            #region ConceptualComponents

            if (item.ItemType == DdiItemType.ConceptualComponent)
            {
                // ConceptualComponent, DataCollection and LogicalProduct objects are stored as
                // they are, with no wrapper.
                ConceptualComponents.Add(item as ConceptualComponent);
                return;
            }

            #endregion ConceptualComponents

            #region DataCollections

            if (item.ItemType == DdiItemType.DataCollection)
            {
                DataCollections.Add(item as DataCollection);
                return;
            }

            #endregion DataCollections

            #region LogicalProducts

            if (item.ItemType == DdiItemType.LogicalProduct)
            {
                LogicalProducts.Add(item as LogicalProduct);
                return;
            }

            #endregion LogicalProducts

            #region Variables

            if (item.ItemType == DdiItemType.VariableScheme)
            {
                VariableSchemes.Add(item as VariableScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.Variable)
            {
                // A single Variable goes into the Variables list of a new VariableScheme.
                var vs = new VariableScheme { AgencyId = AgencyId };
                vs.Variables.Add(item as Variable);
                VariableSchemes.Add(vs);
                return;
            }

            #endregion Variables

            #region DataRelationships

            if (item.ItemType == DdiItemType.DataRelationship)
            {
                // A DataRelationship has no scheme collection on this class, so it is wrapped in a
                // new LogicalProduct that carries the package's AgencyId.
                var lp = new LogicalProduct { AgencyId = AgencyId };
                lp.DataRelationships.Add(item as DataRelationship);
                LogicalProducts.Add(lp);
                return;
            }

            #endregion DataRelationships

            #region LogicalRecords

            if (item.ItemType == DdiItemType.LogicalRecord)
            {
                // A LogicalRecord is wrapped twice: first in a new DataRelationship, which goes
                // into a new LogicalProduct, and both take this package's AgencyId. Adding three
                // records one by one therefore produces three LogicalProducts, each with one
                // DataRelationship holding one record.
                var lp = new LogicalProduct { AgencyId = AgencyId };
                var dr = new DataRelationship { AgencyId = AgencyId };
                dr.LogicalRecords.Add(item as LogicalRecord);
                lp.DataRelationships.Add(dr);
                LogicalProducts.Add(lp);
                return;
            }

            #endregion LogicalRecords

            #region RecordRelationships

            if (item.ItemType == DdiItemType.RecordRelationship)
            {
                // A RecordRelationship gets the same two-level wrapping as a LogicalRecord, but
                // goes into the relationship's RecordRelationships list.
                var lp = new LogicalProduct { AgencyId = AgencyId };
                var dr = new DataRelationship { AgencyId = AgencyId };
                dr.RecordRelationships.Add(item as RecordRelationship);
                lp.DataRelationships.Add(dr);
                LogicalProducts.Add(lp);
                return;
            }

            #endregion RecordRelationships

            #region Physical Instance

            if (item.ItemType == DdiItemType.PhysicalInstance)
            {
                PhysicalInstances.Add(item as PhysicalInstance);
                return;
            }

            #endregion Physical Instance

            #region Physical Instance Group

            if (item.ItemType == DdiItemType.PhysicalInstanceGroup)
            {
                PhysicalInstanceGroups.Add(item as PhysicalInstanceGroup);
                return;
            }

            #endregion Physical Instance Group

            #region Physical Data Product

            if (item.ItemType == DdiItemType.PhysicalDataProduct)
            {
                // The PhysicalDataProduct type is stored in PhysicalProducts, matching the mapping
                // ReplaceChild uses.
                PhysicalProducts.Add(item as PhysicalProduct);
                return;
            }

            #endregion Physical Instance

            #region Physical Structure Scheme

            if (item.ItemType == DdiItemType.PhysicalStructureScheme)
            {
                PhysicalStructureSchemes.Add(item as PhysicalStructureScheme);
                return;
            }

            #endregion Physical Structure Scheme

            #region Record Layout Scheme

            if (item.ItemType == DdiItemType.RecordLayoutScheme)
            {
                RecordLayoutSchemes.Add(item as RecordLayoutScheme);
                return;
            }
            else if (item.ItemType == DdiItemType.RecordLayout)
            {
                // A single RecordLayout is wrapped in a new RecordLayoutScheme.
                var rs = new RecordLayoutScheme { AgencyId = AgencyId };
                rs.RecordLayouts.Add(item as RecordLayout);
                RecordLayoutSchemes.Add(rs);
                return;
            }

            #endregion Record Layout Scheme

            #region PhysicalStructure

            if (item.ItemType == DdiItemType.PhysicalStructure)
            {
                // A single PhysicalStructure is wrapped in a new PhysicalStructureScheme, which
                // lands in PhysicalStructureSchemes alongside the schemes added directly above.
                var pp = new PhysicalStructureScheme { AgencyId = AgencyId };
                pp.PhysicalStructures.Add(item as PhysicalStructure);
                PhysicalStructureSchemes.Add(pp);
                return;
            }

            #endregion PhysicalStructures

            #region VariableGroups

            if (item.ItemType == DdiItemType.VariableGroup)
            {
                // A VariableGroup is wrapped in a new VariableScheme, in its VariableGroups list
                // rather than Variables, so it lands in the same VariableSchemes collection as
                // single variables.
                var vs = new VariableScheme { AgencyId = AgencyId };
                vs.VariableGroups.Add(item as VariableGroup);
                VariableSchemes.Add(vs);
                return;
            }

            #endregion VariableGroups

            #region QualityStatement

            if (item.ItemType == DdiItemType.QualityStatementScheme)
            {
                QualityStatementSchemes.Add(item as QualityStatementScheme);
                return;
            }

            #endregion QualityStatement

            #region ConceptualVariable

            if (item.ItemType == DdiItemType.ConceptualVariableScheme)
            {
                ConceptualVariableSchemes.Add(item as ConceptualVariableScheme);
                return;
            }

            #endregion ConceptualVariable

            #region RepresentedVariable

            if (item.ItemType == DdiItemType.RepresentedVariableScheme)
            {
                RepresentedVariableSchemes.Add(item as RepresentedVariableScheme);
                return;
            }

            #endregion RepresentedVariable

            #region GeographicLocation

            if (item.ItemType == DdiItemType.GeographicLocationScheme)
            {
                GeographicLocationSchemes.Add(item as GeographicLocationScheme);
                return;
            }

            #endregion GeographicLocationScheme

            #region Instrument

            if (item.ItemType == DdiItemType.InstrumentScheme)
            {
                InstrumentSchemes.Add(item as InstrumentScheme);
                return;
            }

            #endregion Instrument

            #region Code List

            if (item.ItemType == DdiItemType.CodeListScheme)
            {
                CodeListSchemes.Add(item as CodeListScheme);
                return;
            }

            #endregion Code List

            #region NCube

            if (item.ItemType == DdiItemType.NCubeScheme)
            {
                NCubeSchemes.Add(item as NCubeScheme);
                return;
            }

            #endregion NCube

            #region RepresentationSchemes

            if (item.ItemType == DdiItemType.ManagedRepresentationScheme)
            {
                ManagedRepresentationSchemes.Add(item as ManagedRepresentationScheme);
                return;
            }

            #endregion RepresentationSchemes

            #region Processing Events

            if (item.ItemType == DdiItemType.ProcessingEventScheme)
            {
                ProcessingEventSchemes.Add(item as ProcessingEventScheme);
                return;
            }

            #endregion Processing Events

            #region Processing Instructions

            if (item.ItemType == DdiItemType.ProcessingInstructionScheme)
            {
                ProcessingInstructionSchemes.Add(item as ProcessingInstructionScheme);
                return;
            }

            #endregion Processing Events

            #region ClassificationFamily

            if (item.ItemType == DdiItemType.ClassificationFamily)
            {
                ClassificationFamilies.Add(item as ClassificationFamily);
                return;
            }

            #endregion ClassificationFamily

            #region ClassificationFamily

            if (item.ItemType == DdiItemType.ClassificationCorrespondenceTable)
            {
                ClassificationCorrespondenceTables.Add(item as ClassificationCorrespondenceTable);
                return;
            }

            #endregion ClassificationFamily

            #region UnitType

            if (item.ItemType == DdiItemType.UnitTypeScheme)
            {
                UnitTypeSchemes.Add(item as UnitTypeScheme);
                return;
            }

            #endregion UnitType

            #region OtherMaterial

            if (item.ItemType == DdiItemType.OtherMaterialScheme)
            {
                OtherMaterialSchemes.Add(item as OtherMaterialScheme);
                return;
            }

            #endregion UnitType

            #region Archives

            if (item.ItemType == DdiItemType.Archive)
            {
                Archives.Add(item as Archive);
                return;
            }

            #endregion Archives

            #region InformationClassifications

            // This is the last branch. An item whose type matches none of the checks passes it,
            // and the method returns without storing the item or throwing, leaving the package
            // unchanged.
            if (item.ItemType == DdiItemType.InformationClassification)
            {
                InformationClassifications.Add(item as InformationClassification);
                return;
            }

            #endregion InformationClassifications
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            // A null identifier is rejected up front, before the base class or any collection is
            // searched.
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }

            // Unlike ReplaceChild, which stops at one collection for scheme types, removal runs
            // through the base, every item collection, each funding entry and the metadata, and
            // adds up every count. For example, base 0, helper 1, one funding entry 1 and metadata
            // 0 give 2.
            int removed = base.RemoveChild(child);

            // These are the same item collections that GetChildren merges. A collection left out
            // here would keep references to the removed identifier while still reporting them as
            // children.
            removed += RemoveChildHelper(
                child,
                ConceptSchemes,
                OrganizationSchemes,
                UniverseSchemes,
                CategorySchemes,
                CodeSchemes,
                QuestionSchemes,
                MeasurementSchemes,
                InterviewerInstructionSchemes,
                ControlConstructSchemes,
                VariableSchemes,
                DataCollections,
                ConceptualComponents,
                LogicalProducts,
                PhysicalProducts,
                PhysicalStructureSchemes,
                RecordLayoutSchemes,
                PhysicalInstances,
                PhysicalInstanceGroups,
                QualityStatementSchemes,
                ConceptualVariableSchemes,
                RepresentedVariableSchemes,
                GeographicLocationSchemes,
                InstrumentSchemes,
                CodeListSchemes,
                NCubeSchemes,
                ManagedRepresentationSchemes,
                ProcessingEventSchemes,
                ProcessingInstructionSchemes,
                ClassificationFamilies,
                ClassificationCorrespondenceTables,
                UnitTypeSchemes,
                OtherMaterialSchemes,
                Archives,
                InformationClassifications);

            // Each funding entry is asked to drop the reference too, because GetChildren reports
            // what those entries reference.
            foreach (var fi in FundingInformations)
            {
                removed += fi.RemoveChild(child);
            }

            // A null metadata object adds 0 rather than failing.
            removed += DublinCoreMetadata?.RemoveChild(child) ?? 0;

            return removed;
        }

        protected override void WatchProperties()
        {
            // With change tracking disabled, nothing is registered. The early return also skips
            // base.WatchProperties at the end, so the base class's own watches are not set up
            // either.
            if (DisableChangeTracking)
            {
                return;
            }

            // Registers the metadata, Abstract and Purpose objects present at the time of this
            // call under their property names.
            WatchProperty(DublinCoreMetadata, nameof(DublinCoreMetadata));
            WatchProperty(Abstract, nameof(Abstract));
            WatchProperty(Purpose, nameof(Purpose));

            // FundingInformations is the only collection handled with PropagateChildChanges rather
            // than WatchCollection.
            PropagateChildChanges(FundingInformations, nameof(FundingInformations));

            // Every item collection is watched under its own property name. Notes, a plain
            // Collection, is not registered here.
            WatchCollection(ConceptSchemes, nameof(ConceptSchemes));
            WatchCollection(OrganizationSchemes, nameof(OrganizationSchemes));
            WatchCollection(UniverseSchemes, nameof(UniverseSchemes));
            WatchCollection(CategorySchemes, nameof(CategorySchemes));
            WatchCollection(CodeSchemes, nameof(CodeSchemes));
            WatchCollection(QuestionSchemes, nameof(QuestionSchemes));
            WatchCollection(MeasurementSchemes, nameof(MeasurementSchemes));
            WatchCollection(InterviewerInstructionSchemes, nameof(InterviewerInstructionSchemes));
            WatchCollection(ControlConstructSchemes, nameof(ControlConstructSchemes));
            WatchCollection(VariableSchemes, nameof(VariableSchemes));
            WatchCollection(DataCollections, nameof(DataCollections));
            WatchCollection(ConceptualComponents, nameof(ConceptualComponents));
            WatchCollection(LogicalProducts, nameof(LogicalProducts));
            WatchCollection(PhysicalProducts, nameof(PhysicalProducts));
            WatchCollection(PhysicalStructureSchemes, nameof(PhysicalStructureSchemes));
            WatchCollection(RecordLayoutSchemes, nameof(RecordLayoutSchemes));
            WatchCollection(PhysicalInstances, nameof(PhysicalInstances));
            WatchCollection(PhysicalInstanceGroups, nameof(PhysicalInstanceGroups));
            WatchCollection(Archives, nameof(Archives));
            WatchCollection(QualityStatementSchemes, nameof(QualityStatementSchemes));
            WatchCollection(ConceptualVariableSchemes, nameof(ConceptualVariableSchemes));
            WatchCollection(RepresentedVariableSchemes, nameof(RepresentedVariableSchemes));
            WatchCollection(GeographicLocationSchemes, nameof(GeographicLocationSchemes));
            WatchCollection(InstrumentSchemes, nameof(InstrumentSchemes));
            WatchCollection(CodeListSchemes, nameof(CodeListSchemes));
            WatchCollection(NCubeSchemes, nameof(NCubeSchemes));
            WatchCollection(ManagedRepresentationSchemes, nameof(ManagedRepresentationSchemes));
            WatchCollection(ProcessingEventSchemes, nameof(ProcessingEventSchemes));
            WatchCollection(ProcessingInstructionSchemes, nameof(ProcessingInstructionSchemes));
            WatchCollection(ClassificationFamilies, nameof(ClassificationFamilies));
            WatchCollection(ClassificationCorrespondenceTables, nameof(ClassificationCorrespondenceTables));
            WatchCollection(UnitTypeSchemes, nameof(UnitTypeSchemes));
            WatchCollection(OtherMaterialSchemes, nameof(OtherMaterialSchemes));
            WatchCollection(InformationClassifications, nameof(InformationClassifications));
            // Description and ItemName are read from DublinCoreMetadata, so this step needs a
            // non-null metadata object when WatchProperties runs.
            WatchProperty(Label, nameof(Label));
            WatchProperty(Description, nameof(Description));
            WatchProperty(ItemName, nameof(ItemName));
            // The base class's watches are set up last, after all of this class's own
            // registrations.
            base.WatchProperties();
        }

        #endregion Code Adjunct -- not from the DDI Model

        /// <summary>
        /// Backing field for TypeOfResourcePackage. It holds its type's default value until the
        /// setter assigns one.
        /// </summary>
        private CodeValue TypeOfResourcePackageField;
    }
}
