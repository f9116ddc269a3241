namespace Renbetra.Reporting.Typst.DocumentGeneration;

/// <summary>
/// Final output format for the compiled document.
/// </summary>
public enum TypstOutputFormat
{
    /// <summary>
    /// Compiles to a PDF document.
    /// </summary>
    Pdf,

    /// <summary>
    /// Compiles to HTML using Typst's HTML export.
    /// </summary>
    Html
}
