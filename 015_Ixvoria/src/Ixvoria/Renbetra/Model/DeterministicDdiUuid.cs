using System;
using System.Collections.Concurrent;
using DeterministicGuids;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Contains compatibility logic for implementing ItemVersionStableIdentifiers in DDI 3.2, based on the RFC 4122 UUID standard.
    /// </summary>
    public static class DeterministicDdiUuid
    {
        /// <summary>
        /// The namespace to use of a specific namespace is not provided.
        /// </summary>
        public static readonly Guid DefaultAgencyNamespace = Guid.Parse("e0fa7ea3-3493-4104-9fd8-e914e72eeb26");
        /// <summary>
        /// Default namespace, used when a full Element Context is not provided.
        /// </summary>
        public static readonly Guid DefaultContextNamespace = Guid.Parse("915fb49f-3d96-4303-b295-0becc96b7a8d");

        /// <summary>
        /// This caches one derived namespace per lowercased agency, so that namespace is hashed
        /// only once. ConcurrentDictionary allows concurrent callers. A race may compute the same
        /// value twice, but the result is identical either way.
        /// </summary>
        static ConcurrentDictionary<string, Guid> namespaceCache = new ConcurrentDictionary<string, Guid>();

        /// <summary>
        /// Generate a deterministic GUID given an element agency and the unique identifier for an element.
        /// </summary>
        /// <param name="agencyId">The element agency for an element, eg. "int.example".</param>
        /// <param name="uniqueIdentifier">The unique identifier for an element within the agency, eg. "example-study-item"</param>
        /// <returns>A deterministic GUID that should be consistent across all implementations.</returns>
        public static Guid Create(string agencyId, string uniqueIdentifier)
        {
            // The agency is lowercased with invariant culture, so "INT.Example" and "int.example"
            // map to the same namespace. A null agencyId throws here.
            string agencyNormalized = agencyId.ToLowerInvariant();

            Guid elementAgencyNamespace;
            if (!namespaceCache.TryGetValue(agencyNormalized, out elementAgencyNamespace))
            {
                // This is the first level of derivation: the agency name is hashed under
                // DefaultAgencyNamespace to produce an agency-specific namespace.
                elementAgencyNamespace = DeterministicGuid.Create(DefaultAgencyNamespace, agencyNormalized);
                namespaceCache[agencyNormalized] = elementAgencyNamespace;
            }


            // This is the second level: the identifier is hashed under the agency namespace.
            // Unlike the agency, it is not normalised, so case differences produce different
            // Guids.
            Guid elementItemNamespace = DeterministicGuid.Create(elementAgencyNamespace, uniqueIdentifier);
            return elementItemNamespace;
        }
    }
}
