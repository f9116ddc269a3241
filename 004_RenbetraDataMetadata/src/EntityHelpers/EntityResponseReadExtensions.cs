/*
 * Extension methods that read typed property values from an EntityResponse by property URI. Each
 * reader normalizes the URI, asks the MetadataContext for its equivalent property URIs, and
 * matches any entry in e.Properties whose Uri is among them. Single-value readers take the first
 * matching property of one concrete type. The GetAll* readers merge the single and collection
 * forms, drop blank or null items, and return an empty list rather than null. SelectLanguage then
 * picks one string from the language-tagged results.
 */
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata.EntityHelpers;

/// <summary>Generic read accessors for <see cref="EntityResponse"/>.</summary>
public static class EntityResponseReadExtensions
{
    /// <summary>Reads every URL stored for the specified property URI.</summary>
    public static List<string>? GetUrls(this EntityResponse e, MetadataContext context, string uri)
    {
        // Matching against equivalent URIs lets a value stored under any alias of the requested
        // property be found, not only an exact match.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        // Only the first PropertyUrlCollection that matches is used; any later matching
        // collections are ignored.
        var p = e.Properties.Select(x => x.Value).OfType<PropertyUrlCollection>().FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        // Null means no matching collection exists. The list is returned as stored, so blank
        // entries are not filtered here.
        return p?.Values;
    }

