/*
 * Acts as a container for three kinds of child: general instruction codings, generation
 * instruction codings and processing instruction groups, each held in its own observable
 * collection. AddChild first checks the child's ItemType against a static list of three accepted
 * type ids. It then routes the child to a collection by its runtime class. RemoveChild and
 * ReplaceChild each start from the base class's count and add the counts returned by the matching
 * collections. GetChildren merges the three collections after the base children. When change
 * tracking is enabled, WatchProperties registers the three collections.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    [ExcludeFromCodeCoverage]
    public class ProcessingInstructionScheme : DescribableBase, IDescribable
    {
        /// <summary>
        /// Static, so one list is shared by all instances. ChildTypesAccepted returns this same
        /// Collection object, so a change made through the property affects every scheme.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>()
        {
            DdiItemType.GeneralInstruction,
            DdiItemType.GenerationInstruction,
            DdiItemType.ProcessingInstructionGroup
        };

        /// <summary>
        /// Used by AddChild as its gate; a type id that is not in this list makes AddChild throw.
        /// </summary>
        public override System.Collections.ObjectModel.Collection<System.Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }

        /// <summary>
        /// Adds a child to a group.
        /// </summary>
        /// <param name="child">An <see cref="IVersionable"/> object.</param>
        /// <exception cref="ArgumentNullException">Child argument is null.</exception>
        /// <exception cref="InvalidOperationException">Unsupported child accept type.</exception>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            // Check whether we support this child.
            if (!this.ChildTypesAccepted.Contains(child.ItemType))
            {
                // The type check runs before any collection is touched, so a rejected child leaves
                // all three collections unchanged.
                throw new InvalidOperationException("Unsupported child accept type");
            }

            // Routing uses the runtime class, not ItemType. A child whose ItemType is accepted but
            // whose class matches none of the three checks reaches the end of the method without
            // being added.
            if (child is GeneralInstructionCoding)
            {
                this.GeneralInstructions.Add(child as GeneralInstructionCoding);
                // Returning right away means each child lands in at most one collection.
                return;
            }

            if (child is GenerationInstructionCoding)
            {
                this.GenerationInstructions.Add(child as GenerationInstructionCoding);
                return;
            }

            if (child is ProcessingInstructionGroup)
            {
                this.ProcessingInstructionGroups.Add(child as ProcessingInstructionGroup);
                return;
            }
        }

        /// <summary>
        /// Remove a child.
        /// </summary>
        /// <param name="child">An <see cref="IVersionable"/> object.</param>
        /// <exception cref="ArgumentNullException">Child argument is null.</exception>
        /// <returns>An <see cref="Int32"/> value.</returns>
        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            // The base count comes first; the total returned is the base count plus the helper's
            // count.
            var removed = base.RemoveChild(child);

            // Passes the identifier and all three collections to RemoveChildHelper and adds the
            // count it returns. Unlike ReplaceChild, the child's type does not narrow which
            // collections are given.
            removed += IdentifiableBase.RemoveChildHelper(child,
                GeneralInstructions,
                GenerationInstructions,
                ProcessingInstructionGroups);

            return removed;
        }

        /// <summary>
        /// Replace a child.
        /// </summary>
        /// <param name="toReplace">The identifier of the child to replace.</param>
        /// <param name="child">The new child, which also determines the type of child to replace.</param>
        /// <returns>The number of elements replaced.</returns>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new System.ArgumentNullException("child");
            }

            // For example, if the base returns 0 and GeneralInstructions.ReplaceChild returns 1
            // for a general instruction, the result is 1.
            var replaced = base.ReplaceChild(toReplace, child);

            // The new child's ItemType picks the one collection to search. An identifier sitting
            // in a different collection is not looked at.
            if (child.ItemType == DdiItemType.GeneralInstruction)
            {
                replaced += this.GeneralInstructions.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.GenerationInstruction)
            {
                replaced += this.GenerationInstructions.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.ProcessingInstructionGroup)
            {
                replaced += this.ProcessingInstructionGroups.ReplaceChild(toReplace, child);
            }


            return replaced;
        }

        /// <summary>
        /// Children come in this order: base items, general instructions, generation instructions,
        /// then groups.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            var children = base.GetChildren();

            children.Merge(this.GeneralInstructions);
            children.Merge(this.GenerationInstructions);
            children.Merge(this.ProcessingInstructionGroups);

            return children;
        }

        /// <summary>
        /// Each collection starts empty. Only subclasses can assign a new collection, through the
        /// protected setters below.
        /// </summary>
        private ObservableCollection<GeneralInstructionCoding> generalInstructions = new ObservableCollection<GeneralInstructionCoding>();

        public ObservableCollection<GeneralInstructionCoding> GeneralInstructions
        {
            get
            {
                return this.generalInstructions;
            }
            protected set
            {
                // ObservableCollection does not override Equals, so this is a reference check.
                // Assigning the instance already held raises nothing.
                if (Object.Equals(this.generalInstructions, value))
                {
                    return;
                }

                this.generalInstructions = value;
                // Raises the change under the property's own name after the field is updated.
                this.RaisePropertyChanged("GeneralInstructions");
            }
        }

        /// <summary>
        /// Holds the generation instruction codings that AddChild routes here by class.
        /// </summary>
        private ObservableCollection<GenerationInstructionCoding> generationInstructions = new ObservableCollection<GenerationInstructionCoding>();

        public ObservableCollection<GenerationInstructionCoding> GenerationInstructions
        {
            get
            {
                return this.generationInstructions;
            }
            protected set
            {
                if (Object.Equals(this.generationInstructions, value))
                {
                    return;
                }

                this.generationInstructions = value;
                this.RaisePropertyChanged("GenerationInstructions");
            }
        }

        /// <summary>
        /// Holds the nested instruction groups; they appear among the children like the other two
        /// kinds.
        /// </summary>
        private ObservableCollection<ProcessingInstructionGroup> processingInstructionGroups = new ObservableCollection<ProcessingInstructionGroup>();

        public ObservableCollection<ProcessingInstructionGroup> ProcessingInstructionGroups
        {
            get
            {
                return this.processingInstructionGroups;
            }
            protected set
            {
                if (Object.Equals(this.processingInstructionGroups, value))
                {
                    return;
                }

                this.processingInstructionGroups = value;
                this.RaisePropertyChanged("ProcessingInstructionGroups");
            }
        }

        /// <summary>
        /// Fixed type id for this scheme, separate from the three child ids in the accepted list.
        /// </summary>
        public override System.Guid ItemType
        {
            get
            {
                return DdiItemType.ProcessingInstructionScheme;
            }
        }

        /// <summary>
        /// Override the default behavior to watch properties under this object.
        /// </summary>
        protected override void WatchProperties()
        {
            // Don't watch unless change tracking is on.
            if (VersionableBase.DisableChangeTracking)
            {
                // Returning here also skips base.WatchProperties while tracking is disabled.
                return;
            }

            // Watches the collection instances held at the time of this call.
            this.WatchCollection(this.GeneralInstructions, "GeneralInstructions");
            this.WatchCollection(this.GenerationInstructions, "GenerationInstructions");
            this.WatchCollection(this.ProcessingInstructionGroups, "ProcessingInstructionGroups");

            base.WatchProperties();
        }
    }
}
