/*
 * Maps DCTAP value columns to a short list of user-facing value types and back. Classify reads a
 * property's node type, datatype, shape and constraint columns and picks one curated type, or
 * Other when it cannot. Apply writes the column set for a chosen type, and the setters below
 * refine one part afterwards: the vocabularies, the pick list, the link target or the IRI/literal
 * flag. Values are kept in the columns as trimmed strings, with several entries joined by a
 * vertical bar.
 */
using Renbetra.Data.Metadata.Vocabularies;

namespace Renbetra.Data.Metadata.ProfileEditing;

/// <summary>Curated value type choices for profile properties.</summary>
public static class ProfileValueTypes
{
    public const string LiteralNodeType = "literal";
    public const string IriNodeType = "IRI";
    /// <summary>
    /// The space-separated pair is how the node type column says a value may be either an IRI or a
    /// literal.
    /// </summary>
    public const string IriOrLiteralNodeType = "IRI literal";
    public const string AgentValueShape = "dc:Agent";

    /// <summary>
    /// This list sets the order in which choices are offered. Other is left out, so it can be
    /// reported but never picked.
    /// </summary>
    public static IReadOnlyList<ProfileValueType> Choices { get; } =
    [
        ProfileValueType.Text, ProfileValueType.MultilingualText, ProfileValueType.Number,
        ProfileValueType.YesOrNo, ProfileValueType.DateOrPeriod, ProfileValueType.WebAddress,
        ProfileValueType.PickList, ProfileValueType.VocabularyTerm,
        ProfileValueType.PersonOrOrganization, ProfileValueType.RecordLink, ProfileValueType.GeographicShape,
    ];

    /// <summary>
    /// Only these shapes may be the target of a record link. Both SetLinkTarget and
    /// TryParseLinkTarget check against this list.
    /// </summary>
    public static IReadOnlyList<ProfileShape> LinkTargets { get; } =
    [
        ProfileShape.Dataset, ProfileShape.DatasetSeries, ProfileShape.Distribution,
        ProfileShape.DataFrame, ProfileShape.DataColumn, ProfileShape.ValueLabels,
        ProfileShape.ValueLabel, ProfileShape.Figure, ProfileShape.Person, ProfileShape.Organization,
    ];

    /// <summary>
    /// Any value not listed, including Other, is labelled "Other".
    /// </summary>
    public static string Label(ProfileValueType valueType) => valueType switch
    {
        ProfileValueType.Text => "Text",
        ProfileValueType.MultilingualText => "Multilingual text",
        ProfileValueType.Number => "Number",
        ProfileValueType.YesOrNo => "Yes or no",
        ProfileValueType.DateOrPeriod => "Date or period",
        ProfileValueType.WebAddress => "Web address",
        ProfileValueType.PickList => "Pick list",
        ProfileValueType.VocabularyTerm => "Vocabulary term",
        ProfileValueType.PersonOrOrganization => "Person or organization",
        ProfileValueType.RecordLink => "Link to another record",
        ProfileValueType.GeographicShape => "Geographic shape",
        _ => "Other",
    };

