/*
 * Holds a language's display name, native name and codes, either given directly or copied from a
 * CultureInfo.
 */
using System.Globalization;

namespace ZentaNex.Blazor.Models;

public class LanguageInfo
{
    public LanguageInfo(string displayName, string languageCode, string nativeName, string twoLetterCode) {
        DisplayName = displayName;
        LanguageCode = languageCode;
        NativeName = nativeName;
        TwoLetterISOLanguageCode = twoLetterCode;
    }

    /// <summary>
    /// LanguageCode takes culture.Name, so a specific culture such as fr-CA keeps its region there,
    /// while TwoLetterISOLanguageCode holds only fr.
    /// </summary>
    public LanguageInfo(CultureInfo culture) {
        DisplayName = culture.DisplayName;
        LanguageCode = culture.Name;
        NativeName = culture.NativeName;
        TwoLetterISOLanguageCode = culture.TwoLetterISOLanguageName;
    }

    public string DisplayName { get; set; }

    public string LanguageCode { get; set; }

    public string NativeName { get; set; }

    public string TwoLetterISOLanguageCode { get; set; }
}
