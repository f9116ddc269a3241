/*
 * Adds a string extension that lower-cases only the first character, so "URLPath" becomes
 * "uRLPath"; null or empty returns unchanged.
 */
namespace Renbetra.Data.Metadata;

public static class Extensions
{
    extension(string text)
    {
        public string ToCamelCase()
        {
            if (text is null || text.Length == 0)
            {
                return text;
            }

            var chars = text.ToCharArray();
            chars[0] = char.ToLowerInvariant(chars[0]);

            return new string(chars);
        }
    }
}
