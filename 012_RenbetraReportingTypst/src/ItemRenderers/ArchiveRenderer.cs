/*
 * Writes one archive item as Typst through the shared ItemMarkupWriter. The header, descriptive
 * and version blocks come first. Then comes one pass per holding-information entry, covering
 * organization, access policies, funding, quality statements and coverage. Lifecycle events and
 * organization schemes follow after all holdings, and the call ends with FlushPending. Quality
 * statements and organization schemes are handed back to the writer as child items rather than
 * formatted here.
 */
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="Archive"/> as Typst markup.
/// </summary>
public class ArchiveRenderer : IItemRenderer
{
    /// <inheritdoc/>
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        // The cast throws InvalidCastException for any other item type, so the caller must route
        // only Archive items to this renderer.
        Archive archive = (Archive)item;
        writer.ItemHeader(archive, DisplayLabelType.NameAndLabel);
        await writer.DescriptiveInformationAsync(archive).ConfigureAwait(false);
        await writer.VersionableInformationAsync(archive).ConfigureAwait(false);

        foreach (HoldingInformation info in archive.ArchiveSpecifics)
        {
            if (info.ArchiveOrganization is not null)
            {
                writer.SectionTitle(ReportingStrings.ArchiveOrganization);
                writer.ReferenceItem(info.ArchiveOrganization);
            }

            foreach (Access access in info.DefaultAccess)
            {
                // The title is written inside the loop, so a holding with two Access entries gets
                // two Access Policies headings, one per policy block.
                writer.SectionTitle(ReportingStrings.AccessPolicies);
                writer.HeaderedText(ReportingStrings.ConfidentialityStatement, access.ConfidentialityStatement);
                writer.HeaderedText(ReportingStrings.Restrictions, access.Restrictions);
                writer.HeaderedText(ReportingStrings.CitationRequirement, access.CitationRequirement);
                writer.HeaderedText(ReportingStrings.DepositRequirement, access.DepositRequirement);
                writer.HeaderedText(ReportingStrings.AccessConditions, access.AccessConditions);
                writer.HeaderedText(ReportingStrings.Disclaimer, access.Disclaimer);
                writer.HeaderedText(ReportingStrings.TypeOfAccess, access.TypeOfAccess);

                if (access.ContactOrganization is not null)
                {
                    writer.SectionTitle(ReportingStrings.ContactOrganization);
                    writer.ReferenceItem(access.ContactOrganization);
                }

                foreach (AccessPermission permission in access.AccessPermissions)
                {
                    // A null IsRequired reads as false through GetValueOrDefault and prints No, so
                    // an absent value and an explicit false look the same.
                    writer.KeyValue(ReportingStrings.IsRequired, permission.IsRequired.GetValueOrDefault() ? ReportingStrings.Yes : ReportingStrings.No);
                    writer.LiteralKeyValue(ReportingStrings.FormNumber, permission.FormNumber);
                    // Uri is checked before ToString because calling it on null would throw; a
                    // missing URI simply leaves the row out.
                    if (permission.Uri != null)
                        writer.LiteralKeyValue(ReportingStrings.URI, permission.Uri.ToString());
                    writer.KeyValue(ReportingStrings.Statement, permission.Statement);
                }
            }

            // Funding entries are filtered first so the heading appears only when at least one has
            // content. With three entries of which one qualifies, one heading and one funding
            // block are written.
            List<FundingInformation> fundingSources = [];
            foreach (FundingInformation funding in info.FundingInformations)
                if (await writer.FundingHasContentAsync(funding).ConfigureAwait(false))
                    fundingSources.Add(funding);
            if (fundingSources.Count > 0)
            {
                writer.SectionTitle(ReportingStrings.FundingInformation);
                foreach (FundingInformation funding in fundingSources)
                    await writer.FundingInformationAsync(funding).ConfigureAwait(false);
            }

            foreach (QualityStatement qualityStatement in info.QualityStatements)
                await writer.ChildItemAsync(qualityStatement).ConfigureAwait(false);

            writer.Coverage(info.Coverage);
        }

        foreach (LifecycleEvent lifecycleEvent in archive.LifecycleEvents)
        {
            writer.KeyValue(ReportingStrings.Label, lifecycleEvent.Label);
            writer.KeyValue(ReportingStrings.Description, lifecycleEvent.Description);
            writer.KeyValue(ReportingStrings.Type, lifecycleEvent.EventType);
            // EventDate is null-checked before ToString like the URI above; lifecycle event rows
            // carry no section title of their own.
            if (lifecycleEvent.EventDate is not null)
                writer.LiteralKeyValue(ReportingStrings.Date, lifecycleEvent.EventDate.ToString());
        }

        foreach (OrganizationScheme scheme in archive.OrganizationSchemes)
            await writer.ChildItemAsync(scheme).ConfigureAwait(false);

        writer.FlushPending();
    }
}
