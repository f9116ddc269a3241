namespace Renbetra.Data.CommandContracts.Curation;

/// <summary>
/// How a failing check reports: <see cref="Issue"/> is a problem worth fixing,
/// <see cref="Suggestion"/> is a convention gap.
/// </summary>
public enum CurationCheckSeverity { Issue, Suggestion }
