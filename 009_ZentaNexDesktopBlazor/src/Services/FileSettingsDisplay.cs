using Renbetra.Data.Metadata;
using System.Globalization;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// How a file setting reads in the software: a language by its name rather than its code, and a Dublin Core
/// Tap profile by its English label rather than its slug.
/// </summary>
public static class FileSettingsDisplay
{
    /// <summary>A language's display name, or its code where the culture is unknown.</summary>
    public static string LanguageName(string code)
    {
        try
        {
            // An unknown culture name falls back to the code itself; other exceptions are not
            // caught here.
            return new CultureInfo(code).DisplayName;
        }
        catch (CultureNotFoundException)
        {
            return code;
        }
    }

    /// <summary>A tap's English label, or its slug where it has none.</summary>
    public static string ProfileLabel(DcTap profile)
    {
        // Uses the English label only when present and not blank, then the slug, then the fixed
        // word "Profile" when the slug is null.
        return profile.Label.TryGetValue("en", out string? label) && !string.IsNullOrWhiteSpace(label) ? label : profile.Slug ?? "Profile";
    }

    /// <summary>
    /// The action text for the profiles, depending on whether they can be changed.
    /// </summary>
    public static string ProfilesAction(bool canChoose)
    {
        return canChoose ? "Click to change in File settings." : "Click to see them in File settings.";
    }

    /// <summary>
    /// The file's DataDocs profile, then the active Dublin Core Tap profiles, each as its label.
    /// </summary>
    public static List<string> ActiveProfileLabels(MetadataContext metadataContext)
    {
        // The DataDocs profile, when set, goes first and the active profiles keep their order
        // after it.
        IEnumerable<DcTap> profiles = metadataContext.DataDocProfile is { } datadoc
            ? metadataContext.ActiveProfiles.Prepend(datadoc)
            : metadataContext.ActiveProfiles;
        return profiles.Select(ProfileLabel).ToList();
    }
}
