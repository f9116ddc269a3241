using System.Globalization;

namespace Renbetra.Sasquatch.Internal;

internal sealed partial class SpssWritePlan
{
    /// <summary>
    /// Names a continuation segment of a very long string: up to five leading short-name
    /// characters of the variable's name (upper-cased, 'V' when none is usable) and a counter, such
    /// as COMME0, COMME1. A name already taken is skipped, so the result is unique and at most
    /// eight characters long.
    /// </summary>
    private static string NewSegmentName(string name, HashSet<string> names, ref int generated)
    {
        var prefix = new string([.. name.ToUpperInvariant().Where(static c => char.IsAsciiLetterOrDigit(c) || c is '#' or '$' or '@' or '_').Take(5)]);
        if (prefix.Length == 0 || !(char.IsAsciiLetter(prefix[0]) || prefix[0] == '@')) prefix = "V";
        string candidate;
        do
        {
            candidate = prefix + (generated++).ToString(CultureInfo.InvariantCulture);
            if (candidate.Length > 8) throw new ArgumentException($"No segment name is left for '{name}'.");
        } while (!names.Add(candidate));
        return candidate;
    }
}
