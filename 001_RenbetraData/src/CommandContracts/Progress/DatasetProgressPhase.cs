using System;

namespace Renbetra.Data.CommandContracts.Progress;

/// <summary>
/// The broad work phase a dataset operation is currently in. This lets handlers report
/// unknown, indeterminate progress where SAS or XPORT readers cannot expose row counts,
/// while still allowing Parquet writes to report row-level progress.
/// </summary>
public enum DatasetProgressPhase {
  /// <summary>
  /// Inspecting the source or destination without knowing an exact row count yet.
  /// </summary>
  Inspecting,

  /// <summary>
  /// Reading or copying dataset data.
  /// </summary>
  Reading,

  /// <summary>
  /// Writing Parquet row groups or another destination format.
  /// </summary>
  Writing,

  /// <summary>
  /// Performing comparison, validation, metadata generation, or another bounded wrap-up task.
  /// </summary>
  Finalizing,

  /// <summary>
  /// The operation completed.
  /// </summary>
  Completed
}
