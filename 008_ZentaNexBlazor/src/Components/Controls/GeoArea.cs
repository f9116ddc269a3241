using System.Globalization;
using System.Text.Json;
using GeoJSON.Text.Feature;
using GeoJSON.Text.Geometry;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// The data a user enters for a geographic-area selection — a bounding box, a single point, or a raw
/// GeoJSON geometry — plus a label. It is converted to a <see cref="Feature"/> for discovery.
///
/// Coordinates are decimal degrees.
/// </summary>
public sealed class GeoArea
{
    /// <summary>The variant being authored: <c>bbox</c>, <c>point</c>, <c>geojson</c>, or <c>place</c>.</summary>
    public string Mode { get; set; } = "place";

    /// <summary>Display label for the selection.</summary>
    public string Label { get; set; } = string.Empty;

    // Bounding box (degrees). Nullable so an unset field reads as "not entered".
    public double? West { get; set; }
    public double? South { get; set; }
    public double? East { get; set; }
    public double? North { get; set; }

    // Point (degrees).
    public double? Lat { get; set; }
    public double? Lng { get; set; }

    // Raw GeoJSON geometry, as entered by the user.
    public string GeoJsonText { get; set; } = string.Empty;

    // ── Named-place fields, passed through as feature properties when set. ──

    /// <summary>Place classification; surfaces back as <c>properties.kind</c>.</summary>
    public string? Kind { get; set; }

    /// <summary>Persistent place URI; surfaces back as <c>properties.placeUri</c>.</summary>
    public string? PlaceUri { get; set; }

    public bool HasBbox => West.HasValue && South.HasValue && East.HasValue && North.HasValue;
    public bool HasPoint => Lat.HasValue && Lng.HasValue;

    public GeoArea()
    {
    }
}

/// <summary>
/// Compact geometry shape: a point, a bounding box, or a list of polygon vertices.
/// </summary>
public sealed class JsGeometry
{
    public JsPoint? Point { get; set; }
    public JsBbox? Bbox { get; set; }
    public double[][]? Polygon { get; set; }
}

public sealed class JsPoint
{
    public double Lat { get; set; }
    public double Lng { get; set; }
}

public sealed class JsBbox
{
    public double West { get; set; }
    public double South { get; set; }
    public double East { get; set; }
    public double North { get; set; }
}

/// <summary>
/// Conversions between <see cref="GeoArea"/> and RFC 7946 <see cref="Feature"/>.
///
/// A bounding box becomes a closed 5-point Polygon, a point a Point, and pasted GeoJSON is parsed
/// into its geometry. <see cref="FromFeature"/> turns a feature back into a <see cref="GeoArea"/>
/// for editing.
/// </summary>
public static class GeoFeatureMapper
{
    public static Feature ToFeature(GeoArea a)
    {
        var props = new Dictionary<string, object?>
        {
            ["mode"] = a.Mode,
            ["label"] = a.Label ?? string.Empty,
        };
        if (!string.IsNullOrWhiteSpace(a.Kind))
            props["kind"] = a.Kind;
        if (!string.IsNullOrWhiteSpace(a.PlaceUri))
            props["placeUri"] = a.PlaceUri;

        IGeometryObject? geometry = null;
        double[]? bbox = null;

        switch (a.Mode)
        {
            case "point":
                if (a.HasPoint)
                    geometry = new Point(new Position(a.Lat!.Value, a.Lng!.Value));
                break;

            case "geojson":
            {
                // The pasted text is kept as a property so FromFeature can restore it for editing
                // even when it does not parse.
                props["geojsonText"] = a.GeoJsonText ?? string.Empty;
                // The parse result is ignored; malformed text gives a feature with null geometry
                // but still carries its properties.
                TryParseGeoJson(a.GeoJsonText, out geometry, out bbox, out _);
                break;
            }

            // Any mode other than "point" and "geojson", including "place" and unknown values, is
            // treated as a box first and falls back to a point.
            default:
                if (a.HasBbox)
                {
                    geometry = RectanglePolygon(a.West!.Value, a.South!.Value, a.East!.Value, a.North!.Value);
                    // Envelope order is [west, south, east, north], the order FromFeature reads
                    // back by index.
                    bbox = new[] { a.West!.Value, a.South!.Value, a.East!.Value, a.North!.Value };
                }
                else if (a.HasPoint)
                {
                    // No box, but a point is still usable — don't lose it.
                    geometry = new Point(new Position(a.Lat!.Value, a.Lng!.Value));
                }
                break;
        }

        var feature = new Feature(geometry, props);
        if (bbox is not null)
            feature.BoundingBoxes = bbox;
        return feature;
    }

