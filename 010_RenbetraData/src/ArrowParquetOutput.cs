/*
 * Writes Arrow record batches into a staged working file and moves it to the target name only when
 * completion succeeds. Batches pass straight to the write pipeline, which targets the staged
 * working file. CompleteAsync runs the data-document producer on the thread pool while the
 * pipeline finishes, then updates the document metadata in the working file if there is any to
 * write or replace, then commits. Disposal releases the pipeline and then the staged file.
 */
using Apache.Arrow;

namespace Renbetra.Data;

internal sealed class ArrowParquetOutput : IAsyncDisposable
{
    private readonly StagedOutputFile stagedOutput;
    private readonly ArrowBatchWritePipeline pipeline;
    private readonly bool hasEmbeddedDocumentValues;
    private bool completed;

    internal ArrowParquetOutput(string targetFileName, bool overwrite, Schema schema,
        int rowGroupSize)
    {
        hasEmbeddedDocumentValues = RenbetraParquetMetadata.HasEmbeddedValues(schema);
        stagedOutput = new StagedOutputFile(targetFileName, overwrite);
        pipeline = new ArrowBatchWritePipeline(stagedOutput.WorkingFileName, schema, rowGroupSize,
            useDictionaryEncoding: false);
    }

    internal ValueTask WriteAsync(ArrowRecordBatchLease batch, CancellationToken cancellationToken) =>
        pipeline.WriteAsync(batch, cancellationToken);

    internal async Task CompleteAsync(Func<string?> getDataDoc, CancellationToken cancellationToken,
        Action? beforeCommit = null)
    {
        if (completed)
        {
            throw new InvalidOperationException("The Parquet output is already complete.");
        }
        // The producer runs concurrently with the pipeline's final flush, so a slow document build
        // overlaps the Parquet write.
        Task<string?> dataDocTask = Task.Run(getDataDoc);
        try
        {
            await pipeline.CompleteAsync();
        }
        catch
        {
            // When the pipeline fails, the producer task is still awaited so it does not run on
            // unobserved, and its own exception is swallowed so the pipeline's exception is the
            // one rethrown.
            try
            {
                await dataDocTask;
            }
            catch
            {
            }
            throw;
        }
        string? dataDoc = await dataDocTask;
        // The metadata pass also runs with no new document when the schema already carried
        // embedded document keys.
        if (dataDoc != null || hasEmbeddedDocumentValues)
        {
            await ArrowParquet.UpdateDataDocMetadataAsync(stagedOutput.WorkingFileName, dataDoc,
                cancellationToken);
        }
        beforeCommit?.Invoke();
        // This is the last point where cancellation stops the commit, after the caller's
        // beforeCommit hook has run.
        cancellationToken.ThrowIfCancellationRequested();
        stagedOutput.Commit();
        completed = true;
    }

    public async ValueTask DisposeAsync()
    {
        await pipeline.DisposeAsync();
        stagedOutput.Dispose();
    }
}
