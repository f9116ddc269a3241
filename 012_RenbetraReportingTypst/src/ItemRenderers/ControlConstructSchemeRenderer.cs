/*
 * Writes a control construct scheme: standard header blocks, an instrument sequence drawn from the
 * first construct, then each construct group as a nested item.
 */
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="ControlConstructScheme"/> as Typst markup.
/// </summary>
public class ControlConstructSchemeRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        ControlConstructScheme scheme = (ControlConstructScheme)item;
        writer.ItemHeader(scheme, DisplayLabelType.NameAndLabel);
        await writer.DescriptiveInformationAsync(scheme).ConfigureAwait(false);
        await writer.VersionableInformationAsync(scheme).ConfigureAwait(false);

        // Only the first construct is inspected, and only when it is a CustomSequenceActivity; the
        // Count check keeps an empty list from being indexed out of range.
        if (scheme.ControlConstructs.Count > 0 && scheme.ControlConstructs[0] is CustomSequenceActivity activity)
            writer.InstrumentSequence(activity);

        foreach (ControlConstructGroup group in scheme.ControlConstructGroups)
            await writer.NestedItemAsync(group).ConfigureAwait(false);

        writer.FlushPending();
    }
}
