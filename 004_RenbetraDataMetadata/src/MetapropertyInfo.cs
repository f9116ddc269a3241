/*
 * Describes one metaproperty across profiles as a URI plus per-profile details; only details
 * marked ActiveProfile feed the derived flags, picklist and concept settings.
 */
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata;

public class MetapropertyInfo
{
    internal MetapropertyInfo(string uri)
    {
        Uri = uri;
    }

    internal MetapropertyInfo(MetapropertyBase metaproperty)
    {
        Uri = metaproperty.Uri;
    }

    public string Uri { get; init; }

    public List<MetapropertyProfileInfo> ProfileDetails { get; init; } = new();

    public IEnumerable<MetapropertyProfileInfo> ActiveProfileDetails =>
        ProfileDetails.Where(detail => detail.ActiveProfile);

    /// <summary>
    /// Being mandatory in any active profile wins, and IsRecommended is then false even if another
    /// active profile recommends the property.
    /// </summary>
    public bool IsMandatory => ActiveProfileDetails.Any(detail => detail.Mandatory);

    public bool IsRecommended => !IsMandatory && ActiveProfileDetails.Any(detail => detail.Recommended);

    /// <summary>
    /// Takes the first active profile whose picklist is non-empty, without merging later profiles;
    /// if there is none, the result is an empty array.
    /// </summary>
    public IReadOnlyList<string> PicklistValues =>
        ActiveProfileDetails
            .Select(detail => detail.PicklistValues)
            .FirstOrDefault(values => values.Count > 0)
        ?? Array.Empty<string>();

    private MetapropertyProfileInfo? ConceptDeclaration =>
        ActiveProfileDetails.FirstOrDefault(detail => detail.IsConcept);

    public IReadOnlyList<string> ConceptSchemeUris =>
        ConceptDeclaration?.ConceptSchemeUris ?? Array.Empty<string>();

    /// <summary>
    /// With no active concept declaration, free text is allowed, which matches the per-profile
    /// default of true.
    /// </summary>
    public bool AllowsFreeText =>
        ConceptDeclaration?.AllowsFreeText ?? true;
}

public class MetapropertyProfileInfo
{
    public required string ProfileName { get; set; }
    public Dictionary<string, string> ProfileLabel { get; set; } = new();
    public required Dictionary<string, string> Label { get; set; }
    public required Dictionary<string, string> Description { get; set; }
    public required Dictionary<string, string> Topic { get; set; }
    /// <summary>
    /// Prefers the "en" label, then any other label, then the profile name; for example, labels
    /// {de: X} with no "en" entry give X.
    /// </summary>
    public string ProfileTitle => ProfileLabel.GetValueOrDefault("en")
        ?? ProfileLabel.Values.FirstOrDefault()
        ?? ProfileName;

    public string Uri { get; set; } = null!;
    public bool ActiveProfile { get; set; }
    public bool Mandatory { get; set; }
    public bool Recommended { get; set; }

    public bool IsConcept { get; set; }
    public IReadOnlyList<string> PicklistValues { get; set; } = Array.Empty<string>();
    public IReadOnlyList<string> ConceptSchemeUris { get; set; } = Array.Empty<string>();
    public bool AllowsFreeText { get; set; } = true;
}
