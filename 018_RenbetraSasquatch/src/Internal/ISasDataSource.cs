namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// A random-access byte source of known length. Implementations accept concurrent
/// <see cref="ReadExactlyAsync"/> calls.
/// </summary>
internal interface ISasDataSource : IDisposable, IAsyncDisposable
{
    /// <summary>Length of the source in bytes.</summary>
    long Length { get; }

    /// <summary>Fills <paramref name="destination"/> from <paramref name="offset"/>, or throws at end of input.</summary>
    ValueTask ReadExactlyAsync(long offset, Memory<byte> destination, CancellationToken cancellationToken);
}
