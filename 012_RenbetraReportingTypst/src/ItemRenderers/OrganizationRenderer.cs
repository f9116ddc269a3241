/*
 * Writes an organization's header and version details, then its description, legal name,
 * abbreviation and nickname. DescriptiveInformationAsync is not called here; instead the
 * description goes out as body text after the version block.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class OrganizationRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        Organization organization = (Organization)item;
        writer.ItemHeader(organization);
        await writer.VersionableInformationAsync(organization).ConfigureAwait(false);
        writer.BodyText(organization.Description);
        writer.KeyValue(ReportingStrings.LegalName, organization.LegalName);
        writer.KeyValue(ReportingStrings.Abbreviation, organization.Abbreviation);
        writer.KeyValue(ReportingStrings.AlsoKnownAs, organization.Nickname);
        writer.FlushPending();
    }
}
