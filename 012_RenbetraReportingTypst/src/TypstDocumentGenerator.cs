/*
 * Turns metadata items, codebooks, validation results and manifest comparisons into Typst markup,
 * and optionally compiles that markup to PDF or HTML. Each public entry point either builds a
 * DocumentRequest from its arguments or takes one, checks it with ValidateRequest, and then writes
 * markup straight to a TextWriter or hands a RenderStep to RenderAndCompileAsync. That method
 * clones the options for the target format, copies the cover page, logo and font directories into
 * a TypstWorkspace, runs the step into the workspace's document and compiles it. The byte and text
 * methods read the compiled file back, while CreateFileAsync moves it to the caller's path and
 * reports completion.
 */
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Repository;
using Ixvoria.Renbetra.Model.Utility;
using Renbetra.Comparison;
using Renbetra.Reporting.Typst.Addins;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.ItemRenderers;
using Renbetra.Reporting.Typst.Rendering;
using Renbetra.Reporting.Typst.Structure;
using Renbetra.Reporting.Typst.Themes;
using System.Collections.ObjectModel;
using System.Text;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Generates Typst documents from metadata items as HTML, PDF or PNG.
/// </summary>
/// <remarks>
/// Holds no mutable state between calls.
/// </remarks>
public class TypstDocumentGenerator
{
    /// <summary>
    /// Renders <paramref name="request"/>.Item and every related item to
    /// <paramref name="outputPath"/> in the format named by its options.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="request"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// The requested builder does not support the item or the
    /// format.</exception>
    /// <exception cref="OperationCanceledException">
    /// The token was cancelled.</exception>
    public Task CreateDocumentAsync(DocumentRequest request, string outputPath, CancellationToken cancellationToken = default)
    {
        // Validation has to come first, because the next line reads request.Options, which a null
        // request or null options would break.
        ValidateRequest(request);

        // The format comes from the request's own options. RenderAndCompileAsync applies it again
        // through WithTarget on a clone, so the caller's options stay unchanged.
        TypstOutputFormat format = request.Options.Target;
        return CreateFileAsync(request.Options, format, outputPath,
            (workspace, output, effective, ct) => BuildDocumentCoreAsync(workspace, output, request, effective, ct),
            request.Progress, cancellationToken);
    }

    /// <summary>
    /// Renders <paramref name="request"/> as Typst markup without a Typst run.
    /// </summary>
    /// <exception cref="ArgumentNullException">
    /// <paramref name="request"/> is <see langword="null"/>.</exception>
    /// <exception cref="ArgumentException">
    /// The requested builder does not support the item or the
    /// format.</exception>
    public async Task<string> BuildMarkupAsync(
        DocumentRequest request,
        CancellationToken cancellationToken = default)
    {
        // The workspace is created even though nothing is compiled, because the build context
        // receives it. Unlike the compiling paths, request.Options is passed unchanged here rather
        // than retargeted.
        ValidateRequest(request);
        using TypstWorkspace workspace = TypstWorkspace.Create();
        StringWriter output = new StringWriter();
        await BuildDocumentCoreAsync(
            workspace, output, request, request.Options, cancellationToken).ConfigureAwait(false);
        return output.ToString();
    }

    /// <summary>
    /// Renders <paramref name="item"/> and every item it references as
    /// Typst markup.
    /// </summary>
    public string BuildMarkup(
        IVersionable item,
        RepositoryClientBase client,
        TypstExportOptions options,
        Collection<IVersionable>? relatedItems = null)
    {
        // Blocks the calling thread until the async writer finishes. GetAwaiter().GetResult()
        // rethrows the original exception rather than wrapping it in an AggregateException.
        StringWriter output = new StringWriter();
        WriteMarkupAsync(output, item, client, options, relatedItems)
            .GetAwaiter().GetResult();
        return output.ToString();
    }

