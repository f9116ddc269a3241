/*
 * A validation attribute that passes when the value is a non-generic ICollection holding at least
 * minLength items; null, any other type, or a shorter collection returns errorMessage.
 */
using System.Collections;
using System.ComponentModel.DataAnnotations;

namespace ZentaNex.Blazor.Utility;

public class MinLengthCollectionAttribute(int minLength, string errorMessage) : ValidationAttribute
{
    private readonly int _minLength = minLength;
    private readonly string errorMessage = errorMessage;

    protected override ValidationResult? IsValid(object? value, ValidationContext validationContext)
    {
        if (value is ICollection collection && collection.Count >= _minLength)
        {
            return ValidationResult.Success;
        }

        return new ValidationResult(errorMessage);
    }
}
