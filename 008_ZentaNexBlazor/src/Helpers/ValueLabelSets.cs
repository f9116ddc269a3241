namespace ZentaNex.Blazor.Helpers;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using ZentaNex.Blazor.Edits;
/// <summary>
/// Pure helpers for the ValueLabels set on a categorical variable. Extracted from
/// ValueLabelsEditor so the name rules, inline-item handling and coverage arithmetic
/// can be unit tested without a Blazor context.
///
/// The editor operates on an EntityResponse graph rather than a parsed VariableType,
/// i.e. the loosely typed side used on page load, because that is what it has in hand
/// and an EntityResponse already has its tree nesting expanded.
/// </summary>
public static class ValueLabelSets
{
    /// <summary>
    /// The set's label when it has one, else its first label of any language, else its
    /// versioned name. A ValueLabels set carries no name when it is created here.
    /// </summary>
    public static string DisplayName(EntityResponse set, MetadataContext context)
    {
        string label = set.GetFirstLabel(context, "");

        // A label that is only whitespace falls through to the name, and then to the fixed
        // placeholder.
        if (!string.IsNullOrWhiteSpace(label))
        {
            return label;
        }

        string name = set.GetName(context);

        return string.IsNullOrWhiteSpace(name) ? "Untitled set" : name;
    }

    /// <summary>
    /// The inline items of the set's values property, or null when the set is empty or
    /// its values property is a bare reference rather than a collection.
    /// </summary>
    public static PropertyInlineEntityCollection? GetItems(EntityResponse set)
    {
        // Only the first inline values collection is used when several are present.
        return set.Properties
            .Select(property => property.Value)
            .OfType<PropertyInlineEntityCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#values");
    }

    /// <summary>
    /// True when the set can be edited here. A values property that is a bare reference
    /// has to be resolved against the metadata store, so those sets stay read-only.
    /// A set with no items at all is editable.
    /// </summary>
    public static bool HasEditableItems(EntityResponse set)
    {
        // A set with no values property at all passes this check and is editable.
        return !set.Properties
            .Select(property => property.Value)
            .Any(property => property.Uri == "https://datadocumentation.org/ns/datadoc#values" && property is not PropertyInlineEntityCollection);
    }

    /// <summary>
    /// The notations carried by the set's inline items, in their stored order.
    /// </summary>
    public static IReadOnlyList<string> Notations(EntityResponse set)
    {
        // Items without a notation are skipped, so the result can be shorter than Count.
        return (GetItems(set)?.Values ?? new List<InlineEntity>())
            .Select(ValueLabelEditHelpers.GetNotation)
            .Where(notation => !string.IsNullOrEmpty(notation))
            .Select(notation => notation!)
            .ToList();
    }

    /// <summary>
    /// How many items a set carries, whether they are inline or a bare reference.
    /// </summary>
    public static int Count(EntityResponse set, MetadataContext context)
    {
        PropertyInlineEntityCollection? items = GetItems(set);

        if (items != null)
        {
            // An inline collection whose Values is null counts as 0, not as a reference.
            return items.Values?.Count ?? 0;
        }

        // When there is neither an inline collection nor a reference, the count is 0.
        return set.GetEntityReferences(context, "https://datadocumentation.org/ns/datadoc#values")?.Count ?? 0;
    }

    /// <summary>
    /// A new set to append to a categorical variable, holding one item for each distinct
    /// notation, each with an empty label in the given language.
    /// </summary>
    public static EntityResponse Create(string label, string language, DataType notationType, IEnumerable<string> notations)
    {
        // A single timestamp is shared by the entity and its properties, so CreatedAt equals
        // UpdatedAt everywhere on a new set.
        DateTime timestamp = DateTime.UtcNow;

        PropertyInlineEntityCollection values = new("https://datadocumentation.org/ns/datadoc#values")
        {
            Values = notations
                .Distinct(StringComparer.Ordinal)
                .Select(notation => ValueLabelEditHelpers.CreateValueLabel(notation, notationType))
                .ToList(),
        };

        foreach (InlineEntity item in values.Values)
        {
            PropertyLangStringCollection? itemLabel = item.Properties
                .Select(property => property.Value)
                .OfType<PropertyLangStringCollection>()
                .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#label");

            if (itemLabel != null)
            {
                // This replaces whatever labels CreateValueLabel put on the item, leaving a single
                // empty entry in the chosen language.
                itemLabel.Values = new Dictionary<string, string> { [language] = string.Empty };
            }
        }

        return new EntityResponse
        {
            Id = Guid.CreateVersion7(),
            ShapeUri = "https://datadocumentation.org/ns/datadoc#ValueLabels",
            CreatedAt = timestamp,
            UpdatedAt = timestamp,
            Version = 1,
            IsPublished = false,
            Properties =
            [
                NewProperty(new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#label")
                {
                    Values = new Dictionary<string, string> { [language] = label },
                }, timestamp),
                NewProperty(new PropertyDataType("https://datadocumentation.org/ns/datadoc#notationType") { Value = notationType }, timestamp),
                NewProperty(values, timestamp),
            ],
        };
    }

