/*
 * Both fields are marked Required, so data-annotation validation rejects a request missing either
 * one.
 */
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Repository.Api.Requests.V1
{
    public class CreateAgencyRequest
    {
        [Required]
        public string Agency { get; set; }

        [Required]
        public string Name { get; set; }
    }
}
