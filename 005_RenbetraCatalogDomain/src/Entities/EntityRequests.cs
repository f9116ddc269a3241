/*
 * Request records carrying property predicates to remove and entity Guids to fetch.
 */
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Catalog.Domain.Entities
{
    public record RemoveEntityPropertiesRequest
    {
        /// <summary>
        /// Required rejects only a null list; an empty list still passes validation.
        /// </summary>
        [Required]
        public required List<string> Predicates { get; init; } = new();
    }


    public record GetEntitiesByIdsRequest
    {
        [Required]
        public required List<Guid> Ids { get; init; } = new();
    }
}
