/*
 * Declares a disposable import session that carries its import options. InspectAsync returns an
 * inspection of the import, and the two WriteParquetAsync overloads write an import frame to
 * Parquet, one also taking frame metadata. Each method accepts optional progress reporting and
 * cancellation.
 */
using Renbetra.Data.CommandContracts.Progress;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data;

public interface IDatasetImportSession : IDisposable
{
    ImportOptions Options { get; }

    Task<DatasetImportInspection> InspectAsync( IProgress<DatasetProgress> progress = null, CancellationToken cancellationToken = default );

    Task<DatasetEntity> WriteParquetAsync( DatasetImportFrame frame, ParquetOutputOptions output, IProgress<DatasetProgress> progress = null, CancellationToken cancellationToken = default );

    Task<DatasetEntity> WriteParquetAsync( DatasetImportFrame frame, DataFrameEntity metadata, ParquetOutputOptions output, IProgress<DatasetProgress> progress = null, CancellationToken cancellationToken = default );
}
