using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using Microsoft.JSInterop;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// One gazetteer entry. Every place carries a point (Lat/Lng); places with a bounding box also carry
/// West/South/East/North.
/// </summary>
public sealed class GazetteerPlace
{
    public required string Name { get; init; }
    public required string Kind { get; init; }
    public string Context { get; init; } = string.Empty;
    public double Lat { get; init; }
    public double Lng { get; init; }

    // Ranks search results: bigger places come first within a match class.
    public long Population { get; init; }

    public double? West { get; init; }
    public double? South { get; init; }
    public double? East { get; init; }
    public double? North { get; init; }

    // True only when all four edges are present.
    public bool HasBbox => West.HasValue && South.HasValue && East.HasValue && North.HasValue;
}

/// <summary>Supplies the gazetteer's tab-separated text.</summary>
public interface IGazetteerTsvSource
{
    Task<string> ReadTsvAsync();
}

/// <summary>
/// Reads the gazetteer from the library's bundled static asset, relative to the app's base URL.
/// </summary>
public sealed class HttpGazetteerTsvSource : IGazetteerTsvSource
{
    // The library's static-asset path.
    private const string GazetteerUrl = "_content/ZentaNex.Blazor/data/naturalearth-gazetteer.tsv";

    /// <summary>
    /// The client is built once per instance with the app's base URL, so the relative asset path
    /// resolves against it.
    /// </summary>
    private readonly HttpClient _http;

    public HttpGazetteerTsvSource(Microsoft.AspNetCore.Components.NavigationManager navigationManager) =>
        _http = new HttpClient { BaseAddress = new Uri(navigationManager.BaseUri) };

    public Task<string> ReadTsvAsync() => _http.GetStringAsync(GazetteerUrl);
}

public interface IGazetteerService
{
    /// <summary>
    /// Places picked recently on this device, kept in the browser's local storage
    /// (`metaform.geo.recentPlaces`), newest first.
    /// </summary>
    Task<IReadOnlyList<GazetteerPlace>> GetRecentAsync();

    Task AddRecentAsync(GazetteerPlace place);

    /// <summary>
    /// Places whose name or context matches, in this order: name starts with the query, then name
    /// contains it, then context contains it; by bigger population within each class. An empty query
    /// returns the world and countries. Matching ignores case.
    /// </summary>
    Task<IReadOnlyList<GazetteerPlace>> SearchAsync(string query, int limit = 8);
}

/// <summary>
/// The bundled gazetteer, loaded once from a tab-separated table whose first ten columns are name, kind,
/// context, lat, lng, west, south, east, north and population.
/// </summary>
public sealed class GazetteerService : IGazetteerService
{
    private const string RecentKey = "metaform.geo.recentPlaces";
    private const int RecentLimit = 8;

    private readonly IGazetteerTsvSource _source;
    private readonly IJSRuntime _js;
    private readonly SemaphoreSlim _loadLock = new(1, 1);
    private List<GazetteerPlace>? _places;

    public GazetteerService(IGazetteerTsvSource source, IJSRuntime js)
    {
        _source = source;
        _js = js;
    }

    /// <summary>
    /// Any storage or JSON failure yields an empty list, so a corrupt or missing entry never breaks
    /// the picker.
    /// </summary>
    public async Task<IReadOnlyList<GazetteerPlace>> GetRecentAsync()
    {
        try
        {
            var raw = await _js.InvokeAsync<string?>("localStorage.getItem", RecentKey);
            if (string.IsNullOrWhiteSpace(raw))
            {
                return Array.Empty<GazetteerPlace>();
            }

            // A stored JSON "null" deserializes to null and becomes an empty list.
            return JsonSerializer.Deserialize<List<GazetteerPlace>>(raw) ?? new List<GazetteerPlace>();
        }
        catch
        {
            return Array.Empty<GazetteerPlace>();
        }
    }

