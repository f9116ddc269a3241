/*
 * Defines the result envelope that a figure computation returns and one payload class per figure
 * family. FigureComputeResult carries the requested type, an optional error, row and weight
 * bookkeeping and free-text notes, plus one nullable slot per family payload. Failed is the only
 * factory: it builds an error-only result with every payload left null. Payloads refer to related
 * lists by position: labels and matrix rows share indices, and some points and links store integer
 * indices instead of repeating strings.
 */
using System.Collections.Generic;

// Prepared-data contract between the compute layer and the UI's renderers. Each
// family computes one of these and the UI only renders it; the results are kept
// small, flat, primitive-typed payloads so they serialize plainly to JSON.

namespace Renbetra.Figures;

/// <summary>
/// Envelope returned for every figure request, successful or not; callers should check Error before
/// looking for a payload slot.
/// </summary>
public sealed class FigureComputeResult
{
    public string Type { get; set; } = "";
    /// <summary>
    /// Null on success; Failed fills it together with Type and leaves every payload slot null.
    /// </summary>
    public string? Error { get; set; }

    /// <summary>
    /// Row counts are long, so they can exceed the int range on very large datasets.
    /// </summary>
    public long RowsUsed { get; set; }
    public long RowsExcluded { get; set; }
    /// <summary>
    /// Nullable, so a result can carry no weight total at all; a missing sum is not the same as a
    /// sum of zero.
    /// </summary>
    public double? WeightSum { get; set; }
    /// <summary>
    /// Starts as an empty list so code can append notes without a null check.
    /// </summary>
    public List<string> Notes { get; set; } = new();

    // Exactly one of these is non-null on success (the one family matching Type).
    public CubeResult? Cube { get; set; }
    public HeatResult? Heat { get; set; }
    public CrosstabResult? Crosstab { get; set; }
    public DistributionResult? Distribution { get; set; }
    public ScatterResult? Scatter { get; set; }
    public MultiVarResult? MultiVar { get; set; }
    public RegressionResult? Regression { get; set; }
    public ChiSquareResult? ChiSquare { get; set; }
    public AnovaResult? Anova { get; set; }
    public SummaryResult? Summary { get; set; }
    public FreqResult? Freq { get; set; }
    public TrendResult? Trend { get; set; }
    public CompareResult? Compare { get; set; }
    public ConcentrationResult? Concentration { get; set; }
    public QuantileResult? Quantiles { get; set; }
    public PcaResult? Pca { get; set; }
    public ClusterResult? Cluster { get; set; }
    public DendrogramResult? Dendrogram { get; set; }
    public SpatialResult? Spatial { get; set; }
    public NetworkResult? Network { get; set; }
    public MapResult? Map { get; set; }

    /// <summary>
    /// Sets only Type and Error. RowsUsed and RowsExcluded stay 0, WeightSum stays null, Notes
    /// stays empty and every payload is null. For example, Failed("scatter", msg) gives a result
    /// whose Scatter slot is still null.
    /// </summary>
    public static FigureComputeResult Failed(string type, string error) =>
        new() { Type = type, Error = error };
}

/// <summary>
/// Grouped-bar style grid of values. Matrix has one inner list per entry in Series, each as long as
/// Cats; with 2 series and 3 categories it is 2 lists of 3 numbers.
/// </summary>
public sealed class CubeResult
{
    public List<string> Cats { get; set; } = new();
    public List<string> Series { get; set; } = new();
    /// <summary>[series][category], rows aligned to <see cref="Series"/>/<see cref="Cats"/>.</summary>
    public List<List<double>> Matrix { get; set; } = new();
    public string ValueLabel { get; set; } = "Value";
    public string? Unit { get; set; }
    public bool Single { get; set; }
    /// <summary>
    /// Counts of labels left out of Cats and Series, in the same sense as CrosstabDim.Truncated.
    /// </summary>
    public int TruncatedCategories { get; set; }
    public int TruncatedSeries { get; set; }
}

