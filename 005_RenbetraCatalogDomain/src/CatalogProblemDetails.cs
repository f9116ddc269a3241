/*
 * Problem-details response shape in which Errors maps each key to a string array.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain;

public class CatalogProblemDetails
{
    public string? Type { get; set; }
    public string? Title { get; set; }
    public int? Status { get; set; }
    public string? Detail { get; set; }
    public string? Instance { get; set; }
    public Dictionary<string, string[]>? Errors { get; set; }

    /// <summary>
    /// On deserialization, JSON members with no matching property land here; on serialization they
    /// are written back as top-level members.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extensions { get; set; }
}
