/*
 * Renders a ResourcePackage as a header, a citation from its Dublin Core metadata, abstract and
 * purpose text, and version information. After that comes one titled section for each kind of
 * scheme or member collection the package holds. RenderAsync lists the collections in a fixed
 * order, and that order becomes the order of sections in the output. AddCollectionAsync turns each
 * collection into a section title plus one nested item per entry. Collections that are null or
 * empty produce nothing, so a package holding only question schemes shows just a Questions
 * section.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using System.Collections;
using System.Linq;
using System.Threading.Tasks;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Rendering;
using ItemMarkupWriter = Renbetra.Reporting.Typst.Rendering.ItemMarkupWriter;

namespace Renbetra.Reporting.Typst.ItemRenderers;

public class ResourcePackageRenderer : IItemRenderer
{
    public async Task RenderAsync(IVersionable item, ItemMarkupWriter writer)
    {
        // Throws InvalidCastException for any item that is not a ResourcePackage.
        var package = (ResourcePackage)item;

        writer.ItemHeader(package);

        // Unlike the other renderers here, the package uses citation, abstract and purpose blocks
        // instead of DescriptiveInformationAsync, and writes its version information after them.
        writer.Citation(package.DublinCoreMetadata);
        writer.HeaderedText(ReportingStrings.Abstract, package.Abstract);
        writer.HeaderedText(ReportingStrings.Purpose, package.Purpose);

        await writer.VersionableInformationAsync(package).ConfigureAwait(false);

        // Each call is awaited before the next one starts, so sections never interleave.
        // Reordering these lines reorders the report.
        await AddCollectionAsync(ReportingStrings.Concepts, package.ConceptSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.Organizations, package.OrganizationSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.Universes, package.UniverseSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.UnitTypes, package.UnitTypeSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.CategoryLists, package.CategorySchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.CodeLists, package.CodeSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.ClassificationFamilies, package.ClassificationFamilies, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.ClassificationCorrespondenceTables, package.ClassificationCorrespondenceTables, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.Questions, package.QuestionSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.InterviewerInstructions, package.InterviewerInstructionSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.ControlConstructs, package.ControlConstructSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.Variables, package.VariableSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.DataCollections, package.DataCollections, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.ConceptualComponents, package.ConceptualComponents, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.LogicalProducts, package.LogicalProducts, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.PhysicalProducts, package.PhysicalProducts, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.PhysicalStructures, package.PhysicalStructureSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.RecordLayouts, package.RecordLayoutSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.PhysicalInstances, package.PhysicalInstances, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.QualityStatements, package.QualityStatementSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.ConceptualVariables, package.ConceptualVariableSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.RepresentedVariables, package.RepresentedVariableSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.Instruments, package.InstrumentSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.CodeLists, package.CodeListSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.NCubes, package.NCubeSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.ManagedRepresentationTypes, package.ManagedRepresentationSchemes, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.Archives, package.Archives, writer).ConfigureAwait(false);
        await AddCollectionAsync(ReportingStrings.OtherMaterials, package.OtherMaterialSchemes, writer).ConfigureAwait(false);

        writer.FlushPending();
    }

    /// <summary>
    /// The non-generic IList parameter lets every collection above share this one helper, whatever
    /// its element type. Elements are filtered to IVersionable rather than cast.
    /// </summary>
    private async Task AddCollectionAsync(string header, IList? list, ItemMarkupWriter writer)
    {
        // Returning before SectionTitle keeps missing and empty collections from leaving a heading
        // with nothing under it.
        if (list == null || list.Count == 0)
        {
            return;
        }

        writer.SectionTitle(header);

        // OfType skips nulls and any element that is not IVersionable instead of throwing. The
        // remaining entries are rendered in list order.
        foreach (var versionable in list.OfType<IVersionable>())
        {
            await writer.NestedItemAsync(versionable).ConfigureAwait(false);
        }
    }
}
