/*
 * Carries one required list of identifiers, which has no initializer and is null until set.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GetRepositoryItemDescriptionsRequest
    {
        [Required]
        public Collection<IdentifierInRequest> Identifiers { get; set; }
    }
}
