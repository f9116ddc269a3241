/*
 * Wraps one required identifier list, which stays null until assigned because it has no
 * initializer.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GetItemsRequest
    {
        [Required]
        public Collection<IdentifierInRequest> Identifiers { get; set; }
    }
}
