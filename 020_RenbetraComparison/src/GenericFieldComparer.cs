/*
 * Compares two versions of a model item and appends one FieldChange entry for each difference to a
 * ChangeNode. Compare picks a path by runtime type: matching types get a reflection walk over that
 * type's comparable properties, while differing types get only name, label and description. User
 * IDs and custom fields are then compared separately on both paths. Each type's properties are
 * filtered and classified once, then kept in a shared concurrent cache. Each cached
 * ComparableProperty reads both values and hands them to a ComparisonValues helper chosen by its
 * kind, recursing one level into nested model classes with a label prefix.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using System.Text;

namespace Renbetra.Comparison
{
    /// <summary>
    /// Metadata-driven diff engine. Walks the public property surface of a
    /// <see cref="IVersionable"/> (recursing one level into nested model types) and reports every value
    /// that differs, discovering fields from the model at runtime.
    /// </summary>
    public class GenericFieldComparer : IFieldComparer
    {
        /// <summary>
        /// Shared instance; the comparer holds no instance fields, so one object can serve every
        /// caller.
        /// </summary>
        public static readonly GenericFieldComparer Instance = new GenericFieldComparer();

        /// <summary>
        /// Writes results into node.FieldChanges. If either item is null, it returns without adding
        /// anything.
        /// </summary>
        public virtual void Compare(ChangeNode node, IVersionable oldItem, IVersionable newItem)
        {
            if (oldItem == null || newItem == null)
            {
                return;
            }

            // A PropertyInfo read from one type cannot be used with GetValue on an object of an
            // unrelated type, so items of different types fall back to the describable fields they
            // share.
            if (oldItem.GetType() != newItem.GetType())
            {
                CompareDescribableFields(node, oldItem, newItem);
            }
            else
            {
                // Starts with an empty label prefix and depth 0, which lets Complex properties
                // recurse exactly one level.
                CompareProperties(node.FieldChanges, oldItem, newItem, oldItem.GetType(), string.Empty, 0);
            }

            // These run on both paths. The properties are listed in skippedNames, so the
            // reflection walk never reports them a second time.
            CompareUserIds(node.FieldChanges, oldItem.UserIds, newItem.UserIds);
            CompareCustomFields(node.FieldChanges, oldItem.CustomFields, newItem.CustomFields);
        }

        /// <summary>
        /// Groups IDs by Type and walks the union of type keys from both sides. A type with exactly
        /// one ID on each side yields a single Modified entry. Otherwise the formatted values are
        /// diffed as sets. For example, old {DOI: a, DOI: b} against new {DOI: a} yields one
        /// Removed entry for b.
        /// </summary>
        public static void CompareUserIds(List<FieldChange> results, IEnumerable<UserId> oldIds, IEnumerable<UserId> newIds)
        {
            var oldGroups = GroupUserIds(oldIds);
            var newGroups = GroupUserIds(newIds);
            var changes = new List<OptionChange>();
            var types = new HashSet<string>(oldGroups.Keys, StringComparer.Ordinal);
            types.UnionWith(newGroups.Keys);

            foreach (string type in types)
            {
                oldGroups.TryGetValue(type, out var oldList);
                newGroups.TryGetValue(type, out var newList);
                oldList = oldList ?? new List<UserId>();
                newList = newList ?? new List<UserId>();

                // A blank type is still a distinct key, but it is shown as "ID".
                string typeLabel = string.IsNullOrWhiteSpace(type) ? "ID" : type;
                if (oldList.Count == 1 && newList.Count == 1)
                {
                    string oldValue = FormatUserId(oldList[0]);
                    string newValue = FormatUserId(newList[0]);
                    if (oldValue != newValue)
                    {
                        changes.Add(new OptionChange { Kind = FieldChangeKind.Modified, Value = typeLabel, OldLabel = oldValue, NewLabel = newValue });
                    }
                    continue;
                }

                // Sets collapse duplicates, so two identical IDs on one side against one on the
                // other report nothing.
                var oldSet = new HashSet<string>(StringComparer.Ordinal);
                foreach (var id in oldList) oldSet.Add(FormatUserId(id));
                var newSet = new HashSet<string>(StringComparer.Ordinal);
                foreach (var id in newList) newSet.Add(FormatUserId(id));

                foreach (string value in newSet)
                {
                    if (!oldSet.Contains(value))
                        changes.Add(new OptionChange { Kind = FieldChangeKind.Added, Value = typeLabel, NewLabel = value });
                }
                foreach (string value in oldSet)
                {
                    if (!newSet.Contains(value))
                        changes.Add(new OptionChange { Kind = FieldChangeKind.Removed, Value = typeLabel, OldLabel = value });
                }
            }

            // Nothing is added, not even the grouping header, when no type produced a change.
            if (changes.Count == 0) return;

            // The overall kind reflects the whole list: Added if the old side had no usable IDs,
            // Removed if the new side had none, otherwise Modified. The counts are taken after
            // blank identifiers were filtered out.
            FieldChangeKind kind = FieldChangeKind.Modified;
            if (oldGroups.Count == 0) kind = FieldChangeKind.Added;
            else if (newGroups.Count == 0) kind = FieldChangeKind.Removed;

            // All user ID differences are gathered under one Options-style entry with no old or
            // new value of its own; the individual changes hang off OptionChanges.
            var node = ComparisonValues.AddFieldChange(results, "User IDs", kind, FieldChangeStyle.Options, null, null, null);
            node.OptionChanges.AddRange(changes);
        }

        /// <summary>
        /// A null sequence gives an empty map. Null entries and entries with a blank Identifier are
        /// dropped, and a null Type maps to the empty key. Keys are ordinal, so type names
        /// differing only in case form separate groups.
        /// </summary>
        private static Dictionary<string, List<UserId>> GroupUserIds(IEnumerable<UserId> ids)
        {
            var groups = new Dictionary<string, List<UserId>>(StringComparer.Ordinal);
            if (ids == null) return groups;
            foreach (var id in ids)
            {
                if (id == null || string.IsNullOrWhiteSpace(id.Identifier)) continue;
                string key = id.Type ?? string.Empty;
                if (!groups.TryGetValue(key, out var list))
                {
                    list = new List<UserId>();
                    groups.Add(key, list);
                }
                list.Add(id);
            }
            return groups;
        }

        /// <summary>
        /// The version is appended only when it has content. For example, identifier X with version
        /// " 2 " becomes the normalized X followed by " v2".
        /// </summary>
        private static string FormatUserId(UserId id)
        {
            string value = ComparisonValues.NormalizeText(id.Identifier);
            if (!string.IsNullOrWhiteSpace(id.Version))
                value += " v" + id.Version.Trim();
            return value;
        }

        /// <summary>
        /// Keys from the new side come first, then keys present only on the old side, so the output
        /// order follows the new item. Within one key, fields are paired by position, and any
        /// surplus on either side is reported as Removed or Added values.
        /// </summary>
        public static void CompareCustomFields(List<FieldChange> results, IEnumerable<CustomField> oldFields, IEnumerable<CustomField> newFields)
        {
            var oldGroups = GroupCustomFields(oldFields);
            var newGroups = GroupCustomFields(newFields);
            var keys = new List<string>(newGroups.Keys);
            foreach (string key in oldGroups.Keys)
            {
                if (!newGroups.ContainsKey(key)) keys.Add(key);
            }

            foreach (string key in keys)
            {
                oldGroups.TryGetValue(key, out var oldList);
                newGroups.TryGetValue(key, out var newList);
                oldList = oldList ?? new List<CustomField>();
                newList = newList ?? new List<CustomField>();

                // For example, three old fields and one new field under the same key give one
                // paired comparison (index 0) and two removals (indexes 1 and 2).
                int paired = Math.Min(oldList.Count, newList.Count);
                for (int i = 0; i < paired; i++)
                {
                    CompareCustomFieldPair(results, oldList[i], newList[i]);
                }
                for (int i = paired; i < oldList.Count; i++)
                {
                    ComparisonValues.AddFieldChange(results, GetCustomFieldName(oldList[i]), FieldChangeKind.Removed, FieldChangeStyle.Value, FormatCustomFieldValue(oldList[i]), null, null);
                }
                for (int i = paired; i < newList.Count; i++)
                {
                    ComparisonValues.AddFieldChange(results, GetCustomFieldName(newList[i]), FieldChangeKind.Added, FieldChangeStyle.Value, null, FormatCustomFieldValue(newList[i]), null);
                }
            }
        }

        /// <summary>
        /// The label comes from the new field's title. When the value types differ, the two sides
        /// are compared as formatted strings. Multilingual values of the same type go to the
        /// language-aware comparison instead.
        /// </summary>
        private static void CompareCustomFieldPair(List<FieldChange> results, CustomField oldField, CustomField newField)
        {
            string name = GetCustomFieldName(newField);
            if (oldField.ValueType != newField.ValueType)
            {
                ComparisonValues.CompareValue(name, FormatCustomFieldValue(oldField), FormatCustomFieldValue(newField), results);
                return;
            }

            if (newField.ValueType == CustomFieldType.MultilingualString)
            {
                ComparisonValues.CompareMultilingual(name, oldField.MultilingualStringValue, newField.MultilingualStringValue, results);
            }
            else
            {
                ComparisonValues.CompareValue(name, FormatCustomFieldValue(oldField), FormatCustomFieldValue(newField), results);
            }
        }

        /// <summary>
        /// Fields with a non-empty DefinedTypeId are keyed by that GUID; others are keyed by
        /// "title:" plus their display name. Retitling an untyped field therefore changes its key
        /// and shows up as one removal plus one addition.
        /// </summary>
        private static Dictionary<string, List<CustomField>> GroupCustomFields(IEnumerable<CustomField> fields)
        {
            var groups = new Dictionary<string, List<CustomField>>(StringComparer.Ordinal);
            if (fields == null) return groups;
            foreach (var field in fields)
            {
                if (field == null) continue;
                string key = (field.DefinedTypeId.HasValue && field.DefinedTypeId.Value != Guid.Empty)
                    ? field.DefinedTypeId.Value.ToString()
                    : "title:" + GetCustomFieldName(field);
                if (!groups.TryGetValue(key, out var list))
                {
                    list = new List<CustomField>();
                    groups.Add(key, list);
                }
                list.Add(field);
            }
            return groups;
        }

        /// <summary>
        /// Falls back to "Custom field" when the title has no usable plain text.
        /// </summary>
        private static string GetCustomFieldName(CustomField field)
        {
            string text = ComparisonValues.GetBestPlainText(field.Title);
            return string.IsNullOrWhiteSpace(text) ? "Custom field" : text;
        }

        /// <summary>
        /// Numbers use invariant culture and dates keep only yyyy-MM-dd, so a time-of-day change
        /// alone compares equal. A missing number or date becomes an empty string, and other value
        /// types use the field's own ToString.
        /// </summary>
        private static string FormatCustomFieldValue(CustomField field)
        {
            switch (field.ValueType)
            {
                case CustomFieldType.MultilingualString:
                    return ComparisonValues.GetBestPlainText(field.MultilingualStringValue);
                case CustomFieldType.Number:
                    return field.NumberValue.HasValue
                        ? field.NumberValue.Value.ToString(CultureInfo.InvariantCulture)
                        : string.Empty;
                case CustomFieldType.DateTime:
                    return field.DateValue.HasValue
                        ? field.DateValue.Value.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                        : string.Empty;
                default:
                    return field.ToString() ?? string.Empty;
            }
        }

        /// <summary>
        /// Does nothing unless both items implement IDescribable. Otherwise it compares ItemName,
        /// Label and Description in that order.
        /// </summary>
        public static void CompareDescribableFields(ChangeNode node, IVersionable oldItem, IVersionable newItem)
        {
            var oldDesc = oldItem as IDescribable;
            var newDesc = newItem as IDescribable;
            if (oldDesc == null || newDesc == null)
            {
                return;
            }

            ComparisonValues.CompareMultilingual("Name", oldDesc.ItemName, newDesc.ItemName, node.FieldChanges);
            ComparisonValues.CompareMultilingual("Label", oldDesc.Label, newDesc.Label, node.FieldChanges);
            ComparisonValues.CompareMultilingual("Description", oldDesc.Description, newDesc.Description, node.FieldChanges);
        }

        /// <summary>
        /// The prefix is prepended to every label, and depth is passed through so nested Complex
        /// properties know whether they may recurse further.
        /// </summary>
        internal static void CompareProperties(List<FieldChange> results, object oldValue, object newValue, Type type, string prefix, int depth)
        {
            foreach (var property in GetComparableProperties(type))
            {
                property.Compare(results, oldValue, newValue, prefix, depth);
            }
        }

        /// <summary>
        /// One list per runtime type. GetOrAdd keeps concurrent callers safe, although the builder
        /// may run more than once for the same type under contention.
        /// </summary>
        private static readonly ConcurrentDictionary<Type, List<ComparableProperty>> propertyCache = new ConcurrentDictionary<Type, List<ComparableProperty>>();

        private static List<ComparableProperty> GetComparableProperties(Type type)
        {
            return propertyCache.GetOrAdd(type, BuildComparableProperties);
        }

        /// <summary>
        /// A property survives only if it is readable, not indexed, not declared on VersionableBase
        /// or IdentifiableBase (matched by simple type name), not in skippedNames, not marked
        /// NoDiff, not hinted skip or hidden, and not classified Skipped. The list follows the
        /// order GetProperties returns.
        /// </summary>
        private static List<ComparableProperty> BuildComparableProperties(Type type)
        {
            var list = new List<ComparableProperty>();
            foreach (var property in type.GetProperties(BindingFlags.Public | BindingFlags.Instance))
            {
                if (!property.CanRead || property.GetIndexParameters().Length > 0)
                {
                    continue;
                }

                string declaringName = property.DeclaringType != null ? property.DeclaringType.Name : string.Empty;
                if (declaringName == "VersionableBase" || declaringName == "IdentifiableBase")
                {
                    continue;
                }

                if (skippedNames.Contains(property.Name))
                {
                    continue;
                }

                if (property.GetCustomAttributes(typeof(NoDiffAttribute), inherit: false).Length > 0)
                {
                    continue;
                }

                if (IsHiddenByUiHint(property))
                {
                    continue;
                }

                PropertyKind kind = Classify(property.PropertyType);
                if (kind == PropertyKind.Skipped)
                {
                    continue;
                }

                list.Add(new ComparableProperty(property, GetFieldLabel(property), kind));
            }
            return list;
        }

        /// <summary>
        /// Each kind except Skipped matches one branch in ComparableProperty.Compare; Skipped
        /// properties never enter the cache.
        /// </summary>
        private enum PropertyKind
        {
            Skipped,
            Multilingual,
            Scalar,
            ScalarCollection,
            CodeValue,
            Condition,
            SourceCodes,
            Reference,
            Complex
        }

        /// <summary>
        /// Matches the hint text "skip" or "hidden" without regard to case; only attributes
        /// declared directly on the property are checked.
        /// </summary>
        private static bool IsHiddenByUiHint(PropertyInfo property)
        {
            object[] hints = property.GetCustomAttributes(typeof(UIHintAttribute), inherit: false);
            foreach (UIHintAttribute hint in hints)
            {
                if (string.Compare(hint.UIHint, "skip", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(hint.UIHint, "hidden", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The order of checks matters. String implements IEnumerable, so it must be caught as
        /// Scalar before the collection test. SourceCodeCollection must be claimed before the
        /// generic collection test, and ResponseDomain must be excluded before the IVersionable
        /// test. Nullable wrappers are removed first, so int? classifies as Scalar.
        /// </summary>
        private static PropertyKind Classify(Type propertyType)
        {
            Type type = Nullable.GetUnderlyingType(propertyType) ?? propertyType;

            // Internal identifiers and links are never comparable content.
            if (type == typeof(Guid) || type == typeof(IdentifierTriple) || type == typeof(TypedIdTriple) || type == typeof(Uri))
            {
                return PropertyKind.Skipped;
            }

            if (propertyType == typeof(MultilingualString))
            {
                return PropertyKind.Multilingual;
            }

            if (propertyType == typeof(string) || type.IsPrimitive || type.IsEnum || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(TimeSpan))
            {
                return PropertyKind.Scalar;
            }

            if (type == typeof(CodeValue))
            {
                return PropertyKind.CodeValue;
            }

            if (typeof(Condition).IsAssignableFrom(propertyType))
            {
                return PropertyKind.Condition;
            }

            if (propertyType == typeof(SourceCodeCollection))
            {
                return PropertyKind.SourceCodes;
            }

            if (typeof(ResponseDomain).IsAssignableFrom(propertyType))
            {
                return PropertyKind.Skipped;
            }

            if (typeof(IVersionable).IsAssignableFrom(propertyType))
            {
                return PropertyKind.Reference;
            }

            // Only collections of strings, primitives, enums, decimals or CodeValues are compared,
            // as one joined string; any other collection is left out.
            if (typeof(IEnumerable).IsAssignableFrom(propertyType))
            {
                Type element = GetEnumerableElementType(propertyType);
                if (element != null && (element == typeof(string) || element.IsPrimitive || element.IsEnum || element == typeof(decimal) || element == typeof(CodeValue)))
                {
                    return PropertyKind.ScalarCollection;
                }
                return PropertyKind.Skipped;
            }

            // Any other class whose namespace starts with the model prefix is walked as a nested
            // structure.
            if (propertyType.IsClass && propertyType.Namespace != null && propertyType.Namespace.StartsWith("Ixvoria.Renbetra.Model", StringComparison.Ordinal))
            {
                return PropertyKind.Complex;
            }

            return PropertyKind.Skipped;
        }

        /// <summary>
        /// Returns the type argument of the first IEnumerable&lt;T&gt; interface found, or null for
        /// non-generic enumerables, which Classify then skips.
        /// </summary>
        private static Type GetEnumerableElementType(Type type)
        {
            foreach (Type iface in type.GetInterfaces())
            {
                if (iface.IsGenericType && iface.GetGenericTypeDefinition() == typeof(IEnumerable<>))
                {
                    return iface.GetGenericArguments()[0];
                }
            }
            return null;
        }

        /// <summary>
        /// A non-blank DisplayAttribute name wins; otherwise the property name is split into words.
        /// </summary>
        private static string GetFieldLabel(PropertyInfo property)
        {
            object[] hints = property.GetCustomAttributes(typeof(DisplayAttribute), inherit: false);
            if (hints.Length > 0)
            {
                string name = ((DisplayAttribute)hints[0]).GetName();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    return name;
                }
            }
            return HumanizePropertyName(property.Name);
        }

        /// <summary>
        /// Inserts a space before an uppercase letter that follows a lowercase letter or precedes
        /// one. The letter is lowercased unless the next letter is also uppercase, which keeps
        /// acronyms intact. Examples: ItemName becomes "Item name", URLValue becomes "URL value",
        /// and ParentID becomes "Parent ID".
        /// </summary>
        internal static string HumanizePropertyName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }

            var builder = new StringBuilder(name.Length + 8);
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (i > 0 && char.IsUpper(c))
                {
                    bool boundary =
                        (char.IsLower(name[i - 1])) ||
                        (i + 1 < name.Length && char.IsLower(name[i + 1]));
                    if (boundary)
                    {
                        builder.Append(' ');
                        bool keepUpper = i + 1 < name.Length && char.IsUpper(name[i + 1]);
                        builder.Append(keepUpper ? c : char.ToLowerInvariant(c));
                        continue;
                    }
                }
                builder.Append(c);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Names are matched exactly on every type and at every depth, so a nested property with
        /// one of these names is also ignored.
        /// </summary>
        private static readonly HashSet<string> skippedNames = new HashSet<string>(StringComparer.Ordinal)
        {
            "SyncRoot",
            "Item",
            "Count",
            "HasValue",
            "Predecessor",
            "Successor",
            "DerivedFrom",
            "VariantOf",
            "Parent",
            "ExcludesClassificationItems",
            "SuccessorItems",
            // Compared separately by CompareUserIds and CompareCustomFields.
            "UserIds",
            "CustomFields"
        };

        /// <summary>
        /// Immutable cache entry pairing a property with its display label and kind, shared by
        /// every comparison of that type.
        /// </summary>
        private class ComparableProperty
        {
            private readonly PropertyInfo property;
            private readonly string label;
            private readonly PropertyKind kind;

            public ComparableProperty(PropertyInfo property, string label, PropertyKind kind)
            {
                this.property = property;
                this.label = label;
                this.kind = kind;
            }

            /// <summary>
            /// Reads the property from both owners and builds the full label from prefix and label.
            /// It then hands both values to the helper for its kind.
            /// </summary>
            public void Compare(List<FieldChange> results, object oldOwner, object newOwner, string prefix, int depth)
            {
                object oldValue = property.GetValue(oldOwner, null);
                object newValue = property.GetValue(newOwner, null);
                string name = prefix + label;

                switch (kind)
                {
                    case PropertyKind.Multilingual:
                        ComparisonValues.CompareMultilingual(name, oldValue as MultilingualString, newValue as MultilingualString, results);
                        break;

                    case PropertyKind.Scalar:
                        ComparisonValues.CompareValue(name, FormatScalar(oldValue), FormatScalar(newValue), results);
                        break;

                    case PropertyKind.ScalarCollection:
                        ComparisonValues.CompareValue(name, FormatScalarCollection(oldValue), FormatScalarCollection(newValue), results);
                        break;

                    // Only the Value text of each CodeValue is compared; a null code counts as a
                    // null value.
                    case PropertyKind.CodeValue:
                        var oldCode = oldValue as CodeValue;
                        var newCode = newValue as CodeValue;
                        ComparisonValues.CompareValue(name, oldCode != null ? oldCode.Value : null, newCode != null ? newCode.Value : null, results);
                        break;

                    case PropertyKind.Condition:
                        ComparisonValues.CompareCondition(name, oldValue as Condition, newValue as Condition, results);
                        break;

                    case PropertyKind.SourceCodes:
                        ComparisonValues.CompareSourceCodeCollections(name, oldValue as SourceCodeCollection, newValue as SourceCodeCollection, results);
                        break;

                    // References are compared by Identifier alone, with null counting as
                    // Guid.Empty. Edits inside a referenced item that keeps its Identifier are not
                    // reported here, and labels are resolved only when the identifiers differ.
                    case PropertyKind.Reference:
                        var oldRef = oldValue as IVersionable;
                        var newRef = newValue as IVersionable;
                        Guid oldId = oldRef != null ? oldRef.Identifier : Guid.Empty;
                        Guid newId = newRef != null ? newRef.Identifier : Guid.Empty;
                        if (oldId != newId)
                        {
                            ComparisonValues.CompareValue(name, GetReferenceLabel(oldRef), GetReferenceLabel(newRef), results);
                        }
                        break;

                    case PropertyKind.Complex:
                        // Recurse one level into nested structural types.
                        if (depth == 0 && oldValue != null && newValue != null && oldValue.GetType() == newValue.GetType())
                        {
                            CompareProperties(results, oldValue, newValue, oldValue.GetType(), label + ": ", depth + 1);
                        }
                        break;
                }
            }

            /// <summary>
            /// Uses the tree provider's display label when it has text, otherwise the identifier
            /// GUID as a string; null gives an empty string.
            /// </summary>
            private static string GetReferenceLabel(IVersionable reference)
            {
                if (reference == null)
                {
                    return string.Empty;
                }

                string display = GenericTreeProvider.GetDisplayLabel(reference);
                if (!string.IsNullOrWhiteSpace(display))
                {
                    return display;
                }

                return reference.Identifier.ToString();
            }

            /// <summary>
            /// IFormattable values are rendered with invariant culture, so 1.5m always appears as
            /// "1.5" whatever the thread culture. Enums are IFormattable too and render as their
            /// names, and null becomes an empty string.
            /// </summary>
            private static string FormatScalar(object value)
            {
                if (value == null)
                {
                    return string.Empty;
                }
                if (value is IFormattable)
                {
                    return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
                }
                return value.ToString();
            }

            /// <summary>
            /// Null items and blank CodeValues are dropped, and the rest are joined with ", " in
            /// their original order. For example, [a, b] becomes "a, b", and reordering the same
            /// items is reported as a change.
            /// </summary>
            private static string FormatScalarCollection(object value)
            {
                var enumerable = value as IEnumerable;
                if (enumerable == null)
                {
                    return string.Empty;
                }

                var parts = new List<string>();
                foreach (var item in enumerable)
                {
                    if (item == null)
                    {
                        continue;
                    }
                    var code = item as CodeValue;
                    if (code != null)
                    {
                        if (!string.IsNullOrWhiteSpace(code.Value)) parts.Add(code.Value);
                    }
                    else
                    {
                        parts.Add(FormatScalar(item));
                    }
                }
                return string.Join(", ", parts);
            }
        }
    }
}
