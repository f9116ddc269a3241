/*
 * Models one column of a data frame as an Entity whose values live in typed metaproperty objects,
 * each keyed by a URI in the datadoc namespace. The public accessors are thin wrappers that read
 * and write those objects, and they turn unset values into defaults such as -1, false or the
 * enum's zero value. The constructor registers most property objects in BuiltInProperties. Decimal
 * precision and scale join that list only once the column becomes Decimal, gets a precision or
 * scale value, or receives one of those properties through TryApplyBuiltInProperty. Switching
 * DataType away from Decimal removes and clears them.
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
    /// <summary>
    /// Every metaproperty below is an instance member created per column, so values written on one
    /// column never show up on another; JsonIgnore keeps the property objects themselves out of
    /// System.Text.Json output while the plain accessors carry the values.
    /// </summary>
    public class DataColumn : Entity
    {
        /// <summary>
        /// Each URI is the datadoc namespace prefix followed by the member name passed through
        /// Extensions.ToCamelCase, so renaming a C# property changes the URI it is stored under.
        /// </summary>
        [JsonIgnore]
        public PropertyString NameProperty { get; } =
            new PropertyString("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Name)));

        [JsonIgnore]
        public PropertyString OriginalNameProperty { get; } =
            new PropertyString("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(OriginalName)));

        [JsonIgnore]
        public PropertyInt32 IndexProperty { get; } =
            new PropertyInt32("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Index)));

        [JsonIgnore]
        public PropertyInt32 OriginalIndexProperty { get; } =
            new PropertyInt32("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(OriginalIndex)));

        [JsonIgnore]
        public PropertyStringCollection MissingValuesColumnNamesProperty { get; } =
            new PropertyStringCollection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(MissingValuesColumnNames)));

        [JsonIgnore]
        public PropertyInt32Collection MissingValuesColumnIndexesProperty { get; } =
            new PropertyInt32Collection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(MissingValuesColumnIndexes)));

        [JsonIgnore]
        public PropertyBool IsFlaggedMissingValuesProperty { get; } =
            new PropertyBool("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(IsFlaggedMissingValues)));

        [JsonIgnore]
        public PropertyLangStringCollection LabelProperty { get; } =
            new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Label)));

        [JsonIgnore]
        public PropertyDataType DataTypeProperty { get; } =
            new PropertyDataType("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(DataType)));

        /// <summary>
        /// Precision and scale are created for every column but left out of the constructor's list;
        /// EnsureDecimalProperties adds them on demand.
        /// </summary>
        [JsonIgnore]
        public PropertyInt32 DecimalPrecisionProperty { get; } =
            new PropertyInt32("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(DecimalPrecision)));

        [JsonIgnore]
        public PropertyInt32 DecimalScaleProperty { get; } =
            new PropertyInt32("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(DecimalScale)));

        [JsonIgnore]
        public PropertyBool NullableProperty { get; } =
            new PropertyBool("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(Nullable)));

        [JsonIgnore]
        public PropertyEntityReference ParentDataFrameProperty { get; } =
            new PropertyEntityReference("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(ParentDataFrame)));

        [JsonIgnore]
        public PropertyEntityReference ValueLabelsIdentifierProperty { get; } =
            new PropertyEntityReference("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(ValueLabelsIdentifier)));

        [JsonIgnore]
        public PropertyString LogicalTypeProperty { get; } =
            new PropertyString("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(LogicalType)));

        [JsonIgnore]
        public PropertyLevelOfMeasurement LevelOfMeasurementProperty { get; } =
            new PropertyLevelOfMeasurement("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(LevelOfMeasurement)));

        [JsonIgnore]
        public PropertyVariableRole VariableRoleProperty { get; } =
            new PropertyVariableRole("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(VariableRole)));

        [JsonIgnore]
        public PropertyGeographicRole GeographicRoleProperty { get; } =
            new PropertyGeographicRole("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(GeographicRole)));

        [JsonIgnore]
        public PropertyString ImportSourceProperty { get; } =
            new PropertyString("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(ImportSource)));

        [JsonIgnore]
        public PropertyInt32 ValueLabelCountProperty { get; } =
            new PropertyInt32("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(ValueLabelCount)));

        [JsonIgnore]
        public PropertySummaryStatisticsCollection SummaryStatisticsProperty { get; } =
            new PropertySummaryStatisticsCollection("https://datadocumentation.org/ns/datadoc#" + Extensions.ToCamelCase(nameof(SummaryStatistics)));

        /// <summary>
        /// Name is assigned through its setter, so a null name throws ArgumentNullException before
        /// BuiltInProperties is built.
        /// </summary>
        public DataColumn(string name)
        {
            Name = name;
            // The two decimal properties are deliberately absent here; a new column starts without
            // them until something makes it decimal.
            BuiltInProperties =
            [
                DataTypeProperty,
                ImportSourceProperty,
                IndexProperty,
                IsFlaggedMissingValuesProperty,
                LabelProperty,
                LevelOfMeasurementProperty,
                VariableRoleProperty,
                GeographicRoleProperty,
                LogicalTypeProperty,
                MissingValuesColumnIndexesProperty,
                MissingValuesColumnNamesProperty,
                NameProperty,
                NullableProperty,
                OriginalIndexProperty,
                OriginalNameProperty,
                ParentDataFrameProperty,
                ValueLabelsIdentifierProperty,
                ValueLabelCountProperty,
                SummaryStatisticsProperty
            ];
        }

        [JsonIgnore]
        public override ProfileShape ProfileShape => ProfileShape.DataColumn;

        public string Name
        {
            // The null-forgiving read relies on the setter rejecting null and the constructor
            // always assigning a name; only a direct write to NameProperty.Value could leave it
            // null.
            get => NameProperty.Value!;
            set => NameProperty.Value = value ?? throw new ArgumentNullException(nameof(value));
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? OriginalName
        {
            get => OriginalNameProperty.Value;
            set => OriginalNameProperty.Value = value;
        }

        public int Index
        {
            // An unset index reads as -1, which keeps it distinct from a real position 0.
            get => IndexProperty.Value ?? -1;
            set => IndexProperty.Value = value;
        }

        public int OriginalIndex
        {
            // Same -1 sentinel as Index when no original position was recorded.
            get => OriginalIndexProperty.Value ?? -1;
            set => OriginalIndexProperty.Value = value;
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string>? MissingValuesColumnNames
        {
            get => MissingValuesColumnNamesProperty.Values;
            set => MissingValuesColumnNamesProperty.Values = value;
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<int>? MissingValuesColumnIndexes
        {
            get => MissingValuesColumnIndexesProperty.Values;
            set => MissingValuesColumnIndexesProperty.Values = value;
        }

        public bool IsFlaggedMissingValues
        {
            // An unset flag reads as false.
            get => IsFlaggedMissingValuesProperty.Value ?? false;
            set => IsFlaggedMissingValuesProperty.Value = value;
        }

        public Dictionary<string, string>? Label
        {
            get => LabelProperty.Values;
            set => LabelProperty.Values = value;
        }

        public DataType DataType
        {
            // An unset type reads as the DataType enum's zero value rather than null.
            get => DataTypeProperty.Value ?? default;
            set
            {
                // The value is stored first and the list adjusted afterwards. For example, setting
                // Decimal registers precision and scale, and a later switch to another type
                // unregisters them again.
                DataTypeProperty.Value = value;
                if (value == DataType.Decimal)
                {
                    EnsureDecimalProperties();
                }
                else
                {
                    // Removing both registrations and nulling both values drops stale precision
                    // and scale, so switching back to Decimal later starts with them unset.
                    BuiltInProperties.Remove(DecimalPrecisionProperty);
                    BuiltInProperties.Remove(DecimalScaleProperty);
                    DecimalPrecisionProperty.Value = null;
                    DecimalScaleProperty.Value = null;
                }
            }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? DecimalPrecision
        {
            get => DecimalPrecisionProperty.Value;
            set
            {
                // Registration happens when a value is supplied or the column is already Decimal.
                // Assigning null on a non-decimal column therefore leaves the properties
                // unregistered, while assigning a number registers them even if DataType is not
                // Decimal.
                if (value != null || DataType == DataType.Decimal)
                {
                    EnsureDecimalProperties();
                }

                // The value is written after registration in both branches, so a registered
                // property never misses the value just assigned.
                DecimalPrecisionProperty.Value = value;
            }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? DecimalScale
        {
            get => DecimalScaleProperty.Value;
            set
            {
                // Same registration rule as DecimalPrecision: a non-null value or a Decimal column
                // pulls both properties into BuiltInProperties.
                if (value != null || DataType == DataType.Decimal)
                {
                    EnsureDecimalProperties();
                }

                DecimalScaleProperty.Value = value;
            }
        }

        /// <summary>
        /// Because precision and scale are not registered by default, an incoming Int32 property
        /// with either URI first registers both, so they are already in BuiltInProperties when the
        /// base implementation handles it; every other property goes straight to the base.
        /// </summary>
        public override bool TryApplyBuiltInProperty(MetapropertyBase property)
        {
            if (property is PropertyInt32 && (property.Uri == DecimalPrecisionProperty.Uri
                || property.Uri == DecimalScaleProperty.Uri))
            {
                EnsureDecimalProperties();
            }

            return base.TryApplyBuiltInProperty(property);
        }

        /// <summary>
        /// The Contains checks keep each property registered at most once, however many setters or
        /// applied properties call this.
        /// </summary>
        private void EnsureDecimalProperties()
        {
            if (!BuiltInProperties.Contains(DecimalPrecisionProperty))
            {
                BuiltInProperties.Add(DecimalPrecisionProperty);
            }

            if (!BuiltInProperties.Contains(DecimalScaleProperty))
            {
                BuiltInProperties.Add(DecimalScaleProperty);
            }
        }

        public bool Nullable
        {
            // An unset nullability flag reads as false.
            get => NullableProperty.Value ?? false;
            set => NullableProperty.Value = value;
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? ParentDataFrame
        {
            get => ParentDataFrameProperty.Value;
            set
            {
                ParentDataFrameProperty.Value = value;
                // The shape URI tracks the reference: a Guid marks it as pointing to a DataFrame,
                // and clearing the Guid clears the shape too.
                ParentDataFrameProperty.ShapeUri = value is null ? null : "https://datadocumentation.org/ns/datadoc#DataFrame";
            }
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public Guid? ValueLabelsIdentifier
        {
            get => ValueLabelsIdentifierProperty.Value;
            set
            {
                ValueLabelsIdentifierProperty.Value = value;
                // Same pairing as ParentDataFrame, with the reference shaped as ValueLabels
                // whenever an identifier is present.
                ValueLabelsIdentifierProperty.ShapeUri = value is null ? null : "https://datadocumentation.org/ns/datadoc#ValueLabels";
            }
        }

        public LogicalType? LogicalType
        {
            // The type is stored as a string and parsed case-insensitively on every read, so
            // differently cased stored text still maps to the enum member. A null or unparseable
            // string reads as null instead of throwing.
            get => Enum.TryParse<LogicalType>(LogicalTypeProperty.Value, ignoreCase: true, out var value) ? value : null;
            // Writing null stores null, and a later read then returns null through the failed
            // parse.
            set => LogicalTypeProperty.Value = value?.ToString();
        }

        public LevelOfMeasurement? LevelOfMeasurement
        {
            // Unlike LogicalType, these three enums are held by typed property objects and are
            // returned unchanged, including null.
            get => LevelOfMeasurementProperty.Value;
            set => LevelOfMeasurementProperty.Value = value;
        }

        public VariableRole? VariableRole
        {
            get => VariableRoleProperty.Value;
            set => VariableRoleProperty.Value = value;
        }

        public GeographicRole? GeographicRole
        {
            get => GeographicRoleProperty.Value;
            set => GeographicRoleProperty.Value = value;
        }

        public ImportSource? ImportSource
        {
            // Parsed the same way as LogicalType: text in any casing maps to the enum, and null or
            // unknown text yields null.
            get => Enum.TryParse<ImportSource>(ImportSourceProperty.Value, ignoreCase: true, out var value) ? value : null;
            set => ImportSourceProperty.Value = value?.ToString();
        }

        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? ValueLabelCount
        {
            get => ValueLabelCountProperty.Value;
            // Null stays null here, unlike the int properties above that default to -1.
            set => ValueLabelCountProperty.Value = value;
        }

        public List<SummaryStatistics>? SummaryStatistics
        {
            get => SummaryStatisticsProperty.Values;
            set => SummaryStatisticsProperty.Values = value;
        }

        [JsonIgnore]
        public string FirstLabel => Label?.Values.FirstOrDefault() ?? "";

        public override string ToString()
        {
            // Reports the enum name of DataType and the -1 sentinel index as-is when they are
            // unset.
            return $"DataColumn {Name} : DataType {DataType.ToString()}, Index {Index}, IsMissing={IsFlaggedMissingValues}.";
        }
    }
}
