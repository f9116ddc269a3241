namespace Renbetra.Data.CommandContracts.Services;

/// <summary>
/// The licence the product runs under: its product name, edition and, when it has one,
/// the date it expires.
/// </summary>
public sealed record DatasetsLicense(
    string ProductName,
    DatasetsEdition Edition,
    DateTime? ExpirationDate);
