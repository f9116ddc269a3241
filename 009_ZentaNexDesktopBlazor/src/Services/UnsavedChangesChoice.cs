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
