/*
 * Tree node wrapping an item already held in memory, so GetVersionable returns it without going to
 * a client. It applies the same auto-expand rules as RepositoryItemNode and takes its header from
 * the item, falling back to the type label.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Serialization;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using System.Collections.Generic;
using Ixvoria.Renbetra.ViewModel.Navigator;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class VersionableNode : Node, IVersionableProvider
    {
        public IVersionable Item { get; set; }

        public IVersionable GetVersionable()
        {
            return Item;
        }

        public VersionableNode(IVersionable item, Node parent)
        {
            Identifier = item.CompositeId.ToString();
            ItemType = item.ItemType;
            Parent = parent;
            AreChildrenEditable = true;
            AreChildrenRemote = false;

            Item = item;



            // Metadata is rebuilt by Item.GetMetadata() on each access, so Item must be set first,
            // as it is just above.
            if (Metadata.ItemType == DdiItemType.CategoryScheme)
            {
                AutoExpandChildren = false;
            }

            if (Parent != null &&
                Metadata.ItemType == Parent.ItemType)
            {
                AutoExpandChildren = false;
            }

            SetHeader();
        }

        void SetHeader()
        {
            Header = Item.GetHeader(false);
            if (string.IsNullOrEmpty(Header))
            {
                Header = ItemFormatPool.Instance.GetLabelForItemType(Item.ItemType);
            }
        }

        public RepositoryItemMetadata Metadata
        {
            get
            {
                return Item.GetMetadata();
            }
        }

        /// <summary>
        /// Collects the item of each ancestor that provides one, nearest first, and returns the
        /// last one, which is the topmost. With no such ancestor it returns this node's own item.
        /// RepositoryItemNode ancestors may load their item from a client here.
        /// </summary>
        IVersionable GetTopParentItem()
        {
            Node node = this;
            var stack = new List<IVersionable>();
            stack.Add(Item);

            while (node.Parent != null)
            {
                var versionableProvider = node.Parent as IVersionableProvider;

                if (versionableProvider != null)
                {
                    stack.Add(versionableProvider.GetVersionable());
                }

                node = node.Parent;
            }

            return stack[stack.Count - 1];
        }
    }
}
