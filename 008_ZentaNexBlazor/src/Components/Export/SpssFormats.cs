namespace ZentaNex.Blazor.Components.Export;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

/// <summary>
/// Resolves the IBM SPSS output formats: the raw <c>type / width / decimals</c>, to and from the
/// usual <c>A10</c> spelling.
/// </summary>
/// <remarks>
/// The mapping is not one to one. Type codes missing from the table have no name, so
/// <see cref="NameOf"/> returns <c>null</c> for them and <see cref="Format"/> writes them raw.
/// </remarks>
public static class SpssFormats
{
    /// <summary>
    /// Type codes must be unique and names unique regardless of case, or ToDictionary throws during
    /// static initialisation.
    /// </summary>
    private static readonly (int Type, string Name)[] Table =
    {
        (1, "A"),
        (3, "COMMA"),
        (4, "DOLLAR"),
        (5, "F"),
        (15, "Z"),
        (16, "N"),
        (17, "E"),
        (20, "DATE"),
        (21, "TIME"),
        (22, "DATETIME"),
        (23, "ADATE"),
        (24, "JDATE"),
        (25, "DTIME"),
        (26, "WKDAY"),
        (27, "MONTH"),
        (28, "MOYR"),
        (29, "QYR"),
        (30, "WKYR"),
        (31, "PCT"),
        (32, "DOT"),
        (38, "EDATE"),
        (39, "SDATE"),
        (40, "MTIME"),
        (41, "YMDHMS"),
    };

    private static readonly Dictionary<int, string> NamesByCode = Table.ToDictionary(entry => entry.Type, entry => entry.Name);

    private static readonly Dictionary<string, int> CodesByName = Table.ToDictionary(entry => entry.Name, entry => entry.Type, StringComparer.OrdinalIgnoreCase);

    /// <summary>The format names, in the order of their type codes.</summary>
    public static IReadOnlyList<string> Names { get; } = Table.Select(entry => entry.Name).ToList();

    /// <summary>The spelling of an SPSS type code, or <c>null</c> when there is none.</summary>
    public static string? NameOf(int type) => NamesByCode.GetValueOrDefault(type);

    /// <summary>Joins the three numbers into the single spelling a report shows.</summary>
    public static string? Format(int? type, int? width, int? decimals)
    {
        if (type is null && width is null && decimals is null)
        {
            return null;
        }

        // Once any part is known, a missing part counts as zero, so Format(5, null, null) gives
        // "F0".
        var code = type ?? 0;
        var columns = width ?? 0;
        var places = decimals ?? 0;

        // Decimals are written only when positive, so (5, 10, 2) gives "F10.2" and (1, 10, 0)
        // gives "A10"; an unknown code such as 99 is written raw as "99:10.0".
        return NamesByCode.TryGetValue(code, out var name)
            ? places is > 0 ? $"{name}{columns}.{places}" : $"{name}{columns}"
            : string.Create(CultureInfo.InvariantCulture, $"{code}:{columns}.{places}");
    }

    /// <summary>Reads an output format back into its three numbers, or declines to.</summary>
    /// <remarks>
    /// Accepts <c>A10</c>, <c>F10.2</c> and the raw <c>1:10.2</c>. A width of at least one is
    /// required in every form.
    /// </remarks>
    public static bool TryParse(string text, out int type, out int width, out int decimals)
    {
        type = 0;
        width = 0;
        decimals = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        var value = text.Trim();
        var colon = value.IndexOf(':');

        string head;
        string dims;

        // A colon at position 0 does not start the raw form, so ":10" falls to the name branch and
        // fails there on an empty name.
        if (colon > 0)
        {
            head = value[..colon];
            dims = value[(colon + 1)..];

            // NumberStyles.None rejects a sign and any spaces, so the raw type must be plain
            // digits; it is not checked against the table.
            if (!int.TryParse(head, NumberStyles.None, CultureInfo.InvariantCulture, out type))
            {
                return false;
            }
        }
        else
        {
            var name = 0;
            // The name is the leading run of ASCII letters; matching ignores case, so "f10.2"
            // reads as F.
            while (name < value.Length && char.IsAsciiLetter(value[name]))
            {
                name++;
            }

            head = value[..name];
            dims = value[name..];

            if (head.Length == 0 || !CodesByName.TryGetValue(head, out type))
            {
                return false;
            }
        }

        var parts = dims.Split('.');
        // An empty width, such as "F" or "F.2", fails to parse; "F10." is rejected below by its
        // empty decimals.
        if (parts.Length > 2
            || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out width)
            || width < 1)
        {
            return false;
        }

        if (parts.Length == 2)
        {
            if (parts[1].Length == 0 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out decimals))
            {
                return false;
            }
        }

        return true;
    }
}
