using System.Collections.ObjectModel;
using Ixvoria.Renbetra.Model;
using Ixvoria.Renbetra.Model.Repository;
using Renbetra.Reporting.Typst.Addins;
using Renbetra.Reporting.Typst.DocumentGeneration;
using Renbetra.Reporting.Typst.Rendering;

namespace Renbetra.Reporting.Typst;

/// <summary>
/// Generates reports on a metadata item with a report builder, in one of the formats
/// the builder offers for it.
/// </summary>
public class ReportGenerator
{
    /// <summary>
    /// Buffer of 64 KiB for the staged file, so the builder's many small writes reach the disk in
    /// larger blocks.
    /// </summary>
    private const int BufferSize = 65536;

    /// <summary>
    /// Generates a report and writes it to the file at <paramref name="outputPath"/>.
    /// </summary>
    public async Task CreateReportAsync(ReportRequest request, string outputPath, CancellationToken cancellationToken = default)
    {
        // The request is checked first, so a bad request fails before any directory or file is
        // created.
        var format = Validate(request);

        if (string.IsNullOrWhiteSpace(outputPath))
        {
            throw new ArgumentException("An output path is required.", nameof(outputPath));
        }

        // Cancellation is checked before the first change to the file system.
        cancellationToken.ThrowIfCancellationRequested();
        // A relative path is resolved once against the current directory, so the directory, the
        // staged file and the move all refer to the same place.
        var fullOutputPath = Path.GetFullPath(outputPath);
        // The parent directory must exist before the staged file can be opened beside the target.
        Directory.CreateDirectory(Path.GetDirectoryName(fullOutputPath)!);

        // The report is built in full in a staged file and only then moved into place:
        // a partial report never appears under its real name, and one already there is
        // replaced only by a complete replacement.
        var stagedPath = StagedFile.PathFor(fullOutputPath);
        try
        {
            // CreateNew fails if a file already sits at the staged path, so an existing file is
            // never written over. FileShare.None keeps others from opening it while it is
            // half-written.
            using (var stream = new FileStream(stagedPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, BufferSize))
            {
                // The stream is disposed here, before the move, so every buffered byte is on disk
                // before the staged file takes the real name.
                await WriteCoreAsync(request, format, stream, cancellationToken).ConfigureAwait(false);
            }

            StagedFile.MoveIntoPlace(stagedPath, fullOutputPath, cancellationToken);
        }
        finally
        {
            // This runs after a failure or a cancellation as well, so a half-built staged file is
            // not left lying beside the target.
            StagedFile.TryDelete(stagedPath);
        }

        // Completed is reported only once the file is in place; when anything above throws, it is
        // never reported.
        request.Progress?.Report(new DocumentProgress(DocumentPhase.Completed, 0, null));
    }

    /// <summary>
    /// Generates a report into an open stream.
    /// </summary>
    public async Task WriteReportAsync(ReportRequest request, Stream output, CancellationToken cancellationToken = default)
    {
        var format = Validate(request);

        if (output == null)
        {
            throw new ArgumentNullException(nameof(output));
        }

        // A read-only stream is rejected up front rather than partway through building the report.
        if (!output.CanWrite)
        {
            throw new ArgumentException("The output stream cannot be written to.", nameof(output));
        }

        cancellationToken.ThrowIfCancellationRequested();
        await WriteCoreAsync(request, format, output, cancellationToken).ConfigureAwait(false);
        // The stream is neither flushed nor closed here; it stays with the caller.
        request.Progress?.Report(new DocumentProgress(DocumentPhase.Completed, 0, null));
    }

