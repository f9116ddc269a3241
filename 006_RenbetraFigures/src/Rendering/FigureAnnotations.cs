namespace Renbetra.Figures.Rendering;

/// <summary>
/// The text a figure presents — sourced metadata, distinct from the figure's own
/// question/filters/moves, which feed the recipe and carry no meaning here. Every
/// field is optional; an absent or blank field simply renders nothing.
/// </summary>
public sealed class FigureAnnotations {
    /// <summary>
    /// Sourced text only; the recipe inputs live on the definition.
    /// </summary>
    public string? Title { get; set; }
    public string? Description { get; set; }
    public string? Footnote { get; set; }
    public string? Source { get; set; }
    public string? Byline { get; set; }
    public string? Alt { get; set; }
}

/// <summary>
/// The optional citation printed to the left of a branded figure's tagline: a
/// static caption text with an optional note. <see cref="FigureCitation.Default"/>
/// is the baseline used when no citation is given.
/// </summary>
public sealed record FigureCitation(string Text, string? Note = null) {
    /// <summary>
    /// The default caption, used for a figure generated without an explicit citation.
    /// </summary>
    public static readonly FigureCitation Default = new("Created with Renbetra", null);
}

public sealed class FigureRenderInput {
    public required FigureDefinition Definition { get; init; }
    public FigureComputeResult? Data { get; init; }
    public bool Weighted { get; init; }
    public string? WeightLabel { get; init; }
    public FigureAnnotations Annotations { get; init; } = new();
    /// <summary>
    /// Default canvas is 760x580 when a caller gives no size.
    /// </summary>
    public int Width { get; init; } = 760;
    public int Height { get; init; } = 580;
    /// <summary>
    /// When set, the figure is rendered without the full surrounding chrome.
    /// </summary>
    public bool Chromeless { get; init; }
    /// <summary>
    /// Null when no geometry is supplied.
    /// </summary>
    public FigureGeometry? Geometry { get; init; }

    /// <summary>The left-side tagline citation — <see cref="FigureCitation.Default"/> when not set.</summary>
    public FigureCitation Citation { get; init; } = FigureCitation.Default;
}
