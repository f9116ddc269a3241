/*
 * Writes a DDI instance: header, a citation built from its Dublin Core metadata in place of the
 * descriptive block, and version information. Its groups, study units and resource packages then
 * follow as child items, in that order.
 */
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="DdiInstance"/> as Typst markup.
/// </summary>
public class DdiInstanceRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        // The cast throws for any other item type, so only DdiInstance items may be routed here.
        DdiInstance instance = (DdiInstance)item;
        writer.ItemHeader(instance, DisplayLabelType.NameAndLabel);
        writer.Citation(instance.DublinCoreMetadata, true);
        await writer.VersionableInformationAsync(instance).ConfigureAwait(false);

        foreach (Group group in instance.Groups)
            await writer.ChildItemAsync(group).ConfigureAwait(false);
        foreach (StudyUnit studyUnit in instance.StudyUnits)
            await writer.ChildItemAsync(studyUnit).ConfigureAwait(false);
        foreach (ResourcePackage resourcePackage in instance.ResourcePackages)
            await writer.ChildItemAsync(resourcePackage).ConfigureAwait(false);

        writer.FlushPending();
    }
}