    /// <summary>
    /// A copy of a set under a new name in its primary language, re-minting every item
    /// id so the copy and the original never share an identity.
    ///
    /// Inline items travel with the copy as-is. When the source set only arrived as a
    /// resolved reference, resolvedLabels supplies the codes and labels to inline; with
    /// no resolved labels either, only the renamed header is carried.
    /// </summary>
    public static EntityResponse Copy(
        EntityResponse source,
        string newLabel,
        string language,
        IReadOnlyDictionary<string, string>? resolvedLabels,
        MetadataContext context)
    {
        DateTime timestamp = DateTime.UtcNow;
        List<EntityProperty> properties = [];

        // The source set's own name is not carried over; the copy takes its label from
        // the new title instead.
        foreach (EntityProperty property in source.Properties)
        {
            // A values property that is a bare reference cannot be cloned as items. It is dropped
            // here and rebuilt from resolvedLabels further down, if those are given.
            if ((property.Value.Uri == "https://datadocumentation.org/ns/datadoc#values" && property.Value is not PropertyInlineEntityCollection)
                || property.Value.Uri == "https://datadocumentation.org/ns/datadoc#name")
            {
                continue;
            }

            properties.Add(NewProperty(MetapropertySerialization.Clone(property.Value), timestamp));
        }

        // Inline values were cloned with the rest of the properties, but those
        // copies still carry their source item ids.
        PropertyInlineEntityCollection? copiedValues = properties
            .Select(property => property.Value)
            .OfType<PropertyInlineEntityCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#values");

        if (copiedValues != null)
        {
            foreach (InlineEntity item in copiedValues.Values ?? [])
            {
                // New ids are minted only for the items; the clones keep their other properties
                // unchanged.
                item.Id = Guid.CreateVersion7();
            }
        }

        // A bare reference to the source set is not carried across. Inline the
        // provided labels instead; without them the copy starts empty.
        else if (resolvedLabels != null)
        {
            DataType notationType = ValueLabelEditHelpers.GetNotationType(source);
            copiedValues = new PropertyInlineEntityCollection("https://datadocumentation.org/ns/datadoc#values") { Values = new List<InlineEntity>() };

            // The order of items follows the enumeration order of resolvedLabels. The codes are
            // not sorted here.
            foreach (KeyValuePair<string, string> pair in resolvedLabels)
            {
                InlineEntity item = ValueLabelEditHelpers.CreateValueLabel(pair.Key, notationType);

                PropertyLangStringCollection? itemLabel = item.Properties
                    .Select(property => property.Value)
                    .OfType<PropertyLangStringCollection>()
                    .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#label");

                if (itemLabel != null)
                {
                    itemLabel.Values = new Dictionary<string, string> { [language] = pair.Value };
                }

                copiedValues.Values.Add(item);
            }

            properties.Add(NewProperty(copiedValues, timestamp));
        }

        PropertyLangStringCollection? label = properties
            .Select(property => property.Value)
            .OfType<PropertyLangStringCollection>()
            .FirstOrDefault(property => property.Uri == "https://datadocumentation.org/ns/datadoc#label");

        if (label == null)
        {
            // If a label property exists with another value type, it is removed so the copy
            // carries exactly one label, which is placed first.
            properties.RemoveAll(property => property.Value.Uri == "https://datadocumentation.org/ns/datadoc#label");

            label = new PropertyLangStringCollection("https://datadocumentation.org/ns/datadoc#label") { Values = new Dictionary<string, string>() };
            properties.Insert(0, NewProperty(label, timestamp));
        }

        label.Values ??= new Dictionary<string, string>();
        // Only the given language is overwritten. Labels the source carried in other languages
        // stay on the copy.
        label.Values[language] = newLabel;

        return new EntityResponse
        {
            Id = Guid.CreateVersion7(),
            ShapeUri = "https://datadocumentation.org/ns/datadoc#ValueLabels",
            CreatedAt = timestamp,
            UpdatedAt = timestamp,
            Version = 1,
            IsPublished = false,
            Properties = properties,
        };
    }

