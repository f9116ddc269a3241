using System.Buffers;
using System.Runtime.CompilerServices;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

public static class Sas7bcatWriter
{
    private const int PageLength = 4096;
    private const int CatalogPayloadOffset = 32;

    public static async System.Threading.Tasks.ValueTask<Sas7bcatWriteResult> WriteAsync(
        string path, SasCatalogWriteDefinition definition,
        Sas7bcatWriterOptions? options = null,
        System.IProgress<Sas7bcatProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentException.ThrowIfNullOrWhiteSpace(path);
        cancellationToken.ThrowIfCancellationRequested();
        options ??= new Sas7bcatWriterOptions();
        var plan = new SasCatalogWritePlan(definition, options, cancellationToken);
        var target = System.IO.Path.GetFullPath(path);
        if (!options.Overwrite && System.IO.File.Exists(target))
            throw new System.IO.IOException($"The catalog output '{target}' already exists.");
        // The whole catalog is staged before publication, so its planned length must fit the
        // temporary byte limit.
        ValidateTemporaryBudget(plan);
        // The temporary file sits next to the target so the final Move stays on the same volume,
        // and the GUID keeps concurrent writers apart.
        string? temporary = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target)!,
            "." + System.IO.Path.GetFileName(target) + "." +
            System.Guid.NewGuid().ToString("N") + ".tmp");
        bool created = false, published = false;
        try
        {
            Sas7bcatWriteResult result;
            // CreateNew fails rather than reuse an existing file; created is set only after the
            // file exists, so the cleanup never deletes someone else's file.
            await using (var output = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, 65536,
                System.IO.FileOptions.Asynchronous))
            {
                created = true;
                result = await WriteCoreAsync(output, plan,
                    progress, cancellationToken).ConfigureAwait(false);
            }
            // Cancellation after the data is written but before the move still leaves the target
            // untouched.
            cancellationToken.ThrowIfCancellationRequested();
            // Overwrite here repeats the earlier existence check, which another process could
            // race.
            System.IO.File.Move(temporary, target, options.Overwrite);
            published = true;
            return result;
        }
        finally
        {
            // Any failure after the temporary file was created removes it.
            if (created && !published) System.IO.File.Delete(temporary);
        }
    }

    public static async System.Threading.Tasks.ValueTask<Sas7bcatWriteResult> WriteAsync(
        System.IO.Stream destination, SasCatalogWriteDefinition definition,
        Sas7bcatWriterOptions? options = null,
        System.IProgress<Sas7bcatProgress>? progress = null,
        System.Threading.CancellationToken cancellationToken = default)
    {
        System.ArgumentNullException.ThrowIfNull(destination);
        if (!destination.CanWrite) throw new System.ArgumentException(
            "The catalog destination must be writable.", nameof(destination));
        cancellationToken.ThrowIfCancellationRequested();
        options ??= new Sas7bcatWriterOptions();
        var plan = new SasCatalogWritePlan(definition, options, cancellationToken);
        // Seekable destinations are written in place because WriteCoreAsync rewinds, truncates and
        // reads the position back.
        if (destination.CanSeek)
        {
            return await WriteCoreAsync(destination, plan,
                progress, cancellationToken).ConfigureAwait(false);
        }

        // Non-seekable output is staged completely and then copied to the destination.
        ValidateTemporaryBudget(plan);
        string staging = System.IO.Path.Combine(
            options.Limits.TemporaryDirectory ?? System.IO.Path.GetTempPath(),
            "renbetra-sas7bcat-" + System.Guid.NewGuid().ToString("N") + ".tmp");
        // DeleteOnClose removes the staging file however the write ends.
        await using var stage = new System.IO.FileStream(staging, System.IO.FileMode.CreateNew,
            System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, 65536,
            System.IO.FileOptions.Asynchronous | System.IO.FileOptions.DeleteOnClose);
        return await WriteCoreAsync(stage, plan,
            progress, cancellationToken, destination).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the planned file length, not bytes actually written, so the check runs before any
    /// file is created.
    /// </summary>
    private static void ValidateTemporaryBudget(SasCatalogWritePlan plan)
    {
        if (plan.FileLength > plan.Options.Limits.MaximumTemporaryBytes)
            throw new System.IO.InvalidDataException(
                "Staged catalog output exceeds MaximumTemporaryBytes.");
    }

    /// <summary>
    /// Serializes the header, the index pages and the catalog payload pages in planned order;
    /// a non-seekable destination receives a copy of the finished output.
    /// </summary>
    private static async System.Threading.Tasks.ValueTask<Sas7bcatWriteResult> WriteCoreAsync(
        System.IO.Stream output, SasCatalogWritePlan plan,
        System.IProgress<Sas7bcatProgress>? progress,
        System.Threading.CancellationToken token,
        System.IO.Stream? copyDestination = null)
    {
        // Reserves the working budget for the rented page buffer and the largest format block
        // before anything is written.
        plan.Options.Limits.RequireWorking(
            WriterResourceOptions.PooledBytes(PageLength, 1) +
            WriterResourceOptions.PooledBytes(plan.MaximumBlockLength, 1));
        var reporter = new CatalogProgress(progress, plan);
        reporter.Start();
        token.ThrowIfCancellationRequested();
        // The stream may already hold bytes; rewinding and truncating makes output.Position match
        // plan.FileLength at the geometry check.
        output.Position = 0;
        output.SetLength(0);
        byte[] page = ArrayPool<byte>.Shared.Rent(PageLength);
        byte[]? block = null;
        try
        {
            // With no format payload bytes nothing is rented and block stays null.
            if (plan.MaximumBlockLength != 0)
                block = ArrayPool<byte>.Shared.Rent(plan.MaximumBlockLength);
            byte[] header = SasCatalogWriteBytes.Header(plan);
            await output.WriteAsync(header, token).ConfigureAwait(false);
            int nextIndex = 0;
            for (int pageIndex = 0; pageIndex < plan.FirstDataPage; pageIndex++)
            {
                token.ThrowIfCancellationRequested();
                var view = page.AsSpan(0, PageLength); view.Clear();
                // Only page 1 and pages from 3 onward carry index entries; page 1 starts at offset
                // 1000 with room for 10 entries, later pages at 32 with room for 14, each 284
                // bytes apart.
                if (pageIndex == 1 || pageIndex >= 3)
                {
                    int pointer = pageIndex == 1 ? 1000 : 32;
                    int capacity = pageIndex == 1 ? 10 : 14;
                    for (int i = 0; i < capacity && nextIndex < plan.Formats.Length;
                        i++, pointer += 284)
                        SasCatalogWriteBytes.Index(page.AsSpan(), pointer, plan.Formats[nextIndex++]);
                }
                await output.WriteAsync(page.AsMemory(0, PageLength),token).ConfigureAwait(false);
                reporter.Intermediate(pageIndex + 1, 0);
            }
            // Every format needs an index entry; if the index pages ran out first the file would
            // be unreadable, so this fails before any payload is written.
            if (nextIndex != plan.Formats.Length)
                throw new System.InvalidOperationException("Catalog index page planning did not cover every format.");

            var catalogPage = page.AsSpan(0, PageLength); catalogPage.Clear();
            int physicalPage = plan.FirstDataPage;
            int pageOffset = 16;
            long labelsPlaced = 0;
            foreach (var format in plan.Formats)
            {
                token.ThrowIfCancellationRequested();
                // A page with no more room than one link header cannot hold payload, so it is
                // flushed before the next format starts.
                if (PageLength - pageOffset <= CatalogPayloadOffset)
                {
                    await output.WriteAsync(page.AsMemory(0, PageLength),token).ConfigureAwait(false);
                    reporter.Intermediate(++physicalPage, labelsPlaced);
                    page.AsSpan(0, PageLength).Clear(); pageOffset = 16;
                }
                // The index pages were written first with planned page and offset pointers, so the
                // payload must land exactly there or the index would point at the wrong bytes.
                if (format.Page != physicalPage || format.Position != pageOffset)
                    throw new System.InvalidOperationException("Catalog payload position disagrees with its index pointer.");
                SasCatalogWriteBytes.Format(block.AsSpan(), format, token);
                int consumed = 0;
                while (consumed < format.Length)
                {
                    token.ThrowIfCancellationRequested();
                    int capacity = System.Math.Min(format.Length - consumed,
                        PageLength - pageOffset - CatalogPayloadOffset);
                    // When the remaining bytes do not fit, this piece fills the page and the next
                    // piece continues on a fresh page.
                    bool continues = consumed + capacity < format.Length;
                    SasCatalogWriteBytes.Link(page.AsSpan(), pageOffset, capacity,
                        continues ? checked(physicalPage + 2) : 0);
                    block.AsSpan(consumed, capacity)
                        .CopyTo(page.AsSpan(pageOffset + CatalogPayloadOffset, capacity));
                    pageOffset += CatalogPayloadOffset + capacity; consumed += capacity;
                    if (continues)
                    {
                        await output.WriteAsync(
                            page.AsMemory(0, PageLength),token).ConfigureAwait(false);
                        reporter.Intermediate(++physicalPage, labelsPlaced);
                        page.AsSpan(0, PageLength).Clear(); pageOffset = 16;
                    }
                }
                labelsPlaced++;
            }
            await output.WriteAsync(page.AsMemory(0, PageLength),token).ConfigureAwait(false);
            // physicalPage is zero-based, so the last page written is PageCount - 1; the position
            // check also catches a header whose size differs from the plan.
            if (physicalPage + 1 != plan.PageCount || output.Position != plan.FileLength)
                throw new System.InvalidOperationException("Catalog output differs from planned file geometry.");
            await output.FlushAsync(token).ConfigureAwait(false);
            // Staged output is copied only after geometry has been verified, so the destination
            // never receives a file that failed the checks.
            if (copyDestination is not null)
            {
                output.Position = 0;
                await output.CopyToAsync(copyDestination, token).ConfigureAwait(false);
                await copyDestination.FlushAsync(token).ConfigureAwait(false);
            }
            foreach (var diagnostic in plan.Diagnostics)
            {
                token.ThrowIfCancellationRequested();
                plan.Options.Diagnostics?.Report(diagnostic);
            }
            token.ThrowIfCancellationRequested();
            reporter.Complete();
            // Progress callbacks may request cancellation; re-check before returning a result.
            token.ThrowIfCancellationRequested();
            return new Sas7bcatWriteResult(plan.Formats.Length,
                plan.LabelCount, (long)plan.PageCount, plan.Diagnostics);
        }
        finally
        {
            if (block is not null) ArrayPool<byte>.Shared.Return(block);
            ArrayPool<byte>.Shared.Return(page);
        }
    }

    private sealed class CatalogProgress
    {
        private readonly System.IProgress<Sas7bcatProgress>? _sink;
        private readonly SasCatalogWritePlan _plan;
        private long _last;
        public CatalogProgress(System.IProgress<Sas7bcatProgress>? progress, SasCatalogWritePlan plan)
        { _sink = progress; _plan = plan; }
        internal void Start()
        { if (_sink is null) return; _last = System.Diagnostics.Stopwatch.GetTimestamp();
            _sink.Report(Value(0,0,0)); }
        internal void Intermediate(long pages, long entries)
        {
            if (_sink is null) return;
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Reports are throttled to at most one every 100 ms; Start and Complete always report
            // when a sink exists.
            if (System.Diagnostics.Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds < 100) return;
            // The byte estimate assumes 8192 header bytes plus the pages so far, e.g. 3 pages
            // gives 8192 + 3 * 4096 = 20480.
            _last = now; _sink.Report(Value(pages, entries, 8192L + pages * (long)PageLength));
        }
        internal void Complete() => _sink?.Report(Value(_plan.PageCount,_plan.Formats.Length,_plan.FileLength));
        private Sas7bcatProgress Value(long pages, long entries, long bytes) =>
            new(Sas7bcatProgressPhase.WritingCatalog,1,1,pages,_plan.PageCount,
                entries,_plan.Formats.Length,bytes,_plan.FileLength);
    }
}

