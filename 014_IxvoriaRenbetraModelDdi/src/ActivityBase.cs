/*
 * Common base for activities. On top of DescribableBase it holds legacy parameters, bindings and
 * user data, an optional interviewer instruction, and a list of external aids. GetChildren,
 * ReplaceChild and RemoveChild first call the base class, then walk the instruction, the aids and
 * every in and out parameter, summing the counts of references affected. The constructor links
 * name and label changes to DisplayLabel and Header notifications, and gives each new activity a
 * fresh identifier, the default agency and a dirty flag. WatchProperties forwards changes from the
 * collections so that edits surface as changes of the activity.
 */
#pragma warning disable CS1591

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public abstract class ActivityBase : DescribableBase, IBindable, IIdentifiable, IHasCustomFields
    {
        #region Legacy
        private Dictionary<string, object> userDataField = new Dictionary<string, object>();
        public Dictionary<string, object> UserData { get { return userDataField; } }

        /// <summary>
        /// The legacy collections are exposed only through getters, so callers change them in place
        /// and cannot replace them.
        /// </summary>
        private ObservableCollection<Parameter> InParametersField = new ObservableCollection<Parameter>();
        public ObservableCollection<Parameter> InParameters { get { return InParametersField; } }

        private ObservableCollection<Parameter> OutParametersField = new ObservableCollection<Parameter>();
        public ObservableCollection<Parameter> OutParameters { get { return OutParametersField; } }

        private ObservableCollection<Binding> BindingsField = new ObservableCollection<Binding>();
        public ObservableCollection<Binding> Bindings { get { return BindingsField; } }
        #endregion

        private InterviewerInstruction otherInterviewerInstruction;
        public InterviewerInstruction OtherInterviewerInstruction
        {
            get { return otherInterviewerInstruction; }
            set
            {
                // Setting the same instruction again raises no notification.
                if (Object.Equals(otherInterviewerInstruction, value)) return;
                otherInterviewerInstruction = value;
                RaisePropertyChanged("OtherInterviewerInstruction");
            }
        }
        public ObservableCollection<OtherMaterial> ExternalAids { get; } = new ObservableCollection<OtherMaterial>();

        #region GetChildren, ReplaceChildren, RemoveChild
        /// <summary>
        /// The instruction and the aids are added as children directly. Parameters are not children
        /// themselves; only their own children are merged in, after the in parameters and then the
        /// out parameters.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection childItems = base.GetChildren();

            if (OtherInterviewerInstruction != null) childItems.Add(OtherInterviewerInstruction);

            foreach (var doc in ExternalAids)
            {
                childItems.Add(doc);
            }


            foreach (var params1 in InParameters)
            {
                childItems.Merge(params1.GetChildren());
            }

            foreach (var params1 in OutParameters)
            {
                childItems.Merge(params1.GetChildren());
            }

            return childItems;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int numReplaced = base.ReplaceChild(toReplace, child);

            // Only the slots that can hold the child's item type are searched, so an instruction
            // can never land among the external aids. Parameters receive every child and decide
            // for themselves.
            if (child.ItemType == DdiItemType.OtherMaterial)
            {
                numReplaced += ExternalAids.ReplaceChild(toReplace, child);
            }
            
            if (child.ItemType == DdiItemType.Instruction)
            {
                // The setter lambda writes through the property, so any replacement raises
                // OtherInterviewerInstruction's change notification.
                numReplaced += TryReplaceChild(() => OtherInterviewerInstruction, x => OtherInterviewerInstruction = x, toReplace, child);
            }

            foreach (var params1 in InParameters)
            {
                numReplaced += params1.ReplaceChild(toReplace, child);
            }

            foreach (var params1 in OutParameters)
            {
                numReplaced += params1.ReplaceChild(toReplace, child);
            }


            return numReplaced;
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) throw new ArgumentNullException("child");

            int numRemoved = base.RemoveChild(child);
            numRemoved += RemoveChildHelper(child, ExternalAids);

            // The CompositeId is compared with the removed identifier. A match clears the single
            // instruction reference and adds one to the count.
            if (OtherInterviewerInstruction != null && OtherInterviewerInstruction.CompositeId == child)
            {
                OtherInterviewerInstruction = null;
                ++numRemoved;
            }



            foreach (var params1 in InParameters)
            {
                numRemoved += params1.RemoveChild(child);
            }

            foreach (var params1 in OutParameters)
            {
                numRemoved += params1.RemoveChild(child);
            }

            return numRemoved;
        }

        #endregion

        protected ActivityBase()
        {
            // Subscriptions are made only if tracking is enabled when the activity is constructed;
            // turning tracking on later does not add them.
            if (!DisableChangeTracking)
            {
                // A name change can alter the display label, because DisplayLabel falls back to
                // the name when the label is empty.
                ItemName.PropertyChanged += (s, e) => { OnPropertyChanged("ItemName"); OnPropertyChanged("DisplayLabel"); OnPropertyChanged("Header"); };

                Label.PropertyChanged += (s, e) => { OnPropertyChanged("DisplayLabel"); OnPropertyChanged("Header"); };
            }
            AgencyId = IdentifiableBase.DefaultAgencyId;
            // Every constructed activity gets a new identifier and starts out dirty.
            Identifier = IdentifierService.GetNewIdentifier();
            IsDirty = true;
        }

        [NoDiff]
        public override string DisplayLabel
        {
            get
            {
                // The fallback order is best label, then best name, then a type label from
                // ItemFormatPool. For example, an empty label with the name "Q1" gives "Q1".
                if (!string.IsNullOrEmpty(Label.Best))
                {
                    return Label.Best;
                }
                if (!string.IsNullOrEmpty(ItemName.Best))
                {
                    return ItemName.Best;
                }
                return ItemFormatPool.Instance.GetLabelForItemType(ItemType);
            }
        }
        /// <summary>
        /// Virtual, so a subclass can show something other than the display label; here it simply
        /// returns it.
        /// </summary>
        [NoDiff]
        public virtual string Header
        {
            get { return DisplayLabel; }
        }

        #region Change Tracking
        protected override void WatchProperties()
        {
            if (DisableChangeTracking) return;

            // Owned parts (parameters and bindings) use PropagateChildChanges. The aids, which are
            // child items in their own right, use WatchCollection, the same split Archive makes.
            PropagateChildChanges(InParameters, "InParameters");
            PropagateChildChanges(OutParameters, "OutParameters");
            PropagateChildChanges(Bindings, "Bindings");

            WatchCollection(ExternalAids, "ExternalAids");

            base.WatchProperties();
        }
        #endregion
    }
}
#pragma warning restore CS1591
