/*
 * Writes a dataset file as fixed-size pages. SasNativeWriteHeader builds the header page from a
 * SasWritePlan, and SasWritePages writes the rest in call order: StartAsync writes the metadata
 * pages, AppendAsync packs rows into data pages and flushes each page when it is full, and
 * CompleteAsync flushes the last page and, for compressed output, writes the page index. All pages
 * share one pooled buffer that is cleared and reused. Uncompressed rows fill a page upward from
 * offset 40, while compressed payloads grow downward from the page end, with 24-byte pointers
 * growing upward from offset 40.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal static class SasNativeWriteHeader
{
    internal static byte[] Create(SasWritePlan plan, long pageCount)
    {
        // The array is PageSize long; the fixed byte runs at 0 and 32 are laid down first, and the
        // fields below are written over them at absolute offsets.
        byte[] h = new byte[plan.PageSize];
        Convert.FromHexString("000000000000000000000000C2EA8160B31411CFBD92080009C7318C181F1011").CopyTo(h, 0);
        Convert.FromHexString("3322003333010231010000000000001400000301181F10113322003333010231013301233300141400200301").CopyTo(h, 32);
        h[47] = h[70] = h[71] = plan.EncodingCode;
        "SAS FILE"u8.CopyTo(h.AsSpan(84));
        // The 64-byte name field is filled with spaces first, so a shorter encoded name keeps
        // trailing spaces; an encoded name longer than 64 bytes makes GetBytes throw.
        h.AsSpan(92, 64).Fill((byte)' ');
        plan.Encoding.GetBytes(plan.Name.AsSpan(), h.AsSpan(92, 64));
        "DATA"u8.CopyTo(h.AsSpan(156));
        var epoch = new DateTime(1960, 1, 1, 0, 0, 0, DateTimeKind.Unspecified);
        // Times are stored as seconds since the epoch above: a missing creation time becomes 0,
        // and a missing modification time falls back to the creation time.
        DateTime created = plan.Created ?? epoch, modified = plan.Modified ?? created;
        BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(168), (created - epoch).TotalSeconds);
        BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(176), (modified - epoch).TotalSeconds);
        SasWriteMetadata.W4(h, 200, plan.PageSize);
        SasWriteMetadata.W4(h, 204, plan.PageSize);
        SasWriteMetadata.W8(h, 208, pageCount);
        "9.0401M2"u8.CopyTo(h.AsSpan(224));
        "Linux"u8.CopyTo(h.AsSpan(232));
        "x86_64"u8.CopyTo(h.AsSpan(280));
        SasHeaderWriteChecks.Write(h, 168, 296, true);
        BinaryPrimitives.WriteDoubleLittleEndian(h.AsSpan(336), (created - epoch).TotalSeconds);
        return h;
    }
}

/// <summary>
/// Keeps the state of the page being filled and tracks the first and last pages and blocks that
/// hold rows.
/// </summary>
internal sealed class SasWritePages : IDisposable
{
    private readonly SasWritePlan _plan;
    private readonly SasWriteMetadata _metadata;
    private readonly Stream _output;
    /// <summary>
    /// Rented from the pool, so it may be longer than PageSize; every use slices it to PageSize.
    /// </summary>
    private readonly byte[] _page;
    private readonly byte[]? _compressed;
    private readonly int[]? _positions;
    private readonly SasCompressedPageIndex? _index;
    /// <summary>
    /// Lowest offset used by compressed payloads; the next payload is placed just below it.
    /// </summary>
    private int _payloadStart;
    private int _next;
    private int _rows;
    /// <summary>
    /// Count of metadata pointers already on the current page; it is nonzero only for the mixed
    /// page.
    /// </summary>
    private int _pointers;
    private int _capacity;
    private bool _mixed;
    /// <summary>
    /// True while the current page holds unflushed content, including the open mixed page.
    /// </summary>
    private bool _hasPage;
    private bool _disposed;
    internal long PagesWritten { get; private set; }
    /// <summary>
    /// Zero means no row has been appended yet, because page numbers are at least 1.
    /// </summary>
    internal long FirstDataPage { get; private set; }
    internal int FirstDataBlock { get; private set; }
    internal long LastDataPage { get; private set; }
    internal int LastDataBlock { get; private set; }

    internal SasWritePages(SasWritePlan plan, SasWriteMetadata metadata, Stream output)
    {
        _plan = plan;
        _metadata = metadata;
        _output = output;
        _page = ArrayPool<byte>.Shared.Rent(plan.PageSize);
        try
        {
            if (plan.Options.Compression != SasCompressionKind.None)
            {
                _compressed = ArrayPool<byte>.Shared.Rent(plan.CompressedRowCapacity);
                // The index is limited to the metadata byte budget left after the metadata pages.
                _index = new(plan.Options.Limits.MaximumMetadataBytes - metadata.MetadataBytes);
            }
            if (plan.Options.Compression == SasCompressionKind.Rdc) _positions = ArrayPool<int>.Shared.Rent(4096);
        }
        catch
        {
            // Dispose skips null buffers, so any arrays rented before the failure still go back to
            // the pool.
            Dispose();
            throw;
        }
    }

    internal async ValueTask StartAsync(CancellationToken token)
    {
        bool compressed = _compressed is not null;
        // Uncompressed output keeps the last metadata page open as a mixed page that rows are
        // appended to.
        int written = compressed ? _metadata.PageCount : _metadata.PageCount - 1;
        for (int i = 0; i < written; i++)
        {
            token.ThrowIfCancellationRequested();
            _metadata.Render(i, _page.AsSpan(0, _plan.PageSize));
            await _output.WriteAsync(_page.AsMemory(0, _plan.PageSize), token).ConfigureAwait(false);
            PagesWritten++;
        }
        if (compressed)
        {
            // A blank page is reserved right after the metadata; CompleteAsync later seeks to
            // (PageCount + 1) * PageSize and writes the index root there.
            _page.AsSpan(0, _plan.PageSize).Clear();
            await _output.WriteAsync(_page.AsMemory(0, _plan.PageSize), token).ConfigureAwait(false);
            PagesWritten++;
            StartDataPage();
            _hasPage = false;
            return;
        }
        _next = _metadata.Render(written, _page.AsSpan(0, _plan.PageSize), mixed: true);
        _payloadStart = _metadata.LastPayloadStart;
        _pointers = _metadata.LastPointerCount;
        _capacity = _metadata.MixedCapacity;
        _mixed = true;
        _hasPage = true;
    }

    internal async ValueTask AppendAsync(ReadOnlyMemory<byte> row, CancellationToken token)
    {
        // The first attempt is bounded by RowLength, and a result of 0 means the row is stored
        // uncompressed.
        int compressedLength = _plan.Options.Compression switch
        {
            SasCompressionKind.Rle => SasWriteCompression.Rle(row.Span, _compressed!.AsSpan(0, _plan.RowLength)),
            SasCompressionKind.Rdc => SasWriteCompression.Rdc(row.Span, _compressed!.AsSpan(0, _plan.RowLength), _positions!.AsSpan(0, 4096)),
            _ => 0};
        // Raw rows shorter than 8 bytes, or whose first 8 bytes match RequiresCompressedEnvelope,
        // are not stored raw; they are recompressed into the larger CompressedRowCapacity buffer.
        if (_compressed is not null && compressedLength == 0 && RequiresCompressedEnvelope(row.Span))
        {
            compressedLength = _plan.Options.Compression == SasCompressionKind.Rle ?
                SasWriteCompression.Rle(row.Span, _compressed.AsSpan(0, _plan.CompressedRowCapacity)) :
                SasWriteCompression.Rdc(row.Span, _compressed.AsSpan(0, _plan.CompressedRowCapacity), _positions!.AsSpan(0, 4096));
            if (compressedLength == 0) throw new InvalidOperationException("The bounded SAS compressed row capacity was insufficient.");
        }
        int length = compressedLength == 0 ? row.Length : compressedLength;
        int storageLength = Math.Max(8, length);
        // A compressed page needs room for the payload plus pointers for the existing rows, the
        // new row and the closing pointer added by FlushAsync. For example, with 10 rows,
        // _payloadStart 3000 and a 100-byte row, 2900 is not below 40 + 12 * 24 = 328, so the row
        // fits. The 65534 cap keeps _rows + 1 within the 16-bit counts.
        if (_compressed is null ? _rows == _capacity :
            _payloadStart - storageLength < 40 + ((_rows + 2) * 24) || _rows >= 65534)
        {
            await FlushAsync(token).ConfigureAwait(false);
            StartDataPage();
        }
        _hasPage = true;
        if (_compressed is null)
        {
            row.Span.CopyTo(_page.AsSpan(_next, row.Length));
            _next += row.Length;
        }
        else
        {
            _payloadStart -= storageLength;
            // The flag is 4 for a compressed payload and 0 for a raw one.
            SasWriteMetadata.WritePointer(_page, 40 + (_rows * 24), _payloadStart, length, compressedLength == 0 ? (byte)0 : (byte)4, 1);
            (compressedLength == 0 ? row.Span : _compressed!.AsSpan(0, length)).CopyTo(_page.AsSpan(_payloadStart, length));
        }
        _rows++;
        // On a mixed page, block numbers continue after the metadata pointers.
        int block = _compressed is null ? _pointers + _rows : _rows;
        // The current page has not been written yet, so its number is PagesWritten + 1.
        long page = PagesWritten + 1;
        if (FirstDataPage == 0) { FirstDataPage = page; FirstDataBlock = block; }
        LastDataPage = page; LastDataBlock = block;
    }

    internal async ValueTask CompleteAsync(CancellationToken token)
    {
        if (_hasPage) await FlushAsync(token).ConfigureAwait(false);
        if (_index is not null)
        {
            long dataEnd = _output.Position;
            long root = _metadata.PageCount + 1, firstChild = checked(PagesWritten + 1);
            _index.RenderRoot(_page.AsSpan(0, _plan.PageSize), root, firstChild, _metadata.FirstPageSubheaderCount);
            // This needs a seekable stream; the position is restored afterwards so the leaves
            // follow the data. For example, PageCount 3 and PagesWritten 10 put the root at page 4
            // and the leaves at page 11 onward.
            _output.Position = checked(root * _plan.PageSize);
            await _output.WriteAsync(_page.AsMemory(0, _plan.PageSize), token).ConfigureAwait(false);
            _output.Position = dataEnd;
            for (int leaf = 0; leaf < _index.AdditionalPages; leaf++)
            {
                token.ThrowIfCancellationRequested();
                _index.RenderLeaf(_page.AsSpan(0, _plan.PageSize), leaf, root, firstChild + leaf);
                await _output.WriteAsync(_page.AsMemory(0, _plan.PageSize), token).ConfigureAwait(false);
                PagesWritten = checked(PagesWritten + 1);
            }
        }
    }

    private void StartDataPage()
    {
        _page.AsSpan(0, _plan.PageSize).Clear();
        _next = 40;
        _payloadStart = _plan.PageSize;
        _rows = _pointers = 0;
        _mixed = false;
        // Each row costs RowLength bytes plus one bit, matching the (rows + 7) / 8 bytes that
        // FlushAsync reserves. For example, PageSize 4096 and RowLength 100 give 32448 / 801 = 40
        // rows, which use 4000 + 5 of the 4056 bytes.
        _capacity = Math.Min(65535, (int)((_plan.PageSize - 40) * 8L / ((_plan.RowLength * 8L) + 1)));
    }

    private static bool RequiresCompressedEnvelope(ReadOnlySpan<byte> row)
    {
        if (row.Length < 8) return true;
        ulong value = BinaryPrimitives.ReadUInt64LittleEndian(row);
        // The mask ignores the low three bits, so any value of 0xFFFFFFFFFFFFFFF8 or above
        // matches.
        return value is 4143380214UL or 4160223223UL or 18446744073709550590UL or 18446744073709550592UL ||
               (value & 0xfffffffffffffff8UL) == 0xfffffffffffffff8UL;
    }

    private async ValueTask FlushAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        // Offset 0 holds this page's number.
        SasWriteMetadata.W8(_page, 0, PagesWritten + 1);
        if (_compressed is null)
        {
            // Free space is the gap between the last row and _payloadStart, less the bytes for one
            // bit per row.
            SasWriteMetadata.W8(_page, 24, _payloadStart - _next - ((_rows + 7) / 8));
            SasWriteMetadata.W2(_page, 32, _mixed ? 512 : 256);
            SasWriteMetadata.W2(_page, 34, _pointers + _rows);
            SasWriteMetadata.W2(_page, 36, _pointers);
        }
        else
        {
            // This reads _index.RowCount before AddPage adds this page, giving 0 for the first
            // compressed data page.
            SasWriteMetadata.W8(_page, 16, _index!.RowCount == 0 ? 0 : checked(_index.RowCount + 1));
            _index.AddPage(_rows);
            // A zero-length pointer at _payloadStart closes the list, which is why AppendAsync
            // reserves the extra slot. For example, 3 rows with payloads from 3800 leave 3800 - 40
            // - 96 = 3664 free bytes.
            SasWriteMetadata.WritePointer(_page, 40 + (_rows * 24), _payloadStart, 0, 1, 1);
            SasWriteMetadata.W8(_page, 24, _payloadStart - 40 - ((_rows + 1) * 24));
            SasWriteMetadata.W2(_page, 32, 0);
            SasWriteMetadata.W2(_page, 34, _rows + 1);
            SasWriteMetadata.W2(_page, 36, _rows + 1);
        }
        await _output.WriteAsync(_page.AsMemory(0, _plan.PageSize), token).ConfigureAwait(false);
        PagesWritten = checked(PagesWritten + 1);
        _hasPage = false;
    }

    public void Dispose()
    {
        // Repeat calls return early, so no array is returned to the pool twice.
        if (_disposed) return;
        _disposed = true;
        ArrayPool<byte>.Shared.Return(_page);
        if (_compressed is not null) ArrayPool<byte>.Shared.Return(_compressed);
        if (_positions is not null) ArrayPool<int>.Shared.Return(_positions);
    }
}
