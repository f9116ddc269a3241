using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using GeoJSON.Text.Feature;
using GeoJSON.Text.Geometry;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata.Tests;

public class MetapropertyJsonTests
{
    private const string Uri = "https://example.org/property";

    [Fact]
    public void EveryTaggedMetapropertyTypeRoundTripsThroughAnEntityProperty()
    {
        foreach (var tag in typeof(MetapropertyBase).GetCustomAttributes<JsonDerivedTypeAttribute>())
        {
            var value = (MetapropertyBase)Activator.CreateInstance(tag.DerivedType, Uri)!;

            var json = JsonSerializer.Serialize(new EntityProperty { Etag = "E", Value = value });
            var read = JsonSerializer.Deserialize<EntityProperty>(json)!;

            Assert.Contains($"\"Value\":{{\"$type\":\"{tag.TypeDiscriminator}\"", json);
            Assert.IsType(tag.DerivedType, read.Value);
            Assert.Equal(Uri, read.Value.Uri);
        }
    }

    [Fact]
    public void ValuesSurviveAndAReorderedTagIsStillFound()
    {
        var feature = new Feature(new Point(new Position(52.52, 13.4)), new Dictionary<string, object?> { ["name"] = "Berlin" });
        var update = new EntityPropertyUpdate { Value = new PropertyGeo(Uri) { Value = feature } };

        var read = (PropertyGeo)JsonSerializer.Deserialize<EntityPropertyUpdate>(JsonSerializer.Serialize(update))!.Value;
        var point = Assert.IsType<Point>(read.Value!.Geometry);
        Assert.Equal(52.52, point.Coordinates.Latitude);
        Assert.Equal("Berlin", read.Value.Properties["name"]!.ToString());

        var reordered = JsonSerializer.Deserialize<EntityPropertyUpdate>("""{"Value":{"Uri":"u","Value":2,"$type":"dataType"}}""")!;
        Assert.Equal(DataType.Int8, Assert.IsType<PropertyDataType>(reordered.Value).Value);
    }

    [Fact]
    public void AnUnknownTagIsRejected()
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<EntityPropertyUpdate>("""{"Value":{"$type":"colour","Uri":"x"}}"""));
    }
}
