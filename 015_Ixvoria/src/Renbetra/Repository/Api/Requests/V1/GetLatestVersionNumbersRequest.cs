/*
 * Carries a required identifier list; being uninitialized, it is null until a caller or serializer
 * sets it.
 */
using System.ComponentModel.DataAnnotations;
using System.Collections.ObjectModel;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class GetLatestVersionNumbersRequest
    {
        [Required]
        public Collection<IdentifierInRequest> Identifiers { get; set; }
    }
}
