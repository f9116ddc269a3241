namespace Renbetra.Reporting.Typst;

/// <summary>
/// The pipeline stage a <see cref="DocumentProgress"/> report refers to.
/// </summary>
public enum DocumentPhase
{
    /// <summary>Rendering the document markup.</summary>
    Rendering,

    /// <summary>Compiling the generated markup.</summary>
    Compiling,

    /// <summary>The document is complete.</summary>
    Completed
}
