using Renbetra.Catalog.Domain;
using Renbetra.Data.Metadata;
using Renbetra.Figures;

namespace ZentaNex.Blazor.Helpers;

/// <summary>A selected variable as the explore lenses see it: its name, label, measure and the
/// value-label set it uses (if any).</summary>
public sealed record ExploreVariable(string Name, string? Label, Measure Measure, Guid? LabelSetId)
{
    /// <summary>The label, or the name when the variable has no label.</summary>
    public string Display => string.IsNullOrWhiteSpace(Label) ? Name : Label;

    public bool IsNumeric => MeasureTaxonomy.IsNumeric(Measure);

    public bool IsCategorical => MeasureTaxonomy.IsCategorical(Measure);

    public bool IsDate => Measure == Measure.Date;

    /// <summary>Text and identifiers: no figure is offered for them.</summary>
    public bool IsTextLike => !IsNumeric && !IsCategorical && !IsDate;
}

/// <summary>A figure the explore rail hands to its host, to open in the builder (Open) or to keep.</summary>
public sealed record ExploreFigureRequest(FigureDefinition Definition, string Title, bool Open);