public sealed class HeatResult
{
    public List<string> RowLabels { get; set; } = new();
    public List<string> ColLabels { get; set; } = new();
    /// <summary>
    /// Holds bare numbers only; the labels for its rows and columns come from RowLabels and
    /// ColLabels by position.
    /// </summary>
    public List<List<double>> Matrix { get; set; } = new();
    public string ValueLabel { get; set; } = "Value";
    public int TruncatedRows { get; set; }
    public int TruncatedCols { get; set; }
}

public sealed class CrosstabResult
{
    /// <summary>
    /// Lists of dimensions rather than single ones, so the row and column sides can each be built
    /// from several grouping variables.
    /// </summary>
    public List<CrosstabDim> RowDims { get; set; } = new();
    public List<CrosstabDim> ColDims { get; set; } = new();
    /// <summary>
    /// Reduced cell values, reduced as Agg says, so the totals below are not guaranteed to be plain
    /// sums of these cells.
    /// </summary>
    public List<List<double>> Values { get; set; } = new();
    public List<double> RowTotals { get; set; } = new();
    public List<double> ColTotals { get; set; } = new();
    public double GrandTotal { get; set; }
    public string MeasureLabel { get; set; } = "Value";
    /// <summary>How each cell was reduced. Defaults to <see cref="FigureAggregation.Avg"/>.</summary>
    public FigureAggregation Agg { get; set; } = FigureAggregation.Avg;
}

/// <summary>One grouping dimension of a <see cref="CrosstabResult"/> (row or column set).
/// <see cref="Cats"/> is the distinct category list – axis labels for the renderer;
/// <see cref="Truncated"/> counts the categories beyond the cap, as the other results do.</summary>
public sealed class CrosstabDim
{
    public string Name { get; set; } = "";
    public List<string> Cats { get; set; } = new();
    public int Truncated { get; set; }
}

/// <summary>
/// One DistributionGroup per group, each carrying its own summary, histogram and density curve so
/// the renderer needs no raw data.
/// </summary>
public sealed class DistributionResult
{
    public List<DistributionGroup> Groups { get; set; } = new();
    public string ValueLabel { get; set; } = "Value";
    public string? GroupLabel { get; set; }
    /// <summary>
    /// Tells the renderer whether the group statistics came from weighted data.
    /// </summary>
    public bool Weighted { get; set; }
}

public sealed class DistributionGroup
{
    public string Label { get; set; } = "";
    public long N { get; set; }
    public double Mean { get; set; }
    public double Sd { get; set; }
    public double Min { get; set; }
    public double Q1 { get; set; }
    public double Median { get; set; }
    public double Q3 { get; set; }
    public double Max { get; set; }
    /// <summary>
    /// Whisker ends are stored apart from Min and Max, so the box plot can draw whiskers inside the
    /// full range and plot the Outliers list separately.
    /// </summary>
    public double WhiskerLo { get; set; }
    public double WhiskerHi { get; set; }
    public List<double> Outliers { get; set; } = new();
    /// <summary>Bin edges, one more than <see cref="Counts"/>.</summary>
    public List<double> BinEdges { get; set; } = new();
    /// <summary>
    /// Counts[i] covers the interval from BinEdges[i] to BinEdges[i+1]; edges 0, 10, 20 give two
    /// counts.
    /// </summary>
    public List<long> Counts { get; set; } = new();
    /// <summary>Kernel density curve: grid points and their densities.</summary>
    public List<double> KdeX { get; set; } = new();
    /// <summary>
    /// Same length as KdeX: KdeY[i] is the density at KdeX[i].
    /// </summary>
    public List<double> KdeY { get; set; } = new();
}

public sealed class ScatterResult
{
    /// <summary>
    /// Raw points for plotting; optional per-point extras are filled only when the matching channel
    /// is present.
    /// </summary>
    public List<ScatterPoint> Points { get; set; } = new();
    public string XLabel { get; set; } = "X";
    public string YLabel { get; set; } = "Y";
    public string? SizeLabel { get; set; }
    public string? ColourLabel { get; set; }
    /// <summary>
    /// Null when no linear fit is attached to the scatter.
    /// </summary>
    public LinearFit? Fit { get; set; }
}

