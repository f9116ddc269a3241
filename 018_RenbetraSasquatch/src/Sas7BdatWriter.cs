/*
 * Writes SAS value-label catalogs and SAS datasets from Arrow record batches. Output to a path
 * goes to hidden sibling temporary files, which are renamed into place only after the whole write
 * succeeds. Unprepared dataset writes go through AutomaticAsync, which either writes in one pass
 * or first analyzes the source for missing-value conversion; WriteOutputsAsync then writes the
 * catalog before the dataset whenever a column carries value labels. RunAsync produces the dataset
 * bytes: an optional pass measures character widths and spools streamed input, rows are packed
 * into pages, and the header is patched at position zero, so output must be seekable or staged.
 * Catalogs are laid out page by page from a precomputed plan and are checked against it as they
 * are written.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Linq;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using System.Buffers;
using System.Runtime.CompilerServices;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// Lays the catalog out as a header, then FirstDataPage index pages, then payload pages; every
/// offset, page number and the total length come from SasCatalogWritePlan, and WriteCoreAsync
/// throws if the bytes it emits drift from that plan.
/// </summary>
public static class Sas7bcatWriter
{
    /// <summary>
    /// Every page after the header is written as exactly this many bytes, zero-filled where unused.
    /// </summary>
    private const int PageLength = 4096;
    /// <summary>
    /// Each payload chunk is preceded by a link record of this many bytes, so a chunk's data starts
    /// this far past its page offset, and a page with no more than this much room left cannot take
    /// another chunk.
    /// </summary>
    private const int CatalogPayloadOffset = 32;

    /// <summary>
    /// Writes to a hidden sibling temporary in the target's directory and renames it over the
    /// target only after WriteCoreAsync and a final cancellation check succeed, so a failed or
    /// cancelled write leaves any existing target untouched.
    /// </summary>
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
        // This is only an early error; the final File.Move also honours Overwrite, so a target
        // that appears in the meantime still makes the move throw when Overwrite is false.
        if (!options.Overwrite && System.IO.File.Exists(target))
            throw new System.IO.IOException($"The catalog output '{target}' already exists.");
        ValidateTemporaryBudget(plan);
        // Keeping the temporary in the target's directory makes the final File.Move a rename
        // within one directory; the GUID keeps concurrent writers apart and CreateNew refuses an
        // existing name.
        string? temporary = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(target)!,
            "." + System.IO.Path.GetFileName(target) + "." +
            System.Guid.NewGuid().ToString("N") + ".tmp");
        // created keeps cleanup from deleting anything when the FileStream constructor throws, and
        // published skips the deletion once the temporary has been renamed to the target.
        bool created = false, published = false;
        try
        {
            Sas7bcatWriteResult result;
            // await using closes the file before File.Move renames it.
            await using (var output = new System.IO.FileStream(temporary, System.IO.FileMode.CreateNew,
                System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, 65536,
                System.IO.FileOptions.Asynchronous))
            {
                created = true;
                result = await WriteCoreAsync(output, plan,
                    progress, cancellationToken).ConfigureAwait(false);
            }
            // A cancellation that arrives after the last byte still discards the output rather
            // than publishing it.
            cancellationToken.ThrowIfCancellationRequested();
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

    /// <summary>
    /// A seekable destination is written in place from position zero, and WriteCoreAsync truncates
    /// it, so its earlier content is lost. A non-seekable destination receives bytes only after the
    /// whole catalog has been produced in a staging file.
    /// </summary>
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
        if (destination.CanSeek)
        {
            return await WriteCoreAsync(destination, plan,
                progress, cancellationToken).ConfigureAwait(false);
        }

        // Non-seekable output is staged completely and then copied to the destination.
        ValidateTemporaryBudget(plan);
        // The staging file lives in TemporaryDirectory or the system temp folder, and
        // DeleteOnClose removes it when the await using disposes the stream, whether the write
        // succeeded or failed.
        string staging = System.IO.Path.Combine(
            options.Limits.TemporaryDirectory ?? System.IO.Path.GetTempPath(),
            "renbetra-sas7bcat-" + System.Guid.NewGuid().ToString("N") + ".tmp");
        await using var stage = new System.IO.FileStream(staging, System.IO.FileMode.CreateNew,
            System.IO.FileAccess.ReadWrite, System.IO.FileShare.None, 65536,
            System.IO.FileOptions.Asynchronous | System.IO.FileOptions.DeleteOnClose);
        return await WriteCoreAsync(stage, plan,
            progress, cancellationToken, destination).ConfigureAwait(false);
    }

    /// <summary>
    /// Compares the plan's file length, which WriteCoreAsync later verifies exactly, against
    /// MaximumTemporaryBytes before anything is written, so an oversized catalog fails without
    /// creating a temporary file.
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
        // Fails up front if the working-memory limit cannot cover one pooled page buffer plus one
        // pooled buffer large enough for the largest serialized format.
        plan.Options.Limits.RequireWorking(
            WriterResourceOptions.PooledBytes(PageLength, 1) +
            WriterResourceOptions.PooledBytes(plan.MaximumBlockLength, 1));
        var reporter = new CatalogProgress(progress, plan);
        reporter.Start();
        token.ThrowIfCancellationRequested();
        // Both callers pass a seekable stream. Writing always starts from an empty stream so that
        // the final Position can be compared with plan.FileLength.
        output.Position = 0;
        output.SetLength(0);
        // ArrayPool may hand back a larger array, so every use of page and block is sliced to
        // PageLength or to the exact format length.
        byte[] page = ArrayPool<byte>.Shared.Rent(PageLength);
        byte[]? block = null;
        try
        {
            // A zero MaximumBlockLength leaves block null; AsSpan on a null array yields an empty
            // span, so the later calls still receive a valid span.
            if (plan.MaximumBlockLength != 0)
                block = ArrayPool<byte>.Shared.Rent(plan.MaximumBlockLength);
            byte[] header = SasCatalogWriteBytes.Header(plan);
            await output.WriteAsync(header, token).ConfigureAwait(false);
            int nextIndex = 0;
            // Pages before FirstDataPage hold the index. Pages 0 and 2 go out zero-filled. Page 1
            // takes up to 10 entries starting at byte 1000, and page 3 onward up to 14 entries
            // starting at byte 32, with pointers 284 bytes apart, in plan.Formats order. Page 1's
            // last pointer is 1000 + 9 × 284 = 3556; a later page's last is 32 + 13 × 284 = 3724.
            for (int pageIndex = 0; pageIndex < plan.FirstDataPage; pageIndex++)
            {
                token.ThrowIfCancellationRequested();
                // The one page buffer is reused, and clearing it keeps bytes from the previous
                // page out of unused slots.
                var view = page.AsSpan(0, PageLength); view.Clear();
                if (pageIndex == 1 || pageIndex >= 3)
                {
                    int pointer = pageIndex == 1 ? 1000 : 32;
                    int capacity = pageIndex == 1 ? 10 : 14;
                    for (int i = 0; i < capacity && nextIndex < plan.Formats.Length;
                        i++, pointer += 284)
                        SasCatalogWriteBytes.Index(page.AsSpan(), pointer, plan.Formats[nextIndex++]);
                }
                await output.WriteAsync(page.AsMemory(0, PageLength),token).ConfigureAwait(false);
                // Progress counts completed pages; no labels are placed during the index phase.
                reporter.Intermediate(pageIndex + 1, 0);
            }
            // If the plan reserved too few index pages, some format would have no index pointer,
            // so the write stops before any payload is emitted.
            if (nextIndex != plan.Formats.Length)
                throw new System.InvalidOperationException("Catalog index page planning did not cover every format.");

            // Bytes 0–15 of each payload page stay zero and content starts at offset 16.
            // physicalPage is the zero-based index of the page being filled, the same numbering
            // the index loop used, and it is compared with format.Page.
            var catalogPage = page.AsSpan(0, PageLength); catalogPage.Clear();
            int physicalPage = plan.FirstDataPage;
            int pageOffset = 16;
            long labelsPlaced = 0;
            foreach (var format in plan.Formats)
            {
                token.ThrowIfCancellationRequested();
                // With 32 bytes or fewer left, a link record plus at least one data byte cannot
                // fit, so the page is written and the next format starts at offset 16 of a fresh
                // page. For example, pageOffset 4070 leaves 26 bytes and moves on.
                if (PageLength - pageOffset <= CatalogPayloadOffset)
                {
                    await output.WriteAsync(page.AsMemory(0, PageLength),token).ConfigureAwait(false);
                    reporter.Intermediate(++physicalPage, labelsPlaced);
                    page.AsSpan(0, PageLength).Clear(); pageOffset = 16;
                }
                // The index pages already carry these Page and Position values. Any disagreement
                // would leave an index pointer aimed at the wrong bytes, so the write stops
                // instead.
                if (format.Page != physicalPage || format.Position != pageOffset)
                    throw new System.InvalidOperationException("Catalog payload position disagrees with its index pointer.");
                // The whole format is serialized into block first and then copied out in
                // page-sized chunks.
                SasCatalogWriteBytes.Format(block.AsSpan(), format, token);
                int consumed = 0;
                while (consumed < format.Length)
                {
                    token.ThrowIfCancellationRequested();
                    // Each chunk takes the smaller of what is left of the format and what the page
                    // holds after a 32-byte link. A 5000-byte format at offset 16 puts 4096 − 16 −
                    // 32 = 4048 bytes here and the remaining 952 on the next page, leaving that
                    // page's offset at 16 + 32 + 952 = 1000.
                    int capacity = System.Math.Min(format.Length - consumed,
                        PageLength - pageOffset - CatalogPayloadOffset);
                    bool continues = consumed + capacity < format.Length;
                    // A continuing chunk's link carries physicalPage + 2, one more than the index
                    // the next page will receive, and a final chunk's link carries 0. checked
                    // turns an overflow into an exception instead of a wrapped value.
                    SasCatalogWriteBytes.Link(page.AsSpan(), pageOffset, capacity,
                        continues ? checked(physicalPage + 2) : 0);
                    block.AsSpan(consumed, capacity)
                        .CopyTo(page.AsSpan(pageOffset + CatalogPayloadOffset, capacity));
                    pageOffset += CatalogPayloadOffset + capacity; consumed += capacity;
                    // A continuing chunk always fills the page to its end, so the page is written
                    // now and the chunk loop resumes at offset 16 of the next one.
                    if (continues)
                    {
                        await output.WriteAsync(
                            page.AsMemory(0, PageLength),token).ConfigureAwait(false);
                        reporter.Intermediate(++physicalPage, labelsPlaced);
                        page.AsSpan(0, PageLength).Clear(); pageOffset = 16;
                    }
                }
                // Counts whole formats placed so far, which feeds the entries figure in progress
                // reports.
                labelsPlaced++;
            }
            // The last payload page is always written, even when empty because there were no
            // formats, so the file ends on a full page.
            await output.WriteAsync(page.AsMemory(0, PageLength),token).ConfigureAwait(false);
            // physicalPage is zero-based, hence the + 1 against PageCount. A mismatch in page
            // count or byte length means the emitted bytes disagree with the plan, and the output
            // is rejected.
            if (physicalPage + 1 != plan.PageCount || output.Position != plan.FileLength)
                throw new System.InvalidOperationException("Catalog output differs from planned file geometry.");
            await output.FlushAsync(token).ConfigureAwait(false);
            // Only the staged non-seekable path passes copyDestination; the finished bytes are
            // rewound and copied in one pass.
            if (copyDestination is not null)
            {
                output.Position = 0;
                await output.CopyToAsync(copyDestination, token).ConfigureAwait(false);
                await copyDestination.FlushAsync(token).ConfigureAwait(false);
            }
            // Plan diagnostics are reported only after every byte has been written and copied, so
            // a failed write reports none.
            foreach (var diagnostic in plan.Diagnostics)
            {
                token.ThrowIfCancellationRequested();
                plan.Options.Diagnostics?.Report(diagnostic);
            }
            token.ThrowIfCancellationRequested();
            reporter.Complete();
            // Progress callbacks may request cancellation; re-check before returning a result.
            token.ThrowIfCancellationRequested();
            // The format, label and page counts come straight from the plan, which the checks
            // above confirmed matches the output.
            return new Sas7bcatWriteResult(plan.Formats.Length,
                plan.LabelCount, (long)plan.PageCount, plan.Diagnostics);
        }
        finally
        {
            // The buffers return to the pool on every exit, including cancellation and the
            // geometry exceptions.
            if (block is not null) ArrayPool<byte>.Shared.Return(block);
            ArrayPool<byte>.Shared.Return(page);
        }
    }

    /// <summary>
    /// Throttles catalog progress to at most one intermediate report per 100 ms. When a sink
    /// exists, the start and completion reports are always sent; with no sink, every call returns
    /// at once.
    /// </summary>
    private sealed class CatalogProgress
    {
        private readonly System.IProgress<Sas7bcatProgress>? _sink;
        private readonly SasCatalogWritePlan _plan;
        /// <summary>
        /// Stopwatch timestamp of the last report, set only when a sink exists.
        /// </summary>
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
            if (System.Diagnostics.Stopwatch.GetElapsedTime(_last, now).TotalMilliseconds < 100) return;
            // Bytes are estimated as 8192 plus the whole pages written, not read from the stream;
            // for example, 3 pages report 8192 + 3 × 4096 = 20480.
            _last = now; _sink.Report(Value(pages, entries, 8192L + pages * (long)PageLength));
        }
        /// <summary>
        /// Completion reports the planned totals rather than counted values, which WriteCoreAsync
        /// has already verified against the output.
        /// </summary>
        internal void Complete() => _sink?.Report(Value(_plan.PageCount,_plan.Formats.Length,_plan.FileLength));
        /// <summary>
        /// The catalog is always reported as pass 1 of 1 in the WritingCatalog phase, with totals
        /// taken from the plan.
        /// </summary>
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
    /// <summary>
    /// Unlike integer inference above, this conversion defaults to on.
    /// </summary>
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
    /// <summary>
    /// Defaults to on.
    /// </summary>
    public bool IncludeMissingCompanions { get; init; } = true;
    /// <summary>Materializes at most this many data rows at a time.</summary>
    public int BatchSize { get; init; } = 65536;
    /// <summary>
    /// Defaults to off, unlike IncludeMissingCompanions.
    /// </summary>
    public bool IncludeDeletedRows { get; init; }
}


/// <summary>
/// The public entry points differ only in path versus stream and single batch versus batch stream.
/// Each passes nulls for the unused alternatives to AutomaticAsync, or, for prepared plans, to
/// WriteOutputsAsync.
/// </summary>
public static class Sas7bdatWriter
{
  /// <summary>
  /// The single batch stays caller-owned: the write paths read it directly and never dispose it,
  /// and it is read twice when character widths must be inferred.
  /// </summary>
  public static ValueTask<SasWriteResult> WriteAsync(string path, DataFrameDescription metadata, RecordBatch batch, SasWriterOptions? options = null, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(batch);

    return AutomaticAsync(path, null, null, metadata, batch, null, options ?? new(), progress, cancellationToken);
  }

  /// <summary>
  /// The stream is read once when no analysis or inference is needed; otherwise it is prepared or
  /// spooled so that its rows can be replayed.
  /// </summary>
  public static ValueTask<SasWriteResult> WriteAsync(string path, DataFrameDescription metadata, IArrowArrayStream batches, SasWriterOptions? options = null, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(batches);

    return AutomaticAsync(path, null, null, metadata, null, batches, options ?? new(), progress, cancellationToken);
  }

  public static ValueTask<SasWriteResult> WriteAsync(Stream destination, DataFrameDescription metadata, RecordBatch batch, SasWriterOptions? options = null, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(batch);

    return AutomaticAsync(null, destination, null, metadata, batch, null, options ?? new(), progress, cancellationToken);
  }

  public static ValueTask<SasWriteResult> WriteAsync(Stream destination, DataFrameDescription metadata, IArrowArrayStream batches, SasWriterOptions? options = null, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(batches);

    return AutomaticAsync(null, destination, null, metadata, null, batches, options ?? new(), progress, cancellationToken);
  }

  /// <summary>
  /// Writes one dataset without a catalog through a budgeted sibling temporary, renaming it over
  /// the target only after RunAsync succeeds and cancellation is checked again.
  /// </summary>
  internal static async ValueTask<SasWriteResult> WriteNativeAsync(string path, DataFrameDescription metadata, RecordBatch? single, IArrowArrayStream? input, SasWriterOptions options, IProgress<SasWriterProgress>? progress, CancellationToken token)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(path);

    token.ThrowIfCancellationRequested();

    string target = Path.GetFullPath(path);

    if(!options.Overwrite && File.Exists(target))
    {
      throw new IOException("The SAS output already exists; set Overwrite explicitly to replace it.");
    }

    // The column layout comes from the schema of whichever input was supplied; no data has been
    // read yet.
    SasWritePlan plan = new(metadata, single?.Schema ?? input!.Schema, options);

    // A budget already shared by a paired or prepared write is reused, so all of its temporary
    // files count against one limit; otherwise a fresh budget is built from the limits.
    WriterTemporaryBudget budget = options.SharedBudget ?? new(options.Limits);

    string temporary = Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
    bool published = false;

    try
    {
      SasWriteResult result;

      // The file is wrapped with the budget and MaximumTemporaryBytes, and the end of the using
      // closes it before the rename.
      using(WriterBudgetedStream output = new(new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.Asynchronous), budget, options.Limits.MaximumTemporaryBytes))
      {
        result = await RunAsync(output, plan, single, input, budget, progress, token).ConfigureAwait(false);
      }

      token.ThrowIfCancellationRequested();

      File.Move(temporary, target, options.Overwrite);

      published = true;

      return result;
    }
    finally
    {
      // Runs on any failure; File.Delete is a no-op for a file that is already gone.
      if(!published)
      {
        File.Delete(temporary);
      }
    }
  }

  /// <summary>
  /// Unlike the path overload there is no temporary or rename: bytes go straight to the
  /// destination, or through RunAsync's staging file when it cannot seek.
  /// </summary>
  internal static async ValueTask<SasWriteResult> WriteNativeAsync(Stream destination, DataFrameDescription metadata, RecordBatch? single, IArrowArrayStream? input, SasWriterOptions options, IProgress<SasWriterProgress>? progress, CancellationToken token)
  {
    ArgumentNullException.ThrowIfNull(destination);

    // The position-zero rule matters because RunAsync later seeks to absolute offsets, including 0
    // for the header.
    if(!destination.CanWrite || (destination.CanSeek && destination.Position != 0))
    {
      throw new ArgumentException("SAS output must be writable and, when seekable, positioned at zero.", nameof(destination));
    }

    token.ThrowIfCancellationRequested();

    SasWritePlan plan = new(metadata, single?.Schema ?? input!.Schema, options);
    WriterTemporaryBudget budget = options.SharedBudget ?? new(options.Limits);

    return await RunAsync(destination, plan, single, input, budget, progress, token).ConfigureAwait(false);
  }

  /// <summary>
  /// Produces the dataset in three stages: an optional inference pass, a row pass that packs every
  /// row into pages after a placeholder header, and a back-patch of the row-size bytes and the page
  /// count. The spool and staging files draw on the shared budget and are disposed on every exit.
  /// </summary>
  private static async ValueTask<SasWriteResult> RunAsync(Stream destination, SasWritePlan plan, RecordBatch? single, IArrowArrayStream? input, WriterTemporaryBudget budget, IProgress<SasWriterProgress>? progress, CancellationToken token)
  {
    // A streamed input that needs width inference is spooled during the first pass and replayed for the write.
    WriterTemporaryFile? spool = plan.NeedsInference && input is not null ? new(plan.Options.Limits.TemporaryDirectory, budget, plan.Options.Limits.MaximumTemporaryBytes) : null;
    // A non-seekable destination receives the finished container from a temporary copy.
    WriterTemporaryFile? staging = destination.CanSeek ? null : new(plan.Options.Limits.TemporaryDirectory, budget, plan.Options.Limits.MaximumTemporaryBytes);
    // The two 32767-element scratch buffers are rented only when some column is character;
    // otherwise they stay null.
    byte[]? encoded = plan.Columns.Any(column => column.IsCharacter) ? ArrayPool<byte>.Shared.Rent(32767) : null;
    char[]? characters = plan.Columns.Any(column => column.IsCharacter) ? ArrayPool<char>.Shared.Rent(32767) : null;
    byte[]? row = null;

    try
    {
      if(plan.NeedsInference)
      {
        // InferAsync touches characters and encoded only for character columns, so the
        // null-forgiving arguments are never dereferenced when no character column exists.
        await InferAsync(plan, single, input, spool?.Stream, characters!, encoded!, progress, token).ConfigureAwait(false);
      }

      // Geometry is finalized after inference, which may have widened character columns.
      plan.FinishGeometry();

      SasWriteMetadata metadata = new(plan, token);
      using ArrowStreamReader? replay = spool is null ? null : new ArrowStreamReader(spool.Stream, true);
      // Writing goes to staging whenever the destination cannot seek, because the header and
      // row-size bytes are rewritten in place at the end.
      Stream output = staging?.Stream ?? destination;
      NativeProgress reporter = new(progress, SasWriterPhase.Writing);
      reporter.Start();

      token.ThrowIfCancellationRequested();

      // Reserve the header at position zero, write the row pages after it, then return to the start and
      // publish the final page count.
      byte[] header = SasNativeWriteHeader.Create(plan, 0);
      // The header starts as a placeholder built with 0 and is rewritten below once the page count
      // is known.
      await output.WriteAsync(header, token).ConfigureAwait(false);

      using SasWritePages pages = new(plan, metadata, output);
      await pages.StartAsync(token).ConfigureAwait(false);
      // Rented only after geometry is finished, so it is sized by the final RowLength.
      row = ArrayPool<byte>.Shared.Rent(plan.RowLength);
      long rows = 0;
      // The spool replay takes precedence over the original stream, which inference already
      // consumed; a lone batch is handled through singleUsed.
      IArrowArrayStream? source = (IArrowArrayStream?)replay ?? input;
      bool singleUsed = false;

      while(true)
      {
        token.ThrowIfCancellationRequested();

        // With no stream, the single batch is returned on the first iteration and null afterwards.
        // singleUsed is set unconditionally, so the second iteration ends the loop.
        RecordBatch? batch = source is null ? (singleUsed ? null : single) : await source.ReadNextRecordBatchAsync(token).ConfigureAwait(false);
        singleUsed = true;
        if(batch is null)
        {
          break;
        }

        try
        {
          // Each batch is checked against the plan before its values are bound, so a batch that
          // does not fit fails before any of its rows are written.
          plan.ValidateBatch(batch);

          SasWriteValues[] values = new SasWriteValues[plan.Columns.Length];
          for(int index = 0; index < values.Length; index++)
          {
            values[index] = new(plan, plan.Columns[index], batch);
          }

          for(int i = 0; i < batch.Length; i++)
          {
            // Cancellation and throttled progress are checked when i & 1023 is 0, at rows 0, 1024,
            // 2048 and so on, rather than on every row.
            if((i & 1023) == 0)
            {
              token.ThrowIfCancellationRequested();
              reporter.Intermediate(rows, output.Position);
            }

            FillRow(plan, values, i, row, characters, encoded);

            // AppendAsync receives exactly RowLength bytes because the rented row may be longer.
            await pages.AppendAsync(row.AsMemory(0, plan.RowLength), token).ConfigureAwait(false);

            // checked makes a row-count overflow throw instead of wrapping.
            rows = checked(rows + 1);
          }
        }
        finally
        {
          // Stream batches are owned and disposed here; the caller's single batch is left alone.
          if(source is not null)
          {
            batch.Dispose();
          }
        }
      }

      // Completing the pages supplies the first and last data page and block that
      // metadata.Complete needs before RowSizeBytes is written.
      await pages.CompleteAsync(token).ConfigureAwait(false);
      metadata.Complete(rows, pages.FirstDataPage, pages.FirstDataBlock, pages.LastDataPage, pages.LastDataBlock);

      // The end position is saved before the stream seeks backwards twice. SetLength and the final
      // Position restore it, so the copy or the caller sees the full container.
      long length = output.Position;
      output.Position = metadata.RowSizeOffset;
      await output.WriteAsync(metadata.RowSizeBytes, token).ConfigureAwait(false);
      // Offset 208 of the header receives the final PagesWritten before the header is rewritten at
      // position zero.
      SasWriteMetadata.W8(header, 208, pages.PagesWritten);
      output.Position = 0;
      await output.WriteAsync(header, token).ConfigureAwait(false);
      output.SetLength(length);
      output.Position = length;
      await output.FlushAsync(token).ConfigureAwait(false);

      // Null character values were counted while rows were filled; one diagnostic per affected
      // column is added only now.
      foreach(SasWriteColumn column in plan.Columns)
      {
        if(column.NullStrings != 0)
        {
          plan.Diagnostics.Add(new("NullStringWrittenAsBlank", $"Null values in '{column.Name}' were written as SAS blank character missing values.", column.NullStrings));
        }
      }

      // Diagnostics reach the options sink only after the container is complete and flushed.
      foreach(SasWriteDiagnostic diagnostic in plan.Diagnostics)
      {
        token.ThrowIfCancellationRequested();
        plan.Options.Diagnostics?.Report(diagnostic);
      }

      token.ThrowIfCancellationRequested();

      // Staged bytes are copied only after every patch, so a non-seekable destination never sees
      // the placeholder header.
      if(staging is not null)
      {
        staging.Stream.Position = 0;
        await staging.Stream.CopyToAsync(destination, token).ConfigureAwait(false);
      }

      await destination.FlushAsync(token).ConfigureAwait(false);
      // Completion carries the final row count and the container length.
      reporter.Complete(rows, length);

      token.ThrowIfCancellationRequested();

      // ToArray snapshots the diagnostics, so later additions to plan.Diagnostics do not show
      // through the result.
      return new(rows, plan.Options.Compression, pages.PagesWritten, System.Array.AsReadOnly(plan.Diagnostics.ToArray()))
      {
        Conversion = plan.Options.ConversionPlan?.Report
      };
    }
    finally
    {
      // Pooled buffers are returned and temporary files disposed on success, failure or
      // cancellation.
      if(row is not null)
      {
        ArrayPool<byte>.Shared.Return(row);
      }
      if(encoded is not null)
      {
        ArrayPool<byte>.Shared.Return(encoded);
      }
      if(characters is not null)
      {
        ArrayPool<char>.Shared.Return(characters);
      }

      staging?.Dispose();
      spool?.Dispose();
    }
  }

  /// <summary>
  /// Clears the whole row first so that bytes not covered by any column are zero, then has each
  /// column's value source write row index into its own Offset/Width slice.
  /// </summary>
  private static void FillRow(SasWritePlan plan, SasWriteValues[] values, int index, byte[] row, char[] characters, byte[] encoded)
  {
    row.AsSpan(0, plan.RowLength).Clear();
    for(int column = 0; column < values.Length; column++)
    {
      SasWriteColumn definition = plan.Columns[column];
      values[column].Write(index, row.AsSpan(definition.Offset, definition.Width), characters, encoded);
    }
  }
  /// <summary>
  /// Makes one pass to size character columns: InferWidth columns grow to the widest value seen,
  /// and fixed widths reject longer values. Values of length 3, 7 and 5 leave an inferred column
  /// that started below 7 at width 7. For streamed input, each batch that passes is also written to
  /// the spool, which is rewound at the end for RunAsync to replay.
  /// </summary>
  private static async ValueTask InferAsync(SasWritePlan plan, RecordBatch? single, IArrowArrayStream? input, Stream? spool, char[] characters, byte[] encoded, IProgress<SasWriterProgress>? progress, CancellationToken token)
  {
    NativeProgress reporter = new(progress, SasWriterPhase.Preparing);
    reporter.Start();

    token.ThrowIfCancellationRequested();

    using ArrowStreamWriter? writer = spool is null ? null : new ArrowStreamWriter(spool, plan.Schema, true);

    if(writer is not null)
    {
      await writer.WriteStartAsync(token).ConfigureAwait(false);
    }

    long rows = 0;
    bool singleUsed = false;

    while(true)
    {
      token.ThrowIfCancellationRequested();

      RecordBatch? batch = input is null ? (singleUsed ? null : single) : await input.ReadNextRecordBatchAsync(token).ConfigureAwait(false);
      singleUsed = true;

      if(batch is null)
      {
        break;
      }

      try
      {
        plan.ValidateBatch(batch);

        foreach(SasWriteColumn column in plan.Columns)
        {
          if(!column.IsCharacter)
          {
            continue;
          }

          SasWriteValues measured = new(plan, column, batch);
          for(int i = 0; i < batch.Length; i++)
          {
            if((i & 1023) == 0)
            {
              token.ThrowIfCancellationRequested();
            }

            // Width is the length Character returns, using the same scratch buffers as the write
            // pass.
            int width = measured.Character(i, characters, encoded).Length;
            if(column.InferWidth)
            {
              column.Width = Math.Max(column.Width, width);
            }
            else if(width > column.Width)
            {
              // Fixed Character definitions must never truncate at write time, so they are validated before
              // the container metadata is written.
              throw new ArgumentException($"Character value exceeds the declared SAS width of '{column.Name}'.");
            }
          }
        }

        // A batch is spooled only after all of its character values pass the width check.
        if(writer is not null)
        {
          await writer.WriteRecordBatchAsync(batch, token).ConfigureAwait(false);
        }
        rows = checked(rows + batch.Length);
        // Progress is reported once per batch, with the spool's length as the byte figure, or 0
        // when not spooling.
        reporter.Intermediate(rows, spool?.Length ?? 0);
      }
      finally
      {
        if(input is not null)
        {
          batch.Dispose();
        }
      }
    }

    // WriteEndAsync closes the Arrow stream; flushing and rewinding leave the spool readable from
    // its start, and leaveOpen keeps disposing the writer from closing it.
    if(writer is not null)
    {
      await writer.WriteEndAsync(token).ConfigureAwait(false);
      await spool!.FlushAsync(token).ConfigureAwait(false);
      spool.Position = 0;
    }

    token.ThrowIfCancellationRequested();
    reporter.Complete(rows, spool?.Length ?? 0);

    token.ThrowIfCancellationRequested();
  }

  /// <summary>Analyzes an Arrow stream once under the same strict missing-value policy used by WriteAsync.</summary>
  public static ValueTask<PreparedWriterPlan> PrepareAsync(PreparedWriterInput input, SasWriterOptions? options = null, IProgress<WriterPreparationProgress>? progress = null, CancellationToken cancellationToken = default) =>
    WriterPlanPreparation.PrepareAsync(input, WriterMissingTarget.Sas, options ?? new(), progress, cancellationToken, true);

  /// <summary>Actual-writes one reusable source and one exact plan previously prepared from the same source/options.</summary>
  public static async ValueTask<SasWriteResult> WriteAsync(string path, PreparedWriterInput input, PreparedWriterPlan plan, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    // The plan is validated against this input and the SAS missing-value target before replay
    // opens, so a plan built for another source or target is rejected without writing.
    ArgumentNullException.ThrowIfNull(plan);
    plan.Validate(input, WriterMissingTarget.Sas);
    using IArrowArrayStream batches = input.OpenReplay();
    // Options come from the prepared plan itself; this overload takes none.
    return await WriteOutputsAsync(path, null, null, input.Metadata, null, batches, (SasWriterOptions)plan.Options, progress, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// No catalog destination is passed, so WriteOutputsAsync rejects a plan whose options define
  /// value labels.
  /// </summary>
  public static ValueTask<SasWriteResult> WriteAsync(Stream destination, PreparedWriterInput input, PreparedWriterPlan plan, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default) =>
    WriteAsync(destination, (Stream?)null, input, plan, progress, cancellationToken);

  /// <summary>
  /// Actual-writes a base dataset and its companion catalog from one reusable Arrow source and one exact plan.
  /// Dataset bytes are committed only after their catalog has been written.
  /// </summary>
  public static async ValueTask<SasWriteResult> WriteAsync(Stream destination, Stream? catalogDestination, PreparedWriterInput input, PreparedWriterPlan plan, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(plan);
    plan.Validate(input, WriterMissingTarget.Sas);
    using IArrowArrayStream batches = input.OpenReplay();
    return await WriteOutputsAsync(null, destination, catalogDestination, input.Metadata, null, batches, (SasWriterOptions)plan.Options, progress, cancellationToken).ConfigureAwait(false);
  }

  /// <summary>
  /// These overloads route as the stream overloads above do, plus a separate stream for the
  /// catalog.
  /// </summary>
  public static ValueTask<SasWriteResult> WriteAsync(Stream destination, Stream? catalogDestination, DataFrameDescription metadata, RecordBatch batch, SasWriterOptions? options = null, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(batch);

    return AutomaticAsync(null, destination, catalogDestination, metadata, batch, null, options ?? new(), progress, cancellationToken);
  }

  public static ValueTask<SasWriteResult> WriteAsync(Stream destination, Stream? catalogDestination, DataFrameDescription metadata, IArrowArrayStream batches, SasWriterOptions? options = null, IProgress<SasWriterProgress>? progress = null, CancellationToken cancellationToken = default)
  {
    ArgumentNullException.ThrowIfNull(batches);

    return AutomaticAsync(null, destination, catalogDestination, metadata, null, batches, options ?? new(), progress, cancellationToken);
  }

  /// <summary>
  /// Decides how much analysis the source needs before writing. It needs none when a conversion
  /// plan exists or no conversion is needed; a single batch gets an in-memory discovery pass;
  /// declared types are used when they suffice; otherwise the stream is captured whole, analyzed,
  /// and replayed.
  /// </summary>
  private static async ValueTask<SasWriteResult> AutomaticAsync(string? path, Stream? destination, Stream? catalogDestination, DataFrameDescription metadata, RecordBatch? single, IArrowArrayStream? batches, SasWriterOptions options, IProgress<SasWriterProgress>? progress, CancellationToken token)
  {
    // Every write path uses one snapshot of the resource limits and one shared temporary budget.
    options = options.WithResources(options.Limits.Snapshot());
    ArgumentNullException.ThrowIfNull(metadata);
    ValidateDestinations(path, destination, catalogDestination, options);

    Schema schema = single?.Schema ?? batches!.Schema;
    MissingValueConversionOptions request = options.MissingValueConversion ?? new();
    WriterTemporaryBudget budget = options.SharedBudget ?? new(options.Limits);
    // From here on, the options carry the shared budget and the resolved strict missing columns,
    // so every later step sees the same values.
    options = options.WithBudget(budget, WriterPlanPreparation.ResolveStrictMissingColumns(metadata, schema, request, options.MissingValueConversion is null ? null : request.MissingColumns));
    IProgress<WriterPreparationProgress>? preparation = WriterPreparationProgressAdapters.ForSas(progress, validate: true);

    // Explicit desired types and no missing values retain native one-pass date conversion and progress reporting.
    // Missing-value requests must not write anything until a complete source analysis has succeeded.
    if(options.ConversionPlan is not null || !WriterPlanPreparation.NeedsConversion(metadata, schema, WriterMissingTarget.Sas, options.MissingValueConversion ?? new(), options.MissingValueConversion?.MissingColumns))
    {
      return await WriteOutputsAsync(path, destination, catalogDestination, metadata, single, batches, options, progress, token).ConfigureAwait(false);
    }

    if(destination is not null && !destination.CanWrite)
    {
      throw new ArgumentException("The destination must be writable.", nameof(destination));
    }

    // The single batch is already in memory, so discovery scans it directly and the write reuses
    // it. Values that cannot be represented throw their report before anything is written.
    if(single is not null)
    {
      (WriterMissingPlan missing, int[] byteCounts) = await WriterPlanPreparation.DiscoverAsync(metadata, schema, single, null, WriterMissingTarget.Sas, options, budget, preparation, options.Limits.MaximumRowBytes, token).ConfigureAwait(false);
      if(!missing.CanWrite)
      {
        throw new MissingValueConversionException(missing.Report);
      }

      SasWriterOptions prepared = (SasWriterOptions)WriterPreparedOptions.Create(metadata, schema, options, missing, byteCounts, budget);
      return await WriteOutputsAsync(path, destination, catalogDestination, metadata, single, null, prepared, progress, token).ConfigureAwait(false);
    }

    // When declared column types are enough to build the options without reading data, the stream
    // is written in one pass.
    if(WriterPlanPreparation.TryPrepareDeclared(metadata, schema, WriterMissingTarget.Sas, options, budget, token) is SasWriterOptions declaredOptions)
    {
      return await WriteOutputsAsync(path, destination, catalogDestination, metadata, null, batches, declaredOptions, progress, token).ConfigureAwait(false);
    }

    using PreparedWriterInput input = await WriterInputPreparation.PrepareAsync(metadata, batches!, options.Limits, preparation, token).ConfigureAwait(false);
    // The stream has already been captured into a reusable input. The plan comes from a complete
    // analysis of it, and the prepared overloads validate the plan and replay the input.
    PreparedWriterPlan plan = await WriterPlanPreparation.PrepareAsync(input, WriterMissingTarget.Sas, options, preparation, token).ConfigureAwait(false);
    return path is null
      ? await WriteAsync(destination!, catalogDestination, input, plan, progress, token).ConfigureAwait(false)
      : await WriteAsync(path, input, plan, progress, token).ConfigureAwait(false);
  }

  /// <summary>
  /// Without value labels this is a plain dataset write. With labels, the catalog is written before
  /// the dataset and the two results are merged; a non-seekable catalog stream is staged and
  /// receives its bytes only after the dataset write succeeds.
  /// </summary>
  private static async ValueTask<SasWriteResult> WriteOutputsAsync(string? path, Stream? destination, Stream? catalogDestination, DataFrameDescription metadata, RecordBatch? single, IArrowArrayStream? input, SasWriterOptions options, IProgress<SasWriterProgress>? progress, CancellationToken token)
  {
    ValidateDestinations(path, destination, catalogDestination, options);
    SasCatalogWriteDefinition? catalog = CatalogDefinition(options);
    if(catalog is null)
    {
      return path is null
        ? await WriteNativeAsync(destination!, metadata, single, input, options, progress, token).ConfigureAwait(false)
        : await WriteNativeAsync(path, metadata, single, input, options, progress, token).ConfigureAwait(false);
    }

    // The catalog shares the dataset's encoding, timestamps and resource limits.
    Sas7bcatWriterOptions catalogOptions = new()
    {
      TextEncoding = options.Encoding,
      Created = options.Definition?.Created,
      Modified = options.Definition?.Modified,
      Resources = options.Limits
    };

    if(path is not null)
    {
      return await WritePairAsync(path, metadata, single, input, options, catalog, catalogOptions, progress, token).ConfigureAwait(false);
    }

    if(catalogDestination is null)
    {
      throw new ArgumentException("Value labels require a catalog destination stream when writing a dataset stream.", nameof(catalogDestination));
    }
    if(ReferenceEquals(destination, catalogDestination))
    {
      throw new ArgumentException("The dataset and catalog must use different destination streams.");
    }

    WriterTemporaryBudget budget = options.SharedBudget ?? new(options.Limits);
    options = options.WithBudget(budget, null);
    WriterTemporaryFile? staging = catalogDestination.CanSeek ? null : new(options.Limits.TemporaryDirectory, budget, options.Limits.MaximumTemporaryBytes);
    try
    {
      Sas7bcatWriteResult catalogResult = await Sas7bcatWriter.WriteAsync(staging is null ? catalogDestination : staging.Stream, catalog, catalogOptions, cancellationToken: token).ConfigureAwait(false);
      // The dataset's Writing-complete report is held back, so callers see completion only after
      // the catalog has been copied, flushed and merged.
      DeferredSasCompletion? completion = progress is null ? null : new(progress);
      SasWriteResult result = await WriteNativeAsync(destination!, metadata, single, input, options, completion, token).ConfigureAwait(false);
      if(staging is not null)
      {
        staging.Stream.Position = 0;
        await staging.Stream.CopyToAsync(catalogDestination, token).ConfigureAwait(false);
      }
      await catalogDestination.FlushAsync(token).ConfigureAwait(false);
      result = AttachCatalog(result, catalogResult, null, options, token);

      token.ThrowIfCancellationRequested();
      completion?.Complete();
      token.ThrowIfCancellationRequested();

      return result;
    }
    finally
    {
      staging?.Dispose();
    }
  }

  /// <summary>
  /// Runs in AutomaticAsync and again in WriteOutputsAsync, so the prepared-plan overloads get the
  /// same checks. A path must be non-blank and, without Overwrite, absent. A stream must be
  /// writable and, if seekable, at position zero, and an optional catalog stream must be writable
  /// and a different object.
  /// </summary>
  private static void ValidateDestinations(string? path, Stream? destination, Stream? catalog, SasWriterOptions options)
  {
    if(path is not null)
    {
      ArgumentException.ThrowIfNullOrWhiteSpace(path);
      if(!options.Overwrite && File.Exists(path))
      {
        throw new IOException("The SAS output already exists; set Overwrite explicitly to replace it.");
      }
      return;
    }

    ArgumentNullException.ThrowIfNull(destination);
    if(!destination.CanWrite || (destination.CanSeek && destination.Position != 0))
    {
      throw new ArgumentException("SAS output must be writable and, when seekable, positioned at zero.", nameof(destination));
    }
    if(catalog is not null && (!catalog.CanWrite || ReferenceEquals(destination, catalog)))
    {
      throw new ArgumentException("The catalog must be a separate writable stream.", nameof(catalog));
    }
  }

  /// <summary>
  /// Collects one format per distinct label-table name, skipping columns with no labels or an empty
  /// table. Normalized names are compared ignoring case, so two columns may share a name only if
  /// both are character or both numeric and their labels match in the same order; the first one
  /// seen is kept. null means no catalog is written.
  /// </summary>
  internal static SasCatalogWriteDefinition? CatalogDefinition(SasWriterOptions options)
  {
    Dictionary<string, SasCatalogWriteFormat> formats = new(StringComparer.OrdinalIgnoreCase);
    foreach(SasWriteColumnDefinition column in options.Definition?.Columns.Values ?? [])
    {
      SasCatalogWriteFormat? labels = column.ValueLabels;
      if(labels is not null && labels.Labels.Count != 0)
      {
        string name = SasCatalogWritePlan.NormalizeName(labels.Name, labels.IsCharacter);
        if(formats.TryGetValue(name, out SasCatalogWriteFormat? existing))
        {
          if(existing.IsCharacter != labels.IsCharacter || !existing.Labels.SequenceEqual(labels.Labels))
          {
            throw new ArgumentException("Conflicting label tables use the same SAS format name.");
          }
        }
        else
        {
          formats.Add(name, labels);
        }
      }
    }
    return formats.Count == 0 ? null : new() { Formats = [.. formats.Values] };
  }

  /// <summary>
  /// Writes the catalog and then the dataset into sibling temporaries that share one budget, closes
  /// both, and only then publishes the pair. The finally deletes the temporaries, which no longer
  /// exist after a successful publish.
  /// </summary>
  private static async ValueTask<SasWriteResult> WritePairAsync(string path, DataFrameDescription metadata, RecordBatch? single, IArrowArrayStream? input, SasWriterOptions options, SasCatalogWriteDefinition catalog, Sas7bcatWriterOptions catalogOptions, IProgress<SasWriterProgress>? progress, CancellationToken token)
  {
    string dataPath = Path.GetFullPath(path);
    // The default catalog path is the dataset path with its extension replaced, so data.sas7bdat
    // becomes data.sas7bcat.
    string catalogPath = Path.GetFullPath(options.CatalogPath ?? Path.ChangeExtension(dataPath, ".sas7bcat"));
    // Comparing paths while ignoring case rejects two spellings of one file on a case-insensitive
    // file system.
    if(string.Equals(dataPath, catalogPath, StringComparison.OrdinalIgnoreCase))
    {
      throw new ArgumentException("Dataset and catalog paths must be different.");
    }

    // Both targets are checked up front so that a pair which would fail on either does no work.
    if(!options.Overwrite && (File.Exists(dataPath) || File.Exists(catalogPath)))
    {
      throw new IOException("An output file exists; set Overwrite to replace the dataset/catalog pair.");
    }

    string dataTemporary = SiblingTemporary(dataPath);
    string catalogTemporary = SiblingTemporary(catalogPath);
    WriterTemporaryBudget budget = options.SharedBudget ?? new(options.Limits);
    options = options.WithBudget(budget, null);
    try
    {
      SasWriteResult result;
      using(WriterBudgetedStream data = new(new FileStream(dataTemporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.Asynchronous), budget, options.Limits.MaximumTemporaryBytes))
      using(WriterBudgetedStream labels = new(new FileStream(catalogTemporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 65536, FileOptions.Asynchronous), budget, options.Limits.MaximumTemporaryBytes))
      {
        Sas7bcatWriteResult catalogResult = await Sas7bcatWriter.WriteAsync(labels, catalog, catalogOptions, cancellationToken: token).ConfigureAwait(false);
        DeferredSasCompletion? completion = progress is null ? null : new(progress);
        result = await WriteNativeAsync(data, metadata, single, input, options, completion, token).ConfigureAwait(false);
        await labels.FlushAsync(token).ConfigureAwait(false);
        await data.FlushAsync(token).ConfigureAwait(false);
        result = AttachCatalog(result, catalogResult, catalogPath, options, token);

        token.ThrowIfCancellationRequested();
        completion?.Complete();
        token.ThrowIfCancellationRequested();
      }
      // Publishing runs after the using block has closed both files.
      PublishPair(dataTemporary, dataPath, catalogTemporary, catalogPath, options.Overwrite);
      return result;
    }
    finally
    {
      File.Delete(dataTemporary);
      File.Delete(catalogTemporary);
    }
  }

  /// <summary>
  /// Throttles intermediate reports to at most one per 100 ms. When a sink exists, the start report
  /// at zero and the completion report marked complete are always sent.
  /// </summary>
  private sealed class NativeProgress(IProgress<SasWriterProgress>? progress, SasWriterPhase phase)
  {
    private long _last;

    internal void Start()
    {
      if(progress is not null)
      {
        _last = Stopwatch.GetTimestamp();
        progress.Report(new(phase, 0, 0, false));
      }
    }

    internal void Intermediate(long rows, long bytes)
    {
      if(progress is null)
      {
        return;
      }

      long now = Stopwatch.GetTimestamp();
      if(Stopwatch.GetElapsedTime(_last, now) >= TimeSpan.FromMilliseconds(100))
      {
        progress.Report(new(phase, rows, bytes, false));
        _last = now;
      }
    }

    internal void Complete(long rows, long bytes) => progress?.Report(new(phase, rows, bytes, true));
  }
  /// <summary>
  /// Turns each catalog diagnostic into a dataset diagnostic with a count of 1 and reports it as it
  /// is copied. Returns a copy of the result with the catalog result, its path (null for streams)
  /// and the merged diagnostics, dataset ones first.
  /// </summary>
  private static SasWriteResult AttachCatalog(SasWriteResult result, Sas7bcatWriteResult catalog, string? path, SasWriterOptions options, CancellationToken token)
  {
    List<SasWriteDiagnostic> diagnostics = [.. result.Diagnostics];
    foreach(Sas7bcatDiagnostic diagnostic in catalog.Diagnostics)
    {
      SasWriteDiagnostic copied = new(diagnostic.Code, diagnostic.Message, 1);
      diagnostics.Add(copied);

      token.ThrowIfCancellationRequested();
      options.Diagnostics?.Report(copied);
    }

    return result with { Catalog = catalog, CatalogPath = path, Diagnostics = System.Array.AsReadOnly(diagnostics.ToArray()) };
  }

  /// <summary>
  /// The dot-prefixed, GUID-suffixed name sits in the target's own directory, so a later File.Move
  /// is a rename within that directory.
  /// </summary>
  private static string SiblingTemporary(string target) =>
    Path.Combine(Path.GetDirectoryName(target)!, "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");

  /// <summary>
  /// Moves the catalog into place, then the dataset, first moving any existing target aside to a
  /// sibling backup when overwriting. On failure, Restore deletes each published new file and moves
  /// its backup back. With both targets present, the catalog goes to backup B1 and the new catalog
  /// moves in, then the dataset goes to B2; a failing dataset move restores B2, then B1.
  /// </summary>
  private static void PublishPair(string dataTemporary, string dataPath, string catalogTemporary, string catalogPath, bool overwrite)
  {
    string? dataBackup = null;
    string? catalogBackup = null;
    bool catalogPublished = false;
    bool dataPublished = false;
    try
    {
      if(overwrite && File.Exists(catalogPath))
      {
        string backup = SiblingTemporary(catalogPath);
        File.Move(catalogPath, backup);
        catalogBackup = backup;
      }
      File.Move(catalogTemporary, catalogPath);
      catalogPublished = true;
      if(overwrite && File.Exists(dataPath))
      {
        string backup = SiblingTemporary(dataPath);
        File.Move(dataPath, backup);
        dataBackup = backup;
      }
      File.Move(dataTemporary, dataPath);
      dataPublished = true;
    }
    catch(Exception exception)
    {
      List<Exception> failures = [exception];
      Restore(dataPath, dataBackup, dataPublished, failures);
      Restore(catalogPath, catalogBackup, catalogPublished, failures);
      // More than one failure means the rollback itself failed; the backups then stay on disk and
      // all errors are raised together. Otherwise the original exception is rethrown with its
      // stack.
      if(failures.Count > 1)
      {
        throw new AggregateException("Pair publication and rollback failed; retained sibling backup files contain recoverable originals.", failures);
      }
      throw;
    }
    // Backup deletion sits outside the try, so a failure here surfaces directly and leaves the
    // published pair in place.
    if(dataBackup is not null)
    {
      File.Delete(dataBackup);
    }
    if(catalogBackup is not null)
    {
      File.Delete(catalogBackup);
    }
  }

  /// <summary>
  /// Deletes the new file only if it was published, then moves the backup back. Errors are recorded
  /// rather than thrown, so the other file's rollback still runs.
  /// </summary>
  private static void Restore(string target, string? backup, bool published, List<Exception> failures)
  {
    try
    {
      if(published)
      {
        File.Delete(target);
      }
      if(backup is not null)
      {
        File.Move(backup, target);
      }
    }
    catch(Exception exception)
    {
      failures.Add(exception);
    }
  }

  /// <summary>
  /// Forwards every report except the Writing phase's completion, which it keeps. Complete sends
  /// the kept report later and does nothing if none arrived; since callers invoke it only after
  /// success, a failed paired write never announces completion.
  /// </summary>
  private sealed class DeferredSasCompletion(IProgress<SasWriterProgress> reporter) : IProgress<SasWriterProgress>
  {
    private SasWriterProgress? _completion;
    public void Report(SasWriterProgress value)
    {
      if(value.IsComplete && value.Phase == SasWriterPhase.Writing)
      {
        _completion = value;
        return;
      }
      reporter.Report(value);
    }
    internal void Complete()
    {
      if(_completion is not null)
      {
        reporter.Report(_completion);
      }
    }
  }
}
