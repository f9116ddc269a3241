/*
 * Opens a SAS7BDAT data set from a path or seekable stream. It reads the common header, rejects
 * oversized page counts, then reads every page into one pooled buffer and parses its subheader
 * pointer table, passing compression-0 payloads to a metadata accumulator. After all pages are
 * parsed, moved-row references are checked across pages and the metadata is assembled. Pages
 * flagged with deleted rows are then read again to count bitmap deletions against the declared
 * total. The dataset keeps the source for later row reads, any failure before that disposes it,
 * and integer type inference can run as a second pass.
 */
using System.Buffers;
using System.Diagnostics;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SasProgressThrottle
{
    // Reports at most ten times per second; within a page only every 16384th
    // row is considered, while a page change is always considered.
    private static readonly long MinimumTicks =
        Math.Max(1, Stopwatch.Frequency / 10);

    /// <summary>
    /// Starting from construction time means even the first call is suppressed until a tenth of a
    /// second has passed.
    /// </summary>
    private long _lastTimestamp = Stopwatch.GetTimestamp();
    /// <summary>
    /// Minus one is never a real page number, so the first call always counts as a page change.
    /// </summary>
    private long _lastObservedPage = -1;

    public bool ShouldReport(long page, long row)
    {
        // The observed page is recorded before the time check, so a page whose report is
        // suppressed by timing falls under the row mask for its later rows.
        var pageAdvanced = page != _lastObservedPage;
        if (pageAdvanced)
        {
            _lastObservedPage = page;
        }

        // The mask keeps the low 14 bits: on an unchanged page row 16384 passes (16384 & 16383 is
        // 0) while row 16385 is rejected.
        if (!pageAdvanced && (row & ((1 << 14) - 1)) != 0)
        {
            return false;
        }

        var now = Stopwatch.GetTimestamp();
        if (now - _lastTimestamp < MinimumTicks)
        {
            return false;
        }

        // The timestamp moves only when a report is allowed, so suppressed calls do not push the
        // next report further out.
        _lastTimestamp = now;
        return true;
    }
}

internal static class InternalSasParser
{
    /// <summary>
    /// Larger declared page counts are rejected by CheckedPageCount before the page array is
    /// allocated.
    /// </summary>
    private const int MaximumPageCount = 10_000_000;

    public static ValueTask<InternalSasDataset> OpenAsync(
        string path,
        Sas7bdatReaderOptions? options = null,
        IProgress<Sas7bdatProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The file source created here is owned by the open operation; OpenOwnedSourceAsync
        // disposes it if opening fails.
        return OpenOwnedSourceAsync(
            new SasFileDataSource(path),
            options ?? new Sas7bdatReaderOptions(),
            progress, cancellationToken);
    }

    public static ValueTask<InternalSasDataset> OpenAsync(
        Stream seekableStream,
        Sas7bdatReaderOptions? options = null,
        IProgress<Sas7bdatProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        // Follows the same path as the path overload, with the caller's stream wrapped as the data
        // source.
        return OpenOwnedSourceAsync(
            new SasStreamDataSource(seekableStream),
            options ?? new Sas7bdatReaderOptions(),
            progress, cancellationToken);
    }

