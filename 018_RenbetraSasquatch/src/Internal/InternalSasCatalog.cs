/*
 * Pairs a parsed catalog description with the data source it came from, and disposes that source
 * only once, whichever of Dispose or DisposeAsync runs first.
 */
namespace Renbetra.Sasquatch.Internal;

internal sealed class InternalSasCatalog(ISasDataSource source,Sas7bcatDescription description):IDisposable,IAsyncDisposable
{
	private readonly ISasDataSource _source=source;
	private int _disposed;
	public Sas7bcatDescription Description{get;}=description;
	public void Dispose(){if(Interlocked.Exchange(ref _disposed,1)==0)_source.Dispose();}
	public async ValueTask DisposeAsync(){if(Interlocked.Exchange(ref _disposed,1)==0)await _source.DisposeAsync().ConfigureAwait(false);}
}
