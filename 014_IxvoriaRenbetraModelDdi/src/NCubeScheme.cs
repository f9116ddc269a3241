/*
 * Groups NCube and NCubeGroup items and exposes them as its versionable children. GetChildren,
 * ReplaceChild and RemoveChild each start from the DescribableBase result and then add the two
 * collections. AddChild routes an item into the collection that matches its runtime type.
 * ChildTypesAccepted lists the same two item types, and WatchProperties registers both collections
 * before the base class tracks its own members.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Defines a Scheme containing NCubes and NCubeGroups
    /// </summary>
    public class NCubeScheme : DescribableBase
    {
        private ObservableCollection<NCube> _NCubes = new ObservableCollection<NCube>();
        /// <summary>
        /// NCubes
        /// </summary>
        public ObservableCollection<NCube> NCubes
        {
            get
            {
                return this._NCubes;
            }
            // The setter is protected, so only derived classes can swap the collection; an
            // identical instance is skipped and a new one raises NCubes.
            protected set
            {
                if (Equals(_NCubes, value))
                    return;
                _NCubes = value;
                RaisePropertyChanged("NCubes");
            }
        }
        private ObservableCollection<NCubeGroup> _NCubeGroups = new ObservableCollection<NCubeGroup>();
        /// <summary>
        /// NCubeGroups
        /// </summary>
        public ObservableCollection<NCubeGroup> NCubeGroups
        {
            get
            {
                return this._NCubeGroups;
            }
            protected set
            {
                if (Equals(_NCubeGroups, value))
                    return;
                _NCubeGroups = value;
                RaisePropertyChanged("NCubeGroups");
            }
        }

        public NCubeScheme() : base()
        {

        }

        public override ChildItemCollection GetChildren()
        {
            // The order is base children, then every NCube, then every NCubeGroup, each in
            // collection order.
            ChildItemCollection children = base.GetChildren();

            foreach (var child in NCubes)
            {
                children.Add(child);
            }

            foreach (var child in NCubeGroups)
            {
                children.Add(child);
            }

            return children;
        }

        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            int updated = base.ReplaceChild(toReplace, child);

            // The replacement's ItemType picks which collection is searched, so a replacement of
            // any other type only reaches the base result.
            if (child.ItemType == DdiItemType.NCube)
            {
                updated += Extensions.ReplaceChild(NCubes, toReplace, child);
            }

            if (child.ItemType == DdiItemType.NCubeGroup)
            {
                updated += Extensions.ReplaceChild(NCubeGroups, toReplace, child);
            }

            return updated;
        }

        public override void AddChild(IVersionable child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // Dispatch is by runtime type. Anything that is neither an NCube nor an NCubeGroup is
            // ignored without error.
            if (child is NCube)
            {
                NCubes.Add(child as NCube);
                return;
            }

            if (child is NCubeGroup)
            {
                NCubeGroups.Add(child as NCubeGroup);
                return;
            }
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
                throw new ArgumentNullException("child");

            // RemoveChildHelper gets the identifier and both collections, and its count is added
            // to the base count.
            return base.RemoveChild(child) + IdentifiableBase.RemoveChildHelper(child, NCubes, NCubeGroups);
        }

        /// <summary>
        /// Static, so every NCubeScheme returns this one collection object from ChildTypesAccepted.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid> { DdiItemType.NCube, DdiItemType.NCubeGroup };

        public override Collection<Guid> ChildTypesAccepted
        {
            get { return childTypesAccepted; }
        }

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.NCubeScheme;
            }
        }

        protected override void WatchProperties()
        {
            if (DisableChangeTracking)
                return;

            this.WatchCollection(NCubes, "NCubes");
            this.WatchCollection(NCubeGroups, "NCubeGroups");
            base.WatchProperties();
        }
    }
}