    private static async ValueTask<InternalSasDataset> OpenOwnedSourceAsync(
        ISasDataSource source, Sas7bdatReaderOptions options,
        IProgress<Sas7bdatProgress>? progress, CancellationToken cancellationToken)
    {
        try
        {
            return await OpenCoreAsync(source, options, progress, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            // Successful datasets borrow the source for lazy row materialization;
            // every failure before handoff must close this owned descriptor.
            await source.DisposeAsync().ConfigureAwait(false);
            // The bare rethrow keeps the original exception and stack after the source is
            // disposed.
            throw;
        }
    }

    private static async ValueTask<InternalSasDataset> OpenCoreAsync(
        ISasDataSource source, Sas7bdatReaderOptions options,
        IProgress<Sas7bdatProgress>? progress, CancellationToken cancellationToken)
    {
        // Two passes when integer inference is enabled; the count only labels progress reports.
        var passCount = options.InferIntegerTypes ? 2 : 1;
        var header = await SasCommonHeaderParser.ReadAsync(
            source, SasFileKind.Sas7bdat, cancellationToken).ConfigureAwait(false);
        // Checked before allocation so a corrupt header cannot size a huge page array.
        var pageCount = CheckedPageCount(header.PageCount);
        // The first report shows zero pages and zero bytes processed.
        progress?.Report(new Sas7bdatProgress(
            Sas7bdatProgressPhase.ReadingMetadata, 1, passCount, 0,
            pageCount, 0, 0, 0, source.Length));

        var pages = new InternalSasPage[pageCount];
        var metadata = new SasMetadataAccumulator(header);
        // Header encoding code zero leaves the encoding unspecified; text falls
        // back to Windows-1252.
        if (header.EncodingCode == 0)
        {
            metadata.Diagnostics.Add(new Sas7bdatDiagnostic(
                "UnspecifiedEncoding",
                "Header encoding code zero is unspecified; text uses the Windows-1252 fallback policy.",
                70));
        }
        if (SasCommonHeaderParser.HasAlternativeDatasetMagic(header.RawBytes))
        {
            metadata.Diagnostics.Add(new Sas7bdatDiagnostic(
                "AlternativeDatasetSignature",
                "The exact JMP alternative dataset signature was accepted; the original header and release are retained."));
        }
        var throttle = progress is null ? null : new SasProgressThrottle();
        // Rent may return a larger array, so every use slices it to exactly PageSize.
        var pageBuffer = ArrayPool<byte>.Shared.Rent(header.PageSize);
        try
        {
            for (var pageIndex = 0; pageIndex < pages.Length; pageIndex += 1)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each page overwrites the same buffer; the page objects built below store only
                // header fields, offsets, lengths and codes, not the page bytes.
                await source.ReadExactlyAsync(
                    header.PageOffset(pageIndex), pageBuffer.AsMemory(0, header.PageSize),
                    cancellationToken).ConfigureAwait(false);
                pages[pageIndex] = ParsePage(
                    pageBuffer.AsSpan(0, header.PageSize), header, pageIndex, metadata);
                // The page number passed is always new, so only the time interval decides; row 0
                // would pass the row mask anyway.
                if (throttle?.ShouldReport(pageIndex + 1L, 0) == true)
                {
                    // Bytes processed counts the header plus every page read so far, e.g. a
                    // 1024-byte header and 4096-byte pages give 1024 + 3 * 4096 = 13312 after the
                    // third page.
                    progress!.Report(new Sas7bdatProgress(
                        Sas7bdatProgressPhase.ReadingMetadata, 1, passCount,
                        pageIndex + 1L, pageCount, 0, 0,
                        checked(header.HeaderSize + (long)(pageIndex + 1) * header.PageSize),
                        source.Length));
                }
            }

            // Runs only after every page is parsed because a moved-row reference may point to any
            // page.
            ValidateMovedRows(pages, metadata.Diagnostics);
            var assembled = metadata.Assemble();
            // The pooled buffer is reused here, so its contents from the last scanned page are
            // overwritten.
            var recoverable = await CountRecoverableDeletedRowsAsync(
                source, header, pages, assembled, metadata.Diagnostics,
                pageBuffer, cancellationToken).ConfigureAwait(false);
            // The collection expression copies the diagnostics gathered so far into an array for
            // the dataset.
            var dataset = new InternalSasDataset(
                source, header, pages, assembled.Columns, assembled.RowLength,
                assembled.PhysicalRowCount, assembled.DeletedRowCount, recoverable,
                assembled.MixedPageRowCount, assembled.Compression,
                [.. metadata.Diagnostics]);
            dataset.Description = SasDescriptionBuilder.Create(
                dataset, assembled.FileLabel, options.ConvertTemporalValues);
            // This report marks all pages and all source bytes done, whatever the throttle
            // suppressed earlier.
            progress?.Report(new Sas7bdatProgress(
                Sas7bdatProgressPhase.ReadingMetadata, 1, passCount,
                pageCount, pageCount, 0, 0, source.Length, source.Length));
            if (options.InferIntegerTypes)
            {
                await SasDescriptionBuilder.InferNumericTypesAsync(
                    dataset, assembled.FileLabel, progress, passCount, cancellationToken)
                    .ConfigureAwait(false);
            }

            return dataset;
        }
        finally
        {
            // Returned in finally so the buffer goes back to the pool on success and failure
            // alike; the dataset does not keep it.
            ArrayPool<byte>.Shared.Return(pageBuffer);
        }
    }

