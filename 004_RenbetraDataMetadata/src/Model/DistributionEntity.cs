using Renbetra.Catalog.Domain.Entities;
using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata.Model;

/// <summary>
/// Represents a file distribution of a dataset or dataset series.
/// </summary>
public class DistributionEntity : Entity
{
    /// <summary>
    /// Gets the SHACL profile shape represented by this entity.
    /// </summary>
    [JsonIgnore]
    public override ProfileShape ProfileShape => ProfileShape.Distribution;

    /// <summary>
    /// Gets the typed lang-string-collection property read by
    /// <see cref="Description"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyLangStringCollection DescriptionProperty { get; } =
        new PropertyLangStringCollection(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Description)));

    /// <summary>
    /// Gets or sets the description of the distribution.
    /// </summary>
    public Dictionary<string, string> Description
    {
        // Description goes straight through to DescriptionProperty's dictionary; assigning
        // replaces it.
        get => DescriptionProperty.Values;
        set => DescriptionProperty.Values = value;
    }

    /// <summary>
    /// Gets the typed string property read by
    /// <see cref="FileName"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyString FileNameProperty { get; } =
        new PropertyString(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(FileName)));

    /// <summary>
    /// Gets or sets the file name of the distribution.
    /// </summary>
    public string FileName
    {
        // FileName is stored only in FileNameProperty; there is no separate field.
        get => FileNameProperty.Value;
        set => FileNameProperty.Value = value;
    }

    /// <summary>
    /// Gets the typed string property read by
    /// <see cref="FileType"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyString FileTypeProperty { get; } =
        new PropertyString(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(FileType)));

    /// <summary>
    /// Gets or sets the file type of the distribution.
    /// </summary>
    public string FileType
    {
        // FileType is stored only in FileTypeProperty.
        get => FileTypeProperty.Value;
        set => FileTypeProperty.Value = value;
    }

    /// <summary>
    /// Gets the typed Int64 property read by
    /// <see cref="FileSize"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyInt64 FileSizeProperty { get; } =
        new PropertyInt64(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(FileSize)));

    /// <summary>
    /// Gets or sets the file size of the distribution.
    /// </summary>
    public long? FileSize
    {
        // FileSize is nullable; null means no size is recorded in FileSizeProperty.
        get => FileSizeProperty.Value;
        set => FileSizeProperty.Value = value;
    }

    /// <summary>
    /// Gets the typed DateTimeOffset property read by
    /// <see cref="UploadedAt"/>.
    /// </summary>
    [JsonIgnore]
    public PropertyDateTimeOffset UploadedAtProperty { get; } =
        new PropertyDateTimeOffset(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(UploadedAt)));

    /// <summary>
    /// Gets or sets the when the distribution was uploaded.
    /// </summary>
    public DateTimeOffset? UploadedAt
    {
        // UploadedAt is nullable and kept with its offset in UploadedAtProperty.
        get => UploadedAtProperty.Value;
        set => UploadedAtProperty.Value = value;
    }

    /// <summary>
    /// Gets the typed entity-reference property that owns the single
    /// dataset reference.
    /// </summary>
    [JsonIgnore]
    public PropertyEntityReference DatasetProperty { get; } =
        new PropertyEntityReference(
            "https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Dataset)));

    /// <summary>
    /// Holds the resolved object; DatasetProperty holds only its identifier and shape, filled in by
    /// SyncReferenceProperties.
    /// </summary>
    private DataFrameEntity dataset;

    /// <summary>
    /// Gets or set the dataset that this distribution applies to.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DataFrameEntity Dataset
    {
        get => dataset;
        // Setting Dataset does not update DatasetProperty; call SyncReferenceProperties before
        // writing.
        set => dataset = value;
    }

    /// <summary>
    /// Initializes a new instance of the distribution entity.
    /// </summary>
    public DistributionEntity()
    {
        // All six properties must be listed here to take part in the metaproperty set.
        BuiltInProperties = new List<MetapropertyBase>
        {
            FileNameProperty,
            DescriptionProperty,
            FileTypeProperty,
            FileSizeProperty,
            UploadedAtProperty,
            DatasetProperty,
        };
    }

    /// <inheritdoc />
    public override IEnumerable<Model.Entity> GetRelatedEntities()
    {
        // With no Dataset the result is empty rather than a sequence containing null.
        return Dataset is null ? Array.Empty<Model.Entity>() : new[] { (Model.Entity)Dataset };
    }

    /// <inheritdoc />
    public override void SyncReferenceProperties()
    {
        // Identifier and shape URI are set together: both null when Dataset is null, both taken
        // from Dataset otherwise.
        DatasetProperty.Value = Dataset?.Uuid;
        DatasetProperty.ShapeUri = Dataset is null
            ? null
            : MetadataShapeUris.GetShapeUri(Dataset);
    }

    /// <inheritdoc />
    public override void ResolveReferenceProperties(IReadOnlyDictionary<Guid, Model.Entity> entitiesById)
    {
        // Dataset is looked up as a DataFrameEntity by the stored identifier in entitiesById.
        Dataset = ResolveEntity<DataFrameEntity>(DatasetProperty.Value, entitiesById);
    }
}
