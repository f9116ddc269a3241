/*
 * Builds a list of languages from every culture the runtime reports, sorted by display name, then
 * picks a fixed short list of common ones from it. The lookups and the text filter all search that
 * full list. Initialize must run first; before it does, both lists are empty and every lookup
 * finds nothing. The state is static and shared by every caller, and any later Initialize call
 * returns at once without rebuilding.
 */
using System.Globalization;
using ZentaNex.Blazor.Models;

namespace ZentaNex.Blazor.Services;

/// <summary>Languages built from the cultures the runtime knows, plus a short list of common ones.</summary>
public static class LanguageService
{
    private static readonly List<LanguageInfo> _allLanguages = new();
    private static readonly List<LanguageInfo> _commonLanguages = new();
    private static bool _initialized = false;

    public static IReadOnlyList<LanguageInfo> AllLanguages => _allLanguages;

    public static IReadOnlyList<LanguageInfo> CommonLanguages => _commonLanguages;

    public static void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _allLanguages.Clear();
        // Cultures with an empty name are dropped, which removes the invariant culture.
        var cultures = CultureInfo.GetCultures(CultureTypes.AllCultures);
        _allLanguages.AddRange(cultures
            .Where(c => !string.IsNullOrEmpty(c.Name))
            .Select(c => new LanguageInfo(c))
            .OrderBy(lang => lang.DisplayName));

        InitializeCommonLanguages();
        _initialized = true;
    }

    private static void InitializeCommonLanguages()
    {
        _commonLanguages.Clear();
        // For each code, the first entry in display-name order wins if its code equals the code or
        // starts with the code plus a hyphen, so each code adds at most one entry. A code with no
        // match is skipped.
        string[] codes = { "en", "es", "fr", "de", "zh", "ar", "ru", "ja", "pt", "hi" };
        foreach (var code in codes)
        {
            var language = _allLanguages.FirstOrDefault(l =>
                l.LanguageCode.Equals(code, StringComparison.OrdinalIgnoreCase) ||
                l.LanguageCode.StartsWith(code + "-", StringComparison.OrdinalIgnoreCase));
            if (language != null)
            {
                _commonLanguages.Add(language);
            }
        }
    }

    public static LanguageInfo? FindLanguageByDisplayName(string displayName) =>
        _allLanguages.FirstOrDefault(l => l.DisplayName.Equals(displayName, StringComparison.OrdinalIgnoreCase));

    public static LanguageInfo? FindLanguageByCode(string code) =>
        _allLanguages.FirstOrDefault(l => l.LanguageCode.Equals(code, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Blank or whitespace text returns the whole list. Otherwise an entry matches if the text
    /// appears, ignoring case, in its display name, native name, two-letter code or language code.
    /// </summary>
    public static IQueryable<LanguageInfo> FilterLanguages(string searchText)
    {
        if (string.IsNullOrWhiteSpace(searchText))
        {
            return _allLanguages.AsQueryable();
        }

        return _allLanguages
            .Where(lang =>
                lang.DisplayName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                lang.NativeName.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                lang.TwoLetterISOLanguageCode.Contains(searchText, StringComparison.OrdinalIgnoreCase) ||
                lang.LanguageCode.Contains(searchText, StringComparison.OrdinalIgnoreCase))
            .AsQueryable();
    }
}
