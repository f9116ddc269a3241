using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.Blazor.Helpers;

#pragma warning disable BL0005 // Entity value label sets are mutable until explicitly committed.

/// <summary>
/// The display name of a value label set. A value label set's own name is optional, because most
/// sets are system generated instances of a library code list and are anonymous. When a set is
/// anonymous the name is taken either from the owning variable or from the agency and identifier,
/// because a name is required when the set is committed.
/// </summary>
public static class ValueLabelSets {

    /// <summary>
    /// The display name of the value label set, resolving an absent or whitespace name first from
    /// the set itself and then from the owning variable, and finally from the identifier and
    /// the agency so that a set is never shown without a name.
    /// </summary>
    public static string DisplayName(EntityResponse set, MetadataContext context) {
        // The set's own name wins whenever it has visible text; a whitespace name counts as
        // absent.
        var name = set.GetName(context);
        if (!string.IsNullOrWhiteSpace(name)) {
            return name;
        }
        // The owner is the subject of the first value mapping relationship, so with several the
        // first listed one names the set.
        var owner = set.Relationships.FirstOrDefault(r => r.RelationType == "URN:DdiProperty:ValueMapping")?.SubjectEntity;
        if (owner is not null) {
            var ownerName = owner.GetName(context);
            if (!string.IsNullOrWhiteSpace(ownerName)) {
                return ownerName;
            }
        }
        // Without an agency the identifier stands alone, so no leading space is shown, for example
        // "A1 codes" only when both are set.
        return string.IsNullOrWhiteSpace(set.Agency) ? set.Identifier : $"{set.Agency} {set.Identifier}";
    }

    /// <summary>
    /// True if the set stores its labels as value text items that the inline editor can change.
    /// The records based shape has no value text items, so it is treated as read only.
    /// </summary>
    public static bool HasEditableItems(EntityResponse set) =>
        set.Properties.Any(p => p.PropertyName == "Values");
}
