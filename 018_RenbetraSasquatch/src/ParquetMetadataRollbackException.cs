using System.IO;

namespace Renbetra.Sasquatch;

/// <summary>
/// Metadata replacement failed and its original footer could not be restored.
/// </summary>
public sealed class ParquetMetadataRollbackException : IOException
{
	/// <summary>
	/// Exception that prevented the metadata replacement from completing.
	/// </summary>
	public Exception CommitFailure { get; }

	/// <summary>
	/// Exception that prevented restoring the original footer.
	/// </summary>
	public Exception RollbackFailure { get; }

	/// <summary>
	/// Initializes a new exception.
	/// </summary>
	internal ParquetMetadataRollbackException(
		Exception commitFailure,
		Exception rollbackFailure)
		: base(
			"Parquet metadata update failed and the original footer could not be restored.",
			new AggregateException(commitFailure, rollbackFailure))
	{
		CommitFailure = commitFailure;
		RollbackFailure = rollbackFailure;
	}
}
