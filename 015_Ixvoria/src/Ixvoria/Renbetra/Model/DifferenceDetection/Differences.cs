using System.Collections.ObjectModel;
using System.Linq;
using System.Text;

using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.DifferenceDetection
{
    /// <summary>
    /// Describes a difference from another item.
    /// </summary>
    public class Difference
    {
        /// <summary>
        /// The label of the item that is different.
        /// </summary>
        public string ItemLabel { get; set; }

        /// <summary>
        /// The name of the property that is different.
        /// </summary>
        public string PropertyName { get; set; }

        /// <summary>
        /// The type of difference: added, removed, changed.
        /// </summary>
        public DifferenceType DifferenceType { get; set; }

        /// <summary>
        /// The old value, if discoverable.  May be Null.
        /// </summary>
        public string OldValue { get; set; }

        /// <summary>
        /// The new value
        /// </summary>
        public string NewValue { get; set; }

        /// <summary>
        /// If an item was added, this contains the item.
        /// </summary>
        public IVersionable AddedItem { get; set; }

        /// <summary>
        /// The required version responsibility.
        /// </summary>
        public string VersionResponsibility { get; set; }

        /// <summary>
        /// The rationale for this version responsibility.
        /// </summary>
        public MultilingualString VersionRationale { get; set; }
    }

    /// <summary>
    /// This class encapsulates differences between two items.
    /// </summary>
    public class DifferenceResult
    {
        /// <summary>
        /// Always non-null, so the null checks in the text getters never trigger.
        /// </summary>
        Collection<Difference> diffsField = new Collection<Difference>();

        /// <summary>
        /// A full set of differences between two items.
        /// </summary>
        public Collection<Difference> Diffs { get { return diffsField; } }

        /// <summary>
        /// A text version of the diff that can be passed to a diffing tool like TortoiseMerge.  This puts the old value at the top.
        /// </summary>
        public string DiffOldText
        {
            // Each diff writes a header line, the old value, and a blank line. A blank old value
            // becomes an empty line, so the old and new texts line up block by block.
            get
            {
                if (Diffs == null) return null;

                StringBuilder diffText = new StringBuilder();
                // Display all the attribute differences.
                foreach (var curDiff in Diffs)
                {
                    string itemDisplayLabel = curDiff.ItemLabel;
                    // Example: ItemLabel "Q1" with PropertyName "Label" gives the header "Q1
                    // Label".
                    if (!string.IsNullOrWhiteSpace(curDiff.PropertyName))
                    {
                        itemDisplayLabel = curDiff.ItemLabel + " " + curDiff.PropertyName;
                    }

                    string displayValue = string.IsNullOrWhiteSpace(curDiff.OldValue) ? string.Empty : curDiff.OldValue;
                    diffText.AppendLine(itemDisplayLabel);
                    diffText.AppendLine(displayValue);
                    diffText.AppendLine();
                }

                return diffText.ToString();
            }
        }

        /// <summary>
        /// A text version of the diff that can be passed to a diffing tool like TortoiseMerge.  This puts the new value at the top.
        /// </summary>
        public string DiffNewText
        {
            // Added entries get two blank lines after them and other entries get one, so blocks
            // here can be longer than in DiffOldText.
            get
            {
                if (Diffs == null) return null;

                StringBuilder diffText = new StringBuilder();

                // Display all the attribute differences.
                foreach (var curDiff in Diffs)
                {
                    string itemDisplayLabel = curDiff.ItemLabel;
                    if (!string.IsNullOrWhiteSpace(curDiff.PropertyName))
                    {
                        itemDisplayLabel = curDiff.ItemLabel + " " + curDiff.PropertyName;
                    }

                    diffText.AppendLine(itemDisplayLabel);
                    if (curDiff.DifferenceType == DifferenceType.Added)
                    {
                        // The type label is included only when the added item itself is available.
                        if (curDiff.AddedItem != null)
                        {
                            string itemTypeLabel = ItemFormatPool.Instance.GetLabelForItemType(curDiff.AddedItem.ItemType);
                            diffText.AppendLine(string.Format("+ {0}: {1}", itemTypeLabel, curDiff.NewValue));
                        }
                        else
                        {
                            diffText.AppendLine(string.Format("+ {0}", curDiff.NewValue));
                        }
                        diffText.AppendLine();
                    }
                    else if (curDiff.DifferenceType == DifferenceType.Removed)
                    {
                        diffText.AppendLine(string.Format("- {0}", curDiff.OldValue));
                    }
                    else
                    {
                        diffText.AppendLine(curDiff.NewValue);
                    }
                    diffText.AppendLine();
                }

                return diffText.ToString();
            }
        }
    }
}
