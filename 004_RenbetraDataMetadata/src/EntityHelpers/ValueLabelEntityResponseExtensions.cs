using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Renbetra.Data.Metadata.EntityHelpers;

/// <summary>
/// Helper methods for extracting value label data from a ValueLabels EntityResponse.
/// </summary>
public static class ValueLabelEntityResponseExtensions
{
    /// <summary>
    /// Extracts a notation-to-label lookup from an entity response
    /// </summary>
    /// <param name="valueLabels">An EntityResponse containing a items inline property of values</param>
    /// <param name="context">The MetadataContext for resolving URIs in the EntityResponse.</param>
    /// <param name="language">
    /// Optional BCP-47 language tag to prefer when selecting labels from language-tagged collections.
    /// If the preferred language is unavailable, the first available label is used instead.
    /// </param>
    /// <returns>A dictionary that maps value notation to label.</returns>
    public static IReadOnlyDictionary<string, string> GetValueLabelLookup(this EntityResponse? valueLabels, MetadataContext context, string? language = null)
    {
        var result = new Dictionary<string, string>();

        // Later entries with the same notation overwrite earlier ones, so the last label wins. A
        // null response or one without items yields an empty dictionary.
        foreach (var inlineValue in valueLabels.GetInlineEntities(context, PropertyUris.ValueLabelItemsUri))
        {
            AddInlineValueLabel(result, inlineValue, context, language);
        }

        return result;
    }

    /// <summary>
    /// Extracts language-keyed value labels for each notation in a values EntityResponse.
    /// </summary>
    /// <param name="valueLabels">An EntityResponse containing value labels.</param>
    /// <param name="context">The MetadataContext for resolving URIs in the EntityResponse.</param>
    /// <returns>
    /// A dictionary that maps value notation to language/label pairs.
    /// </returns>
    public static IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> GetValueLabelTranslations(this EntityResponse? valueLabels, MetadataContext context)
    {
        var result = new Dictionary<string, IReadOnlyDictionary<string, string>>();

        foreach (var inlineValue in valueLabels.GetInlineEntities(context, PropertyUris.ValueLabelItemsUri))
        {
            // Only ValueLabel-shaped entries carry notation and label. Any other inline shape
            // under the items property is skipped.
            if (inlineValue.ShapeUri != EntityShapeUris.ValueLabelShapeUri)
            {
                continue;
            }

            var notation = inlineValue.GetString(context, PropertyUris.NotationUri);
            var labels = inlineValue.GetLangStrings(context, PropertyUris.LabelUri);
            if (!string.IsNullOrEmpty(notation) && labels != null)
            {
                // The whole language map is stored, not a selected label. A duplicate notation
                // replaces the earlier map.
                result[notation!] = labels;
            }
        }

        return result;
    }

    /// <summary>
    /// Extracts value notations whose missing-label metadata records the same original notation.
    /// </summary>
    /// <param name="valueLabels">An EntityResponse containing value labels.</param>
    /// <param name="context">The MetadataContext for resolving URIs in the EntityResponse.</param>
    /// <returns>The set of value notations that should be exported as empty values.</returns>
    public static IReadOnlySet<string> GetMissingValueLabelNotations(this EntityResponse? valueLabels, MetadataContext context)
    {
        var result = new HashSet<string>(StringComparer.Ordinal);

        foreach (var inlineValue in valueLabels.GetInlineEntities(context, PropertyUris.ValueLabelItemsUri))
        {
            if (inlineValue.ShapeUri != EntityShapeUris.ValueLabelShapeUri)
            {
                continue;
            }

            var notation = inlineValue.GetString(context, PropertyUris.NotationUri);
            // Entries with no notation or no missing-label metadata are skipped before parsing, so
            // the JsonDocument is built only for candidate codes.
            var jsonString = inlineValue.GetString(context, PropertyUris.MissingLabelCodeUri);
            if (string.IsNullOrEmpty(notation) || string.IsNullOrEmpty(jsonString))
            {
                continue;
            }

            try
            {
                // Both conditions must hold: the metadata parses and its OriginalNotation equals
                // this entry's notation. A record for a different notation is ignored. A
                // non-string OriginalNotation makes GetString throw InvalidOperationException,
                // which is not caught here.
                using var document = JsonDocument.Parse(jsonString);
                if (document.RootElement.TryGetProperty("OriginalNotation", out var originalNotation) &&
                    originalNotation.GetString() == notation)
                {
                    result.Add(notation!);
                }
            }
            catch (JsonException)
            {
                // This is lossless metadata. If it is not valid JSON, ignore it.
            }
        }

        return result;
    }

