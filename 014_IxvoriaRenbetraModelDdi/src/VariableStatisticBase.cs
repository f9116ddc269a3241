namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Shared fields of one statistic: its numeric value and whether it is weighted or counts
    /// missing cases. These are plain auto-properties and raise no change notifications.
    /// </summary>
    public class VariableStatisticBase
    {
        /// <summary>
        /// Gets or sets a value indicating whether this instance is weighted.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is weighted; otherwise, <c>false</c>.
        /// </value>
        public bool IsWeighted { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether [includes missing].
        /// </summary>
        /// <value>
        /// <c>true</c> if [includes missing]; otherwise, <c>false</c>.
        /// </value>
        public bool IncludesMissing { get; set; }

        /// <summary>
        /// Gets or sets the value.
        /// </summary>
        /// <value>
        /// The value.
        /// </value>
        public double Value { get; set; }
    }
}
