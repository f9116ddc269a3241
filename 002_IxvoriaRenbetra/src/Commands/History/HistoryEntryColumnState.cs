namespace Ixvoria.Renbetra.Commands.History
{
    /// <summary>
    /// The drawing state of a history entry in one visualization column.
    /// </summary>
    public class HistoryEntryColumnState
    {
        /// <summary>
        /// Gets or sets a value indicating whether a dot is drawn.
        /// </summary>
        public bool HasDot { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a line is drawn upward.
        /// </summary>
        public bool HasUp { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a line is drawn downward.
        /// </summary>
        public bool HasDown { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a line is drawn to the left.
        /// </summary>
        public bool HasLeft { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether a line is drawn to the right.
        /// </summary>
        public bool HasRight { get; set; }
    }
}
