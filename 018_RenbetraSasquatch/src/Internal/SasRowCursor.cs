/*
 * Walks a dataset's pages in order through one rented page buffer. Each stored row is yielded as a
 * memory slice, either into that buffer or into a second rented buffer holding a decoded or moved
 * row. MoveNextAsync drives everything: it loads a page, reads direct rows on data pages, and
 * walks pointer tables on pointer-bearing pages followed by any direct rows on mixed pages. It
 * stops once the declared physical row count has been visited. Following a moved-row reference
 * overwrites the page buffer, so the referring page is reloaded before the cursor resumes on it.
 * Dispose returns both buffers and calls the owner's callback once.
 */
using System.Buffers;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Sequential cursor over the stored rows of a SAS7BDAT dataset.
///
/// A published row is valid only until the next successful move.
/// </summary>
internal sealed class SasRowCursor : IDisposable, IAsyncDisposable
{
    private readonly InternalSasDataset _dataset;
    private readonly bool _includeDeletedRows;
    private readonly Action _onDisposed;
    private readonly byte[] _pageBuffer;
    private readonly byte[] _decodedRowBuffer;

    /// <summary>
    /// Starts at -1 so the first LoadNextPageAsync advances to page 0.
    /// </summary>
    private int _pageIndex = -1;
    /// <summary>
    /// Persists across calls, so a pointer-bearing page resumes at the entry after the one that
    /// produced the last row.
    /// </summary>
    private int _pointerIndex;
    /// <summary>
    /// Direct-row window of the active page: next index, number of rows to read and the byte offset
    /// of the first. LoadNextPageAsync resets all three.
    /// </summary>
    private int _directRowIndex;
    private int _directRowCount;
    private int _directRowStart;
    private SasDeletionBitmap _deletionBitmap;
    private bool _hasActivePage;
    /// <summary>
    /// Set when a moved-row read left a different page in _pageBuffer. The next MoveNextAsync call
    /// reads the active page back before using its bytes.
    /// </summary>
    private bool _sourcePageNeedsReload;
    private long _physicalRowsVisited;
    /// <summary>
    /// Only live rows take a logical index, so logical indexes stay dense across deleted rows.
    /// </summary>
    private long _nextLogicalRowIndex;
    private bool _finished;
    private bool _disposed;

    public long PhysicalRowIndex { get; private set; } = -1;
    public long LogicalRowIndex { get; private set; } = -1;

    internal SasRowCursor(
        InternalSasDataset dataset,
        bool includeDeletedRows,
        Action onDisposed)
    {
        _dataset = dataset;
        _includeDeletedRows = includeDeletedRows;
        _onDisposed = onDisposed;
        // Rented arrays may be longer than requested, so every read slices them to PageSize or
        // RowLength.
        _pageBuffer = ArrayPool<byte>.Shared.Rent(dataset.Header.PageSize);
        // If the second rent throws, the first buffer is returned here, because Dispose never runs
        // for an object whose constructor failed.
        try
        {
            _decodedRowBuffer = ArrayPool<byte>.Shared.Rent(
                Math.Max(dataset.RowLength, 1));
        }
        catch
        {
            ArrayPool<byte>.Shared.Return(_pageBuffer);
            throw;
        }
    }

    public ReadOnlyMemory<byte> Current { get; private set; }
    public bool IsDeleted { get; private set; }
    public long PagesProcessed { get; private set; }
    public long BytesProcessed { get; private set; }
    public long RowsProcessed { get; private set; }

    public async ValueTask<bool> MoveNextAsync(
        CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_finished)
            return false;

        // Cleared up front so a call that ends or throws does not leave the previous row visible.
        Current = default;

