/*
 * Carries a required list of versioned identifiers, with no initializer, so it stays null until
 * set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GetLatestItemsRequest
    {
        [Required]
        public Collection<IdentifierInRequest> Identifiers { get; set; }
    }
}
