/*
 * Carries a required list of identifiers, null until set because it has no initializer.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class ItemExistsRequest
    {
        [Required]
        public Collection<IdentifierInRequest> Identifiers { get; set; }
    }
}
