using Ixvoria.Renbetra.Model.Ddi;
using Ixvoria.Renbetra.Model.Utility;

namespace Renbetra.Reporting.Typst.Structure;

/// <summary>One row in the output table: a SpecItem output, traced to its source item.</summary>
public sealed class SpecOutputRow
{
    public string Name { get; set; }
    /// <summary>
    /// The item whose data produces this output.
    /// </summary>
    public SurveyItem SourceItem { get; set; }
    public string Detail { get; set; }
    /// <summary>What kind of output this is, in plain reader language ("Survey mode", "Format", "Total").</summary>
    public string TypeLabel { get; set; }
    /// <summary>The rule or formula that fills the output, spoken in full.</summary>
    public string Rule { get; set; }
    /// <summary>The roster a Loop or grouped loop is for, when this row represents one.</summary>
    public SurveyItem RosterItem { get; set; }
}
