/*
 * Keeps two observable collections, one of represented variables and one of represented variable
 * groups, and routes generic child operations to one of them by the child's type. WatchProperties
 * registers both collections for change tracking before the base registrations run. GetChildren,
 * AddChild, ReplaceChild and both RemoveChild overloads act on these same two collections. The two
 * item types listed in ChildTypesAccepted correspond to these collections.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using Newtonsoft.Json;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class RepresentedVariableScheme : DescribableBase
    {
        private ObservableCollection<RepresentedVariable> representedVariables = new ObservableCollection<RepresentedVariable>();

        public ObservableCollection<RepresentedVariable> RepresentedVariables
        {
            get
            {
                return representedVariables;
            }
            // The setter is protected, so outside code changes the contents rather than the
            // collection itself; this setter does not call WatchCollection for a collection
            // assigned after WatchProperties has run.
            protected set
            {
                if (!object.Equals(representedVariables, value))
                {
                    representedVariables = value;
                    RaisePropertyChanged("RepresentedVariables");
                }
            }
        }

        private ObservableCollection<RepresentedVariableGroup> representedVariableGroups = new ObservableCollection<RepresentedVariableGroup>();

        public ObservableCollection<RepresentedVariableGroup> RepresentedVariableGroups
        {
            get
            {
                return representedVariableGroups;
            }
            protected set
            {
                if (!object.Equals(representedVariableGroups, value))
                {
                    representedVariableGroups = value;
                    RaisePropertyChanged("RepresentedVariableGroups");
                }
            }
        }

        /// <summary>
        /// Static, so a single list is shared by every scheme instance, and ChildTypesAccepted
        /// returns it as is.
        /// </summary>
        private static Collection<Guid> childTypesAccepted = new Collection<Guid>
        {
        DdiItemType.RepresentedVariable,
        DdiItemType.RepresentedVariableGroup
        };

        public override Collection<Guid> ChildTypesAccepted
        {
            get
            {
                return childTypesAccepted;
            }
        }

        protected override void WatchProperties()
        {
            if (!VersionableBase.DisableChangeTracking)
            {
                WatchCollection(RepresentedVariables, "RepresentedVariables");
                WatchCollection(RepresentedVariableGroups, "RepresentedVariableGroups");
                base.WatchProperties();
            }
        }

        public override Guid ItemType
        {
            get
            {
                return DdiItemType.RepresentedVariableScheme;
            }
        }

        /// <summary>
        /// Returns the base children, then every variable, then every group, each in its
        /// collection's order.
        /// </summary>
        public override ChildItemCollection GetChildren()
        {
            ChildItemCollection result = base.GetChildren();
            foreach (var item in RepresentedVariables)
            {
                result.Add(item);
            }
            foreach (var item in RepresentedVariableGroups)
            {
                result.Add(item);
            }
            return result;
        }

        /// <summary>
        /// Dispatches on child.ItemType; a child of any other type gets only the base replacement
        /// count.
        /// </summary>
        public override int ReplaceChild(IdentifierTriple toReplace, IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            var numReplaced = base.ReplaceChild(toReplace, child);

            if (child.ItemType == DdiItemType.RepresentedVariable)
            {
                numReplaced += RepresentedVariables.ReplaceChild(toReplace, child);
            }
            if (child.ItemType == DdiItemType.RepresentedVariableGroup)
            {
                numReplaced += RepresentedVariableGroups.ReplaceChild(toReplace, child);
            }
            return numReplaced;
        }

        /// <summary>
        /// Children of any other type are ignored without an error, and the base AddChild is not
        /// called.
        /// </summary>
        public override void AddChild(IVersionable child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }

            if (child is RepresentedVariable)
            {
                RepresentedVariables.Add(child as RepresentedVariable);
            }
            else if (child is RepresentedVariableGroup)
            {
                RepresentedVariableGroups.Add(child as RepresentedVariableGroup);
            }
        }

        /// <summary>
        /// An overload, not an override: it removes by object and returns a bool, while the
        /// IdentifierTriple overload below returns a count.
        /// </summary>
        public bool RemoveChild(IVersionable child)
        {
            return VersionableBase.RemoveChildHelper(child, RepresentedVariables, RepresentedVariableGroups);
        }

        public override int RemoveChild(IdentifierTriple child)
        {
            if (child == null)
            {
                throw new ArgumentNullException("child");
            }
            // The result is the base count added to the helper's count over both collections.
            return base.RemoveChild(child) + IdentifiableBase.RemoveChildHelper(child, RepresentedVariables, RepresentedVariableGroups);
        }
    }
}