public sealed class ScatterPoint
{
    public double X { get; set; }
    public double Y { get; set; }
    /// <summary>Non-null only when the request carried a size channel (bubble plot).</summary>
    public double? Size { get; set; }
    /// <summary>Non-null only when the request carried a colour channel.</summary>
    public string? Group { get; set; }
}

public sealed class LinearFit
{
    public double Slope { get; set; }
    public double Intercept { get; set; }
    public double R2 { get; set; }
    /// <summary>
    /// Number of points the fit was computed from.
    /// </summary>
    public long N { get; set; }
}

/// <summary>
/// Payload for correlation-style figures over several numeric variables at once.
/// </summary>
public sealed class MultiVarResult
{
    /// <summary>
    /// Defines k = Labels.Count, the order and size of the R and P matrices; three labels give two
    /// 3×3 grids of 9 entries each.
    /// </summary>
    public List<string> Labels { get; set; } = new();
    /// <summary>Numeric columns, for the dot plots.</summary>
    public List<List<double>> Columns { get; set; } = new();
    /// <summary>k×k Pearson r, row-major aligned to <see cref="Labels"/>.</summary>
    public List<List<double>> R { get; set; } = new();
    /// <summary>k×k two-sided Pearson p, row-major aligned to <see cref="Labels"/>.</summary>
    public List<List<double>> P { get; set; } = new();
    /// <summary>
    /// A single count shared by the whole matrix, not a count per variable pair.
    /// </summary>
    public long N { get; set; }
}

/// <summary>
/// OLS dot-and-whisker payload.
/// </summary>
public sealed class RegressionResult
{
    public string DepLabel { get; set; } = "";
    public List<string> PredLabels { get; set; } = new();
    /// <summary>
    /// One entry per model term; each term carries its own estimate, error, test and interval, so
    /// the dot-and-whisker plot draws from Terms alone.
    /// </summary>
    public List<RegressionTerm> Terms { get; set; } = new();
    public double R2 { get; set; }
    public double AdjR2 { get; set; }
    public double F { get; set; }
    /// <summary>
    /// p-value of the overall F statistic in F.
    /// </summary>
    public double FP { get; set; }
    public long N { get; set; }
}

public sealed class RegressionTerm
{
    public string Name { get; set; } = "";
    public double B { get; set; }
    public double Se { get; set; }
    public double T { get; set; }
    public double P { get; set; }
    /// <summary>
    /// Standardized coefficient, kept next to the raw B so both scales can be shown.
    /// </summary>
    public double BetaStd { get; set; }
    /// <summary>
    /// Lower and upper ends of the interval drawn as the whisker around B.
    /// </summary>
    public double CiLo { get; set; }
    public double CiHi { get; set; }
}

public sealed class ChiSquareResult
{
    public string RowVar { get; set; } = "";
    public string ColVar { get; set; } = "";
    public List<string> RowLabels { get; set; } = new();
    public List<string> ColLabels { get; set; } = new();
    /// <summary>
    /// Observed and Expected share one shape, RowLabels by ColLabels, so cells can be compared
    /// position by position.
    /// </summary>
    public List<List<double>> Observed { get; set; } = new();
    public List<List<double>> Expected { get; set; } = new();
    public double Chi2 { get; set; }
    public int Df { get; set; }
    public double P { get; set; }
    /// <summary>
    /// Typed double, unlike the long N used elsewhere, so the table total can hold a non-integral
    /// value.
    /// </summary>
    public double N { get; set; }
    /// <summary>
    /// Optional free-text remark shown with the test result.
    /// </summary>
    public string? TestNote { get; set; }
    public int TruncatedRows { get; set; }
    public int TruncatedCols { get; set; }
}

