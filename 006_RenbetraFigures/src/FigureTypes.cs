/*
 * Holds the static catalogue of figure types, grouped into families and tagged with the analysis
 * modes that offer them, and answers lookups against it. BuildTypes fills Types once from a tuple
 * table, Unavailable hides some listed ids, and IsOffered combines both with a mode, so
 * FamiliesForMode, TypesForFamilyInMode and FirstTypeForMode list only types that can be chosen.
 * Families sets the order in which families and their types come out. SupportsWeighting and
 * VariantTitle map a type or family id to a flag or a control label. All lookups match strings
 * exactly and case-sensitively, and unknown ids give false, null, the id itself or an empty string
 * instead of throwing.
 */
namespace Renbetra.Figures;

/// <summary>Metadata for a figure type or family.</summary>
public static class FigureTypes
{
    /// <summary>
    /// Static initializers run in textual order, so this runs before Unavailable, Modes and
    /// Families are assigned. BuildTypes must not read those fields, because they would still be
    /// null at that point.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, FigureTypeInfo> Types = BuildTypes();

    /// <summary>
    /// Type IDs that are listed but not available.
    /// </summary>
    public static readonly IReadOnlySet<string> Unavailable = new HashSet<string>(StringComparer.Ordinal)
    {
        "dot", "range", "arrow", "slope", "bullet", "pyramid", "line-ci", "likert"
    };

    /// <summary>
    /// A type must be catalogued and also absent from Unavailable. For example, "likert" is in
    /// Types but also in Unavailable, so it returns false, and an unknown id such as "pie" fails
    /// the first check. Every type of the "compare" family is in Unavailable, so that family is
    /// never offered in any mode.
    /// </summary>
    public static bool IsAvailable(string type) => Types.ContainsKey(type) && !Unavailable.Contains(type);

    /// <summary>
    /// Reads the family from the type's own tuple row, not from the Families lists. The two sources
    /// agree for every catalogued type and have to be edited together. Returns null for an unknown
    /// id.
    /// </summary>
    public static string? FamilyOf(string type) => Types.TryGetValue(type, out var info) ? info.Family : null;

    /// <summary>
    /// Falls back to the raw id, so an unknown type still yields some text.
    /// </summary>
    public static string LabelOf(string type) => Types.TryGetValue(type, out var info) ? info.Label : type;

    /// <summary>
    /// An unknown id gives an empty description.
    /// </summary>
    public static string DescriptionOf(string type) => Types.TryGetValue(type, out var info) ? info.Description : "";

    /// <summary>
    /// Scans Families linearly with ordinal equality and returns null when no family has this id.
    /// </summary>
    public static FigureFamilyInfo? Family(string id) => Families.FirstOrDefault(f => f.Id == id);

    /// <summary>
    /// True when the type produces totals that a weighting variable can adjust.
    /// </summary>
    public static bool SupportsWeighting(string type)
    {
        // These ids are tested before their family because their families (summary, stats, dist)
        // are not in the switch below. As a result "ci" and "boxplot" return true, while "anova",
        // "regression" and "histogram" from the same families return false.
        if (type is "freq" or "chi-square" or "summary" or "ci" or "boxplot")
        {
            return true;
        }
        // An unknown type arrives here with a null family and falls to false. Example:
        // "columns-stacked" has family "column" and returns true, while "scatter" has family
        // "point", which is not listed, and returns false.
        return FamilyOf(type) switch
        {
            "column" or "matrix" or "change" or "bar" or "map" or "line" or "part" or "table" or "tline"
                or "network" or "metrics" or "concentration" or "quantile" => true,
            _ => false
        };
    }

    /// <summary>
    /// Families offering at least one type compatible with the mode.
    /// </summary>
    public static IEnumerable<FigureFamilyInfo> FamiliesForMode(AnalysisMode mode) =>
        Families.Where(f => f.Types.Any(t => IsOffered(t, mode)));

