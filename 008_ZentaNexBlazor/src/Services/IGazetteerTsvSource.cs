namespace ZentaNex.Blazor.Services;

/// <summary>
/// Provides the raw gazetteer TSV.
/// </summary>
public interface IGazetteerTsvSource
{
    /// <summary>
    /// The whole gazetteer as tab-separated text.
    /// </summary>
    Task<string> ReadTsvAsync();
}
