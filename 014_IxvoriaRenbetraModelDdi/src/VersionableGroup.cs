/*
 * Groups versionable items under a named group: each group holds an Items collection of T, a
 * ChildGroups collection of nested groups of G, and universes, a defining concept, subjects and
 * keywords. GetChildren, AddChild, ReplaceChild and RemoveChild extend the base class results,
 * sending each child to a collection by its ItemType GUID or its runtime type and summing the
 * counts. Each concrete group sets ChildItemType and ChildGroupType in its constructor and reports
 * its own ItemType. The base constructor runs first, so both GUIDs are still Guid.Empty while it
 * registers change watching. Some groups replace the accepted type list or add collections such as
 * question grids, question blocks or generation instructions, and extend the child methods to
 * cover them.
 */
using Ixvoria.Renbetra.Model.Utility;
using System;
using Serilog;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Newtonsoft.Json;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Use to group <see cref="IVersionable"/> items together.  These groups should have a human name.
    /// </summary>
    public abstract class VersionableGroupBase<T, G> 
        : DescribableBase, IVersionableGroup
        where T:class, IVersionable
        where G: class, IVersionableGroup
    {
        private CodeValue TypeOfGroupField;
        /// <summary>
        /// The collections are created with the instance so the constructor has real instances to
        /// watch and GetChildren can enumerate them on a new group.
        /// </summary>
        private ObservableCollection<Universe> universes = new ObservableCollection<Universe>();
        private Concept concept;
        private ObservableCollection<CodeValue> subjects = new ObservableCollection<CodeValue>();
        private ObservableCollection<CodeValue> keywords = new ObservableCollection<CodeValue>();
        private ObservableCollection<T> items = new ObservableCollection<T>();
        private ObservableCollection<G> childGroups = new ObservableCollection<G>();
        /// <summary>
        /// Holds Guid.Empty until a derived constructor assigns it; OrganizationGroup and
        /// ControlConstructGroup never assign it, so for them it stays Guid.Empty.
        /// </summary>
        private Guid childItemType;
        private Guid childGroupType;

        /// <summary>
        /// A code list describing the type of this group.
        /// </summary>
        [Display(GroupName = "Basic", Name = "Type of group", Order = 200)]
        public CodeValue TypeOfGroup
        {
            get
            {
                return TypeOfGroupField;
            }
            set
            {
                // Equal values return early, so no watch is added and no change notification is
                // raised.
                if (object.Equals(TypeOfGroup, value))
                    return;
                TypeOfGroupField = value;
                // The field is assigned first, so the getter passes the new value to
                // WatchProperty.
                WatchProperty(TypeOfGroup, "TypeOfGroup");
                RaisePropertyChanged("TypeOfGroup");
            }
        }

        /// <summary>
        /// The universes associated with this group.
        /// </summary>
        [Display(GroupName = "Basic", Name = "Universes", Order = 1000)]
        public ObservableCollection<Universe> Universes
        {
            get
            {
                return universes;
            }
            set
            {
                // ObservableCollection does not override Equals, so this is a reference check;
                // assigning the same instance again raises nothing.
                if (object.Equals(universes, value))
                    return;
                universes = value;
                RaisePropertyChanged("Universes");
            }
        }

        /// <summary>
        /// A concept defining this group.
        /// </summary>
        [Display(GroupName = "Basic", Name = "Defining concept", Order = 300)]
        public Concept Concept
        {
            get
            {
                return concept;
            }
            set
            {
                // Equal values leave the concept untouched and raise no notification.
                if (object.Equals(concept, value))
                    return;
                concept = value;
                RaisePropertyChanged("Concept");
            }
        }

        /// <summary>
        /// A tagging mechanism for concepts referring to this group.
        /// </summary>
        [Display(GroupName = "Basic", Order = 500)]
        public ObservableCollection<CodeValue> Subjects
        {
            get
            {
                return subjects;
            }
            set
            {
                // Assigning the collection already held returns here without a notification.
                if (object.Equals(subjects, value))
                    return;
                subjects = value;
                RaisePropertyChanged("Subjects");
            }
        }

        /// <summary>
        /// A tagging mechanism for concepts referring to this value.
        /// </summary>
        [Display(GroupName = "Basic", Order = 550)]
        public ObservableCollection<CodeValue> Keywords
        {
            get
            {
                return keywords;
            }
            set
            {
                // Same reference check as Subjects: setting the current instance again is ignored.
                if (object.Equals(keywords, value))
                    return;
                keywords = value;
                RaisePropertyChanged("Keywords");
            }
        }

        /// <summary>
        /// A list of identifiable items that are stored in this group.
        /// </summary>
        [Display(GroupName = "Basic", Order = 10)]
        public ObservableCollection<T> Items { get { return items; } }

        /// <summary>
        /// Get all the items in this group in list form.
        /// </summary>
        [JsonIgnore]
        public System.Collections.IList ItemsList
        {
            // Non-generic view over the same Items instance; [JsonIgnore] keeps Json.NET from
            // writing the items a second time under this name.
            get
            {
                return Items;
            }
        }

        /// <summary>
        /// Groups of items in this group.
        /// </summary>
        /// <remarks>
        /// The remaining IVersionable Items (complex children, other groups) can be found through the collection Children.
        /// Editable at UI but as last-resort via UIHint
        /// </remarks>
        [UIHint("skip")]
        public ObservableCollection<G> ChildGroups
        {
            get
            {
                // Has no setter, so the nested groups are changed only through the collection
                // itself or the child methods below.
                return childGroups;
            }
        }

        /// <summary>
        /// Get the childgroups in list format
        /// </summary>
        [JsonIgnore]
        public System.Collections.IList ChildGroupsList
        {
            get
            {
                // Returns the ChildGroups instance itself as a non-generic IList, and JsonIgnore
                // keeps it out of serialized output.
                return ChildGroups;
            }
        }

        /// <summary>
        /// GUID of the item type kept in Items; the base ReplaceChild compares a child's ItemType
        /// with it to decide whether Items is searched.
        /// </summary>
        public Guid ChildItemType
        {
            get { return childItemType; }
            protected set
            {
                if (childItemType == value)
                    return;
                childItemType = value;
                // ChildTypesAccepted is built from this value in the base class, so listeners are
                // told that it changed too.
                RaisePropertyChanged("ChildTypesAccepted");
                RaisePropertyChanged("ChildItemType");
            }
        }
        /// <summary>
        /// GUID of the nested group type; the base ReplaceChild uses it to decide whether
        /// ChildGroups is searched.
        /// </summary>
        public Guid ChildGroupType
        {
            get { return childGroupType; }
            protected set
            {
                if (childGroupType == value)
                    return;
                childGroupType = value;
                // Raised for the same reason as in ChildItemType: the base ChildTypesAccepted list
                // includes this GUID.
                RaisePropertyChanged("ChildTypesAccepted");
                RaisePropertyChanged("ChildGroupType");
            }
        }

        internal static Collection<Guid> childTypesAccepted = new Collection<Guid>();

        /// <summary>
        /// Starts from the base children and appends items, then nested groups, then merges
        /// universes, then adds the concept if one is set. For example, two items, one subgroup, no
        /// universes and no concept add three entries to the base list. Subjects, Keywords and
        /// TypeOfGroup are not included.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();
            foreach (var item in Items)
                children.Add(item);
            foreach (var group in ChildGroups)
                children.Add(group);
            children.Merge(Universes);
            if (Concept != null)
                children.Add(Concept);
            return children;
        }

        /// <summary>
        /// Returns the base count plus the count from each matching target. The checks are separate
        /// ifs, so one child can be tried in several places. In ConceptGroup, ChildItemType is
        /// Concept, so a concept child is tried in Items and then against the Concept property, and
        /// both results count.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            // The null check must come before any child.ItemType read below.
            if (child == null)
                throw new ArgumentNullException("child");
            var replacements = base.ReplaceChild(toReplace, child);
            if (child.ItemType == ChildItemType)
                replacements += Items.ReplaceChild(toReplace, child);
            if (child.ItemType == ChildGroupType)
                replacements += ChildGroups.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.Universe)
                replacements += Universes.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.Concept)
            {
                // Concept holds a single value rather than a collection, so getter and setter
                // lambdas let the helper read the current concept and assign the replacement.
                replacements += TryReplaceChild(() => Concept, x => Concept = x, toReplace, child);
            }
            return replacements;
        }

        /// <summary>
        /// Sends the child by runtime type, checking T first and G second. Any other child is
        /// ignored, because base AddChild is not called.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            if (child is T)
            {
                Items.Add(child as T);
                return;
            }
            if (child is G)
            {
                ChildGroups.Add(child as G);
                return;
            }
        }

        /// <summary>
        /// Searches only Items and ChildGroups; unlike the identifier overload it does not look at
        /// Universes or Concept.
        /// </summary>
        public virtual bool RemoveChild(IVersionable child)
        {
            return RemoveChildHelper(child, Items, ChildGroups);
        }

        /// <summary>
        /// Sums the base count, the matches in Items, ChildGroups and Universes, and one more when
        /// the concept matches. A triple matching one item and the concept returns the base count
        /// plus 2.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            var removed = base.RemoveChild(child);
            removed += RemoveChildHelper(child, Items, ChildGroups, Universes);
            if (Concept != null && Concept.CompositeId == child)
            {
                // Cleared through the property setter, so the change notification is raised.
                Concept = null;
                removed++;
            }
            return removed;
        }

        /// <summary>
        /// A new two-entry list is built on each read, so changes to it never reach the group. A
        /// group that has not assigned the GUIDs reports Guid.Empty in their place.
        /// </summary>
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return new Collection<Guid>()
                {
                    ChildItemType,
                    ChildGroupType
                };
            }
        }

        /// <summary>
        /// Universes, Items and ChildGroups are registered with WatchCollection, while Subjects and
        /// Keywords use PropagateChildChanges. Derived constructors run after this body.
        /// </summary>
        public VersionableGroupBase()
        {
            WatchCollection(Universes, "Universe");
            PropagateChildChanges(Subjects, "Subjects");
            PropagateChildChanges(Keywords, "Keywords");
            WatchCollection(Items, "Items");
            WatchCollection(ChildGroups, "ChildGroups");
        }
    }

    /// <summary>
    /// Items holds Agent values. ChildItemType is never assigned, so the base ReplaceChild check
    /// against it matches only a child whose ItemType is Guid.Empty, and items are handled by the
    /// override below.
    /// </summary>
    public class OrganizationGroup : VersionableGroupBase<Agent, OrganizationGroup>
    {
        /// <summary>
        /// A static list shared by every OrganizationGroup and returned as is by
        /// ChildTypesAccepted.
        /// </summary>
        private static Collection<Guid> groupChildTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.Individual,
            DdiItemType.Organization,
            DdiItemType.OrganizationGroup
        };

        public OrganizationGroup() 
            : base()
        {
            // Only the group type is assigned; the item side depends on ChildTypesAccepted
            // instead.
            ChildGroupType = DdiItemType.OrganizationGroup; //This is the only possible group
        }
        public override Guid ItemType
        {
            get { return DdiItemType.OrganizationGroup; }
        }
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return groupChildTypesAccepted;
            }
        }
        /// <summary>
        /// After the base call, a nested organization group goes to ChildGroups. Any other accepted
        /// type, Individual or Organization, goes to Items. The else keeps a group child from also
        /// being tried in Items, even though the accepted list contains the group type.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            var replacements = base.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.OrganizationGroup)
                replacements += ChildGroups.ReplaceChild(toReplace, child);
            else if (ChildTypesAccepted.Contains(child.ItemType))
                replacements += Items.ReplaceChild(toReplace, child);
            return replacements;
        }
    }

    /// <summary>
    /// ChildItemType equals the type held by the inherited Universes property, so the base
    /// ReplaceChild tries a universe in both Items and Universes, and GetChildren lists the
    /// contents of both.
    /// </summary>
    public class UniverseGroup : VersionableGroupBase<Universe, UniverseGroup>
    {
        public UniverseGroup()
            : base()
        {
            ChildItemType = DdiItemType.Universe;
            ChildGroupType = DdiItemType.UniverseGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.UniverseGroup; }
        }
    }

    public class PhysicalInstanceGroup : VersionableGroupBase<PhysicalInstance, PhysicalInstanceGroup>
    {
        public PhysicalInstanceGroup()
            : base()
        {
            ChildItemType = DdiItemType.PhysicalInstance;
            ChildGroupType = DdiItemType.PhysicalInstanceGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.PhysicalInstanceGroup; }
        }
    }

    public class OtherMaterialGroup : VersionableGroupBase<OtherMaterial, OtherMaterialGroup>
    {
        public OtherMaterialGroup()
            : base()
        {
            ChildItemType = DdiItemType.OtherMaterial;
            ChildGroupType = DdiItemType.OtherMaterialGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.OtherMaterialGroup; }
        }
    }

    public class UnitTypeGroup : VersionableGroupBase<UnitType, UnitTypeGroup>
    {
        public UnitTypeGroup()
            : base()
        {
            ChildItemType = DdiItemType.UnitType;
            ChildGroupType = DdiItemType.UnitTypeGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.UnitTypeGroup; }
        }
    }

    public class MeasurementGroup : VersionableGroupBase<Measurement, MeasurementGroup>
    {
        public MeasurementGroup()
            : base()
        {
            ChildItemType = DdiItemType.MeasurementItem;
            ChildGroupType = DdiItemType.MeasurementGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.MeasurementGroup; }
        }
    }

    public class ConceptGroup : VersionableGroupBase<Concept, ConceptGroup>
    {
        public ConceptGroup()
            : base()
        {
            ChildItemType = DdiItemType.Concept;
            ChildGroupType = DdiItemType.ConceptGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.ConceptGroup; }
        }
    }

    public class ConceptualVariableGroup : VersionableGroupBase<ConceptualVariable, ConceptualVariableGroup>
    {
        public ConceptualVariableGroup()
            : base()
        {
            ChildItemType = DdiItemType.ConceptualVariable;
            ChildGroupType = DdiItemType.ConceptualVariableGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.ConceptualVariableGroup; }
        }
    }

    public class InstructionGroup : VersionableGroupBase<InterviewerInstruction, InstructionGroup>
    {
        public InstructionGroup()
            : base()
        {
            ChildItemType = DdiItemType.Instruction;
            ChildGroupType = DdiItemType.InstructionGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.InstructionGroup; }
        }
    }

    public class InstrumentGroup : VersionableGroupBase<Instrument, InstrumentGroup>
    {
        public InstrumentGroup()
            : base()
        {
            ChildItemType = DdiItemType.Instrument;
            ChildGroupType = DdiItemType.InstrumentGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.InstrumentGroup; }
        }
    }

    public class CategoryGroup : VersionableGroupBase<Category, CategoryGroup>
    {
        /// <summary>
        /// Optional single category that defines the group, stored apart from the categories in
        /// Items.
        /// </summary>
        private Category definingCategory;

        public CategoryGroup()
            : base()
        {
            ChildItemType = DdiItemType.Category;
            ChildGroupType = DdiItemType.CategoryGroup;
        }

        public Category DefiningCategory
        {
            get
            {
                return definingCategory;
            }
            set
            {
                // Assigning an equal category returns early without a notification.
                if (object.Equals(definingCategory, value))
                    return;
                definingCategory = value;
                RaisePropertyChanged("DefiningCategory");
            }
        }
        public override Guid ItemType
        {
            get { return DdiItemType.CategoryGroup; }
        }

        /// <summary>
        /// The base children come first, and the defining category is appended only when it is set.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();
            if (DefiningCategory != null)
                children.Add(DefiningCategory);
            return children;
        }

        /// <summary>
        /// Passes straight to the base, so only Category or CategoryGroup instances are added and
        /// DefiningCategory is never set this way.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            base.AddChild(child);
        }

        /// <summary>
        /// No null check is needed here, because the base call throws ArgumentNullException before
        /// child.ItemType is read. A category is tried in Items by the base call and then against
        /// DefiningCategory, and both counts are summed.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            var replacements = base.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.Category)
            {
                replacements += TryReplaceChild(() => DefiningCategory, x => DefiningCategory = x, toReplace, child);
            }
            return replacements;
        }

        /// <summary>
        /// The base call throws on null first. A match on DefiningCategory clears it and adds one
        /// to the count.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            var removedChildren = base.RemoveChild(child);
            if (DefiningCategory != null && DefiningCategory.CompositeId == child)
            {
                DefiningCategory = null;
                removedChildren++;
            }
            return removedChildren;
        }

        /// <summary>
        /// Returns early when change tracking is disabled; otherwise it leaves everything to the
        /// base.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;
            base.WatchProperties();
        }
    }

    public class CodeListGroup : VersionableGroupBase<CodeList, CodeListGroup>
    {
        public CodeListGroup()
            : base()
        {
            ChildItemType = DdiItemType.CodeList;
            ChildGroupType = DdiItemType.CodeListGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.CodeListGroup; }
        }
    }

    public class VariableGroup : VersionableGroupBase<Variable, VariableGroup>
    {
        public VariableGroup()
            : base()
        {
            ChildItemType = DdiItemType.Variable;
            ChildGroupType = DdiItemType.VariableGroup;
        }
        public override global::System.Guid ItemType
        {
            get { return DdiItemType.VariableGroup; }
        }
    }

    public class NCubeGroup : VersionableGroupBase<NCube, NCubeGroup>
    {
        public NCubeGroup()
            : base()
        {
            ChildItemType = DdiItemType.NCube;
            ChildGroupType = DdiItemType.NCubeGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.NCubeGroup; }
        }
    }

    public class RepresentedVariableGroup : VersionableGroupBase<RepresentedVariable, RepresentedVariableGroup>
    {
        public RepresentedVariableGroup()
            : base()
        {
            ChildItemType = DdiItemType.RepresentedVariable;
            ChildGroupType = DdiItemType.RepresentedVariableGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.RepresentedVariableGroup; }
        }
    }

    public class QualityStatementGroup : VersionableGroupBase<QualityStatement, QualityStatementGroup>
    {
        public QualityStatementGroup()
            : base()
        {
            ChildItemType = DdiItemType.QualityStatement;
            ChildGroupType = DdiItemType.QualityStatementGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.QualityStatementGroup; }
        }
    }

    public class ProcessingEventGroup : VersionableGroupBase<ProcessingEvent, ProcessingEventGroup>
    {
        public ProcessingEventGroup()
            : base()
        {
            ChildItemType = DdiItemType.ProcessingEvent;
            ChildGroupType = DdiItemType.ProcessingEventGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.ProcessingEventGroup; }
        }
    }

    public class ManagedRepresentationGroup : VersionableGroupBase<ManagedMissingValuesRepresentation, ManagedRepresentationGroup>
    {
        public ManagedRepresentationGroup()
            : base()
        {
            ChildItemType = DdiItemType.ManagedMissingValuesRepresentation;
            ChildGroupType = DdiItemType.ManagedRepresentationGroup;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.ManagedRepresentationGroup; }
        }
    }

    /// <summary>
    /// Items holds any ActivityBase. ChildItemType stays Guid.Empty, so items are found through the
    /// accepted type list in ReplaceChild.
    /// </summary>
    public class ControlConstructGroup : VersionableGroupBase<ActivityBase, ControlConstructGroup>
    {
        /// <summary>
        /// Shared static list of the construct types, plus the group type itself, that this group
        /// accepts.
        /// </summary>
        private static Collection<Guid> groupChildTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.ComputationItem,
            DdiItemType.IfThenElse,
            DdiItemType.Loop,
            DdiItemType.QuestionConstruct,
            DdiItemType.MeasurementConstruct,
            DdiItemType.RepeatUntil,
            DdiItemType.RepeatWhile,
            DdiItemType.Sequence,
            DdiItemType.StatementItem,
            DdiItemType.ControlConstructGroup,
        };

        public ControlConstructGroup()
            : base()
        {
            ChildGroupType = DdiItemType.ControlConstructGroup; //This is the only possible group
        }
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return groupChildTypesAccepted;
            }
        }
        /// <summary>
        /// Because the accepted list contains ControlConstructGroup, a nested group child is tried
        /// in Items as well as in ChildGroups. The base call has already searched ChildGroups for
        /// it, since ChildGroupType is the same GUID. A Loop child, by contrast, reaches Items only
        /// through the accepted type check.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            var replacements = base.ReplaceChild(toReplace, child);
            if (ChildTypesAccepted.Contains(child.ItemType))
                replacements += Items.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.ControlConstructGroup)
                replacements += ChildGroups.ReplaceChild(toReplace, child);
            return replacements;
        }
        public override Guid ItemType
        {
            get { return DdiItemType.ControlConstructGroup; }
        }
    }

    public class QuestionGroup : VersionableGroupBase<Question, QuestionGroup>
    {
        /// <summary>
        /// Grids and blocks live in their own collections beside Items. Field initializers run
        /// before the base constructor, so both exist from the start.
        /// </summary>
        private ObservableCollection<QuestionGrid> questionGridsField = new ObservableCollection<QuestionGrid>();
        private ObservableCollection<QuestionBlock> questionBlocksField = new ObservableCollection<QuestionBlock>();

        public QuestionGroup()
            : base()
        {
            ChildItemType = DdiItemType.QuestionItem;
            ChildGroupType = DdiItemType.QuestionGroup;
        }

        /// <summary>
        /// Shared static list returned as is by ChildTypesAccepted, listing questions, blocks,
        /// grids and the group type.
        /// </summary>
        private static Collection<Guid> groupChildTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.QuestionItem,
            DdiItemType.QuestionBlock,
            DdiItemType.QuestionGrid,
            DdiItemType.QuestionGroup,
        };
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return groupChildTypesAccepted;
            }
        }

        /// <summary>
        /// The base children come first, then every grid, then every block.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();
            foreach (var grid in QuestionGrids)
                children.Add(grid);
            foreach (var block in QuestionBlocks)
                children.Add(block);
            return children;
        }

        /// <summary>
        /// The base call already covers question items and nested question groups through
        /// ChildItemType and ChildGroupType. Only grids and blocks need handling here.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            var replacements = base.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.QuestionGrid)
                replacements += QuestionGrids.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.QuestionBlock)
                replacements += QuestionBlocks.ReplaceChild(toReplace, child);
            return replacements;
        }
        /// <summary>
        /// The base call adds a Question to Items or a QuestionGroup to ChildGroups. The two later
        /// checks are separate ifs, so a child that matched there is still tested as a grid and as
        /// a block.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            base.AddChild(child);
            if (child is QuestionGrid)
                QuestionGrids.Add(child as QuestionGrid);
            if (child is QuestionBlock)
                QuestionBlocks.Add(child as QuestionBlock);
        }

        public ObservableCollection<QuestionGrid> QuestionGrids
        {
            get
            {
                return questionGridsField;
            }
        }

        public ObservableCollection<QuestionBlock> QuestionBlocks
        {
            get
            {
                return questionBlocksField;
            }
        }

        /// <summary>
        /// Returns the sum of the base count and the matches in Items, grids and blocks. Items is
        /// also passed in the base call, so it is searched by both calls.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            return base.RemoveChild(child) + RemoveChildHelper(child, Items, QuestionGrids, QuestionBlocks);
        }

        /// <summary>
        /// Unlike the base overload, this one also searches grids and blocks, and it still covers
        /// Items and ChildGroups.
        /// </summary>
        public override bool RemoveChild(IVersionable child)
        {
            return RemoveChildHelper(child, Items, QuestionGrids, QuestionBlocks, ChildGroups);
        }

        /// <summary>
        /// Grids and blocks are registered only when tracking is enabled, and always before the
        /// base registrations.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;
            WatchCollection(QuestionGrids, "QuestionGrids");
            WatchCollection(QuestionBlocks, "QuestionBlocks");
            base.WatchProperties();
        }

        public override Guid ItemType
        {
            get { return DdiItemType.QuestionGroup; }
        }
    }


    /// <summary>
    /// Items holds GeneralInstructionCoding; generation instructions are kept in a separate
    /// collection declared at the end of the class.
    /// </summary>
    public class ProcessingInstructionGroup : VersionableGroupBase<GeneralInstructionCoding, ProcessingInstructionGroup>
    {
        /// <summary>
        /// Shared static list checked by AddChild before it adds anything; a child whose ItemType
        /// is not listed is rejected.
        /// </summary>
        private static Collection<Guid> groupChildTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.GeneralInstruction,
            DdiItemType.GenerationInstruction,
            DdiItemType.ProcessingInstructionGroup,
        };

        public ProcessingInstructionGroup()
            : base()
        {
            ChildItemType = DdiItemType.GeneralInstruction;
            ChildGroupType = DdiItemType.ProcessingInstructionGroup;
        }
        /// <summary>
        /// Generation instructions are merged after all the base children.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();
            children.Merge(GenerationInstructions);
            return children;
        }
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return groupChildTypesAccepted;
            }
        }

        /// <summary>
        /// Checks the ItemType GUID first and throws InvalidOperationException for an unlisted
        /// type. Then it checks runtime types in a fixed order: general instructions, generation
        /// instructions, nested groups. A listed child that matches none of these types is dropped
        /// without an error.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            if (!ChildTypesAccepted.Contains(child.ItemType))
                throw new InvalidOperationException("Unsupported child accept type");
            if (child is GeneralInstructionCoding)
            {
                Items.Add(child as GeneralInstructionCoding);
                return;
            }
            if (child is GenerationInstructionCoding)
            {
                GenerationInstructions.Add(child as GenerationInstructionCoding);
                return;
            }
            if (child is ProcessingInstructionGroup)
            {
                ChildGroups.Add(child as ProcessingInstructionGroup);
                return;
            }
        }

        /// <summary>
        /// Adds the generation instruction matches to the base count, which already covers Items,
        /// ChildGroups, Universes and Concept.
        /// </summary>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            return base.RemoveChild(child) + RemoveChildHelper(child, GenerationInstructions);
        }

        /// <summary>
        /// General instructions and nested groups are handled in the base call by ChildItemType and
        /// ChildGroupType; only generation instructions are added here.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");
            var replacements = base.ReplaceChild(toReplace, child);
            if (child.ItemType == DdiItemType.GenerationInstruction)
                replacements += GenerationInstructions.ReplaceChild(toReplace, child);
            return replacements;
        }

        public override Guid ItemType
        {
            get { return DdiItemType.ProcessingInstructionGroup; }
        }

        /// <summary>
        /// Generation instructions are watched only when tracking is enabled, before the base
        /// registrations run.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;
            WatchCollection(GenerationInstructions, "GenerationInstructions");
            base.WatchProperties();
        }

        /// <summary>
        /// Created as a field initializer, so it exists before the base constructor runs, even
        /// though it is declared after the methods that use it.
        /// </summary>
        private ObservableCollection<GenerationInstructionCoding> generationInstructionsField = new ObservableCollection<GenerationInstructionCoding>();
        public ObservableCollection<GenerationInstructionCoding> GenerationInstructions
        {
            get
            {
                return generationInstructionsField;
            }
        }
    }
}
