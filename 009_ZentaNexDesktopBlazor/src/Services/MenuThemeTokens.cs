namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Payload tokens for <see cref="MenuCommandId.ThemeSet"/>. The host
/// uses the token to decide which Fluent theme (or the OS-following
/// default) to apply.
/// </summary>
public static class MenuThemeTokens
{
    /// <summary>Follow the operating system's light / dark preference.</summary>
    public const string System = "system";

    /// <summary>Force dark surfaces regardless of OS preference.</summary>
    public const string Dark = "dark";

    /// <summary>Force light surfaces regardless of OS preference.</summary>
    public const string Light = "light";
}