public sealed class AnovaResult
{
    public string FactorLabel { get; set; } = "";
    public string ResponseLabel { get; set; } = "";
    /// <summary>
    /// Per-level descriptive statistics, one AnovaGroup per level of the factor.
    /// </summary>
    public List<AnovaGroup> Groups { get; set; } = new();
    /// <summary>
    /// Sum-of-squares split of the one-way ANOVA, with degrees of freedom and mean squares
    /// alongside so the renderer can show the full table.
    /// </summary>
    public double SsBetween { get; set; }
    public double SsWithin { get; set; }
    public double SsTotal { get; set; }
    public int DfBetween { get; set; }
    public int DfWithin { get; set; }
    public double MsBetween { get; set; }
    public double MsWithin { get; set; }
    public double F { get; set; }
    public double P { get; set; }
}

public sealed class AnovaGroup
{
    public string Label { get; set; } = "";
    public long N { get; set; }
    public double Mean { get; set; }
    public double Sd { get; set; }
}

/// <summary>
/// Descriptive summary payload: one SummaryGroup per group, or a single group when no grouping is
/// set.
/// </summary>
public sealed class SummaryResult
{
    public List<SummaryGroup> Groups { get; set; } = new();
    public string MeasureLabel { get; set; } = "";
    public string? GroupLabel { get; set; }
    public bool Weighted { get; set; }
}

public sealed class SummaryGroup
{
    public string Label { get; set; } = "";
    public long N { get; set; }
    public double Mean { get; set; }
    public double Sd { get; set; }
    public double Median { get; set; }
    public double Q1 { get; set; }
    public double Q3 { get; set; }
    public double Min { get; set; }
    public double Max { get; set; }
    /// <summary>95% confidence interval of the mean.</summary>
    public double CiLo { get; set; }
    public double CiHi { get; set; }
    /// <summary>Kish effective sample size of a weighted group; NaN when unweighted.</summary>
    public double EffectiveN { get; set; }
}

public sealed class FreqResult
{
    public List<FreqCategory> Categories { get; set; } = new();
    /// <summary>
    /// Typed double so weighted frequencies can be reported.
    /// </summary>
    public double N { get; set; }
    public string VariableLabel { get; set; } = "";
    /// <summary>
    /// Stored on its own instead of being read from Categories.Count.
    /// </summary>
    public int CategoryCount { get; set; }
}

public sealed class FreqCategory
{
    public string Label { get; set; } = "";
    public double Count { get; set; }
    public double Percent { get; set; }
    public double Cumulative { get; set; }
    /// <summary>
    /// Count of source categories folded into this entry.
    /// </summary>
    public int MergedCategories { get; set; }
}

/// <summary>Series of a measure across ordered time points.</summary>
public sealed class TrendResult
{
    public string ValueLabel { get; set; } = "Value";
    public string TimeLabel { get; set; } = "";
    public List<string> TimeLabels { get; set; } = new();
    public List<TrendSeries> Series { get; set; } = new();
    public int TruncatedSeries { get; set; }
}

/// <summary>
/// One series, each list aligned to TrendResult.TimeLabels; NaN marks a missing time point.
/// </summary>
public sealed class TrendSeries
{
    public string Label { get; set; } = "";
    public List<double> Values { get; set; } = new();
    /// <summary>
    /// Indexed and MovingAverage hold one value per time label, like Values.
    /// </summary>
    public List<double> Indexed { get; set; } = new();
    public List<double> MovingAverage { get; set; } = new();
    /// <summary>Rank among the series at each time point, 1 for the largest, 0 when missing.</summary>
    public List<int> Rank { get; set; } = new();
    /// <summary>
    /// Whole-series scalars, one per series, not per time point.
    /// </summary>
    public double Change { get; set; }
    public double Cagr { get; set; }
}

/// <summary>Per-category start/end comparison.</summary>
public sealed class CompareResult
{
    public List<CompareItem> Items { get; set; } = new();
    public string CategoryLabel { get; set; } = "";
    public string ValueLabel { get; set; } = "";
    public string? StartLabel { get; set; }
    public string? EndLabel { get; set; }
    /// <summary>
    /// Optional reference value; null when no target is set.
    /// </summary>
    public double? Target { get; set; }
}

