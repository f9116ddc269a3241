using System.Globalization;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>
/// Enters the document export's language for the duration of the scope: the culture
/// <see cref="LocalizedStrings"/> resolves at (<c>CurrentUICulture</c>) and the culture
/// model-label resolution falls back to (<c>MultilingualString.AsyncLocalCurrentCulture</c>).
/// Scopes are not thread-affine - every awaited PDF/PNG step hops threads - so the export's
/// work runs synchronously inside one scope.
/// </summary>
internal sealed class DocumentCultureScope : IDisposable
{
    private readonly bool active;
    private readonly CultureInfo? previousUiCulture;
    private readonly string? previousMetadataCulture;

    private DocumentCultureScope(bool active, CultureInfo? previousUiCulture, string? previousMetadataCulture)
    {
        this.active = active;
        this.previousUiCulture = previousUiCulture;
        this.previousMetadataCulture = previousMetadataCulture;
    }

    /// <summary>Enters the culture of the export's target language, unwound on dispose.</summary>
    public static DocumentCultureScope Enter(TypstExportOptions? options)
        => Enter(options?.Language);

    /// <summary>
    /// Enters <paramref name="language"/> (a <see cref="CultureInfo.IetfLanguageTag"/> such as
    /// <c>en-US</c> or <c>fr</c>) as the current UI culture and metadata culture, unwound on
    /// dispose. An unset language is a no-op.
    /// </summary>
    public static DocumentCultureScope Enter(string? language)
    {
        if (string.IsNullOrEmpty(language))
        {
            // An empty scope records nothing, so its Dispose leaves whatever culture is current
            // untouched.
            return new DocumentCultureScope(active: false, previousUiCulture: null, previousMetadataCulture: null);
        }

        // Both previous values are captured before either is changed, so Dispose restores the pair
        // exactly as found even if only one of them changes.
        var previousUiCulture = CultureInfo.CurrentUICulture;
        var previousMetadataCulture = MultilingualString.AsyncLocalCurrentCulture;

        // A tag the parser rejects leaves the UI culture as it was, yet the metadata culture below
        // still takes the raw tag.
        if (CultureInfoParser.TryParse(language, out var culture))
        {
            CultureInfo.CurrentUICulture = culture;
        }

        MultilingualString.AsyncLocalCurrentCulture = language;
        return new DocumentCultureScope(active: true, previousUiCulture, previousMetadataCulture);
    }

    /// <summary>Restores the cultures the scope found.</summary>
    public void Dispose()
    {
        if (!active)
        {
            return;
        }

        // Only an active scope reaches here, and it stored both values when it was entered.
        CultureInfo.CurrentUICulture = previousUiCulture!;
        MultilingualString.AsyncLocalCurrentCulture = previousMetadataCulture!;
    }
}