    /// <summary>
    /// Classifies only expectations we can say confidently. Blank metadata is treated as text,
    /// while types outside the curated list report as Other.
    /// </summary>
    public static ProfileValueType Classify(DcTapProperty property)
    {
        ArgumentNullException.ThrowIfNull(property);
        // The constraint kind is trimmed, and blank counts as null. A picklist constraint wins
        // even over a concept property.
        var constraintKind = Blank(property.ValueConstraintType);
        if (Same(constraintKind, "picklist"))
        {
            return ProfileValueType.PickList;
        }
        if (property.IsConcept)
        {
            return constraintKind is null || Same(constraintKind, "conceptScheme")
                ? ProfileValueType.VocabularyTerm
                : ProfileValueType.Other;
        }
        // Any constraint kind that is not handled above, and blank-node values, give up as Other,
        // before the datatype is even looked at.
        if (constraintKind is not null || Same(Blank(property.ValueNodeType), "bnode"))
        {
            return ProfileValueType.Other;
        }
        // The datatype is preferred, with the shape used as the fallback. For example, a blank
        // datatype with the shape "dc:agent" gives PersonOrOrganization, because the comparison
        // ignores case.
        var dataType = Blank(property.ValueDataType) ?? Blank(property.ValueShape);
        if (dataType is null)
        {
            return ProfileValueType.Text;
        }
        if (Same(dataType, AgentValueShape))
        {
            return ProfileValueType.PersonOrOrganization;
        }
        // The shape is parsed only when there is no datatype. A shape of "dataset" parses without
        // regard to case and is in LinkTargets, so the result is RecordLink. The Person and
        // Organization shapes are link targets too.
        if (Blank(property.ValueDataType) is null && TryParseLinkTarget(property.ValueShape, out _))
        {
            return ProfileValueType.RecordLink;
        }
        // These patterns compare case-sensitively on the trimmed value. " xsd:int " gives Number,
        // but "XSD:INT" falls through to Other.
        return dataType switch
        {
            "xsd:string" => ProfileValueType.Text,
            "rdf:langString" => ProfileValueType.MultilingualText,
            "xsd:double" or "xsd:decimal" or "xsd:int" or "xsd:long" => ProfileValueType.Number,
            "xsd:boolean" => ProfileValueType.YesOrNo,
            "datadoc:ISO8601" => ProfileValueType.DateOrPeriod,
            "schema:URL" or "xsd:anyURI" => ProfileValueType.WebAddress,
            "geojson:geometry" => ProfileValueType.GeographicShape,
            _ => ProfileValueType.Other,
        };
    }

