using System.Collections;
using Ixvoria.Renbetra.Model.Ddi;

namespace Renbetra.Reporting.Typst.ItemRenderers;

/// <summary>
/// Renders a <see cref="VariableScheme"/>: its variables, then its variable groups.
/// </summary>
public class VariableSchemeRenderer : SchemeRenderer
{
    public VariableSchemeRenderer()
        : base(
            i => new IList[] { ((VariableScheme)i).Variables },
            i => ((VariableScheme)i).VariableGroups)
    {
    }
}
