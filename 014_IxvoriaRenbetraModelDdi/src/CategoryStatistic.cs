namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// One statistic for a single category, labelled by a code value for its kind.
    /// </summary>
    public class CategoryStatistic : VariableStatisticBase
    {
        /// <summary>
        /// Gets or sets the type of the category statistic.
        /// </summary>
        /// <value>
        /// The type of the category statistic.
        /// </value>
        public CodeValue CategoryStatisticType { get; set; }
    }
}
