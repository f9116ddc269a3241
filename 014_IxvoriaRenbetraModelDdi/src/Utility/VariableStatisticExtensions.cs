namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Null-tolerant checks on VariableStatistic used before displaying statistics.
    /// </summary>
    public static class VariableStatisticExtensions
    {
        /// <summary>
        /// Checks if there is a list of statistics defined for the variable, and that this list is not empty
        /// </summary>
        /// <param name="statistics">VariableStatistic class to check</param>
        /// <returns>Returns true if statistics exits and contains more than 0 items - else return false</returns>
        public static bool HasCategoryStatistics(this VariableStatistic statistics)
        {
            return statistics != null && statistics.UnfilteredCategoryStatistics != null && statistics.UnfilteredCategoryStatistics.Count > 0;
        }

        /// <summary>
        /// Checks if there is a list of summary statistics defined for the variable, and that this list is not empty
        /// </summary>
        /// <param name="statistics">VariableStatistic class to check</param>
        /// <returns>Returns true if statistics exits and contains more than 0 items - else return false</returns>
        public static bool HasSummaryStatistics(this VariableStatistic statistics)
        {
            return statistics != null && statistics.SummaryStatistics != null && statistics.SummaryStatistics.Count > 0;
        }

        /// <summary>
        /// Determines that the statistics can be used for a percentage calculation
        /// </summary>
        /// <param name="statistics"></param>
        /// <returns></returns>
        public static bool CanDoPercentage(this VariableStatistic statistics)
        {
            // Valid must be positive to serve as a divisor; Invalid only has to be present and may
            // be zero. A null statistics argument throws here, unlike the two checks above.
            if (statistics.Valid.HasValue && statistics.Valid.Value > 0 && statistics.Invalid.HasValue)
            {
                return true;
            }

            return false;
        }

    }
}
