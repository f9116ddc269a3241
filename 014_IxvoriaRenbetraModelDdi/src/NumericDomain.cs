using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Data constraints of the Numeric Response Domain.
    /// </summary>
    public class NumericDomain
        : ResponseDomain
    {
        /// <summary>
        /// IsDecimal only treats "Decimal", "Double" and "Float" from this list as decimal.
        /// </summary>
        static private Array numericTypes =
            new[] {
                "BigInteger",
                "Integer",
                "Long",
                "Short",
                "Decimal",
                "Float",
                "Double",
                "Count",
                "Incremental"
            };

        /// <summary>
        /// Gets or sets the type of the numeric data.
        /// </summary>
        /// <value>The type of the numeric data.</value>
        [NoDiff]
        public CodeValue NumericType
        {
            get { return NumericTypeField; }
            set
            {
                if (Equals(NumericTypeField, value))
                {
                    return;
                }

                NumericTypeField = value;
                // IsDecimal is computed from NumericType, so its change is raised too for any
                // binding that shows it.
                RaisePropertyChanged("IsDecimal");
                RaisePropertyChanged("NumericType");
                WatchProperty(NumericType, "NumericType");
            }
        }

        /// <summary>
        /// Gets or sets the number of digits.
        /// </summary>
        /// <value>The number of digits.</value>
        public int? Scale
        {
            // Equals on nullable ints treats null and null as equal, so clearing an already empty
            // value raises nothing.
            get { return scale; }
            set
            {
                if (Equals(scale, value))
                {
                    return;
                }

                scale = value;
                RaisePropertyChanged("Scale");
            }
        }

        /// <summary>
        /// Gets or sets the decimal positions.
        /// </summary>
        /// <value>The decimal positions.</value>
        public int? DecimalPositions
        {
            get { return decimalPositions; }
            set
            {
                if (Equals(decimalPositions, value))
                {
                    return;
                }

                decimalPositions = value;
                RaisePropertyChanged("DecimalPositions");
            }
        }

        /// <summary>
        /// Gets or sets the interval of the numeric data.
        /// </summary>
        /// <value>The interval of the numeto data.</value>
        public double? Interval
        {
            get { return interval; }
            set
            {
                if (Equals(interval, value))
                {
                    return;
                }

                interval = value;
                RaisePropertyChanged("Interval");
            }
        }

        /// <summary>
        /// Gets or sets the low value.
        /// </summary>
        /// <value>The low value.</value>
        public decimal? Low
        {
            // Low and High are decimal while TopCode, BottomCode and Interval are double, so
            // comparing them needs a conversion.
            get { return low; }
            set
            {
                if (Equals(low, value))
                {
                    return;
                }

                low = value;
                RaisePropertyChanged("Low");
            }
        }

        /// <summary>
        /// Gets or sets whether the low value should be considered inclusive -- i.e. whether > or >= should be used.
        /// </summary>
        /// <value><b>True</b> if [inclusive low]; otherwise, <b>false</b>.</value>
        public bool InclusiveLow
        {
            // This only describes the bound; nothing here checks values against Low or High, or
            // that Low is below High.
            get { return inclusiveLow; }
            set
            {
                if (inclusiveLow == value)
                {
                    return;
                }

                inclusiveLow = value;
                RaisePropertyChanged("InclusiveLow");
            }
        }

        /// <summary>
        /// Gets or sets the high value.
        /// </summary>
        /// <value>The high value.</value>
        public decimal? High
        {
            get { return high; }
            set
            {
                if (Equals(high, value))
                {
                    return;
                }

                high = value;
                RaisePropertyChanged("High");
            }
        }

        /// <summary>
        /// Gets or sets whether the high value should be considered inclusive -- i.e. whether < or <= should be used.
        /// </summary>
        /// <value><b>True</b> if [inclusive high]; otherwise, <b>false</b>.</value>
        public bool InclusiveHigh
        {
            get { return inclusiveHigh; }
            set
            {
                if (inclusiveHigh == value)
                {
                    return;
                }

                inclusiveHigh = value;
                RaisePropertyChanged("InclusiveHigh");
            }
        }

        /// <summary>
        /// Gets or sets the top code.
        /// </summary>
        /// <value>The top code.</value>
        public double? TopCode
        {
            get { return topCode; }
            set
            {
                if (Equals(topCode, value))
                {
                    return;
                }

                topCode = value;
                RaisePropertyChanged("TopCode");
            }
        }

        /// <summary>
        /// Gets or sets the bottom code.
        /// </summary>
        /// <value>The bottom code.</value>
        public double? BottomCode
        {
            get { return bottomCode; }
            set
            {
                if (Equals(bottomCode, value))
                {
                    return;
                }

                bottomCode = value;
                RaisePropertyChanged("BottomCode");
            }
        }

        /// <summary>
        /// Gets the numeric types.
        /// </summary>
        /// <value>The numeric types.</value>
        [NoDiff]
        public static Array NumericTypes
        {
            get { return numericTypes; }
        }

        /// <summary>
        /// Gets or sets if this domain represents weight.
        /// </summary>
        /// <value><b>True</b> if [is weight]; otherwise; <b>false</b>.</value>
        public bool IsWeight
        {
            get { return isWeight; }
            set
            {
                if (isWeight == value)
                {
                    return;
                }
                isWeight = value;

                RaisePropertyChanged("IsWeight");
            }
        }

        /// <summary>
        /// Gets a value indicating if this numeric domain contains decimal numbers.
        /// </summary>
        /// <value><b>True</b> if this instance is decimal; otherwise, <b>false</b>.</value>
        public bool IsDecimal
        {
            get
            {
                // With no numeric type the domain counts as not decimal.
                if (NumericType == null)
                {
                    return false;
                }

                // The match is exact and case sensitive, so "decimal" or "Long" give false.
                if (NumericType.Value == "Decimal"
                        || NumericType.Value == "Double"
                        || NumericType.Value == "Float")
                {
                    return true;
                }

                return false;
            }
        }

        private CodeValue NumericTypeField;
        private int? scale;
        private int? decimalPositions;
        private double? interval;
        private decimal? low;
        private bool inclusiveLow;
        private decimal? high;
        private bool inclusiveHigh;
        private double? topCode;
        private double? bottomCode;

        private bool isWeight;

        /// <summary>
        /// Initializes a new instance of the <see cref="NumericDomain"/> class.
        /// </summary>
        public NumericDomain()
        {
            // A new numeric domain starts as "Integer", so IsDecimal starts false.
            NumericType = new CodeValue("Integer");
            RepresentationType = RepresentationType.Numeric;
        }

        public override string ToString()
        {
            return "Numeric";
        }
    }
}
