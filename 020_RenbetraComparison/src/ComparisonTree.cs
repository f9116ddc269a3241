/*
 * Holds a tree of comparison nodes and a Guid-keyed index over them. Each node links both to its
 * parent and to its children, and nothing here keeps those two links or the index in step.
 */
using Ixvoria.Renbetra.Model;

namespace Renbetra.Comparison
{
    public class ComparisonNode
    {
        public Guid Key { get; set; }
        public IVersionable? Item { get; set; }
        public string NodeType { get; set; }
        public string MatchName { get; set; }
        public string DisplayLabel { get; set; }
        public string TypeLabel { get; set; }
        public bool IsContainer { get; set; }
        /// <summary>
        /// True only when an item is attached and reports itself as not populated. A node with no
        /// item counts as known.
        /// </summary>
        public bool IsContentUnknown { get { return this.Item is not null && this.Item.IsPopulated == false; } }
        public List<Guid> WrapperIds { get; } = new();
        public ComparisonNode? Parent { get; set; }
        public List<ComparisonNode> Children { get; } = new();
    }

    public class ComparisonTree
    {
        public ComparisonNode? Root { get; set; }
        public Dictionary<Guid, ComparisonNode> Index { get; } = new();
    }
}
