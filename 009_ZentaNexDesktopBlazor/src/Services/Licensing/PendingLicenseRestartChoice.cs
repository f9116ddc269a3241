namespace ZentaNex.DesktopBlazor.Services.Licensing;

/// <summary>
/// User's resolution of the restart-required prompt shown when a save
/// depends on a pending license change.
/// </summary>
public enum PendingLicenseRestartChoice
{
    /// <summary>Close the prompt without retrying or restarting.</summary>
    Cancel,

    /// <summary>Close the prompt and try the save again.</summary>
    RetrySave,

    /// <summary>Close the prompt and restart regardless.</summary>
    RestartAnyway
}
