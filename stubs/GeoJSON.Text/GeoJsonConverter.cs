// Stand-in for the GeoJSON.Text package (see Geometry.cs): reads and writes RFC 7946 GeoJSON.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GeoJSON.Text.Geometry;

namespace GeoJSON.Text;

/// <summary>Converts a Feature, any geometry type and <see cref="IGeometryObject"/> from and to GeoJSON.</summary>
public sealed class GeoJsonConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        typeToConvert == typeof(Feature.Feature) || typeof(IGeometryObject).IsAssignableFrom(typeToConvert);

    public override JsonConverter CreateConverter(Type typeToConvert, JsonSerializerOptions options) =>
        (JsonConverter)Activator.CreateInstance(typeof(Typed<>).MakeGenericType(typeToConvert))!;

    private sealed class Typed<T> : JsonConverter<T> where T : class
    {
        public override T? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var node = JsonNode.Parse(ref reader);
            if (node is null) return null;
            object? value = typeToConvert == typeof(Feature.Feature) ? ReadFeature(node, options) : ReadGeometry(node);
            return value as T ?? throw new JsonException($"GeoJSON '{TypeOf(node)}' is not a {typeToConvert.Name}.");
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            var node = value is Feature.Feature feature ? WriteFeature(feature, options) : WriteGeometry((IGeometryObject)value);
            node.WriteTo(writer, options);
        }
    }

    private static string? TypeOf(JsonNode node) => node is JsonObject o && o["type"] is JsonValue t && t.TryGetValue(out string? s) ? s : null;

    private static Feature.Feature ReadFeature(JsonNode node, JsonSerializerOptions options)
    {
        if (TypeOf(node) != "Feature") throw new JsonException("A GeoJSON Feature needs \"type\": \"Feature\".");
        var geometry = node["geometry"] is { } g ? ReadGeometry(g) : null;
        Dictionary<string, object?>? properties = null;
        if (node["properties"] is JsonObject props)
        {
            properties = props.ToDictionary(p => p.Key, p => p.Value is null ? null : (object?)p.Value.Deserialize<JsonElement>(options));
        }
        return new Feature.Feature(geometry, properties)
        {
            BoundingBoxes = node["bbox"] is JsonArray bbox ? bbox.Select(v => v!.GetValue<double>()).ToArray() : null
        };
    }

    private static JsonObject WriteFeature(Feature.Feature feature, JsonSerializerOptions options)
    {
        var properties = new JsonObject();
        foreach (var (key, value) in feature.Properties)
        {
            properties[key] = value is null ? null : JsonSerializer.SerializeToNode(value, value.GetType(), options);
        }
        var node = new JsonObject { ["type"] = "Feature" };
        if (feature.BoundingBoxes is not null) node["bbox"] = new JsonArray(feature.BoundingBoxes.Select(v => (JsonNode?)v).ToArray());
        node["geometry"] = feature.Geometry is null ? null : WriteGeometry(feature.Geometry);
        node["properties"] = properties;
        return node;
    }

    private static IGeometryObject ReadGeometry(JsonNode node)
    {
        var type = TypeOf(node);
        if (type == "GeometryCollection")
        {
            var geometries = node["geometries"] as JsonArray ?? throw new JsonException("A GeometryCollection needs \"geometries\".");
            return new GeometryCollection(geometries.Select(g => ReadGeometry(g!)));
        }
        var c = node["coordinates"] ?? throw new JsonException($"GeoJSON '{type}' needs \"coordinates\".");
        return type switch
        {
            "Point" => new Point(ReadPosition(c)),
            "MultiPoint" => new MultiPoint(Items(c).Select(p => new Point(ReadPosition(p)))),
            "LineString" => ReadLine(c),
            "MultiLineString" => new MultiLineString(Items(c).Select(ReadLine)),
            "Polygon" => ReadPolygon(c),
            "MultiPolygon" => new MultiPolygon(Items(c).Select(ReadPolygon)),
            _ => throw new JsonException($"Unknown GeoJSON geometry type '{type}'.")
        };
    }

    private static IEnumerable<JsonNode> Items(JsonNode node) =>
        (node as JsonArray ?? throw new JsonException("GeoJSON coordinates must be arrays.")).Select(n => n!);

    private static LineString ReadLine(JsonNode node) => new(Items(node).Select(ReadPosition));

    private static Polygon ReadPolygon(JsonNode node) => new(Items(node).Select(ReadLine));

    private static IPosition ReadPosition(JsonNode node)
    {
        var values = Items(node).Select(v => v.GetValue<double>()).ToList();
        if (values.Count < 2) throw new JsonException("A GeoJSON position needs a longitude and a latitude.");
        return new Position(values[1], values[0], values.Count > 2 ? values[2] : null);
    }

    private static JsonObject WriteGeometry(IGeometryObject geometry)
    {
        var node = new JsonObject { ["type"] = geometry.Type.ToString() };
        if (geometry is GeometryCollection collection)
        {
            node["geometries"] = new JsonArray(collection.Geometries.Select(g => (JsonNode?)WriteGeometry(g)).ToArray());
            return node;
        }
        node["coordinates"] = geometry switch
        {
            Point p => Write(p.Coordinates),
            MultiPoint m => Array(m.Coordinates.Select(p => Write(p.Coordinates))),
            LineString l => Write(l),
            MultiLineString m => Array(m.Coordinates.Select(Write)),
            Polygon p => Write(p),
            MultiPolygon m => Array(m.Coordinates.Select(Write)),
            _ => throw new JsonException($"Cannot write GeoJSON geometry {geometry.GetType().Name}.")
        };
        return node;
    }

    private static JsonArray Array(IEnumerable<JsonNode> items) => new(items.ToArray<JsonNode?>());

    private static JsonArray Write(LineString line) => Array(line.Coordinates.Select(Write));

    private static JsonArray Write(Polygon polygon) => Array(polygon.Coordinates.Select(Write));

    private static JsonArray Write(IPosition position) => position.Altitude is { } altitude
        ? new JsonArray(position.Longitude, position.Latitude, altitude)
        : new JsonArray(position.Longitude, position.Latitude);
}
