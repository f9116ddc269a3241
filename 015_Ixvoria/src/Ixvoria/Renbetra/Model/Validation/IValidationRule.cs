/*
 * A rule that checks any object value and returns a ValidationCheckResult.
 */
namespace Ixvoria.Renbetra.Model.Validation
{
    public interface IValidationRule
    {
        ValidationCheckResult Validate(object value);
    }
}
