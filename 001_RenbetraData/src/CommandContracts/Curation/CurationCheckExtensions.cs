namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// Cross-type conveniences over the curation-check contract.
/// </summary>
public static class CurationCheckExtensions
{
  /// <summary>
  /// Whether this check needs the parquet data materialised, and so is typed
  /// as <see cref="IDataCurationCheck"/> rather than
  /// <see cref="IEntityCurationCheck"/>.
  /// </summary>
  public static bool RequiresData(this ICurationCheck check) => check is IDataCurationCheck;
}
