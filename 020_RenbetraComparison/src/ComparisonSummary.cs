namespace Renbetra.Comparison
{
    /// <summary>
    /// Summary counts of nodes in the change tree by change kind.
    /// </summary>
    public class ComparisonSummary
    {
        /// <summary>
        /// These counts are set by whoever builds the tree. Nothing in this class checks them
        /// against AllNodes.
        /// </summary>
        public int AddedCount
        {
            get;
            set;
        }

        public int RemovedCount
        {
            get;
            set;
        }

        public int ModifiedCount
        {
            get;
            set;
        }

        public int MovedCount
        {
            get;
            set;
        }
    }
}
