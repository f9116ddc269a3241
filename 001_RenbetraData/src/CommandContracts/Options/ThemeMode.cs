namespace Renbetra.Data.CommandContracts.Options;

/// <summary>The app's color scheme, or following the operating system.</summary>
public enum ThemeMode { System, Light, Dark }
