using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Small display helpers shared by the curation checks that show metadata names back to the user.
/// </summary>
internal static class CurationCheckDisplay
{
    /// <summary>
    /// The name of a value-label set, with a placeholder when it has none.
    /// </summary>
    public static string GetSetName(EntityResponse valueLabelSet, MetadataContext context)
    {
        // A name that is null, empty or only whitespace falls through to the placeholder, so the
        // user never sees a blank set name.
        var name = valueLabelSet.GetString(context, "https://datadocumentation.org/ns/datadoc#name");
        if (!string.IsNullOrWhiteSpace(name))
        {
            return name;
        }

        return "Unnamed set";
    }
}