    /// <summary>
    /// Types within a family that are offered in the mode.
    /// </summary>
    public static IEnumerable<FigureTypeInfo> TypesForFamilyInMode(string family, AnalysisMode mode)
    {
        // This is an iterator, so the family lookup runs only when the caller starts enumerating.
        // An unknown family then yields nothing rather than throwing.
        if (Family(family) is not { } group)
        {
            yield break;
        }
        foreach (var id in group.Types)
        {
            // Types within one family can differ here. For example, in Tab mode "likert" in the
            // "bar" family is skipped as unavailable while its siblings are returned.
            if (IsOffered(id, mode))
            {
                // The indexer cannot miss because IsOffered has already required the id to be a
                // key of Types.
                yield return Types[id];
            }
        }
    }

    /// <summary>
    /// First offered figure type for the mode, in family order.
    /// </summary>
    public static string? FirstTypeForMode(AnalysisMode mode)
    {
        // Families are visited in Families order, so the earliest listed family with an offered
        // type wins. For Spatial that is "map", listed before "spatial-stat", which gives
        // "choropleth". For Rel it is "point", which gives "scatter".
        foreach (var family in FamiliesForMode(mode))
        {
            foreach (var id in family.Types)
            {
                // The check is repeated because a family qualifies when any one of its types is
                // offered, and its earlier entries may be unavailable or belong to another mode.
                if (IsOffered(id, mode))
                {
                    return id;
                }
            }
        }
        // Reached only when no family offers a type in this mode.
        return null;
    }

    /// <summary>
    /// The order of the two checks matters. IsAvailable first confirms the key exists, so the Types
    /// indexer is never reached for an id missing from Types, including one listed in a Families
    /// entry; otherwise it would throw KeyNotFoundException.
    /// </summary>
    private static bool IsOffered(string type, AnalysisMode mode) =>
        IsAvailable(type) && Types[type].Modes.Contains(mode);

    /// <summary>
    /// Label for the variant control within a family.
    /// </summary>
    public static string VariantTitle(string family) => family switch
    {
        "map" => "Representation",
        "network" => "Diagram",
        "stats" => "Method",
        "summary" => "Statistic",
        "metrics" => "Metric",
        "dist" => "Plot",
        "cluster" or "reduction" => "Method",
        "concentration" or "quantile" => "View",
        "spatial-stat" => "Map",
        "compare" or "point" or "tline" or "line" or "change" => "Type",
        _ => "Variant"
    };

