using System.Reflection;

namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// What a build says about the release it comes from: the version it
/// was built as, and the release that version points at when the user
/// has not chosen one.
/// </summary>
public static class UpdateChannels
{
    /// <summary>Gets the version the assembly was built as, without its source revision.</summary>
    public static string? BuildVersion(Assembly assembly)
    {
        string? informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        // Everything from the first plus sign is dropped, so "2.1.0-beta+abc" becomes
        // "2.1.0-beta". A missing or blank attribute gives null.
        return string.IsNullOrWhiteSpace(informational) ? null : informational.Split('+')[0];
    }

    /// <summary>
    /// Returns the release a version points at: a pre-release version
    /// follows snapshots, and any other version, or none, follows the
    /// stable release.
    /// </summary>
    public static UpdateChannel DefaultForVersion(string? version) =>
        version is { } given && given.Contains('-') ? UpdateChannel.Snapshot : UpdateChannel.Stable;
}
