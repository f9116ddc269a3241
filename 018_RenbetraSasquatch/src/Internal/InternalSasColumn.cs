/*
 * In-memory model of a parsed SAS7BDAT dataset. Each column records its format metadata, storage
 * kind and the byte offset and length of its value. The dataset object owns the byte source, the
 * header, the parsed pages and columns, and the row counts. Pages are read on demand into a
 * caller's buffer through ReadPageAsync. Rows are reached through one SasRowCursor at a time,
 * guarded by an interlocked flag that the cursor clears through a callback when it is disposed,
 * and disposal closes the source at most once.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed class InternalSasColumn
{
    public required int SourceIndex { get; init; }

    public required string Name { get; init; }
    public string? Label { get; init; }
    public string? FormatName { get; init; }
    public int FormatWidth { get; init; }
    public int FormatDigits { get; init; }
    public string? InformatName { get; init; }
    public int? InformatWidth { get; init; }
    public int? InformatDigits { get; init; }
    public required SasColumnStorageKind StorageKind { get; init; }

    public required int Offset { get; init; }
    public required int Length { get; init; }

    /// <summary>
    /// Unlike the init-only members, this can be set after construction by code inside the
    /// assembly.
    /// </summary>
    public DataFrameColumnDescription? Description { get; internal set; }
}

internal sealed class InternalSasDataset : IDisposable, IAsyncDisposable
{
    private readonly ISasDataSource _source;
    /// <summary>
    /// 0 while no cursor is open and 1 while one is; it is set by the CompareExchange in
    /// OpenRowCursorAsync and cleared by CursorDisposed or by the failure path there.
    /// </summary>
    private int _activeCursor;
    /// <summary>
    /// Goes from 0 to 1 on the first Dispose or DisposeAsync, and page reads and cursor opens check
    /// it first.
    /// </summary>
    private int _disposed;

    internal InternalSasDataset(ISasDataSource source, InternalSasHeader header,
        InternalSasPage[] pages, InternalSasColumn[] columns, int rowLength,
        long physicalRowCount, long deletedRowCount, long recoverableDeletedRowCount,
        int mixedPageRowCount, SasCompressionKind compression,
        IReadOnlyList<Sas7bdatDiagnostic> diagnostics)
    {
        _source = source;
        Header = header;
        Pages = pages;
        Columns = columns;
        RowLength = rowLength;
        PhysicalRowCount = physicalRowCount;
        DeletedRowCount = deletedRowCount;
        RecoverableDeletedRowCount = recoverableDeletedRowCount;
        MixedPageRowCount = mixedPageRowCount;
        Compression = compression;
        Diagnostics = diagnostics;
    }

    public DataFrameDescription? Description { get; internal set; }
    public InternalSasHeader Header { get; }
    public InternalSasPage[] Pages { get; }
    public InternalSasColumn[] Columns { get; }
    public System.Text.Encoding TextEncoding => Header.TextEncoding;
    public int RowLength { get; }
    public long PhysicalRowCount { get; }
    public long DeletedRowCount { get; }
    public long RecoverableDeletedRowCount { get; }
    /// <summary>
    /// For example, 100 physical rows with 10 deleted and 4 recoverable give 90 logical and 94
    /// readable rows.
    /// </summary>
    public long LogicalRowCount => PhysicalRowCount - DeletedRowCount;
    public long ReadableRowCount => LogicalRowCount + RecoverableDeletedRowCount;
    public int MixedPageRowCount { get; }
    public SasCompressionKind Compression { get; }
    public IReadOnlyList<Sas7bdatDiagnostic> Diagnostics { get; }

    internal ValueTask ReadPageAsync(int pageIndex, Memory<byte> destination, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The unsigned cast rejects negative indexes in the same comparison, because -1 becomes
        // 4294967295.
        if ((uint)pageIndex >= (uint)Pages.Length) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        if (destination.Length < Header.PageSize) throw new ArgumentException("The page destination is smaller than the SAS page size.", nameof(destination));
        // Only the first PageSize bytes of the destination are filled, so a larger buffer is
        // allowed.
        return _source.ReadExactlyAsync(Header.PageOffset(pageIndex), destination[..Header.PageSize], cancellationToken);
    }

    public ValueTask<SasRowCursor> OpenRowCursorAsync(bool includeDeletedRows, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        // The swap claims the single slot atomically, so a second open fails until the first
        // cursor's disposal runs CursorDisposed.
        if (Interlocked.CompareExchange(ref _activeCursor, 1, 0) != 0)
            throw new InvalidOperationException("Only one SAS7BDAT row cursor may be active at a time.");
        try
        {
            return ValueTask.FromResult(new SasRowCursor(this, includeDeletedRows, CursorDisposed));
        }
        catch
        {
            // Releases the slot if the cursor constructor throws; otherwise no later cursor could
            // be opened.
            Volatile.Write(ref _activeCursor, 0);
            throw;
        }
    }

    private void CursorDisposed() => Volatile.Write(ref _activeCursor, 0);

    public void Dispose()
    {
        // Whichever of Dispose or DisposeAsync runs first disposes the source, and any later call
        // returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _source.Dispose();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        await _source.DisposeAsync().ConfigureAwait(false);
    }
}
