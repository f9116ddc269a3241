/*
 * Reads and builds value-label metadata entities, locating each property by matching both its
 * runtime type and a fixed vocabulary URI. GetOrCreateValuesProperty ensures a label set has a
 * values collection that labels made by CreateValueLabel can be added to, while GetNotation and
 * GetNotationType read single typed properties back.
 */
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;

namespace ZentaNex.Blazor.Edits;

internal static class ValueLabelEditHelpers
{
    /// <summary>
    /// Returns the existing values collection when there is one; otherwise it appends a new, empty,
    /// user-editable one to the set's properties and returns that same instance, so items the
    /// caller adds land in the set. Calling it twice adds only one property.
    /// </summary>
    public static PropertyInlineEntityCollection GetOrCreateValuesProperty(EntityResponse valueLabelSet)
    {
        var valuesProperty = valueLabelSet.Properties
            .Select(property => property.Value)
            .OfType<PropertyInlineEntityCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#values");

        if (valuesProperty is not null)
        {
            return valuesProperty;
        }

        valuesProperty = new PropertyInlineEntityCollection("https://datadocumentation.org/ns/datadoc#values")
        {
            Values = []
        };

        valueLabelSet.Properties.Add(new EntityProperty
        {
            Etag = string.Empty,
            UserEditable = true,
            Value = valuesProperty
        });

        return valuesProperty;
    }

    public static InlineEntity CreateValueLabel(string notation, DataType notationType)
    {
        // One timestamp is shared by the entity and all three of its properties, so their created
        // and updated times match exactly.
        var timestamp = DateTime.UtcNow;

        return new InlineEntity
        {
            Id = Guid.CreateVersion7(),
            ShapeUri = "https://datadocumentation.org/ns/datadoc#ValueLabel",
            CreatedAt = timestamp,
            UpdatedAt = timestamp,
            Version = 1,
            Properties =
            [
                CreateProperty(new PropertyString("https://datadocumentation.org/ns/datadoc#notation") { Value = notation }, timestamp),
                CreateProperty(new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#label")
                {
                    Values = new Dictionary<string, string>
                    {
                        ["en"] = string.Empty
                    }
                }, timestamp),
                CreateProperty(new PropertyDataType("https://datadocumentation.org/ns/datadoc#notationType") { Value = notationType }, timestamp)
            ]
        };
    }

    public static string? GetNotation(InlineEntity valueLabel)
    {
        return valueLabel.Properties
            .Select(property => property.Value)
            .OfType<PropertyString>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#notation")
            ?.Value;
    }

    public static DataType GetNotationType(EntityResponse valueLabelSet)
    {
        // A set without a notation-type property yields default(DataType) instead of failing.
        return valueLabelSet.Properties
            .Select(property => property.Value)
            .OfType<PropertyDataType>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#notationType")
            ?.Value ?? default;
    }

    private static EntityProperty CreateProperty(MetapropertyBase value, DateTime timestamp)
    {
        return new EntityProperty
        {
            CreatedAt = timestamp,
            UpdatedAt = timestamp,
            Etag = string.Empty,
            UserEditable = true,
            Value = value
        };
    }
}
