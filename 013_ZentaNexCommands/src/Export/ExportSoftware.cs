using System.Reflection;

namespace ZentaNex.Commands.Export;

/// <summary>The program that writes the exports, as the documents name it.</summary>
public static class ExportSoftware
{
    /// <summary>The version of this program, without build metadata; null when the assembly carries none.</summary>
    public static string? Version { get; } = ReadVersion();

    private static string? ReadVersion()
    {
        Assembly assembly = typeof(ExportSoftware).Assembly;
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();
        int plus = version?.IndexOf('+') ?? -1;
        return plus >= 0 ? version![..plus] : version;
    }
}
