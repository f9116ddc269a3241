namespace Renbetra.Catalog.Domain.Entities
{
    /// <summary>
    /// A substructural entity nested inline within a parent. Unlike <see cref="EntityResponse"/> it
    /// has no independent publish-state lifecycle.
    /// </summary>
    public class InlineEntity : IEntity
    {
        public Guid Id { get; set; }

        public required string ShapeUri { get; set; }

        public required List<EntityProperty> Properties { get; set; } = new();

        public DateTime CreatedAt { get; set; }

        public DateTime UpdatedAt { get; set; }

        public long Version { get; set; }


        /// <summary>
        /// Uses the same layout as EntityResponse.ToString, so log lines differ only in the type
        /// prefix.
        /// </summary>
        public override string ToString()
        {
            return $"InlineEntity {ShapeUri} {Id} : Properties {Properties.Count}";
        }
    }
}