    /// <summary>
    /// Streams the Typst markup for <paramref name="item"/> and every item it
    /// references to <paramref name="output"/>.
    /// </summary>
    public Task WriteMarkupAsync(
        TextWriter output,
        IVersionable item,
        RepositoryClientBase client,
        TypstExportOptions options,
        Collection<IVersionable>? relatedItems = null,
        IProgress<DocumentProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The writer is checked here because BuildDocumentCoreAsync uses it without a check of its
        // own.
        if (output is null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        DocumentRequest request = BuiltInRequest(
            item, client, options, relatedItems, progress);
        ValidateRequest(request);
        // The workspace passed is null, so builders called through this path must work without
        // one, whereas BuildMarkupAsync gives them an empty workspace.
        return BuildDocumentCoreAsync(
            null, output, request, options, cancellationToken);
    }

    /// <summary>
    /// Renders <paramref name="item"/> and its related items to PDF.
    /// </summary>
    public async Task<byte[]> CreatePdfAsync(
        IVersionable item,
        RepositoryClientBase client,
        TypstExportOptions options,
        Collection<IVersionable>? relatedItems = null)
    {
        // The request carries no builder, so ValidateRequest skips its builder checks and the
        // built-in builder renders the document.
        DocumentRequest request = BuiltInRequest(
            item, client, options, relatedItems, null);
        ValidateRequest(request);

        using TypstWorkspace workspace = TypstWorkspace.Create();
        // No progress or cancellation token is passed, so the defaults in RenderAndCompileAsync
        // apply and no progress is reported.
        string outputPath = await RenderAndCompileAsync(
            workspace, options, TypstOutputFormat.Pdf,
            (ws, output, effective, ct) => BuildDocumentCoreAsync(
                ws, output, request, effective, ct)).ConfigureAwait(false);
        // The compiled file is read while the workspace from the using declaration is still alive;
        // the workspace is disposed only when the method returns.
        return await ReadAllBytesAsync(outputPath).ConfigureAwait(false);
    }

    public Task CreatePdfFileAsync(
        IVersionable item,
        RepositoryClientBase client,
        TypstExportOptions options,
        string outputPath,
        Collection<IVersionable>? relatedItems = null,
        IProgress<DocumentProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        DocumentRequest request = BuiltInRequest(
            item, client, options, relatedItems, progress);
        ValidateRequest(request);

        // Unlike CreatePdfAsync, this passes progress and the token through, so the Compiling and
        // Completed phases are reported and the caller can cancel.
        return CreateFileAsync(
            options, TypstOutputFormat.Pdf, outputPath,
            (workspace, output, effective, ct) =>
                BuildDocumentCoreAsync(
                    workspace, output, request, effective, ct),
            progress, cancellationToken);
    }

    /// <summary>
    /// Renders <paramref name="item"/> and its related items to an HTML
    /// document.
    /// </summary>
    public async Task<string> CreateHtmlAsync(
        IVersionable item,
        RepositoryClientBase client,
        TypstExportOptions options,
        Collection<IVersionable>? relatedItems = null)
    {
        DocumentRequest request = BuiltInRequest(
            item, client, options, relatedItems, null);
        ValidateRequest(request);

        using TypstWorkspace workspace = TypstWorkspace.Create();
        string outputPath = await RenderAndCompileAsync(
            workspace, options, TypstOutputFormat.Html,
            (ws, output, effective, ct) => BuildDocumentCoreAsync(
                ws, output, request, effective, ct)).ConfigureAwait(false);
        return await ReadAllTextAsync(outputPath).ConfigureAwait(false);
    }

    public Task CreateHtmlFileAsync(
        IVersionable item,
        RepositoryClientBase client,
        TypstExportOptions options,
        string outputPath,
        Collection<IVersionable>? relatedItems = null,
        IProgress<DocumentProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        DocumentRequest request = BuiltInRequest(
            item, client, options, relatedItems, progress);
        ValidateRequest(request);

        return CreateFileAsync(
            options, TypstOutputFormat.Html, outputPath,
            (workspace, output, effective, ct) =>
                BuildDocumentCoreAsync(
                    workspace, output, request, effective, ct),
            progress, cancellationToken);
    }

    /// <summary>
    /// Renders a codebook PDF from an <see cref="ItemList"/>.
    /// </summary>
    public async Task<byte[]> CreateCodebookPdfAsync(
        ItemList itemList,
        RepositoryClientBase client,
        TypstExportOptions options)
    {
        using TypstWorkspace workspace = TypstWorkspace.Create();
        // There is no ValidateRequest on this path. A null itemList throws inside
        // WriteCodebookAsync, which runs only after the assets have been added, while null options
        // throw earlier, in RenderAndCompileAsync.
        string outputPath = await RenderAndCompileAsync(
            workspace, options, TypstOutputFormat.Pdf,
            (ws, output, effective, ct) => WriteCodebookAsync(
                output, itemList, client, effective, null, ct))
            .ConfigureAwait(false);
        return await ReadAllBytesAsync(outputPath).ConfigureAwait(false);
    }

    public Task CreateCodebookPdfFileAsync(
        ItemList itemList,
        RepositoryClientBase client,
        TypstExportOptions options,
        string outputPath,
        IProgress<DocumentProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        return CreateFileAsync(
            options, TypstOutputFormat.Pdf, outputPath,
            (workspace, output, effective, ct) =>
                WriteCodebookAsync(
                    output, itemList, client, effective, progress, ct),
            progress, cancellationToken);
    }

    /// <summary>
    /// The validation report is written synchronously and ignores the token and the workspace the
    /// render step receives.
    /// </summary>
    public async Task<byte[]> CreateValidationReportPdfAsync(
        IReadOnlyList<MetadataValidationResult> results,
        string title,
        TypstExportOptions options)
    {
        using TypstWorkspace workspace = TypstWorkspace.Create();
        // The step always returns 0, so any item count reported for a validation report is zero.
        string outputPath = await RenderAndCompileAsync(
            workspace, options, TypstOutputFormat.Pdf,
            (ws, output, effective, ct) => WriteValidationReport(
                output, results, title, effective)).ConfigureAwait(false);
        return await ReadAllBytesAsync(outputPath).ConfigureAwait(false);
    }

    public Task CreateValidationReportPdfFileAsync(
        IReadOnlyList<MetadataValidationResult> results,
        string title,
        TypstExportOptions options,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        // Progress is passed as null, so this path reports neither the Compiling nor the Completed
        // phase.
        return CreateFileAsync(
            options, TypstOutputFormat.Pdf, outputPath,
            (workspace, output, effective, ct) => WriteValidationReport(
                output, results, title, effective), null,
            cancellationToken);
    }

    /// <summary>
    /// Renders a comparison between two manifests as Typst markup without a
    /// typst run.
    /// </summary>
    public string BuildComparisonReportMarkup(
        ComparisonResult result,
        ComparisonReportSide oldSide,
        ComparisonReportSide newSide,
        int missingItemCount,
        TypstExportOptions options)
    {
        StringWriter output = new StringWriter();
        WriteComparisonReportMarkup(
            output, result, oldSide, newSide, missingItemCount, options);
        return output.ToString();
    }

    /// <summary>
    /// Writes the Typst markup of a comparison between two manifests to
    /// <paramref name="output"/>.
    /// </summary>
    public void WriteComparisonReportMarkup(
        TextWriter output,
        ComparisonResult result,
        ComparisonReportSide oldSide,
        ComparisonReportSide newSide,
        int missingItemCount,
        TypstExportOptions options)
    {
        if (output is null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        // The theme is chosen only from options.Style. The culture scope lasts until the method
        // returns, so it covers the whole write.
        DocumentTheme theme = DocumentTheme.For(options.Style);
        using DocumentCultureScope _ = DocumentCultureScope.Enter(options);
        ComparisonReportTypstRenderer.Write(
            output, result, oldSide, newSide, missingItemCount, theme,
            options);
    }

    public async Task<byte[]> CreateComparisonReportPdfAsync(
        ComparisonResult result,
        ComparisonReportSide oldSide,
        ComparisonReportSide newSide,
        int missingItemCount,
        TypstExportOptions options)
    {
        using TypstWorkspace workspace = TypstWorkspace.Create();
        // The step calls the instance method WriteComparisonReport, which is why this lambda
        // cannot be static.
        string outputPath = await RenderAndCompileAsync(
            workspace, options, TypstOutputFormat.Pdf,
            (ws, output, effective, ct) => WriteComparisonReport(
                output, result, oldSide, newSide, missingItemCount,
                effective)).ConfigureAwait(false);
        return await ReadAllBytesAsync(outputPath).ConfigureAwait(false);
    }

    public Task CreateComparisonReportPdfFileAsync(
        ComparisonResult result,
        ComparisonReportSide oldSide,
        ComparisonReportSide newSide,
        int missingItemCount,
        TypstExportOptions options,
        string outputPath,
        CancellationToken cancellationToken = default)
    {
        return CreateFileAsync(
            options, TypstOutputFormat.Pdf, outputPath,
            (workspace, output, effective, ct) => WriteComparisonReport(
                output, result, oldSide, newSide, missingItemCount,
                effective), null, cancellationToken);
    }

    /// <summary>Renders the document's items to <paramref name="output"/>.</summary>
    private static async Task<int> BuildDocumentCoreAsync(
        TypstWorkspace? workspace,
        TextWriter output,
        DocumentRequest request,
        TypstExportOptions effectiveOptions,
        CancellationToken cancellationToken)
    {
        // Throws before any clone, theme lookup or builder call if cancellation was already
        // requested.
        cancellationToken.ThrowIfCancellationRequested();

        // The clone keeps the token assignment away from the options passed in. On the
        // BuildMarkupAsync and WriteMarkupAsync paths those are the caller's own options.
        TypstExportOptions options = effectiveOptions.Clone();
        options.CancellationToken = cancellationToken;
        // Wrapping happens here as well as in RenderAndCompileAsync, so the direct markup paths
        // also tie the writer to the token.
        output = new CancellationTextWriter(output, cancellationToken);

        // A null Builder means the built-in builder is used, which matches ValidateRequest
        // skipping its builder checks for null.
        IDocumentationBuilder builder = request.Builder
            ?? OutputBuilderCatalog.BuiltIn;
        DocumentTheme theme = DocumentTheme.For(options.Style);

        // A null RelatedItems becomes an empty collection and null Renderers become the default
        // registry, so renderers never see null for either.
        var renderContext = new ItemRenderContext(theme, options)
        {
            Client = request.Client,
            RelatedItems = request.RelatedItems
                ?? new Collection<IVersionable>(),
            Renderers = request.Renderers ?? ItemRendererRegistry.Default,
            Progress = request.Progress,
            CancellationToken = cancellationToken
        };

        using DocumentCultureScope _ = DocumentCultureScope.Enter(options);
        string documentTitle = request.Title;
        // A null, empty or whitespace-only title falls back to a title taken from the item through
        // the render context.
        if (string.IsNullOrWhiteSpace(documentTitle))
        {
            documentTitle = ItemDocumentTypstRenderer.TitleOf(
                request.Item, renderContext);
        }

        // The builder describes its options for this specific item, and the request's values are
        // resolved against that description before the build sees them.
        IReadOnlyDictionary<string, string> optionValues =
            OptionFields.Resolve(builder.DescribeOptions(request.Item),
                request.OptionValues, false);

        var context = new DocumentationBuildContext(
            request.Item,
            optionValues,
            renderContext,
            output,
            workspace,
            documentTitle,
            OutputBuilderCatalog.DirectoryOf(request.Builder),
            request.Progress);

        // The writer is flushed only after the builder finishes. The returned count feeds the
        // Compiling and Completed progress reports in the compiling paths.
        await builder.BuildAsync(context, cancellationToken)
            .ConfigureAwait(false);
        context.FlushWriter();
        return renderContext.ItemsRendered;
    }

    private static async Task<int> WriteCodebookAsync(
        TextWriter output,
        ItemList itemList,
        RepositoryClientBase client,
        TypstExportOptions options,
        IProgress<DocumentProgress>? progress,
        CancellationToken cancellationToken)
    {
        // itemList is the one argument this method checks; client may be null and is handed on as
        // is.
        if (itemList is null)
        {
            throw new ArgumentNullException(nameof(itemList));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Cloning keeps the token assignment off the options RenderAndCompileAsync passed in.
        options = options.Clone();
        options.CancellationToken = cancellationToken;
        output = new CancellationTextWriter(output, cancellationToken);

        DocumentTheme theme = DocumentTheme.For(options.Style);
        using DocumentCultureScope _ = DocumentCultureScope.Enter(options);
        // A codebook context starts with no related items; everything rendered comes from the item
        // list.
        var context = new ItemRenderContext(theme, options)
        {
            Client = client,
            RelatedItems = new Collection<IVersionable>(),
            Progress = progress,
            CancellationToken = cancellationToken
        };

        await CodebookTypstRenderer.WriteAsync(
            output, itemList, theme, options, context).ConfigureAwait(false);
        return context.ItemsRendered;
    }

    /// <summary>
    /// Returns a completed task so a synchronous writer fits the RenderStep signature.
    /// </summary>
    private static Task<int> WriteValidationReport(
        TextWriter output,
        IReadOnlyList<MetadataValidationResult> results,
        string title,
        TypstExportOptions options)
    {
        DocumentTheme theme = DocumentTheme.For(options.Style);
        using DocumentCultureScope _ = DocumentCultureScope.Enter(options);
        MetadataValidationTypstRenderer.Write(
            output, results, title, theme, options);
        return Task.FromResult(0);
    }

    /// <summary>
    /// Only adapts WriteComparisonReportMarkup to RenderStep, which is why it returns 0 items.
    /// </summary>
    private Task<int> WriteComparisonReport(
        TextWriter output,
        ComparisonResult result,
        ComparisonReportSide oldSide,
        ComparisonReportSide newSide,
        int missingItemCount,
        TypstExportOptions options)
    {
        WriteComparisonReportMarkup(
            output, result, oldSide, newSide, missingItemCount, options);
        return Task.FromResult(0);
    }

    /// <summary>
    /// Builder, Title, Renderers and OptionValues stay unset, so these requests use the built-in
    /// builder, a title derived from the item and the default renderers.
    /// </summary>
    private static DocumentRequest BuiltInRequest(
        IVersionable item,
        RepositoryClientBase client,
        TypstExportOptions options,
        Collection<IVersionable>? relatedItems,
        IProgress<DocumentProgress>? progress)
    {
        return new DocumentRequest
        {
            Item = item,
            Client = client,
            Options = options,
            RelatedItems = relatedItems,
            Progress = progress
        };
    }

    private static void ValidateRequest(DocumentRequest request)
    {
        // Checks run in order: request, item, options, then the builder. The item check comes
        // before the builder checks because SupportsItem and Produces both receive request.Item.
        if (request is null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (request.Item is null)
        {
            throw new ArgumentException(
                "The request names no item.", nameof(request));
        }

        if (request.Options is null)
        {
            throw new ArgumentException(
                "The request carries no export options.", nameof(request));
        }

        // An explicit builder must support the item and produce the
        // requested format; the built-in generator needs no check.
        if (request.Builder is not null)
        {
            if (!request.Builder.SupportsItem(request.Item))
            {
                throw new ArgumentException(
                    "The documentation builder '" + request.Builder.Id
                    + "' does not support this item.",
                    nameof(request));
            }

            // The compile target in the options is mapped to an OutputFormat so the builder's
            // declared outputs can be checked against it.
            OutputFormat required = OutputFormat.ForCompileTarget(
                request.Options.Target);
            if (!OutputBuilderCatalog.Produces(
                    request.Builder, request.Item, required))
            {
                throw new ArgumentException(
                    "The documentation builder '" + request.Builder.Id
                    + "' does not produce " + request.Options.Target
                    + " output.", nameof(request));
            }
        }
    }

    /// <summary>
    /// Resolves <paramref name="options"/>' output languages, using its single
    /// <see cref="TypstExportOptions.Language"/> when set and otherwise the
    /// current culture.
    /// </summary>
    internal static IReadOnlyList<string> GetLanguages(TypstExportOptions options)
    {
        // Always returns exactly one language. For example, Language "no" gives ["no"], while null
        // or empty gives the current culture, or "en" when that is null.
        if (!string.IsNullOrEmpty(options.Language))
        {
            return new[] { options.Language! };
        }

        return new[]
        {
            MultilingualString.CurrentCulture ?? "en"
        };
    }

    // The render producer is a delegate so each entry point can express the
    // document it wants.
    private delegate Task<int> RenderStep(
        TypstWorkspace workspace,
        TextWriter output,
        TypstExportOptions effectiveOptions,
        CancellationToken cancellationToken);

    private static async Task CreateFileAsync(
        TypstExportOptions options,
        TypstOutputFormat format,
        string outputPath,
        RenderStep render,
        IProgress<DocumentProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The path is checked before any workspace is created, so a blank path throws without
        // touching the file system.
        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException(
                "An output path is required.", nameof(outputPath));
        }

        // Throwing here, before the workspace is created, avoids setting up a workspace for a
        // request that is already cancelled.
        cancellationToken.ThrowIfCancellationRequested();
        using TypstWorkspace workspace = TypstWorkspace.Create();

        // The wrapping lambda captures the step's count so the Completed report can carry it after
        // compiling and moving the file.
        int itemsRendered = 0;
        string outputFile = await RenderAndCompileAsync(
            workspace, options, format,
            async (ws, output, effective, ct) =>
            {
                int rendered = await render(ws, output, effective, ct)
                    .ConfigureAwait(false);
                itemsRendered = rendered;
                return itemsRendered;
            }, progress, cancellationToken).ConfigureAwait(false);

        // The compiled file is moved out of the workspace before the using declaration disposes of
        // the workspace at the end of the method.
        await workspace.MoveOutputAsync(
            outputFile, outputPath, cancellationToken).ConfigureAwait(false);

        // Completed is reported only after a successful move, so an exception from rendering,
        // compiling or moving skips it.
        progress?.Report(new DocumentProgress(
            DocumentPhase.Completed, itemsRendered, null));
    }
    private static async Task<string> RenderAndCompileAsync(
        TypstWorkspace workspace,
        TypstExportOptions options,
        TypstOutputFormat format,
        RenderStep render,
        IProgress<DocumentProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // This is where null options surface for the entry points that do no request validation.
        if (options is null)
        {
            throw new ArgumentNullException(nameof(options));
        }

        cancellationToken.ThrowIfCancellationRequested();

        // WithTarget clones the options and sets the target, so the token and the format never
        // reach the caller's options object.
        TypstExportOptions effectiveOptions = options.WithTarget(format);
        effectiveOptions.CancellationToken = cancellationToken;
        // Cover page, logo and font directories are registered before the markup is written and
        // compiled. A null path is passed through unchanged, and handling it is left to the
        // workspace.
        workspace.AddCoverPageAssets(effectiveOptions.CoverPagePath);
        workspace.AddLogo(effectiveOptions.LogoPath);
        foreach (string fontDirectory in effectiveOptions.FontDirectories)
        {
            workspace.AddFontDirectory(fontDirectory);
        }

        // The markup goes into the document the workspace opens, wrapped together with the token.
        TextWriter markup = new CancellationTextWriter(
            workspace.OpenDocument(), cancellationToken);
        int itemsRendered = await render(
            workspace, markup, effectiveOptions, cancellationToken)
            .ConfigureAwait(false);
        // Compiling is reported with the step's item count after the markup is written and before
        // the compile starts.
        progress?.Report(new DocumentProgress(
            DocumentPhase.Compiling, itemsRendered, null));

        // Returns the path of the compiled file inside the workspace, which callers then read back
        // or move to their own path.
        return await workspace.CompileAsync(
            format, effectiveOptions.AccessiblePdf, cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<byte[]> ReadAllBytesAsync(string path)
    {
        return await File.ReadAllBytesAsync(path).ConfigureAwait(false);
    }

    private static async Task<string> ReadAllTextAsync(string path)
    {
        // The HTML is decoded explicitly as UTF-8 rather than relying on encoding detection.
        return await File.ReadAllTextAsync(path, Encoding.UTF8)
            .ConfigureAwait(false);
    }
}
