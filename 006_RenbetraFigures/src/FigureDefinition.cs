using System;
using System.Collections.Generic;

namespace Renbetra.Figures;

/// <summary>
/// Versioned figure spec: what to compute and which variables bind to its role
/// channels. Serialized to JSON.
/// </summary>
public sealed class FigureDefinition
{
    /// <summary>
    /// Bump this when the stored JSON shape changes so older specs can be recognized.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Type { get; set; } = "columns-grouped";
    public AnalysisMode Mode { get; set; }

    public FigureRoleSelections Roles { get; set; } = new();
    /// <summary>
    /// Explicit per-channel bindings keyed by channel id; a missing key means the role default
    /// applies.
    /// </summary>
    public Dictionary<string, FigureChannelOverride> Enc { get; set; } = new();
    public FigureDataSource? DataSource { get; set; }

    public string? WeightVar { get; set; }

    /// <summary>How a Map figure presents its measure. Null for non-map figures.</summary>
    public MapRepresentation? Geo { get; set; }
    public Dictionary<string, string> ColumnLabels { get; set; } = new();

    /// <summary>Per-encoding axis choice of a Table, keyed by channel id.</summary>
    public Dictionary<string, FigureTableAxis> TableAxis { get; set; } = new();

    /// <summary>
    /// Boundary file for Map figures; the join property names the feature property matched against
    /// the data.
    /// </summary>
    public Guid? GeoJsonFileId { get; set; }
    public Guid? GeoJsonRecordId { get; set; }
    public string? GeoJsonName { get; set; }
    public string? GeoJoinProperty { get; set; }
    public FigureOptions Options { get; set; } = new();
}

/// <summary>
/// The columns placed on each role shelf of the figure builder, in chip order.
/// </summary>
public sealed class FigureRoleSelections
{
    public List<string> Dims { get; set; } = new();
    public List<string> Vars { get; set; } = new();
    public List<string> Cvars { get; set; } = new();
    public List<string> Grp { get; set; } = new();
    public List<string> Nodes { get; set; } = new();
    public List<string> Lat { get; set; } = new();
    public List<string> Lon { get; set; } = new();
    public List<string> Feature { get; set; } = new();
    public List<FigureMeasure> Measures { get; set; } = new();
    public List<FigureMeasure> Weights { get; set; } = new();
}

/// <summary>
/// Figure-level render defaults.
/// </summary>
public sealed class FigureOptions
{
    /// <summary>Inclusive range for an explicit bin count.</summary>
    public const int MinBins = 2;
    /// <summary>
    /// A bin count outside the range is clamped rather than rejected; 150, for example, becomes
    /// 100.
    /// </summary>
    public const int MaxBins = 100;

    /// <summary>Range for the <c>cluster-map</c> family's k-means cluster count.
    /// <see cref="EffectiveClusterCount"/> is clamped, never thrown on.</summary>
    public const int MinClusterCount = 2;
    public const int MaxClusterCount = 8;
    /// <summary>
    /// Shared with FigureComputeRequest.ClusterCount so that requests and definitions start from
    /// the same k.
    /// </summary>
    public const int DefaultClusterCount = 3;

    public bool ShowCitation { get; set; } = true;

    /// <summary>Explicit bin count, or null for the automatic default. Read it through
    /// <see cref="EffectiveBins"/>.</summary>
    public int? Bins { get; set; }

    /// <summary><see cref="Bins"/> clamped to <see cref="MinBins"/>–<see cref="MaxBins"/>,
    /// or null when unset.</summary>
    public int? EffectiveBins =>
        Bins is { } b ? Math.Clamp(b, MinBins, MaxBins) : null;

    public bool NormalOverlay { get; set; } = true;

    /// <summary>The <c>cluster-map</c> family's k. Defaults to <see cref="DefaultClusterCount"/>.
    /// Use <see cref="EffectiveClusterCount"/> rather than this directly.</summary>
    public int ClusterCount { get; set; } = DefaultClusterCount;

    /// <summary>Always in 2–8 – never throws on out-of-range input.</summary>
    public int EffectiveClusterCount => Math.Clamp(ClusterCount, MinClusterCount, MaxClusterCount);
}

public sealed class FigureDataSource
{
    public Guid EntityId { get; set; }
    public Guid RecordId { get; set; }
    public Guid? FrameId { get; set; }
    public Guid? FileId { get; set; }
    /// <summary>
    /// Identifies the data shape at the source; it is kept as a string, not parsed here.
    /// </summary>
    public string ShapeUri { get; set; } = "";
    public string? Name { get; set; }
}

public sealed class FigureMeasure
{
    public string Column { get; set; } = "";
    /// <summary>
    /// Default reduction when a measure names no aggregation.
    /// </summary>
    public FigureAggregation Agg { get; set; } = FigureAggregation.Avg;
}

/// <summary>An explicit channel binding: a single <see cref="VariableId"/>, an ordered
/// <see cref="VariableIds"/> list, or an explicit <see cref="Cleared"/> "None".</summary>
public sealed class FigureChannelOverride
{
    /// <summary>One role, one variable. Null when <see cref="VariableIds"/>
    /// carries the binding instead, or when <see cref="Cleared"/> is true.</summary>
    public string? VariableId { get; set; }

    /// <summary>An ordered (drag-order) multi-variable binding.
    /// Null whenever <see cref="VariableId"/>/<see cref="Cleared"/> carry the binding instead.</summary>
    public List<string>? VariableIds { get; set; }

    /// <summary>Explicitly cleared to "None" – distinct from a plain null binding.</summary>
    public bool Cleared { get; set; }
}
