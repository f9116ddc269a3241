namespace Renbetra.Data.CommandContracts.Statistics;

/// <summary>
/// Temporary in-memory crosstab cell; not the same as the output_delimited `crosstab` record.
/// </summary>
public record CrosstabCell(
    List<object> DimensionValues,
    List<object> MeasureValues
);
