using System;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Describes the outcome of one validation check for one item.
    /// </summary>
    public class MetadataValidationResult
    {
        /// <summary>
        /// Gets or sets the name of the validation check.
        /// </summary>
        /// <value>
        /// The name of the validation check.
        /// </value>
        public String ValidationCheckName { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is applicable.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is applicable; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsApplicable { get; set; }
        /// <summary>
        /// Gets or sets a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public Boolean IsValid { get; set; }
        /// <summary>
        /// Gets or sets the level.
        /// </summary>
        /// <value>
        /// The level.
        /// </value>
        public MessageType Level { get; set; }
        /// <summary>
        /// Gets or sets the message.
        /// </summary>
        /// <value>
        /// The message.
        /// </value>
        public String Message { get; set; }
        /// <summary>
        /// Gets or sets the details.
        /// </summary>
        /// <value>
        /// The details.
        /// </value>
        public String Details { get; set; }

        /// <summary>
        /// The repository metadata of the item the result refers to.
        /// </summary>
        public RepositoryItemMetadata RelatedItem { get; set; }
    }
}
