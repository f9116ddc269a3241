/*
 * Base for navigation modes that show only a fixed list of item types. The constructor stores the
 * name, weight, checkouts and types. GetChildItems puts a checkouts folder's checkouts under that
 * folder. It gives each repository or checkout node one type node per stored type, and fills a
 * type node with items of that type. IncludedTypes returns the stored array.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.ViewModel.Navigator;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Navigator.Modes
{
    public abstract class LimitedTypeModeBase : NavigationModeBase
    {
        private Guid[] types;
        private Collection<LocalCheckout> checkouts;

        public LimitedTypeModeBase(string name, int weight, Collection<LocalCheckout> checkouts, params Guid[] types)
            : base()
        {
            this.Name = name;
            this.Weight = weight;
            this.checkouts = checkouts;
            
            // The params array is stored as given, so a call with no types leaves an empty list.
            this.types = types;
        }

        public override bool AreChildrenRemote(Node item)
        {
            return item.AreChildrenRemote;
        }

        public override Collection<Node> GetChildItems(Node item)
        {
            bool addPlaceholders = true;

            Collection<Node> returnItems = new Collection<Node>();

            CheckoutsFolderNode cfi = item as CheckoutsFolderNode;
            // The checkouts folder test comes first and returns at once.
            if (cfi != null)
            {
                return cfi.GetCheckouts(cfi, this.checkouts);
            }

            if (item is RepositoryNode || item is CheckoutNode)
            {
                // Types {A, B} give two TypeNodes under the item, each with placeholders.
                foreach (Guid type in this.types)
                {
                    returnItems.Add(new TypeNode(type, item, addPlaceholders));
                }
            }
             else if (item is TypeNode)
            {
                // Item lists under a type node are built without placeholders.
                return GetChildrenOfType(item.ItemType, item, false);
            }
             
            return returnItems;
        }

        public override Guid[] IncludedTypes
        {
            get { return this.types; }
        }
    }
}
