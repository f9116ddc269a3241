namespace Renbetra.Reporting.Typst.Rendering;

/// <summary>
/// Target structure for rich-text body conversion.
/// </summary>
internal enum RichTextMode
{
    /// <summary>
    /// Inline flow containing text and inline typography.
    /// </summary>
    Inline,

    /// <summary>
    /// Complete block content.
    /// </summary>
    Block,

    /// <summary>
    /// Plain text.
    /// </summary>
    Plain
}
