using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// A curation check that reads the materialised parquet values of every
/// frame it examines - outlier scans, missing-value counts: checks that
/// assess the data itself rather than the labelled schema around it. A
/// check declaring <see cref="ICurationCheck.Scope"/> =
/// <see cref="CurationCheckScope.Record"/> is handed each record's values
/// through <see cref="DataCheckRequest.Context"/>'s
/// <see cref="Renbetra.Data.Metadata.EntityHelpers.DataFrameContext.Records"/>;
/// one declaring <see cref="CurationCheckScope.DataFrame"/> is handed each
/// frame's values once, lengths taken from the frame's own parquet row count.
/// </summary>
public interface IDataCurationCheck : ICurationCheck {

  /// <summary>
  /// Examines one frame's data and returns its findings. The request hands
  /// over the frame context and the frame's decoded parquet file.
  /// </summary>
  /// <param name="request">The frame and the parquet file to examine.</param>
  /// <param name="reportProgress">
  /// Advance within this check: an examined count against a total the check
  /// knows up front (a frame's record count, a value-label set's label count).
  /// A check that cannot name a total reports what it has and passes zero. The
  /// caller turns what this is handed into the run's one progress-line language,
  /// so a per-frame data scan reads as what it is rather than as a percentage.
  /// </param>
  /// <param name="cancellationToken">Cancel the run this check is part of.</param>
  Task<CurationCheckOutcome> PerformCheckAsync(
    DataCheckRequest request, Action<int, int> reportProgress, CancellationToken cancellationToken);
}