        while (true)
        {
            // PhysicalRowsVisited counts visited stored row slots. Deleted
            // slots are skipped by default, but they still advance the
            // iteration bound so a malformed deleted row cannot inflate it.
            cancellationToken.ThrowIfCancellationRequested();
            if (_physicalRowsVisited >= _dataset.PhysicalRowCount)
            {
                Finish();
                return false;
            }

            if (!_hasActivePage)
            {
                // Running out of pages before the declared row count is reached is treated as
                // malformed data.
                if (!await LoadNextPageAsync(cancellationToken).ConfigureAwait(false))
                {
                    throw new InvalidDataException(
                        $"SAS7BDAT declared {_dataset.PhysicalRowCount} physical " +
                        $"rows, but only {_physicalRowsVisited} row positions " +
                        "were found in supported pages.");
                }
            }
            else if (_sourcePageNeedsReload)
            {
                // A preceding moved-row read left another page in the buffer. The active page is
                // restored here before rows or pointer payloads are sliced from it.
                await _dataset.ReadPageAsync(
                    _pageIndex,
                    _pageBuffer,
                    cancellationToken).ConfigureAwait(false);
                _sourcePageNeedsReload = false;
            }

            // The cursor deliberately owns one page buffer and processes one
            // page at a time. 0x00 pointed-to rows are read directly from the
            // active page buffer; compressed rows are decoded before publish.
            var page = _dataset.Pages[_pageIndex];
            if (page.IsData)
            {
                // Data pages yield one direct row per pass. A skipped deleted row returns false,
                // and the loop moves on to the next slot.
                if (_directRowIndex < _directRowCount)
                {
                    if (TryReadDirectRow(page))
                        return true;
                    continue;
                }

                _hasActivePage = false;
                continue;
            }

            if (page.IsPointerBearing)
            {
                // The bound check stops pointer processing as soon as the declared row count is
                // met, even if the table has more entries.
                while (_pointerIndex < page.Pointers.Length &&
                       _physicalRowsVisited < _dataset.PhysicalRowCount)
                {
                    var pointer = page.Pointers[_pointerIndex++];
                    if (await TryReadPointerRowAsync(
                        page,
                        pointer,
                        cancellationToken).ConfigureAwait(false))
                    {
                        return true;
                    }
                }

                // Mixed pages yield their pointer rows first, then their direct rows.
                // _directRowCount stays zero unless LoadNextPageAsync saw a MixedPageRowCount
                // above zero.
                if (page.IsMixed && _directRowIndex < _directRowCount &&
                    _physicalRowsVisited < _dataset.PhysicalRowCount)
                {
                    if (TryReadDirectRow(page))
                        return true;
                    continue;
                }
            }

            // Pages that are neither data nor pointer-bearing, and exhausted pages, are dropped so
            // the next pass loads the following page.
            _hasActivePage = false;
        }
    }

    private async ValueTask<bool> LoadNextPageAsync(
        CancellationToken cancellationToken)
    {
        // Returns false only when no page is left. Per-page state is reset only after the read
        // into the buffer completes.
        _pageIndex++;
        if (_pageIndex >= _dataset.Pages.Length)
            return false;

        await _dataset.ReadPageAsync(
            _pageIndex,
            _pageBuffer,
            cancellationToken).ConfigureAwait(false);

        _hasActivePage = true;
        _sourcePageNeedsReload = false;
        _pointerIndex = 0;
        _directRowIndex = 0;
        _directRowCount = 0;
        _directRowStart = 0;
        _deletionBitmap = default;

        var page = _dataset.Pages[_pageIndex];
        if (page.IsData)
        {
            // Data pages hold their rows directly after the page header.
            _directRowStart = _dataset.Header.PageHeaderSize;
            // Example: 100 declared rows, 95 visited and a BlockCount of 10 give 5 direct rows, so
            // slots past the declared total are never read.
            _directRowCount = Math.Min(
                (int)page.BlockCount,
                checked((int)Math.Min(
                    int.MaxValue,
                    _dataset.PhysicalRowCount - _physicalRowsVisited)));
            ValidateDirectRowRegion(page);
        }
        else if (page.IsMixed && _dataset.MixedPageRowCount > 0)
        {
            // page_mix10/page10: rows start after the pointer table plus one
            // alignment word only when the raw table ends on an offset 4.
            _directRowStart = page.PointerTableEnd;
            // Example: a table ending at 340 gives 340 & 7 == 4, so rows start at 344; a table
            // ending at 336 leaves the start at 336.
            if ((_directRowStart & 7) == 4)
                _directRowStart = checked(_directRowStart + 4);

            // Positions the page's pointers account for are subtracted, and a negative result
            // clamps to zero. Example: 1000 declared, 990 visited and 4 pointer positions leave 6,
            // so a MixedPageRowCount of 20 yields 6 direct rows.
            long remaining = Math.Max(
                0,
                _dataset.PhysicalRowCount -
                    _physicalRowsVisited -
                    page.PointerRowPositionCount);
            _directRowCount = checked((int)Math.Min(
                _dataset.MixedPageRowCount,
                Math.Min(int.MaxValue, remaining)));
            ValidateDirectRowRegion(page);
        }

        // Progress counts pages loaded so far, including pages that hold no rows; Finish later
        // sets both figures to the whole file.
        PagesProcessed = _pageIndex + 1;
        BytesProcessed = checked(PagesProcessed * _dataset.Header.PageSize);
        return true;
    }

    private void ValidateDirectRowRegion(InternalSasPage page)
    {
        // The product is computed in long and compared against PageSize minus start, so neither
        // step overflows an int. Example: PageSize 4096, start 40, RowLength 100 and 41 rows need
        // 4100 bytes but only 4056 remain, so this throws.
        long byteCount = checked(
            (long)_directRowCount * _dataset.RowLength);
        if (_directRowStart < _dataset.Header.PageHeaderSize ||
            _directRowStart > _dataset.Header.PageSize ||
            byteCount > _dataset.Header.PageSize - _directRowStart)
        {
            throw new InvalidDataException(
                $"Rows on SAS page {page.PageIndex + 1} exceed the " +
                "declared page boundary.");
        }

        // Without deleted rows the bitmap stays default, and IsDirectRowDeleted never consults it.
        if (!page.HasDeletedRows)
            return;

        // Kept as a separate parallel bitmap; it does not mutate the
        // direct data bytes.
        _deletionBitmap = SasDeletionBitmap.Create(
            page,
            _dataset.Header.PageSize,
            _directRowStart,
            _dataset.RowLength,
            _directRowCount);
    }

    private bool TryReadDirectRow(InternalSasPage page)
    {
        // At the bound this returns without consuming the slot; MoveNextAsync then ends on its own
        // bound check.
        if (_physicalRowsVisited >= _dataset.PhysicalRowCount)
            return false;
        int rowIndex = _directRowIndex++;
        // ValidateDirectRowRegion has already shown that every index below _directRowCount stays
        // inside the page.
        int offset = checked(_directRowStart + rowIndex * _dataset.RowLength);
        bool deleted = IsDirectRowDeleted(page, rowIndex);
        // The row is a slice of the page buffer, not a copy, which is why it expires with the next
        // page load or moved-row read.
        var row = _pageBuffer.AsMemory(offset, _dataset.RowLength);
        return TryPublish(row, deleted);
    }

    private bool IsDirectRowDeleted(InternalSasPage page, int rowIndex)
    {
        if (!page.HasDeletedRows)
            return false;
        // The bitmap reads the page bytes, so this depends on _pageBuffer holding the active page,
        // which the reload in MoveNextAsync restores.
        return _deletionBitmap.IsDeleted(
            _pageBuffer.AsSpan(0, _dataset.Header.PageSize),
            rowIndex);
    }

    private async ValueTask<bool> TryReadPointerRowAsync(
        InternalSasPage sourcePage,
        InternalSasPointer pointer,
        CancellationToken cancellationToken)
    {
        // Payload-carrying pointers with a zero length hold no row.
        if (pointer.LengthOrPointer == 0 &&
            pointer.Compression is 0 or 2 or 4 or 6)
            return false;

        // Physical positions advance only through TryPublish or the 0x05 arm. The other false
        // returns leave the count untouched.
        switch (pointer.Compression)
        {
            // This guarded arm must come before the plain 0x00 arm below. Uncompressed rows are
            // published as slices of the page buffer.
            case 0 when pointer.PointerType == 1 && !pointer.IsMetadata:
                if (pointer.LocalLength != _dataset.RowLength)
                {
                    throw new InvalidDataException(
                        "Uncompressed row pointer " +
                        $"{pointer.PointerIndex + 1} on page " +
                        $"{sourcePage.PageIndex + 1} has length " +
                        $"{pointer.LocalLength}; expected {_dataset.RowLength}.");
                }
                return TryPublish(
                    _pageBuffer.AsMemory(
                        pointer.LocalOffset,
                        pointer.LocalLength),
                    deleted: false);
            case 2:
            case 6:
                // Moved-row targets are read through their 0x03 reference.
                return false;
            case 9:
            case 13:
                // Placeholders; neither value contributes a physical row.
                return false;
            case 3:
                return await ReadMovedRowAsync(
                    sourcePage,
                    pointer,
                    cancellationToken).ConfigureAwait(false);
            case 4:
                // Compressed rows are expanded into the second buffer, so the published row does
                // not alias the compressed bytes in the page.
                DecodeCompressed(
                    _pageBuffer.AsSpan(
                        pointer.LocalOffset,
                        pointer.LocalLength),
                    _decodedRowBuffer.AsSpan(0, _dataset.RowLength));
                return TryPublish(
                    _decodedRowBuffer.AsMemory(0, _dataset.RowLength),
                    deleted: false);
            case 5:
                // Deleted stored data remains an advancing row position.
                _physicalRowsVisited++;
                return false;
            // Remaining 0x00 entries, metadata or other pointer types, and all 0x01 entries are
            // ignored.
            case 0:
            case 1:
                return false;
            default:
                throw new NotSupportedException(
                    "SAS pointer compression value " +
                    $"0x{pointer.Compression:x2} is not supported.");
        }
    }

    private async ValueTask<bool> ReadMovedRowAsync(
        InternalSasPage sourcePage,
        InternalSasPointer reference,
        CancellationToken cancellationToken)
    {
        // Both target fields are one-based. Example: OffsetOrPage 3 with LengthOrPointer 2 selects
        // Pages[2].Pointers[1]; zero in either is rejected.
        if (reference.OffsetOrPage == 0 ||
            reference.LengthOrPointer == 0 ||
            reference.OffsetOrPage > (ulong)_dataset.Pages.Length)
        {
            throw new InvalidDataException(
                "A moved-row reference has an out-of-range one-based target.");
        }

        // The checked cast cannot overflow, because the test above bounds the value by
        // Pages.Length.
        int targetPageIndex = checked((int)reference.OffsetOrPage - 1);
        var targetPage = _dataset.Pages[targetPageIndex];
        if (!targetPage.IsPointerBearing ||
            reference.LengthOrPointer > (ulong)targetPage.Pointers.Length)
        {
            throw new InvalidDataException(
                $"Moved-row reference on page {sourcePage.PageIndex + 1}, " +
                $"pointer {reference.PointerIndex + 1} points beyond its " +
                "target pointer table.");
        }

        int targetPointerIndex = checked((int)reference.LengthOrPointer - 1);
        var target = targetPage.Pointers[targetPointerIndex];
        if (!target.HasLocalPayload ||
            (target.Compression != 2 && target.Compression != 6))
        {
            throw new InvalidDataException(
                $"Moved-row reference on page {sourcePage.PageIndex + 1}, " +
                $"pointer {reference.PointerIndex + 1} does not target an " +
                "active 0x02 or 0x06 payload.");
        }

        // This read replaces the active page's bytes in _pageBuffer.
        await _dataset.ReadPageAsync(
            targetPageIndex,
            _pageBuffer,
            cancellationToken).ConfigureAwait(false);

        if (target.Compression == 2)
        {
            if (target.PointerType != 1 ||
                target.LocalLength != _dataset.RowLength)
            {
                throw new InvalidDataException(
                    "An uncompressed moved-row target has invalid row " +
                    "geometry.");
            }
            // A 0x02 payload is copied rather than sliced, so the published row does not depend on
            // the page buffer, which the next move reloads.
            _pageBuffer.AsSpan(target.LocalOffset, target.LocalLength)
                .CopyTo(_decodedRowBuffer.AsSpan(0, _dataset.RowLength));
        }
        else
        {
            DecodeCompressed(
                _pageBuffer.AsSpan(target.LocalOffset, target.LocalLength),
                _decodedRowBuffer.AsSpan(0, _dataset.RowLength));
        }

        // Reading a different target page replaced the page buffer, so the
        // page holding the referring pointer must be reloaded before the
        // cursor continues on it.
        _sourcePageNeedsReload = targetPageIndex != sourcePage.PageIndex;

        return TryPublish(
            _decodedRowBuffer.AsMemory(0, _dataset.RowLength),
            deleted: false);
    }

    private void DecodeCompressed(ReadOnlySpan<byte> source, Span<byte> destination)
    {
        // The codec is chosen by the dataset-wide compression kind, not by the pointer, and always
        // fills a destination exactly RowLength long.
        switch (_dataset.Compression)
        {
            case SasCompressionKind.Rle:
                SasRleCodec.Decompress(source, destination);
                break;
            case SasCompressionKind.Rdc:
                SasRdcCodec.Decompress(source, destination);
                break;
            case SasCompressionKind.None:
                throw new InvalidDataException(
                    "A compressed row pointer was encountered without a SAS " +
                    "compression declaration.");
            default:
                throw new NotSupportedException(
                    $"Unsupported SAS compression {_dataset.Compression}.");
        }
    }

    private bool TryPublish(ReadOnlyMemory<byte> row, bool deleted)
    {
        // Both counters advance before the deleted-row filter, so a skipped deleted row still uses
        // a physical position but no logical one. Example: live, deleted, live get physical 0, 1,
        // 2 and logical 0, none, 1.
        long physicalIndex = _physicalRowsVisited++;
        long logicalIndex = -1;
        if (!deleted)
            logicalIndex = _nextLogicalRowIndex++;
        if (deleted && !_includeDeletedRows)
            return false;

        Current = row;
        IsDeleted = deleted;
        PhysicalRowIndex = physicalIndex;
        LogicalRowIndex = logicalIndex;
        // Counts only rows actually returned to the caller.
        RowsProcessed++;
        return true;
    }

    private void Finish()
    {
        // Later calls return false at once without touching pages. Progress reports the full file
        // even when trailing pages were never loaded.
        _finished = true;
        Current = default;
        PagesProcessed = _dataset.Pages.Length;
        BytesProcessed = checked(
            (long)_dataset.Pages.Length * _dataset.Header.PageSize);
    }

    public void Dispose()
    {
        // A second call does nothing, so the buffers go back to the pool and the callback runs
        // only once.
        if (_disposed)
            return;

        _disposed = true;
        // Clearing Current drops the last slice into buffers that the pool may now hand out again.
        Current = default;
        ArrayPool<byte>.Shared.Return(_pageBuffer);
        ArrayPool<byte>.Shared.Return(_decodedRowBuffer);
        _onDisposed();
    }

    public ValueTask DisposeAsync()
    {
        // Dispose does no I/O, so the async form completes synchronously.
        Dispose();
        return ValueTask.CompletedTask;
    }
}
