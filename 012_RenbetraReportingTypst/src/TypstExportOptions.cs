using Renbetra.Reporting.Typst.DocumentGeneration;
using System.ComponentModel.DataAnnotations;

namespace Renbetra.Reporting.Typst;

/// <summary>Options for generating a document.</summary>
public class TypstExportOptions
{
    /// <summary>
    /// Held as a field so that Clone can give each copy its own list.
    /// </summary>
    private List<string> fontDirectories = new List<string>();

    /// <summary>
    /// The format the document compiles to.
    /// </summary>
    public TypstOutputFormat Target { get; set; }

    /// <summary>The paper size, for the PDF output format.</summary>
    public PdfPaperSize PaperSize { get; set; }

    public string TargetFileName { get; set; }

    /// <summary>
    /// The built-in document kind. See <see cref="TypstDocumentKind"/>.
    /// </summary>
    public TypstDocumentKind Kind { get; set; }

    /// <summary>
    /// The document's style. See <see cref="DocumentStyle"/>.
    /// </summary>
    public DocumentStyle Style { get; set; }

    /// <summary>
    /// A culture code to render the document in, for example <c>en</c> or
    /// <c>no</c>. When <see langword="null"/> or empty, the current culture
    /// is used.
    /// </summary>
    public string? Language { get; set; }

    /// <summary>
    /// Gets or sets the organization name to brand the documentation with.
    /// </summary>
    public string? OrganizationName { get; set; }

    /// <summary>
    /// The path of a logo, or <see langword="null"/> for none.
    /// </summary>
    public string? LogoPath { get; set; }

    /// <summary>
    /// The path of a custom cover page, or <see langword="null"/>
    /// for none.
    /// </summary>
    public string? CoverPagePath { get; set; }

    /// <summary>
    /// The audience the document is written for.
    /// </summary>
    public string Audience { get; set; }

    /// <summary>
    /// Gets the directories searched for fonts beyond the standard system
    /// locations.
    /// </summary>
    public List<string> FontDirectories
    {
        // Exposes the list itself, so callers add directories in place; Clone copies it.
        get { return fontDirectories; }
    }

    /// <summary>The number of decimal positions to show for statistics.</summary>
    public int DecimalPositions { get; set; } = 4;

    /// <summary>
    /// The most unique values a nominal variable's frequency table shows
    /// before it is truncated.
    /// </summary>
    public int MaxFrequencyCategories { get; set; } = 150;

    /// <summary>Whether codes are shown.</summary>
    public bool ShowCodes { get; set; } = true;

    /// <summary>
    /// Gets or sets whether the PDF is tagged for assistive technology.
    /// On by default.
    /// </summary>
    public bool AccessiblePdf { get; set; } = true;

    /// <summary>
    /// Include the relevant data dictionary sections in a product
    /// documentation PDF.
    /// </summary>
    public bool IncludeDataDictionaries { get; set; }

    /// <summary>
    /// Gets or sets whether a product documentation PDF includes the
    /// rendered body of each instrument in its scope.
    /// </summary>
    public bool IncludeInstrumentSpecifications { get; set; }

    /// <summary>
    /// Creates a copy of these options.
    /// </summary>
    /// <returns>A copy, so editing it cannot reach the caller's options.</returns>
    public TypstExportOptions Clone()
    {
        // MemberwiseClone shares reference fields, so the font list is copied separately; the
        // strings are immutable and need no copy.
        var clone = (TypstExportOptions)MemberwiseClone();
        clone.fontDirectories = new List<string>(fontDirectories);
        return clone;
    }

    /// <summary>
    /// Internal and set by the generator on each clone, so a caller cannot supply a token through
    /// the options.
    /// </summary>
    internal CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Returns a copy, so setting the target never changes the options it was called on.
    /// </summary>
    internal TypstExportOptions WithTarget(TypstOutputFormat target)
    {
        TypstExportOptions clone = Clone();
        clone.Target = target;
        return clone;
    }
}
