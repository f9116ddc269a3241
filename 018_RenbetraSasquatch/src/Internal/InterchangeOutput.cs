/*
 * Writes output to a hidden, uniquely named temporary file beside the target, through a stream
 * charged against a temporary-space budget. The file replaces the target only after the writer
 * delegate and the flush succeed, and the temporary file is deleted on failure or cancellation.
 */
namespace Renbetra.Sasquatch.Internal;

internal static class InterchangeOutput
{
	internal static async ValueTask<InterchangeWriteResult> WritePathAsync(string path,bool overwrite,Func<Stream,ValueTask<InterchangeWriteResult>> write,CancellationToken token,WriterResourceOptions? resources=null,WriterTemporaryBudget? sharedBudget=null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);var budget=sharedBudget??new WriterTemporaryBudget(resources??WriterResourceOptions.Default);var fullPath=Path.GetFullPath(path);
		if(!overwrite&&File.Exists(fullPath))throw new IOException("Output exists; enable Overwrite to replace it.");
		var directory=Path.GetDirectoryName(fullPath)!;var temporary=Path.Combine(directory,$".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
		try
		{
			InterchangeWriteResult result;
			await using(var destination=new WriterBudgetedStream(new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None,65536,FileOptions.Asynchronous|FileOptions.SequentialScan),budget))
			{
				result=await write(destination).ConfigureAwait(false);await destination.FlushAsync(token).ConfigureAwait(false);
			}
			token.ThrowIfCancellationRequested();
			// After a successful move the temporary path no longer exists, so the delete in
			// finally has nothing to remove.
			File.Move(temporary,fullPath,overwrite);return result;
		}
		finally{try{File.Delete(temporary);}catch(IOException){}catch(UnauthorizedAccessException){}}
	}
}
