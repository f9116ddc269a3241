namespace Renbetra.Reporting.Typst;

/// <summary>
/// Document style: text typography, palette, and title-page layout.
/// </summary>
public enum DocumentStyle
{
    /// <summary>
    /// Plain long-form monograph style.
    /// </summary>
    Monograph,

    /// <summary>
    /// Data-archive style.
    /// </summary>
    Registry,

    /// <summary>
    /// Renbetra v7 style.
    /// </summary>
    RenbetraV7
}
