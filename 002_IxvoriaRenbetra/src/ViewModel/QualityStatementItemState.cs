namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A class representing a quality statement item's state.
    /// </summary>
    public class QualityStatementItemState
    {
        /// <summary>
        /// Gets or sets the visibility.
        /// </summary>
        /// <value>
        /// The visibility.
        /// </value>
        public QualityStatementItemVisibility Visibility { get; set; }

        /// <summary>
        /// Gets or sets the weight.
        /// </summary>
        /// <value>
        /// The weight.
        /// </value>
        public int? Weight { get; set; }
    }
}
