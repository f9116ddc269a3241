using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Catalog.Domain.Serialization;

/// <summary>
/// Reads and writes a <see cref="MetapropertyBase"/> with the type tag that the
/// <see cref="JsonDerivedTypeAttribute"/> list on <see cref="MetapropertyBase"/> declares for its
/// concrete type, held in a "$type" member. The tag is written first and found wherever it stands
/// when read, so an object whose members were reordered in storage still reads.
/// </summary>
public sealed class MetapropertyConverter : JsonConverter<MetapropertyBase>
{
    private const string TypeMember = "$type";

    private static readonly Dictionary<string, Type> TypesByTag = typeof(MetapropertyBase)
        .GetCustomAttributes<JsonDerivedTypeAttribute>()
        .ToDictionary(attribute => (string)attribute.TypeDiscriminator!, attribute => attribute.DerivedType);

    private static readonly Dictionary<Type, string> TagsByType = TypesByTag.ToDictionary(pair => pair.Value, pair => pair.Key);

    public override MetapropertyBase? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (JsonNode.Parse(ref reader) is not JsonObject json)
        {
            throw new JsonException("A metaproperty must be a JSON object.");
        }

        var tag = json[TypeMember] is JsonValue value && value.TryGetValue(out string? text) ? text : null;
        if (tag is null || !TypesByTag.TryGetValue(tag, out var type))
        {
            throw new JsonException($"Unknown metaproperty type tag '{tag}'.");
        }

        json.Remove(TypeMember);
        return (MetapropertyBase?)json.Deserialize(type, options);
    }

    public override void Write(Utf8JsonWriter writer, MetapropertyBase value, JsonSerializerOptions options)
    {
        if (!TagsByType.TryGetValue(value.GetType(), out var tag))
        {
            throw new JsonException($"Metaproperty type '{value.GetType().Name}' has no type tag on {nameof(MetapropertyBase)}.");
        }

        writer.WriteStartObject();
        writer.WriteString(TypeMember, tag);
        foreach (var member in JsonSerializer.SerializeToElement(value, value.GetType(), options).EnumerateObject())
        {
            member.WriteTo(writer);
        }
        writer.WriteEndObject();
    }
}
