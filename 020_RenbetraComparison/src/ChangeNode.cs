using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Comparison
{
    /// <summary>
    /// A node in the change tree, which is used to display the changes.
    /// </summary>
    public class ChangeNode
    {
        public ChangeKind Kind
        {
            get;
            set;
        }

        public string NodeType
        {
            get;
            set;
        }

        public Guid ItemType
        {
            get;
            set;
        }

        public bool IsContainer
        {
            get;
            set;
        }

        public string DisplayLabel
        {
            get;
            set;
        }

        /// <summary>
        /// The plain-text construct name of the item.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        public string TypeLabel
        {
            get;
            set;
        }

        public Guid Identifier
        {
            get;
            set;
        }

        /// <summary>
        /// Identifier in the old survey. Null for an added item.
        /// </summary>
        public IdentifierTriple OldId
        {
            get;
            set;
        }

        /// <summary>
        /// Identifier in the new survey. Null for a removed item.
        /// </summary>
        public IdentifierTriple NewId
        {
            get;
            set;
        }

        public IVersionable OldItem
        {
            get;
            set;
        }

        public IVersionable NewItem
        {
            get;
            set;
        }

        public List<FieldChange> FieldChanges { get; } = new List<FieldChange>();

        public List<ChangeNode> Children { get; } = new List<ChangeNode>();

        /// <summary>
        /// Describes the position change for a node whose Kind is Moved.
        /// </summary>
        public MoveInfo Move
        {
            get;
            set;
        }

        public ChangeNode Parent
        {
            get;
            set;
        }

        /// <summary>
        /// Set on ancestors of added/removed/modified/moved nodes, to support pruning unchanged branches.
        /// </summary>
        public bool HasChangesInSubtree { get; set; }

        /// <summary>
        /// True if this node has field changes, so that a report can highlight it.
        /// </summary>
        public bool HasFieldChanges => FieldChanges.Count > 0;

        /// <summary>
        /// Every item id this construct occupies, old and new.
        /// </summary>
        /// <remarks>
        /// <see cref="Identifier"/> is a single id; this set holds all ids the node relates to.
        /// </remarks>
        public HashSet<Guid> RelatedItemIds { get; } = new HashSet<Guid>();
    }
}