    private static InternalSasPage ParsePage(
        ReadOnlySpan<byte> bytes, InternalSasHeader header, int pageIndex,
        SasMetadataAccumulator metadata)
    {
        var reader = new SasSpanReader(bytes, header.ByteOrder);
        // Page type, block count and subheader count sit at fixed offsets just before the end of
        // the page header, read in the header's byte order.
        var pageType = reader.UInt16(header.PageHeaderSize - 8);
        var blockCount = reader.UInt16(header.PageHeaderSize - 6);
        var subheaderCount = reader.UInt16(header.PageHeaderSize - 4);
        // The unused-byte count is one word at offset 24 for wide files and 12 otherwise.
        var unused = reader.Word(header.IsWide ? 24 : 12, header.WordSize);
        var typeClass = pageType & 0xF00;
        // Pages with bit 0x8000 or 0x1000 set, or whose 0xF00 class is not 0, 0x200 or 0x400, get
        // no pointers; e.g. 0x0200 is parsed while 0x0100 and 0x8000 are not.
        if ((pageType & 0x9000) != 0 ||
            (typeClass is not (0 or 0x200 or 0x400) && pageType != 0x4000))
        {
            // Such pages report the end of the page header as their pointer table end.
            return new InternalSasPage
            {
                PageIndex = pageIndex, PageType = pageType, BlockCount = blockCount,
                SubheaderCount = subheaderCount, PageUnusedBytes = unused,
                PointerTableEnd = header.PageHeaderSize, Pointers = []
            };
        }

        // Checked arithmetic turns an overflowing pointer table size into an exception instead of
        // a wrapped value.
        var pointerBytes = checked(subheaderCount * header.SubheaderPointerSize);
        var pointerTableEnd = checked(header.PageHeaderSize + pointerBytes);
        if (pointerTableEnd > header.PageSize)
        {
            throw new InvalidDataException($"SAS page {pageIndex + 1} declares {subheaderCount} pointers beyond the page boundary.");
        }

        var pointers = new InternalSasPointer[subheaderCount];
        var pointerOffset = header.PageHeaderSize;
        for (var pointerIndex = 0; pointerIndex < pointers.Length; pointerIndex += 1)
        {
            // Each pointer holds a word offset, a word length, then a compression byte and a type
            // byte.
            var offset = reader.Word(pointerOffset, header.WordSize);
            var length = reader.Word(pointerOffset + header.WordSize, header.WordSize);
            var compression = reader.Byte(pointerOffset + (2 * header.WordSize));
            var type = reader.Byte(pointerOffset + (2 * header.WordSize) + 1);
            var knownMetadata = false;
            // Advanced before branching so every continue path still moves on; the diagnostic
            // below subtracts one pointer size to report this pointer's own file offset.
            pointerOffset += header.SubheaderPointerSize;
            // Compression codes 0x01, 0x03 and 0x05 are recorded without payload
            // validation and without an unknown-compression diagnostic.
            if (compression is 3 or 1 or 5)
            {
                pointers[pointerIndex] = new(
                    offset, length, compression, type, pointerIndex, false);
                continue;
            }

            // Zero-length pointers are stored without bounds checks or a diagnostic, whatever
            // their compression code.
            if (length == 0)
            {
                pointers[pointerIndex] = new(
                    offset, length, compression, type, pointerIndex, false);
                continue;
            }

            // An unknown code adds a diagnostic and is stored, but does not fail the page.
            var validCompression = compression is 0 or 2 or 4 or 6 or 9 or 13;
            if (!validCompression)
            {
                metadata.Diagnostics.Add(new Sas7bdatDiagnostic(
                    "UnknownPointerCompression",
                    $"Page {pageIndex + 1}, pointer {pointerIndex + 1} has compression 0x{compression:x2}.",
                    checked(header.PageOffset(pageIndex) + pointerOffset - header.SubheaderPointerSize)));
                pointers[pointerIndex] = new(
                    offset, length, compression, type, pointerIndex, false);
                continue;
            }

            // The payload must start after the pointer table and end inside the page; comparing
            // length with PageSize - offset avoids overflowing offset + length. With PageSize 4096
            // and offset 4000, length 96 passes and 97 throws.
            if (offset < (ulong)pointerTableEnd ||
                offset > (ulong)header.PageSize ||
                length > (ulong)header.PageSize - offset)
            {
                throw new InvalidDataException($"SAS page {pageIndex + 1}, pointer {pointerIndex + 1} payload " +
                    $"[{offset}, {offset + length}) escapes its page or pointer table.");
            }

            // Compression 0 marks a metadata subheader and must hold at least one word; the other
            // accepted codes are stored with knownMetadata false.
            if (compression == 0)
            {
                if (length < (ulong)header.WordSize)
                {
                    throw new InvalidDataException($"SAS page {pageIndex + 1}, pointer {pointerIndex + 1} metadata payload is too short.");
                }
                // The accumulator receives a slice of the shared page buffer; the checked casts
                // keep offset and length within int span indexing.
                knownMetadata = metadata.TryParseSubheader(
                    bytes.Slice(checked((int)offset), checked((int)length)), pageIndex, pointerIndex);
            }

            pointers[pointerIndex] = new(
                offset, length, compression, type, pointerIndex, knownMetadata);
        }

        return new InternalSasPage
        {
            PageIndex = pageIndex,
            PageType = pageType,
            BlockCount = blockCount,
            SubheaderCount = subheaderCount,
            PageUnusedBytes = unused,
            PointerTableEnd = pointerTableEnd,
            Pointers = pointers
        };
    }

