namespace Renbetra.Data;

/// <summary>
/// The kind of dataset file a <see cref="IDatasetReader"/> reads.
/// </summary>
public enum DatasetSourceFormat
{
  /// <summary>A SAS file.</summary>
  Sas,
  /// <summary>A SAS XPORT file.</summary>
  Xport,
  /// <summary>An SPSS file.</summary>
  Spss,
  /// <summary>A Stata file.</summary>
  Stata,
  /// <summary>A Stata frameset file.</summary>
  StataFrameset,
  /// <summary>An R file.</summary>
  R,
  /// <summary>A Lotus 1-2-3 file.</summary>
  Lotus,
  /// <summary>An Apache Feather file.</summary>
  Feather
}