public sealed class CompareItem
{
    public string Label { get; set; } = "";
    public double Start { get; set; }
    public double End { get; set; }
    /// <summary>
    /// Nullable extras beside Start and End for each item.
    /// </summary>
    public double? Left { get; set; }
    public double? Right { get; set; }
}

public sealed class ConcentrationResult
{
    /// <summary>
    /// Lorenz curve as (Pop, Val) pairs, where Pop is the population share and Val the value share,
    /// drawn in list order.
    /// </summary>
    public List<LorenzPoint> Curve { get; set; } = new();
    public List<ConcentrationGroup> Groups { get; set; } = new();
    public string ValueLabel { get; set; } = "Value";
    /// <summary>
    /// Gini for all data together; each ConcentrationGroup carries its own.
    /// </summary>
    public double OverallGini { get; set; }
    public string? GroupLabel { get; set; }
    public bool Weighted { get; set; }
}

public sealed class LorenzPoint
{
    public double Pop { get; set; }
    public double Val { get; set; }
}

public sealed class ConcentrationGroup
{
    public string Label { get; set; } = "";
    public double Gini { get; set; }
}

public sealed class QuantileResult
{
    /// <summary>
    /// A plain array rather than a List, starting empty, so it serializes as a JSON array even when
    /// no deciles were computed.
    /// </summary>
    public double[] OverallDeciles { get; set; } = System.Array.Empty<double>();
    public List<QuantileGroup> Groups { get; set; } = new();
    public string ValueLabel { get; set; } = "Value";
    public string? GroupLabel { get; set; }
    public bool Weighted { get; set; }
}

public sealed class QuantileGroup
{
    public string Label { get; set; } = "";
    public double P10 { get; set; }
    public double P50 { get; set; }
    public double P90 { get; set; }
    public double R9010 { get; set; }
    public double R9050 { get; set; }
}

public sealed class PcaResult
{
    /// <summary>
    /// ExplainedPct follows the order of Eigenvalues, one percentage per component.
    /// </summary>
    public double[] Eigenvalues { get; set; } = System.Array.Empty<double>();
    public double[] ExplainedPct { get; set; } = System.Array.Empty<double>();
    /// <summary>Loadings: one row per retained variable, one column per retained PC.</summary>
    public double[][] Loadings { get; set; } = System.Array.Empty<double[]>();
    /// <summary>The retained variables' labels – the biplot arrows.</summary>
    public string[] VarLabels { get; set; } = System.Array.Empty<string>();
    public List<PcaPoint> Scores { get; set; } = new();
    /// <summary>Group labels referenced by <see cref="PcaPoint.Group"/>.</summary>
    public string[] Groups { get; set; } = System.Array.Empty<string>();
    public string? GroupLabel { get; set; }
}

public sealed class PcaPoint
{
    public double PC1 { get; set; }
    public double PC2 { get; set; }
    /// <summary>
    /// Index into PcaResult.Groups instead of a repeated label; with Groups ["A","B"], a value of 1
    /// means "B".
    /// </summary>
    public int Group { get; set; }
}

public sealed class ClusterResult
{
    public List<ClusterPoint> Points { get; set; } = new();
    /// <summary>
    /// One array of coordinates per cluster, so list length matches K.
    /// </summary>
    public List<double[]> Centroids { get; set; } = new();
    public int K { get; set; }
    public int VariableCount { get; set; }
    /// <summary>
    /// Share of variance kept by the projection used for plotting.
    /// </summary>
    public double RetainedVariance { get; set; }
    public double Inertia { get; set; }
}

public sealed class ClusterPoint
{
    public double PC1 { get; set; }
    public double PC2 { get; set; }
    /// <summary>
    /// Cluster index of the point; it matches the position of its centroid in Centroids.
    /// </summary>
    public int Cluster { get; set; }
}

