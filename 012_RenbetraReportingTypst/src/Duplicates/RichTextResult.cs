using Renbetra.Reporting.Typst.Themes;
namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>The converter's output: Typst markup, plus sanitized HTML anchors
/// for an optional HTML output path.</summary>
internal sealed class RichTextResult
{
    /// <summary>Typst markup.</summary>
    public string? Content { get; set; }

    /// <summary>True when the markup contains block syntax (a heading or a
    /// list). An inline #link has no way to hold those, so <see
    /// cref="TypstRichTextExtensions.Link"/> routes such content through the
    /// supplement dialog instead.</summary>
    public bool HasBlocks { get; set; }

    /// <summary>
    /// The sanitized-HTML anchors for an optional HTML output path. Empty by
    /// default.
    /// </summary>
    public IReadOnlyList<string> Links { get; set; } = [];
}
