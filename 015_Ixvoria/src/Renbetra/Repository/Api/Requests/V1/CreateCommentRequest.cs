/*
 * Carries one comment text, which data-annotation validation requires to be present.
 */
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class CreateCommentRequest
    {
        [Required]
        public string Comment { get; set; }
    }
}
