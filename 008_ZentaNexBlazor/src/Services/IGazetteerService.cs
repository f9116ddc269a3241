namespace ZentaNex.Blazor.Services;

/// <summary>
///     Offers named places to code geographic regions from.
/// </summary>
public interface IGazetteerService
{
    /// <summary>
    ///     Searches places matching <paramref name="query"/>, returning at most <paramref name="limit"/>.
    /// </summary>
    Task<IReadOnlyList<GazetteerPlace>> SearchAsync(string query, int limit = 8);

    /// <summary>Recently used places.</summary>
    Task<IReadOnlyList<GazetteerPlace>> GetRecentAsync();

    /// <summary>Records a place as recently used.</summary>
    Task AddRecentAsync(GazetteerPlace place);
}
