using System;

namespace Ixvoria.Renbetra.Model
{
    /// <summary>
    /// Provides a standard way of retrieving new item version identifiers.
    /// </summary>
    public static class IdentifierService
    {
        /// <summary>
        /// Gets a new item version identifier.
        /// </summary>
        /// <returns>A new Guid.</returns>
        public static Guid GetNewIdentifier()
        {
            // A registered identifier service always takes precedence over the local fallback.
            IIdentifierService identifierService = Bootstrapper.Current.IdentifierService;
            if (identifierService != null)
            {
                return identifierService.GetNewIdentifier();
            }
            return Guid.NewGuid();
        }

        /// <summary>
        /// Gets a new item version identifier associated with a stable context, for example "example-study-item" or "survey_q_37".
        /// </summary>
        /// <param name="context">A string identifying the context, for example "example-study-item" or "survey_q_37".</param>
        /// <returns>A new or deterministic GUID.</returns>
        public static Guid GetNewIdentifier(string context)
        {
            IIdentifierService identifierService = Bootstrapper.Current.IdentifierService;
            if (identifierService != null)
            {
                return identifierService.GetNewIdentifier(context);
            }

            // An empty or null context falls through to a random Guid even when deterministic mode
            // is on, so two calls with "" never collide.
            if (UseDeterministicUuids && !string.IsNullOrEmpty(context))
            {
                // Context-only identifiers are derived under DefaultContextNamespace and not under
                // an agency namespace. The same context string therefore yields the same Guid for
                // every agency.
                return DeterministicGuids.DeterministicGuid.Create(DeterministicDdiUuid.DefaultContextNamespace, context);
            }

            return Guid.NewGuid();
        }

        /// <summary>
        /// Use deterministic GUIDs when an identifier service is not specified.
        /// If an identifier service is specified, it will always take precedence.
        /// DDI 3.2 and later introduced the concept of ItemVersionStableIdentifiers.
        /// </summary>
        public static bool UseDeterministicUuids { get; set; }

        /// <summary>
        /// Gets a deterministic item version identifier based on a fixed element agency and a unique identifier.
        /// </summary>
        /// <param name="agencyId">The agency identifier, ex. "int.example".</param>
        /// <param name="uniqueIdentifier">The unique identifier, ex. "example-study-item"</param>
        /// <returns>A deterministic GUID based on the element agency and identifier.</returns>
        public static Guid GetNewIdentifier(string agencyId, string uniqueIdentifier)
        {
            IIdentifierService identifierService = Bootstrapper.Current.IdentifierService;
            if (identifierService != null)
            {
                return identifierService.GetNewIdentifier(agencyId, uniqueIdentifier);
            }

            // Both parts must be non-empty. Otherwise the result is random, and repeated calls for
            // the same item give different identifiers.
            if (UseDeterministicUuids && !string.IsNullOrEmpty(agencyId) && !string.IsNullOrEmpty(uniqueIdentifier))
            {
                // In deterministic mode, a given agencyId and uniqueIdentifier pair always yields
                // the same Guid. Callers rely on this to re-derive the identifier of an existing
                // item.
                return DeterministicDdiUuid.Create(agencyId, uniqueIdentifier);
            }

            return Guid.NewGuid();

        }


    }
}
