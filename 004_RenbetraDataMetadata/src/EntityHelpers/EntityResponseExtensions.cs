/*
 * Reads typed values out of a catalog entity's property collection by property URI. Each lookup
 * normalizes the URI and asks the MetadataContext for the set of equivalent property URIs. It then
 * scans the entity's property values for the first one that is of the expected property class and
 * whose own Uri is in that set. The named getters wrap these lookups with fixed URIs and defaults.
 * The enum getters try a typed property first and then fall back to parsing a string property.
 * GetDisplayLabel chooses a human-readable label from the entity's shape URI, falling back to the
 * label, then the title, then a fixed shape name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata.EntityHelpers;

public static class EntityResponseExtensions
{
    /// <summary>
    /// Shape checks compare ShapeUri with exact, case-sensitive ordinal string equality and no
    /// normalization, so a variant spelling of the same shape URI (different scheme, case or
    /// trailing characters) is not recognized.
    /// </summary>
    public static bool IsPerson(this EntityResponse e) => e.ShapeUri == "https://datadocumentation.org/ns/datadoc#Person";
    public static bool IsOrganization(this EntityResponse e) => e.ShapeUri == "https://datadocumentation.org/ns/datadoc#Organization";
    public static bool IsDataColumn(this EntityResponse e) => e.ShapeUri == "https://datadocumentation.org/ns/datadoc#DataColumn";
    public static bool IsDistribution(this EntityResponse e) => e.ShapeUri == "http://www.w3.org/ns/dcat#Distribution";

    /// <summary>
    /// A match needs both the right property class and a Uri in the equivalent set. A string stored
    /// under the right URI but as another class, such as PropertyUrl, is skipped. The collection's
    /// keys are ignored and only each value's own Uri is compared. When several values match, the
    /// first one enumerated wins; when none match, the result is null.
    /// </summary>
    public static string? GetString(this EntityResponse e, MetadataContext context, string uri)
    {
        // The URI is normalized before the equivalence lookup, so callers can pass the full form
        // used throughout this class, and the resulting set is then compared with the stored
        // property Uris.
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyString>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    public static List<string>? GetStrings(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyStringCollection>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Values;
    }

    public static Dictionary<string, string>? GetLangStrings(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyLangStringCollection>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Values;
    }

    /// <summary>
    /// For value types, the ?. on a missing property yields null rather than false or zero, so
    /// callers can tell an absent value from a stored default.
    /// </summary>
    public static bool? GetBool(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyBool>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    public static long? GetInt64(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyInt64>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    public static int? GetInt32(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyInt32>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    public static DateTimeOffset? GetDateTimeOffset(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyDateTimeOffset>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    public static Guid? GetGuid(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyGuid>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    /// <summary>
    /// Only the single-reference property class matches here; a property stored as a reference
    /// collection is found only by GetEntityReferences.
    /// </summary>
    public static Guid? GetEntityReference(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyEntityReference>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    public static DataType? GetDataTypeProperty(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyDataType>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    /// <summary>
    /// Only the first element of a summary statistics collection is returned. The result is null
    /// when no matching property exists or its Values is null, and FirstOrDefault's default when
    /// the collection is empty.
    /// </summary>
    public static SummaryStatistics? GetSummaryStatisticsProperty(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        var collection = e.Properties
            .Select(p => p.Value)
            .OfType<PropertySummaryStatisticsCollection>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        return collection?.Values?.FirstOrDefault();
    }

    public static List<EntityRef>? GetEntityReferences(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyEntityReferenceCollection>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Values;
    }

    /// <summary>
    /// Only PropertyUrl values match, so a URL stored as a plain string property returns null here
    /// even under the same URI.
    /// </summary>
    public static string? GetUrl(this EntityResponse e, MetadataContext context, string uri)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl(uri));
        return e.Properties
            .Select(p => p.Value)
            .OfType<PropertyUrl>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri))?.Value;
    }

    public static Dictionary<string, string>? GetLabel(this EntityResponse e, MetadataContext context)
    {
        return e.GetLangStrings(context, "https://datadocumentation.org/ns/datadoc#label");
    }

    public static Dictionary<string, string>? GetTitle(this EntityResponse e, MetadataContext context)
    {
        return e.GetLangStrings(context, "http://purl.org/dc/terms/title");
    }

    /// <summary>
    /// The first value in the dictionary's enumeration order is taken, not a chosen language. The
    /// fallback applies when the label property is missing, has no entries, or its first value is
    /// null.
    /// </summary>
    public static string GetFirstLabel(this EntityResponse e, MetadataContext context, string fallback = "")
    {
        return e.GetLabel(context)?.Values.FirstOrDefault() ?? fallback;
    }

    public static Dictionary<string, string>? GetDescription(this EntityResponse e, MetadataContext context)
    {
        return e.GetLangStrings(context, "https://datadocumentation.org/ns/datadoc#description");
    }

    /// <summary>
    /// Missing names become an empty string, so a caller cannot distinguish an absent name from a
    /// stored empty one.
    /// </summary>
    public static string GetName(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://datadocumentation.org/ns/datadoc#name") ?? string.Empty;
    }

    public static string? GetOriginalName(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://datadocumentation.org/ns/datadoc#originalName");
    }

    /// <summary>
    /// A missing index yields -1, which is indistinguishable from a stored -1; the same holds for
    /// GetOriginalIndex.
    /// </summary>
    public static int GetIndex(this EntityResponse e, MetadataContext context)
    {
        return e.GetInt32(context, "https://datadocumentation.org/ns/datadoc#index") ?? -1;
    }

    public static int GetOriginalIndex(this EntityResponse e, MetadataContext context)
    {
        return e.GetInt32(context, "https://datadocumentation.org/ns/datadoc#originalIndex") ?? -1;
    }

    /// <summary>
    /// A missing data type yields DataType's default value rather than null, so absence looks the
    /// same as a stored default.
    /// </summary>
    public static DataType GetDataType(this EntityResponse e, MetadataContext context)
    {
        return e.GetDataTypeProperty(context, "https://datadocumentation.org/ns/datadoc#dataType") ?? default;
    }

    /// <summary>
    /// A missing flag reads as false, both here and in GetIsFlaggedMissingValues.
    /// </summary>
    public static bool GetNullable(this EntityResponse e, MetadataContext context)
    {
        return e.GetBool(context, "https://datadocumentation.org/ns/datadoc#nullable") ?? false;
    }

    public static bool GetIsFlaggedMissingValues(this EntityResponse e, MetadataContext context)
    {
        return e.GetBool(context, "https://datadocumentation.org/ns/datadoc#isFlaggedMissingValues") ?? false;
    }

    public static Guid? GetValueLabelsIdentifier(this EntityResponse e, MetadataContext context)
    {
        return e.GetEntityReference(context, "https://datadocumentation.org/ns/datadoc#valueLabelsIdentifier");
    }

    public static SummaryStatistics? GetSummaryStatistics(this EntityResponse e, MetadataContext context)
    {
        return e.GetSummaryStatisticsProperty(context, "https://datadocumentation.org/ns/datadoc#summaryStatistics");
    }

    /// <summary>
    /// The lookup runs in two stages: a typed PropertyLevelOfMeasurement under an equivalent URI
    /// wins, and otherwise a string property under the same URI is parsed. Parsing ignores case,
    /// and Enum.TryParse also accepts numeric text, so a stored digit string converts to that
    /// underlying value even if no member defines it. Text that does not parse gives null.
    /// </summary>
    public static LevelOfMeasurement? GetLevelOfMeasurement(this EntityResponse e, MetadataContext context)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl("https://datadocumentation.org/ns/datadoc#levelOfMeasurement"));
        var prop = e.Properties
            .Select(p => p.Value)
            .OfType<PropertyLevelOfMeasurement>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        if (prop is not null)
        {
            return prop.Value;
        }
        // GetString resolves the equivalent URIs again on its own; only the property class differs
        // from the first stage.
        var text = e.GetString(context, "https://datadocumentation.org/ns/datadoc#levelOfMeasurement");
        if (text is not null && Enum.TryParse<LevelOfMeasurement>(text, true, out var parsed))
        {
            return parsed;
        }
        return null;
    }

    /// <summary>
    /// This follows the same typed-then-string order as GetLevelOfMeasurement, applied to the
    /// variable role URI.
    /// </summary>
    public static VariableRole? GetVariableRole(this EntityResponse e, MetadataContext context)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl("https://datadocumentation.org/ns/datadoc#variableRole"));
        var prop = e.Properties
            .Select(p => p.Value)
            .OfType<PropertyVariableRole>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        if (prop is not null)
        {
            return prop.Value;
        }
        var text = e.GetString(context, "https://datadocumentation.org/ns/datadoc#variableRole");
        if (text is not null && Enum.TryParse<VariableRole>(text, true, out var parsed))
        {
            return parsed;
        }
        return null;
    }

    /// <summary>
    /// This follows the same typed-then-string order, applied to the geographic role URI.
    /// </summary>
    public static GeographicRole? GetGeographicRole(this EntityResponse e, MetadataContext context)
    {
        var equivalentUris = context.GetEquivalentProperties(Namespaces.NormalizeUrl("https://datadocumentation.org/ns/datadoc#geographicRole"));
        var prop = e.Properties
            .Select(p => p.Value)
            .OfType<PropertyGeographicRole>()
            .FirstOrDefault(p => equivalentUris.Contains(p.Uri));
        if (prop is not null)
        {
            return prop.Value;
        }
        var text = e.GetString(context, "https://datadocumentation.org/ns/datadoc#geographicRole");
        if (text is not null && Enum.TryParse<GeographicRole>(text, true, out var parsed))
        {
            return parsed;
        }
        return null;
    }

    /// <summary>
    /// Logical type has no typed property class here. It is read only as a string and parsed
    /// case-insensitively, and unparsable or missing text gives null.
    /// </summary>
    public static LogicalType? GetLogicalType(this EntityResponse e, MetadataContext context)
    {
        var text = e.GetString(context, "https://datadocumentation.org/ns/datadoc#logicalType");
        return text is not null && Enum.TryParse<LogicalType>(text, true, out var parsed) ? parsed : default(LogicalType?);
    }

    /// <summary>
    /// Import source is likewise read only from a string property, with null for missing or
    /// unparsable text.
    /// </summary>
    public static ImportSource? GetImportSource(this EntityResponse e, MetadataContext context)
    {
        var text = e.GetString(context, "https://datadocumentation.org/ns/datadoc#importSource");
        return text is not null && Enum.TryParse<ImportSource>(text, true, out var parsed) ? parsed : default(ImportSource?);
    }

    public static List<string>? GetMissingValuesColumnNames(this EntityResponse e, MetadataContext context)
    {
        return e.GetStrings(context, "https://datadocumentation.org/ns/datadoc#missingValuesColumnNames");
    }

    /// <summary>
    /// A missing record count reads as 0, which cannot be told apart from an empty record set.
    /// </summary>
    public static long GetRecordCount(this EntityResponse e, MetadataContext context)
    {
        return e.GetInt64(context, "https://datadocumentation.org/ns/datadoc#recordCount") ?? 0;
    }

    public static List<string>? GetLanguages(this EntityResponse e, MetadataContext context)
    {
        return e.GetStrings(context, "https://datadocumentation.org/ns/datadoc#languages");
    }

    public static Guid? GetFileId(this EntityResponse e, MetadataContext context)
    {
        return e.GetGuid(context, "https://datadocumentation.org/ns/datadoc#fileId");
    }

    public static DateTimeOffset? GetTimestamp(this EntityResponse e, MetadataContext context)
    {
        return e.GetDateTimeOffset(context, "https://datadocumentation.org/ns/datadoc#timestamp");
    }

    public static string? GetFileName(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://datadocumentation.org/ns/datadoc#fileName");
    }

    public static string? GetContentType(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://datadocumentation.org/ns/datadoc#contentType");
    }

    /// <summary>
    /// The same schema.org name URI is used by GetOrgName, but here it matches only PropertyString.
    /// A name stored as language strings is therefore invisible to this getter, and the reverse
    /// holds for organizations.
    /// </summary>
    public static string? GetPersonName(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://schema.org/name");
    }

    public static string? GetGivenName(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://schema.org/givenName");
    }

    public static string? GetFamilyName(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://schema.org/familyName");
    }

    public static string? GetEmail(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://schema.org/email");
    }

    public static string? GetOrcid(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://datadocumentation.org/ns/datadoc#orcid");
    }

    public static string? GetHonorificPrefix(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://schema.org/honorificPrefix");
    }

    public static string? GetHonorificSuffix(this EntityResponse e, MetadataContext context)
    {
        return e.GetString(context, "https://schema.org/honorificSuffix");
    }

    /// <summary>
    /// An organization's name is read as a language-keyed dictionary, unlike a person's single
    /// string.
    /// </summary>
    public static Dictionary<string, string>? GetOrgName(this EntityResponse e, MetadataContext context)
    {
        return e.GetLangStrings(context, "https://schema.org/name");
    }

    public static string? GetOrgUrl(this EntityResponse e, MetadataContext context)
    {
        return e.GetUrl(context, "https://schema.org/url");
    }

    /// <summary>
    /// The ROR identifier is read as a URL property, so it must be stored as PropertyUrl to be
    /// found.
    /// </summary>
    public static string? GetRorId(this EntityResponse e, MetadataContext context)
    {
        return e.GetUrl(context, "https://datadocumentation.org/ns/datadoc#rorId");
    }

    public static string? GetLogo(this EntityResponse e, MetadataContext context)
    {
        return e.GetUrl(context, "https://schema.org/logo");
    }

    /// <summary>
    /// Shape-specific branches return their result even when it is empty, so a column, person,
    /// organization or distribution never falls through to the generic label, title or shape-name
    /// steps.
    /// </summary>
    public static string GetDisplayLabel(this EntityResponse entity, MetadataContext context)
    {
        if (entity.IsDataColumn()) return entity.GetName(context);
        // A person's name is used as is when present, including an empty string, because ?? only
        // replaces null. Otherwise the given and family names are joined with a space; null parts
        // concatenate as empty strings, and Trim removes the leftover space. For example, a given
        // name with no family name yields just the given name, and both missing yields an empty
        // string.
        if (entity.IsPerson()) return entity.GetPersonName(context) ?? (entity.GetGivenName(context) + " " + entity.GetFamilyName(context)).Trim();
        // The first organization name in enumeration order is used, or an empty string when the
        // property is missing or has no entries.
        if (entity.IsOrganization()) return entity.GetOrgName(context)?.Values.FirstOrDefault() ?? string.Empty;
        if (entity.IsDistribution()) return entity.GetFileName(context) ?? string.Empty;
        // For other shapes, a non-empty first label wins, then a non-empty first title. Empty
        // strings from either are skipped rather than returned.
        var label = entity.GetFirstLabel(context);
        if (!string.IsNullOrEmpty(label)) return label;
        var title = entity.GetTitle(context)?.Values.FirstOrDefault();
        if (!string.IsNullOrEmpty(title)) return title!;
        // The last resort is a fixed English name chosen by shape URI, with "Unknown Entity" for
        // any shape not listed.
        return entity.ShapeUri switch
        {
            "http://www.w3.org/ns/dcat#Dataset" => "Dataset",
            "http://www.w3.org/ns/dcat#DatasetSeries" => "Dataset Series",
            "https://datadocumentation.org/ns/datadoc#DataFrame" => "Data Frame",
            _ => "Unknown Entity"
        };
    }
}
