namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The output format for a data dictionary.</summary>
public enum DataDictionaryFormat { Pdf, Html, Excel, Csv }
