/*
 * Models a dataset as an Entity that holds its columns and value-label sets as object lists, while
 * the metaproperties store them only as entity references. SyncReferenceProperties copies the
 * lists into the reference collections, and ResolveReferenceProperties rebuilds the lists from a
 * Guid lookup, so the two views match only after one of these calls. GetDatasetJson stamps the
 * timestamp and bumps the version before handing the entity to MetadataDocumentSerializer, and
 * FromJson reverses that. A new instance starts at version 1, with languages set to English and a
 * timestamp of the current UTC time.
 */
#nullable enable
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;

namespace Renbetra.Data.Metadata.Model
{
    public class DataFrameEntity : Entity
    {
        public DataFrameEntity()
        {
            // Every property object is built before BuiltInProperties is assigned, because the
            // list and all accessors dereference them without null checks.
            RecordCountProperty = new PropertyInt64("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(RecordCount)));
            // A new dataset starts at version 1, so its first GetDatasetJson call writes version
            // 2.
            VersionProperty = new PropertyInt64("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Version))) { Value = 1 };
            LanguagesProperty = new PropertyStringCollection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Languages)))
            {
                Values = ["en"],
            };
            TimestampProperty = new PropertyDateTimeOffset("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Timestamp)))
            {
                Value = DateTimeOffset.UtcNow,
            };
            // Unlike its siblings, the columns URI uses a fixed name rather than one derived from
            // nameof(Columns).
            ColumnsProperty = new PropertyEntityReferenceCollection("https://datadocumentation.org/ns/datadoc#dataColumns");
            LabelProperty = new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Label)));
            DescriptionProperty = new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Description)));
            ValueLabelsProperty = new PropertyEntityReferenceCollection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(ValueLabels)));
            FileIdProperty = new PropertyGuid("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(FileId)));
            BuiltInProperties =
            [
                ColumnsProperty,
                DescriptionProperty,
                LabelProperty,
                LanguagesProperty,
                RecordCountProperty,
                VersionProperty,
                TimestampProperty,
                ValueLabelsProperty,
                FileIdProperty
            ];
        }

        [JsonIgnore]
        public override ProfileShape ProfileShape => ProfileShape.Dataset;

        [JsonIgnore]
        public PropertyInt64 RecordCountProperty { get; }

        public long RecordCount
        {
            // An unset record count reads as 0.
            get => RecordCountProperty.Value ?? 0;
            set => RecordCountProperty.Value = value;
        }

        [JsonIgnore]
        public PropertyInt64 VersionProperty { get; }

        public long? Version
        {
            get => VersionProperty.Value;
            set => VersionProperty.Value = value;
        }

        [JsonIgnore]
        public PropertyStringCollection LanguagesProperty { get; }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> Languages
        {
            // If Values was cleared, the getter stores a fresh English list back into the
            // property, so reading Languages can change the entity's state.
            get => LanguagesProperty.Values ??= ["en"];
            set => LanguagesProperty.Values = value;
        }

        [JsonIgnore]
        public PropertyDateTimeOffset TimestampProperty { get; }

        public DateTimeOffset? Timestamp
        {
            get => TimestampProperty.Value;
            set => TimestampProperty.Value = value;
        }

        [JsonIgnore]
        public PropertyEntityReferenceCollection ColumnsProperty { get; }

        private List<DataColumn> columns = [];
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<DataColumn> Columns
        {
            get => columns;
            // Assigning null yields an empty list, so Columns is never null and ToString and
            // GetRelatedEntities can use it directly.
            set => columns = value ?? [];
        }

        [JsonIgnore]
        public PropertyLangStringCollection LabelProperty { get; }

        public Dictionary<string, string>? Label
        {
            get => LabelProperty.Values;
            set => LabelProperty.Values = value;
        }

        [JsonIgnore]
        public PropertyLangStringCollection DescriptionProperty { get; }

        public Dictionary<string, string>? Description
        {
            get => DescriptionProperty.Values;
            set => DescriptionProperty.Values = value;
        }

        [JsonIgnore]
        public PropertyEntityReferenceCollection ValueLabelsProperty { get; }

        private List<ValueLabels> valueLabels = [];
        public List<ValueLabels> ValueLabels
        {
            get => valueLabels;
            // Same null-to-empty rule as Columns.
            set => valueLabels = value ?? [];
        }

        [JsonIgnore]
        public PropertyGuid FileIdProperty { get; }

        public Guid? FileId
        {
            get => FileIdProperty.Value;
            set => FileIdProperty.Value = value;
        }

        public override IEnumerable<Entity> GetRelatedEntities()
        {
            // Related entities come back columns first, then value-label sets, in list order.
            return Columns.Cast<Entity>().Concat(ValueLabels);
        }

        public override void SyncReferenceProperties()
        {
            // Both reference collections are overwritten from the current lists, so they lag
            // behind any list change made after the last call.
            ColumnsProperty.Values = CreateEntityReferences(Columns);
            ValueLabelsProperty.Values = CreateEntityReferences(ValueLabels);
        }

        public override void ResolveReferenceProperties(IReadOnlyDictionary<Guid, Entity> entitiesById)
        {
            // The lists are replaced wholesale with whatever ResolveEntities builds from the
            // stored references and the lookup.
            Columns = ResolveEntities<DataColumn>(ColumnsProperty.Values, entitiesById);
            ValueLabels = ResolveEntities<ValueLabels>(ValueLabelsProperty.Values, entitiesById);
        }

        public string GetDatasetJson()
        {
            // Version accounting: bump the version, and record the timestamp.
            Timestamp = DateTimeOffset.UtcNow;
            // A missing version counts as 0, so null becomes 1 and 3 becomes 4. Both updates
            // happen before serialization so the output carries them, and they stay on the entity
            // even if serialization throws.
            Version = (Version ?? 0) + 1;

            return MetadataDocumentSerializer.Serialize(this);
        }

        public static DataFrameEntity FromJson(string jsonMetadata)
        {
            return MetadataDocumentSerializer.Deserialize<DataFrameEntity>(jsonMetadata);
        }

        public override string ToString()
        {
            // The first label value may be null, in which case the interpolated text just leaves
            // the name empty.
            var name = Label?.Values.FirstOrDefault();
            int columnCount = Columns.Count;
            return $"Dataset {name} : {columnCount} columns, {RecordCount} cases.";
        }
    }
}
