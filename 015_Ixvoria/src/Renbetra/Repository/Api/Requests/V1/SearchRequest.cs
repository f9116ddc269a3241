/*
 * Carries a text search over repository items and converts by explicit cast into a SearchFacet.
 * The cast copies each collection element by element into the facet's own collections, skipping
 * any that is null, and copies the scalar settings directly. Tags and AgencyIds start empty while
 * the other collections start null, but the cast treats a missing collection exactly like an empty
 * one. Search set identifiers are turned into IdentifierTriple values on the way.
 */
using System;
using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class SearchRequest
    {
        /// <summary>
        /// Cultures, ItemTypes, LanguageSortOrder, SearchSets, SearchTargets and SearchTerms have
        /// no initializer and may stay null.
        /// </summary>
        public Collection<string> Cultures { get; set; }
        public Collection<string> Tags { get; set; } = new Collection<string>();
        public Collection<Guid> ItemTypes { get; set; }
        public Collection<string> AgencyIds { get; set; } = new Collection<string>();

        public Collection<string> LanguageSortOrder { get; set; }
        /// <summary>
        /// MaxResults and ResultOffset are plain ints, so an unset value reaches the facet as zero.
        /// </summary>
        public int MaxResults { get; set; }
        public bool RankResults { get; set; }
        public int ResultOffset { get; set; }

        /// <summary>
        /// The ID of the first item to return.
        /// </summary>
        public long? NextResult { get; set; }

        public SearchResultOrdering ResultOrdering { get; set; }
        public bool SearchDepricatedItems { get; set; }
        public bool SearchLatestVersion { get; set; }
        public Guid SearchSetPredicate { get; set; }
        public Collection<IdentifierInRequest> SearchSets { get; set; }
        public Collection<DdiStringType> SearchTargets { get; set; }
        public Collection<string> SearchTerms { get; set; }
        public bool UsePrefixSearch { get; set; }
        public bool ReturnIdentifiersOnly { get; set; }

        /// <summary>
        /// Adds into the collections of the new facet rather than assigning them, so later changes
        /// to the request's collections do not reach the facet.
        /// </summary>
        public static explicit operator SearchFacet(SearchRequest request)
        {
            var facet = new SearchFacet();

            // A null collection leads to no additions, leaving the matching facet collection as
            // the facet created it.
            if (request.Cultures != null)
            {
                foreach (var culture in request.Cultures)
                {
                    facet.Cultures.Add(culture);
                }
            }

            if (request.Tags != null)
            {
                foreach (var tag in request.Tags)
                {
                    facet.Tags.Add(tag);
                }
            }

            if (request.ItemTypes != null)
            {
                foreach (var itemType in request.ItemTypes)
                {
                    facet.ItemTypes.Add(itemType);
                }
            }

            if (request.AgencyIds != null)
            {
                foreach (var agencyId in request.AgencyIds)
                {
                    facet.AgencyIds.Add(agencyId);
                }
            }

            if (request.LanguageSortOrder != null)
            {
                foreach (var lang in request.LanguageSortOrder)
                {
                    facet.LanguageSortOrder.Add(lang);
                }
            }
            // Scalars are copied unconditionally; NextResult stays null when no starting item was
            // given.
            facet.MaxResults = request.MaxResults;
            facet.RankResults = request.RankResults;
            facet.ResultOffset = request.ResultOffset;
            facet.ResultOrdering = request.ResultOrdering;
            facet.NextResult = request.NextResult;
            facet.SearchDepricatedItems = request.SearchDepricatedItems;
            facet.SearchLatestVersion = request.SearchLatestVersion;
            facet.SearchSetPredicate = request.SearchSetPredicate;
            if (request.SearchSets != null)
            {
                foreach (var set in request.SearchSets)
                {
                    // Each set entry is dereferenced, so entries must be non-null; it becomes an
                    // IdentifierTriple in identifier, version, agency order.
                    facet.SearchSets.Add(new IdentifierTriple(set.Identifier, set.Version, set.AgencyId));
                }
            }

            if (request.SearchTargets != null)
            {
                foreach (var target in request.SearchTargets)
                {
                    facet.SearchTargets.Add(target);
                }
            }

            if (request.SearchTerms != null)
            {
                foreach (var term in request.SearchTerms)
                {
                    facet.SearchTerms.Add(term);
                }
            }

            // The last two flags are copied as they stand, after all the collections.
            facet.UsePrefixSearch = request.UsePrefixSearch;
            facet.ReturnIdentifiersOnly = request.ReturnIdentifiersOnly;

            return facet;
        }

    }
}
