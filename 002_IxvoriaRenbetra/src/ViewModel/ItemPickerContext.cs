using System;

namespace Ixvoria.Renbetra.ViewModel
{
    /// <summary>
    /// A class representing the context for selecting relationships between items.
    /// </summary>
    public class ItemPickerContext
    {
        /// <summary>
        /// Gets or sets the editor type.
        /// </summary>
        /// <value>
        /// The type of the editor.
        /// </value>
        public Guid EditorType { get; set; }

        /// <summary>
        /// Gets or sets the type to select.
        /// </summary>
        /// <value>
        /// The type to select.
        /// </value>
        public Guid TypeToSelect { get; set; }
        
        /// <summary>
        /// Gets or sets a value indicating whether this instance is from a custom field.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is from custom field; otherwise, <c>false</c>.
        /// </value>
        public bool IsFromCustomField { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether this instance is in task mode.
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is in task mode; otherwise, <c>false</c>.
        /// </value>
        public bool IsTaskMode { get; set; }
    }
}
