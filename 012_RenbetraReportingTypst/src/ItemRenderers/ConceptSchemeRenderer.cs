/*
 * Writes a concept scheme: standard header blocks, then either a no-items note or a concept
 * hierarchy. The hierarchy is followed by nested entries for the concepts that carry extra
 * details. Finally, each concept group is written as a child item.
 */
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Ddi.Utility;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="ConceptScheme"/> as Typst markup.
/// </summary>
public class ConceptSchemeRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        ConceptScheme scheme = (ConceptScheme)item;
        writer.ItemHeader(scheme, DisplayLabelType.NameAndLabel);
        await writer.DescriptiveInformationAsync(scheme).ConfigureAwait(false);
        await writer.VersionableInformationAsync(scheme).ConfigureAwait(false);

        if (scheme.Concepts.Count == 0)
        {
            writer.BodyText(ReportingStrings.ThisSetHasNoItems);
        }
        else
        {
            // Every concept is populated before the hierarchy is built and before
            // ConceptHasDetails reads its description, custom fields and user IDs.
            foreach (Concept concept in scheme.Concepts)
                await writer.Context.EnsurePopulatedAsync(concept).ConfigureAwait(false);

            writer.SectionTitle(ReportingStrings.Concepts);
            writer.ConceptHierarchy(ConceptNode.GetHierarchy(scheme));
            foreach (Concept concept in scheme.Concepts)
            {
                if (ConceptHasDetails(concept, writer))
                    await writer.NestedItemAsync(concept).ConfigureAwait(false);
            }
        }

        foreach (ConceptGroup group in scheme.ConceptGroups)
            await writer.ChildItemAsync(group).ConfigureAwait(false);

        writer.FlushPending();
    }

    /// <summary>
    /// Decides whether a concept gets its own nested entry beyond the hierarchy. It is true for a
    /// non-blank best description, for a titled custom field with a value whose best title lacks
    /// ODBC, or for a user ID of any type other than the three listed. A concept whose only user ID
    /// has type ddi2 returns false.
    /// </summary>
    private static bool ConceptHasDetails(Concept concept, ItemMarkupWriter writer)
    {
        bool hasCustomFields = concept.CustomFields.Any(field => field.Title is not null && field.HasValue && !field.Title.Best.Contains("ODBC"));
        bool hasUserIds = concept.UserIds.Any(uid =>
            !uid.Type.Equals("11179-IRDI") &&
            !uid.Type.Equals("ddi2") &&
            !uid.Type.Equals("renbetra:sourceId"));
        return !string.IsNullOrWhiteSpace(writer.Context.Best(concept.Description)) || hasCustomFields || hasUserIds;
    }
}
