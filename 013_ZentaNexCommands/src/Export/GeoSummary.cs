/*
 * Reduces a GeoJSON feature to a name, an IRI and one shape, then renders that shape as WKT. From
 * reads the properties and geometry once, keeping a point, the outer ring of a polygon, or a
 * bounding box. ToWkt uses the most specific shape it holds: a point first, then the ring, then
 * the box. Fmt writes every coordinate the same way.
 */
namespace ZentaNex.Commands.Export;

using GeoJSON.Text.Feature;
using GeoJSON.Text.Geometry;

public sealed class GeoSummary
{
    public string? Name { get; init; }
    public string? Iri { get; init; }
    public (double Latitude, double Longitude)? Point { get; init; }
    public (double West, double South, double East, double North)? Box { get; init; }
    public List<(double Lat, double Lon)> Polygon { get; init; } = [];

    public static GeoSummary From(Feature feature)
    {
        string? name = null;
        string? iri = null;
        if (feature.Properties is not null)
        {
            // The first key in this order with a non-null value wins, so "name" beats "label" when
            // both are set.
            foreach (var key in new[] { "name", "Name", "label", "title" })
            {
                if (feature.Properties.TryGetValue(key, out var v) && v is not null)
                {
                    name = v.ToString();
                    break;
                }
            }
            // A value that fails the URL check is skipped and the next key is tried, so a plain
            // "@id" token never becomes the IRI.
            foreach (var key in new[] { "iri", "uri", "@id" })
            {
                if (feature.Properties.TryGetValue(key, out var v) && ExportIdentifiers.IsUrl(v?.ToString()))
                {
                    iri = v!.ToString();
                    break;
                }
            }
        }

        var outerRing = new List<(double Lat, double Lon)>();
        (double Lat, double Lon)? point = null;
        // Points from multipolygons, lines and multipoints land here. They are not returned and
        // only feed the bounding box fallback.
        var polygon = new List<(double Lat, double Lon)>();

        switch (feature.Geometry)
        {
            case Point p:
                point = (p.Coordinates.Latitude, p.Coordinates.Longitude);
                break;
            case Polygon p:
            {
                // Only the first ring, the outer boundary, is kept, so holes are dropped. A
                // polygon with no rings yields an empty ring.
                var coords = p.Coordinates.FirstOrDefault()?.Coordinates ?? [];
                foreach (var c in coords) outerRing.Add((c.Latitude, c.Longitude));
                break;
            }
            case MultiPolygon p:
            {
                foreach (var poly in p.Coordinates)
                {
                    var ring = poly.Coordinates.FirstOrDefault()?.Coordinates ?? [];
                    foreach (var c in ring) polygon.Add((c.Latitude, c.Longitude));
                }
                break;
            }
            case LineString p:
                foreach (var c in p.Coordinates) polygon.Add((c.Latitude, c.Longitude));
                break;
            case MultiPoint p:
                foreach (var c in p.Coordinates) polygon.Add((c.Coordinates.Latitude, c.Coordinates.Longitude));
                break;
        }

        (double, double, double, double)? box = null;
        var bboxes = feature.BoundingBoxes;
        // A bounding box carried by the feature itself is copied in its given order and wins over
        // any computed one.
        if (bboxes is not null && bboxes.Length >= 4)
        {
            box = (bboxes[0], bboxes[1], bboxes[2], bboxes[3]);
        }
        else
        {
            // The outer ring is preferred, and a single point gives no box. For example, the ring
            // (1,2),(3,5) as lat,lon gives the box (2,1,5,3) as west, south, east, north.
            var pts = outerRing.Count > 0 ? outerRing : polygon;
            if (pts.Count > 1)
            {
                var minLon = pts.Min(p => p.Lon);
                var minLat = pts.Min(p => p.Lat);
                var maxLon = pts.Max(p => p.Lon);
                var maxLat = pts.Max(p => p.Lat);
                box = (minLon, minLat, maxLon, maxLat);
            }
        }

        return new GeoSummary
        {
            Name = name,
            Iri = iri,
            Point = point,
            Box = box,
            Polygon = outerRing,
        };
    }

    public string? ToWkt()
    {
        // WKT puts longitude first, so each pair is written lon then lat.
        if (Point is (var lat, var lon)) return $"POINT({Fmt(lon)} {Fmt(lat)})";
        // Fewer than three vertices cannot outline an area, so such a ring falls through to the
        // box.
        if (Polygon.Count > 2)
        {
            var parts = Polygon.Select(p => $"{Fmt(p.Lon)} {Fmt(p.Lat)}");
            return $"POLYGON(({string.Join(", ", parts)}))";
        }
        if (Box is (var minLon, var minLat, var maxLon, var maxLat))
        {
            // The box becomes a rectangle traced corner by corner and closed by repeating the
            // first corner.
            return $"POLYGON(({Fmt(minLon)} {Fmt(minLat)}, {Fmt(maxLon)} {Fmt(minLat)}, {Fmt(maxLon)} {Fmt(maxLat)}, {Fmt(minLon)} {Fmt(maxLat)}, {Fmt(minLon)} {Fmt(minLat)}))";
        }
        return null;
    }

    /// <summary>
    /// Writes up to six decimals in invariant culture, so 12.3456789 becomes "12.345679" and 5.0
    /// becomes "5" whatever the machine locale.
    /// </summary>
    public static string Fmt(double value) => value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
}
