/*
 * Writes a quality statement: header, descriptive and version details, and the free-text
 * statement. Then comes one key-value line per item, keyed by its compliance concept's label.
 * GetAudienceString picks the description text for the audience set in the report options, falling
 * back to the best available string.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class QualityStatementRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        QualityStatement statement = (QualityStatement)item;
        writer.ItemHeader(statement);
        await writer.DescriptiveInformationAsync(statement).ConfigureAwait(false);
        await writer.VersionableInformationAsync(statement).ConfigureAwait(false);
        writer.BodyText(statement.OtherQualityStatement);
        foreach (QualityStatementItem qsi in statement.Items)
        {
            string? itemHeader = qsi.ComplianceConcept?.DisplayLabel;
            // Items with no concept, or whose label is blank, are skipped entirely.
            if (!string.IsNullOrWhiteSpace(itemHeader))
            {
                string? description = GetAudienceString(qsi.ComplianceDescription, writer.Context.Options.Audience);
                // An empty or null description is replaced by a single space, so the label is
                // still passed with a non-empty value.
                writer.KeyValue(itemHeader, string.IsNullOrEmpty(description) ? " " : description);
            }
        }
        writer.FlushPending();
    }

    /// <summary>
    /// Null text yields null. A blank audience or "Default" returns Best directly. Any other
    /// audience is looked up in the current culture, and a blank result falls back to Best. For
    /// example, an audience with no matching text still shows the best string.
    /// </summary>
    private static string? GetAudienceString(MultilingualString? text, string? audience)
    {
        if (text == null)
        {
            return null;
        }
        if (string.IsNullOrWhiteSpace(audience) || audience == "Default")
        {
            return text.Best;
        }
        string? value = text.GetString(MultilingualString.CurrentCulture, audience, false);
        return !string.IsNullOrWhiteSpace(value) ? value : text.Best;
    }
}
