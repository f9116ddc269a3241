using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison
{
    /// <summary>
    /// The result of comparing two versions of a survey.
    /// </summary>
    public class ComparisonResult
    {
        /// <summary>
        /// The root of the change tree.
        /// </summary>
        public ChangeNode Root
        {
            get;
            set;
        }

        /// <summary>
        /// The identifier of the old survey.
        /// </summary>
        public IdentifierTriple OldItemId
        {
            get;
            set;
        }

        /// <summary>
        /// The identifier of the new survey.
        /// </summary>
        public IdentifierTriple NewItemId
        {
            get;
            set;
        }

        /// <summary>
        /// Summary counts of changes detected.
        /// </summary>
        public ComparisonSummary Summary { get; } = new ComparisonSummary();

        /// <summary>
        /// All nodes in the change tree, including the root.
        /// </summary>
        public List<ChangeNode> AllNodes { get; } = new List<ChangeNode>();

        /// <summary>
        /// True if any structural changes were detected (added, removed, modified, or moved).
        /// </summary>
        public bool HasChanges => Summary.AddedCount > 0
                                || Summary.RemovedCount > 0
                                || Summary.ModifiedCount > 0
                                || Summary.MovedCount > 0;
    }
}
