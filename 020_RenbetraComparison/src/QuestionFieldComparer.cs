/*
 * Compares questions and question grids. Describable fields are compared first, and then
 * type-specific content is appended to the node's field changes. For questions this covers three
 * multilingual texts, fill aliases taken from double-brace markers, and response domains. For
 * grids it covers two texts, response domains, per-dimension code options and the dimension count.
 * If the two items are not both questions or both grids, only describable fields are compared.
 */
using System.Text.RegularExpressions;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
    public class QuestionFieldComparer : IFieldComparer
    {
        /// <summary>
        /// Captures one or more non-brace characters between double braces. For example, "{{ name
        /// }}" yields " name ", which is later trimmed to "name".
        /// </summary>
        private static readonly Regex FillRegex = new(@"\{\{([^}]+)\}\}", RegexOptions.Compiled);

        public void Compare(Renbetra.Comparison.ChangeNode node, Ixvoria.Renbetra.Model.IVersionable oldItem, Ixvoria.Renbetra.Model.IVersionable newItem)
        {
            GenericFieldComparer.CompareDescribableFields(node, oldItem, newItem);

            if (oldItem is Question oldQuestion && newItem is Question newQuestion)
            {
                CompareQuestionContent(oldQuestion, newQuestion, node.FieldChanges);
                return;
            }

            if (oldItem is QuestionGrid oldGrid && newItem is QuestionGrid newGrid)
            {
                CompareQuestionGridContent(oldGrid, newGrid, node.FieldChanges);
            }
        }

        internal static void CompareQuestionContent(Question? oldQuestion, Question? newQuestion, List<FieldChange> results)
        {
            ComparisonValues.CompareMultilingual("Question text", oldQuestion?.QuestionText, newQuestion?.QuestionText, results);
            ComparisonValues.CompareMultilingual("Interviewer instructions", oldQuestion?.InterviewerInstructions, newQuestion?.InterviewerInstructions, results);
            ComparisonValues.CompareMultilingual("Question intent", oldQuestion?.QuestionIntent, newQuestion?.QuestionIntent, results);
            CompareFills(oldQuestion, newQuestion, results);
            ComparisonValues.CompareResponseDomainLists(oldQuestion?.ResponseDomains, newQuestion?.ResponseDomains, results);
        }

        internal static void CompareQuestionGridContent(QuestionGrid? oldGrid, QuestionGrid? newGrid, List<FieldChange> results)
        {
            ComparisonValues.CompareMultilingual("Question text", oldGrid?.QuestionText, newGrid?.QuestionText, results);
            ComparisonValues.CompareMultilingual("Interviewer instructions", oldGrid?.InterviewerInstructions, newGrid?.InterviewerInstructions, results);
            ComparisonValues.CompareResponseDomainLists(oldGrid?.ResponseDomains, newGrid?.ResponseDomains, results);
            CompareGridDimensions(oldGrid, newGrid, results);
        }

        internal static void CompareGridDimensions(QuestionGrid? oldGrid, QuestionGrid? newGrid, List<FieldChange> results)
        {
            // A null grid counts as zero dimensions, so adding or removing a whole grid shows up
            // as a count change.
            int oldCount = oldGrid?.Dimensions.Count ?? 0;
            int newCount = newGrid?.Dimensions.Count ?? 0;
            // Only positions both sides share are compared option by option. For example, 3 old
            // and 2 new dimensions compares dimensions 1 and 2, then reports "3" to "2" as the
            // grid dimensions. The null-forgiving operators rely on min being above zero only when
            // both grids are non-null.
            int min = Math.Min(oldCount, newCount);

            for (int i = 0; i < min; i++)
            {
                CodeDomain? oldDomain = oldGrid!.Dimensions[i].CodeDomain;
                CodeDomain? newDomain = newGrid!.Dimensions[i].CodeDomain;
                // Positions where neither dimension has a code domain are skipped. A domain on
                // only one side is still compared.
                if (oldDomain is null && newDomain is null)
                {
                    continue;
                }

                // Labels are 1-based, so index 0 is reported as "Dimension 1 options".
                ComparisonValues.CompareCodeOptions($"Dimension {i + 1} options", ComparisonValues.GetComparableCodes(oldDomain), ComparisonValues.GetComparableCodes(newDomain), results);
            }

            if (oldCount != newCount)
            {
                ComparisonValues.CompareValue("Grid dimensions", oldCount.ToString(), newCount.ToString(), results);
            }
        }

        internal static void CompareFills(Question? oldQuestion, Question? newQuestion, List<FieldChange> results)
        {
            List<string> oldFills = GetFillAliases(oldQuestion);
            List<string> newFills = GetFillAliases(newQuestion);

            // Both lists are sorted, so reordering fills within the text causes no change. When
            // the sets differ, the full old and new lists are shown joined with ", ".
            if (!oldFills.SequenceEqual(newFills))
            {
                ComparisonValues.CompareValue("Fills", string.Join(", ", oldFills), string.Join(", ", newFills), results);
            }
        }

        private static List<string> GetFillAliases(Question? question)
        {
            List<string> results = new();
            if (question is null)
            {
                return results;
            }

            // Aliases are gathered across every language that has a value, so an alias used in
            // several languages is listed once.
            foreach (string lang in question.QuestionText.KeysWithValues)
            {
                string text = question.QuestionText.GetPlainTextForLanguage(lang) ?? string.Empty;
                foreach (Match match in FillRegex.Matches(text))
                {
                    string alias = match.Groups[1].Value.Trim();
                    if (!results.Contains(alias))
                    {
                        results.Add(alias);
                    }
                }
            }

            // The sort ignores case, but the duplicate check above is case-sensitive, so "Name"
            // and "name" both remain in the list.
            results.Sort(StringComparer.OrdinalIgnoreCase);
            return results;
        }
    }
}
