using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Localization;
using Renbetra.Reporting.Typst.Themes;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// The built-in document types, wrapped in the builder interfaces so that
/// "which builder runs for this item, with which formats" needs no special
/// cases.
/// </summary>
internal sealed class BuiltInDocumentationBuilder : IDocumentationBuilder, IOutputBuilder
{
    /// <summary>
    /// A single shared instance; it holds no state of its own.
    /// </summary>
    public static readonly BuiltInDocumentationBuilder Instance = new();

    private BuiltInDocumentationBuilder()
    {
    }

    public string Id => "renbetra.built-in";

    public string Name => ReportingStrings.BuiltInDocument;

    public string? Description => null;

    public string? Category => null;

    /// <summary>
    /// Every non-null item is supported, so this builder is the fallback for any item.
    /// </summary>
    public bool SupportsItem(IVersionable item) => item is not null;

    /// <summary>
    /// It is never the default, so a builder that declares itself the default for an item takes
    /// precedence.
    /// </summary>
    public bool IsDefaultFor(IVersionable item) => false;

    public bool IsCacheable(IVersionable item) => true;

    private static readonly IReadOnlyList<OutputFormat> Formats = [OutputFormat.Pdf, OutputFormat.Html];

    public IReadOnlyList<OutputFormat> GetFormats(IVersionable item) => Formats;

    public IReadOnlyList<OptionField> DescribeOptions(IVersionable item) => [];

    public async Task BuildAsync(DocumentationBuildContext context, CancellationToken cancellationToken)
    {
        IVersionable item = context.Item;
        TypstExportOptions options = context.Options;
        DocumentTheme theme = context.Theme;
        TextWriter output = context.Output;

        TypstDocumentKind kind = ResolveKind(item, options.Kind);
        switch (kind)
        {
            case TypstDocumentKind.Specification when item is Instrument specInstrument:
                {
                    IReadOnlyList<string> languages = TypstDocumentGenerator.GetLanguages(options);
                    // An explicitly requested kind skips the type check in ResolveKind, so this
                    // case only applies when the item is an Instrument.
                    SurveySpecificationTypstRenderer.Write(output, specInstrument, languages, theme, options);
                    break;
                }
            case TypstDocumentKind.PaperForm when item is Instrument formInstrument:
                {
                    IReadOnlyList<string> languages = TypstDocumentGenerator.GetLanguages(options);
                    PaperFormTypstRenderer.Write(output, formInstrument, languages, theme, options);
                    break;
                }
            case TypstDocumentKind.DataDictionary when item is PhysicalInstance physicalInstance:
                DataDictionaryTypstRenderer.Write(output, physicalInstance, theme, options);
                break;
            default:
                // ItemRecord, any other kind not listed above, and a kind that does not match the
                // item's type fall through to the generic item renderer.
                await ItemDocumentTypstRenderer.WriteAsync(output, item, theme, options, context.RenderContext)
                    .ConfigureAwait(false);
                break;
        }
    }

    internal static TypstDocumentKind ResolveKind(IVersionable item, TypstDocumentKind requested)
    {
        // An explicit kind is returned as is, without checking it against the item's type.
        if (requested != TypstDocumentKind.Auto)
        {
            return requested;
        }

        return item switch
        {
            Instrument => TypstDocumentKind.Specification,
            PhysicalInstance => TypstDocumentKind.DataDictionary,
            _ => TypstDocumentKind.ItemRecord
        };
    }
}
