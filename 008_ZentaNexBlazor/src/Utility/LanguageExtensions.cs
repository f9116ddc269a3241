namespace ZentaNex.Blazor.Utility;

public static class LanguageExtensions
{
    /// <summary>
    /// Returns the specified language, if it exists.
    /// </summary>
    /// <param name="dict">The input dictionary</param>
    /// <param name="language">The requested language</param>
    /// <returns></returns>
    public static string GetTextForLanguage(this Dictionary<string, string> dict, string language)
    {
        // Missing languages give an empty string, never null, so callers can't tell a missing
        // entry from an empty one.
        if (dict.TryGetValue(language, out var result))
        {
            return result;
        }
        return "";
    }

    /// <summary>
    /// Returns the first (arbitrary) language, if it exists.
    /// </summary>
    /// <param name="dict"></param>
    /// <returns></returns>
    public static string GetFirstLanguage(this Dictionary<string, string> dict)
    {
        // An empty dictionary gives an empty string instead of First throwing.
        if (dict.Count == 0)
        {
            return "";
        }
        // Dictionary order is not guaranteed, so which language comes back is arbitrary.
        return dict.Values.First();
    }

}
