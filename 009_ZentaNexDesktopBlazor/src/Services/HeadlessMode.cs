namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Whether the software is starting in headless mode, which is switched on by an environment variable.
/// Read once at startup.
/// </summary>
public static class HeadlessMode
{
    /// <summary>
    /// The environment variable that switches it on, when set to <c>1</c>.
    /// </summary>
    public const string Variable = "ZENTANEX_HEADLESS";

    /// <summary>Whether the software is starting in headless mode.</summary>
    public static bool IsEnabled { get; } = Environment.GetEnvironmentVariable(Variable) == "1";
}
