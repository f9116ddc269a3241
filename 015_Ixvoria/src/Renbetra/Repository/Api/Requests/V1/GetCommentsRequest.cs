/*
 * Carries a required list of identifiers; it has no initializer, so it is null until set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GetCommentsRequest
    {
        [Required]
        public Collection<IdentifierInRequest> Identifiers { get; set; }
    }
}
