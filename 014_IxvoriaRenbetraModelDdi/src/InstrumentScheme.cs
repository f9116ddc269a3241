/*
 * Holds two independent collections, instruments and instrument groups, and exposes them as the
 * scheme's children. Each tree operation starts from the base and then works on both lists.
 * GetChildren lists instruments before groups, AddChild sorts a child by its runtime class, and
 * ReplaceChild and RemoveChild add up the matches from the base and both lists. The accepted child
 * types come from one static collection that every scheme returns.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// This block contains TWO separate collections - one for instruments an done for instrument groups. Both are optional.
    ///
    ///Instruments 
    ///Minimum Cardinality: 0
    ///Maximum Cardinality: unbounded
    ///Binds to: <Instrument>
    ///
    ///Instrument Group 
    ///Minimum Cardinality: 0
    ///Maximum Cardinality: unbounded
    ///Binds to: <InstrumentGroup>
    /// </summary>
    public class InstrumentScheme : DescribableBase
    {
        /// <summary>
        /// Starts empty rather than null, so the tree operations can iterate it without a check.
        /// </summary>
        private ObservableCollection<Instrument> instrumentsField = new ObservableCollection<Instrument>();

        private ObservableCollection<InstrumentGroup> instrumentGroupsField = new ObservableCollection<InstrumentGroup>();


        public InstrumentScheme()
        {
        }

        public ObservableCollection<Instrument> Instruments
        {
            get
            {
                return this.instrumentsField;
            }

            // Only derived classes can swap the whole collection. The equality check keeps
            // reassigning the same instance silent.
            protected set
            {
                if (object.Equals(this.instrumentsField, value))
                {
                    return;
                }

                this.instrumentsField = value;
                this.RaisePropertyChanged("Instruments");
            }
        }

        public ObservableCollection<InstrumentGroup> InstrumentGroups
        {
            get
            {
                return this.instrumentGroupsField;
            }

            protected set
            {
                if (object.Equals(this.instrumentGroupsField, value))
                {
                    return;
                }

                this.instrumentGroupsField = value;
                this.RaisePropertyChanged("InstrumentGroups");
            }
        }

        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection retval = base.GetChildren();

            foreach (var instrument in this.Instruments)
            {
                retval.Add(instrument);
            }

            foreach (var instrtgroup in this.InstrumentGroups)
            {
                retval.Add(instrtgroup);
            }

            return retval;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            int i = base.ReplaceChild(toReplace, child);

            // Each list is searched only when the new child's ItemType matches it. For example,
            // replacing an instrument never touches InstrumentGroups.
            if (child.ItemType == DdiItemType.Instrument)
            {
                i += this.Instruments.ReplaceChild(toReplace, child);
            }

            if (child.ItemType == DdiItemType.InstrumentGroup)
            {
                i += this.InstrumentGroups.ReplaceChild(toReplace, child);
            }

            return i;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            // Dispatches on runtime type with is, whereas ReplaceChild checks ItemType. A child of
            // neither type is ignored without error.
            if (child is Instrument)
            {
                this.Instruments.Add(child as Instrument);
            }
            else if (child is InstrumentGroup)
            {
                this.InstrumentGroups.Add(child as InstrumentGroup);
            }
        }

        /// <summary>
        /// Overload taking the object itself. It returns the helper's answer for the two lists and,
        /// unlike the identifier overload, makes no null check and no base call.
        /// </summary>
        public bool RemoveChild(IVersionable child)
        {
            return RemoveChildHelper(child, new System.Collections.IList[] { this.Instruments, this.InstrumentGroups });
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null) { throw new ArgumentNullException("child"); }

            int count = base.RemoveChild(child);

            // The count adds base removals to any found across both lists.
            count += RemoveChildHelper(child, new System.Collections.IList[] { this.Instruments, this.InstrumentGroups });

            return count;
        }

        /// <summary>
        /// Created once for the type and returned to every scheme, so a change made to it through
        /// one scheme is seen by all.
        /// </summary>
        private static Collection<Guid> childTypesAccepted
            = new Collection<Guid>()
            {
                DdiItemType.Instrument,
                DdiItemType.InstrumentGroup
            };

        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        public override Guid ItemType
        {
            get { return DdiItemType.InstrumentScheme; }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking) { return; }

            // Hooks both lists before the base hooks its own members, and only when change
            // tracking is enabled.
            this.WatchCollection(this.Instruments, "Instruments");
            this.WatchCollection(this.InstrumentGroups, "InstrumentGroups");

            base.WatchProperties();
        }
    }
}
