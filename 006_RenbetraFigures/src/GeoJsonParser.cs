/*
 * Reads GeoJSON text with System.Text.Json and turns each feature's polygon outlines into arrays
 * of [longitude, latitude] pairs, keyed by a chosen property; PropertyNames offers the keys to
 * choose from. Both public methods accept a FeatureCollection or a single Feature at the root and
 * walk it through Features. OuterRings and Ring then extract the coordinates, keeping only outer
 * rings, so holes are dropped. Each method disposes its JsonDocument on return, after the values
 * it keeps have been copied out as strings and doubles.
 */
using System.Text.Json;

namespace Renbetra.Figures;

/// <summary>
/// Parses GeoJSON polygon geometry into rings of longitude and latitude.
/// </summary>
public static class GeoJsonParser
{
    /// <summary>
    /// Reads the property names of the first feature with any properties, for join-key selection.
    /// </summary>
    public static List<string> PropertyNames(string geoJsonText)
    {
        var names = new List<string>();
        // Invalid JSON makes JsonDocument.Parse throw a JsonException.
        using var doc = JsonDocument.Parse(geoJsonText);
        foreach (var feature in Features(doc.RootElement))
        {
            if (feature.TryGetProperty("properties", out var properties) && properties.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in properties.EnumerateObject())
                {
                    names.Add(property.Name);
                }
                // Stops at the first feature whose properties is an object, even an empty one, so
                // names that appear only on later features are not returned.
                break;
            }
        }
        return names;
    }

    /// <summary>
    /// Parses the outer rings of each feature, keyed by the value of the join property.
    /// </summary>
    public static FigureGeometry Parse(string geoJsonText, string joinProperty)
    {
        var geometry = new FigureGeometry();
        using var doc = JsonDocument.Parse(geoJsonText);

        foreach (var feature in Features(doc.RootElement))
        {
            var key = "";
            if (feature.TryGetProperty("properties", out var properties)
                && properties.ValueKind == JsonValueKind.Object
                && properties.TryGetProperty(joinProperty, out var joinValue))
            {
                // Non-string values keep their JSON text, so a numeric property 42 becomes the key
                // "42". A feature lacking the property keeps the empty key, and several features
                // may share one key.
                key = joinValue.ValueKind == JsonValueKind.String ? joinValue.GetString() ?? "" : joinValue.ToString();
            }

            if (!feature.TryGetProperty("geometry", out var geom) || geom.ValueKind != JsonValueKind.Object)
            {
                continue;
            }

            var rings = OuterRings(geom);
            // A feature whose geometry yields no ring of at least three points is dropped.
            if (rings.Count > 0)
            {
                geometry.Features.Add(new FigureGeoFeature { Key = key, Rings = rings });
            }
        }

        return geometry;
    }

    private static IEnumerable<JsonElement> Features(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type))
        {
            yield break;
        }
        var typeText = type.GetString() ?? "";
        // Any other root type, such as a bare Polygon geometry, yields no features.
        if (typeText == "FeatureCollection" && root.TryGetProperty("features", out var features) && features.ValueKind == JsonValueKind.Array)
        {
            foreach (var feature in features.EnumerateArray())
            {
                yield return feature;
            }
        }
        else if (typeText == "Feature")
        {
            yield return root;
        }
    }

    /// <summary>
    /// Collects the outer ring of a Polygon or each MultiPolygon component.
    /// </summary>
    private static List<double[][]> OuterRings(JsonElement geom)
    {
        var rings = new List<double[][]>();
        if (!geom.TryGetProperty("type", out var typeEl))
        {
            return rings;
        }
        var type = typeEl.GetString() ?? "";

        if (!geom.TryGetProperty("coordinates", out var coords) || coords.ValueKind != JsonValueKind.Array)
        {
            return rings;
        }

        // Polygon coordinates nest ring, point and value, and the first ring is the outer
        // boundary. MultiPolygon adds a polygon level, so the first ring of each component is
        // taken. Other geometry types give no rings.
        if (type == "Polygon")
        {
            var ring = Ring(FirstElement(coords));
            if (ring is not null) rings.Add(ring);
        }
        else if (type == "MultiPolygon")
        {
            foreach (var polygon in coords.EnumerateArray())
            {
                var ring = Ring(FirstElement(polygon));
                if (ring is not null) rings.Add(ring);
            }
        }
        return rings;
    }

    /// <summary>
    /// An empty or non-array input gives a default JsonElement, whose Undefined kind Ring rejects.
    /// </summary>
    private static JsonElement FirstElement(JsonElement arr) =>
        arr.ValueKind == JsonValueKind.Array && arr.GetArrayLength() > 0 ? arr[0] : default;

    private static double[][]? Ring(JsonElement ringEl)
    {
        if (ringEl.ValueKind != JsonValueKind.Array)
        {
            return null;
        }
        var points = new List<double[]>();
        foreach (var pair in ringEl.EnumerateArray())
        {
            if (pair.ValueKind == JsonValueKind.Array && pair.GetArrayLength() >= 2)
            {
                // Only the first two values are kept, so any altitude is discarded. A non-numeric
                // value makes GetDouble throw.
                points.Add(new[] { pair[0].GetDouble(), pair[1].GetDouble() });
            }
        }
        // GeoJSON rings repeat their first point at the end, and that closing point is kept here.
        return points.Count >= 3 ? points.ToArray() : null;
    }
}
