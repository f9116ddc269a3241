/*
 * Stores control constructs of several kinds in one untyped IVersionable list, and control
 * construct groups in a separate typed list. AddChild checks the child's ItemType against the
 * accepted set, puts groups in the group list and everything else in the construct list.
 * ReplaceChild, RemoveChild and GetChildren work across both lists after calling the base class.
 * WatchProperties hooks both lists into change tracking.
 */
using System;
using System.Xml.Serialization;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
	public class ControlConstructScheme : DescribableBase, IVisitable
	{
        public override Guid ItemType
        {
            get
            {
                return DdiItemType.ControlConstructScheme;
            }
        }
        #region Control Constructs
        /// <summary>
        /// Typed as IVersionable so one list can hold loops, sequences, question constructs and the
        /// other accepted kinds; what may enter is limited only by AddChild's type check.
        /// </summary>
        private ObservableCollection<IVersionable> ControlConstructsField =
            new ObservableCollection<IVersionable>();
        public ObservableCollection<IVersionable> ControlConstructs
        {
            get
            {
                return ControlConstructsField;
            }
        }
        #endregion

        #region Control Construct Groups
        private ObservableCollection<ControlConstructGroup> ControlConstructGroupsField =
            new ObservableCollection<ControlConstructGroup>();
        public ObservableCollection<ControlConstructGroup> ControlConstructGroups
        {
            get
            {
                return ControlConstructGroupsField;
            }
        }
        #endregion

        public override ChildItemCollection GetChildren()
        {
            var result = base.GetChildren();
            foreach (IVersionable item in ControlConstructs)
            {
                result.Add(item);
            }
            foreach (ControlConstructGroup item in ControlConstructGroups)
            {
                result.Add(item);
            }
            return result;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // Rejecting first means nothing is added for an unsupported type.
            if (!ChildTypesAccepted.Contains(child.ItemType))
            {
                throw new InvalidOperationException("Unsupported child accept type");
            }

            // Groups go to their own list and return; every other accepted type falls through to
            // ControlConstructs.
            if (child as ControlConstructGroup != null)
            {
                this.ControlConstructGroups.Add(child as ControlConstructGroup);
                return;
            }

            this.ControlConstructs.Add(child);
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int replacements = base.ReplaceChild(toReplace, child);

            // Constructs are matched by CompositeId alone, not by item type, so any construct with
            // that id is overwritten by child in place; with two matches the count is the base
            // count plus 2.
            for (int i = 0; i < ControlConstructs.Count; i++)
            {
                IVersionable currentConstruct = ControlConstructs[i];
                if (currentConstruct.CompositeId == toReplace)
                {
                    ControlConstructs[i] = child;
                    replacements++;
                }
            }
            
            // Groups are only tried when the child is itself a group.
            if (child.ItemType == DdiItemType.ControlConstructGroup)
            {
                replacements += ControlConstructGroups.ReplaceChild(toReplace, child);
            }
            
            return replacements;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int removals = base.RemoveChild(child);

            removals += RemoveChildHelper(child, ControlConstructs, ControlConstructGroups);

            return removals;
        }

        #region Child Types Accepted

        /// <summary>
        /// Nine construct kinds plus ControlConstructGroup; AddChild consults this static set.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
            DdiItemType.ComputationItem, DdiItemType.IfThenElse, DdiItemType.Loop, DdiItemType.QuestionConstruct,
            DdiItemType.MeasurementConstruct, DdiItemType.RepeatUntil, DdiItemType.RepeatWhile, DdiItemType.Sequence,
            DdiItemType.StatementItem, DdiItemType.ControlConstructGroup
        };
        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }
        #endregion

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
            {
                return;
            }

            // The untyped construct list is propagated as child changes, whereas the group list is
            // watched as a collection.
            base.PropagateChildChanges(ControlConstructs, "ControlConstructs");
            WatchCollection(ControlConstructGroups, "ControlConstructGroups");

            base.WatchProperties();

        }

	}
}
