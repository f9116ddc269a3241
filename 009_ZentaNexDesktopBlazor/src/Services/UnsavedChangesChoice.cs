namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// User's resolution of the unsaved-changes-on-close prompt, produced by
/// <c>CloseWindowInteraction</c> and consumed in
/// <c>MainLayout.HandleCloseWindowInteractionAsync</c>.
/// </summary>
public enum UnsavedChangesChoice
{
    /// <summary>
    /// Cancel comes first, so default(UnsavedChangesChoice) is Cancel.
    /// </summary>
    Cancel,
    Save,
    Discard
}

/// <summary>
/// The box the unsaved-changes dialog writes the user's choice into; Cancel until one is made.
/// </summary>
public sealed class UnsavedChangesDecision
{
    public UnsavedChangesChoice Choice { get; set; }
}