    public static void Apply(DcTapProperty property, ProfileValueType valueType)
    {
        ArgumentNullException.ThrowIfNull(property);
        // Every case rewrites all five columns through SetColumns, so an earlier constraint, shape
        // or datatype is cleared. Other leaves the property as it is, and an undefined enum value
        // throws.
        switch (valueType)
        {
            case ProfileValueType.Text:
                SetColumns(property, LiteralNodeType, "xsd:string", null, null, null);
                break;
            case ProfileValueType.MultilingualText:
                SetColumns(property, LiteralNodeType, "rdf:langString", null, null, null);
                break;
            case ProfileValueType.Number:
                SetColumns(property, LiteralNodeType, "xsd:double", null, null, null);
                break;
            case ProfileValueType.YesOrNo:
                SetColumns(property, LiteralNodeType, "xsd:boolean", null, null, null);
                break;
            case ProfileValueType.DateOrPeriod:
                SetColumns(property, LiteralNodeType, "datadoc:ISO8601", null, null, null);
                break;
            case ProfileValueType.WebAddress:
                SetColumns(property, LiteralNodeType, "schema:URL", null, null, null);
                break;
            // Sets the constraint kind but leaves the list empty, so SetPicklistValues is expected
            // to follow.
            case ProfileValueType.PickList:
                SetColumns(property, LiteralNodeType, "xsd:string", null, "picklist", null);
                break;
            case ProfileValueType.VocabularyTerm:
                SetColumns(property, IriNodeType, null, "skos:Concept", "conceptScheme", null);
                break;
            case ProfileValueType.PersonOrOrganization:
                SetColumns(property, IriNodeType, null, AgentValueShape, null, null);
                break;
            case ProfileValueType.RecordLink:
                // Starts with Dataset as the link target. SetLinkTarget can change it afterwards.
                SetColumns(property, IriNodeType, null, ProfileShape.Dataset.ToString(), null, null);
                break;
            case ProfileValueType.GeographicShape:
                SetColumns(property, LiteralNodeType, "geojson:geometry", null, null, null);
                break;
            case ProfileValueType.Other:
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(valueType), valueType, null);
        }
    }

    public static void SetVocabularies(DcTapProperty property, IEnumerable<string> schemeUris)
    {
        ArgumentNullException.ThrowIfNull(property);
        ArgumentNullException.ThrowIfNull(schemeUris);
        // Entries are trimmed, blanks are dropped, and duplicates are removed with an exact
        // comparison after trimming. For example, " a ", "a", "" and "b" become "a|b". With no
        // schemes the kind is still set, but the constraint becomes null.
        var schemes = schemeUris.Where(uri => !string.IsNullOrWhiteSpace(uri)).Select(uri => uri.Trim()).Distinct(StringComparer.Ordinal).ToList();
        property.ValueConstraintType = "conceptScheme";
        property.ValueConstraint = schemes.Count > 0 ? string.Join('|', schemes) : null;
    }

    /// <summary>
    /// Changes only the ValueNodeType IRI/literal flag. When on, the value may be
    /// an IRI or a literal; when off, it must be an IRI.
    /// </summary>
    public static void SetAcceptsTypedText(DcTapProperty property, bool acceptsTypedText)
    {
        ArgumentNullException.ThrowIfNull(property);
        property.ValueNodeType = acceptsTypedText ? IriOrLiteralNodeType : IriNodeType;
    }

    public static bool AcceptsTypedText(DcTapProperty property)
    {
        ArgumentNullException.ThrowIfNull(property);
        // A blank node type counts as not accepting text, whatever AllowsLiteral reports.
        return !string.IsNullOrWhiteSpace(property.ValueNodeType) && property.AllowsLiteral;
    }

    public static void SetPicklistValues(DcTapProperty property, IEnumerable<string> values)
    {
        ArgumentNullException.ThrowIfNull(property);
        ArgumentNullException.ThrowIfNull(values);
        // Values are trimmed and empty ones are dropped before validation, so only a vertical bar
        // can fail the check. Duplicates are kept. On a throw, the property has not been changed
        // yet.
        var picklistValues = values.Select(value => value.Trim()).Where(value => value.Length > 0).ToList();
        var invalidValue = picklistValues.FirstOrDefault(value => !IsValidPicklistValue(value));
        if (invalidValue is not null)
        {
            throw new ArgumentException($"The pick list value \"{invalidValue}\" contains a vertical bar.", nameof(values));
        }
        property.ValueConstraintType = "picklist";
        property.ValueConstraint = picklistValues.Count > 0 ? string.Join('|', picklistValues) : null;
    }

    /// <summary>
    /// The vertical bar is forbidden because it is the separator in the joined constraint string.
    /// "b|c" would split into two entries.
    /// </summary>
    public static bool IsValidPicklistValue(string value)
    {
        return !string.IsNullOrWhiteSpace(value) && !value.Contains('|');
    }

    public static void SetLinkTarget(DcTapProperty property, ProfileShape target)
    {
        ArgumentNullException.ThrowIfNull(property);
        // Shapes outside LinkTargets, such as None, are rejected. The enum name is written so that
        // TryParseLinkTarget can read it back. The node type is left unchanged.
        if (!LinkTargets.Contains(target))
        {
            throw new ArgumentOutOfRangeException(
                nameof(target),
                target,
                "The shape cannot be the target of a record link.");
        }
        property.ValueShape = target.ToString();
    }

    public static bool TryParseLinkTarget(
        string? valueShape,
        out ProfileShape target)
    {
        // On any failure the target stays None. Parsing ignores case and trims the input, but the
        // parsed shape must still be in LinkTargets.
        target = ProfileShape.None;
        if (string.IsNullOrWhiteSpace(valueShape) ||
            !Enum.TryParse(
                valueShape.Trim(),
                ignoreCase: true,
                out ProfileShape parsedTarget) ||
            !LinkTargets.Contains(parsedTarget))
        {
            return false;
        }
        target = parsedTarget;
        return true;
    }

    private static void SetColumns(
        DcTapProperty property,
        string nodeType,
        string? dataType,
        string? shape,
        string? constraintType,
        string? constraint)
    {
        property.ValueNodeType = nodeType;
        property.ValueDataType = dataType;
        property.ValueShape = shape;
        property.ValueConstraintType = constraintType;
        property.ValueConstraint = constraint;
    }

    /// <summary>
    /// Whitespace-only and null values both become null, and all other values come back trimmed.
    /// </summary>
    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value.Trim();

    /// <summary>
    /// The comparison is ordinal and ignores case. A null value is never equal to the expected
    /// text.
    /// </summary>
    private static bool Same(string? value, string expected) => string.Equals(value, expected, StringComparison.OrdinalIgnoreCase);
}
