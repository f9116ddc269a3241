using System.Collections.Concurrent;

namespace Renbetra.Data.Metadata;

/// <summary>
/// Represents a property or data element in a DCTap metadata profile.
/// A DCTap profile defines the structure and constraints for metadata properties,
/// including multilingual labels, value constraints, cardinality rules, and node types.
/// </summary>
/// <remarks>
/// For more information, see: https://dcmi.github.io/dctap-python/en/dev/appendices/vocabulary.html
/// </remarks>
public class DcTapProperty
{
    /// <summary>
    /// For a picklist constraint such as "a|b c", PicklistValues splits on the pipe only and gives
    /// "a" and "b c". Without a pipe, "a b" splits on whitespace into "a" and "b". Constraint type
    /// names are matched ignoring case.
    /// </summary>
    public const string PicklistConstraintType = "picklist";
    /// <summary>
    /// The conceptScheme constraint is split on pipes only, and each part is normalized the same
    /// way as a PropertyId, so the results compare directly with loaded IDs.
    /// </summary>
    public const string ConceptSchemeConstraintType = "conceptScheme";
    /// <summary>
    /// IsConcept matches this value shape ignoring case, so "SKOS:concept" also counts.
    /// </summary>
    public const string ConceptValueShape = "skos:Concept";
    /// <summary>
    /// AllowsLiteral splits ValueNodeType on spaces, commas, semicolons and pipes and looks for
    /// this token ignoring case. For example, "iri, Literal" allows literals and "iri" does not. A
    /// blank ValueNodeType always allows them.
    /// </summary>
    private const string LiteralNodeType = "literal";

    /// <summary>
    /// The URI or identifier for the property itself.
    /// Uniquely identifies this property within the profile.
    /// </summary>
    /// <example>
    /// Common examples include:
    /// https://purl.org/dc/elements/1.1/title
    /// http://www.w3.org/2004/02/skos/core#altLabel
    /// </example>
    public string? PropertyId { get; set; }

    /// <summary>
    /// Indicates whether this property is required (true) or optional (false).
    /// Mandatory properties must be present in metadata records conforming to this profile.
    /// Non-mandatory (optional) properties May be present but are not required.
    /// </summary>
    public bool Mandatory { get; set; }

    /// <summary>
    /// Indicates whether this property is Recommended and is omitted by applications at their peril.
    /// When a property is neither mandatory nor recommended, then the property is optional
    /// and may or may not be in the metadata.
    /// </summary>
    public bool Recommended { get; set; }

    /// <summary>
    /// Indicates whether multiple values are allowed for this property.
    /// If true, the property can include additional values (1..n).
    /// If false, only a single value is permitted.
    /// </summary>
    public bool Repeatable { get; set; }

    /// <summary>
    /// Specifies the kind of node expected for the value of this property (e.g., literal).
    /// Several node types may be listed, separated by spaces, commas, semicolons or pipes.
    /// </summary>
    public string? ValueNodeType { get; set; }

    /// <summary>
    /// Specifies the expected data type of the value for this property.
    /// May be inherited from the shape that owns the property (e.g., dc:date).
    /// </summary>
    public string? ValueDataType { get; set; }

    /// <summary>
    /// Specifies a reference to the type that a value must instantiate.
    /// </summary>
    public string? ValueShape { get; set; }

    /// <summary>
    /// Defines a constraint that must be satisfied by the property’s value (e.g., regex pattern, min value).
    /// </summary>
    public string? ValueConstraint { get; set; }

    /// <summary>
    /// Indicates that constraint is to be interpreted as regular expression such as
    /// those provided by the POSIX extensions to be used in isValue tests,
    /// or "picklist" to indicate that the constraint is an enumerated list,
    /// or "conceptScheme" to indicate that the constraint contains one or more URIs which identify AbstractConceptScheme or ConceptScheme Item Classes,
    /// or "conceptValue" to indicate that the constraint contains URIs which identify
    ///          ConceptValue Item Classes (e.g., a NominalDataDomain or SentinelDataDomain).
    /// </summary>
    public string? ValueConstraintType { get; set; }