    public static GeoArea FromFeature(Feature feature)
    {
        var a = new GeoArea();
        var props = feature.Properties;

        a.Mode = GetProp(props, "mode") ?? "place";
        a.Label = GetProp(props, "label") ?? string.Empty;
        a.Kind = GetProp(props, "kind");
        a.PlaceUri = GetProp(props, "placeUri");

        a.GeoJsonText = GetProp(props, "geojsonText") ?? string.Empty;

        // Bbox comes from the feature's own envelope when available.
        if (feature.BoundingBoxes is { Length: >= 4 } bbx)
        {
            a.West = bbx[0];
            a.South = bbx[1];
            a.East = bbx[2];
            a.North = bbx[3];
        }

        if (feature.Geometry is Point p)
        {
            a.Lat = p.Coordinates.Latitude;
            a.Lng = p.Coordinates.Longitude;
        }

        // Mode is inferred only when the stored value is missing or empty; the checks run in
        // order, so a point geometry wins over pasted text and a box.
        if (string.IsNullOrEmpty(GetProp(props, "mode")))
        {
            if (feature.Geometry is Point)  a.Mode = "point";
            else if (!string.IsNullOrEmpty(a.GeoJsonText)) a.Mode = "geojson";
            else if (a.HasBbox) a.Mode = "bbox";
        }

        return a;
    }

    /// <summary>Compact one-line description of a selection.</summary>
    public static string Summary(GeoArea a)
    {
        // Rounds to two decimals, so 12.345 shows as 12.35 (or 12.34 through binary error); a
        // missing value shows as a dash.
        static string R(double? v) => v.HasValue ? (Math.Round(v.Value * 100) / 100).ToString(CultureInfo.InvariantCulture) : "–";

        if (a.Mode == "geojson")
            return "GeoJSON geometry";

        if (a.HasBbox)
            return $"N {R(a.North)}   S {R(a.South)}   E {R(a.East)}   W {R(a.West)}";

        if (a.HasPoint)
            return "Lat " + R(a.Lat) + ", Lng " + R(a.Lng);

        return "No coordinates set";
    }

    /// <summary>The compact geometry shape for a selection.</summary>
    public static JsGeometry ToJsGeometry(GeoArea area)
    {
        if (area.Mode == "geojson")
        {
            TryParseGeoJson(area.GeoJsonText, out _, out var bbox, out var ring);
            // A single vertex is not drawn as a polygon, so one point falls back to the bbox. The
            // list is every vertex flattened, not one ring, so multi-ring shapes are drawn as a
            // single outline.
            if (ring.Count > 1)
                return new JsGeometry { Polygon = ring.ToArray() };
            if (bbox is not null)
                return new JsGeometry { Bbox = new JsBbox { West = bbox[0], South = bbox[1], East = bbox[2], North = bbox[3] } };
            // Empty or unparseable GeoJSON gives an empty shape rather than falling back to any
            // box or point fields.
            return new JsGeometry();
        }

        // A box wins over a point when both are set, in every mode including "point".
        if (area.HasBbox)
            return new JsGeometry { Bbox = new JsBbox { West = area.West!.Value, South = area.South!.Value, East = area.East!.Value, North = area.North!.Value } };
        if (area.HasPoint)
            return new JsGeometry { Point = new JsPoint { Lat = area.Lat!.Value, Lng = area.Lng!.Value } };
        return new JsGeometry();
    }

    public static JsGeometry ToJsGeometry(Feature feature)
    {
        return ToJsGeometry(FromFeature(feature));
    }

    /// <summary>
    /// Position takes latitude first, so each corner is (s or n, w or e). GeoJSON serializes it as
    /// [lng, lat].
    /// </summary>
    private static Polygon RectanglePolygon(double w, double s, double e, double n)
    {
        // Standard RFC 7946 winding: counter-clockwise exterior ring, closed.
        var ring = new LineString(new List<IPosition>
        {
            new Position(s, w),
            new Position(s, e),
            new Position(n, e),
            new Position(n, w),
            new Position(s, w)
        });
        return new Polygon(new List<LineString> { ring });
    }