    /// <summary>
    /// Extracts value labels as an ordered list of notation/label entries.
    /// </summary>
    /// <param name="valueLabels">An EntityResponse containing a items inline property of values</param>
    /// <param name="context">The MetadataContext for resolving URIs in the EntityResponse.</param>
    /// <param name="language">
    /// Optional BCP-47 language tag to prefer when selecting labels from language-tagged collections.
    /// If the preferred language is unavailable, the first available label is used instead.
    /// </param>
    /// <returns>An ordered list of value labels with notation and label.</returns>
    public static IReadOnlyList<ValueLabelEntry> GetValueLabelEntries(this EntityResponse? valueLabels, MetadataContext context, string? language = null)
    {
        // The order is the lookup dictionary's enumeration order, with one entry per notation. A
        // duplicate notation gives a single entry holding the last label read.
        return valueLabels.GetValueLabelLookup(context, language)
            .Select(item => new ValueLabelEntry(item.Key, item.Value))
            .ToList();
    }

    /// <summary>
    /// Returns the label for one notation from a ValueLabels EntityResponse.
    /// </summary>
    /// <param name="valueLabels">An EntityResponse containing a items inline property of values</param>
    /// <param name="context">The MetadataContext for resolving URIs in the EntityResponse.</param>
    /// <param name="notation">The notation to resolve.</param>
    /// <param name="language">
    /// Optional BCP-47 language tag to prefer when selecting labels from language-tagged collections.
    /// If the preferred language is unavailable, the first available label is used instead.
    /// </param>
    /// <returns>The value label, or null when the notation is not present.</returns>
    public static string? GetValueLabel(this EntityResponse? valueLabels, MetadataContext context, string notation, string? language = null)
    {
        // The whole lookup is rebuilt on every call, so resolving many notations this way repeats
        // the full scan each time.
        return valueLabels.GetValueLabelLookup(context, language).TryGetValue(notation, out var label)
            ? label
            : null;
    }

    // Pull inline entities from the items property under any of its equivalent URIs.
    private static IEnumerable<InlineEntity> GetInlineEntities(this EntityResponse entity, MetadataContext context, string uri)
    {
        // Properties are matched by every URI the context treats as equivalent, not only the
        // canonical one. This lets items stored under an alias still be found.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));

        if (entity == null)
        {
            yield break;
        }

        foreach (var property in entity.Properties.Select(property => property.Value))
        {
            // A property may hold one inline entity or a collection, so both forms are flattened
            // into one sequence in property order. Null values produce nothing.
            if (property is PropertyInlineEntity single
                && equivalentUris.Contains(single.Uri)
                && single.Value != null)
            {
                yield return single.Value;
            }
            else if (property is PropertyInlineEntityCollection collection
                     && equivalentUris.Contains(collection.Uri)
                     && collection.Values != null)
            {
                foreach (var value in collection.Values)
                {
                    yield return value;
                }
            }
        }
    }

    // Add the selected label of a value label entry to the lookup, keyed by its notation.
    private static void AddInlineValueLabel(
        Dictionary<string, string> result,
        InlineEntity inlineValue,
        MetadataContext context,
        string? language)
    {
        if (inlineValue.ShapeUri != EntityShapeUris.ValueLabelShapeUri)
        {
            return;
        }

        var notation = inlineValue.GetString(context, PropertyUris.NotationUri);
        var labels = inlineValue.GetLangStrings(context, PropertyUris.LabelUri);
        // The label is chosen before the notation is checked. An entry with a label but no
        // notation is still dropped below.
        var label = SelectText(labels, language);

        // Entries are kept only when both a notation and some label exist. An empty label map
        // makes SelectText return null, so that entry is omitted.
        if (!string.IsNullOrEmpty(notation) && label != null)
        {
            result[notation!] = label;
        }
    }

    // Read the first string value for an equivalent property URI from an inline value label entry.
    private static string? GetString(this InlineEntity entity, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        // When several string properties match equivalent URIs, only the first in property order
        // is used.
        return entity.Properties
            .Select(property => property.Value)
            .OfType<PropertyString>()
            .FirstOrDefault(property => equivalentUris.Contains(property.Uri))?
            .Value;
    }

    // Read language-tagged strings for an equivalent property URI from an inline value label entry.
    private static Dictionary<string, string>? GetLangStrings(this InlineEntity entity, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return entity.Properties
            .Select(property => property.Value)
            .OfType<PropertyLangStringCollection>()
            .FirstOrDefault(property => equivalentUris.Contains(property.Uri))?
            .Values;
    }

    // Prefer the requested language, then fall back to the first available language-tagged value.
    private static string? SelectText(Dictionary<string, string>? labels, string? language)
    {
        if (labels == null)
        {
            return null;
        }

        // A blank or whitespace language skips the preferred lookup. Matching uses the
        // dictionary's own key comparer, so whether "EN" finds "en" depends on how the map was
        // built.
        if (!string.IsNullOrWhiteSpace(language) && labels.TryGetValue(language, out var preferred))
        {
            return preferred;
        }

        // The fallback takes the first value in the map's enumeration order. For example, with
        // {"de":"Ja","en":"Yes"} and language "fr", the result is "Ja".
        return labels.Values.FirstOrDefault();
    }
}
