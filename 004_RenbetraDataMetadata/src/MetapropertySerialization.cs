/*
 * Holds the shared JSON settings for metadata and copies metaproperties. Clone makes a deep copy
 * by serializing a property to UTF-8 JSON under its runtime type and reading it back as that type,
 * so members of the derived type survive. CopyValues instead copies public read-write properties
 * by reflection between two instances of the same type.
 */
using Renbetra.Catalog.Domain.Entities;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata;

public static class MetapropertySerialization
{
    public static JsonSerializerOptions JsonOptions { get; } = CreateJsonOptions();
    private static readonly JsonSerializerOptions CloneOptions = CreateCloneOptions();

    public static MetapropertyBase Clone(MetapropertyBase property)
    {
        return DeserializeClone(SerializeClone(property), property.GetType());
    }

    public static byte[] SerializeClone(MetapropertyBase property)
    {
        // Passing property.GetType() instead of the declared base type makes the serializer write
        // the members of the derived type.
        return JsonSerializer.SerializeToUtf8Bytes(property, property.GetType(), CloneOptions);
    }

    public static MetapropertyBase DeserializeClone(byte[] json, Type propertyType)
    {
        return (MetapropertyBase?)JsonSerializer.Deserialize(json, propertyType, CloneOptions)
            ?? throw new InvalidOperationException($"Failed to clone metaproperty of type '{propertyType.Name}'.");
    }

    public static void CopyValues(MetapropertyBase target, MetapropertyBase source)
    {
        if (target.GetType() != source.GetType())
        {
            throw new InvalidOperationException($"Cannot copy '{source.GetType().Name}' into '{target.GetType().Name}'.");
        }

        // Uri and IsEmpty are skipped, so the target keeps its own Uri. Values are assigned as
        // they are, so reference-type values end up shared with the source.
        foreach (var property in source.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
        {
            if (!property.CanRead || !property.CanWrite || property.Name is nameof(MetapropertyBase.Uri) or nameof(MetapropertyBase.IsEmpty))
            {
                continue;
            }

            property.SetValue(target, property.GetValue(source));
        }
    }

    private static JsonSerializerOptions CreateJsonOptions()
    {
        // Enums are written as camel-case strings, integers are still accepted when reading, and
        // doubles go through NonFiniteDoubleConverter.
        var options = new JsonSerializerOptions
        {
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
                new NonFiniteDoubleConverter()
            }
        };

        return options;
    }

    private static JsonSerializerOptions CreateCloneOptions()
    {
        var options = new JsonSerializerOptions
        {
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
                new NonFiniteDoubleConverter()
            }
        };

        return options;
    }
}

/// <summary>
/// JSON has no NaN or infinity, so non-finite doubles are written as null and null reads back as
/// NaN; positive infinity therefore round-trips to NaN.
/// </summary>
internal sealed class NonFiniteDoubleConverter : JsonConverter<double>
{
    public override double Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
        {
            return double.NaN;
        }

        return reader.GetDouble();
    }

    public override void Write(Utf8JsonWriter writer, double value, JsonSerializerOptions options)
    {
        if (double.IsFinite(value))
        {
            writer.WriteNumberValue(value);
            return;
        }

        writer.WriteNullValue();
    }
}
