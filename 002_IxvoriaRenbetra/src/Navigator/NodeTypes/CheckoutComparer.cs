/*
 * Orders checkout nodes for display: first by a sort rank that the item formatter gives for each
 * item type, then by item type, then by display label using natural sort. It returns 0 at once
 * when both arguments are the same instance.
 */
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;
using Ixvoria.Renbetra.Model.Ddi;

namespace Ixvoria.Renbetra.Navigator.NodeTypes
{
    public class CheckoutComparer : IComparer<CheckoutNode>
    {
        IComparer<string> stringComparer = new NaturalSortComparer<string>();
        public int Compare(CheckoutNode x, CheckoutNode y)
        {
            if (ReferenceEquals(x, y))
            {
                return 0;
            }

            // Check if the ItemTypes are two we want to sort.
            int xOrder = 0;
            int yOrder = 0;

            // Both ranks come from the formatter found for x's ItemType, applied to each node's
            // metadata type. When no formatter exists, both ranks stay 0 and the comparison falls
            // through to the type check.
            IItemFormatter xFormat = ItemFormatPool.Instance.GetFormatterForType(x.ItemType);
            if (xFormat != null)
            {
                xOrder = xFormat.GetSortOrder(x.Metadata.ItemType);
                yOrder = xFormat.GetSortOrder(y.Metadata.ItemType);
            }


            if (xOrder < yOrder)
            {
                return -1;
            }
            if (xOrder > yOrder)
            {
                return 1;
            }


            // Sort them by type.
            if (x.Metadata.ItemType.CompareTo(y.Metadata.ItemType) != 0)
            {
                return x.Metadata.ItemType.CompareTo(y.Metadata.ItemType);
            }

            // Otherwise, sort them alphabetically.
            return stringComparer.Compare(x.Metadata.DisplayLabel, y.Metadata.DisplayLabel);
        }
    }
}
