/*
 * Pairs a required list of root items with a required relationship facet; data-annotation
 * validation rejects a request missing either one.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Repository;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GetRelationshipsRequest
    {
        [Required]
        public Collection<IdentifierInRequest> RootItems { get; set; }
        [Required]
        public RelationshipFacet Facet { get; set; }
    }
}
