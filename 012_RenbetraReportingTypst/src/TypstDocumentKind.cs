namespace Renbetra.Reporting.Typst;

/// <summary>Which document template to use.</summary>
public enum TypstDocumentKind
{
    /// <summary>Choose a template from the selected item's type.</summary>
    Auto,

    /// <summary>Documentation for one DDI item.</summary>
    ItemRecord,

    /// <summary>A specification document.</summary>
    Specification,

    /// <summary>Paper data capture form documentation.</summary>
    PaperForm,

    /// <summary>Variable and code documentation.</summary>
    DataDictionary
}
