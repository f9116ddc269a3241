using ZentaNex.Blazor.Services;

namespace ZentaNex.DesktopBlazor.Services;

/// <summary>
/// Reads the bundled gazetteer from this assembly, where the build embeds 008's
/// wwwroot/data/naturalearth-gazetteer.tsv, so no request to the app's own URL is needed.
/// </summary>
public sealed class EmbeddedGazetteerTsvSource : IGazetteerTsvSource
{
    public const string ResourceName = "naturalearth-gazetteer.tsv";

    public async Task<string> ReadTsvAsync()
    {
        await using var stream = typeof(EmbeddedGazetteerTsvSource).Assembly.GetManifestResourceStream(ResourceName)
            ?? throw new FileNotFoundException("The bundled gazetteer is missing.", ResourceName);
        using var reader = new StreamReader(stream);
        return await reader.ReadToEndAsync();
    }
}
