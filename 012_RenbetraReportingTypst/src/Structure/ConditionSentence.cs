namespace Renbetra.Reporting.Typst.Structure;

/// <summary>
/// One prose sentence beside a condition's source code.
/// </summary>
public sealed class ConditionSentence
{
    public string? Text { get; set; }

    /// <summary>Whether the text is source code.</summary>
    public bool IsSourceCode { get; set; }

    /// <summary>Whether the text is a description.</summary>
    public bool IsDescription { get; set; }
}
