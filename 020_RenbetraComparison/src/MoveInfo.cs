namespace Renbetra.Comparison
{
    /// <summary>
    /// Information about a change in position or parent of a node.
    /// </summary>
    public class MoveInfo
    {
        /// <summary>
        /// True when the parent changed. When false, only the index within the same parent changed.
        /// </summary>
        public bool IsReparent
        {
            get;
            set;
        }

        public string OldParentLabel
        {
            get;
            set;
        }

        public string NewParentLabel
        {
            get;
            set;
        }

        /// <summary>
        /// Index among the parent's children before and after the move.
        /// </summary>
        public int OldIndex
        {
            get;
            set;
        }

        public int NewIndex
        {
            get;
            set;
        }
    }
}
