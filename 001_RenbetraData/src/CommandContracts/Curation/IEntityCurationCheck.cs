using System;
using System.Threading;
using System.Threading.Tasks;

namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// A curation check that never looks at parquet data - it assesses dataset,
/// record, or variable metadata alone, which is everything apart from the
/// data-reading checks (<see cref="IDataCurationCheck"/>). Sync-shaped work
/// (a dictionary lookup per label) still returns a completed task; awaiting
/// is the contract, not a promise that any particular check does I/O.
/// </summary>
public interface IEntityCurationCheck : ICurationCheck {

  /// <summary>
  /// Examines one frame's metadata graph and returns its findings.
  /// </summary>
  /// <param name="request">The frame's dataset, record, and variables.</param>
  /// <param name="reportProgress">
  /// Advance within this check: an examined count against a total the check
  /// knows up front. Most entity checks have examined the whole graph by the
  /// time they answer, so the caller's between-check tick stands in for them; a
  /// check that does walk a large set per item passes it what it is examining.
  /// </param>
  /// <param name="cancellationToken">Cancel the run this check is part of.</param>
  Task<CurationCheckOutcome> PerformCheckAsync(
    EntityCheckRequest request, Action<int, int> reportProgress, CancellationToken cancellationToken);
}
