namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The update feed whose releases this install offers.</summary>
public enum UpdateChannel { Stable, Snapshot }
