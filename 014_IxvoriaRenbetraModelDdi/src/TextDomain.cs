using System;

namespace Ixvoria.Renbetra.Model.Ddi
{
    /// <summary>
    /// Data constraints on a Text Response Domain.
    /// </summary>
    public class TextDomain
        : ResponseDomain
    {
        /// <summary>
        /// Gets or sets the min length.
        /// </summary>
        /// <value>The minimum length of a valid response in the domain.</value>
        /// <remarks>.NET string length.</remarks>
        public int? MinLength
        {
            // Min and max are not checked against each other, and null means no limit is set.
            get { return minLength; }
            set
            {
                if (Equals(minLength, value))
                {
                    return;
                }

                minLength = value;
                RaisePropertyChanged("MinLength");
            }
        }

        /// <summary>
        /// Gets or sets the max length.
        /// </summary>
        /// <value>The maximum length of a valid response in the domain.</value>
        /// <remarks>.NET string length.</remarks>
        public int? MaxLength
        {
            get { return maxLength; }
            set
            {
                if (Equals(maxLength, value))
                {
                    return;
                }

                maxLength = value;
                RaisePropertyChanged("MaxLength");
            }
        }

        /// <summary>
        /// Gets or sets the regex.
        /// </summary>
        /// <value>The string in .NET regular experssion format.</value>
        public string Regex
        {
            get { return regex; }
            set
            {
                // The pattern is stored as given and never compiled here, so an invalid pattern is
                // not caught when it is set.
                if (string.Equals(regex, value, StringComparison.Ordinal))
                {
                    return;
                }

                regex = value;
                RaisePropertyChanged("Regex");
            }
        }

        private int? minLength;
        private int? maxLength;
        private string regex;

        public TextDomain()
        {
            RepresentationType = RepresentationType.Text;
        }

        public override string ToString()
        {
            return "Text";
        }
    }
}
