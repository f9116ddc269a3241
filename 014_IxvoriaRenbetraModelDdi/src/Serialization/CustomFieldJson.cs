/*
 * Turns a CustomField into JSON with Newtonsoft.Json. It writes only the members that fit the
 * field's value type and that actually hold something. Serialize passes the field to one shared
 * settings object. That object's contract resolver cuts the property lists of CustomField,
 * DateSpecification, Date, DateRange and CodeValue down to fixed name sets and gives each kept
 * property a ShouldSerialize predicate. The predicates combine a per-type applicability check with
 * HasStoredValue. A discriminator property (ValueType, IsRange or Precision) is given a lower
 * order so it is written ahead of the data whose meaning it decides.
 */
using Ixvoria.Renbetra.Model.Ddi.Utility;
using Ixvoria.Renbetra.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Ddi.Serialization
{
    /// <summary>
    /// Serializes custom fields to JSON.
    /// </summary>
    internal static class CustomFieldJson
    {
        /// <summary>
        /// One settings instance, and therefore one resolver instance, is reused by every call to
        /// Serialize. NullValueHandling.Ignore drops nulls before the ShouldSerialize predicates
        /// are consulted. DefaultValueHandling.Include keeps values such as 0 or false that
        /// HasStoredValue accepts.
        /// </summary>
        private static readonly JsonSerializerSettings settings = new JsonSerializerSettings
        {
            ContractResolver = new CustomFieldContractResolver(),
            // Omit null fields instead of emitting `"StringValue": null`.
            NullValueHandling = NullValueHandling.Ignore,
            // Preserve explicit default values instead of silently omitting them.
            DefaultValueHandling = DefaultValueHandling.Include,
            DateTimeZoneHandling = DateTimeZoneHandling.Utc,
            Converters = { new IdentifierConverter() }
        };

        /// <summary>
        /// A null field goes through JsonConvert unchanged and produces the JSON literal null.
        /// </summary>
        internal static string Serialize(CustomField field)
        {
            return JsonConvert.SerializeObject(field, settings);
        }

        private sealed class CustomFieldContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Newtonsoft calls this per contract type. Types not matched below keep every default
            /// property and only go through the final ordering step.
            /// </summary>
            protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
            {
                IList<JsonProperty> properties = base.CreateProperties(type, memberSerialization);

                if (type == typeof(CustomField))
                {
                    // Members missing from the IsStoredFieldProperty list are removed from the
                    // contract entirely, so they can never be written, even when set.
                    properties = properties.Where(property => IsStoredFieldProperty(property.PropertyName)).ToList();
                    foreach (JsonProperty property in properties)
                    {
                        // The predicate receives the CustomField that owns the property, not the
                        // property value. That lets the decision depend on ValueType and on
                        // sibling members.
                        property.ShouldSerialize = value => ShouldWriteFieldProperty((CustomField)value, property);
                        if (property.PropertyName == "ValueType")
                        {
                            property.Order = -10;
                        }
                    }
                }
                else if (type == typeof(DateSpecification))
                {
                    // A DateSpecification contributes at most IsRange plus one of Date or
                    // DateRange; ShouldWriteDateSpecificationProperty picks which one.
                    properties = properties.Where(property =>
                        property.PropertyName == "IsRange" || property.PropertyName == "Date" || property.PropertyName == "DateRange").ToList();
                    foreach (JsonProperty property in properties)
                    {
                        property.ShouldSerialize = value => ShouldWriteDateSpecificationProperty((DateSpecification)value, property);
                        if (property.PropertyName == "IsRange")
                        {
                            property.Order = -10;
                        }
                    }
                }
                else if (type == typeof(Date))
                {
                    // Date keeps only its precision and the four value members;
                    // IsStoredDateProperty holds that list.
                    properties = properties.Where(property => IsStoredDateProperty(property.PropertyName)).ToList();
                    foreach (JsonProperty property in properties)
                    {
                        property.ShouldSerialize = value => ShouldWriteDateProperty((Date)value, property);
                        if (property.PropertyName == "Precision")
                        {
                            property.Order = -10;
                        }
                    }
                }
                else if (type == typeof(DateRange))
                {
                    properties = properties.Where(property =>
                        property.PropertyName == "StartDate" || property.PropertyName == "EndDate").ToList();
                    foreach (JsonProperty property in properties)
                    {
                        // Each end of a range is written only if HasStoredValue accepts it, so a
                        // range with only a start omits EndDate.
                        property.ShouldSerialize = value => HasStoredValue(property.ValueProvider.GetValue(value));
                    }
                }
                else if (type == typeof(CodeValue))
                {
                    // CodeValue keeps its language, value and code-list metadata, each written
                    // only when HasStoredValue finds it non-empty.
                    properties = properties.Where(property =>
                        property.PropertyName == "Language" ||
                        property.PropertyName == "Value" ||
                        property.PropertyName == "CodeListId" ||
                        property.PropertyName == "CodeListName" ||
                        property.PropertyName == "CodeListAgency" ||
                        property.PropertyName == "CodeListVersion" ||
                        property.PropertyName == "CodeListUrn" ||
                        property.PropertyName == "OtherValue").ToList();
                    foreach (JsonProperty property in properties)
                    {
                        property.ShouldSerialize = value => HasStoredValue(property.ValueProvider.GetValue(value));
                    }
                }

                // Properties without an explicit Order count as -1, so the ones set to -10 sort
                // first. OrderBy is stable, so the rest keep their base order. For example,
                // ValueType(-10), Title(null→-1) and StringValue(null→-1) come out as ValueType,
                // Title, StringValue.
                return properties.OrderBy(property => property.Order ?? -1).ToList();
            }
        }

        /// <summary>
        /// Whitelist of CustomField members that can appear in the JSON at all; any other name
        /// returns false.
        /// </summary>
        private static bool IsStoredFieldProperty(string name)
        {
            switch (name)
            {
                case "ValueType":
                case "DateValue":
                case "Title":
                case "Description":
                case "StringValue":
                case "NumberValue":
                case "DefinedTypeId":
                case "ControlledVocabularyId":
                case "RelationshipTargetType":
                case "DateSpecificationValue":
                case "UriValue":
                case "MultipleDateSpecificationsValue":
                case "MultipleMultilingualStringValue":
                case "MultipleCodeValues":
                case "RelatedItemIdValue":
                case "MultipleRelatedItemIdsValue":
                case "MultilingualStringValue":
                case "BooleanValue":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Checks run in this order: ValueType always, then applicability to the value type, then
        /// the DefinedTypeId and StringValue special cases, and finally HasStoredValue.
        /// </summary>
        private static bool ShouldWriteFieldProperty(CustomField field, JsonProperty property)
        {
            string name = property.PropertyName;

            // Always write the value type first.
            if (name == "ValueType")
            {
                return true;
            }

            // A member that does not belong to the field's value type is suppressed even when it
            // holds data. For example, a Boolean field never writes a leftover StringValue.
            if (!IsApplicable(field.ValueType, name))
            {
                return false;
            }

            if (name == "DefinedTypeId")
            {
                // Only presence counts here, and HasStoredValue is skipped, so any DefinedTypeId
                // value that is set is written.
                return field.DefinedTypeId.HasValue;
            }

            if (name == "StringValue" && field.NumberValue.HasValue
                && field.ValueType == CustomFieldType.String && field.StringValue != null)
            {
                // A String field that also carries a NumberValue writes its StringValue whenever
                // it is non-null. An empty string is then written as "" instead of being dropped
                // by HasStoredValue.
                return true;
            }

            return HasStoredValue(property.ValueProvider.GetValue(field));
        }

        /// <summary>
        /// Title, Description and DefinedTypeId apply to every type. A value type not listed in the
        /// switch allows every whitelisted member.
        /// </summary>
        private static bool IsApplicable(CustomFieldType type, string name)
        {
            if (name == "Title" || name == "Description" || name == "DefinedTypeId")
            {
                return true;
            }

            switch (type)
            {
                case CustomFieldType.String:
                    return name == "StringValue" || name == "NumberValue";
                case CustomFieldType.Multilingual:
                    return name == "MultilingualStringValue";
                case CustomFieldType.Uri:
                    return name == "UriValue";
                case CustomFieldType.DateTime:
                    return name == "DateValue";
                case CustomFieldType.Decimal:
                    return name == "NumberValue";
                case CustomFieldType.Boolean:
                    return name == "BooleanValue";
                case CustomFieldType.ControlledVocabulary:
                    return name == "ControlledVocabularyId" || name == "StringValue";
                case CustomFieldType.MultipleControlledVocabulary:
                    return name == "ControlledVocabularyId" || name == "MultipleCodeValues";
                case CustomFieldType.ItemReference:
                    return name == "RelationshipTargetType" || name == "RelatedItemIdValue";
                case CustomFieldType.MultipleItemReference:
                    return name == "RelationshipTargetType" || name == "MultipleRelatedItemIdsValue";
                case CustomFieldType.EmbeddedMultilingualStringWithReference:
                    return name == "RelationshipTargetType" || name == "RelatedItemIdValue" || name == "MultilingualStringValue";
                case CustomFieldType.Tagged:
                    return name == "RelationshipTargetType" || name == "MultipleRelatedItemIdsValue" || name == "MultipleMultilingualStringValue";
                case CustomFieldType.FormatDate:
                    return name == "DateSpecificationValue";
                case CustomFieldType.FormatTemporalCoverage:
                    return name == "MultipleDateSpecificationsValue";
                default:
                    return true;
            }
        }

        private static bool ShouldWriteDateSpecificationProperty(DateSpecification date, JsonProperty property)
        {
            // IsRange is written only when true, so a missing IsRange in the output means a single
            // date.
            if (property.PropertyName == "IsRange")
            {
                return date.IsRange;
            }

            // Exactly one of Date or DateRange is eligible, chosen by IsRange, and it is written
            // only if it holds a value.
            return ((date.IsRange && property.PropertyName == "DateRange") ||
                    (!date.IsRange && property.PropertyName == "Date")) &&
                   HasStoredValue(property.ValueProvider.GetValue(date));
        }

        private static bool IsStoredDateProperty(string name)
        {
            return name == "Precision" || name == "DateTime" || name == "DateOnly" || name == "Year" || name == "Month";
        }

        private static bool ShouldWriteDateProperty(Date date, JsonProperty property)
        {
            string name = property.PropertyName;
            // Precision is omitted for DateAndTime, so its absence implies a full date-time. Any
            // other precision is written first because of its order.
            if (name == "Precision")
            {
                return date.Precision != DatePrecisionType.DateAndTime;
            }

            bool applicable;
            // For example, YearMonth writes Precision, Year and Month. Year alone writes Precision
            // and Year. A precision not listed lets every stored member through.
            switch (date.Precision)
            {
                case DatePrecisionType.DateAndTime:
                    applicable = name == "DateTime";
                    break;
                case DatePrecisionType.Date:
                    applicable = name == "DateOnly";
                    break;
                case DatePrecisionType.YearMonth:
                    applicable = name == "Year" || name == "Month";
                    break;
                case DatePrecisionType.Year:
                    applicable = name == "Year";
                    break;
                default:
                    applicable = true;
                    break;
            }

            return applicable && HasStoredValue(property.ValueProvider.GetValue(date));
        }

        /// <summary>
        /// Decides whether a value counts as present. Null, an empty string, an empty Guid and an
        /// empty collection are absent. Other scalars such as 0 or false count as present.
        /// </summary>
        private static bool HasStoredValue(object value)
        {
            if (value is null)
            {
                return false;
            }

            switch (value)
            {
                case string text:
                    return text.Length > 0;
                case Guid id:
                    return id != Guid.Empty;
                case System.Collections.ICollection collection:
                    return collection.Count > 0;
                // A range specification counts as present even when both ends are empty. A
                // single-date specification depends on its Date.
                case DateSpecification date when date.IsRange:
                    return true;
                case DateSpecification date:
                    return HasStoredValue(date.Date);
                case DateRange range:
                    return HasStoredValue(range.StartDate) || HasStoredValue(range.EndDate);
                // Only a DateAndTime date needs its DateTime set. Dates with any other precision
                // always count as present.
                case Date date when date.Precision == DatePrecisionType.DateAndTime:
                    return date.DateTime.HasValue;
                // Numbers, booleans, enums and other objects fall through here and always count as
                // present.
                default:
                    return true;
            }
        }
    }
}
