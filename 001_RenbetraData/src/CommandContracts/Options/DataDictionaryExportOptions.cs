namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// What the data dictionary export needs beyond its destination.
/// </summary>
public sealed class DataDictionaryExportOptions
{
    /// <summary>
    /// The input language; English unless set otherwise.
    /// </summary>
    public string? Language { get; set; } = "en";
}
