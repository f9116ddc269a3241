using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// A catalog record: a slug, a shape, a root entity, and the record's languages
/// and active metadata profiles.
/// </summary>
public class CatalogRecord
{
    public Guid Id { get; set; }
    public required string Slug { get; set; }

    public string ShapeUri { get; set; } = string.Empty;
    public DateTimeOffset CreatedAt { get; set; }

    public EntityResponse? RootEntity { get; set; }

    /// <summary>
    /// Both lists start empty rather than null.
    /// </summary>
    public List<string> Languages { get; set; } = [];

    public List<string> ActiveMetadataProfiles { get; set; } = [];
}