    /// <summary>
    /// Moves the pick to the front: an entry with the same Name and Kind is removed first, so
    /// re-picking never duplicates, and the list is cut to RecentLimit.
    /// </summary>
    public async Task AddRecentAsync(GazetteerPlace place)
    {
        try
        {
            var existing = (await GetRecentAsync()).ToList();
            // Identity is Name plus Kind only; two places sharing both collapse into one recent
            // entry even if their coordinates differ.
            existing.RemoveAll(p => p.Name == place.Name && p.Kind == place.Kind);
            existing.Insert(0, place);
            if (existing.Count > RecentLimit)
            {
                existing = existing.Take(RecentLimit).ToList();
            }

            await _js.InvokeVoidAsync("localStorage.setItem", RecentKey, JsonSerializer.Serialize(existing));
        }
        catch
        {
            // Best-effort; recents aren't worth failing the pick over.
        }
    }

    public async Task<IReadOnlyList<GazetteerPlace>> SearchAsync(string query, int limit = 8)
    {
        var places = await EnsureLoadedAsync();
        // A null query is treated as empty; surrounding spaces are ignored.
        var trimmed = (query ?? string.Empty).Trim();
        if (trimmed.Length == 0)
        {
            // Empty query: the world and the countries, in the bundled list's order.
            return places
                .Where(p => p.Kind is "World" or "Country")
                .Take(limit)
                .ToList();
        }

        // Lowered once here because MatchScore compares the lowered name ordinally and expects a
        // lowered query.
        var lower = trimmed.ToLowerInvariant();
        return places
            .Select(p => (Place: p, Score: MatchScore(p, lower)))
            .Where(x => x.Score >= 0)
            .OrderBy(x => x.Score)
            .ThenByDescending(x => x.Place.Population)
            .ThenBy(x => KindPriority(x.Place.Kind))
            .ThenBy(x => x.Place.Name.Length)
            .Take(limit)
            .Select(x => x.Place)
            .ToList();
    }

    /// <summary>
    /// Returns 0 for a name prefix, 1 for a name substring, 2 for a context substring, and -1 for
    /// no match, which the search drops.
    /// </summary>
    private static int MatchScore(GazetteerPlace p, string lower)
    {
        var name = p.Name.ToLowerInvariant();
        if (name.StartsWith(lower, StringComparison.Ordinal)) return 0;
        if (name.Contains(lower, StringComparison.Ordinal)) return 1;
        return p.Context.Contains(lower, StringComparison.OrdinalIgnoreCase) ? 2 : -1;
    }

    /// <summary>
    /// Unknown kinds all share the last rank, 4.
    /// </summary>
    private static int KindPriority(string kind) => kind switch
    {
        "World" => 0,
        "Country" => 1,
        "State or province" => 2,
        "City" => 3,
        _ => 4,
    };

    /// <summary>
    /// Double-checked load: the fast path skips the lock once loaded, and the ??= inside the lock
    /// keeps concurrent first callers from parsing twice.
    /// </summary>
    private async Task<List<GazetteerPlace>> EnsureLoadedAsync()
    {
        if (_places is not null)
        {
            return _places;
        }

        await _loadLock.WaitAsync();
        try
        {
            // If the read or parse throws, _places stays null and the next search tries again.
            _places ??= Parse(await _source.ReadTsvAsync());
        }
        finally
        {
            _loadLock.Release();
        }

        return _places;
    }

    private static List<GazetteerPlace> Parse(string tsv)
    {
        // Initial capacity only; the list grows past it if the table is larger.
        var list = new List<GazetteerPlace>(13000);
        // Splitting on '\n' leaves any '\r' on the last field, where it makes the population fail
        // to parse and fall back to 0.
        foreach (var line in tsv.Split('\n'))
        {
            if (line.Length == 0)
            {
                continue;
            }

            var parts = line.Split('\t');
            // Lines with fewer than ten columns, such as a truncated row, are skipped; extra
            // columns are ignored.
            if (parts.Length < 10)
            {
                continue;
            }

            list.Add(new GazetteerPlace
            {
                Name = parts[0],
                Kind = parts[1],
                Context = parts[2],
                Lat = ParseDouble(parts[3]) ?? 0.0,
                Lng = ParseDouble(parts[4]) ?? 0.0,
                West = ParseDouble(parts[5]),
                South = ParseDouble(parts[6]),
                East = ParseDouble(parts[7]),
                North = ParseDouble(parts[8]),
                Population = long.TryParse(parts[9], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pop) ? pop : 0
            });
        }

        return list;
    }

    /// <summary>
    /// Invariant culture so "12.5" parses the same whatever the user's locale.
    /// </summary>
    private static double? ParseDouble(string value) =>
        double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
}
