using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Workflow
{
    /// <summary>
    /// Represents the result of a workflow validation (workflow -> repository communication).
    /// </summary>
    public class WorkflowValidationResult
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid
        {
            // Defaults to false, so a result that is never set reports invalid.
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the message, which will be displayed to the editor if the message is invalid.
        /// </summary>
        /// <value>The message.</value>
        public MultilingualString Message
        {
            // Stays null unless assigned.
            get;
            set;
        }
    }
}
