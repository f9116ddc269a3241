/*
 * Four style categories for a field change: text, code, value, options.
 */
namespace Renbetra.Comparison;

public enum FieldChangeStyle
{
    Text,
    Code,
    Value,
    Options
}
