namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// Thrown for a problem with a command's export options.
/// </summary>
public sealed class ExportOptionsException(string message) : Exception(message);
