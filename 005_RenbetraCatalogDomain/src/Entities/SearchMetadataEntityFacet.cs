/*
 * A search facet pairs a field name with its distinct values, each carrying a count.
 */
namespace Renbetra.Catalog.Domain.Entities
{
    public sealed record SearchMetadataEntityFacet
    {
        public required string FieldName { get; init; }
        public required List<SearchMetadataEntityFacetValue> Values { get; init; } = [];
    }

    public sealed record SearchMetadataEntityFacetValue
    {
        public required string Value { get; init; }
        public int Count { get; init; }
    }
}
