using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// Represents a value within ValueLabels.
/// </summary>
public class ValueLabel : Entity, IInlineMetadataEntity
{
    /// <summary>
    /// Gets the typed <see cref="DataType"/> property read by
    /// <see cref="NotationType"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyDataType NotationTypeProperty { get; } =
        new PropertyDataType(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(NotationType)));

    /// <summary>
    /// Gets the typed lang-string-collection property read by
    /// <see cref="Label"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyLangStringCollection LabelProperty { get; } =
        new PropertyLangStringCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Label)));

    /// <summary>
    /// Gets the typed string property read by
    /// <see cref="Notation"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyString NotationProperty { get; } =
        new PropertyString(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Notation)));

    /// <summary>
    /// Initializes a new instance of the value labels entity.
    /// </summary>
    /// <param name="notationType">The notation type.</param>
    public ValueLabel(Renbetra.Catalog.Domain.DataType notationType)
    {
        NotationType = notationType;

        BuiltInProperties = new List<MetapropertyBase>
        {
            NotationProperty,
            LabelProperty,
            NotationTypeProperty,
        };
    }

    /// <summary>
    /// Gets the SHACL profile shape represented by this entity.
    /// </summary>
    [JsonIgnore]
    public override ProfileShape ProfileShape => ProfileShape.ValueLabel;

    /// <summary>
    /// Gets or sets the notation type.
    /// </summary>
    public Renbetra.Catalog.Domain.DataType NotationType
    {
        // When NotationTypeProperty holds no value, NotationType returns the enum default.
        get => NotationTypeProperty.Value ?? default;
        set => NotationTypeProperty.Value = value;
    }

    /// <summary>
    /// Gets or sets the label.
    /// </summary>
    public Dictionary<string, string> Label
    {
        get => LabelProperty.Values;
        set => LabelProperty.Values = value;
    }

    /// <summary>
    /// Gets or sets the notation (value of a variable).
    /// </summary>
    public string Notation
    {
        // Reading Notation overwrites NotationProperty from the typed field matching NotationType
        // when that field has a value; otherwise the stored string is returned unchanged. For
        // example, Int32 with IntValue 7 stores "7".
        get
        {
            // Synthesize string form from native fields, but only when NotationType is known
            if (NotationType == Renbetra.Catalog.Domain.DataType.Int32 && IntValue.HasValue)
                NotationProperty.Value = IntValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (NotationType == Renbetra.Catalog.Domain.DataType.Int64 && Int64Value.HasValue)
                NotationProperty.Value = Int64Value.Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
            else if (NotationType == Renbetra.Catalog.Domain.DataType.Double && DoubleValue.HasValue)
                NotationProperty.Value = DoubleValue.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            else if (NotationType == Renbetra.Catalog.Domain.DataType.String && StringValue != null)
                NotationProperty.Value = StringValue;
            else if (NotationType == Renbetra.Catalog.Domain.DataType.DateTime && DateTimeValue.HasValue)
                NotationProperty.Value = DateTimeValue.Value.ToString("O", System.Globalization.CultureInfo.InvariantCulture);
            else if (NotationType == Renbetra.Catalog.Domain.DataType.TimeSpan && TimeSpanValue.HasValue)
                NotationProperty.Value = TimeSpanValue.Value.ToString("c", System.Globalization.CultureInfo.InvariantCulture);
            // Doubles use round-trip "R", dates ISO "O", time spans constant "c", all invariant,
            // so the string parses back to the same value in the setter.
            return NotationProperty.Value;
        }
        set
        {
            // The raw string is stored before parsing, so if a parse below throws,
            // NotationProperty already holds the new text while the typed field keeps its old
            // value.
            NotationProperty.Value = value;
            if (value is null)
            {
                // Null clears only the string; typed fields keep their previous values, and the
                // getter will write them back on the next read.
                return;
            }
            // Set typed fields based on NotationType
            if (NotationType == Renbetra.Catalog.Domain.DataType.Int32)
            {
                // Parsing is invariant-culture, so "1,000" or locale decimal commas fail with an
                // exception rather than being read differently.
                IntValue = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (NotationType == Renbetra.Catalog.Domain.DataType.Int64)
            {
                Int64Value = long.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (NotationType == Renbetra.Catalog.Domain.DataType.Double)
            {
                DoubleValue = double.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            else if (NotationType == Renbetra.Catalog.Domain.DataType.String)
            {
                StringValue = value;
            }
            else if (NotationType == Renbetra.Catalog.Domain.DataType.DateTime)
            {
                // RoundtripKind keeps the Kind and offset information from an "O" string, matching
                // what the getter writes.
                DateTimeValue = DateTime.Parse(value, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind);
            }
            else if (NotationType == Renbetra.Catalog.Domain.DataType.TimeSpan)
            {
                TimeSpanValue = System.TimeSpan.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            }
        }
    }

    /// <inheritdoc />
    public override void SyncReferenceProperties()
    {
        base.SyncReferenceProperties();
        // Reading Notation for its side effect pushes the typed value into NotationProperty before
        // serialization.
        _ = Notation;
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Uses the first label in the dictionary's enumeration order, or an empty string if there
        // are none.
        var description = Label?.Values.FirstOrDefault() ?? string.Empty;
        return Notation + " : " + description;
    }

    /// <summary>
    /// Gets the backing typed <see cref="string"/> value.
    /// </summary>
    [JsonIgnore]
    public string StringValue { get; set; }

    /// <summary>
    /// Gets the backing typed <see cref="double"/> value.
    /// </summary>
    [JsonIgnore]
    public double? DoubleValue { get; set; }

    /// <summary>
    /// Gets the backing typed <see cref="int"/> value.
    /// </summary>
    [JsonIgnore]
    public int? IntValue { get; set; }

    /// <summary>
    /// Gets the backing typed <see cref="long"/> value.
    /// </summary>
    [JsonIgnore]
    public long? Int64Value { get; set; }

    /// <summary>
    /// Gets the backing typed <see cref="DateTime"/> value.
    /// </summary>
    [JsonIgnore]
    public DateTime? DateTimeValue { get; set; }

    /// <summary>
    /// Gets the backing typed <see cref="System.TimeSpan"/> value.
    /// </summary>
    [JsonIgnore]
    public TimeSpan? TimeSpanValue { get; set; }
}
