/*
 * Navigation mode that follows a fixed route through the repository. The repository node lists
 * items of the top-level types. A checkout or versionable-provider node gets its children from the
 * first LimitedPath whose ParentType equals its item type. When a checkout collection is supplied,
 * checkouts folder nodes list those checkouts before any other test is made.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using Ixvoria.Renbetra.Navigator.Modes;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.ViewModel.Navigator.Modes
{
    public class LimitedPathModeBase : NavigationModeBase
    {
        /// <summary>
        /// Returns the live list itself, so paths added to it change what GetChildItems and
        /// IncludedTypes see.
        /// </summary>
        public List<LimitedPath> Paths
        {
            get
            {
                return paths;
            }
        }

        public Guid TargetType { get; set; }

        private List<Guid> topLevelTypes = new List<Guid>();

        private List<LimitedPath> paths = new List<LimitedPath>();

        /// <summary>
        /// Leaves checkouts null, so GetChildItems never takes its checkouts folder branch for
        /// modes built this way.
        /// </summary>
        public LimitedPathModeBase(string name, Guid targetType, int weight, params Guid[] topLevelTypes)
        {
            Name = name;
            Weight = weight;
            TargetType = targetType;
            
            foreach(var item in topLevelTypes)
            {
                this.topLevelTypes.Add(item);
            }
        }

        private Collection<LocalCheckout> checkouts;

        public LimitedPathModeBase(string name, Guid targetType, int weight, Collection<LocalCheckout> checkouts, params Guid[] topLevelTypes)
        {
            Name = name;
            Weight = weight;
            TargetType = targetType;

            this.checkouts = checkouts;

            foreach(var item in topLevelTypes) 
            {
                this.topLevelTypes.Add(item);
            }
        }

        public override bool AreChildrenRemote(Ixvoria.Renbetra.Navigator.NodeTypes.Node item)
        {
            return item.AreChildrenRemote;
        }

        public override Collection<Node> GetChildItems(Node item)
        {
            var retVal = new Collection<Node>();

            var f = item as CheckoutsFolderNode;
            if (f != null && checkouts != null) 
            {
                return f.GetCheckouts(f, checkouts);
            }

            if (item is RepositoryNode)
            {
                var first = true;
                // first stays true unless the first top-level type is the target type; for
                // example, top-level {T, U} with TargetType T passes false to GetChildrenOfType.
                if (topLevelTypes.Count > 0 && topLevelTypes[0] == TargetType)
                {
                    first = false;
                }

                return GetChildrenOfType(topLevelTypes.ToArray(), item, first);
            }
            else if ((item as CheckoutNode) != null || (item as IVersionableProvider) != null)
            {
                // Only the first matching path is invoked; with no match the loop body never runs
                // and the empty retVal is returned.
                var paths = Paths.Where(p => p.ParentType == item.ItemType);

                if (paths != null)
                {
                    foreach (var path in paths)
                    {
                        return path.GetChildren.Invoke(item);
                    }
                }
                else
                {
                    return new Collection<Node>();
                }
            }
            else
            {
                var tn = item as TypeNode;
                if (tn != null)
                {
                    return GetChildrenOfType(item.ItemType, item, false);
                }
            }

            return retVal;
        }

        public override Guid[] IncludedTypes
        {
            get
            {
                var types = new List<Guid>();

                foreach (var t in topLevelTypes)
                {
                    types.Add(t);
                }

                foreach (var p in Paths)
                {
                    types.Add(p.TargetType);
                }

                // Top-level types come before path targets, and Distinct keeps first-seen order;
                // for example, top-level {A, B} with paths targeting B and C gives {A, B, C}. The
                // mode's own TargetType appears only if it is among these.
                return types.Distinct().ToArray();
            }
        }
    }
}