    /// <summary>
    /// Try to parse pasted GeoJSON into a geometry, an envelope bbox and a flat coordinate list.
    /// Accepts a raw geometry, a Feature, or a FeatureCollection (first feature's geometry wins).
    /// Returns <c>false</c> on malformed input.
    /// </summary>
    public static bool TryParseGeoJson(
        string? text,
        out IGeometryObject? geometry,
        out double[]? bbox,
        out List<double[]> coords)
    {
        geometry = null;
        bbox = null;
        coords = new List<double[]>();

        if (string.IsNullOrWhiteSpace(text))
            return false;

        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;

            // Resolve Feature/FeatureCollection down to a representative geometry element
            // and collect its vertices for the envelope bbox.
            var geomEl = root;
            // A Feature without a "geometry" key falls through and the whole object is walked. A
            // FeatureCollection uses only its first feature.
            if (TypeOf(root) == "Feature" && root.TryGetProperty("geometry", out var g))
                geomEl = g;
            else if (TypeOf(root) == "FeatureCollection"
                     && root.TryGetProperty("features", out var fc)
                     && fc.ValueKind == JsonValueKind.Array
                     && fc.GetArrayLength() > 0
                     && fc[0].TryGetProperty("geometry", out var fg))
            {
                geomEl = fg;
            }

            CollectCoords(geomEl, coords);
            // The envelope is computed even when the geometry type is unknown, so bbox can be set
            // while the method returns false.
            if (coords.Count > 0)
            {
                // coords hold [lng, lat], so index 0 is longitude. Antimeridian crossings are not
                // handled; the envelope simply spans min to max.
                var minLng = coords.Min(c => c[0]);
                var minLat = coords.Min(c => c[1]);
                var maxLng = coords.Max(c => c[0]);
                var maxLat = coords.Max(c => c[1]);
                bbox = new[] { minLng, minLat, maxLng, maxLat };
            }

            geometry = DeserializeGeometry(geomEl);
            // A JSON or deserialization exception is caught below and leaves any coords already
            // gathered in place.
            return geometry is not null;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null for anything that is not an object with a string "type", so non-object roots
    /// and invalid types are never matched.
    /// </summary>
    private static string? TypeOf(JsonElement el) =>
        el.ValueKind == JsonValueKind.Object
            && el.TryGetProperty("type", out var t)
            && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;

    private static IGeometryObject? DeserializeGeometry(JsonElement geomEl)
    {
        var kind = TypeOf(geomEl);
        if (kind is null) return null;

        // Deserialize to the concrete geometry type named by `type`.
        var text = geomEl.GetRawText();
        return kind switch
        {
            "Point"              => JsonSerializer.Deserialize<Point>(text),
            "MultiPoint"         => JsonSerializer.Deserialize<MultiPoint>(text),
            "LineString"         => JsonSerializer.Deserialize<LineString>(text),
            "MultiLineString"    => JsonSerializer.Deserialize<MultiLineString>(text),
            "Polygon"            => JsonSerializer.Deserialize<Polygon>(text),
            "MultiPolygon"       => JsonSerializer.Deserialize<MultiPolygon>(text),
            "GeometryCollection" => JsonSerializer.Deserialize<GeometryCollection>(text),
            _ => null,
        };
    }

    private static void CollectCoords(JsonElement el, List<double[]> acc)
    {
        if (el.ValueKind == JsonValueKind.Object)
        {
            // Feature / FeatureCollection / geometry wrappers.
            foreach (var key in new[] { "geometry", "geometries", "coordinates", "features" })
            {
                // Keys are visited in this fixed order. A wrapper that has more than one key
                // contributes vertices from each.
                if (el.TryGetProperty(key, out var n))
                    CollectCoords(n, acc);
            }
            return;
        }
        if (el.ValueKind == JsonValueKind.Array)
        {
            // A position starts with two numbers; anything else is another nested array.
            if (el.GetArrayLength() >= 2
                && el[0].ValueKind == JsonValueKind.Number
                && el[1].ValueKind == JsonValueKind.Number)
            {
                acc.Add(new[] { el[0].GetDouble(), el[1].GetDouble() });
                return;
            }
            foreach (var child in el.EnumerateArray())
                CollectCoords(child, acc);
        }
    }

    private static string? GetProp(IDictionary<string, object?>? props, string key)
    {
        if (props is null || !props.TryGetValue(key, out var v) || v is null)
            return null;
        if (v is string s) return s;
        // Properties read back from JSON arrive as JsonElement. Non-string elements return their
        // raw text, so a numeric "mode" becomes its digits.
        if (v is JsonElement je)
            return je.ValueKind == JsonValueKind.String ? je.GetString() : je.ToString();
        return v.ToString();
    }
}
