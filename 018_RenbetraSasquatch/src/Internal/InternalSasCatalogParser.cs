/*
 * Parses a SAS7BCAT catalog from a path or a seekable stream into a Sas7bcatDescription, making
 * two passes with one pooled page buffer. The first pass reads every page and collects
 * fixed-length XLSR index records from page 1's canonical region and from later pages that carry
 * the signature at the catalog-page offset. It then validates, deduplicates and sorts the block
 * pointers those records carry. The second pass follows each distinct pointer through its chain of
 * linked page fragments, joins the fragments into one payload and decodes it into values, labels
 * and value-to-label associations. Recoverable oddities become diagnostics, structural violations
 * throw InvalidDataException, and the data source goes to the returned catalog or is disposed on
 * failure.
 */
using System.Buffers;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal static class InternalSasCatalogParser
{
    /// <summary>
    /// Four-byte marker that starts every index record. Both the page scan and the per-record check
    /// compare against its length, so changing it moves every record boundary.
    /// </summary>
    private static ReadOnlySpan<byte> XlsrSignature => "XLSR"u8;

    /// <summary>
    /// Compact coordinates of one index record, kept until the whole file has been scanned.
    /// SourcePageIndex is zero-based, SourceOffset is the signature position within that page after
    /// any retry shift, and TargetPage and TargetPosition are still unvalidated at this point.
    /// </summary>
    private readonly record struct RawIndexEntry(
        int SourcePageIndex,
        int SourceOffset,
        ulong TargetPage,
        int TargetPosition,
        byte EntryType,
        bool UsedRetryPadding);

    /// <summary>
    /// One-based page number and in-page position of a chain link. Record-struct value equality
    /// lets it serve as a HashSet key, both for deduplicating index pointers and for cycle
    /// detection in ReadBlockAsync.
    /// </summary>
    private readonly record struct BlockPointer(long PageNumber, int Position);

    public static ValueTask<InternalSasCatalog> OpenAsync(
        string path,
        IProgress<Sas7bcatProgress>? progress,
        CancellationToken cancellationToken)
    {
        // A null, empty or whitespace path is rejected before any data source is created, so
        // nothing needs disposing.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The new file source is owned by this call from here on. OpenOwnedSourceAsync either
        // hands it to the catalog or disposes it.
        return OpenOwnedSourceAsync(new SasFileDataSource(path), progress, cancellationToken);
    }

    public static ValueTask<InternalSasCatalog> OpenAsync(
        Stream seekableStream,
        IProgress<Sas7bcatProgress>? progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        // The stream is wrapped rather than read directly, so the pages are read through the same
        // ISasDataSource path as the file overload.
        return OpenOwnedSourceAsync(new SasStreamDataSource(seekableStream), progress, cancellationToken);
    }

    /// <summary>
    /// Transfers ownership of the source: on success the InternalSasCatalog holds it together with
    /// the parsed description, and on any exception, including cancellation, it is disposed before
    /// the exception is rethrown unchanged.
    /// </summary>
    private static async ValueTask<InternalSasCatalog> OpenOwnedSourceAsync(
        ISasDataSource source,
        IProgress<Sas7bcatProgress>? progress,
        CancellationToken cancellationToken)
    {
        try
        {
            Sas7bcatDescription description = await ParseAsync(
                source, progress, cancellationToken).ConfigureAwait(false);
            return new InternalSasCatalog(source, description);
        }
        catch
        {
            await source.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }

    private static async ValueTask<Sas7bcatDescription> ParseAsync(
        ISasDataSource source,
        IProgress<Sas7bcatProgress>? progress,
        CancellationToken cancellationToken)
    {
        // The common header parser supplies page geometry (size, count, offsets), byte order, word
        // size, the wide/narrow layout, padding and the text encoding. Every later offset here is
        // derived from these values.
        InternalSasHeader header = await SasCommonHeaderParser.ReadAsync(
            source, SasFileKind.Sas7bcat, cancellationToken).ConfigureAwait(false);
        // The header's long page count is range-checked once here. All later loops can then index
        // pages with int.
        int pageCount = CheckedPageCount(header.PageCount);
        // Initial stage-1 report. TotalItems is -1 because the number of index records is not
        // known until every page has been scanned.
        progress?.Report(new Sas7bcatProgress(
            Sas7bcatProgressPhase.ReadingCatalogIndex,
            ProgressStage: 1,
            ProgressStageCount: 2,
            PagesRead: 0L,
            TotalPages: pageCount,
            ItemsRead: 0L,
            TotalItems: -1L,
            BytesRead: 0L,
            TotalBytes: source.Length));

        // Pass 1: discover the complete index. Remaining index work retains only
        // compact source coordinates until every chain identifier has been seen.
        var rawEntries = new List<RawIndexEntry>(16);
        // Diagnostics are shared by reference across both passes and every helper, and they end up
        // in the returned description in the order they were added.
        var diagnostics = new List<Sas7bcatDiagnostic>(8);
        // A zero encoding code is not an error. It is only recorded as a diagnostic at header
        // offset 70, and decoding continues with the fallback encoding.
        if (header.EncodingCode == 0)
        {
            diagnostics.Add(new Sas7bcatDiagnostic(
                "UnspecifiedEncoding",
                "Header encoding code zero is unspecified; text uses the Windows-1252 fallback policy.",
                Offset: 70));
        }
        // A rented array may be longer than PageSize, so every use below slices it to exactly
        // PageSize. The same buffer is reused by ReadBlockAsync in pass 2 and is returned only in
        // the finally block.
        byte[] pageBuffer = ArrayPool<byte>.Shared.Rent(header.PageSize);
        try
        {
            // The throttle exists only when a progress sink was supplied. The null-forgiving use
            // below depends on the progress null check coming first.
            var throttle = progress is null ? null : new SasProgressThrottle();
            for (int pageIndex = 0; pageIndex < pageCount; pageIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each read overwrites the buffer. ParseIndexRegion copies out everything it needs
                // into RawIndexEntry values before the next page is read.
                await source.ReadExactlyAsync(
                    header.PageOffset(pageIndex),
                    pageBuffer.AsMemory(0, header.PageSize),
                    cancellationToken).ConfigureAwait(false);
                ReadOnlySpan<byte> page = pageBuffer.AsSpan(0, header.PageSize);

                // The canonical page-1 location is used whenever it fits on the
                // page. Later pages are scanned when the signature appears at the
                // normal catalog-page offset.
                if (pageIndex == 1)
                {
                    // The start of page 1's index region depends on layout and header padding. For
                    // example, narrow with padding 0 gives 856, and wide with padding 4 gives 1000
                    // + 8 = 1008. The region is skipped if this start lies beyond the page.
                    int page1CanonicalStart = checked((header.IsWide ? 1000 : 856)
                        + (2 * header.HeaderPaddingSize));
                    if (page1CanonicalStart < header.PageSize)
                    {
                        ParseIndexRegion(page, pageIndex, page1CanonicalStart, header, rawEntries);
                    }
                }
                // Both the page-1 region and the later-page scan test fixed offsets: 32 for wide
                // and 16 for narrow, which is also the link-header length used in pass 2.
                int catalogPageOffset = header.IsWide ? 32 : 16;
                // Only zero-based pages 3 and later are checked at this offset, and only when the
                // four signature bytes fit on the page. Page 1 is reached only through its
                // canonical start above.
                if (pageIndex >= 3
                    && catalogPageOffset <= page.Length - XlsrSignature.Length
                    && page.Slice(catalogPageOffset, XlsrSignature.Length).SequenceEqual(XlsrSignature))
                {
                    ParseIndexRegion(page, pageIndex, catalogPageOffset, header, rawEntries);
                }
                // Byte progress is estimated as header plus whole pages read, capped at the source
                // length. For example, with a 1024-byte header and 4096-byte pages, after page
                // index 2 it is 1024 + 3*4096 = 13312.
                if (progress is not null && throttle!.ShouldReport(pageIndex + 1L, rawEntries.Count))
                {
                    progress.Report(new Sas7bcatProgress(
                        Sas7bcatProgressPhase.ReadingCatalogIndex,
                        ProgressStage: 1,
                        ProgressStageCount: 2,
                        PagesRead: pageIndex + 1L,
                        TotalPages: pageCount,
                        ItemsRead: rawEntries.Count,
                        TotalItems: -1L,
                        BytesRead: Math.Min(source.Length,
                            checked(header.HeaderSize + ((long)(pageIndex + 1) * header.PageSize))),
                        TotalBytes: source.Length));
                }
            }

            (Sas7bcatIndexEntryDescription[] indexEntries, BlockPointer[] blockPointers) =
                BuildIndexMetadata(rawEntries, header, diagnostics, cancellationToken);
            // Final stage-1 report. The index totals are exact now, so TotalItems equals ItemsRead
            // and bytes are reported as complete.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new Sas7bcatProgress(
                Sas7bcatProgressPhase.ReadingCatalogIndex,
                ProgressStage: 1,
                ProgressStageCount: 2,
                PagesRead: pageCount,
                TotalPages: pageCount,
                ItemsRead: rawEntries.Count,
                TotalItems: rawEntries.Count,
                BytesRead: source.Length,
                TotalBytes: source.Length));
            // Stage 2 starts with unknown page and byte totals (-1), because chain lengths are
            // only found by walking them. The item total is the number of distinct pointers.
            progress?.Report(new Sas7bcatProgress(
                Sas7bcatProgressPhase.ReadingCatalogEntries,
                ProgressStage: 2,
                ProgressStageCount: 2,
                PagesRead: 0L,
                TotalPages: -1L,
                ItemsRead: 0L,
                TotalItems: blockPointers.Length,
                BytesRead: 0L,
                TotalBytes: -1L));

            var formats = new List<Sas7bcatFormatDescription>(blockPointers.Length);
            long pagesRead = 0, bytesRead = 0;
            // A fresh throttle, so stage-2 reporting is not suppressed by state left over from
            // stage 1.
            throttle = progress is null ? null : new SasProgressThrottle();
            // Pass 2: follow every distinct pointer through its explicit
            // physical page chain, decoding one format at a time.
            for (int blockIndex = 0; blockIndex < blockPointers.Length; blockIndex++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Pointers come from BuildIndexMetadata already sorted by page and position, so
                // blocks are read in ascending file order.
                BlockReadResult block = await ReadBlockAsync(
                    source, header, blockPointers[blockIndex], pageBuffer,
                    cancellationToken).ConfigureAwait(false);
                // The pooled payload lives only for this iteration. ParseFormatBlock must copy
                // everything it keeps out of the span, because disposal happens before the next
                // block is read.
                using var payload = block.Payload;
                pagesRead = checked(pagesRead + block.PagesRead);
                bytesRead = checked(bytesRead + block.BytesRead);
                // formats.Count is passed as the source index, so blocks that yield null (empty or
                // too short) do not use up an index, and indexes stay contiguous among returned
                // formats.
                Sas7bcatFormatDescription? format = ParseFormatBlock(
                    payload.WrittenSpan, block.Segments, block.Links, formats.Count,
                    header, diagnostics, blockPointers[blockIndex], cancellationToken);
                if (format is not null)
                {
                    formats.Add(format);
                }
                if (progress is not null && throttle!.ShouldReport(pagesRead, blockIndex + 1L))
                {
                    progress.Report(new Sas7bcatProgress(
                        Sas7bcatProgressPhase.ReadingCatalogEntries,
                        ProgressStage: 2,
                        ProgressStageCount: 2,
                        PagesRead: pagesRead,
                        TotalPages: -1L,
                        ItemsRead: blockIndex + 1L,
                        TotalItems: blockPointers.Length,
                        BytesRead: bytesRead,
                        TotalBytes: -1L));
                }
            }
            // After the loop, the accumulated pages and bytes become both the progress count and
            // the total for the last report.
            cancellationToken.ThrowIfCancellationRequested();
            progress?.Report(new Sas7bcatProgress(
                Sas7bcatProgressPhase.ReadingCatalogEntries,
                ProgressStage: 2,
                ProgressStageCount: 2,
                PagesRead: pagesRead,
                TotalPages: pagesRead,
                ItemsRead: blockPointers.Length,
                TotalItems: blockPointers.Length,
                BytesRead: bytesRead,
                TotalBytes: bytesRead));

            return new Sas7bcatDescription(
                header.TableName,
                CreateFileMetadata(header),
                indexEntries,
                formats,
                diagnostics);
        }
        finally
        {
            // Runs on success, exception and cancellation alike. No span or memory over pageBuffer
            // may outlive this method.
            ArrayPool<byte>.Shared.Return(pageBuffer);
        }
    }

    // XLSR entries are fixed-length records beginning with the signature and
    // carrying an entry-type byte. A retry form places the signature eight
    // bytes further into the page.
    private static void ParseIndexRegion(
        ReadOnlySpan<byte> page,
        int pageIndex,
        int startOffset,
        InternalSasHeader header,
        List<RawIndexEntry> entries)
    {
        // Record length is 212 bytes (narrow) or 284 bytes (wide) plus header padding. For
        // example, narrow with padding 4 gives 216, so from start 856 records sit at 856, 1072,
        // 1288 and so on while a whole record still fits on the page.
        var entryLength = checked((header.IsWide ? 284 : 212) + header.HeaderPaddingSize);
        // The loop stops as soon as a whole record no longer fits, and it also breaks at the first
        // slot that has the signature neither in place nor eight bytes later.
        for (int offset = startOffset; offset <= page.Length - entryLength; offset = checked(offset + entryLength))
        {
            bool usedRetryPadding = false;
            if (!page.Slice(offset, XlsrSignature.Length).SequenceEqual(XlsrSignature))
            {
                // Retry form: the signature is accepted 8 bytes further in if the shifted record
                // still fits. The offset is then advanced, so this record and every later step in
                // the loop are measured from the shifted position.
                if (offset <= page.Length - (8 + entryLength)
                    && page.Slice(offset + 8, XlsrSignature.Length).SequenceEqual(XlsrSignature))
                {
                    offset += 8;
                    usedRetryPadding = true;
                }
                else
                {
                    break;
                }
            }
            // The reader covers only this record, so the field offsets below are relative to the
            // signature position.
            var reader = new SasSpanReader(
                page.Slice(offset, entryLength), header.ByteOrder);
            // The target page is a word-sized field (by header.WordSize) at offset 4 (narrow) or 8
            // (wide). It stays ulong so that out-of-range values can be reported before any
            // narrowing.
            ulong targetPage = reader.Word(header.IsWide ? 8 : 4, header.WordSize);
            int targetPosition = reader.UInt16(header.IsWide ? 16 : 8);
            // The entry-type byte moves with header padding: for example, narrow with padding 4
            // reads offset 54.
            byte entryType = reader.Byte((header.IsWide ? 74 : 50) + header.HeaderPaddingSize);
            entries.Add(new RawIndexEntry(pageIndex, offset, targetPage,
                targetPosition, entryType, usedRetryPadding));
            // The limit is checked after the add, so the scan fails when the collection reaches
            // 1,000,001 records, across all pages combined.
            if (entries.Count > MaximumCatalogEntries)
            {
                throw new InvalidDataException($"The SAS7BCAT index exceeds the {MaximumCatalogEntries:N0}-entry safety limit.");
            }
        }
    }

    /// <summary>
    /// Turns raw records into public index descriptions, which are kept one-for-one and in scan
    /// order, and into the distinct block pointers that pass 2 should follow. Only entry type 0x4f
    /// produces pointers. Other types are kept with a diagnostic but not followed.
    /// </summary>
    private static (Sas7bcatIndexEntryDescription[], BlockPointer[]) BuildIndexMetadata(
        List<RawIndexEntry> rawEntries,
        InternalSasHeader header,
        List<Sas7bcatDiagnostic> diagnostics,
        CancellationToken cancellationToken)
    {
        var indexEntries = new Sas7bcatIndexEntryDescription[rawEntries.Count];
        var uniquePointers = new HashSet<BlockPointer>(rawEntries.Count);
        var blockPointers = new List<BlockPointer>(rawEntries.Count);
        for (int entryIndex = 0; entryIndex < rawEntries.Count; entryIndex++)
        {
            // Masking with 16383 checks cancellation at entries 0, 16384, 32768 and so on, which
            // keeps the per-entry cost low on large indexes.
            if ((entryIndex & 16383) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            RawIndexEntry raw = rawEntries[entryIndex];
            bool isDuplicate = false;
            if (raw.EntryType == 0x4f)
            {
                // A followed pointer must name a page from 1 through PageCount and a position from
                // 1 up to PageSize minus the link-header length, so that a whole link header fits.
                // Any violation aborts the whole parse rather than producing a diagnostic.
                if (raw.TargetPage < 1
                    || raw.TargetPage > (ulong)header.PageCount
                    || raw.TargetPosition <= 0
                    || raw.TargetPosition > header.PageSize - (header.IsWide ? 32 : 16))
                {
                    throw new InvalidDataException(
                        $"Catalog XLSR entry on physical page {raw.SourcePageIndex + 1} at "
                        + $"position {raw.SourceOffset} points outside the declared page region: "
                        + $"page {raw.TargetPage}, position {raw.TargetPosition}.");
                }
                long targetPageNumber = checked((long)raw.TargetPage);
                var pointer = new BlockPointer(targetPageNumber, raw.TargetPosition);
                // HashSet.Add returns false for a repeat. Only the first occurrence becomes a
                // pointer to follow, and later ones are flagged as duplicates in their index
                // description.
                isDuplicate = !uniquePointers.Add(pointer);
                if (isDuplicate)
                {
                    diagnostics.Add(new Sas7bcatDiagnostic(
                        "DuplicateBlockPointer",
                        $"The block pointer to page {targetPageNumber}, position {raw.TargetPosition} "
                        + "duplicates an earlier XLSR entry.",
                        Offset: header.PageOffset(raw.SourcePageIndex) + raw.SourceOffset,
                        PageNumber: raw.SourcePageIndex + 1,
                        BlockPosition: raw.SourceOffset));
                }
                else
                {
                    blockPointers.Add(pointer);
                }
            }
            else
            {
                diagnostics.Add(new Sas7bcatDiagnostic(
                    "UnknownIndexEntryType",
                    $"XLSR entry type 0x{raw.EntryType:x2} is retained but not followed.",
                    Offset: header.PageOffset(raw.SourcePageIndex) + raw.SourceOffset,
                    PageNumber: raw.SourcePageIndex + 1,
                    BlockPosition: raw.SourceOffset));
            }
            // Every raw record gets a description in scan order, including unknown types and
            // duplicates, so index positions line up with rawEntries.
            indexEntries[entryIndex] = new Sas7bcatIndexEntryDescription(
                raw.SourcePageIndex, raw.SourceOffset, raw.TargetPage,
                raw.TargetPosition, raw.EntryType, raw.UsedRetryPadding, isDuplicate);
        }
        cancellationToken.ThrowIfCancellationRequested();
        // Sorts by page, then by position. For example, (5,40), (2,900), (2,100) becomes (2,100),
        // (2,900), (5,40).
        blockPointers.Sort((left, right) =>
        {
            int comparison = left.PageNumber.CompareTo(right.PageNumber);
            return comparison != 0 ? comparison : left.Position.CompareTo(right.Position);
        });
        cancellationToken.ThrowIfCancellationRequested();
        return (indexEntries, blockPointers.ToArray());
    }

    /// <summary>
    /// Maps the payload range [LogicalOffset, LogicalOffset + Length) to the file offset where that
    /// fragment's bytes start. TranslateOffset uses this to report diagnostics at file positions.
    /// </summary>
    private readonly record struct BlockSegment(
        int LogicalOffset,
        int Length,
        long AbsoluteOffset);

    /// <summary>
    /// A decoded key plus, for character formats, where its storage starts within the value entry
    /// and how many bytes it spans. Both default to -1 when not applicable or not known.
    /// </summary>
    private readonly record struct DecodedCatalogKey(
        Sas7bcatKey Key,
        int CharacterKeyStorageOffset = -1,
        int CharacterKeyByteLength = -1);

    /// <summary>
    /// Result of walking one chain. Ownership of Payload passes to the caller, who must dispose it.
    /// Links and Segments are in chain order.
    /// </summary>
    private sealed record BlockReadResult(
        PooledByteAccumulator Payload,
        IReadOnlyList<Sas7bcatChainLinkDescription> Links,
        IReadOnlyList<BlockSegment> Segments,
        long PagesRead,
        long BytesRead);

    /// <summary>
    /// Follows a chain starting at the pointer. Each link header gives the next page as UInt32 at
    /// 0, the next position as UInt16 at 4 or 8, and the fragment length as UInt16 at 6 or 10. The
    /// fragment bytes right after the header are appended to the payload. The walk ends at the
    /// pointer (0,0).
    /// </summary>
    private static async ValueTask<BlockReadResult> ReadBlockAsync(
        ISasDataSource source,
        InternalSasHeader header,
        BlockPointer pointer,
        byte[] pageBuffer,
        CancellationToken cancellationToken)
    {
        // The starting capacity is the page size clamped to between 256 bytes and 16 KiB. The
        // accumulator grows beyond that as fragments are appended.
        int initialCapacity = Math.Min(Math.Max(header.PageSize, 256), 16 * 1024);
        var payload = new PooledByteAccumulator(initialCapacity);
        var links = new List<Sas7bcatChainLinkDescription>(2);
        var segments = new List<BlockSegment>(2);
        // Visited pairs of page and position detect cycles, so a chain that loops back fails
        // instead of running forever.
        var visited = new HashSet<BlockPointer>();
        long pageNumber = pointer.PageNumber;
        int position = pointer.Position;
        long pagesRead = 0, bytesRead = 0;
        try
        {
            // The loop runs while either coordinate is nonzero. The partial-terminator check below
            // ensures both are zero together at the real end.
            while (pageNumber != 0 || position != 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // The same bounds as BuildIndexMetadata, applied again to every next pointer,
                // because later links are read from page data and were never validated.
                if (pageNumber < 1 || pageNumber > header.PageCount
                    || position <= 0
                    || position > header.PageSize - (header.IsWide ? 32 : 16))
                {
                    throw new InvalidDataException(
                        $"Catalog chain from page {pointer.PageNumber}, position {pointer.Position} "
                        + $"escapes to page {pageNumber}, position {position}.");
                }
                var currentPointer = new BlockPointer(pageNumber, position);
                if (!visited.Add(currentPointer))
                {
                    throw new InvalidDataException(
                        $"Catalog chain from page {pointer.PageNumber}, position {pointer.Position} "
                        + $"contains a cycle at page {pageNumber}, position {position}.");
                }
                // Caps a chain at PageCount links in total, even when no pair of page and position
                // repeats.
                if (visited.Count > header.PageCount)
                {
                    throw new InvalidDataException(
                        $"Catalog chain from page {pointer.PageNumber}, position {pointer.Position} "
                        + "contains more links than the declared page count.");
                }
                int pageIndex = checked((int)pageNumber - 1);
                // This overwrites the shared page buffer. Any previous link's fragment has already
                // been copied into the payload.
                await source.ReadExactlyAsync(
                    header.PageOffset(pageIndex),
                    pageBuffer.AsMemory(0, header.PageSize),
                    cancellationToken).ConfigureAwait(false);
                pagesRead++;
                bytesRead = checked(bytesRead + header.PageSize);
                int linkLength = header.IsWide ? 32 : 16;
                var reader = new SasSpanReader(
                    pageBuffer.AsSpan(position, header.PageSize - position), header.ByteOrder);
                long nextPageValue = reader.UInt32(0);
                int nextPosition = reader.UInt16(header.IsWide ? 8 : 4);
                int fragmentLength = reader.UInt16(header.IsWide ? 10 : 6);
                int fragmentEnd;
                try
                {
                    // The fragment must end within the page. For example, narrow position 4000 +
                    // 16 + 100 = 4116 exceeds a 4096-byte page and throws below.
                    fragmentEnd = checked(position + linkLength + fragmentLength);
                }
                catch (OverflowException exception)
                {
                    throw new InvalidDataException(
                        "Catalog chain payload geometry overflows.", exception);
                }
                if (fragmentEnd > header.PageSize)
                {
                    throw new InvalidDataException(
                        $"Catalog chain link on page {pageNumber}, position {position} has "
                        + $"payload length {fragmentLength}, which escapes the {header.PageSize}-byte page.");
                }
                // Both next coordinates must be zero or both nonzero. A mixed pair such as (0, 24)
                // is rejected rather than being treated as a terminator or as a link.
                if ((nextPageValue == 0) != (nextPosition == 0))
                {
                    throw new InvalidDataException(
                        $"Catalog chain link on page {pageNumber}, position {position} has a partial "
                        + $"terminal pointer ({nextPageValue}, {nextPosition}).");
                }
                int logicalOffset = payload.WrittenCount;
                // Written as a subtraction so the 64 MiB cap on the joined payload is tested
                // without risking int overflow.
                if (logicalOffset > MaximumBlockLength - fragmentLength)
                {
                    throw new InvalidDataException(
                        $"Catalog block from page {pointer.PageNumber}, position {pointer.Position} "
                        + $"exceeds the {MaximumBlockLength / (1024 * 1024)} MiB safety limit.");
                }
                // The link's file offset, and its fragment's file offset 16 or 32 bytes further
                // on, are recorded before appending. For example, at page 3, position 100
                // (narrow), the segment maps logical offset L to PageOffset(2) + 116.
                long absoluteOffset = checked(header.PageOffset(pageIndex) + position);
                links.Add(new Sas7bcatChainLinkDescription(
                    pageNumber, position, nextPageValue, nextPosition, fragmentLength, absoluteOffset));
                segments.Add(new BlockSegment(logicalOffset, fragmentLength,
                    checked(absoluteOffset + linkLength)));
                payload.Append(pageBuffer.AsSpan(position + linkLength, fragmentLength));
                pageNumber = nextPageValue;
                position = nextPosition;
            }
            // On success the payload is not disposed here, because the caller takes ownership.
            return new BlockReadResult(payload, links, segments, pagesRead, bytesRead);
        }
        catch
        {
            // Releases the pooled payload on every failure path, including cancellation and reads
            // past the end.
            payload.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Decodes one joined block into a format. The block holds a fixed base area, an optional
    /// 20-byte extension when the numeric flag is set, and an optional 32-byte long name. Then come
    /// declaredCapacity value entries and declaredUsed labels, read in that order by one cursor.
    /// Returns null only for empty or too-short blocks.
    /// </summary>
    private static Sas7bcatFormatDescription? ParseFormatBlock(
        ReadOnlySpan<byte> block,
        IReadOnlyList<BlockSegment> segments,
        IReadOnlyList<Sas7bcatChainLinkDescription> links,
        int sourceIndex,
        InternalSasHeader header,
        List<Sas7bcatDiagnostic> diagnostics,
        BlockPointer pointer,
        CancellationToken cancellationToken)
    {
        // Diagnostics for the block as a whole are anchored at the first link's file offset, or at
        // the pointer's own position if no link was recorded.
        long firstAbsoluteOffset = links.Count == 0
            ? header.PageOffset(checked((int)pointer.PageNumber - 1)) + pointer.Position
            : links[0].AbsoluteOffset;
        if (block.IsEmpty)
        {
            diagnostics.Add(new Sas7bcatDiagnostic(
                "EmptyCatalogBlock",
                "An XLSR block pointer resolves to an empty catalog chain.",
                Offset: firstAbsoluteOffset,
                PageNumber: pointer.PageNumber,
                BlockPosition: pointer.Position));
            return null;
        }
        // Minimum block length: 106 bytes (narrow) or 138 bytes (wide). Shorter blocks become a
        // diagnostic and are skipped rather than aborting the parse.
        int baseLength = header.IsWide ? 138 : 106;
        if (block.Length < baseLength)
        {
            diagnostics.Add(new Sas7bcatDiagnostic(
                "UnsupportedCatalogBlock",
                $"The {block.Length}-byte catalog block is too short for a known format block.",
                Offset: firstAbsoluteOffset,
                PageNumber: pointer.PageNumber,
                BlockPosition: pointer.Position));
            return null;
        }

        var reader = new SasSpanReader(block, header.ByteOrder);
        ushort flags = reader.UInt16(2);
        // Flag bit 0x08 shifts the fixed fields read below (capacity, used count, default ordinal
        // and character delta) 4 bytes later. It also adds the 20-byte extension after the base
        // area.
        bool isNumeric = (flags & 0x08) != 0;
        int offset = isNumeric ? 4 : 0;
        bool hasLongName = header.IsWide
            ? (flags & 0x20) != 0
            : (flags & 0x80) != 0;
        // The recognized bits are 0x08 plus the layout's long-name bit. Any other bit set is
        // reported but does not stop decoding.
        ushort knownFlags = header.IsWide ? (ushort)0x28 : (ushort)0x88;
        ushort unknownFlags = (ushort)(flags & ~knownFlags);
        if (unknownFlags != 0)
        {
            diagnostics.Add(new Sas7bcatDiagnostic(
                "UnknownFormatFlags",
                $"Format block flags 0x{flags:x4} contain unknown bits 0x{unknownFlags:x4}.",
                Offset: TranslateOffset(segments, 2) ?? firstAbsoluteOffset,
                PageNumber: pointer.PageNumber,
                BlockPosition: pointer.Position));
        }

        // The 8-byte name field at offset 8 is decoded with the header's text encoding. A null
        // decode becomes an empty string.
        string assignedName = SasCommonHeaderParser.DecodeFixedText(
            reader.Slice(8, 8), header.TextEncoding) ?? string.Empty;
        // For example, in a narrow numeric block capacity is read at 38+4 = 42, the used count at
        // 42+4 = 46 and the default candidate at 66+4 = 70.
        int capacityOffset = (header.IsWide ? 42 : 38) + offset;
        int usedOffset = (header.IsWide ? 50 : 42) + offset;
        ulong declaredCapacityValue = reader.Word(capacityOffset, header.WordSize);
        ulong declaredUsedValue = reader.Word(usedOffset, header.WordSize);
        int defaultLabelOrdinalOffset = (header.IsWide ? 74 : 66) + offset;
        ulong defaultLabelOrdinalCandidate = reader.Word(defaultLabelOrdinalOffset, header.WordSize);
        // Both counts are checked before they are narrowed to int and used to size lists, so a
        // corrupt word cannot force a huge allocation.
        if (declaredCapacityValue > MaximumCatalogEntries || declaredUsedValue > MaximumCatalogEntries)
        {
            throw new InvalidDataException(
                $"Catalog format '{assignedName}' declares capacity {declaredCapacityValue} and used count "
                + $"{declaredUsedValue}; both are limited to {MaximumCatalogEntries:N0}.");
        }

        // The cursor walks the variable part. For example, a narrow numeric block with a long name
        // starts values at 106 + 20 + 32 = 158.
        int cursor = baseLength;
        if (isNumeric)
        {
            if (cursor > block.Length - 20)
            {
                throw new InvalidDataException(
                    $"Catalog format '{assignedName}' declares a count-shift alignment extension beyond its block boundary.");
            }
            cursor = checked(cursor + 20);
        }
        string? longName = null;
        if (hasLongName)
        {
            if (cursor > block.Length - 32)
            {
                throw new InvalidDataException(
                    $"Catalog format '{assignedName}' declares a long name beyond its block boundary.");
            }
            longName = SasCommonHeaderParser.DecodeFixedText(
                block.Slice(cursor, 32), header.TextEncoding);
            cursor += 32;
        }

        // An empty or null long name falls back to the assigned name. Kind is decided by a leading
        // '$' in that name, not by the numeric flag bit.
        string formatName = !string.IsNullOrEmpty(longName) ? longName : assignedName;
        var kind = formatName.StartsWith('$')
            ? Sas7bcatFormatKind.Character
            : Sas7bcatFormatKind.Numeric;
        uint? characterKeyOffsetDelta = null;
        Sas7bcatCharacterKeyLayout characterKeyLayout = Sas7bcatCharacterKeyLayout.NotApplicable;
        if (kind == Sas7bcatFormatKind.Character)
        {
            // The character-key delta is UInt32 at 124 (wide) or UInt16 at 104 (narrow), plus the
            // numeric-flag shift. It is one value for the whole block and applies to every value
            // entry.
            int deltaOffset = (header.IsWide ? 124 : 104) + offset;
            int deltaLength = header.IsWide ? 4 : 2;
            if (deltaOffset > block.Length - deltaLength)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' does not contain its complete character-key offset delta.");
            }
            uint delta = header.IsWide
                ? reader.UInt32(deltaOffset)
                : reader.UInt16(deltaOffset);
            characterKeyOffsetDelta = delta;
            // Delta 0 selects the 16-byte fixed slot and delta 1 selects the explicit-length key.
            // Any other delta keeps the entries, but their keys are left undecoded.
            characterKeyLayout = delta switch
            {
                0 => Sas7bcatCharacterKeyLayout.FixedSlot,
                1 => Sas7bcatCharacterKeyLayout.ExtendedLength,
                _ => Sas7bcatCharacterKeyLayout.Unknown,
            };
            if (characterKeyLayout == Sas7bcatCharacterKeyLayout.Unknown)
            {
                diagnostics.Add(new Sas7bcatDiagnostic(
                    "UnknownCharacterKeyOffsetDelta",
                    $"Catalog format '{formatName}' uses character-key offset delta {delta}; "
                    + "its bounded storage is retained without decoded-key semantics.",
                    TranslateOffset(segments, deltaOffset),
                    pointer.PageNumber,
                    pointer.Position));
            }
        }

        int declaredCapacity = checked((int)declaredCapacityValue);
        int declaredUsed = checked((int)declaredUsedValue);
        // Lists are presized from counts already capped at one million.
        var values = new List<Sas7bcatValueDescription>(declaredCapacity);
        for (int valueIndex = 0; valueIndex < declaredCapacity; valueIndex++)
        {
            if ((valueIndex & 16383) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Each value entry needs at least its 6-byte prefix. Its total length is 6 plus the
            // UInt16 at offset 2, so a field value of 24 means a 30-byte entry.
            if (cursor > block.Length - 6)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' value entry {valueIndex + 1} is truncated.");
            }
            int entryStart = cursor;
            var entryReader = new SasSpanReader(block.Slice(entryStart), header.ByteOrder);
            int valueLabelLength = entryReader.UInt16(2);
            int entryLength = checked(6 + valueLabelLength);
            if (entryLength > block.Length - entryStart)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' value entry {valueIndex + 1} has "
                    + $"length {entryLength}, which escapes its block.");
            }
            var entry = block.Slice(entryStart, entryLength);
            // The label ordinal is UInt32 at 10 plus header padding, and it is read only when the
            // entry is long enough. Otherwise it is null, which later marks the association as
            // incomplete.
            uint? labelOrdinal = entry.Length < 14 + header.HeaderPaddingSize
                ? null
                : new SasSpanReader(entry, header.ByteOrder).UInt32(10 + header.HeaderPaddingSize);
            DecodedCatalogKey decodedKey = DecodeKey(
                entry, kind, header, characterKeyOffsetDelta, characterKeyLayout,
                formatName, valueIndex);
            values.Add(new Sas7bcatValueDescription(
                valueIndex,
                valueLabelLength,
                labelOrdinal,
                decodedKey.Key,
                TranslateOffset(segments, entryStart),
                decodedKey.CharacterKeyStorageOffset,
                decodedKey.CharacterKeyByteLength));
            // Entries are packed back to back, so the next one starts right after this one.
            cursor = checked(cursor + entryLength);
        }

        var labels = new List<Sas7bcatLabelDescription>(declaredUsed);
        for (int labelIndex = 0; labelIndex < declaredUsed; labelIndex++)
        {
            if ((labelIndex & 16383) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            // Each label has a 10-byte header whose UInt16 at 8 is the text length. The text
            // follows, then one terminator byte.
            if (cursor > block.Length - 10)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' declares {declaredUsed} labels but label "
                    + $"entry {labelIndex + 1} has no complete ten-byte envelope header.");
            }
            int labelStart = cursor;
            var labelReader = new SasSpanReader(block.Slice(labelStart), header.ByteOrder);
            int declaredLabelLength = labelReader.UInt16(8);
            int availableLength = block.Length - labelStart - 10;
            // The text is clipped to what remains in the block. For example, a 200-byte block with
            // a label at 180 declaring 15 bytes leaves 10 available, so the label is marked
            // truncated.
            int fragmentLength = Math.Min(declaredLabelLength, availableLength);
            bool truncated = fragmentLength < declaredLabelLength;
            // Truncation is allowed only on the last declared label. An earlier short label would
            // leave no room for the labels after it, so it throws.
            if (truncated && labelIndex != declaredUsed - 1)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' label {labelIndex + 1} is truncated before "
                    + "the final declared label.");
            }
            string text = fragmentLength == 0
                ? string.Empty
                : header.TextEncoding.GetString(block.Slice(labelStart + 10, fragmentLength));
            int terminatorOffset = checked(labelStart + 10 + declaredLabelLength);
            // An absent final terminator is acceptable for a truncated block;
            // every non-final label must have one.
            byte? terminator = truncated || terminatorOffset >= block.Length
                ? null
                : block[terminatorOffset];
            if (terminator is null && labelIndex != declaredUsed - 1)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' label {labelIndex + 1} reaches the block end "
                    + "before another declared label can begin.");
            }
            labels.Add(new Sas7bcatLabelDescription(
                labelIndex,
                text,
                declaredLabelLength,
                fragmentLength,
                truncated,
                terminator,
                TranslateOffset(segments, labelStart)));
            // After a terminator the cursor moves past it. Without one it jumps to the block end,
            // which also suppresses the trailing-bytes diagnostic.
            cursor = terminator is null ? block.Length : checked(terminatorOffset + 1);
            if (truncated)
            {
                diagnostics.Add(new Sas7bcatDiagnostic(
                    "TruncatedFinalLabel",
                    $"Catalog format '{formatName}' final available label declares {declaredLabelLength} bytes but contains {fragmentLength}.",
                    TranslateOffset(segments, labelStart),
                    pointer.PageNumber,
                    pointer.Position));
                // Stops after a truncated final label. Since truncation is only allowed on the
                // last one, no labels are skipped.
                break;
            }
        }
        // Any bytes left after the last label are not parsed. They are only counted and reported
        // at their file offset.
        if (cursor < block.Length)
        {
            diagnostics.Add(new Sas7bcatDiagnostic(
                "TrailingCatalogBlockBytes",
                $"Catalog format '{formatName}' retains {block.Length - cursor} unresolved trailing bytes.",
                TranslateOffset(segments, cursor),
                pointer.PageNumber,
                pointer.Position));
        }

        // Only the first min(value count, declared used) values are paired. Their ordinals are
        // zero-based indexes into labels. Any problem clears complete, which blocks default-label
        // resolution further down.
        int paired = Math.Min(values.Count, declaredUsed);
        var associations = new List<Sas7bcatValueLabelAssociation>(Math.Min(values.Count, labels.Count));
        var seenOrdinals = new HashSet<uint>(paired);
        bool complete = true;
        for (int index = 0; index < paired; index++)
        {
            if ((index & 16383) == 0)
            {
                cancellationToken.ThrowIfCancellationRequested();
            }
            var value = values[index];
            if (value.LabelOrdinal is not uint ordinal)
            {
                complete = false;
                diagnostics.Add(new Sas7bcatDiagnostic(
                    "MissingLabelOrdinal",
                    $"Catalog format '{formatName}' value {index + 1} does not expose a label ordinal.",
                    value.AbsoluteOffset,
                    pointer.PageNumber,
                    pointer.Position));
                continue;
            }
            // A repeated ordinal is reported, but if it is in range it is still associated, so two
            // values can share one label.
            if (!seenOrdinals.Add(ordinal))
            {
                complete = false;
                diagnostics.Add(new Sas7bcatDiagnostic(
                    "DuplicateLabelOrdinal",
                    $"Catalog format '{formatName}' repeats label ordinal {ordinal}.",
                    value.AbsoluteOffset,
                    pointer.PageNumber,
                    pointer.Position));
            }
            // The ordinal must fall within both the declared and the parsed label count, because a
            // truncated final label can leave fewer parsed labels than declared.
            if (ordinal >= (uint)declaredUsed || ordinal >= (uint)labels.Count)
            {
                complete = false;
                diagnostics.Add(new Sas7bcatDiagnostic(
                    "LabelOrdinalOutOfRange",
                    $"Catalog format '{formatName}' value {index + 1} references label "
                    + $"ordinal {ordinal}, while {labels.Count} labels were parsed from {declaredUsed} declared.",
                    value.AbsoluteOffset,
                    pointer.PageNumber,
                    pointer.Position));
                continue;
            }
            associations.Add(new Sas7bcatValueLabelAssociation(value, labels[checked((int)ordinal)], ordinal));
        }
        // Zero means no default label; one through the declared used count
        // denotes a one-based label ordinal.
        Sas7bcatDefaultLabelStatus defaultLabelStatus =
            Sas7bcatDefaultLabelStatus.InterpretationConflict;
        uint? defaultLabelOrdinal = null;
        Sas7bcatLabelDescription? defaultLabelText = null;
        // A default is interpreted only when pairing was clean and every declared label was
        // parsed. Otherwise the status stays InterpretationConflict.
        if (complete && labels.Count == declaredUsed)
        {
            // Absent requires candidate 0 with every declared ordinal referenced. Resolved
            // requires candidate k in 1..used with exactly one ordinal unreferenced, namely k-1.
            // For example, with used 3, ordinals {0,2} and candidate 2, ordinal 1 resolves to
            // labels[1].
            if (defaultLabelOrdinalCandidate == 0 && seenOrdinals.Count == declaredUsed)
            {
                defaultLabelStatus = Sas7bcatDefaultLabelStatus.Absent;
            }
            else if (defaultLabelOrdinalCandidate >= 1UL
                && defaultLabelOrdinalCandidate <= (ulong)declaredUsed
                && seenOrdinals.Count == declaredUsed - 1
                && !seenOrdinals.Contains(checked((uint)(defaultLabelOrdinalCandidate - 1UL))))
            {
                defaultLabelStatus = Sas7bcatDefaultLabelStatus.Resolved;
                defaultLabelOrdinal = checked((uint)(defaultLabelOrdinalCandidate - 1UL));
                defaultLabelText = labels[checked((int)defaultLabelOrdinal.Value)];
            }
        }
        // Every case not matched above, including a zero candidate that leaves a label
        // unreferenced, is reported at the candidate's file offset.
        if (defaultLabelStatus == Sas7bcatDefaultLabelStatus.InterpretationConflict)
        {
            diagnostics.Add(new Sas7bcatDiagnostic(
                "DefaultLabelInterpretationConflict",
                $"Catalog format '{formatName}' default candidate {defaultLabelOrdinalCandidate} conflicts "
                + "with its bounded label-ordinal mapping; no default is assigned.",
                TranslateOffset(segments, defaultLabelOrdinalOffset),
                pointer.PageNumber,
                pointer.Position));
        }

        return new Sas7bcatFormatDescription(
            sourceIndex,
            assignedName,
            longName,
            flags,
            isNumeric,
            hasLongName,
            kind,
            characterKeyOffsetDelta,
            characterKeyLayout,
            declaredCapacity,
            declaredUsed,
            links,
            values,
            labels,
            associations,
            defaultLabelOrdinalCandidate,
            defaultLabelStatus,
            defaultLabelOrdinal,
            defaultLabelText);
    }

    /// <summary>
    /// Decodes one value entry's key. Character keys start at 22 plus the block's delta and use the
    /// chosen layout. Numeric keys are eight big-endian bytes at offset 22, read regardless of the
    /// header's byte order.
    /// </summary>
    private static DecodedCatalogKey DecodeKey(
        ReadOnlySpan<byte> entry,
        Sas7bcatFormatKind kind,
        InternalSasHeader header,
        uint? characterKeyOffsetDelta,
        Sas7bcatCharacterKeyLayout characterKeyLayout,
        string formatName,
        int valueIndex)
    {
        if (kind == Sas7bcatFormatKind.Character)
        {
            // A character kind always comes with a delta from ParseFormatBlock. This check keeps
            // the method self-contained if that ever differs.
            if (characterKeyOffsetDelta is not uint delta)
            {
                throw new InvalidOperationException(
                    "Character-key parsing requires the block-wide offset delta.");
            }
            if (characterKeyLayout == Sas7bcatCharacterKeyLayout.ExtendedLength
                && entry.Length < 10)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' value entry {valueIndex + 1} "
                    + "does not contain the extended character-key length at offset 8.");
            }
            // The key storage starts at 22 plus the delta: offset 22 for the fixed slot and 23 for
            // the explicit-length layout. Computing in long keeps a large unknown delta from
            // overflowing.
            long keyStart = checked(22L + delta);
            if (keyStart > entry.Length)
            {
                throw new InvalidDataException(
                    $"Catalog format '{formatName}' value entry {valueIndex + 1} uses "
                    + $"character-key offset delta {delta}, which starts at {keyStart} "
                    + $"beyond its {entry.Length}-byte envelope.");
            }
            int characterKeyStorageOffset = checked((int)keyStart);
            var available = entry[characterKeyStorageOffset..];
            switch (characterKeyLayout)
            {
                case Sas7bcatCharacterKeyLayout.FixedSlot:
                    if (available.Length < 16)
                    {
                        throw new InvalidDataException(
                            $"Catalog format '{formatName}' value entry {valueIndex + 1} "
                            + "does not contain the complete 16-byte fixed character-key slot at offset 22.");
                    }
                    // Only the 16-byte slot is decoded and trailing zero and space bytes are
                    // trimmed, while 16 is reported as the slot length.
                    return new DecodedCatalogKey(
                        DecodeCharacterStorage(available[..16], header.TextEncoding),
                        characterKeyStorageOffset,
                        16);

                case Sas7bcatCharacterKeyLayout.ExtendedLength:
                    // The explicit key length is the UInt16 at entry offset 8, which was checked
                    // above to lie inside the entry.
                    int keyLength = new SasSpanReader(entry, header.ByteOrder).UInt16(8);
                    if (keyLength > available.Length)
                    {
                        throw new InvalidDataException(
                            $"Catalog format '{formatName}' value entry {valueIndex + 1} declares "
                            + $"an extended character key of {keyLength} bytes, but only {available.Length} bytes "
                            + $"remain at offset {characterKeyStorageOffset}.");
                    }
                    // Only keyLength bytes are decoded; keyLength is also
                    // recorded as the storage length.
                    return new DecodedCatalogKey(
                        DecodeCharacterStorage(available[..keyLength], header.TextEncoding),
                        characterKeyStorageOffset,
                        keyLength);

                case Sas7bcatCharacterKeyLayout.Unknown:
                    // Retain the undecoded entry and do not borrow unseparated
                    // bytes as a storage slot whose existence is unproven.
                    return new DecodedCatalogKey(Sas7bcatKey.Unavailable(), characterKeyStorageOffset);

                default:
                    throw new InvalidOperationException(
                        $"The {characterKeyLayout} character-key layout cannot decode a character format.");
            }
        }

        // Entries shorter than 30 bytes cannot hold the 8-byte key at offset 22, so the key is
        // reported as unavailable rather than throwing.
        if (entry.Length < 30)
        {
            return new DecodedCatalogKey(Sas7bcatKey.Unavailable());
        }
        ulong rawNumber = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(entry.Slice(22, 8));
        // Matches when the top two bytes are zero and the low five bytes are all 0xff, whatever
        // byte 5 holds. Byte 5, taken by shifting right 40, becomes the missing-value code. For
        // example, 0x00002Effffffffff gives code 0x2E.
        if ((rawNumber | 0x0000ff0000000000UL) == 0x0000ffffffffffffUL)
        {
            return new DecodedCatalogKey(Sas7bcatKey.Missing(
                rawNumber,
                checked((uint)(rawNumber >> 40))));
        }

        double ieee = BitConverter.Int64BitsToDouble(unchecked((long)rawNumber));
        // For a positive IEEE value the complemented bits are reinterpreted. For example,
        // 0x400FFFFFFFFFFFFF complements to 0xBFF0000000000000, which is -1.0. Otherwise the value
        // is negated: 0xBFF0000000000000 (-1.0) gives 1.0.
        double magnitude = ieee > 0 ? BitConverter.Int64BitsToDouble(~(long)rawNumber) : -ieee;
        return new DecodedCatalogKey(Sas7bcatKey.Numeric(magnitude, rawNumber));
    }

    private static Sas7bcatKey DecodeCharacterStorage(
        ReadOnlySpan<byte> storage,
        Encoding encoding)
    {
        // Trailing NUL and space bytes are stripped before decoding. For example, "AB" followed by
        // two spaces and two zero bytes becomes "AB", and an all-padding slot becomes an empty
        // string.
        while (!storage.IsEmpty && storage[^1] is 0 or (byte)' ')
        {
            storage = storage[..^1];
        }
        return Sas7bcatKey.Character(encoding.GetString(storage));
    }

    /// <summary>
    /// Copies header facts into the public metadata and maps internal byte-order and layout values
    /// to public enums. The trailing-byte count is file length minus header minus all pages, and it
    /// can be negative if the declared pages exceed the file.
    /// </summary>
    private static Sas7bcatFileMetadata CreateFileMetadata(InternalSasHeader header) =>
        new(
            header.EncodingName,
            header.EncodingCode,
            header.ByteOrder == SasByteOrder.LittleEndian
                ? Renbetra.Sasquatch.SasByteOrder.LittleEndian
                : Renbetra.Sasquatch.SasByteOrder.BigEndian,
            header.IsWide ? Sas7bcatLayout.Wide32 : Sas7bcatLayout.Narrow32,
            header.WordSize,
            header.HeaderPaddingSize,
            header.HeaderSize,
            header.PageSize,
            header.PageCount,
            header.FileLength,
            header.FileLength - checked(header.HeaderSize + ((long)header.PageCount * header.PageSize)),
            header.ArchitectureMarker,
            header.PaddingMarker,
            header.EndianMarker,
            header.PlatformMarker,
            header.PlatformMarker switch
            {
                (byte)'1' => "Unix",
                (byte)'2' => "Windows",
                _ => $"Unknown (0x{header.PlatformMarker:x2})",
            },
            header.FileType,
            header.TableName,
            header.FileInfo,
            header.Release,
            header.Host,
            header.OsVersion,
            header.OsVendor,
            header.OsName,
            ConvertSasTimestamp(header.CreationSeconds),
            ConvertSasTimestamp(header.ModificationSeconds),
            header.TextEncoding.WebName);

    /// <summary>
    /// Seconds are added to a fixed epoch built from constants. NaN, infinities and results outside
    /// DateTime's range give null instead of throwing.
    /// </summary>
    private static DateTime? ConvertSasTimestamp(double seconds)
    {
        if (!double.IsFinite(seconds))
        {
            return null;
        }
        try
        {
            return new DateTime(1960, 1, 1, 0, 0, 0, DateTimeKind.Unspecified).AddSeconds(seconds);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Scans the segments in order for the fragment containing a payload offset and shifts it into
    /// file coordinates. For example, with segments [0,100) at 5000 and [100,150) at 9016, offset
    /// 120 maps to 9036. Offsets outside every segment give null.
    /// </summary>
    private static long? TranslateOffset(
        IReadOnlyList<BlockSegment> segments,
        int logicalOffset)
    {
        foreach (BlockSegment segment in segments)
        {
            int logicalEnd = segment.LogicalOffset + segment.Length;
            if (logicalOffset >= segment.LogicalOffset && logicalOffset < logicalEnd)
            {
                return checked(segment.AbsoluteOffset +
                    (logicalOffset - segment.LogicalOffset));
            }
        }
        return null;
    }

    /// <summary>
    /// Negative counts and counts above ten million are rejected with NotSupportedException, so the
    /// cast to int and the int page loop are always in range.
    /// </summary>
    private static int CheckedPageCount(long pageCount)
    {
        if (pageCount < 0 || pageCount > MaximumPageCount)
        {
            throw new NotSupportedException(
                $"The SAS catalog declares {pageCount:N0} pages; "
                + $"the safety limit is {MaximumPageCount:N0}.");
        }
        return checked((int)pageCount);
    }

    /// <summary>
    /// These limits bound the page count, the index records and each format's capacity and used
    /// count, and the joined bytes of one chain.
    /// </summary>
    private const int MaximumPageCount = 10_000_000;
    private const int MaximumCatalogEntries = 1_000_000;
    private const int MaximumBlockLength = 64 * 1024 * 1024;
}
