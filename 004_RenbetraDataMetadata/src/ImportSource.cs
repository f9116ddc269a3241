namespace Renbetra.Data.Metadata;

/// <summary>
/// Provides an enumeration of metadata sources.
/// </summary>
public enum ImportSource
{
    /// <summary>
    /// No metadata source was detected.
    /// </summary>
    None,

    /// <summary>
    /// Indicates metadata from a CSV file.
    /// </summary>
    Csv,

    /// <summary>
    /// Indicates metadata from an SPSS file.
    /// </summary>
    Spss,

    /// <summary>
    /// Indicates metadata from a Stata file.
    /// </summary>
    Stata,

    /// <summary>
    /// Indicates metadata from a SAS file.
    /// </summary>
    Sas,

    /// <summary>
    /// Indicates metadata from a Parquet file.
    /// </summary>
    Parquet
}
