
namespace Renbetra.Data.CommandContracts.Options;

/// <summary>
/// The naming rules SAS imposes on a data set and its variables: a
/// letter or underscore first, then letters, digits, or underscores, up
/// to a length the target sets.
/// </summary>
public static class SasNames
{
    /// <summary>The name used when a name sanitizes to nothing.</summary>
    public const string Fallback = "DATA";

    /// <summary>Returns the longest SAS name the target holds.</summary>
    public static int MaxLength(DatasetExportTarget target) => target == DatasetExportTarget.Xport5 ? 8 : 32;

    /// <summary>
    /// Returns whether the target writes names that must follow the SAS
    /// rules.
    /// </summary>
    public static bool AppliesTo(DatasetExportTarget target) => target is DatasetExportTarget.Sas7bdat or DatasetExportTarget.Xport5 or DatasetExportTarget.Xport8;

    /// <summary>Returns whether a name is valid SAS within its limit.</summary>
    public static bool IsValid(string? name, int maxLength)
    {
        // A null or empty name is never valid, and the length limit applies before any character
        // is checked.
        if (string.IsNullOrEmpty(name) || name.Length > maxLength)
        {
            return false;
        }

        if (!IsLeading(name[0]))
        {
            return false;
        }

        // Only ASCII letters, digits and underscores pass, so an accented letter makes the name
        // invalid.
        for (int index = 1; index < name.Length; index++)
        {
            if (!IsFollowing(name[index]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Returns the name made valid: invalid characters are replaced by
    /// underscores, a name that does not start with a letter or
    /// underscore is prefixed with one, and the result is limited to
    /// the length.
    /// </summary>
    public static string Sanitize(string? stem, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(stem))
        {
            return Fallback;
        }

        System.Text.StringBuilder builder = new(stem.Length + 1);
        // The builder capacity allows for the untrimmed text plus one leading underscore that may
        // be added below.
        string source = stem.Trim();
        for (int index = 0; index < source.Length; index++)
        {
            char character = source[index];
            // Each character that is not allowed becomes an underscore, so "a-b c" becomes
            // "a_b_c".
            builder.Append(IsFollowing(character) ? character : '_');
        }

        // After the trim this cannot be empty, since whitespace-only input has already returned
        // the fallback.
        if (builder.Length == 0)
        {
            return Fallback;
        }

        // A name that begins with a digit is given a leading underscore, so "1st" becomes "_1st".
        if (!IsLeading(builder[0]))
        {
            builder.Insert(0, '_');
        }

        // The cut comes after the underscore is added, so "123456789" with a limit of 8 becomes
        // "_1234567".
        if (builder.Length > maxLength)
        {
            builder.Length = maxLength;
        }

        return builder.ToString();
    }

    /// <summary>Returns whether the character may open a name.</summary>
    private static bool IsLeading(char character) => character is '_' or (>= 'A' and <= 'Z') or (>= 'a' and <= 'z');

    /// <summary>Returns whether the character may continue a name.</summary>
    private static bool IsFollowing(char character) => IsLeading(character) || character is >= '0' and <= '9';
}
