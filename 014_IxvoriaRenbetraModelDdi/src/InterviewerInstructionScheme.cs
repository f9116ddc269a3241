/*
 * Keeps a flat set of interviewer instructions and instruction groups and exposes them to the
 * generic child-item operations that the base type defines. AddChild checks an item's type against
 * the shared accepted-type list and then places it by its runtime class. GetChildren, RemoveChild
 * and ReplaceChild first call the base and then cover the two collections. Removal and replacement
 * return the base count plus the count from the collections. WatchProperties registers both
 * collections for change tracking, unless tracking is disabled, before the base registers its own.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// An Interviewer Instruction Scheme identifies a collection of Interviewer Instructions used by an interviewer or data collector to determine the next action to take in order to conduct an interview or administer a survey
    /// </summary>
    public class InterviewerInstructionScheme : DescribableBase
    {
        public override Guid ItemType
        {
            get { return DdiItemType.InterviewerInstructionScheme; }
        }

        private ObservableCollection<InterviewerInstruction> InterviewerInstructionsField = new ObservableCollection<InterviewerInstruction>();

        private ObservableCollection<InstructionGroup> InstructionGroupsField
            = new ObservableCollection<InstructionGroup>();

        public ObservableCollection<InterviewerInstruction> InterviewerInstructions
        {
            get { return InterviewerInstructionsField; }
        }

        public ObservableCollection<InstructionGroup> InstructionGroups
        {
            get { return InstructionGroupsField; }
        }

        public InterviewerInstructionScheme()
            : base()
        {
            
        }

        /// <summary>
        /// The order is fixed: the base's children first, then every instruction, then every group.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection children = base.GetChildren();
            foreach (var question in InterviewerInstructions)
            {
                children.Add(question);
            }

            foreach (var rp in InstructionGroups)
            {
                children.Add(rp);
            }

            return children;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // The type check runs before either cast. An item that passes it but is neither an
            // InterviewerInstruction nor an InstructionGroup object is not added, and no error is
            // raised.
            if (!ChildTypesAccepted.Contains(child.ItemType))
                throw new InvalidOperationException("Unsupported child accept type");

            var instruction = child as InterviewerInstruction;
            if (instruction != null)
                InterviewerInstructions.Add(instruction);

            var innse = child as InstructionGroup;
            if (innse != null)
                InstructionGroups.Add(innse);

        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int removed = base.RemoveChild(child);

            // The returned value is the base count plus whatever the helper reports for the two
            // collections.
            removed += RemoveChildHelper(child, InterviewerInstructions, InstructionGroups);

            return removed;
        }


        /// <summary>
        /// Instructions are matched by casting the new item and scanning for the CompositeId. Every
        /// matching position is overwritten and counted, so an instruction listed at indexes 0 and
        /// 2 adds 2. Groups are matched by ItemType and handed to the collection's own
        /// ReplaceChild.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int replaced = base.ReplaceChild(toReplace, child);

            var qic = child as InterviewerInstruction;
            if (qic != null)
            {
                for (int i = 0; i < InterviewerInstructions.Count; i++)
                {
                    if (InterviewerInstructions[i].CompositeId == toReplace)
                    {
                        InterviewerInstructions[i] = qic;
                        replaced++;
                    }
                }

            }
            if (child.ItemType == DdiItemType.InstructionGroup)
            {
                replaced += InstructionGroups.ReplaceChild(toReplace, child);
            }
            
            return replaced;
        }

        /// <summary>
        /// This one static list is shared by every scheme, and the property below returns it as is,
        /// so a change made through any instance affects all of them.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>()
            {
                DdiItemType.Instruction,
                DdiItemType.InstructionGroup
            };

        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }

        /// <summary>
        /// Skipped entirely when DisableChangeTracking is set. In that case the base registration
        /// is skipped too.
        /// </summary>
        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;

            WatchCollection(InterviewerInstructions, "InterviewerInstructions");
            WatchCollection(InstructionGroups, "InstructionGroups");

            base.WatchProperties();
        }
    }
}
