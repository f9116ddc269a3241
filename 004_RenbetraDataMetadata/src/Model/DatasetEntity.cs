using Renbetra.Catalog.Domain.Entities;
using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// An entity that represents a rectangular tabular dataset, such as a 
/// microdata survey, instrument and process dataset, or an event log.
/// 
/// A dataset is made up of data frames.  Each data frame might have different columns.
/// For example, a dataset could contain a data frame of the household characteristics and
/// another data frame of the individual survey participants.
/// </summary>
public class DatasetEntity : Entity
{
    /// <summary>
    /// Gets the SHACL profile shape represented by this entity.
    /// </summary>
    [JsonIgnore]
    public override ProfileShape ProfileShape => ProfileShape.Dataset;

    /// <summary>
    /// Gets or sets the label of the dataset.
    /// </summary>
    public Dictionary<string, string> Label
    {
        // Label reads and writes the dictionary held by LabelProperty, so there is no separate
        // copy to keep in step; assigning replaces the property's dictionary.
        get => LabelProperty.Values;
        set => LabelProperty.Values = value;
    }

    /// <summary>
    /// Backing collection for <see cref="DataFrames"/>.
    /// </summary>
    private List<DataFrameEntity> dataFrames = new List<DataFrameEntity>();

    /// <summary>
    /// Backing collection for <see cref="Distributions"/>.
    /// </summary>
    private List<DistributionEntity> distributions = new List<DistributionEntity>();

    /// <summary>
    /// Gets the typed lang-string-collection property read by
    /// <see cref="Label"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyLangStringCollection LabelProperty { get; } =
        new PropertyLangStringCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Label)));

    /// <summary>
    /// Gets the typed entity-reference property that owns the data frame list.
    /// </summary>
    [JsonIgnore]
    public PropertyEntityReferenceCollection DataFramesProperty { get; } =
        new PropertyEntityReferenceCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(DataFrames)));

    /// <summary>
    /// Gets the data frames in this dataset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DataFrameEntity> DataFrames
    {
        get => dataFrames;
        // A null assignment becomes an empty list, so DataFrames is never null and
        // GetRelatedEntities and SyncReferenceProperties can enumerate it without checks.
        set => dataFrames = value ?? new List<DataFrameEntity>();
    }

    /// <summary>
    /// Gets the typed entity-reference property that owns the distribution
    /// list.
    /// </summary>
    [JsonIgnore]
    public PropertyEntityReferenceCollection DistributionsProperty { get; } =
        new PropertyEntityReferenceCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Distributions)));

    /// <summary>
    /// Gets the distributions for this dataset.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DistributionEntity> Distributions
    {
        get => distributions;
        // Same null rule as DataFrames: assigning null leaves an empty list, never null.
        set => distributions = value ?? new List<DistributionEntity>();
    }

    /// <summary>
    /// Initializes a new instance of the dataset entity.
    /// </summary>
    public DatasetEntity()
    {
        // Every metaproperty that should be written or read for this entity must be listed here; a
        // property missing from this list has no part in the metaproperty set.
        BuiltInProperties = new List<MetapropertyBase>
        {
            LabelProperty,
            DataFramesProperty,
            DistributionsProperty,
        };
    }

    /// <inheritdoc />
    public override IEnumerable<Model.Entity> GetRelatedEntities()
    {
        // The Cast widens DataFrames to the base type so Concat can append Distributions; data
        // frames come first, then distributions.
        return DataFrames.Cast<Model.Entity>().Concat(Distributions);
    }

    /// <inheritdoc />
    public override void SyncReferenceProperties()
    {
        // Rebuilds the reference properties from the current object lists; call this before
        // writing, or the references reflect the lists from the last sync or load.
        DataFramesProperty.Values = CreateEntityReferences(DataFrames);
        DistributionsProperty.Values = CreateEntityReferences(Distributions);
    }

    /// <inheritdoc />
    public override void ResolveReferenceProperties(IReadOnlyDictionary<Guid, Model.Entity> entitiesById)
    {
        // Replaces the object lists with entities looked up by identifier in entitiesById; the
        // lists are rebuilt here rather than added to.
        DataFrames = ResolveEntities<DataFrameEntity>(DataFramesProperty.Values, entitiesById);
        Distributions = ResolveEntities<DistributionEntity>(DistributionsProperty.Values, entitiesById);
    }

    /// <summary>
    /// Gets the JSON representation of this dataset in JSON-LD.
    /// </summary>
    /// <returns>A JSON-LD string.</returns>
    public string GetDatasetJson()
    {
        // Serialization goes through the shared metadata serializer, so the output follows the
        // built-in properties, not the JSON attributes on this class.
        return MetadataDocumentSerializer.Serialize(this);
    }

    /// <summary>
    /// Creates an instance of a dataset from metadata.
    /// </summary>
    /// <param name="jsonMetadata">A JSON string in JSON-LD format.</param>
    /// <returns>An instance of a dataset.</returns>
    public static DatasetEntity FromJson(string jsonMetadata)
    {
        // The input must be JSON-LD in the shape the metadata serializer produces; how malformed
        // input is handled is up to that serializer.
        return MetadataDocumentSerializer.Deserialize<DatasetEntity>(jsonMetadata);
    }
}
