using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// Represents possible values of a variable and their labels.
/// </summary>
public class ValueLabels : Entity
{
    /// <summary>
    /// Gets the typed string property read by
    /// <see cref="Name"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyString NameProperty { get; } =
        new PropertyString(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Name)));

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
    /// Gets the typed inline-entity-collection property read by
    /// <see cref="Values"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyInlineEntityCollection ValuesProperty { get; } =
        new PropertyInlineEntityCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Values)));

    /// <summary>
    /// Initializes a new instance of the value labels entity.
    /// </summary>
    /// <param name="notationType">The notation type.</param>
    public ValueLabels(Renbetra.Catalog.Domain.DataType notationType)
    {
        // NotationType is set first so the type is known for the properties that depend on it.
        NotationType = notationType;

        // Values is included so the inline value labels take part in the metaproperty set.
        BuiltInProperties = new List<MetapropertyBase>
        {
            LabelProperty,
            NameProperty,
            NotationTypeProperty,
            ValuesProperty,
        };
    }

    /// <summary>
    /// Gets the SHACL profile shape represented by this entity.
    /// </summary>
    [JsonIgnore]
    public override ProfileShape ProfileShape => ProfileShape.ValueLabels;

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name
    {
        get => NameProperty.Value;
        set => NameProperty.Value = value;
    }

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
    /// Gets or sets the list of value labels.
    /// </summary>
    public List<ValueLabel> Values
    {
        get => values;
        // A null assignment becomes an empty list, so Values.Count and enumeration never see null.
        set => values = value ?? new List<ValueLabel>();
    }

    /// <inheritdoc />
    public override IEnumerable<Model.Entity> GetRelatedEntities()
    {
        // The value labels themselves are the related entities.
        return Values;
    }

    /// <inheritdoc />
    public override void SyncReferenceProperties()
    {
        // Each ValueLabel is stored inline, not by reference, so the property holds converted
        // copies made at this moment.
        ValuesProperty.Values = Values.Select(value => value.ToInlineEntity()).ToList();
    }

    /// <inheritdoc />
    public override void ResolveReferenceProperties(IReadOnlyDictionary<Guid, Model.Entity> entitiesById)
    {
        // A missing inline collection yields an empty list rather than null.
        Values = ValuesProperty.Values?.Select(value => value.FromInlineEntity<ValueLabel>()).ToList()
            ?? new List<ValueLabel>();

        // Inline labels are not in entitiesById themselves, so each one is resolved here after
        // conversion.
        foreach (var valueLabel in Values)
        {
            valueLabel.ResolveReferenceProperties(entitiesById);
            valueLabel.ResolveRelatedEntitiesFromReferenceProperties(entitiesById);
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // Blank or whitespace-only names show as "(unnamed)".
        var name = string.IsNullOrWhiteSpace(Name) ? "(unnamed)" : Name;
        return $"ValueLabels {name} : NotationType {NotationType}, Values {Values.Count}";
    }

    private List<ValueLabel> values = new List<ValueLabel>();
}
