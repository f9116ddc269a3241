namespace Renbetra.Data.Csv;

/// <summary>
/// Cheap name-token cues for a CSV column, used to rank inferent candidates. Commits
/// nothing — every match is a hint the inference pass may discount when the column's
/// values contradict it.
/// </summary>
/// <remarks>
/// Token matching is segment-aware, not substring-based: <c>"year_built"</c> yields the
/// tokens <c>["year", "built"]</c> and matches <c>Year</c>, while <c>"yearlong"</c> is a
/// single token that does not. Name cues without value-shape support are discounted in
/// <see cref="CsvInferentResolver.Infer"/>; they exist to break ties and to keep a
/// name-obvious column such as a ZIP code predominantly text even when its values happen to
/// look numeric.
/// </remarks>
public readonly record struct CsvColumnNameHints(
    bool KeepText,
    bool Year,
    bool DateLike,
    bool IdLike,
    bool CountLike,
    bool Latitude,
    bool Longitude)
{
    // Tokens that mark a value type which must stay text regardless of how its digits look.
    private static readonly HashSet<string> KeepTextTokens = new(StringComparer.Ordinal)
    {
        "zip", "zipcode", "zip5", "zip4", "postal", "postcode", "postalcode", "plz",
        "fips", "geoid", "phone", "tel", "telephone", "fax", "ssn", "ein", "tin",
        "isbn", "upc", "routing", "iban", "url", "uri", "email",
    };

    /// <summary>
    /// Each set holds whole lower-case tokens, not substrings. An entry only matches when Tokenize
    /// yields it as one segment.
    /// </summary>
    private static readonly HashSet<string> YearTokens = new(StringComparer.Ordinal)
    {
        "year", "yr", "yyyy", "fy", "birthyear", "dobyear",
    };

    private static readonly HashSet<string> DateTokens = new(StringComparer.Ordinal)
    {
        "date", "dt", "day", "dob", "created", "updated", "modified",
        "timestamp", "datetime", "time", "when",
    };

    private static readonly HashSet<string> IdTokens = new(StringComparer.Ordinal)
    {
        "id", "fid", "oid", "objectid", "caseid", "caseno", "case", "serial",
        "seq", "seqno", "rownum", "rowid", "uuid", "guid", "key",
    };

    private static readonly HashSet<string> CountTokens = new(StringComparer.Ordinal)
    {
        "count", "cnt", "total", "sum", "amount", "amt", "num", "number", "n", "freq",
        "frequency", "votes", "ballots", "qty", "quantity", "score", "weight", "wt", "wgt",
        "age", "distance", "income", "price", "cost", "revenue", "salary", "rate", "pct",
        "percent", "percentage", "ratio", "mean", "avg", "average", "min", "max", "median",
        "size", "length", "width", "height", "area", "volume", "duration", "hours", "minutes",
        "seconds", "days", "weeks", "months",
    };

    private static readonly HashSet<string> LatitudeTokens = new(StringComparer.Ordinal)
    {
        "lat", "latitude",
    };

    /// <summary>
    /// "long" is a token here, so a name such as "long_name" also sets Longitude. The resolver is
    /// expected to discount that when the values disagree.
    /// </summary>
    private static readonly HashSet<string> LongitudeTokens = new(StringComparer.Ordinal)
    {
        "lon", "lng", "long", "longitude",
    };

    /// <summary>True for a column name that reads as an opaque code that must stay text.</summary>
    public bool KeepText { get; init; } = KeepText;

    /// <summary>True for a column name that reads as a year.</summary>
    public bool Year { get; init; } = Year;

    /// <summary>True for a column name that reads as a date or timestamp.</summary>
    public bool DateLike { get; init; } = DateLike;

    /// <summary>True for a column name that reads as a row identifier.</summary>
    public bool IdLike { get; init; } = IdLike;

    /// <summary>True for a column name that reads as a count, amount, or measure.</summary>
    public bool CountLike { get; init; } = CountLike;

    /// <summary>True for a column name that reads as a latitude.</summary>
    public bool Latitude { get; init; } = Latitude;

    /// <summary>True for a column name that reads as a longitude.</summary>
    public bool Longitude { get; init; } = Longitude;

    /// <summary>Classifies a column name into its name-token cues.</summary>
    /// <param name="name">Column name; tokenized on case and digit boundaries.</param>
    /// <returns>The set of cues the name carries.</returns>
    public static CsvColumnNameHints Classify(string name)
    {
        // Tokenize reads name.Length, so a null name is replaced by an empty one. An empty or
        // separator-only name yields no tokens, and every token-based cue stays false.
        var tokens = Tokenize(name ?? string.Empty);
        var keep = false;
        var year = false;
        var date = false;
        // The identifier cue is seeded from MeasureTaxonomy on the raw name, so the token loop can
        // only add to it and never clear it.
        var idLike = Renbetra.Data.Metadata.MeasureTaxonomy.LooksLikeIdentifierName(name);
        var count = false;
        var latitude = false;
        var longitude = false;

        // Cues are OR-ed across all tokens and are independent, so one name can carry several.
        // "lat_long_id" sets Latitude, Longitude and IdLike.
        foreach (var token in tokens)
        {
            // The sets use ordinal comparison, which works because Tokenize always lower-cases
            // with the invariant culture.
            keep |= KeepTextTokens.Contains(token);
            year |= YearTokens.Contains(token);
            date |= DateTokens.Contains(token);
            idLike |= IdTokens.Contains(token);
            count |= CountTokens.Contains(token);
            latitude |= LatitudeTokens.Contains(token);
            longitude |= LongitudeTokens.Contains(token);
        }

        // A trailing "id" is the strongest identifier signal (patient_id, mmsi_id).
        if (tokens.Count > 0 && tokens[^1] == "id")
        {
            idLike = true;
        }

        return new CsvColumnNameHints(
            KeepText: keep,
            Year: year,
            DateLike: date,
            IdLike: idLike,
            CountLike: count,
            Latitude: latitude,
            Longitude: longitude);
    }

    /// <summary>
    /// Splits a name on letter-digit, lower-to-upper, and acronym boundaries, lower-cased —
    /// <c>"yearBuilt_2"</c> → <c>["year", "built", "2"]</c>.
    /// </summary>
    /// <param name="name">Column name to split.</param>
    /// <returns>The name's tokens in order.</returns>
    public static IReadOnlyList<string> Tokenize(string name)
    {
        var tokens = new List<string>();
        var start = 0;

        // The loop runs one step past the end so that i == name.Length acts as a final separator
        // and flushes the last token.
        for (var i = 0; i <= name.Length; i++)
        {
            // Any character that is not a letter or digit ends the current token and is dropped.
            // Runs of such characters yield no empty tokens because of the i > start check below.
            var boundary = i == name.Length || !char.IsLetterOrDigit(name[i]);

            if (!boundary && i > start)
            {
                var previous = name[i - 1];
                var current = name[i];

                // yearBuilt: lower->upper. id1: letter<->digit. JSONField: acronym->word.
                boundary =
                    (char.IsLower(previous) && char.IsUpper(current)) ||
                    char.IsDigit(previous) != char.IsDigit(current) ||
                    (char.IsUpper(previous) && char.IsUpper(current) &&
                     i + 1 < name.Length && char.IsLower(name[i + 1]));

                if (boundary)
                {
                    // An in-word boundary keeps the current character as the start of the next
                    // token. Continue skips the separator branch, which would move start past it.
                    tokens.Add(name[start..i].ToLowerInvariant());
                    start = i;
                    continue;
                }
            }

            if (boundary)
            {
                if (i > start)
                {
                    tokens.Add(name[start..i].ToLowerInvariant());
                }

                // A separator character belongs to neither neighbouring token, so the next token
                // starts after it.
                start = i + 1;
            }
        }

        return tokens;
    }
}
