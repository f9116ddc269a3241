/*
 * A ranking response domain. It holds an optional limit on how often a single value may be used, a
 * range unit, and an optional minimum and maximum. Each setter returns early on an unchanged
 * value, so notifications fire only for real changes.
 */
using System.Diagnostics;

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class RankingDomain : ResponseDomain
    {
        private int? maximumUseOfSingleValue;
        private string rangeUnit;
        /// <summary>
        /// Minimum and Maximum are nullable and set independently; no setter compares one with the
        /// other.
        /// </summary>
        private decimal? minimum;
        private decimal? maximum;

        public int? MaximumUseOfSingleValue
        {
            [DebuggerStepThrough]
            get { return maximumUseOfSingleValue; }
            set
            {
                if (maximumUseOfSingleValue == value) return;
                maximumUseOfSingleValue = value;
                RaisePropertyChanged("MaximumUseOfSingleValue");
            }
        }

        public string RangeUnit
        {
            [DebuggerStepThrough]
            get { return rangeUnit; }
            set
            {
                // String == compares contents, so assigning an equal string raises no
                // notification.
                if (rangeUnit == value) return;
                rangeUnit = value;
                RaisePropertyChanged("RangeUnit");
            }
        }

        public decimal? Minimum
        {
            [DebuggerStepThrough]
            get { return minimum; }
            set
            {
                if (minimum == value) return;
                minimum = value;
                RaisePropertyChanged("Minimum");
            }
        }

        public decimal? Maximum
        {
            [DebuggerStepThrough]
            get { return maximum; }
            set
            {
                if (maximum == value) return;
                maximum = value;
                RaisePropertyChanged("Maximum");
            }
        }

        public RankingDomain() : base()
        {
            // Every new instance is tagged as a Ranking representation.
            RepresentationType = RepresentationType.Ranking;
        }
    }
}