    /// <summary>
    /// Compression 3 pointers are references to a physical moved row, and local-payload pointers
    /// with compression 2 or 6 are candidate targets; each reference must resolve to its own
    /// eligible target, while unreferenced targets are only reported.
    /// </summary>
    private static void ValidateMovedRows(
        InternalSasPage[] pages,
        List<Sas7bdatDiagnostic> diagnostics)
    {
        var targeted = new HashSet<(int Page, int Pointer)>();
        var moved = new HashSet<(int Page, int Pointer)>();
        for (var pageIndex = 0; pageIndex < pages.Length; pageIndex += 1)
        {
            var page = pages[pageIndex];
            for (var pointerIndex = 0; pointerIndex < page.Pointers.Length; pointerIndex += 1)
            {
                var pointer = page.Pointers[pointerIndex];
                if (pointer.HasLocalPayload &&
                    pointer.Compression is 2 or 6)
                {
                    moved.Add((pageIndex, pointerIndex));
                }

                if (pointer.Compression != 3)
                {
                    continue;
                }

                // Both fields are one-based, so zero is invalid; page 5, pointer 2 resolves to
                // pages[4].Pointers[1].
                if (pointer.OffsetOrPage == 0
                    || pointer.LengthOrPointer == 0
                    || pointer.OffsetOrPage > (ulong)pages.Length)
                {
                    throw new InvalidDataException(
                        $"Moved-row reference on page {pageIndex + 1}, pointer {pointerIndex + 1} " +
                        "has an out-of-range one-based target.");
                }

                var targetPageIndex = checked((int)pointer.OffsetOrPage - 1);
                var targetPage = pages[targetPageIndex];
                // Together with the zero check this keeps targetPointerIndex inside the target's
                // pointer array.
                if (!targetPage.IsPointerBearing ||
                    pointer.LengthOrPointer > (ulong)targetPage.Pointers.Length)
                {
                    throw new InvalidDataException(
                        $"Moved-row reference on page {pageIndex + 1}, pointer {pointerIndex + 1} " +
                        "does not resolve to a pointer-bearing target page and pointer.");
                }

                var targetPointerIndex = checked((int)pointer.LengthOrPointer - 1);
                var targetPointer = targetPage.Pointers[targetPointerIndex];
                // Compression 6 targets are accepted with any pointer type, compression 2 targets
                // only with type 1.
                if (!targetPointer.HasLocalPayload ||
                    targetPointer.Compression is not (2 or 6) ||
                    (targetPointer.Compression == 2 && targetPointer.PointerType != 1))
                {
                    throw new InvalidDataException(
                        $"Moved-row reference on page {pageIndex + 1}, pointer {pointerIndex + 1} " +
                        "does not target an eligible physical moved-row pointer.");
                }

                // Add returns false for a repeat, so two references to one target fail the open.
                if (!targeted.Add((targetPageIndex, targetPointerIndex)))
                {
                    throw new InvalidDataException(
                        "Two moved-row references select the same physical target.");
                }
            }
        }

        // What remains are targets no reference selected; they produce diagnostics, not errors.
        moved.ExceptWith(targeted);
        foreach (var orphan in moved)
        {
            diagnostics.Add(new Sas7bdatDiagnostic(
                "OrphanMovedRowTarget",
                $"Page {orphan.Page + 1}, pointer {orphan.Pointer + 1} is a moved-row target " +
                "without a logical 0x03 reference."));
        }
    }

