using Renbetra.Catalog.Domain.Entities;
using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// An entity that represents a collection of datasets with the same set of columns.
/// Each dataset is a different series, and is signified with a "ClassifiedBy" attribute on a column.
/// 
/// A dataset series is made up of data frames.
/// </summary>
public class DatasetSeriesEntity : Entity
{
    /// <summary>
    /// Gets the SHACL profile shape represented by this entity.
    /// </summary>
    [JsonIgnore]
    public override ProfileShape ProfileShape => ProfileShape.DatasetSeries;

    /// <summary>
    /// Gets or sets the label of the dataset.
    /// </summary>
    public Dictionary<string, string> Label
    {
        // Label stores its values in LabelProperty; reading and writing go straight through to
        // that property's dictionary.
        get => LabelProperty.Values;
        set => LabelProperty.Values = value;
    }

    /// <summary>
    /// Backing collection for <see cref="Datasets"/>.
    /// </summary>
    private List<DatasetEntity> datasets = new List<DatasetEntity>();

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
    /// Gets the typed entity-reference property that owns the dataset list.
    /// </summary>
    [JsonIgnore]
    public PropertyEntityReferenceCollection DatasetsProperty { get; } =
        new PropertyEntityReferenceCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Datasets)));

    /// <summary>
    /// Gets the datasets in this dataset series.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DatasetEntity> Datasets
    {
        get => datasets;
        // Assigning null stores an empty list, so Datasets is never null for enumeration in sync,
        // resolve or related-entity walks.
        set => datasets = value ?? new List<DatasetEntity>();
    }

    /// <summary>
    /// Gets the typed entity-reference property that owns the data frame list.
    /// </summary>
    [JsonIgnore]
    public PropertyEntityReferenceCollection DataFramesProperty { get; } =
        new PropertyEntityReferenceCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(DataFrames)));

    /// <summary>
    /// Gets the data frames in this dataset series.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public List<DataFrameEntity> DataFrames
    {
        get => dataFrames;
        // Assigning null stores an empty list, so DataFrames is never null.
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
        // Assigning null stores an empty list, so Distributions is never null.
        set => distributions = value ?? new List<DistributionEntity>();
    }

    /// <summary>
    /// Initializes a new instance of the dataset series entity.
    /// </summary>
    public DatasetSeriesEntity()
    {
        // This list decides which metaproperties belong to a dataset series; add any new property
        // here as well as declaring it.
        BuiltInProperties = new List<MetapropertyBase>
        {
            LabelProperty,
            DatasetsProperty,
            DataFramesProperty,
            DistributionsProperty,
        };
    }

    /// <inheritdoc />
    public override IEnumerable<Model.Entity> GetRelatedEntities()
    {
        // Related entities come in a fixed order: datasets, then data frames, then distributions.
        // The Cast lets the three lists share one sequence type.
        return Datasets.Cast<Model.Entity>().Concat(DataFrames).Concat(Distributions);
    }

    /// <inheritdoc />
    public override void SyncReferenceProperties()
    {
        // Each reference property is rebuilt from its object list; if a list changes after this
        // call, the references stay stale until the next sync.
        DatasetsProperty.Values = CreateEntityReferences(Datasets);
        DataFramesProperty.Values = CreateEntityReferences(DataFrames);
        DistributionsProperty.Values = CreateEntityReferences(Distributions);
    }

    /// <inheritdoc />
    public override void ResolveReferenceProperties(IReadOnlyDictionary<Guid, Model.Entity> entitiesById)
    {
        // Each list is replaced with the entities resolved from its reference property, so
        // resolving again does not add duplicates from an earlier resolve.
        Datasets = ResolveEntities<DatasetEntity>(DatasetsProperty.Values, entitiesById);
        DataFrames = ResolveEntities<DataFrameEntity>(DataFramesProperty.Values, entitiesById);
        Distributions = ResolveEntities<DistributionEntity>(DistributionsProperty.Values, entitiesById);
    }
}
