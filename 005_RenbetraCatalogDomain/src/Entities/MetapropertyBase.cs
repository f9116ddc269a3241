/*
 * Defines the polymorphic property values that catalog entities carry, each subclass holding one
 * kind of value under a predicate URI. System.Text.Json reads and writes them through the base
 * type using the discriminator strings in the attributes below, several of which reuse a
 * subclass's TypeDiscriminatorValue constant. Each subclass supplies IsEmpty, its discriminator
 * and a value representation. The base ToString joins these into one line, using the shared static
 * helpers to format scalars, lists and dictionaries with invariant culture and at most eight
 * items.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Serialization;

namespace Renbetra.Catalog.Domain.Entities;

// JSON needs a type discriminator to deserialize the abstract base type.
[JsonDerivedType(typeof(PropertyLangString), PropertyLangString.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyLangStringCollection), PropertyLangStringCollection.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyString), PropertyString.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyStringCollection), PropertyStringCollection.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyDateTimeOffset), "dateTime")]
[JsonDerivedType(typeof(PropertyInt32), "int32")]
[JsonDerivedType(typeof(PropertyInt32Collection), "int32Collection")]
[JsonDerivedType(typeof(PropertyInt64), "int64")]
[JsonDerivedType(typeof(PropertyInt64Collection), "int64Collection")]
[JsonDerivedType(typeof(PropertyDouble), "double")]
[JsonDerivedType(typeof(PropertyDoubleCollection), "doubleCollection")]
[JsonDerivedType(typeof(PropertyBool), "bool")]
[JsonDerivedType(typeof(PropertyBoolCollection), "boolCollection")]
[JsonDerivedType(typeof(PropertyGuid), "uuid")]
[JsonDerivedType(typeof(PropertyGuidCollection), "uuidCollection")]
[JsonDerivedType(typeof(PropertyEntityReference), "entity")]
[JsonDerivedType(typeof(PropertyEntityReferenceCollection), "entityCollection")]
[JsonDerivedType(typeof(PropertyConcept), "concept")]
[JsonDerivedType(typeof(PropertyConceptCollection), "conceptCollection")]
[JsonDerivedType(typeof(PropertyGeo), "geo")]
[JsonDerivedType(typeof(PropertyGeoCollection), "geoCollection")]
[JsonDerivedType(typeof(PropertyChecksum), "checksum")]
[JsonDerivedType(typeof(PropertyChecksumCollection), "checksumCollection")]
[JsonDerivedType(typeof(PropertySummaryStatistics), "summaryStatistics")]
[JsonDerivedType(typeof(PropertySummaryStatisticsCollection), "summaryStatisticsCollection")]
[JsonDerivedType(typeof(PropertyInlineEntity), "inlineEntity")]
[JsonDerivedType(typeof(PropertyInlineEntityCollection), "inlineEntityCollection")]
[JsonDerivedType(typeof(PropertyIso8601), "iso8601")]
[JsonDerivedType(typeof(PropertyIso8601Collection), "iso8601Collection")]
[JsonDerivedType(typeof(PropertyUrl), PropertyUrl.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyUrlCollection), PropertyUrlCollection.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyDataType), PropertyDataType.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyLevelOfMeasurement), PropertyLevelOfMeasurement.TypeDiscriminatorValue)]
[JsonDerivedType(typeof(PropertyVariableRole), "variableRole")]
[JsonDerivedType(typeof(PropertyGeographicRole), "geographicRole")]
[JsonDerivedType(typeof(PropertyFigureDefinition), "figureDefinition")]
[JsonDerivedType(typeof(PropertyWorkbookDefinition), "workbookDefinition")]
public abstract class MetapropertyBase
{
    // The constructor is internal, so subclasses can only be declared in this assembly. Each
    // subclass's single public constructor passes its uri parameter here, and that parameter name
    // matches the Uri property, which lets System.Text.Json bind it when deserializing.
    internal MetapropertyBase(string uri)
    {
        Uri = uri;
    }

    /// <summary>
    /// The URI of this property.
    /// </summary>
    public string Uri { get; init; }

    /// <summary>
    /// True when the property has no value; empty properties are not sent to the server.
    /// </summary>
    [JsonIgnore]
    public abstract bool IsEmpty { get; }

    /// <summary>
    /// Unformatted type-specific value for string formatting.
    /// </summary>
    [JsonIgnore]
    protected abstract string ValueRepresentation { get; }

    /// <summary>
    /// Type discriminator naming this property type for string formatting.
    /// </summary>
    [JsonIgnore]
    protected abstract string TypeDiscriminator { get; }

    /// <summary>
    /// Returns a summary representation of this type for debugging or logging.
    /// </summary>
    public override string ToString()
    {
        // For example, a PropertyString with Uri name and Value Report gives string: name =
        // "Report".
        return $"{TypeDiscriminator}: {Uri} = {ValueRepresentation}";
    }

    protected static string FormatValue(object? value)
    {
        // The order of the arms matters: DateTime and DateTimeOffset implement IFormattable, so
        // they must be matched first to get the round-trip O format rather than the general one.
        // Strings are wrapped in quotes as they are, and null gives the literal word null rather
        // than an empty string.
        return value switch
        {
            null => "null",
            string stringValue => $"\"{stringValue}\"",
            DateTime dateTimeValue => dateTimeValue.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dateTimeOffsetValue => dateTimeOffsetValue.ToString("O", CultureInfo.InvariantCulture),

            // InvariantCulture because this text can be written to logs, fed to
            // analyzers, or asserted against in tests, in any culture.
            IFormattable formattableValue => formattableValue.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? string.Empty
        };
    }

    protected static string FormatValues<T>(IEnumerable<T>? values)
    {
        if (values == null)
        {
            return "null";
        }

        // Reading one item past the limit of eight shows whether more exist without enumerating
        // the whole sequence. For example, twelve values yield nine formatted items, which become
        // the first eight plus an ellipsis. Exactly eight values print all eight with no ellipsis,
        // and an empty sequence prints [].
        var items = values.Take(9).Select(value => FormatValue(value)).ToList();
        if (items.Count > 8)
        {
            items = items.Take(8).ToList();
            items.Add("...");
        }

        return $"[{string.Join(", ", items)}]";
    }

    protected static string FormatDictionary(Dictionary<string, string>? values)
    {
        if (values == null)
        {
            return "null";
        }

        // Items come in the dictionary's enumeration order, so which eight survive truncation in a
        // large dictionary is not a chosen sort. Keys are printed bare and values quoted, as in
        // en: "Title".
        var items = values.Take(9).Select(item => $"{item.Key}: {FormatValue(item.Value)}").ToList();
        if (items.Count > 8)
        {
            items = items.Take(8).ToList();
            items.Add("...");
        }

        // The tripled braces escape to one literal brace on each side, so two entries print as
        // {en: "a", de: "b"}.
        return $"{{{string.Join(", ", items)}}}";
    }

    protected static string FormatRepresentations(IEnumerable<string>? values)
    {
        if (values == null)
        {
            return "null";
        }

        // The items are already formatted text, so they are joined without FormatValue and get no
        // added quotes. The same nine-then-eight truncation applies.
        var items = values.Take(9).ToList();
        if (items.Count > 8)
        {
            items = items.Take(8).ToList();
            items.Add("...");
        }

        return $"[{string.Join(", ", items)}]";
    }

    protected static string FormatEntityReference(EntityRef reference)
    {
        // A missing ShapeUri prints as unknown shape instead of an empty pair of parentheses.
        return $"{FormatValue(reference.Value)} ({reference.ShapeUri ?? "unknown shape"})";
    }

    protected static string FormatInlineEntity(InlineEntity? value)
    {
        // Only the count of nested properties is printed, not their values, which keeps the line
        // short for a deeply nested entity.
        return value is null
            ? "null"
            : $"InlineEntity {value.Id} ({value.ShapeUri}, properties={value.Properties.Count})";
    }
}

public class PropertyLangString : MetapropertyBase
{
    /// <summary>
    /// The same constant feeds both the JsonDerivedType attribute and TypeDiscriminator, so the
    /// JSON tag and the ToString label cannot drift apart.
    /// </summary>
    public const string TypeDiscriminatorValue = "langString";

    public PropertyLangString(string uri) : base(uri)
    {
    }

    public string? Language { get; set; }
    public string? Value { get; set; }

    /// <summary>
    /// Only null counts as empty; an empty string still counts as a value.
    /// </summary>
    [JsonIgnore]
    public override bool IsEmpty => Value is null;

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    /// <summary>
    /// A missing language prints as unknown, for example unknown: "Bonjour".
    /// </summary>
    [JsonIgnore]
    protected override string ValueRepresentation => $"{Language ?? "unknown"}: {FormatValue(Value)}";
}

public class PropertyLangStringCollection : MetapropertyBase
{
    public const string TypeDiscriminatorValue = "langStringCollection";

    public PropertyLangStringCollection(string uri) : base(uri)
    {
    }

    public Dictionary<string, string>? Values { get; set; }

    /// <summary>
    /// A null dictionary and one with no entries both count as empty, unlike the single-value
    /// types, which check only for null.
    /// </summary>
    [JsonIgnore]
    public override bool IsEmpty => Values is null or { Count: 0 };

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    [JsonIgnore]
    protected override string ValueRepresentation => FormatDictionary(Values);
}

public class PropertyString : MetapropertyBase
{
    public const string TypeDiscriminatorValue = "string";

    public PropertyString(string uri) : base(uri)
    {
    }

    public string? Value { get; set; }

    [JsonIgnore]
    public override bool IsEmpty => Value is null;

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    [JsonIgnore]
    protected override string ValueRepresentation => FormatValue(Value);
}

public class PropertyStringCollection : MetapropertyBase
{
    public const string TypeDiscriminatorValue = "stringCollection";

    public PropertyStringCollection(string uri) : base(uri)
    {
    }

    public List<string>? Values { get; set; }

    /// <summary>
    /// As with the dictionary collection, an empty list is treated the same as a missing one.
    /// </summary>
    [JsonIgnore]
    public override bool IsEmpty => Values is null or { Count: 0 };

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    [JsonIgnore]
    protected override string ValueRepresentation => FormatValues(Values);
}

public class PropertyUrl : MetapropertyBase
{
    public const string TypeDiscriminatorValue = "url";

    public PropertyUrl(string uri) : base(uri)
    {
    }

    public string? Value { get; set; }

    [JsonIgnore]
    public override bool IsEmpty => Value is null;

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    [JsonIgnore]
    protected override string ValueRepresentation => FormatValue(Value);
}

public class PropertyUrlCollection : MetapropertyBase
{
    public const string TypeDiscriminatorValue = "urlCollection";

    public PropertyUrlCollection(string uri) : base(uri)
    {
    }

    /// <summary>
    /// A URL list follows the same emptiness and truncation rules as a plain string list, differing
    /// only in its discriminator.
    /// </summary>
    public List<string>? Values { get; set; }

    [JsonIgnore]
    public override bool IsEmpty => Values is null or { Count: 0 };

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    [JsonIgnore]
    protected override string ValueRepresentation => FormatValues(Values);
}

public class PropertyDataType : MetapropertyBase
{
    public const string TypeDiscriminatorValue = "dataType";

    public PropertyDataType(string uri) : base(uri)
    {
    }

    /// <summary>
    /// Being nullable lets IsEmpty tell an unset value from a set one; an unset value prints as
    /// null in ToString.
    /// </summary>
    public DataType? Value { get; set; }

    [JsonIgnore]
    public override bool IsEmpty => Value is null;

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    [JsonIgnore]
    protected override string ValueRepresentation => FormatValue(Value);
}

public class PropertyLevelOfMeasurement : MetapropertyBase
{
    public const string TypeDiscriminatorValue = "levelOfMeasurement";

    public PropertyLevelOfMeasurement(string uri) : base(uri)
    {
    }

    /// <summary>
    /// As with the data type, null marks the property as empty and prints as null.
    /// </summary>
    public LevelOfMeasurement? Value { get; set; }

    [JsonIgnore]
    public override bool IsEmpty => Value is null;

    [JsonIgnore]
    protected override string TypeDiscriminator => TypeDiscriminatorValue;

    [JsonIgnore]
    protected override string ValueRepresentation => FormatValue(Value);
}
