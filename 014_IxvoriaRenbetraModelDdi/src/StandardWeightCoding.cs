using System.Diagnostics; 

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// This type is used to indicate the weight to be assigned in a weight calculation approach in the absence of any specific weights for units. This approach is most commonly used in cases where a weight of one is applied to all members of an aggregate.
    /// </summary>
    public class StandardWeightCoding : NotificationObject
    {
        /// <summary>
        /// Defaults to 0 until it is set. The comparison is an exact float equality, so NaN never
        /// compares equal and setting NaN always raises a notification.
        /// </summary>
        private float standardWeightField;
        /// <summary>
        /// This element distinguishes whether the standard weight for the weight variable is 
        /// positive or negative.  In the vast majority of cases, the standard weight will be positive.
        /// The element is unbounded and the type is float.
        /// </summary>
        public float StandardWeight
        {
            [DebuggerStepThrough]
            get { return standardWeightField; }
            set
            {
                if (standardWeightField == value) return;
                standardWeightField = value;
                RaisePropertyChanged("StandardWeight");
            }
        }

        public StandardWeightCoding() : base() { }
    }
}
