/*
 * Writes an other-material item: header, descriptive and version details, Dublin Core citation,
 * material type and MIME type. Size, URL and URN follow only when present. MIME type, size and the
 * references use LiteralKeyValue rather than KeyValue.
 */
using Ixvoria.Renbetra.Model;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class OtherMaterialRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        OtherMaterial material = (OtherMaterial)item;
        writer.ItemHeader(material);
        await writer.DescriptiveInformationAsync(material).ConfigureAwait(false);
        await writer.VersionableInformationAsync(material).ConfigureAwait(false);
        writer.Citation(material.DublinCoreMetadata);
        writer.KeyValue(ReportingStrings.MaterialType, material.MaterialType);
        writer.LiteralKeyValue(ReportingStrings.MIMEType, material.MimeType);
        // The "N0" format with the invariant culture gives thousands separators and no decimals
        // whatever the report language, e.g. 1234567 becomes "1,234,567".
        if (material.SizeInBytes.HasValue)
        {
            writer.LiteralKeyValue(ReportingStrings.SizeInBytes, material.SizeInBytes.Value.ToString("N0", System.Globalization.CultureInfo.InvariantCulture));
        }
        // Both references are checked for null because calling ToString on a null reference would
        // throw.
        if (material.UrlReference != null)
        {
            writer.LiteralKeyValue(ReportingStrings.URL, material.UrlReference.ToString());
        }
        if (material.UrnReference != null)
        {
            writer.LiteralKeyValue(ReportingStrings.URN, material.UrnReference.ToString());
        }
        writer.FlushPending();
    }
}
