/*
 * Lists the two data dictionary styles, `Academic` and `Modern`.
 */
namespace ZentaNex.Blazor.ViewConfiguration;

public enum DataDictionaryStyle
{
    Academic,
    Modern
}
