/*
 * Extends the generic field comparison for code lists by comparing their codes as option lists,
 * then recursing into the child codes of codes that appear in both lists. The generic comparison
 * always runs first. The code comparison runs only when both items are populated CodeLists. Each
 * level adds one CompareCodeOptions call, with a field name that names its parent code.
 */
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
    /// <summary>
    /// Richer field comparison for code lists (option values compared at every level).
    /// </summary>
    public class CodeListFieldComparer : IFieldComparer
    {
        public void Compare(ChangeNode node, IVersionable oldItem, IVersionable newItem)
        {
            GenericFieldComparer.Instance.Compare(node, oldItem, newItem);

            var oldCl = oldItem as CodeList;
            var newCl = newItem as CodeList;
            if (oldCl == null || newCl == null)
            {
                return;
            }

            // When either list is not populated, only the generic comparison's entries remain.
            if (!oldCl.IsPopulated || !newCl.IsPopulated)
            {
                return;
            }

            CompareCodeLevel("Codes", oldCl.Codes, newCl.Codes, node.FieldChanges);
        }

        private static void CompareCodeLevel(string fieldName
            , ICollection<Code> oldCodes
            , ICollection<Code> newCodes
            , List<FieldChange> results)
        {
            // Options are compared even when one collection is null, because GetOptions turns null
            // into an empty list. Recursion, however, needs both collections.
            ComparisonValues.CompareCodeOptions(fieldName
                , GetOptions(oldCodes)
                , GetOptions(newCodes)
                , results);

            if (oldCodes == null || newCodes == null)
            {
                return;
            }

            // Recursion follows only codes found in both lists by Value, and only when either side
            // has children. For example, code "3" with children gives the field "Codes under 3",
            // while an added or removed code brings no child comparison.
            foreach (var newCode in newCodes)
            {
                if (newCode == null)
                {
                    continue;
                }

                var oldCode = FindByValue(oldCodes, newCode.Value);
                if (oldCode == null)
                {
                    continue;
                }

                if (oldCode.ChildCodes.Count > 0 || newCode.ChildCodes.Count > 0)
                {
                    CompareCodeLevel(string.Format("Codes under {0}", newCode.Value)
                        , oldCode.ChildCodes
                        , newCode.ChildCodes
                        , results);
                }
            }
        }

        /// <summary>
        /// A linear search by exact value that returns the first match, so with duplicate values
        /// only the first occurrence is paired.
        /// </summary>
        private static Code FindByValue(ICollection<Code> codes, string value)
        {
            foreach (var c in codes)
            {
                if (c != null && c.Value == value)
                {
                    return c;
                }
            }

            return null;
        }

        private static List<KeyValuePair<string, string>> GetOptions(ICollection<Code> codes)
        {
            var result = new List<KeyValuePair<string, string>>();
            if (codes == null)
            {
                return result;
            }

            foreach (var code in codes)
            {
                if (code == null)
                {
                    continue;
                }

                // The label is the category's best plain text, or empty when there is no category.
                // A null value becomes an empty string, so null and "" values compare as equal.
                var label = code.Category == null
                    ? string.Empty
                    : ComparisonValues.GetBestPlainText(code.Category.Label);
                result.Add(new KeyValuePair<string, string>(code.Value ?? string.Empty, label));
            }

            return result;
        }
    }
}
