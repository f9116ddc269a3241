/*
 * One metadata entity search result: required ids linking it to an organization and catalog
 * record, its shape URI and timestamps, optional descriptive text and file details, keyword and
 * extra text lists that default to empty rather than null, and an optional parent entity id.
 */
namespace Renbetra.Catalog.Domain.Entities
{
    public sealed record SearchMetadataEntityHit
    {
        public required Guid Id { get; init; }
        public required Guid OrganizationId { get; init; }
        public required Guid CatalogRecordId { get; init; }
        public required string ShapeUri { get; init; }
        public DateTime CreatedAt { get; init; }
        public DateTime UpdatedAt { get; init; }

        public string? Name { get; init; }
        public string? Label { get; init; }
        public string? Description { get; init; }
        public string? Identifier { get; init; }
        public List<string> ExtraTexts { get; init; } = [];
        public List<string> Keywords { get; init; } = [];
        public string? FileExtension { get; init; }
        public long? FileSize { get; init; }

        public Guid? ParentEntityId { get; init; }
    }
}
