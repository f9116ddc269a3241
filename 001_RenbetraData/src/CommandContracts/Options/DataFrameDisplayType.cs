namespace Renbetra.Data.CommandContracts.Options;

/// <summary>Which values a DataFrame grid displays.</summary>
public enum DataFrameDisplayType { ShowValues, ShowLabels, ShowValuesAndLabels }
