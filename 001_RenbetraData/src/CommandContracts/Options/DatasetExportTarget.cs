namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The output format and version to export a dataset to.</summary>
public enum DatasetExportTarget {
  /// <summary>SAS7BDAT format.</summary>
  Sas7bdat,
  /// <summary>SAS XPORT version 5 format.</summary>
  Xport5,
  /// <summary>SAS XPORT version 8 format.</summary>
  Xport8,
  /// <summary>SPSS .sav format.</summary>
  Sav,
  /// <summary>Compressed SPSS .zsav format.</summary>
  Zsav,
  /// <summary>Stata version 118 format.</summary>
  Stata118,
  /// <summary>Stata version 119 format.</summary>
  Stata119,
  /// <summary>CSV format.</summary>
  Csv,
  /// <summary>Excel format.</summary>
  Excel,
  /// <summary>Apache Feather format.</summary>
  Feather
}