public sealed class DendrogramResult
{
    /// <summary>
    /// Null when there is no tree to draw.
    /// </summary>
    public DendroNode? Root { get; set; }
}

/// <summary>
/// Binary tree node. Left and Right are null on nodes with no children. Height is the merge level
/// at which the node is drawn.
/// </summary>
public sealed class DendroNode
{
    public string? Label { get; set; }
    public double Height { get; set; }
    public DendroNode? Left { get; set; }
    public DendroNode? Right { get; set; }
}

public sealed class SpatialResult
{
    public List<SpatialUnit> Units { get; set; } = new();
    public string ValueLabel { get; set; } = "Value";
    public string WeightsLabel { get; set; } = "";
    public double MoranI { get; set; }
    public string? RegionLabel { get; set; }
}

public sealed class SpatialUnit
{
    public string Label { get; set; } = "";
    public double Value { get; set; }
    public double Lat { get; set; }
    public double Lon { get; set; }
    /// <summary>
    /// Z, Lag and Quadrant together place each unit on a Moran scatter plot.
    /// </summary>
    public double Z { get; set; }
    public double Lag { get; set; }
    public int Quadrant { get; set; }
    public double LocalI { get; set; }
}

public sealed class NetworkResult
{
    public List<string> Nodes { get; set; } = new();
    public List<string> Sources { get; set; } = new();
    public List<string> Targets { get; set; } = new();
    /// <summary>Source × target flow totals, rows aligned to <see cref="Sources"/>.</summary>
    public List<List<double>> Matrix { get; set; } = new();
    public List<NetworkLink> Links { get; set; } = new();
    public List<NetworkNodeMetric> Metrics { get; set; } = new();
    public double TotalFlow { get; set; }
    public string ValueLabel { get; set; } = "Flow";
    public string? FromLabel { get; set; }
    public string? ToLabel { get; set; }
    /// <summary>
    /// Chi-square test fields, the same layout as ChiSquareResult, applied to the flow matrix.
    /// </summary>
    public double Chi2 { get; set; }
    public int Df { get; set; }
    public double P { get; set; }
    public string? TestNote { get; set; }
}

public sealed class NetworkLink
{
    /// <summary>
    /// From and To are integer positions, not labels, which keeps each link small when serialized.
    /// </summary>
    public int From { get; set; }
    public int To { get; set; }
    public double Weight { get; set; }
}

public sealed class NetworkNodeMetric
{
    public string Label { get; set; } = "";
    public double OutStrength { get; set; }
    public double InStrength { get; set; }
    public double NetFlow { get; set; }
    /// <summary>
    /// Per-node centrality score reported alongside the flow strengths.
    /// </summary>
    public double PageRank { get; set; }
}

public sealed class MapResult
{
    /// <summary>Per join-key feature values.</summary>
    public List<MapFeatureValue> Features { get; set; } = new();
    public string? FeatureLabel { get; set; }
    public string ValueLabel { get; set; } = "Value";
    public string? Value2Label { get; set; }
}

public sealed class MapFeatureValue
{
    public string Key { get; set; } = "";
    /// <summary>
    /// Not nullable, so a figure with no second value still sends a number; Value2Label is what is
    /// nullable.
    /// </summary>
    public double Value { get; set; }
    public double Value2 { get; set; }
}

/// <summary>The boundary file's polygons, keyed by a property value for the map to draw
/// background shapes. Flat and primitive so it serializes as plain arrays.</summary>
public sealed class FigureGeometry
{
    /// <summary>
    /// One entry per boundary shape. Map values are matched to these shapes through Key.
    /// </summary>
    public List<FigureGeoFeature> Features { get; set; } = new();
}

public sealed class FigureGeoFeature
{
    public string Key { get; set; } = "";

    /// <summary>
    /// A feature may have several rings. Each ring is an array of points, and each point is a
    /// double[] of coordinates, so one square ring is a double[][] of five two-element arrays.
    /// </summary>
    public List<double[][]> Rings { get; set; } = new();
}
