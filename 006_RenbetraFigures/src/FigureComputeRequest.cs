using System.Collections.Generic;

namespace Renbetra.Figures;

/// <summary>
/// What to compute: a set of channel bindings (each with its resolved variables in
/// shelf order) plus per-encoding scalar options. Channels a given family does not
/// use are simply ignored.
/// </summary>
public sealed class FigureComputeRequest
{
    /// <summary>
    /// Family id; the compute layer echoes it back as the result's Type, so the result keeps the
    /// family that was asked for.
    /// </summary>
    public string Type { get; set; } = "";
    public AnalysisMode Mode { get; set; }
    public List<FigureRequestChannel> Channels { get; set; } = new();

    /// <summary>Layout for the Table family: row/column dimensions and the measure.</summary>
    public FigureTableRequest? Table { get; set; }

    public string? WeightColumn { get; set; }
    /// <summary>
    /// Raw bin count as supplied, with no clamping here; FigureOptions.EffectiveBins holds the
    /// 2–100 range.
    /// </summary>
    public int? Bins { get; set; }

    /// <summary>Number of clusters for the <c>cluster-map</c> family (default 3).</summary>
    public int ClusterCount { get; set; } = FigureOptions.DefaultClusterCount;

    /// <summary>
    /// Returns the first channel whose Id matches exactly (case-sensitive), or null when the
    /// family's channel was never bound.
    /// </summary>
    public FigureRequestChannel? Channel(string id) =>
        Channels.Find(c => c.Id == id);
}

/// <summary>One role channel's bindings: its kind and resolved variables in
/// drag order. <see cref="Multi"/> is true when the family treats this channel as a
/// concat axis.</summary>
public sealed class FigureRequestChannel
{
    public string Id { get; set; } = "";
    public VariableKind Kind { get; set; } = VariableKind.Num;
    public List<FigureRequestColumn> Columns { get; set; } = new();
    /// <summary>
    /// Drag order in Columns matters only when this is true; otherwise First is the binding that
    /// counts.
    /// </summary>
    public bool Multi { get; set; }

    /// <summary>
    /// Null rather than throwing on an empty binding, so callers must check it before reading a
    /// column.
    /// </summary>
    public FigureRequestColumn? First => Columns.Count > 0 ? Columns[0] : null;
}

/// <summary>
/// One resolved column: dataset column name, label, category labels, and an optional
/// per-cell aggregation override. <see cref="Agg"/> null means "use the recipe default".
///
/// <para>Row count: use the <see cref="RowCountName"/> sentinel as <see cref="Name"/>
/// instead of a real column – count ignores the measure's value, so the measure can
/// just be "row count".</para>
/// </summary>
public sealed class FigureRequestColumn
{
    /// <summary>The synthetic measure name for "row count": a non-null placeholder for
    /// aggregates that ignore their value (count). Not a real column in any dataset.</summary>
    public const string RowCountName = "*";

    /// <summary>True when this measures row count (see <see cref="RowCountName"/>).</summary>
    public bool IsRowCount => Name == RowCountName;

    /// <summary>Row count measure, pre-tagged <see cref="FigureAggregation.Count"/>.</summary>
    public static FigureRequestColumn RowCount() => new()
    {
        Name = RowCountName, Label = "Count", Agg = FigureAggregation.Count,
    };

    public string Name { get; set; } = "";
    public string Label { get; set; } = "";
    /// <summary>
    /// Maps raw category codes to display labels; null means the raw values are shown as they are.
    /// </summary>
    public Dictionary<string, string>? ValueLabels { get; set; }
    public FigureAggregation? Agg { get; set; }
}

/// <summary>Table layout: row/col category dimensions plus a measure.</summary>
public sealed class FigureTableRequest
{
    public List<FigureRequestColumn> RowDims { get; set; } = new();
    public List<FigureRequestColumn> ColDims { get; set; } = new();
    /// <summary>
    /// Null when no measure is chosen; RowCount() gives the count-only measure.
    /// </summary>
    public FigureRequestColumn? Measure { get; set; }
}
