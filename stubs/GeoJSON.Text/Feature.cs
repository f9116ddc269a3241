// Stand-in for the GeoJSON.Text package (see Geometry.cs): a GeoJSON Feature.
using System.Text.Json.Serialization;
using GeoJSON.Text.Geometry;

namespace GeoJSON.Text.Feature;

/// <summary>
/// A geometry with free-form properties. Properties read from JSON hold <see cref="System.Text.Json.JsonElement"/> values.
/// </summary>
[JsonConverter(typeof(GeoJsonConverter))]
public sealed class Feature(IGeometryObject? geometry, IDictionary<string, object?>? properties = null)
{
    public GeoJSONObjectType Type => GeoJSONObjectType.Feature;
    public IGeometryObject? Geometry { get; } = geometry;
    public IDictionary<string, object?> Properties { get; } = properties ?? new Dictionary<string, object?>();

    /// <summary>The "bbox" member: west, south, east, north.</summary>
    public double[]? BoundingBoxes { get; set; }
}
