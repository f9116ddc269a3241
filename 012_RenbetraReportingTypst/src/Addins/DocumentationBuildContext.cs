using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst.Addins;

/// <summary>
/// What a documentation builder receives per build: the same context the
/// built-in renderers get, plus the common options (language, audience), the
/// title, the builder's own directory for bundled assets, and a progress
/// reporter.
/// </summary>
public sealed class DocumentationBuildContext : OutputContext
{
    private static readonly IReadOnlyList<IVersionable> NoRelatedItems = [];

    /// <summary>
    /// This is null when no compile is in progress; the asset methods then throw.
    /// </summary>
    private readonly TypstWorkspace? workspace;
    private ItemMarkupWriter? writer;

    internal DocumentationBuildContext(
        IVersionable item,
        IReadOnlyDictionary<string, string>? optionValues,
        ItemRenderContext renderContext,
        TextWriter output,
        TypstWorkspace? workspace,
        string? title,
        string addinDirectory,
        IProgress<DocumentProgress>? progress)
        : base(
              item,
              OutputFormat.ForCompileTarget(renderContext.Options.Target),
              optionValues,
              title,
              addinDirectory,
              progress)
    {
        RenderContext = renderContext;
        Output = output;
        this.workspace = workspace;
    }

    public ItemRenderContext RenderContext { get; }

    /// <summary>The document body writer.</summary>
    public TextWriter Output { get; }

    /// <summary>
    /// The shared markup writer over <see cref="Output"/>, created on first use.
    /// </summary>
    public ItemMarkupWriter Writer
        => writer ??= new ItemMarkupWriter(Output, RenderContext);

    public TypstExportOptions Options => RenderContext.Options;

    public DocumentTheme Theme => RenderContext.Theme;

    public override RepositoryClientBase Client => RenderContext.Client;

    public override IReadOnlyList<IVersionable> RelatedItems
        => RenderContext.RelatedItems ?? NoRelatedItems;

    public override string Language => RenderContext.Options.Language;

    public override string Audience => RenderContext.Options.Audience;

    public override CancellationToken CancellationToken => RenderContext.CancellationToken;

    public override string Best(MultilingualString text) => RenderContext.Best(text);

    public override Task EnsurePopulatedAsync(IVersionable item)
        => RenderContext.EnsurePopulatedAsync(item);

    /// <summary>
    /// Stages an asset bundled with the caller's builder, so the document can
    /// reference it by <paramref name="assetName"/>. Valid only while a
    /// document is being compiled.
    /// </summary>
    public string AddAsset(string sourcePath, string assetName) => RequireWorkspace().AddAsset(sourcePath, assetName);

    /// <summary>
    /// Stages a directory tree of bundled assets under the document's local
    /// project root.
    /// </summary>
    public void AddAssetDirectory(string sourceDirectory, string? targetSubdirectory = null)
        => RequireWorkspace().AddAssetDirectory(sourceDirectory, targetSubdirectory);

    internal override int ItemsRendered => RenderContext.ItemsRendered;

    /// <summary>
    /// This flushes only if Writer was ever used; otherwise it does nothing.
    /// </summary>
    internal void FlushWriter()
    {
        writer?.FlushPending();
    }

    private TypstWorkspace RequireWorkspace()
    {
        if (workspace is null)
        {
            throw new InvalidOperationException("Assets can be staged only while a document is being compiled.");
        }
        return workspace;
    }
}
