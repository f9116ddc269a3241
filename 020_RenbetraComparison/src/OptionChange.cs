namespace Renbetra.Comparison
{
    /// <summary>
    /// A change to a single option in a list of code options, or in a multilingual field.
    /// </summary>
    public class OptionChange
    {
        public FieldChangeKind Kind { get; set; }

        /// <summary>
        /// For option lists, the canonical option value; for multilingual lines, the language code.
        /// </summary>
        public string Value { get; set; }

        public string OldLabel
        {
            get;
            set;
        }

        public string NewLabel
        {
            get;
            set;
        }

        /// <summary>
        /// 0-based index in the old list; null when the option was added.
        /// </summary>
        public int? OldPosition { get; set; }

        /// <summary>
        /// 0-based index in the new list; null when the option was removed.
        /// </summary>
        public int? NewPosition { get; set; }
    }
}
