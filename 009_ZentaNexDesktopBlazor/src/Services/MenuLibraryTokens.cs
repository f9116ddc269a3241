namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Payload tokens for <see cref="MenuCommandId.LibraryOpen"/>. Each
/// constant names one of the editor's editable collection windows that
/// the desktop's Library menu can open.
/// </summary>
public static class MenuLibraryTokens
{
    public const string Individuals    = "individuals";
    public const string Organizations  = "organizations";
    /// <summary>
    /// ValueLabelSets is camelCase while the other tokens are single lowercase words; a match on
    /// the value must use this exact casing.
    /// </summary>
    public const string ValueLabelSets = "valueLabelSets";
    public const string Vocabularies   = "vocabularies";
    public const string Profiles       = "profiles";
}
