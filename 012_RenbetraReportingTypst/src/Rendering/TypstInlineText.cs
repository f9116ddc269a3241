using Renbetra.Reporting.Typst.Themes;

namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>Converts HTML fill-text markup into Typst markup.</summary>
/// <remarks>Exposed for contributors writing custom renderers; it is not part
/// of the document-export pipeline itself.</remarks>
public static class TypstInlineText
{
    /// <summary>
    /// Converts fill text into Typst markup, turning every fill into <paramref name="renderFill"/>
    /// applied to its label.
    /// </summary>
    public static string Convert(string? text, Func<string, string> renderFill)
        => TypstRichText.Inline(text, renderFill, false, false);

    /// <summary>Shows the name of an unanswered fill in a tinted box.</summary>
    public static string FillChip(DocumentTheme t, string alias)
        => $"#box(fill: {t.TrackColor}, inset: (x: 5pt, y: 2pt), radius: 3pt, baseline: 22%)" +
           $"[#text(font: \"{t.MonoFont}\", size: 8.5pt, fill: {t.AccentColor})" +
           $"[{TypstWriter.Escape(alias)}]]";
    /// <summary>Renders an unanswered fill as a blank line, sized to read as a
    /// gap to complete rather than a short answer.</summary>
    public static string FillBlank(DocumentTheme t)
        // A neutral ink colour rather than the accent, so the unfilled blank
        // does not read as a filled value.
        => $"#box(width: 54pt, baseline: 15%)[#line(length: 100%, stroke: 0.6pt + {t.InkColor})]";
}
