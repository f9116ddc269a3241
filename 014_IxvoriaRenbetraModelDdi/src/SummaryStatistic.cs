namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// A statistic summarising a whole variable, labelled by a code value for its kind.
    /// </summary>
    public class SummaryStatistic : VariableStatisticBase
    {
        /// <summary>
        /// Gets or sets the type of the summary statistic.
        /// </summary>
        /// <value>
        /// The type of the summary statistic.
        /// </value>
        public CodeValue SummaryStatisticType { get; set; }
    }
}
