/*
 * Keeps a set of code lists and answers whether one already held matches a given code list. A
 * match means CodeHarmonizer.Compare returns 0. Callers add lists with AddCodeScheme and look them
 * up with TryGetExistingCodeScheme.
 */
using System;
using System.Collections.Generic;
using Ixvoria.Renbetra.Model.Repository;

namespace Ixvoria.Renbetra.Model.Ddi.Utility
{
    /// <summary>
    /// Manages a local cache of harmonized items.
    /// </summary>
    public class HarmonizingCache
    {
        private HashSet<CodeList> codeSchemeCache = new HashSet<CodeList>();

        private CodeHarmonizer codeHarmonizer;

        public HarmonizingCache(string culture)
        {
            codeHarmonizer = new CodeHarmonizer();
        }

        public void AddCodeScheme(CodeList codeScheme)
        {
            if (codeScheme == null) throw new ArgumentNullException(nameof(codeScheme));

            codeSchemeCache.Add(codeScheme);
        }

        public bool TryGetExistingCodeScheme(CodeList codeScheme, out CodeList existingCodeScheme)
        {
            // The scan is linear over the whole set and returns the first candidate the harmonizer
            // reports as equal. When several match, the set's unspecified iteration order decides
            // which one is returned.
            foreach (var candidate in codeSchemeCache)
            {
                if (codeHarmonizer.Compare(candidate, codeScheme) == 0)
                {
                    existingCodeScheme = candidate;
                    return true;
                }
            }

            existingCodeScheme = null;
            return false;
        }

    }
}