    /// <summary>
    /// Builds the report into <paramref name="output"/>: resolves the title, settles
    /// the options and hands the whole thing to the builder.
    /// </summary>
    private static async Task WriteCoreAsync(ReportRequest request, OutputFormat format, Stream output, CancellationToken cancellationToken)
    {
        var builder = request.Builder;

        // The report is built in its own language.
        using var culture = DocumentCultureScope.Enter(request.Language);

        // A title supplied with the request wins; otherwise the item names itself for
        // the language and the audience the report is for.
        var title = request.Title;
        if (string.IsNullOrWhiteSpace(title))
        {
            title = ItemDocumentTypstRenderer.TitleOf(request.Item, request.Language, request.Audience);
        }

        // Every declared option is settled here, once, so a builder reads the value its
        // output is actually drawn with.
        var optionValues = OptionFields.Resolve(builder.DescribeOptions(request.Item), request.OptionValues, false);

        var context = new ReportContext(
            request.Item,
            format,
            optionValues,
            output,
            request.Client,
            request.RelatedItems,
            request.Language,
            request.Audience,
            title,
            OutputBuilderCatalog.DirectoryOf(builder),
            request.Progress,
            cancellationToken);

        await builder.WriteAsync(context, cancellationToken).ConfigureAwait(false);

        // Runs after the builder has written everything and while the language scope is still
        // open, since that scope is disposed only when the method returns.
        await context.CompleteAsync().ConfigureAwait(false);
    }

    private static OutputFormat Validate(ReportRequest request)
    {
        if (request == null)
        {
            throw new ArgumentNullException(nameof(request));
        }

        if (request.Item == null)
        {
            throw new ArgumentException("The request names no item.", nameof(request));
        }

        if (request.Builder == null)
        {
            throw new ArgumentException("The request names no report builder.", nameof(request));
        }

        if (!request.Builder.SupportsItem(request.Item))
        {
            throw new ArgumentException($"The report builder '{request.Builder.Id}' does not support this item.", nameof(request));
        }

        var offered = OutputBuilderCatalog.FormatsOf(request.Builder, request.Item);
        // A builder may support an item yet offer no format for it, and there would then be
        // nothing to build.
        if (offered.Count == 0)
        {
            throw new ArgumentException($"The report builder '{request.Builder.Id}' offers no format for this item.", nameof(request));
        }

        if (request.Format == null)
        {
            // With no format asked for, the builder's first offering is used. The check above
            // guarantees there is at least one.
            return offered[0];
        }

        // The catalog's own matching instance is returned, not the one from the request, so the
        // build uses the format exactly as the builder describes it.
        var format = offered.FirstOrDefault(candidate => candidate.Equals(request.Format));
        if (format == null)
        {
            throw new ArgumentException($"The report builder '{request.Builder.Id}' does not produce {request.Format.Name} output for this item.", nameof(request));
        }

        return format;
    }
}

/// <summary>
/// Everything a report needs to be built: which item, by which builder, in what
/// format and language, from what material.
/// </summary>
public sealed class ReportRequest
{
    /// <summary>
    /// The item the report is about.
    /// </summary>
    public IVersionable Item { get; set; }

    /// <summary>
    /// The builder to build the report with. It must support the item, and the format
    /// asked for has to be one of its outputs.
    /// </summary>
    public IReportBuilder Builder { get; set; }

    /// <summary>
    /// The format wanted, when the builder offers several for the item. Null for the
    /// builder's first offering.
    /// </summary>
    public OutputFormat Format { get; set; }

    /// <summary>
    /// The repository the item came from, for builders that read further objects out
    /// of it. May be null.
    /// </summary>
    public RepositoryClientBase Client { get; set; }

    /// <summary>
    /// Objects the item refers to that are already to hand.
    /// </summary>
    public Collection<IVersionable> RelatedItems { get; set; }

    /// <summary>
    /// The builder's options as the user set them, keyed by option name.
    /// Null, or a key absent, for an option the user left alone.
    /// </summary>
    public IReadOnlyDictionary<string, string> OptionValues { get; set; }

    /// <summary>
    /// The report's own language. It is applied for the duration of the build.
    /// </summary>
    public string Language { get; set; }

    /// <summary>
    /// The audience the report is written for. Null for the report's own default.
    /// </summary>
    public string Audience { get; set; }

    /// <summary>
    /// The title to give the report. Null or whitespace asks the item to name itself.
    /// </summary>
    public string Title { get; set; }

    /// <summary>
    /// Where the report reports how far it has come. May be null.
    /// </summary>
    public IProgress<DocumentProgress> Progress { get; set; }
}
