// Stand-in for the GeoJSON.Text package, which no registry here serves: the RFC 7946 types and
// members ZentaNex calls, read and written as GeoJSON with System.Text.Json. Own code, written
// from its callers.
using System.Text.Json.Serialization;

namespace GeoJSON.Text.Geometry;

/// <summary>A coordinate; GeoJSON writes it as [longitude, latitude(, altitude)].</summary>
public interface IPosition
{
    double Latitude { get; }
    double Longitude { get; }
    double? Altitude { get; }
}

public sealed class Position : IPosition
{
    public Position(double latitude, double longitude, double? altitude = null)
    {
        Latitude = latitude;
        Longitude = longitude;
        Altitude = altitude;
    }

    public double Latitude { get; }
    public double Longitude { get; }
    public double? Altitude { get; }
}

public enum GeoJSONObjectType
{
    Point,
    MultiPoint,
    LineString,
    MultiLineString,
    Polygon,
    MultiPolygon,
    GeometryCollection,
    Feature
}

[JsonConverter(typeof(GeoJsonConverter))]
public interface IGeometryObject
{
    GeoJSONObjectType Type { get; }
}

[JsonConverter(typeof(GeoJsonConverter))]
public sealed class Point(IPosition coordinates) : IGeometryObject
{
    public GeoJSONObjectType Type => GeoJSONObjectType.Point;
    public IPosition Coordinates { get; } = coordinates;
}

[JsonConverter(typeof(GeoJsonConverter))]
public sealed class MultiPoint(IEnumerable<Point> coordinates) : IGeometryObject
{
    public GeoJSONObjectType Type => GeoJSONObjectType.MultiPoint;
    public IReadOnlyList<Point> Coordinates { get; } = coordinates.ToList();
}

[JsonConverter(typeof(GeoJsonConverter))]
public sealed class LineString(IEnumerable<IPosition> coordinates) : IGeometryObject
{
    public GeoJSONObjectType Type => GeoJSONObjectType.LineString;
    public IReadOnlyList<IPosition> Coordinates { get; } = coordinates.ToList();
}

[JsonConverter(typeof(GeoJsonConverter))]
public sealed class MultiLineString(IEnumerable<LineString> coordinates) : IGeometryObject
{
    public GeoJSONObjectType Type => GeoJSONObjectType.MultiLineString;
    public IReadOnlyList<LineString> Coordinates { get; } = coordinates.ToList();
}

/// <summary>The first ring is the exterior, any further rings are holes.</summary>
[JsonConverter(typeof(GeoJsonConverter))]
public sealed class Polygon(IEnumerable<LineString> coordinates) : IGeometryObject
{
    public GeoJSONObjectType Type => GeoJSONObjectType.Polygon;
    public IReadOnlyList<LineString> Coordinates { get; } = coordinates.ToList();
}

[JsonConverter(typeof(GeoJsonConverter))]
public sealed class MultiPolygon(IEnumerable<Polygon> coordinates) : IGeometryObject
{
    public GeoJSONObjectType Type => GeoJSONObjectType.MultiPolygon;
    public IReadOnlyList<Polygon> Coordinates { get; } = coordinates.ToList();
}

[JsonConverter(typeof(GeoJsonConverter))]
public sealed class GeometryCollection(IEnumerable<IGeometryObject> geometries) : IGeometryObject
{
    public GeoJSONObjectType Type => GeoJSONObjectType.GeometryCollection;
    public IReadOnlyList<IGeometryObject> Geometries { get; } = geometries.ToList();
}
