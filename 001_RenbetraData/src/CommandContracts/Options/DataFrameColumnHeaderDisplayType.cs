namespace Renbetra.Data.CommandContracts.Options;

/// <summary>Which of a grid column's headers to show.</summary>
public enum DataFrameColumnHeaderDisplayType { ShowNames, ShowLabels, ShowNamesAndLabels }
