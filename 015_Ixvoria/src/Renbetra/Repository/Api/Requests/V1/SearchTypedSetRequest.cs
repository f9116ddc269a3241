/*
 * Pairs a required root item with a required set search facet, both checked by data-annotation
 * validation.
 */
using System.ComponentModel.DataAnnotations;
using Ixvoria.Renbetra.Model.Repository;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class SearchTypedSetRequest
    {
        [Required]
        public IdentifierInRequest RootItem { get; set; }

        [Required]
        public SetSearchFacet Facet { get; set; }
    }
}
