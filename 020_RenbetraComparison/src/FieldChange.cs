using System.Collections.Generic;

namespace Renbetra.Comparison
{
    /// <summary>
    /// A change to a specific field of a versionable item.
    /// </summary>
    public class FieldChange
    {
        public FieldChange()
        {
            // Always set to a list, never null, so callers can add option changes without a null
            // check.
            OptionChanges = new List<OptionChange>();
        }

        public string FieldName
        {
            get;
            set;
        }

        /// <summary>
        /// Whether the field was added, removed, or merely changed.
        /// </summary>
        public FieldChangeKind Kind { get; set; }

        /// <summary>
        /// For multilingual fields, the culture code; null for scalar and option-list fields.
        /// </summary>
        public string Language
        {
            get;
            set;
        }

        /// <summary>
        /// Old scalar value or a multilingual label line.
        /// </summary>
        public string OldValue { get; set; }

        /// <summary>
        /// New scalar value or a multilingual label line.
        /// </summary>
        public string NewValue { get; set; }

        /// <summary>
        /// Presentation hint for reports.
        /// </summary>
        public FieldChangeStyle Style
        {
            get;
            set;
        }

        /// <summary>
        /// For option-list fields, per-option changes; empty for scalar and multilingual fields.
        /// </summary>
        public List<OptionChange> OptionChanges { get; }
    }
}
