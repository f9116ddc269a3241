/*
 * Carries a username and password, both required by data-annotation validation.
 */
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class TokenLoginModel
    {
        [Required]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }
    }
}