    /// <summary>
    /// Reads all URLs stored for the specified property URI, including the value returned by
    /// <see cref="GetUrl"/> when present.
    /// </summary>
    public static List<string> GetAllUrls(this EntityResponse e, MetadataContext context, string uri)
    {
        // The single value goes first, then the collection items, so the order is stable. There is
        // no de-duplication: a string returned by both reads appears twice.
        var allUrls = new List<string>();

        string? first = e.GetUrl(context, uri);
        if (!string.IsNullOrWhiteSpace(first))
        {
            allUrls.Add(first);
        }

        var collection = e.GetUrls(context, uri);
        if (collection is not null)
        {
            // Blank items in the collection are skipped, so the result never holds empty or
            // whitespace-only URLs.
            allUrls.AddRange(collection.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        return allUrls;
    }

    /// <summary>
    /// Reads all non-empty strings stored for the specified property URI, including the value
    /// returned by <see cref="GetString"/> when present.
    /// </summary>
    public static List<string> GetAllStrings(this EntityResponse e, MetadataContext context, string uri)
    {
        var allStrings = new List<string>();

        // This follows the same merge order as GetAllUrls: the single value first, then the
        // non-blank collection entries.
        string? first = e.GetString(context, uri);
        if (!string.IsNullOrWhiteSpace(first))
        {
            allStrings.Add(first);
        }

        var collection = e.GetStrings(context, uri);
        if (collection is not null)
        {
            allStrings.AddRange(collection.Where(value => !string.IsNullOrWhiteSpace(value)));
        }

        return allStrings;

    }

    /// <summary>Reads all language-tagged alternatives stored for the specified property URI.</summary>
    public static Dictionary<string, string> GetAllLangStrings(this EntityResponse e, MetadataContext context, string uri)
    {
        // Language-tagged alternatives take precedence. The single PropertyLangString fallback is
        // used only when this returns null or an empty set.
        var langValues = e.GetLangStrings(context, uri);
        if (langValues is not null && langValues.Count > 0)
        {
            // Entries whose text is blank are dropped, so a language key is present only when it
            // has usable text.
            return langValues
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Value))
                .ToDictionary(pair => pair.Key, pair => pair.Value);
        }

        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var value = e.Properties
            .Select(x => x.Value)
            .OfType<PropertyLangString>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        // The property pattern also rejects a null match, so this one check covers both "no
        // property found" and "property has no text".
        if (value is { Value: not null } && !string.IsNullOrWhiteSpace(value.Value))
        {
            var result = new Dictionary<string, string>();
            // An untagged value is keyed as "und", so callers still get a one-entry dictionary,
            // for example { "und": "Harbour" }.
            string language = value.Language ?? "und";
            result[language] = value.Value;
            return result;
        }

        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Reads the single ISO 8601 date/time value stored for the specified property URI, if present.
    /// </summary>
    public static Iso8601TemporalExpression? GetIso8601(this EntityResponse e, MetadataContext context, string uri)
    {
        // Only a PropertyIso8601 is considered here. A date stored as a collection or as a
        // PropertyDateTimeOffset returns null from this method; GetAllIso8601 reads those.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var value = e.Properties
            .Select(x => x.Value)
            .OfType<PropertyIso8601>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        return value?.Value;
    }

    /// <summary>
    /// Reads all ISO 8601 date/time values stored for the specified property URI.
    /// </summary>
    public static List<Iso8601TemporalExpression> GetAllIso8601(this EntityResponse e, MetadataContext context, string uri)
    {
        // Unlike the single readers, this scans every property, so values from several matching
        // properties are combined in the order of e.Properties.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var result = new List<Iso8601TemporalExpression>();

        foreach (var value in e.Properties.Select(x => x.Value))
        {
            if (!equivalentUris.Contains(value.Uri))
            {
                continue;
            }

            // Each matching property contributes through at most one branch, according to its
            // runtime type. Matching properties of other types add nothing.
            if (value is PropertyIso8601 single && single.Value is not null)
            {
                result.Add(single.Value);
            }
            else if (value is PropertyIso8601Collection collection && collection.Values is not null)
            {
                result.AddRange(collection.Values.Where(value => value is not null));
            }
            else if (value is PropertyDateTimeOffset dto && dto.Value.HasValue)
            {
                // Offsets are normalized to UTC, so 10:00 at +02:00 becomes an expression for
                // 08:00 UTC and the original offset is lost.
                result.Add(new Iso8601TemporalExpression(dto.Value.Value.UtcDateTime));
            }
        }

        return result;
    }

    /// <summary>Reads all GeoJSON features stored for the specified property URI.</summary>
    public static List<GeoJSON.Text.Feature.Feature> GetAllGeo(this EntityResponse e, MetadataContext context, string uri)
    {
        // This uses the same scan-and-merge pattern as GetAllIso8601. Only PropertyGeo and
        // PropertyGeoCollection contribute, and null features are dropped.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var result = new List<GeoJSON.Text.Feature.Feature>();

        foreach (var value in e.Properties.Select(x => x.Value))
        {
            if (!equivalentUris.Contains(value.Uri))
            {
                continue;
            }

            if (value is PropertyGeo single && single.Value is not null)
            {
                result.Add(single.Value);
            }
            else if (value is PropertyGeoCollection collection && collection.Values is not null)
            {
                result.AddRange(collection.Values.Where(value => value is not null));
            }
        }

        return result;
    }

    /// <summary>Reads all entity references stored for the specified property URI.</summary>
    public static List<Guid> GetAllEntityReferences(this EntityResponse e, MetadataContext context, string uri)
    {
        // References from single and collection properties are flattened into one list of Guids.
        // Duplicates are kept.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var result = new List<Guid>();

        foreach (var value in e.Properties.Select(x => x.Value))
        {
            if (!equivalentUris.Contains(value.Uri))
            {
                continue;
            }

            if (value is PropertyEntityReference single && single.Value.HasValue)
            {
                result.Add(single.Value.Value);
            }
            else if (value is PropertyEntityReferenceCollection collection && collection.Values is not null)
            {
                // Collection items without a Guid are filtered out before unwrapping. Because of
                // that filter, the null-forgiving access cannot meet a missing value.
                result.AddRange(collection.Values.Where(value => value.Value.HasValue).Select(value => value.Value!.Value));
            }
        }

        return result;
    }

    /// <summary>Reads the single concept stored for the specified property URI, if present.</summary>
    public static ConceptValue? GetConcept(this EntityResponse e, MetadataContext context, string uri)
    {
        // Only the first matching PropertyConcept is read. A concept that exists only in a
        // PropertyConceptCollection is found through GetConcepts instead.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var value = e.Properties
            .Select(x => x.Value)
            .OfType<PropertyConcept>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        return value?.Value;
    }

    /// <summary>Reads all concepts stored for the specified property URI.</summary>
    public static List<ConceptValue>? GetConcepts(this EntityResponse e, MetadataContext context, string uri)
    {
        // This returns the stored list itself or null; unlike GetAllConcepts, it does not filter
        // out empty concepts.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var p = e.Properties.Select(x => x.Value).OfType<PropertyConceptCollection>().FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        return p?.Values;
    }

    /// <summary>
    /// Reads all concepts stored for the specified property URI, including the concept returned by
    /// <see cref="GetConcept"/> when present.
    /// </summary>
    public static List<ConceptValue> GetAllConcepts(this EntityResponse e, MetadataContext context, string uri)
    {
        var allConcepts = new List<ConceptValue>();

        var first = e.GetConcept(context, uri);
        // A concept that reports IsEmpty is treated like an absent one and is not added.
        if (first is not null && !first.IsEmpty)
        {
            allConcepts.Add(first);
        }

        var collection = e.GetConcepts(context, uri);
        if (collection is not null)
        {
            allConcepts.AddRange(collection.Where(value => !value.IsEmpty));
        }

        return allConcepts;
    }

    /// <summary>Selects a value from language-tagged alternatives, preferring the requested language.</summary>
    public static string? SelectLanguage(this IReadOnlyDictionary<string, string>? values, string language)
    {
        // Null and empty inputs both give null, so callers need to handle only one "nothing found"
        // case.
        if (values is null || values.Count == 0)
        {
            return null;
        }

        // The lookup uses the dictionary's own key comparison, so whether "EN" matches "en"
        // depends on how the dictionary was built.
        if (values.TryGetValue(language, out string? selected) && !string.IsNullOrWhiteSpace(selected))
        {
            return selected;
        }

        // The fallback takes the first non-blank value in enumeration order. For example, { "en":
        // "Map", "de": " " } asked for "de" returns "Map". If every value is blank, the result is
        // null.
        return values.Values.FirstOrDefault(value => !string.IsNullOrWhiteSpace(value));
    }
}