    /// <summary>
    /// Tombstones are compression 5 pointers on any page; bitmap deletions are counted only on
    /// pages flagged with deleted rows, each mapped to its slice of the physical row sequence.
    /// </summary>
    private static async ValueTask<long> CountRecoverableDeletedRowsAsync(
        ISasDataSource source,
        InternalSasHeader header,
        InternalSasPage[] pages,
        SasAssembledMetadata metadata,
        List<Sas7bdatDiagnostic> diagnostics,
        byte[] pageBuffer,
        CancellationToken cancellationToken)
    {
        long bitmapDeleted = 0;
        long tombstones = 0;
        long physicalRowsSeen = 0;
        foreach (var page in pages)
        {
            foreach (var pointer in page.Pointers)
            {
                if (pointer.Compression is 5)
                {
                    tombstones += 1;
                }
            }

            if (page.IsPointerBearing)
            {
                // physicalRowsSeen is capped at the declared physical row count, so pages past the
                // last row add nothing.
                physicalRowsSeen = Math.Min(
                    metadata.PhysicalRowCount,
                    checked(physicalRowsSeen + page.PointerRowPositionCount));
            }

            if (!page.HasDeletedRows)
            {
                if (page.IsData)
                {
                    physicalRowsSeen = Math.Min(
                        metadata.PhysicalRowCount,
                        checked(physicalRowsSeen + page.BlockCount));
                }
                else if (page.IsMixed)
                {
                    // A mixed page holds up to MixedPageRowCount rows, fewer when fewer remain.
                    var positions = Math.Min(
                        metadata.MixedPageRowCount,
                        metadata.PhysicalRowCount - physicalRowsSeen);
                    physicalRowsSeen = Math.Min(
                        metadata.PhysicalRowCount,
                        checked(physicalRowsSeen + positions));
                }

                continue;
            }

            // Max guards against a negative remainder; a resulting rowCount of 0 skips the page
            // without advancing the count.
            var remaining = Math.Max(0L, metadata.PhysicalRowCount - physicalRowsSeen);
            var rowCount = page.IsData
                ? checked((int)Math.Min(page.BlockCount, remaining))
                : page.IsMixed
                    ? checked((int)Math.Min(metadata.MixedPageRowCount, remaining))
                    : 0;
            if (rowCount <= 0)
            {
                continue;
            }

            physicalRowsSeen = checked(physicalRowsSeen + rowCount);
            // Data page rows follow the page header directly, mixed page rows follow the pointer
            // table.
            var rowStart = page.IsData ? header.PageHeaderSize : page.PointerTableEnd;
            // For example a PointerTableEnd of 1244 gives 1244 & 7 = 4, so rows begin at 1248.
            if (!page.IsData && (rowStart & 7) == 4)
            {
                rowStart = checked(rowStart + 4); // Four alignment bytes between mixed control area and rows.
            }

            var bitmap = SasDeletionBitmap.Create(
                page, header.PageSize, rowStart, metadata.RowLength, rowCount);
            // The page is read again because the shared buffer now holds whichever page was read
            // last.
            await source.ReadExactlyAsync(
                header.PageOffset(page.PageIndex), pageBuffer.AsMemory(0, header.PageSize),
                cancellationToken).ConfigureAwait(false);
            for (var physicalRow = 0; physicalRow < rowCount; physicalRow += 1)
            {
                if (bitmap.IsDeleted(pageBuffer.AsSpan(0, header.PageSize), physicalRow))
                {
                    bitmapDeleted += 1;
                }
            }
        }

        // A mismatch only adds a diagnostic; the open continues.
        if (bitmapDeleted + tombstones != metadata.DeletedRowCount)
        {
            diagnostics.Add(new Sas7bdatDiagnostic(
                "DeletedRowRepresentationMismatch",
                $"SAS declares {metadata.DeletedRowCount} deleted rows, while known deletion " +
                $"representations account for {bitmapDeleted} bitmap rows and {tombstones} tombstones."));
        }

        // Tombstones are excluded and the bitmap total is capped at the declared count, e.g. 12
        // bitmap rows against 10 declared returns 10.
        return Math.Min(bitmapDeleted, metadata.DeletedRowCount);
    }

    private static int CheckedPageCount(long pageCount)
    {
        // Zero pages are allowed and give an empty page array; the limit is below int.MaxValue, so
        // the cast cannot fail.
        if (pageCount is < 0 || pageCount > MaximumPageCount)
        {
            throw new NotSupportedException(
                $"The SAS data set declares {pageCount:N0} pages; the safety limit is {MaximumPageCount:N0}.");
        }

        return checked((int)pageCount);
    }
}
