using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>Describes the complete established phase of a SAS7BCAT metadata scan.</summary>
public readonly record struct Sas7bcatProgress(
    Sas7bcatProgressPhase Phase,
    int ProgressStage,
    int ProgressStageCount,
    long PagesRead,
    long TotalPages,
    long ItemsRead,
    long TotalItems,
    long BytesRead,
    long TotalBytes);

/// <summary>Opens SAS7BCAT files and exposes their one-pass metadata model without materializing values.</summary>
public sealed class Sas7bcatReader : IDisposable, IAsyncDisposable
{
    private readonly InternalSasCatalog _catalog;
    private int _disposed;

    private Sas7bcatReader(InternalSasCatalog catalog) => _catalog = catalog;

    /// <summary>Opens a catalog from a caller-supplied file path.</summary>
    public static async ValueTask<Sas7bcatReader> OpenAsync(string path, IProgress<Sas7bcatProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The parser opens the path itself, and the reader takes ownership of the catalog it
        // returns.
        return new Sas7bcatReader(await InternalSasCatalogParser.OpenAsync(path, progress, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Opens a caller-supplied seekable stream; an associated SAS7BDAT must be shared separately.</summary>
    public static async ValueTask<Sas7bcatReader> OpenAsync(Stream seekableStream, IProgress<Sas7bcatProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(seekableStream);
        return new Sas7bcatReader(await InternalSasCatalogParser.OpenAsync(seekableStream, progress, cancellationToken).ConfigureAwait(false));
    }

    /// <summary>Returns immutable format metadata, entry descriptions, and explicitly described value labels.</summary>
    public Sas7bcatDescription GetMetadata()
    {
        ThrowIfDisposed();
        return _catalog.Description;
    }

    /// <summary>Closes the catalog and its file handle idempotently.</summary>
    public void Dispose()
    {
        // The exchange lets exactly one caller dispose the catalog, even when Dispose and
        // DisposeAsync race.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _catalog.Dispose();
    }

    /// <summary>Closes the catalog without allowing asynchronous stream finalization to be missed.</summary>
    public async ValueTask DisposeAsync()
    {
        // This shares the same flag as Dispose, so mixing the two never disposes the catalog
        // twice.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) await _catalog.DisposeAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// The volatile read sees a disposal that another thread has published.
    /// </summary>
    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
}
