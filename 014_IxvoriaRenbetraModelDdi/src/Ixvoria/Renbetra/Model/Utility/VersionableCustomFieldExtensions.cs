/*
 * Extension methods that write and read named custom fields on any item with a custom field
 * collection. Setters look up an existing field by best title and value type and create one only
 * if none matches, so repeated calls update one field instead of adding duplicates. The
 * string-title overloads wrap the title in a MultilingualString and delegate. Getters match by
 * best title alone, whatever the field's type, and return the first match's value.
 */
using Ixvoria.Renbetra.Model.Ddi;
using System;
using System.Linq;

namespace Ixvoria.Renbetra.Model.Utility
{
    public static class VersionableCustomFieldExtensions
    {
        public static void SetCustomField(this IHasCustomFields item, string title, string? value)
        {
            MultilingualString mlTitle = new MultilingualString(title);
            SetCustomField(item, mlTitle, value);
        }

        public static void SetCustomField(this IHasCustomFields item, MultilingualString title, string? value)
        {
            // A null, empty or whitespace value leaves the item untouched, so this overload cannot
            // clear a field that already has a value.
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // A field with the same title but of relationship type is not reused; a separate
            // string field is created beside it.
            CustomField? customField = item.CustomFields.FirstOrDefault(x => x.Title.Best == title.Best && x.ValueType == CustomFieldType.String);
            if (customField is null)
            {
                customField = new CustomField();
                customField.ValueType = CustomFieldType.String;
                customField.Title.Copy(title);
                item.CustomFields.Add(customField);
            }

            customField.StringValue = value;
            return;
        }

        public static void SetCustomField(this IHasCustomFields item, string title, IVersionable relatedItem)
        {
            MultilingualString mlTitle = new MultilingualString(title);
            SetCustomField(item, mlTitle, relatedItem);
        }

        public static void SetCustomField(this IHasCustomFields item, MultilingualString title, IVersionable relatedItem)
        {
            if (relatedItem is null)
            {
                return;
            }

            CustomField? customField = item.CustomFields.FirstOrDefault(x => x.Title.Best == title.Best && x.ValueType == CustomFieldType.Relationship);
            if (customField is null)
            {
                customField = new CustomField();
                customField.ValueType = CustomFieldType.String;
                customField.Title.Copy(title);
                customField.ValueType = CustomFieldType.Relationship;
                item.CustomFields.Add(customField);
            }

            // The field stores the related item's composite id together with its type, and the
            // target type is also recorded on its own; both are overwritten on every call.
            customField.RelatedItemIdValue = new TypedIdTriple(relatedItem.CompositeId, relatedItem.ItemType);
            customField.RelationshipTargetType = relatedItem.ItemType;
            return;
        }

        public static string? GetCustomFieldStringValue(this IHasCustomFields item, string title)
        {
            // A blank title returns an empty string here, while the Uri and multilingual getters
            // return null for it; a title with no matching field returns null in all three.
            if (string.IsNullOrWhiteSpace(title))
            {
                return string.Empty;
            }

            CustomField? customField = item.CustomFields.FirstOrDefault(x => x.Title.Best == title);
            return customField?.StringValue;
        }

        public static Uri? GetCustomFieldUriValue(this IHasCustomFields item, string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return null;
            }

            CustomField? customField = item.CustomFields.FirstOrDefault(x => x.Title.Best == title);
            return customField?.UriValue;
        }

        public static MultilingualString? GetCustomFieldMultilingualStringValue(this IHasCustomFields item, string title)
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                return null;
            }

            CustomField? customField = item.CustomFields.FirstOrDefault(x => x.Title.Best == title);
            return customField?.MultilingualStringValue;
        }
    }
}