    /// <summary>
    /// Turns the tuple table into the id-keyed dictionary behind Types. Each row gives, in order,
    /// the id, family, label, variant name, the modes that offer the type and a description. For a
    /// type to be listed by mode, its family must match an id in Families and the id must appear in
    /// that family's type list.
    /// </summary>
    private static Dictionary<string, FigureTypeInfo> BuildTypes()
    {
        var modeSets = new[]
        {
            // Column
            ("columns", "column", "Column", "Simple", new[] { AnalysisMode.Tab }, "Single measure compared across categories as vertical bars."),
            ("columns-grouped", "column", "Grouped columns", "Grouped", new[] { AnalysisMode.Tab }, "Compares several series side by side within each category."),
            ("columns-stacked", "column", "Stacked columns", "Stacked", new[] { AnalysisMode.Tab }, "Stacks series within each bar to show totals and composition."),
            // Bars
            ("bars", "bar", "Bar", "Simple", new[] { AnalysisMode.Tab }, "Single measure across categories as horizontal bars."),
            ("bars-grouped", "bar", "Grouped bars", "Grouped", new[] { AnalysisMode.Tab }, "Horizontal bars grouping several series per category."),
            ("bars-stacked", "bar", "Stacked bars", "Stacked", new[] { AnalysisMode.Tab }, "Horizontal stacked bars showing totals and their parts."),
            ("likert", "bar", "Likert / diverging", "Likert", new[] { AnalysisMode.Tab }, "Diverging stacked bars for agree/disagree scales, centred on neutral."),
            // Line & Area
            ("line", "line", "Line", "Line", new[] { AnalysisMode.Tab }, "Tracks one or more series across an ordered axis."),
            ("line-ci", "line", "Line + CI band", "CI band", new[] { AnalysisMode.Tab }, "Line with a shaded 95% confidence band around the estimate."),
            ("line-multiples", "line", "Line (small multiples)", "Multiples", new[] { AnalysisMode.Tab }, "One small line chart per series for easy comparison."),
            ("area", "line", "Area", "Area", new[] { AnalysisMode.Tab }, "Filled line emphasising magnitude over the axis."),
            ("area-stacked", "line", "Stacked area", "Stacked area", new[] { AnalysisMode.Tab }, "Stacked areas showing how parts add to a total over time."),
            // Points
            ("scatter", "point", "Scatter", "Scatter", new[] { AnalysisMode.Rel }, "Relationship between two variables, with an optional fit line."),
            ("bubble", "point", "Bubble", "Bubble", new[] { AnalysisMode.Rel }, "Scatter with a third variable encoded as point size."),
            ("dot", "point", "Dot plot", "Dot", new[] { AnalysisMode.Tab }, "Ranked values as dots on a common scale."),
            // Comparison
            ("range", "compare", "Range (dumbbell)", "Range", new[] { AnalysisMode.Tab }, "Dumbbell marks showing the gap between two points."),
            ("arrow", "compare", "Arrow / change", "Arrow", new[] { AnalysisMode.Tab }, "Arrows showing the direction and size of change."),
            ("slope", "compare", "Slope", "Slope", new[] { AnalysisMode.Tab }, "Connects start and end values to reveal rank shifts."),
            ("bullet", "compare", "Bullet (KPI)", "Bullet", new[] { AnalysisMode.Tab }, "Compact gauge of a measure against its target."),
            ("pyramid", "compare", "Population pyramid", "Pyramid", new[] { AnalysisMode.Tab }, "Back-to-back bars comparing two groups across ordered bands."),
            // Part-to-whole
            ("donut", "part", "Donut", "Donut", new[] { AnalysisMode.Tab }, "Part-to-whole shares of a single total."),
            // Matrix
            ("heatmap", "matrix", "Heatmap", "Heatmap", new[] { AnalysisMode.Tab }, "Colour-encoded grid of one measure across two categories."),
            // Map
            ("choropleth", "map", "Choropleth", "Choropleth", new[] { AnalysisMode.Spatial }, "Regions from a GeoJSON boundary file shaded by a measure."),
            ("symbol", "map", "Symbol / bubble map", "Symbols", new[] { AnalysisMode.Spatial }, "Sized symbols at region centroids encoding a measure."),
            // Network
            ("chord", "network", "Chord", "Chord", new[] { AnalysisMode.Net }, "Directed flows between entities arranged in a ring."),
            ("sankey", "network", "Sankey", "Sankey", new[] { AnalysisMode.Net }, "Flows across stages, widths proportional to volume."),
            // Table
            ("table", "table", "Crosstab", "Crosstab", new[] { AnalysisMode.Tab }, "Cross-tabulated values with row and column totals."),
            // Statistics
            ("corr-matrix", "stats", "Correlation matrix", "Correlation", new[] { AnalysisMode.Rel }, "Pairwise Pearson correlations with significance stars."),
            ("regression", "stats", "Regression results", "Regression", new[] { AnalysisMode.Rel }, "OLS coefficients, standard errors and model fit."),
            ("chi-square", "stats", "Chi-square test", "Chi-square", new[] { AnalysisMode.Rel }, "Contingency table with expected counts and a chi-square test."),
            ("splom", "stats", "Scatterplot matrix", "Scatter matrix", new[] { AnalysisMode.Rel }, "Scatter matrix pairing every variable, with correlations."),
            ("forest", "stats", "Forest plot", "Forest", new[] { AnalysisMode.Rel }, "Standardised regression coefficients with 95% intervals."),
            // Distribution
            ("histogram", "dist", "Histogram", "Histogram", new[] { AnalysisMode.Tab }, "Distribution of one variable across value bins, with an optional normal fit; one panel per group."),
            ("boxplot", "dist", "Box plot", "Box plot", new[] { AnalysisMode.Tab }, "Quartiles, median and outliers for each group."),
            ("violin", "dist", "Violin", "Violin", new[] { AnalysisMode.Tab }, "Kernel-density shape of each group's distribution."),
            ("ridgeline", "dist", "Ridgeline", "Ridgeline", new[] { AnalysisMode.Tab }, "Overlapping density curves comparing groups."),
            // Summary statistics (tabular)
            ("summary", "summary", "Summary statistics", "Summary", new[] { AnalysisMode.Tab }, "Descriptive statistics (n, mean, SD, quartiles) per group."),
            ("ci", "summary", "Confidence intervals", "Conf. intervals", new[] { AnalysisMode.Tab }, "Group means with their 95% confidence intervals."),
            ("anova", "summary", "ANOVA", "ANOVA", new[] { AnalysisMode.Tab }, "Tests whether group means differ, with an F statistic."),
            ("freq", "summary", "Frequency distribution", "Frequency", new[] { AnalysisMode.Tab }, "Counts, percentages and cumulative percentages for one categorical variable."),
            // Network metrics
            ("centrality", "metrics", "Centrality table", "Centrality", new[] { AnalysisMode.Net }, "Per-node strength, net flow and PageRank."),
            ("flow-matrix", "metrics", "Flow matrix", "Flow matrix", new[] { AnalysisMode.Net }, "Origin-to-destination flows with margins and net balance."),
            ("net-summary", "metrics", "Network summary", "Summary", new[] { AnalysisMode.Net }, "Headline network metrics and notable flows."),
            ("transition", "metrics", "Transition matrix", "Transition", new[] { AnalysisMode.Net }, "Stage-to-stage flow matrix, with a chi-square test when the flows are row counts."),
            // Time series
            ("indexed", "tline", "Indexed to 100", "Indexed", new[] { AnalysisMode.Trend }, "Series rebased to 100 to compare relative change."),
            ("trend-multi", "tline", "Multi-line trend", "Multi-line", new[] { AnalysisMode.Trend }, "Several series tracked across survey waves."),
            ("ma", "tline", "Moving average", "Moving avg", new[] { AnalysisMode.Trend }, "A noisy series smoothed by a moving average."),
            ("bump", "tline", "Bump / rank", "Bump", new[] { AnalysisMode.Trend }, "Rank of each entity over time."),
            // Change between two periods
            ("change-bars", "change", "Change bars", "Change Δ", new[] { AnalysisMode.Trend }, "Diverging bars of change between two periods."),
            ("cagr-arrow", "change", "Growth arrows", "Growth", new[] { AnalysisMode.Trend }, "Arrows showing growth between two periods."),
            // Inequality
            ("lorenz", "concentration", "Lorenz curve", "Lorenz", new[] { AnalysisMode.Ineq }, "Cumulative share of the values against population, with the Gini."),
            ("gini-bars", "concentration", "Gini by group", "Gini", new[] { AnalysisMode.Ineq }, "Gini coefficient compared across groups."),
            ("decile-share", "quantile", "Decile shares", "Deciles", new[] { AnalysisMode.Ineq }, "Share of the total held by each decile."),
            ("quantile-compare", "quantile", "Quantile compare", "Quantiles", new[] { AnalysisMode.Ineq }, "P10 to P90 spread and median by group."),
            ("p-ratio", "quantile", "Percentile ratios", "Ratios", new[] { AnalysisMode.Ineq }, "Percentile ratios summarising the gap between high and low values."),
            // Multivariate
            ("pca-biplot", "reduction", "PCA biplot", "Biplot", new[] { AnalysisMode.Multi }, "Component scores and variable loadings on two axes."),
            ("scree", "reduction", "Scree plot", "Scree", new[] { AnalysisMode.Multi }, "Variance explained by each principal component."),
            ("loadings", "reduction", "Loadings", "Loadings", new[] { AnalysisMode.Multi }, "How strongly each variable loads on each component."),
            ("dendrogram", "cluster", "Dendrogram", "Dendrogram", new[] { AnalysisMode.Multi }, "Hierarchical clustering of groups by similarity."),
            ("cluster-scatter", "cluster", "Cluster scatter", "Clusters", new[] { AnalysisMode.Multi }, "k-means clusters of the standardized variables, shown on the first two components."),
            // Spatial statistics
            ("moran", "spatial-stat", "Moran scatter", "Moran", new[] { AnalysisMode.Spatial }, "Values against their spatial lag, with Moran's I."),
            ("lisa", "spatial-stat", "Moran quadrant map", "Quadrants", new[] { AnalysisMode.Spatial }, "Each unit classed by the sign of its value and its neighbours' average; a descriptive map without a significance test."),
            // Multivariate maps
            ("bivariate", "map", "Bivariate map", "Bivariate", new[] { AnalysisMode.Spatial }, "Regions coloured by two variables on a 3x3 scheme."),
            ("cartogram", "map", "Cartogram", "Cartogram", new[] { AnalysisMode.Spatial }, "Regions sized by one measure and coloured by another.")
        };

        // Uses the default string comparer, which is ordinal and case-sensitive, the same matching
        // the Unavailable set uses.
        var dictionary = new Dictionary<string, FigureTypeInfo>();
        foreach (var (id, family, label, variant, modes, description) in modeSets)
        {
            // Assigning through the indexer means a repeated id silently replaces the earlier row
            // instead of throwing as Add would, so ids have to be kept unique by hand.
            dictionary[id] = new FigureTypeInfo(id, family, label, variant, modes, description);
        }
        return dictionary;
    }