/// <summary>Options for opening a dataset with optional catalog companions.</summary>
public sealed class Sas7bdatReaderOptions
{
    /// <summary>Keeps SAS's numeric representation unless integer type inference is requested.</summary>
    public bool InferIntegerTypes { get; init; }
    public bool ConvertTemporalValues { get; init; } = true;
    /// <summary>Optional catalog companions for the dataset.</summary>
    public System.Collections.Generic.IReadOnlyList<Sas7bcatCompanionInput>? Catalogs { get; init; }
}

/// <summary>A catalog supplied as a file path or as a seekable stream plus optional preloaded metadata.</summary>
public sealed record Sas7bcatCompanionInput
{
    /// <summary>A catalog file path.</summary>
    public string? Path { get; init; }
    /// <summary>A caller-supplied seekable catalog stream.</summary>
    public System.IO.Stream? SeekableStream { get; init; }
    /// <summary>Catalog metadata that was already read.</summary>
    public Sas7bcatDescription? Metadata { get; init; }
    /// <summary>Receives catalog decode progress.</summary>
    public System.IProgress<Sas7bcatProgress>? Progress { get; init; }
}

/// <summary>Column selection and batching controls for a reader pass.</summary>
public sealed class Sas7bdatReadOptions
{
    /// <summary>The user-data columns to read.</summary>
    public ColumnSelection Selection { get; init; } = ColumnSelection.All;
    public bool IncludeMissingCompanions { get; init; } = true;
    /// <summary>Materializes at most this many data rows at a time.</summary>
    public int BatchSize { get; init; } = 65536;
    public bool IncludeDeletedRows { get; init; }
}
