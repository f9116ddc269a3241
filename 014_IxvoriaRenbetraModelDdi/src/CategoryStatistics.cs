using System.Collections.ObjectModel;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// This contains all statistics for a given category
    /// </summary>
    public class CategoryStatistics
    {
        /// <summary>
        /// Statistics starts as an empty collection, so the frequency properties can search it
        /// without a null check unless a caller later sets it to null.
        /// </summary>
        public CategoryStatistics()
        {
            Statistics = new ObservableCollection<CategoryStatistic>();
        }
        /// <summary>
        /// Gets or sets the category value.
        /// </summary>
        /// <value>
        /// The category value.
        /// </value>
        public string CategoryValue { get; set; }

        /// <summary>
        /// If this set has filter variable info
        /// </summary>
        public Variable FilterVariable { get; set; }

        /// <summary>
        /// If this set has filter variable info
        /// </summary>
        public string FilterValue { get; set; }

        /// <summary>
        /// Indicates that this is stat set is filtered
        /// Returns false if FilterVariable is null
        /// </summary>
        /// <value>
        ///   <c>true</c> if this instance is filtered; otherwise, <c>false</c>.
        /// </value>
        public bool IsFiltered
        {
            get
            {
                // Filtering depends only on the filter variable; a FilterValue set without a
                // variable still reads as unfiltered.
                return FilterVariable != null;
            }
        }

        /// <summary>
        /// Gets or sets the statistics.
        /// </summary>
        /// <value>
        /// The statistics.
        /// </value>
        public ObservableCollection<CategoryStatistic> Statistics { get; set; }

        /// <summary>
        /// Gets or sets the first frequency.
        /// </summary>
        /// <value>
        /// The first frequency.
        /// </value>
        public double FirstFrequency
        {
            get
            {
                // Takes the first frequency entry of either weighting, in collection order.
                // Entries without a type code are skipped by the null-conditional.
                var stat = Statistics.FirstOrDefault(x => x.CategoryStatisticType?.Value == CategoryStatisticType.Frequency.ToString());

                // No frequency entry yields NaN, not zero, so callers can tell "absent" from a
                // real count of 0.
                if (stat == null)
                    return double.NaN;
                return stat.Value;
            }
            set
            {
                var stat = Statistics.FirstOrDefault(x => x.CategoryStatisticType?.Value == CategoryStatisticType.Frequency.ToString());
                // Unlike Frequency and WeightedFrequency, this setter never adds an entry; with no
                // frequency present, the assignment is silently dropped.
                if (stat != null)
                    stat.Value = value;
            }
        }

        /// <summary>
        /// Gets or sets the frequency.
        /// May be NaN, if not set
        /// </summary>
        /// <value>
        /// The frequency.
        /// </value>
        public double Frequency
        {
            get
            {
                // Only unweighted frequency entries match; when duplicates exist, the first one in
                // the collection wins.
                var stat = Statistics.FirstOrDefault(x => x.CategoryStatisticType?.Value == CategoryStatisticType.Frequency.ToString() && x.IsWeighted == false);

                if (stat == null)
                    return double.NaN;
                return stat.Value;
            }
            set
            {
                // Updates the first unweighted frequency in place, or appends a new one. The new
                // entry gets IsWeighted false and IncludesMissing false by default.
                var stat = Statistics.FirstOrDefault(x => x.CategoryStatisticType?.Value == CategoryStatisticType.Frequency.ToString() && x.IsWeighted == false);
                if (stat != null)
                    stat.Value = value;
                else
                    Statistics.Add(new CategoryStatistic { CategoryStatisticType = CategoryStatisticType.Frequency.ToString(), Value = value });
            }
        }

        /// <summary>
        /// Gets or sets the weighted frequency.
        /// May be NaN, if not set
        /// </summary>
        /// <value>
        /// The weighted frequency.
        /// </value>
        public double WeightedFrequency
        {
            // Matches only frequency entries flagged as weighted; returns NaN when none exists.
            get
            {
                var stat = Statistics.FirstOrDefault(x => x.CategoryStatisticType?.Value == CategoryStatisticType.Frequency.ToString() && x.IsWeighted == true);

                if (stat == null)
                    return double.NaN;
                return stat.Value;
            }
            set
            {
                // Updates the existing weighted frequency, or appends one with IsWeighted true so
                // that later reads through this property find it.
                var stat = Statistics.FirstOrDefault(x => x.CategoryStatisticType?.Value == CategoryStatisticType.Frequency.ToString() && x.IsWeighted == true);
                if (stat != null)
                    stat.Value = value;
                else
                    Statistics.Add(new CategoryStatistic { CategoryStatisticType = CategoryStatisticType.Frequency.ToString(), IsWeighted = true, Value = value });
            }
        }


    }
}
