/*
 * Entity read model with shape URI, property list, timestamps, publish flags and version; ToString
 * gives a one-line summary.
 */
namespace Renbetra.Catalog.Domain.Entities
{
    public class EntityResponse : IEntity
    {
        public Guid Id { get; set; }

        public required string ShapeUri { get; set; }

        public required List<EntityProperty> Properties { get; set; } = new();

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public DateTime? PublishedAt { get; set; }

        public bool IsPublished { get; set; }

        public long Version { get; set; }


        public override string ToString()
        {
            // Shows the property count, not the values: three properties yield "EntityResponse
            // {ShapeUri} {Id} : Properties 3".
            return $"EntityResponse {ShapeUri} {Id} : Properties {Properties.Count}";
        }
    }
}
