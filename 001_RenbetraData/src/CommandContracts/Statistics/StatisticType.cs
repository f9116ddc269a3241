namespace Renbetra.Data.CommandContracts.Statistics;

/// <summary>
/// A single statistical summary of a variable. The checklist in the Variable
/// Summary section is driven by this set: one DTO per variable carries one
/// nullable field per kind, and a null field is a kind that did not apply
/// (Mean on a Categorical variable, say), rendering as an empty cell rather
/// than a failure.
/// </summary>
public enum StatisticType
{
  /// <summary>The count of values that are present.</summary>
  ValidCount,

  /// <summary>The count of values that are missing.</summary>
  InvalidCount,

  /// <summary>The smallest value.</summary>
  Minimum,

  /// <summary>The largest value.</summary>
  Maximum,

  /// <summary>The arithmetic mean.</summary>
  Mean,

  /// <summary>The median, the middle value when the values are sorted.</summary>
  Median,

  /// <summary>The mode, the most common value.</summary>
  Mode,

  /// <summary>The standard deviation, a measure of the values' spread around the mean.</summary>
  StandardDeviation,

  /// <summary>The variance, the squared standard deviation.</summary>
  Variance,

  /// <summary>The kurtosis, a measure of how strongly the tails of the values differ from a normal distribution.</summary>
  Kurtosis,

  /// <summary>The skewness, a measure of how asymmetric the values are around the mean.</summary>
  Skewness
}
