namespace Renbetra.Reporting.Typst;

/// <summary>The compiled document's page format.</summary>
public enum PdfPaperSize
{
    /// <summary>US Letter (216&#160;by&#160;279&#160;mm).</summary>
    Letter,

    /// <summary>ISO A4 (210&#160;by&#160;297&#160;mm).</summary>
    A4
}
