using System.Globalization;
using System.Text.RegularExpressions;

namespace Renbetra.Data.Csv;

/// <summary>The canonical order suggested for the observed labels of an untyped text column.</summary>
/// <param name="Ordered">The full list, carved-out non-substantive values last.</param>
/// <param name="IsOrdinal">Whether the order is a judgment (a range or a closed scale).</param>
/// <param name="ScaleName">The scale that matched, or <see langword="null"/>.</param>
public sealed record CsvCategoryOrder(IReadOnlyList<string> Ordered, bool IsOrdinal, string? ScaleName);

/// <summary>
/// Orders the distinct values of an untyped text column (CSV), and of any other untyped
/// source's that wants the same treatment.
/// </summary>
/// <remarks>
/// When at least two substantive values are present, two judgments are tried in order:
/// <list type="bullet">
///   <item>Every value is a recognized range spelling ("under 18", "18–34", "$1k to $5k",
///     "65+"): the brackets ascend by their lower bound, then open-below before closed
///     before open-above, then in natural order.</item>
///   <item>Every value is a word of one closed categorical scale, in any casing: the
///     scale's canonical order. The first scale that holds every value wins.</item>
/// </list>
/// Otherwise the column is written in natural order: case-insensitively, a run of digits
/// compared numerically — which puts "9" before "10" — and an ordinal comparison deciding
/// ties, so capitals lead where <c>AA</c> meets <c>aa</c>.
///
/// Carving out means filing <c>DK</c>, <c>Refused</c>, <c>Skipped</c>, <c>Not Asked</c>,
/// <c>Missing</c>, <c>Other</c>, and kin at the end, in natural order among themselves.
/// </remarks>
public static class CsvCategoryOrdering
{
    // Missing-data words that travel with the values, untyped.
    private static readonly Regex NonSubstantive = new(
        @"^(dk|d/k|don't know|do not know|dont know|not sure|unsure|refused|refuse|declined|prefer not to (answer|say|respond)|no answer|no opinion|not applicable|not stated|not reported|no response|non-?response|skipped|skip|missing|unknown|other|other \(please specify\)|none of the above|not asked|.*\bdon't know\b.*|.*\bdon't remember\b.*|.*\bcan't remember\b.*|.*\bnot sure\b.*)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // A number and its magnitude word, read the way people write brackets: "$1k", "5m".
    private const string Number = @"(?:\$|€|£)?(\d[\d,]*(?:\.\d+)?)\s*(k|m)?";

    private static readonly Regex Between = new(
        @"^" + Number + @"\s*(?:-|–|—|to|through|thru)\s*" + Number + @"\s*(?:years?|yrs?|years old|and under|or less)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Plus = new(
        @"^(?:" + Number + @"\s*(?:\+|or more|and over|and above|or older|and older|or above|or over|and up|and more|plus)"
        + @"|(?:over|above|more than|older than|greater than|at least|>=?)\s*" + Number + @")\s*(?:years?|yrs?|years old)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Under = new(
        @"^(?:under|below|less than|fewer than|up to|younger than|at most|<=?)\s*" + Number + @"\s*(?:years?|yrs?|years old)?$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly Regex Whitespace = new(@"\s+", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    // Closed scales: the words, in canonical order (lowercased; whatever the column wrote rides through).
    private static readonly (string Name, string[] Words)[] Scales =
    [
        ("agreement", ["strongly disagree", "disagree", "somewhat disagree", "slightly disagree",
                "neither agree nor disagree", "neutral", "undecided",
                "slightly agree", "somewhat agree", "agree", "strongly agree"]),
        ("favorability", ["very unfavorable", "unfavorable", "somewhat unfavorable", "slightly unfavorable",
                "neither favorable nor unfavorable", "neutral",
                "slightly favorable", "somewhat favorable", "favorable", "very favorable"]),
        ("satisfaction", ["very dissatisfied", "dissatisfied", "somewhat dissatisfied",
                "neither satisfied nor dissatisfied", "neutral",
                "somewhat satisfied", "satisfied", "very satisfied"]),
        ("likelihood", ["very unlikely", "unlikely", "somewhat unlikely",
                "neither likely nor unlikely", "neutral",
                "somewhat likely", "likely", "very likely"]),
        ("importance", ["not at all important", "not important", "slightly important", "somewhat important",
                "moderately important", "important", "very important", "extremely important"]),
        ("frequency", ["never", "rarely", "seldom", "occasionally", "sometimes", "often", "frequently", "usually", "very often", "always"]),
        ("period", ["never", "yearly", "annually", "quarterly", "monthly", "weekly", "daily", "hourly"]),
        ("quality", ["very poor", "poor", "fair", "average", "good", "very good", "excellent"]),
        ("intensity", ["none", "very low", "low", "medium", "moderate", "high", "very high"]),
        ("severity", ["none", "mild", "moderate", "severe", "very severe"]),
        ("size", ["xxs", "xs", "extra small", "s", "small", "m", "medium", "l", "large", "xl", "extra large", "xxl", "xxxl"]),
        ("level", ["beginner", "basic", "intermediate", "advanced", "expert"]),
        ("education", ["no schooling", "less than high school", "some high school", "high school", "high school diploma",
                "high school graduate", "ged", "some college", "associate", "associate degree", "associate's degree",
                "associates", "bachelor", "bachelor's", "bachelor's degree", "bachelors", "master", "master's",
                "master's degree", "masters", "professional degree", "doctorate", "doctoral degree", "phd"]),
    ];

    /// <summary>Orders a column's distinct observed labels.</summary>
    public static CsvCategoryOrder Order(IEnumerable<string> values)
    {
        // Values are not deduplicated here; a repeated label is kept and appears as many times as
        // it was passed.
        ArgumentNullException.ThrowIfNull(values);

        var substantive = new List<string>();
        var carvedOut = new List<string>();
        foreach (var value in values)
        {
            (NonSubstantive.IsMatch(NormalizeKey(value)) ? carvedOut : substantive).Add(value);
        }
        // The carved-out values keep natural order among themselves.
        carvedOut.Sort(CsvNaturalStringComparer.Instance);

        // A single substantive value has nothing to order against, so it skips both judgments and
        // falls through to natural order.
        if (substantive.Count >= 2)
        {
            // Ranges are tried before scales, and each judgment must hold for every substantive
            // value; one stray label sends the whole column to natural order.
            if (TryOrderRanges(substantive, out var ranges))
            {
                ranges.AddRange(carvedOut);
                return new CsvCategoryOrder(ranges, IsOrdinal: true, ScaleName: "range");
            }
            if (TryOrderScale(substantive, out var scaled, out var scaleName))
            {
                scaled.AddRange(carvedOut);
                return new CsvCategoryOrder(scaled, IsOrdinal: true, ScaleName: scaleName);
            }
        }

        // A→Z case-insensitively; the carve-out keeps the last word.
        substantive.Sort(CsvNaturalStringComparer.Instance);
        // Carved-out values always follow the substantive ones, whichever branch ordered them.
        substantive.AddRange(carvedOut);
        return new CsvCategoryOrder(substantive, IsOrdinal: false, ScaleName: null);
    }

    /// <summary>Normalization for comparing tokens to scale words: trimmed, lowercased, apostrophes straight.</summary>
    public static string NormalizeKey(string value)
    {
        // Curly apostrophes are straightened first so "don’t know" meets the straight-quoted words
        // in the pattern and the scales.
        var key = value.Trim().Replace('’', '\'').Replace('‘', '\'');
        key = Whitespace.Replace(key, " ").ToLowerInvariant();
        // Trailing punctuation is dropped, so "Agree." and "agree:" both key as "agree".
        return key.TrimEnd('.', ':', ';');
    }

    private static bool TryOrderRanges(List<string> values, out List<string> ordered)
    {
        ordered = new List<string>();
        var keyed = new List<(double Lower, int Kind, string Value)>();
        foreach (var value in values)
        {
            // Fail-fast: one label that is not a recognized bracket means the column is not a
            // range column.
            if (!TryGetRangeKey(NormalizeKey(value), out var lower, out var kind))
            {
                return false;
            }
            keyed.Add((lower, kind, value));
        }
        // Example: "under 18" (18, 0), "18–34" (18, 1), "35-64" (35, 1) and "65+" (65, 2) sort in
        // that order. At the same bound, the open-below bracket comes before the closed one.
        keyed.Sort((left, right) =>
        {
            var by = left.Lower.CompareTo(right.Lower);
            if (by != 0)
            {
                return by;
            }
            by = left.Kind.CompareTo(right.Kind);
            // Equal bound and kind, such as "18-24" and "18 to 24", fall back to natural order so
            // the result does not depend on input order.
            return by != 0 ? by : CsvNaturalStringComparer.Instance.Compare(left.Value, right.Value);
        });
        foreach (var (_, _, value) in keyed)
        {
            ordered.Add(value);
        }
        return true;
    }

    /// <summary>A bracket's ordering key: the lower bound, and whether the bracket is open below (0), closed (1), open above (2).</summary>
    private static bool TryGetRangeKey(string key, out double bound, out int rank)
    {
        bound = 0;
        rank = 1;
        // Under is tried before Between and Plus. All three patterns are anchored, and each needs
        // its own wording, so a key matches at most one of them.
        var under = Under.Match(key);
        if (under.Success)
        {
            rank = 0;
            return TryReadNumber(under.Groups[1].Value, under.Groups[2].Value, out bound);
        }
        var between = Between.Match(key);
        if (between.Success)
        {
            rank = 1;
            // Only the first number and its magnitude form the key. For "$1k to $5k" that gives
            // 1000, and the upper bound plays no part.
            return TryReadNumber(between.Groups[1].Value, between.Groups[2].Value, out bound);
        }
        var plus = Plus.Match(key);
        if (plus.Success)
        {
            rank = 2;
            // Plus has two alternatives. A trailing word ("65+") fills groups 1–2, and a leading
            // word ("over 65") fills groups 3–4.
            var number = plus.Groups[1].Success ? plus.Groups[1] : plus.Groups[3];
            var multiplier = plus.Groups[1].Success ? plus.Groups[2] : plus.Groups[4];
            return TryReadNumber(number.Value, multiplier.Value, out bound);
        }
        return false;
    }

    private static bool TryReadNumber(string digits, string multiplier, out double value)
    {
        // Thousands commas are removed before parsing, so "1,000" reads as 1000. Invariant culture
        // keeps "." as the decimal point whatever the machine's locale.
        if (!double.TryParse(digits.Replace(",", string.Empty), NumberStyles.Float,
            CultureInfo.InvariantCulture, out value))
        {
            return false;
        }
        // The magnitude is lowercase because keys were lowercased. Example: "5m" gives 5 ×
        // 1,000,000.
        var multiplied = multiplier switch
        {
            "k" => 1_000,
            "m" => 1_000_000,
            _ => 1,
        };
        value *= multiplied;
        return true;
    }

    private static bool TryOrderScale(List<string> values, out List<string> ordered, out string scaleName)
    {
        ordered = new List<string>();
        scaleName = string.Empty;
        // Scales are tried in declaration order, and the first that holds every value wins.
        // "never"/"always" therefore lands in frequency, not period, and "neutral" in agreement.
        foreach (var (name, words) in Scales)
        {
            var ranked = new List<(int Rank, string Value)>();
            var matched = true;
            foreach (var value in values)
            {
                // Matching is whole-word after normalization, so "Strongly Agree" matches but
                // "agree strongly" does not.
                var rank = Array.IndexOf(words, NormalizeKey(value));
                if (rank < 0)
                {
                    matched = false;
                    break;
                }
                ranked.Add((rank, value));
            }
            if (matched)
            {
                // Only the scale rank is compared; the original label is what gets emitted.
                ranked.Sort((left, right) => left.Rank.CompareTo(right.Rank));
                foreach (var (_, value) in ranked)
                {
                    ordered.Add(value);
                }
                scaleName = name;
                return true;
            }
        }
        return false;
    }
}

/// <summary>Natural string order: digit runs compare by numeric value, text runs case-insensitively, an ordinal comparison breaking ties.</summary>
public sealed class CsvNaturalStringComparer : IComparer<string>
{
    public static CsvNaturalStringComparer Instance { get; } = new();

    public int Compare(string? x, string? y)
    {
        // Also covers both being null, which compare as equal.
        if (ReferenceEquals(x, y))
        {
            return 0;
        }
        // A null sorts before any string.
        if (x is null)
        {
            return -1;
        }
        if (y is null)
        {
            return 1;
        }

        var xi = 0;
        var yi = 0;
        while (xi < x.Length && yi < y.Length)
        {
            var xDigit = char.IsAsciiDigit(x[xi]);
            var yDigit = char.IsAsciiDigit(y[yi]);
            if (xDigit && yDigit)
            {
                var xStart = xi;
                var yStart = yi;
                while (xi < x.Length && char.IsAsciiDigit(x[xi]))
                {
                    xi++;
                }
                while (yi < y.Length && char.IsAsciiDigit(y[yi]))
                {
                    yi++;
                }
                // Leading zeros are dropped, so digit count decides first. "9" comes before "10"
                // because 1 < 2 digits. Equal-length runs then compare digit by digit.
                var xNumber = x.AsSpan(xStart, xi - xStart).TrimStart('0');
                var yNumber = y.AsSpan(yStart, yi - yStart).TrimStart('0');
                var byLength = xNumber.Length.CompareTo(yNumber.Length);
                if (byLength != 0)
                {
                    return byLength;
                }
                var byValue = xNumber.SequenceCompareTo(yNumber);
                if (byValue != 0)
                {
                    return byValue;
                }
                // Equal numeric values such as "007" and "7" keep scanning. Any remaining tie is
                // settled by the ordinal comparison at the end.
                continue;
            }

            var xStartText = xi;
            var yStartText = yi;
            while (xi < x.Length && !char.IsAsciiDigit(x[xi]))
            {
                xi++;
            }
            while (yi < y.Length && !char.IsAsciiDigit(y[yi]))
            {
                yi++;
            }
            // Text runs compare case-insensitively over their common length. If that prefix is
            // equal, the shorter run sorts first ("ab1" before "abc1").
            var byText = string.Compare(x, xStartText, y, yStartText, Math.Min(xi - xStartText, yi - yStartText), StringComparison.OrdinalIgnoreCase);
            if (byText != 0)
            {
                return byText;
            }
            var byRunLength = (xi - xStartText).CompareTo(yi - yStartText);
            if (byRunLength != 0)
            {
                return byRunLength;
            }
        }

        // When one string runs out, the one with less left over comes first. Only a full tie falls
        // to the ordinal comparison, which puts "AA" before "aa".
        var byRemainder = (x.Length - xi).CompareTo(y.Length - yi);
        return byRemainder != 0 ? byRemainder : string.CompareOrdinal(x, y);
    }
}