    /// <summary>
    /// Creates an exact duplicate copy of this DCTap property.
    /// </summary>
    /// <returns>A new instance of DcTapProperty with the same values as the current instance.</returns>
    public DcTapProperty Clone()
    {
        // The four label dictionaries are copied into new instances, so adding or removing a
        // locale on the clone leaves the original unchanged. Their string values are immutable, so
        // sharing them is harmless.
        return new DcTapProperty
        {
            PropertyId = PropertyId,
            PropertyLabel = new Dictionary<string, string>(PropertyLabel),
            Description = new Dictionary<string, string>(Description),
            Topic = new Dictionary<string, string>(Topic),
            Mandatory = Mandatory,
            Recommended = Recommended,
            Repeatable = Repeatable,
            ValueNodeType = ValueNodeType,
            ValueDataType = ValueDataType,
            ValueShape = ValueShape,
            ValueConstraint = ValueConstraint,
            ValueConstraintType = ValueConstraintType,
            Note = new Dictionary<string, string>(Note)
        };
    }

    /// <summary>
    /// Gets a value indicating whether this property's DCTap value shape declares a
    /// concept-valued relationship.
    /// </summary>
    public bool IsConcept => string.Equals(ValueShape, ConceptValueShape, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Gets a value indicating whether this property permits literal values.
    /// Properties without a valueNodeType declaration remain permissive to preserve legacy behavior.
    /// </summary>
    public bool AllowsLiteral =>
        string.IsNullOrWhiteSpace(ValueNodeType) ||
        ValueNodeType.Split([' ', ',', ';', '|'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Any(nodeType => string.Equals(nodeType, LiteralNodeType, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Gets the normalized URIs of the ConceptSchemes named by a conceptScheme constraint.
    /// </summary>
    public IReadOnlyList<string> ConceptSchemeUris =>
        string.Equals(ValueConstraintType, ConceptSchemeConstraintType, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ValueConstraint) ?
        ValueConstraint.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Select(Namespaces.NormalizeUrl).ToList() :
        Array.Empty<string>();

    /// <summary>
    /// Gets a value indicating whether the current property defines a picklist constraint.
    /// </summary>
    /// <remarks>
    /// A picklist constraint requires that the constraint type be
    /// <see cref="PicklistConstraintType"/> and that the constraint value is not null, empty, or white space.
    /// </remarks>
    public bool IsPicklist => string.Equals(ValueConstraintType, PicklistConstraintType, StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ValueConstraint);

    /// <summary>
    /// Gets the list of picklist values defined by the value constraint of this property.
    /// </summary>
    /// <remarks>
    /// If the property is not a picklist constraint or the constraint value is <see langword="null"/>,
    /// an empty collection is returned.
    /// <para>
    /// The constraint is split into individual values by whitespace, or, if the constraint contains one or
    /// more pipe characters, by pipe character.
    /// </para>
    /// <para>
    /// Each extracted value is trimmed of leading and trailing whitespace.
    /// </para>
    /// </remarks>
    public IReadOnlyList<string> PicklistValues =>
        IsPicklist && ValueConstraint is not null ?
        ValueConstraint.Split(ValueConstraint.Contains('|') ? ['|'] : [' ', '\t', '\n', '\r'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList() :
        Array.Empty<string>();

    /// <summary>
    /// Localized property labels keyed by locale.
    /// Used to display human-readable names for this property in different languages.
    /// </summary>
    public Dictionary<string, string> PropertyLabel { get; set; } = new();

    /// <summary>
    /// Localized descriptions keyed by locale.
    /// Explains the purpose and usage of this property in details for different languages.
    /// </summary>
    public Dictionary<string, string> Description { get; set; } = new();

    /// <summary>
    /// Localized topics keyed by locale.
    /// </summary>
    public Dictionary<string, string> Topic { get; set; } = new();

    /// <summary>
    /// Localized notes keyed by locale.
    /// Optional guidance or additional explanation for implementers.
    /// </summary>
    public Dictionary<string, string> Note { get; set; } = new();
}
