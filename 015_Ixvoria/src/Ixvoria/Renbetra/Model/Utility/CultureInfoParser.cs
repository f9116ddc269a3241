/*
 * Turns culture strings into CultureInfo objects and caches each success in a static thread-safe
 * dictionary, so repeated lookups skip construction. TryParse first hands the string to the
 * CultureInfo constructor unchanged. When the runtime rejects it, TryParse splits the string on
 * hyphens and maps a three-letter language code to its two-letter form through a table built once
 * on first use. It then retries shorter and shorter names. Null input throws; any other failure
 * returns false with cultureInfo left null.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System;

namespace Ixvoria.Renbetra.Model.Utility
{
    /// <summary>
    /// Parses strings into CultureInfo objects.
    /// </summary>
    public class CultureInfoParser
    {
        static ConcurrentDictionary<string, CultureInfo> foundMappings = new ConcurrentDictionary<string, CultureInfo>();

        /// <summary>
        /// Maps each three-letter ISO language name to the two-letter name of the first culture
        /// enumerated with it.
        /// </summary>
        static Lazy<Dictionary<string, string>> threetwoMappings = new Lazy<Dictionary<string, string>>(() =>
            {
                var dic = new Dictionary<string, string>();
                foreach (var culture in CultureInfo.GetCultures(CultureTypes.AllCultures))
                {
                    // Many cultures share one language, so later cultures with an already-mapped
                    // three-letter name are skipped.
                    if(dic.ContainsKey(culture.ThreeLetterISOLanguageName))
                    {
                        continue;
                    }
                    dic[culture.ThreeLetterISOLanguageName] = culture.TwoLetterISOLanguageName;
                }
                return dic;
            });

        /// <summary>
        /// Tries to parse a culture string into a culture info object.
        /// </summary>
        /// <param name="culture">The culture string. This will typically be in ISO form. Supported examples include "en", "en-US", "deu" (three-letter), "pt-BR", "fr-CA", "fr-BE".</param>
        /// <param name="cultureInfo">The culture info.</param>
        /// <returns></returns>
        public static bool TryParse(string culture, out System.Globalization.CultureInfo cultureInfo)
        {
            if (culture == null)
            {
                throw new ArgumentNullException("culture");
            }

            cultureInfo = null;

            if (foundMappings.ContainsKey(culture))
            {
                cultureInfo = foundMappings[culture];
                return true;
            }

            try
            {
                cultureInfo = new CultureInfo(culture, false);
                foundMappings[culture] = cultureInfo;
                return true;
            }
            catch (CultureNotFoundException)
            {
                if (foundMappings.ContainsKey(culture))
                {
                    cultureInfo = foundMappings[culture];
                    return true;
                }

                // Empty entries are dropped, so "-en-" yields the single part "en".
                var parts = culture.Split(new char[] { '-' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0)
                {
                    return false;
                }
                // Only two- or three-letter language codes continue; for example "english-US"
                // returns false here.
                if (parts.Length != 0 && parts[0].Length != 3 && parts[0].Length != 2)
                {
                    return false;
                }



                if (parts.Length == 1)
                {
                    // Looks up the whole input, so "deu" becomes a culture built from its mapped
                    // two-letter code.
                    if (threetwoMappings.Value.ContainsKey(culture))
                    {
                        cultureInfo = new System.Globalization.CultureInfo(threetwoMappings.Value[culture]);
                        foundMappings[culture] = cultureInfo;
                        return true;
                    }
                    return false;
                }

                string language = parts[0];
                string country = null;
                string region = null;

                // Two parts are read as language-region and three as language-middle-region. Four
                // or more parts leave both null.
                if (parts.Length == 2)
                {
                    region = parts[1];
                }
                else if (parts.Length == 3)
                {
                    country = parts[1];
                    region = parts[2];
                }

                // Example: "fra-CA" has language "fra", which becomes "fr", so the next attempt is
                // "fr-CA".
                if (threetwoMappings.Value.ContainsKey(language))
                {
                    language = threetwoMappings.Value[language];
                }

                if (parts.Length > 2)
                {
                    //First, try language-insertion-region
                    try
                    {
                        var key = language + "-" + country + "-" + region;
                        cultureInfo = new System.Globalization.CultureInfo(key);
                        // Fallback results are cached under the rebuilt key, for example "fr-CA",
                        // not under the original input.
                        foundMappings[key] = cultureInfo;
                        return true;
                    }
                    catch (CultureNotFoundException t)
                    {
                        //don't care
                    }
                }

                //second, try language-region
                try
                {
                    var key = language + "-" + region;
                    cultureInfo = new System.Globalization.CultureInfo(key);
                    foundMappings[key] = cultureInfo;
                    return true;
                }
                catch (CultureNotFoundException t)
                {
                    //don't care
                }

                //third, try just language
                try
                {
                    // Last resort: if the region is unknown, as in "en-ZZ", the neutral language
                    // culture "en" is returned.
                    var key = language;
                    cultureInfo = new System.Globalization.CultureInfo(key);
                    foundMappings[key] = cultureInfo;
                    return true;
                }
                catch (CultureNotFoundException t)
                {
                    //don't care
                }
            }



            // Reached only when every fallback construction has thrown CultureNotFoundException.
            return false;
        }
    }
}
