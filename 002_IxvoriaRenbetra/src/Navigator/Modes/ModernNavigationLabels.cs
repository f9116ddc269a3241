namespace Ixvoria.Renbetra.Navigator.Modes
{
    /// <summary>
    /// The labels used by the modern navigation.
    /// </summary>
    public class ModernNavigationLabels
    {
        /// <summary>
        /// Gets or sets the studies label.
        /// </summary>
        public string StudiesLabel { get; set; } = "Studies";

        /// <summary>
        /// Gets or sets the data capture label.
        /// </summary>
        public string DataCaptureLabel { get; set; } = "Data Capture";

        /// <summary>
        /// Gets or sets the data label.
        /// </summary>
        public string DataLabel { get; set; } = "Data";

        /// <summary>
        /// Gets or sets the foundational label.
        /// </summary>
        public string FoundationalLabel { get; set; } = "Foundational";

        /// <summary>
        /// Gets or sets the quality label.
        /// </summary>
        public string QualityLabel { get; set; } = "Quality";

        /// <summary>
        /// Gets or sets the packaging label.
        /// </summary>
        public string PackagingLabel { get; set; } = "Packaging";

        /// <summary>
        /// Gets or sets the all items label.
        /// </summary>
        public string AllItemsLabel { get; set; } = "All Items";

        /// <summary>
        /// Gets or sets the all item types label.
        /// </summary>
        public string AllItemTypesLabel { get; set; } = "All Item Types";
    }
}
