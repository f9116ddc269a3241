/*
 * Declares per-node-type comparison settings as plain data: whether a node type is a container,
 * delegates that select member items and a match name, and a list of reference summaries, each
 * pairing a field name with an item selector.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Comparison
{
    public class ComparisonDescriptor
    {
        public string NodeType { get; set; }
        public bool IsContainer { get; set; }
        public Func<IVersionable, IEnumerable<IVersionable>>? Members { get; set; }
        public bool RecurseMembers { get; set; }
        public Func<IVersionable, string>? MatchName { get; set; }
        public List<ReferenceSummaryDescriptor> ReferenceSummaries { get; set; }
    }

    public class ReferenceSummaryDescriptor
    {
        /// <summary>
        /// Both values are stored as given with no null check, and neither can be changed after
        /// construction.
        /// </summary>
        public ReferenceSummaryDescriptor(string fieldName, Func<IVersionable, IEnumerable<IVersionable>> items)
        {
            FieldName = fieldName;
            Items = items;
        }

        public string FieldName { get; }
        public Func<IVersionable, IEnumerable<IVersionable>> Items { get; }
    }
}
