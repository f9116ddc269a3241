/*
 * A response domain with a decimal distribution value and an optional number of decimal positions.
 * Each setter returns early when the value is unchanged.
 */
using System.Diagnostics; 

namespace Ixvoria.Renbetra.Model.Ddi
{
    public class DistributionDomain : ResponseDomain
    {

        private decimal distributionValue;
        public decimal DistributionValue
        {
            [DebuggerStepThrough]
            get { return distributionValue; }
            set
            {
                if (distributionValue == value) return;
                distributionValue = value;
                RaisePropertyChanged("DistributionValue");
            }
        }

        private int? decimalPositions;
        public int? DecimalPositions
        {
            [DebuggerStepThrough]
            get { return decimalPositions; }
            set
            {
                if (decimalPositions == value) return;
                decimalPositions = value;
                RaisePropertyChanged("DecimalPositions");
            }
        }

        public DistributionDomain() : base()
        {
            // Every new instance is tagged as a Distribution representation.
            RepresentationType = RepresentationType.Distribution;
        }
    }
}