    /// <summary>
    /// The categories the study data uses that no value in the set labels. Each
    /// (notation, count) pair comes back, most frequent first, emptiness excluded.
    /// </summary>
    public static IReadOnlyList<(string Notation, long Count)> Unlabeled(
        EntityResponse set,
        IEnumerable<CategoryStatistic> categories)
    {
        // Notations are matched ordinally against the set: "01" in the data is not covered by "1"
        // in the set.
        HashSet<string> labeled = new(Notations(set), StringComparer.Ordinal);

        // Categories with a null or empty notation are never reported. OrderByDescending is
        // stable, so categories with equal frequency keep their input order.
        return categories
            .Where(category => !string.IsNullOrEmpty(category.Notation) && !labeled.Contains(category.Notation))
            .OrderByDescending(category => category.Frequency)
            .Select(category => (category.Notation, (long)category.Frequency))
            .ToList();
    }

    /// <summary>
    /// How many of the study data's category notations carry a label in the set.
    /// </summary>
    public static int Coverage(IReadOnlyDictionary<string, string> labelsByNotation, IEnumerable<string> dataNotations)
    {
        // Each occurrence in dataNotations counts, so a notation repeated in the input is counted
        // twice. Matching uses the dictionary's own key comparer.
        return dataNotations.Count(labelsByNotation.ContainsKey);
    }

    /// <summary>
    /// Inserts an item after any existing items whose notation sorts lower, so a set
    /// kept in notation order stays in that order as values are added one at a time.
    ///
    /// Numeric notations compare as numbers: '10' sorts after '9', where ordinal
    /// comparison would place it before. Anything else compares ordinally.
    /// </summary>
    public static void InsertInOrder(PropertyInlineEntityCollection items, InlineEntity item)
    {
        items.Values ??= [];

        // A missing notation sorts as the empty string. Ordinal comparison puts it before any
        // non-empty notation, and it does not parse as a number.
        string notation = ValueLabelEditHelpers.GetNotation(item) ?? string.Empty;
        // FindIndex finds the first item strictly greater than the new notation, so an equal
        // notation lands after the existing ones. For example, inserting "9" into 1, 2, 10 gives
        // index 2, producing 1, 2, 9, 10. When no item is greater, the index is -1 and the item is
        // appended.
        int position = items.Values.FindIndex(existing => NotationOrder.Compare(ValueLabelEditHelpers.GetNotation(existing) ?? string.Empty, notation) > 0);

        if (position < 0)
        {
            items.Values.Add(item);
        }
        else
        {
            items.Values.Insert(position, item);
        }
    }

    /// <summary>
    /// Re-sorts an existing set of items into notation order.
    /// </summary>
    public static void SortByNotation(PropertyInlineEntityCollection items)
    {
        List<InlineEntity>? values = items.Values;

        if (values == null || values.Count <= 1)
        {
            return;
        }

        // OrderBy is stable, so items with equal notations keep their relative order.
        List<InlineEntity> ordered = values.OrderBy(item => ValueLabelEditHelpers.GetNotation(item) ?? string.Empty, NotationOrder).ToList();
        // The sorted items are written back into the same list instance rather than assigning a
        // new list. Anything already holding items.Values sees the new order.
        values.Clear();
        values.AddRange(ordered);
    }

    /// <summary>
    /// Notation comparer: numbers as numbers when both notations are numeric,
    /// everything else ordinally.
    /// </summary>
    public static IComparer<string> NotationOrder { get; } = new NotationComparer();

    private sealed class NotationComparer : IComparer<string>
    {
        public int Compare(string? x, string? y)
        {
            // Both sides must parse for a numeric comparison. A numeric notation against a
            // non-numeric one falls through to ordinal, so "10" vs "a" compares by characters.
            // NumberStyles.Any with the invariant culture accepts forms such as "1,000" (read as
            // 1000) and " 3 ", so these order by value too.
            if (double.TryParse(x, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double left)
                && double.TryParse(y, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double right))
            {
                return left.CompareTo(right);
            }

            return string.CompareOrdinal(x, y);
        }
    }

    private static EntityProperty NewProperty(MetapropertyBase value, DateTime timestamp)
    {
        return new EntityProperty
        {
            CreatedAt = timestamp,
            UpdatedAt = timestamp,
            Etag = string.Empty,
            UserEditable = true,
            Value = value,
        };
    }
}
