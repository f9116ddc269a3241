/*
 * Extension methods that turn repository search results or item metadata into navigator tree
 * nodes, each a RepositoryItemNode bound to the given client.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Navigator.NodeTypes;
using Ixvoria.Renbetra.Model.Ddi;
using System.Collections.Concurrent;

namespace Ixvoria.Renbetra.ViewModel.Navigator
{
    public static class NavigatorExtensions
    {
        /// <summary>
        /// Every result becomes a node with no parent and no placeholder, and no formatter check is
        /// made.
        /// </summary>
        public static Collection<Ixvoria.Renbetra.Navigator.NodeTypes.Node> ToNodes(this SearchResponse response, RepositoryClientBase client)
        {
            Collection<Ixvoria.Renbetra.Navigator.NodeTypes.Node> retVal = new Collection<Ixvoria.Renbetra.Navigator.NodeTypes.Node>();

            foreach (var result in response.Results)
            {
                var node = new RepositoryItemNode(result, null, client);
                retVal.Add(node);
            }

            return retVal;
        }

        public static Collection<Node> ToNodes(this Collection<RepositoryItemMetadata> items, Node parentItem, RepositoryClientBase client, bool addPlaceholders)
        {
            Collection<Node> retVal = new Collection<Node>();

            var formatPool = ItemFormatPool.Instance;

            foreach (var item in items)
            {
                var node = new RepositoryItemNode(item, parentItem, client);
                IItemFormatter formatter = formatPool.GetFormatterForType(item.ItemType);

                // Items whose type has no formatter in ItemFormatPool are left out of the result
                // entirely.
                if (formatter != null)
                {

                    if (addPlaceholders)
                    {
                        // A PlaceholderNode child is added only when requested and when the
                        // formatter reports at least one referenced type, so the node already has
                        // one child although none are loaded here.
                        if (formatter.GetReferencedTypes(item.ItemType).Length > 0)
                        {
                            node.Children.Add(new PlaceholderNode(node));
                        }
                    }

                    retVal.Add(node);
                }

            }

            return retVal;

        }
    }
}
