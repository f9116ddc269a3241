using System;
using Ixvoria.Renbetra.Model.Utility;

namespace Ixvoria.Renbetra.Model.Validation
{
    /// <summary>
    ///  Represent the results of a validation check made on an object or field by a ValidationRule.
    /// </summary>
    public class ValidationCheckResult
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationCheckResult"/> class.
        /// </summary>
        public ValidationCheckResult()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ValidationCheckResult"/> class.
        /// </summary>
        /// <param name="isValid">if set to <c>true</c> the result is valid.</param>
        /// <param name="message">The message.</param>
        public ValidationCheckResult(bool isValid, string message = null)
        {
            // The message is optional and stays null unless one is passed.
            IsValid = isValid;
            Message = message;
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="ValidationCheckResult"/> is valid.
        /// </summary>
        /// <value><c>true</c> if valid; otherwise, <c>false</c>.</value>
        public bool IsValid { get; set; }

        /// <summary>
        /// Gets or sets the message, if any, that describes the reason for an invalid result.
        /// </summary>
        /// <value>The message.</value>
        public String Message { get; set; }
    }

    /// <summary>
    /// Generic validation of an item or property value.
    /// </summary>
    public interface IValidationRule
    {
        /// <summary>
        /// Validates the entity or value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        ValidationCheckResult Validate(Object value);
    }


    /// <summary>
    /// NumericValidationRule validates strings representing numeric values.
    /// </summary>
    public class NumericValidationRule : IValidationRule
    {
        /// <summary>
        /// Validates the entity or value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ValidationCheckResult Validate(Object value)
        {
            // A null value counts as valid, so an empty field passes this rule and every other
            // rule here.
            if (value == null)
            {
                return new ValidationCheckResult() { IsValid = true };
            }
            else
            {
                Double testValue;
                // Parses value.ToString() with the current culture, so "1,5" is read differently
                // under a comma-decimal culture. Exponents such as "1e3" are accepted.
                if(!Double.TryParse(value.ToString(), out testValue))
                {
                    return new ValidationCheckResult() { IsValid = false, Message = "Please enter a numeric value." };
                }
                return new ValidationCheckResult() { IsValid = true };
            }
        }
    }

    /// <summary>
    /// TimeSpanValidationRule validates strings that represent time spans.
    /// </summary>
    public class TimeSpanValidationRule : IValidationRule
    {
        /// <summary>
        /// Validates the entity or value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ValidationCheckResult Validate(Object value)
        {
            if (value == null)
            {
                return new ValidationCheckResult() { IsValid = true };
            }
            else
            {
                TimeSpan testValue;
                // TimeSpan.TryParse accepts forms like "1.02:03:04" (1 day, 2 h, 3 min, 4 s) and a
                // bare "5" (5 days).
                if (!TimeSpan.TryParse(value.ToString(), out testValue))
                {
                    return new ValidationCheckResult() { IsValid = false, Message = "Please enter a valid time span." };
                }
                return new ValidationCheckResult() { IsValid = true };
            }
        }
    }



    /// <summary>
    /// LatitudeValidationRule validates strings representing geographic latitude.
    /// </summary>
    public class LatitudeValidationRule : IValidationRule
    {
        /// <summary>
        /// Validates the entity or value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ValidationCheckResult Validate(Object value)
        {
            if (value == null)
            {
                return new ValidationCheckResult() { IsValid = true };
            }
            else
            {
                Double testValue;
                // Both bounds are inclusive: -90 and 90 pass, while 90.0001 fails. Text that does
                // not parse fails with the same message.
                if (!Double.TryParse(value.ToString(), out testValue) || testValue < -90 || testValue > 90)
                {
                    return new ValidationCheckResult() { IsValid = false, Message = "Please enter a numeric latitude between -90 and 90." };
                }
                return new ValidationCheckResult() { IsValid = true };
            }
        }
    }


    /// <summary>
    /// LongitudeValidationRule validates strings representing geographic longitude.
    /// </summary>
    public class LongitudeValidationRule : IValidationRule
    {
        /// <summary>
        /// Validates the entity or value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ValidationCheckResult Validate(Object value)
        {
            if (value == null)
            {
                return new ValidationCheckResult() { IsValid = true };
            }
            else
            {
                Double testValue;
                // Both bounds are inclusive: -180 and 180 pass, while 180.0001 fails.
                if (!Double.TryParse(value.ToString(), out testValue) || testValue < -180 || testValue > 180)
                {
                    return new ValidationCheckResult() { IsValid = false, Message = "Please enter a numeric longitude between -180 and 180." };
                }
                return new ValidationCheckResult() { IsValid = true };
            }
        }
    }


    /// <summary>
    /// UriValidationRule validates strings representing URIs. Supports URLs and URNs, as well as other formats.
    /// </summary>
    public class UriValidationRule : IValidationRule
    {
        /// <summary>
        /// Validates the entity or value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns></returns>
        public ValidationCheckResult Validate(Object value)
        {
            if (value == null)
            {
                return new ValidationCheckResult() { IsValid = true };
            }
            else
            {
                // RelativeOrAbsolute also accepts relative strings such as "docs/a.pdf", as well
                // as absolute forms such as URNs. Text with unescaped spaces fails.
                if (!Uri.IsWellFormedUriString(value.ToString(), UriKind.RelativeOrAbsolute))
                {
                    return new ValidationCheckResult() { IsValid = false, Message = "Please enter a valid URI." };
                }
                return new ValidationCheckResult() { IsValid = true };
            }
        }
    }
}
