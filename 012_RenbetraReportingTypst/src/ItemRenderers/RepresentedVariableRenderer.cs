/*
 * Renders a RepresentedVariable with its header and its descriptive and version information. It
 * then writes its value representation as a response domain and an optional nested category
 * scheme, and ends with the labels of its concept, universe and conceptual variable.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using System.Threading.Tasks;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class RepresentedVariableRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        var variable = (RepresentedVariable)item;

        writer.ItemHeader(variable);
        await writer.DescriptiveInformationAsync(variable).ConfigureAwait(false);
        await writer.VersionableInformationAsync(variable).ConfigureAwait(false);
        writer.ResponseDomain(variable.ValueRepresentation);
        // The category scheme is optional, and without this check ChildItemAsync would receive
        // null.
        if (variable.CategoryScheme != null)
        {
            await writer.ChildItemAsync(variable.CategoryScheme).ConfigureAwait(false);
        }

        // The null-conditional access passes null for an absent reference instead of throwing.
        writer.KeyValue(ReportingStrings.Concept, variable.Concept?.DisplayLabel);
        writer.KeyValue(ReportingStrings.Universe, variable.Universe?.DisplayLabel);
        writer.KeyValue(ReportingStrings.ConceptualVariable, variable.ConceptualVariable?.DisplayLabel);

        writer.FlushPending();
    }
}
