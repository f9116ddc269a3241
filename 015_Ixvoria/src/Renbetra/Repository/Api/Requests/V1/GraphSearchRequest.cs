/*
 * Carries a graph search by item types and a target item, and converts by explicit cast into a
 * GraphSearchFacet whose predicate is always the resource-reference relationship.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GraphSearchRequest
    {
        [Required]
        public Collection<Guid> ItemTypes { get; set; }
        [Required]
        public IdentifierInRequest TargetItem { get; set; }
        public bool UseDistinctResultItem { get; set; }
        public bool UseDistinctTargetItem { get; set; }

        /// <summary>
        /// Requires ItemTypes and TargetItem to be set, since both are dereferenced without a null
        /// check.
        /// </summary>
        public static explicit operator GraphSearchFacet(GraphSearchRequest request)
        {
            var facet = new GraphSearchFacet();
            // The predicate is fixed here; the request has no member that could select another.
            facet.Predicate = RelationshipPredicates.ResourceReference;

            // Adds into the facet's own collection one element at a time rather than assigning the
            // request's collection.
            foreach (var itemType in request.ItemTypes)
            {
                facet.ItemTypes.Add(itemType);
            }

            // Rebuilds the target as an IdentifierTriple in identifier, version, agency order.
            facet.TargetItem = new IdentifierTriple(
                request.TargetItem.Identifier,
                request.TargetItem.Version,
                request.TargetItem.AgencyId);
            // The two distinct-result flags are copied over unchanged.
            facet.UseDistinctResultItem = request.UseDistinctResultItem;
            facet.UseDistinctTargetItem = request.UseDistinctTargetItem;

            return facet;
        }
    }
}
