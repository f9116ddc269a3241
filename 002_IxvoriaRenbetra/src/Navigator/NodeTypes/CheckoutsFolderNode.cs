/*
 * Container node under which checkouts are listed. GetCheckouts fetches repository descriptions
 * for all given checkouts in one call and builds a CheckoutNode, with a loading placeholder child,
 * for each checkout that has metadata. It then sorts them with CheckoutComparer and returns them
 * as plain Nodes.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.AppModel;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.ViewModel.Navigator;
using IdentifierTriple = Ixvoria.Renbetra.Model.Utility.IdentifierTriple;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class CheckoutsFolderNode : Node, IHaveClient
    {
        public RepositoryClientBase Client => this.localClient;

        RepositoryClientBase localClient;

        public CheckoutsFolderNode(Node parent, string headerText, RepositoryClientBase localClient)
        {
            this.Identifier = "Checkouts";
            this.Parent = parent;
            this.localClient = localClient;
            this.ItemType = GuiItemType.CheckoutsFolder;
            this.AreChildrenRemote = true;

            this.Header = headerText;
        }

        public Collection<Node> GetCheckouts(Node parent, Collection<LocalCheckout> checkouts)
        {
            var checkoutNodes = new List<CheckoutNode>();
            // The result is read by index in step with checkouts, so entry i must describe
            // checkouts[i].
            var metadata = this.localClient.GetRepositoryItemDescriptions(ToIdentifierCollection(checkouts));

            for (var i = 0; i < checkouts.Count; i++)
            {
                if (metadata[i] == null)
                {
                    // We downloaded a LocalCheckout from the repository, but no such item was present at the client.
                    // This happens when items are pulled from a remote repository.
                    continue;
                }

                // Nodes are attached to the parent argument, not to this folder node.
                var node = new CheckoutNode(checkouts[i], metadata[i], parent, this.localClient);
                node.Metadata = metadata[i];
                // The placeholder, labelled Loading..., gives each node a child to show before its
                // real children are fetched.
                node.Children.Add(new PlaceholderNode(node));

                checkoutNodes.Add(node);
            }

            CheckoutComparer comparer = new CheckoutComparer();
            checkoutNodes.Sort(comparer);

            // Copying into a Collection<Node> is needed because a List<CheckoutNode> cannot be
            // returned as that type.
            var sortedNodes = new Collection<Node>();
            foreach (var checkoutNode in checkoutNodes)
            {
                sortedNodes.Add(checkoutNode);
            }

            return sortedNodes;
        }

        /// <summary>
        /// Takes each checkout's CompositeId in enumeration order, keeping the index alignment that
        /// GetCheckouts relies on.
        /// </summary>
        public static Collection<IdentifierTriple> ToIdentifierCollection(IEnumerable<LocalCheckout> checkouts)
        {
            var identifiers = new Collection<IdentifierTriple>();
            foreach (var c in checkouts)
            {
                identifiers.Add(c.CompositeId);
            }

            return identifiers;
        }

    }
}
