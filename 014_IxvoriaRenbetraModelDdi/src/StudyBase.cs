/*
 * Defines an abstract base for versionable study-level items such as studies, question banks and
 * series. It holds descriptive text, Dublin Core metadata, coverage, a universe, a defining
 * concept and many collections of child versionable items. AddChild places an incoming child by
 * its ItemType. GetChildren, ReplaceChild, RemoveChild and AcceptForBaseProperties then walk the
 * same collections and single-valued properties to list, swap, detach or visit those children, and
 * the replace and remove methods return counts of affected references. When
 * VersionableBase.DisableChangeTracking is false, setters raise PropertyChanged, and
 * WatchProperties and the constructor hook the collections and nested objects so that edits are
 * reported back through this item.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections;
using System.ComponentModel;
using Ixvoria.Renbetra.Model.Ddi.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Represents a StudyUnit (such as Study, QuestionBank, Survey, ClassificationSeries, or ControlledVocabulary)
    /// </summary>
    public abstract class StudyBase : VersionableBase, IDublinCoreDescribable, IHasCoverage
    {
        /// <summary>
        /// The getter always returns the same list instance from EmbargosField and has no setter.
        /// Handlers attached in WatchProperties therefore stay on the list that callers edit. Each
        /// embargo's Agency and EnforcementAgency are treated as children by GetChildren,
        /// ReplaceChild, RemoveChild and the visitor.
        /// </summary>
        [Display(GroupName = "Misc", Order = 1000)]
        public ObservableCollection<Embargo> Embargos { get { return EmbargosField; } }

        [Display(GroupName = "Basic:Data", Order = 50)]
        public ObservableCollection<PhysicalInstance> PhysicalInstances { get { return PhysicalInstancesField; } }

        [Display(GroupName = "Basic:Data", Order = 50)]
        public ObservableCollection<PhysicalInstanceGroup> PhysicalInstanceGroups { get { return PhysicalInstanceGroupsField; } }

        [Display(GroupName = "Misc", Order = 510)]
        public ObservableCollection<Archive> Archives { get { return ArchivesField; } }

        /// <summary>
        /// Maps a physical instance's IdentifierTriple to a string. When ReplaceChild swaps a
        /// PhysicalInstance, the entry is re-keyed to the new CompositeId so the string follows the
        /// new identifier.
        /// </summary>
        [UIHint("hidden")]
        public Dictionary<IdentifierTriple, string> PhysicalInstanceTypes { get { return PhysicalInstanceTypesField; } }
        
        #region Properties
        /// <summary>
        /// Gets or sets the task of the item, such as 'Edit', 'Delete', etc.
        /// </summary>
        private CodeValue _TypeOfItem;
        /// <summary>
        /// The setter below re-watches the new value, so edits inside the assigned CodeValue are
        /// reported under the name TypeOfItem.
        /// </summary>
        [Display(GroupName="Basic", Order=4)]
        public CodeValue TypeOfItem
        {
            get { return _TypeOfItem; }
            set
            {
                // object.Equals treats two nulls as equal and otherwise defers to the value's
                // Equals. Assigning an equal value raises nothing and attaches no second watch.
                if (object.Equals(_TypeOfItem, value)) return; 
                _TypeOfItem = value;
                RaisePropertyChanged("TypeOfItem");
                // Runs after the field is assigned, so the watch is attached to the new value
                // rather than the replaced one.
                WatchProperty(this._TypeOfItem, "TypeOfItem");
            }
        }

        /// <summary>
        /// Gets the text of the item abstract
        /// </summary>
        [Display(Name="Abstract", GroupName="Basic", Order=2)]
        public MultilingualString StudyAbstract { get; } = new MultilingualString() { SupportsFormatting = true };

        /// <summary>
        /// Gets the purpose of the item.
        /// </summary>
        [Display(GroupName="Basic", Order=3)]
        public MultilingualString Purpose { get; } = new MultilingualString() { SupportsFormatting = true };

        /// <summary>
        /// Gets the analysis units.
        /// </summary>
        [Display(GroupName="Basic:Data", Order=60)]
        public ObservableCollection<CodeValue> AnalysisUnits { get { return analysisUnitsField; } }

        /// <summary>
        /// Gets the analysis units covered.
        /// </summary>
        [Display(GroupName="Basic:Data", Order=61)]
        public MultilingualString AnalysisUnitsCovered { get { return AnalysisUnitsCoveredField; } }

        /// <summary>
        /// Gets the kinds of data.
        /// </summary>
        [Display(GroupName="Basic:Data", Order=62)]
        public ObservableCollection<CodeValue> KindsOfData { get { return KindsOfDataField; } }

        /// <summary>
        /// Gets the general data format.
        /// </summary>
        [Display(GroupName = "Basic:Data", Order = 62)]
        public ObservableCollection<CodeValue> GeneralDataFormat { get { return GeneralDataFormatField; } }

        /// <summary>
        /// Gets or sets the Dublin core metadata.
        /// </summary>
        [Display(GroupName = "Basic", Order = 1)]
        public DublinCore DublinCoreMetadata
        {
            // Returns dublinCoreField directly. That field is initialised with a new DublinCore,
            // so it is non-null unless a caller assigns null.
            get { return dublinCoreField; }
            set
            {
                // Skips the notifications when the same or an equal DublinCore is assigned again.
                if (object.Equals(dublinCoreField, value))
                    return;
                dublinCoreField = value;
                // DisplayLabel, Description and ItemName are all read from dublinCoreField.
                // Replacing the object changes them too, so each is announced alongside
                // DublinCoreMetadata itself.
                RaisePropertyChanged("DisplayLabel");
                RaisePropertyChanged("Description");
                RaisePropertyChanged("ItemName");
                RaisePropertyChanged("DublinCoreMetadata");
            }
        }
        
        /// <summary>
        /// Has no backing field and is computed from DublinCoreMetadata.Title.Best on every read.
        /// It returns an empty string only when DublinCoreMetadata is null.
        /// </summary>
        [NoDiff]
        public override string DisplayLabel
        {
            get
            {
                if (this.DublinCoreMetadata != null)
                {
                    return DublinCoreMetadata.Title.Best;
                }
                else { return string.Empty; }
            }
        }

        /// <summary>
        /// Returns the private label string, which is a separate object from the Dublin Core title
        /// that feeds DisplayLabel and ItemName.
        /// </summary>
        [NoDiff]
        [UIHint("hidden")]
        public MultilingualString Label { get { return label; } }

        /// <summary>
        /// Forwards to DublinCoreMetadata.Description with no null check, so reading it requires
        /// DublinCoreMetadata to be set.
        /// </summary>
        [NoDiff]
        [UIHint("hidden")]
        public MultilingualString Description { get { return DublinCoreMetadata.Description; } }

        /// <summary>
        /// Returns the same MultilingualString object as DublinCoreMetadata.Title, so edits made
        /// through ItemName change the title and therefore DisplayLabel.
        /// </summary>
        [NoDiff]
        [UIHint("hidden")]
        public MultilingualString ItemName { get { return DublinCoreMetadata.Title; } }

        /// <summary>
        /// After the constructor has run, this property is never null, because the setter replaces
        /// a null value with an empty SeriesStatement.
        /// </summary>
        [Display(GroupName="Studies", Order=500)]
        public SeriesStatement SeriesStatement
        {
            get { return seriesStatementField; }
            set
            {
                if (object.Equals(seriesStatementField, value)) return;
                // A non-null value is stored as given. Null takes the else branch and becomes a
                // fresh SeriesStatement.
                if (value != null)
                {
                    seriesStatementField = value;
                    RaisePropertyChanged("SeriesStatement");
                }
                else
                {
                    // For example, assigning null when a populated statement is present replaces
                    // it with an empty one, and PropertyChanged is still raised.
                    seriesStatementField = new SeriesStatement();
                    RaisePropertyChanged("SeriesStatement");
                }
                // Watches the value now held by the property, which after a null assignment is the
                // newly created empty statement.
                WatchProperty(this.SeriesStatement, "SeriesStatement");
            }
        }

        /// <summary>
        /// Read-only list created once at construction. ReplaceChild, RemoveChild and GetChildren
        /// go through each entry's own methods rather than treating entries as children directly.
        /// </summary>
        [Display(GroupName="Authorization Sources", Order=400)]
        public ObservableCollection<AuthorizationSource> AuthorizationSources { get; } = new ObservableCollection<AuthorizationSource>();

        /// <summary>
        /// Each FundingInformation contributes its own children to GetChildren and its funders to
        /// the visitor, but it is not itself listed as a child.
        /// </summary>
        [Display(GroupName="Funding", Order=300)]
        public ObservableCollection<FundingInformation> FundingSources { get { return fundingSourcesField; } }

        /// <summary>
        /// This setter raises PropertyChanged only and attaches no watch itself. The other methods
        /// null-check Coverage because it may be assigned null.
        /// </summary>
        [Display(GroupName="Coverage", Order=450)]
        public Coverage Coverage
        {
            // coverageField starts as a new Coverage, so Coverage is non-null until a caller
            // assigns null.
            get { return coverageField; }
            set
            {
                if (object.Equals(coverageField, value)) return;
                coverageField = value;
                RaisePropertyChanged("Coverage");
            }
        }

        /// <summary>
        /// Single-valued: AddChild overwrites it, RemoveChild sets it to null when the identifier
        /// matches, and ReplaceChild swaps it through TryReplaceChild.
        /// </summary>
        [Display(Name="Universe", GroupName="Basic", Order=5)]
        public Universe StudyUniverse
        {
            get { return studyUniverseField; }
            set
            {
                if (object.Equals(studyUniverseField, value)) return;
                studyUniverseField = value;
                RaisePropertyChanged("StudyUniverse");
            }
        }

        /// <summary>
        /// Single-valued like StudyUniverse. A Concept passed to AddChild replaces any concept
        /// already held.
        /// </summary>
        [Display(Name="Defining Concept", GroupName="Basic", Order=6)]
        public Concept DefiningConcept
        {
            get { return definingConceptField; }
            set
            {
                if (object.Equals(definingConceptField, value)) return;
                definingConceptField = value;
                RaisePropertyChanged("DefiningConcept");
            }
        }

        /// <summary>
        /// Filled by AddChild and edited by ReplaceChild and RemoveChild. Every member is also
        /// returned by GetChildren and visited by AcceptForBaseProperties.
        /// </summary>
        [Display(GroupName="Misc", Order=500)]
        public ObservableCollection<ResourcePackage> ResourcePackages { get { return ResourcePackagesField; } }

        [Display(GroupName="Misc", Order=500)]
        public ObservableCollection<QualityStatement> QualityStatements { get { return QualityStatementsField; } }

        [Display(GroupName="Misc", Order=500)]
        public ObservableCollection<ClassificationFamily> ClassificationFamilies { get; } = new ObservableCollection<ClassificationFamily>();

        /// <summary>
        /// AddChild appends InformationClassification children here. GetChildren lists them and
        /// RemoveChild includes this list in its helper call.
        /// </summary>
        [Display(GroupName="Misc", Order=500)]
        public ObservableCollection<InformationClassification> InformationClassifications { get { return InformationClassificationsField; } }

        /// <summary>
        /// Like TypeOfItem, this setter re-watches the newly assigned CodeValue under its property
        /// name.
        /// </summary>
        public CodeValue InformationClassificationType
        {
            get { return informationClassificationTypeField; }
            set
            {
                if (object.Equals(informationClassificationTypeField, value)) return;
                informationClassificationTypeField = value;
                RaisePropertyChanged("InformationClassificationType");
                WatchProperty(this.InformationClassificationType, "InformationClassificationType");
            }
        }

        /// <summary>
        /// Same pattern as InformationClassificationType: skip on equal, assign, notify, then watch
        /// the new value.
        /// </summary>
        public CodeValue LevelOfInformationClassification
        {
            get { return levelOfInformationClassificationField; }
            set
            {
                if (object.Equals(levelOfInformationClassificationField, value)) return;
                levelOfInformationClassificationField = value;
                RaisePropertyChanged("LevelOfInformationClassification");
                WatchProperty(this.LevelOfInformationClassification, "LevelOfInformationClassification");
            }
        }

        /// <summary>
        /// Returns the conceptualComponents field, which ReplaceChild also uses directly rather
        /// than going through this property.
        /// </summary>
        [Display(GroupName="Misc", Order=500)]
        public ObservableCollection<ConceptualComponent> ConceptualComponents { get { return conceptualComponents; } }

        [Display(GroupName="Basic:Data Collection", Order=200)]
        public ObservableCollection<DataCollection> DataCollections { get { return dataCollections; } }

        [Display(GroupName="Misc", Order=500)]
        public ObservableCollection<LogicalProduct> LogicalProducts { get { return logicalProducts; } }

        [Display(GroupName="Misc", Order=500)]
        public ObservableCollection<PhysicalProduct> PhysicalProducts { get { return PhysicalProductsField; } }

        #endregion

        /// <summary>
        /// Field initialisers have already run by the time this body executes, so every collection
        /// and dublinCoreField exists here.
        /// </summary>
        public StudyBase()
        {
            // Stamps the version date in UTC at construction time.
            VersionDate = DateTime.UtcNow;
            // Goes through the property setter, so it raises PropertyChanged and watches the new
            // statement during construction.
            SeriesStatement = new SeriesStatement();
            // The DisplayLabel handler is attached only when change tracking is enabled. It is
            // bound to the DublinCore instance that exists now, not to any that is assigned later.
            if (VersionableBase.DisableChangeTracking == false)
            {
                // Any property change on the Dublin Core object, such as a title edit, is
                // re-raised as a DisplayLabel change on this item.
                DublinCoreMetadata.PropertyChanged += (sender, e) => OnPropertyChanged("DisplayLabel");
            }
            // Register a hack to correctly track DisplayLabel
            RegisterPropertyChangeHack();
        }

        /// <summary>
        /// Attaches another DisplayLabel handler to the current DublinCoreMetadata, under the same
        /// tracking condition as the constructor.
        /// </summary>
        private void RegisterPropertyChangeHack()
        {
            if (VersionableBase.DisableChangeTracking == false)
            {
                DublinCoreMetadata.PropertyChanged += (sender, e) => OnPropertyChanged("DisplayLabel");
            }
        }

        /// <summary>
        /// Routes a child into a collection or property chosen by comparing its ItemType to known
        /// DdiItemType identifiers. Collection types are appended without any duplicate check.
        /// Universe and Concept overwrite the single-valued property. An ItemType that matches none
        /// of the branches is ignored, and null throws ArgumentNullException.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            if ((child.ItemType == DdiItemType.ResourcePackage))
            {
                // The cast uses as, so if the runtime type is not ResourcePackage a null entry is
                // appended. The same applies to every branch below.
                this.ResourcePackages.Add((child as ResourcePackage));
                return;
            }
            if ((child.ItemType == DdiItemType.PhysicalInstance))
            {
                this.PhysicalInstances.Add((child as PhysicalInstance));
                return;
            }
            if ((child.ItemType == DdiItemType.PhysicalInstanceGroup))
            {
                // This branch has no return, but the later comparisons cannot match the same
                // ItemType, so the method still ends after this one add.
                this.PhysicalInstanceGroups.Add(child as PhysicalInstanceGroup);
            }
            if ((child.ItemType == DdiItemType.QualityStatement))
            {
                this.QualityStatements.Add((child as QualityStatement));
                return;
            }
            if ((child.ItemType == DdiItemType.ClassificationFamily))
            {
                this.ClassificationFamilies.Add((child as ClassificationFamily));
                return;
            }
            if ((child.ItemType == DdiItemType.Archive))
            {
                this.Archives.Add((child as Archive));
                return;
            }
            if ((child.ItemType == DdiItemType.ConceptualComponent))
            {
                this.ConceptualComponents.Add((child as ConceptualComponent));
                return;
            }
            if ((child.ItemType == DdiItemType.DataCollection))
            {
                this.DataCollections.Add((child as DataCollection));
                return;
            }
            if ((child.ItemType == DdiItemType.LogicalProduct))
            {
                this.LogicalProducts.Add((child as LogicalProduct));
                return;
            }
            if ((child.ItemType == DdiItemType.PhysicalDataProduct))
            {
                this.PhysicalProducts.Add((child as PhysicalProduct));
                return;
            }
            if ((child.ItemType == DdiItemType.Universe))
            {
                // Assigning through the property raises PropertyChanged. Adding a second Universe
                // replaces the first.
                this.StudyUniverse = (child as Universe);
            }
            if ((child.ItemType == DdiItemType.Concept))
            {
                this.DefiningConcept = (child as Concept);
            }
            if ((child.ItemType == DdiItemType.InformationClassification))
            {
                // The last branch, so an InformationClassification is appended after every earlier
                // comparison has failed.
                this.InformationClassifications.Add((child as InformationClassification));
            }
        }

        /// <summary>
        /// Gets a list of IDs of child types that this versionable expects, in priority order.
        /// </summary>
        /// <value>The child types accpeted.</value>
        public override System.Collections.ObjectModel.Collection<Guid> ChildTypesAccepted
        {
            // Builds a new collection on every read, so callers can change the result without
            // affecting this item.
            get
            {
                System.Collections.ObjectModel.Collection<Guid> toReturn = new System.Collections.ObjectModel.Collection<Guid>();
                toReturn.Add(DdiItemType.PhysicalInstance);
                toReturn.Add(DdiItemType.PhysicalInstanceGroup);
                toReturn.Add(DdiItemType.ResourcePackage);
                toReturn.Add(DdiItemType.QualityStatement);
                toReturn.Add(DdiItemType.Archive);
                toReturn.Add(DdiItemType.ConceptualComponent);
                toReturn.Add(DdiItemType.DataCollection);
                toReturn.Add(DdiItemType.LogicalProduct);
                toReturn.Add(DdiItemType.PhysicalDataProduct);
                toReturn.Add(DdiItemType.Universe);
                toReturn.Add(DdiItemType.InformationClassification);
                return toReturn;
            }
        }

        /// <summary>
        /// Starts from the base class result and then appends children in a fixed order: packages,
        /// physical instances and groups, embargo agencies, data collections, conceptual
        /// components, funding and authorization children, universe, concept, products, quality
        /// statements, classification families, archives, information classifications, Dublin Core
        /// children, and finally coverage.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection toReturn = base.GetChildren();
            foreach (ResourcePackage node in this.ResourcePackages)
            {
                toReturn.Add(node);
            }
            foreach (PhysicalInstance physInst in this.PhysicalInstances)
            {
                toReturn.Add(physInst);
            }

            foreach (PhysicalInstanceGroup physInstGroup in this.PhysicalInstanceGroups)
            {
                toReturn.Add(physInstGroup);
            }

            // Embargos are not children themselves. Only their non-null Agency and
            // EnforcementAgency references are added.
            foreach (var item in Embargos)
            {
                if (item.Agency != null)
                {
                    toReturn.Add(item.Agency);
                }
                if (item.EnforcementAgency != null)
                {
                    toReturn.Add(item.EnforcementAgency);
                }
            }

            foreach (var item in DataCollections)
            {
                toReturn.Add(item);
            }
            foreach (ConceptualComponent item in this.ConceptualComponents)
            {
                toReturn.Add(item);
            }

            foreach (FundingInformation item in FundingSources)
            {
                // Merge adds the funding entry's own children instead of the entry, because
                // FundingInformation is not added as a child here.
                toReturn.Merge(item.GetChildren());
            }

            foreach (var item in AuthorizationSources)
            {
                toReturn.Merge(item.GetChildren());
            }

            // Single-valued children are added only when set, so an unset universe or concept adds
            // nothing.
            if (this.StudyUniverse != null)
            {
                toReturn.Add(this.StudyUniverse);
            }
            if (this.DefiningConcept != null)
            {
                toReturn.Add(this.DefiningConcept);
            }
            foreach (var item in LogicalProducts)
            {
                toReturn.Add(item);
            }
            foreach (var item in PhysicalProducts)
            {
                toReturn.Add(item);
            }
            foreach (var item in QualityStatements)
            {
                toReturn.Add(item);
            }
            foreach (var item in ClassificationFamilies)
            {
                toReturn.Add(item);
            }
            foreach (var item in Archives)
            {
                toReturn.Add(item);
            }
            foreach (var item in InformationClassifications)
            {
                toReturn.Add(item);
            }
            // Passes this item as the owner to the Dublin Core's GetChildren and adds each result.
            // The call requires DublinCoreMetadata to be non-null.
            foreach (var item in DublinCoreMetadata.GetChildren(this))
            {
                toReturn.Add(item);
            }
            // Coverage may be null, in which case it contributes nothing.
            if (Coverage != null)
            {
                toReturn.Merge(Coverage.GetChildren());
            }

            return toReturn;
        }

        /// <summary>
        /// Replaces references to toReplace with child and returns the number of references
        /// changed. The base count is computed first. Several branches then return only their own
        /// collection's count, while the Organization/Individual path and the fall-through path add
        /// their counts to the base count.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            // This base result is part of the return value only on paths that add to toReturn
            // rather than returning a collection count directly.
            int toReturn = base.ReplaceChild(toReplace, child);
            if ((child.ItemType == DdiItemType.ResourcePackage))
            {
                return ResourcePackages.ReplaceChild<ResourcePackage>(toReplace, child);
            }
            if ((child.ItemType == DdiItemType.DataCollection))
            {
                return DataCollections.ReplaceChild<DataCollection>(toReplace, child);
            }
            if ((child.ItemType == DdiItemType.ConceptualComponent))
            {
                return this.conceptualComponents.ReplaceChild<ConceptualComponent>(toReplace, child);
            }
            // People and organizations can appear in several nested places, so every one is
            // searched and the counts are summed. For example, a funder found in one funding
            // source and in the Dublin Core metadata, with a base count of 0, gives 2.
            if (child.ItemType == DdiItemType.Organization || child.ItemType == DdiItemType.Individual)
            {
                foreach (var item in FundingSources)
                {
                    toReturn += item.ReplaceChild(toReplace, child);
                }

                foreach (var item in AuthorizationSources)
                {
                    toReturn += item.ReplaceChild(toReplace, child);
                }

                toReturn += this.DublinCoreMetadata.ReplaceChild(toReplace, child);

                // Embargo agencies are searched only for organizations. An Individual is never
                // substituted into Agency or EnforcementAgency.
                if (child.ItemType == DdiItemType.Organization)
                {
                    foreach (var item in this.Embargos)
                    {
                        // The getter and setter lambdas capture the current embargo, so
                        // TryReplaceChild can read and write that embargo's Agency. Each call adds
                        // its own count.
                        toReturn += TryReplaceChild(() => item.Agency, x => item.Agency = x, toReplace, child);
                        toReturn += TryReplaceChild(() => item.EnforcementAgency, x => item.EnforcementAgency = x, toReplace, child);
                    }

                }
                return toReturn;
            }

            if ((child.ItemType == DdiItemType.Universe))
            {
                // Universe and Concept are single-valued, so the count comes from one
                // TryReplaceChild call on the property.
                return TryReplaceChild(() => this.StudyUniverse, (x) => this.StudyUniverse = x, toReplace, child);
            }
            if ((child.ItemType == DdiItemType.Concept))
            {
                return TryReplaceChild(() => this.DefiningConcept, (x) => this.DefiningConcept = x, toReplace, child);
            }
            if ((child.ItemType == DdiItemType.LogicalProduct))
            {
                return this.LogicalProducts.ReplaceChild<LogicalProduct>(toReplace, child);
            }
            if ((child.ItemType == DdiItemType.PhysicalDataProduct))
            {
                return this.PhysicalProducts.ReplaceChild<PhysicalProduct>(toReplace, child);
            }
            if ((child.ItemType == DdiItemType.QualityStatement))
            {
                return this.QualityStatements.ReplaceChild<QualityStatement>(toReplace, child);
            }
            if ((child.ItemType == DdiItemType.ClassificationFamily))
            {
                return this.ClassificationFamilies.ReplaceChild<ClassificationFamily>(toReplace, child);
            }
            if ((child.ItemType == DdiItemType.ResourcePackage))
            {
                toReturn += this.ResourcePackages.ReplaceChild<ResourcePackage>(toReplace, child);
            }
            if ((child.ItemType == DdiItemType.PhysicalInstance))
            {
                toReturn += this.PhysicalInstances.ReplaceChild<PhysicalInstance>(toReplace, child);
                // Keeps the PhysicalInstanceTypes entry attached to the instance after its
                // identifier changes. A missing key is left alone, as the method name states.
                this.PhysicalInstanceTypes.RenameKeyIfExists(toReplace, child.CompositeId);
            }
            if ((child.ItemType == DdiItemType.PhysicalInstanceGroup))
            {
                toReturn += this.PhysicalInstanceGroups.ReplaceChild(toReplace, child);
            }
            // Archive and InformationClassification are linked by else if: an Archive adds to
            // toReturn and continues, while an InformationClassification returns its own count
            // immediately.
            if ((child.ItemType == DdiItemType.Archive))
            {
                toReturn += this.Archives.ReplaceChild(toReplace, child);
            }
            else if ((child.ItemType == DdiItemType.InformationClassification))
            {
                return this.InformationClassifications.ReplaceChild(toReplace, child);
            }
            // Reached only by types that did not return earlier, including any type not named
            // above. Coverage then gets the chance to replace matching references.
            if (this.Coverage != null)
            {
                toReturn += this.Coverage.ReplaceChild(toReplace, child);
            }
            return toReturn;
        }

        /// <summary>
        /// Detaches every reference whose identifier equals child and returns how many were
        /// removed. Collections are handled by RemoveChildHelper, nested owners by their own
        /// RemoveChild, and single references by setting them to null. Null throws
        /// ArgumentNullException.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The base class count is the starting value, and every later removal adds to it.
            int toReturn = base.RemoveChild(child);

            // Remove children from any relevant collections.
            toReturn += RemoveChildHelper(child, new IList[] { ResourcePackages, DataCollections, QualityStatements, ClassificationFamilies, LogicalProducts, PhysicalProducts, ConceptualComponents, PhysicalInstances, PhysicalInstanceGroups, Archives, InformationClassifications });

            // Funding and authorization entries remove matching references inside themselves. Each
            // returns a count that is added here.
            foreach (var item in FundingSources)
            {
                toReturn += item.RemoveChild(child);
            }
            foreach (var item in AuthorizationSources)
            {
                toReturn += item.RemoveChild(child);
            }
            // Matching embargo agencies are cleared to null rather than removing the embargo. Each
            // cleared reference adds one, so an embargo whose two agencies both match adds 2.
            foreach (var item in Embargos)
            {
                if (item.Agency != null && item.Agency.CompositeId == child)
                {
                    item.Agency = null;
                    toReturn++;
                }
                if (item.EnforcementAgency != null && item.EnforcementAgency.CompositeId == child)
                {
                    item.EnforcementAgency = null;
                    toReturn++;
                }
            }

            // Assigning null goes through the setter, so listeners receive a StudyUniverse change
            // notification.
            if (StudyUniverse != null && StudyUniverse.CompositeId == child)
            {
                StudyUniverse = null;
                toReturn++;
            }
            if (DefiningConcept != null && DefiningConcept.CompositeId == child)
            {
                DefiningConcept = null;
                toReturn++;
            }

            // Runs unconditionally, so DublinCoreMetadata must be non-null here, unlike Coverage
            // on the next line.
            toReturn += DublinCoreMetadata.RemoveChild(child);
            if (Coverage != null)
            {
                toReturn += Coverage.RemoveChild(child);
            }
            return toReturn;
        }

        /// <summary>
        /// Protected helper for derived classes to call from their own visitor entry point. It does
        /// nothing unless IsPopulated is true, and it then sends the visitor to each child in a
        /// fixed order.
        /// </summary>
        protected void AcceptForBaseProperties(IVersionableVisitor visitor)
        {
            if (IsPopulated)
            {
                foreach (PhysicalInstance physInst in PhysicalInstances)
                {
                    physInst.Accept(visitor);
                }

                foreach (var physInstGroup in PhysicalInstanceGroups)
                {
                    physInstGroup.Accept(visitor);
                }

                foreach (ResourcePackage node in ResourcePackages)
                {
                    node.Accept(visitor);
                }

                foreach (DataCollection collection in DataCollections)
                {
                    collection.Accept(visitor);
                }

                foreach (var item in ConceptualComponents)
                {
                    item.Accept(visitor);
                }
                // Null funding entries and null funders are skipped. Only the funders are visited,
                // not the FundingInformation itself.
                foreach (var item in FundingSources)
                {
                    if (item != null)
                    {
                        foreach (var funder in item.Funders)
                        {
                            if (funder != null) funder.Accept(visitor);
                        }
                    }
                }

                foreach (var item in AuthorizationSources)
                {
                    // The typed foreach variable casts each authorizing agency to Organization
                    // before visiting it.
                    foreach (Organization agency in item.AuthorizingAgencies)
                    {
                        agency.Accept(visitor);
                    }
                }

                if (StudyUniverse != null)
                {
                    StudyUniverse.Accept(visitor);
                }
                if (DefiningConcept != null)
                {
                    DefiningConcept.Accept(visitor);
                }
                foreach (var item in LogicalProducts)
                {
                    item.Accept(visitor);
                }
                foreach (var item in PhysicalProducts)
                {
                    item.Accept(visitor);
                }
                foreach (var item in QualityStatements)
                {
                    item.Accept(visitor);
                }
                foreach (var item in ClassificationFamilies)
                {
                    item.Accept(visitor);
                }
                // Visits embargo agencies in the same way GetChildren lists them, skipping null
                // references.
                foreach (var item in Embargos)
                {
                    if (item.Agency != null)
                    {
                        item.Agency.Accept(visitor);
                    }
                    if (item.EnforcementAgency != null)
                    {
                        item.EnforcementAgency.Accept(visitor);
                    }
                }
                foreach (var item in Archives)
                {
                    item.Accept(visitor);
                }
            }
        }

        /// <summary>
        /// Hooks change propagation for every collection and nested object. When
        /// DisableChangeTracking is true it returns at once, and the base implementation is not
        /// called either.
        /// </summary>
        protected override void WatchProperties()
        {
            if (VersionableBase.DisableChangeTracking) return;
            
            PropagateChildChanges(this.Embargos, "Embargos");

            // Watch for changes on the collections, and update as needed.
            this.WatchCollection(this.PhysicalInstances, "PhysicalInstances");
            this.WatchCollection(this.PhysicalInstanceGroups, "PhysicalInstanceGroups");
            this.WatchCollection(this.Archives, "Archives");
            // AnalysisUnitsCovered is a single MultilingualString, so it is watched as a property.
            // The CodeValue lists that follow use PropagateChildChanges instead.
            this.WatchProperty(this.AnalysisUnitsCovered, "AnalysisUnitsCovered");
            PropagateChildChanges(this.GeneralDataFormat, "GeneralDataFormat");
            PropagateChildChanges(this.KindsOfData, "KindsOfData");
            PropagateChildChanges(this.AnalysisUnits, "AnalysisUnits");
            // This watches whichever DublinCore instance is current when the method runs.
            this.WatchProperty(this.DublinCoreMetadata, "DublinCoreMetadata");
            this.WatchProperty(this.StudyAbstract, "StudyAbstract");
            this.WatchProperty(this.Purpose, "Purpose");
            this.WatchProperty(this.SeriesStatement, "SeriesStatement");
            PropagateChildChanges(this.FundingSources, "FundingSources");
            PropagateChildChanges(this.AuthorizationSources, "AuthorizationSources");

            // Watch for changes to properties
            this.WatchProperty(this.Coverage, "Coverage");

            // Watch collections for changes.
            this.WatchCollection(this.ResourcePackages, "ResourcePackages");
            this.WatchCollection(this.QualityStatements, "QualityStatements");
            this.WatchCollection(this.ClassificationFamilies, "ClassificationFamilies");
            this.WatchCollection(this.ConceptualComponents, "ConceptualComponents");
            this.WatchCollection(this.DataCollections, "DataCollections");
            this.WatchCollection(this.LogicalProducts, "LogicalProducts");
            this.WatchCollection(this.PhysicalProducts, "PhysicalProducts");
            this.WatchCollection(this.InformationClassifications, "InformationClassifications");
            // Label, Description and ItemName are watched under their own names. Description and
            // ItemName are the same objects held inside the current DublinCoreMetadata.
            this.WatchProperty(this.Label, "Label");
            this.WatchProperty(this.Description, "Description");
            this.WatchProperty(this.ItemName, "ItemName");

            // Call base implementation.
            base.WatchProperties();
        }

        #region Private Fields
        
        /// <summary>
        /// The list fields are created at initialisation, so the getters and WatchProperties never
        /// meet a null collection.
        /// </summary>
        private ObservableCollection<Embargo> EmbargosField = new ObservableCollection<Embargo>();
        
        private ObservableCollection<PhysicalInstance> PhysicalInstancesField = new ObservableCollection<PhysicalInstance>();

        private ObservableCollection<PhysicalInstanceGroup> PhysicalInstanceGroupsField = new ObservableCollection<PhysicalInstanceGroup>();
        
        private ObservableCollection<Archive> ArchivesField = new ObservableCollection<Archive>();

        /// <summary>
        /// Its contents are updated only through the PhysicalInstanceTypes property, and
        /// ReplaceChild re-keys entries when a physical instance is replaced.
        /// </summary>
        private Dictionary<IdentifierTriple, string> PhysicalInstanceTypesField = new Dictionary<IdentifierTriple, string>();

        /// <summary>
        /// Null until the constructor assigns it through the SeriesStatement setter.
        /// </summary>
        private SeriesStatement seriesStatementField;

        private Universe studyUniverseField;

        private Concept definingConceptField;
        
        private ObservableCollection<FundingInformation> fundingSourcesField = new ObservableCollection<FundingInformation>();
        
        /// <summary>
        /// Starts with an empty Coverage, but the public setter can later store null.
        /// </summary>
        private Coverage coverageField = new Coverage();
        
        private ObservableCollection<ResourcePackage> ResourcePackagesField = new ObservableCollection<ResourcePackage>();

        private ObservableCollection<QualityStatement> QualityStatementsField = new ObservableCollection<QualityStatement>();

        private ObservableCollection<InformationClassification> InformationClassificationsField = new ObservableCollection<InformationClassification>();

        private ObservableCollection<ConceptualComponent> conceptualComponents = new ObservableCollection<ConceptualComponent>();

        private ObservableCollection<DataCollection> dataCollections = new ObservableCollection<DataCollection>();

        private ObservableCollection<LogicalProduct> logicalProducts = new ObservableCollection<LogicalProduct>();

        private ObservableCollection<PhysicalProduct> PhysicalProductsField = new ObservableCollection<PhysicalProduct>();

        /// <summary>
        /// The type of information this item gives, such as "Description/Identification/Access/etc"
        /// </summary>
        private CodeValue informationClassificationTypeField;

        /// <summary>
        /// How classified the studyUnitField is
        /// </summary>
        private CodeValue levelOfInformationClassificationField;

        private ObservableCollection<CodeValue> analysisUnitsField = new ObservableCollection<CodeValue>();

        private MultilingualString AnalysisUnitsCoveredField = new MultilingualString();

        private ObservableCollection<CodeValue> KindsOfDataField = new ObservableCollection<CodeValue>();

        private ObservableCollection<CodeValue> GeneralDataFormatField = new ObservableCollection<CodeValue>();

        /// <summary>
        /// The constructor subscribes to PropertyChanged on this initial instance, and
        /// DisplayLabel, Description and ItemName read through it.
        /// </summary>
        private DublinCore dublinCoreField = new DublinCore();

        /// <summary>
        /// Backing object for Label. It is not synchronised with the Dublin Core title.
        /// </summary>
        private MultilingualString label = new MultilingualString();

        #endregion
    }
}