    /// <summary>
    /// Pairs each of the seven modes with a title and description. The mode filters above rely on
    /// each type's Modes array in Types, not on this list.
    /// </summary>
    public static readonly IReadOnlyList<FigureModeInfo> Modes = new FigureModeInfo[]
    {
        new(AnalysisMode.Tab, "Tabulation", "Aggregate measures across categorical dimensions"),
        new(AnalysisMode.Rel, "Relationship", "Correlation, regression & chi-square between variables"),
        new(AnalysisMode.Net, "Network", "Flows and connections: chord, Sankey, centrality"),
        new(AnalysisMode.Trend, "Trend", "Longitudinal change across survey waves"),
        new(AnalysisMode.Ineq, "Inequality", "Lorenz, Gini, quantile shares & ratios"),
        new(AnalysisMode.Multi, "Multivariate", "PCA, factor loadings & clustering"),
        new(AnalysisMode.Spatial, "Spatial", "Maps and spatial statistics: choropleth and symbol maps, Moran's I, Moran quadrant maps")
    };

    /// <summary>
    /// The order of this list sets the order of FamiliesForMode and so decides which type
    /// FirstTypeForMode returns. Each type list sets the order within its family. The third
    /// argument can differ from the id: "tline" passes "trend" and "change" passes "compare".
    /// Family and FamilyOf compare against the first argument, not the third.
    /// </summary>
    public static readonly IReadOnlyList<FigureFamilyInfo> Families = new FigureFamilyInfo[]
    {
        new("column", "Columns", "column", new[] { "columns", "columns-grouped", "columns-stacked" }),
        new("bar", "Bars", "bar", new[] { "bars", "bars-grouped", "bars-stacked", "likert" }),
        new("line", "Lines & area", "line", new[] { "line", "line-ci", "line-multiples", "area", "area-stacked" }),
        new("dist", "Distribution", "dist", new[] { "histogram", "boxplot", "violin", "ridgeline" }),
        new("point", "Points", "point", new[] { "scatter", "bubble", "dot" }),
        new("compare", "Comparison", "compare", new[] { "range", "arrow", "slope", "bullet", "pyramid" }),
        new("part", "Part-to-whole", "part", new[] { "donut" }),
        new("matrix", "Matrix", "matrix", new[] { "heatmap" }),
        new("stats", "Statistics", "stats", new[] { "corr-matrix", "regression", "chi-square", "splom", "forest" }),
        new("network", "Network", "network", new[] { "chord", "sankey" }),
        new("metrics", "Net. metrics", "metrics", new[] { "centrality", "flow-matrix", "net-summary", "transition" }),
        new("map", "Maps", "map", new[] { "choropleth", "symbol", "bivariate", "cartogram" }),
        new("table", "Table", "table", new[] { "table" }),
        new("summary", "Summary", "summary", new[] { "summary", "ci", "anova", "freq" }),
        new("tline", "Trends", "trend", new[] { "indexed", "trend-multi", "ma", "bump" }),
        new("change", "Change", "compare", new[] { "change-bars", "cagr-arrow" }),
        new("concentration", "Concentration", "ineq", new[] { "lorenz", "gini-bars" }),
        new("quantile", "Quantiles", "quantile", new[] { "decile-share", "quantile-compare", "p-ratio" }),
        new("reduction", "Reduction", "pca", new[] { "pca-biplot", "scree", "loadings" }),
        new("cluster", "Clustering", "cluster", new[] { "dendrogram", "cluster-scatter" }),
        new("spatial-stat", "Spatial stats", "spatial", new[] { "moran", "lisa" })
    };
}
