/*
 * Turns a figure request into plotting numbers by querying a Parquet file through an in-memory
 * DuckDB connection that is opened for each call. ComputeAsync picks a routine from the figure
 * type's family. Each routine builds SQL over read_parquet and either lets DuckDB aggregate or
 * reads raw arrays and passes them to FigureMath. Category values travel as text and are turned
 * into display names by CategoryKeys, and grouped lookups are keyed by those names so that cells
 * line up with axis labels. Optional survey weights flow through AggExpression, CountExpression
 * and the weighted fetchers. Domain errors come back as failed results, and a successful result is
 * then stamped with row counts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Renbetra.Figures;
using DuckDB.NET.Data;
using MathNet.Numerics;

namespace Renbetra.Figures.Compute;

/// <summary>
/// Reads columns from a Parquet file through DuckDB and computes a figure's plotting numbers.
/// </summary>
public sealed class FigureComputeService
{
    /// <summary>Compute everything the figure needs and return a typed value; uncomputable requests come back as a failed result.</summary>
    public async Task<FigureComputeResult> ComputeAsync(string parquetPath, FigureComputeRequest request, CancellationToken cancellationToken = default)
    {
        // The catch clauses below turn FigureComputeException, ArgumentException,
        // ArithmeticException and NonConvergenceException into FigureComputeResult.Failed. This
        // covers both the throws inside the routines and the weight check. Exceptions of any other
        // type propagate to the caller.
        try
        {
            // Each call gets its own database that lives only in memory, and every query rereads
            // the Parquet file through read_parquet. The using declaration disposes the connection
            // on every exit, including the early Failed returns inside the switch.
            using var connection = new DuckDBConnection("Data Source=:memory:");
            await connection.OpenAsync(cancellationToken);

            // A type with no known family becomes the empty string. It then falls through to the
            // default case and fails with the "not available yet" message rather than throwing.
            var family = FigureTypes.FamilyOf(request.Type) ?? "";
            // This result collects Notes from the routines that cap axes. The stats and summary
            // branches replace it wholesale with the result they build themselves.
            var result = new FigureComputeResult { Type = request.Type };

            // Weights are checked once, before any routine aggregates over them. A negative
            // minimum throws FigureComputeException, which the catch below turns into a failed
            // result.
            if (!string.IsNullOrWhiteSpace(request.WeightColumn))
                await ValidateWeightsAsync(connection, parquetPath, request.WeightColumn, cancellationToken);

            // Most families fill one typed slot on the shared result and pass result.Notes, so
            // that truncation messages from several axes end up in one list.
            switch (family)
            {
                case "column": case "bar": case "line": case "part":
                    result.Cube = await ComputeCubeAsync(connection, parquetPath, request, result.Notes, cancellationToken); break;
                case "matrix":
                    result.Heat = await ComputeHeatAsync(connection, parquetPath, request, result.Notes, cancellationToken); break;
                case "table":
                    result.Crosstab = await ComputeCrosstabAsync(connection, parquetPath, request, result.Notes, cancellationToken); break;
                case "dist":
                    result.Distribution = await ComputeDistributionAsync(connection, parquetPath, request, cancellationToken); break;
                case "point":
                    result.Scatter = await ComputeScatterAsync(connection, parquetPath, request, cancellationToken); break;
                case "stats":
                    result = await ComputeStatsAsync(connection, parquetPath, request, cancellationToken); break;
                case "summary":
                    result = await ComputeSummaryFamilyAsync(connection, parquetPath, request, cancellationToken); break;
                case "change": case "tline":
                    result.Trend = await ComputeTrendAsync(connection, parquetPath, request, result.Notes, cancellationToken); break;
                case "concentration":
                    result.Concentration = await ComputeConcentrationAsync(connection, parquetPath, request, cancellationToken); break;
                case "quantile":
                    result.Quantiles = await ComputeQuantileAsync(connection, parquetPath, request, cancellationToken); break;
                case "reduction":
                    result.Pca = await ComputePcaAsync(connection, parquetPath, request, cancellationToken); break;
                case "cluster":
                    // Within the cluster family only the "dendrogram" type builds a tree. Every
                    // other cluster type runs k-means with a PCA projection.
                    if (request.Type == "dendrogram")
                        result.Dendrogram = await ComputeDendrogramAsync(connection, parquetPath, request, cancellationToken);
                    else
                        result.Cluster = await ComputeClusterAsync(connection, parquetPath, request, cancellationToken);
                    break;
                case "spatial-stat":
                    // Only the "moran" and "lisa" types are computed. Any other spatial-stat type
                    // returns a failed result straight away, and that result skips the row count.
                    switch (request.Type)
                    {
                        case "moran": case "lisa":
                            result.Spatial = await ComputeSpatialAsync(connection, parquetPath, request, cancellationToken); break;
                        default:
                            return FigureComputeResult.Failed(request.Type, FigureTypes.LabelOf(request.Type) + " is not available yet.");
                    }
                    break;
                case "network":
                case "metrics":
                    result.Network = await ComputeNetworkAsync(connection, parquetPath, request, cancellationToken); break;
                case "map":
                    result.Map = await ComputeMapAsync(connection, parquetPath, request, cancellationToken); break;
                default:
                    return FigureComputeResult.Failed(request.Type, FigureTypes.LabelOf(request.Type) + " is not available yet.");
            }
            // Row counts are added only when the result carries no Error, so a Failed result from
            // the stats or summary routines is returned untouched. The count is a separate scan
            // run after the figure's own queries.
            if (result.Error == null)
                await CountRowsAsync(connection, parquetPath, request, result, cancellationToken);
            return result;
        }
        catch (FigureComputeException ex) { return FigureComputeResult.Failed(request.Type, ex.Message); }
        catch (Exception ex) when (ex is ArgumentException or ArithmeticException or NonConvergenceException)
        {
            // A column of constants, an all-missing series, or a non-converging solver is just an
            // uncomputable request, never a server fault.
            return FigureComputeResult.Failed(request.Type, ex.Message);
        }
    }

    /// <summary>
    /// This cap applies to several places: the categories drawn per axis, the series kept in a
    /// trend, and the rows listed in a frequency table. Anything past the cap is hidden with a
    /// note, or merged into an "Other" row.
    /// </summary>
    private const int MaxCategories = 50;
    /// <summary>
    /// This is the group name given to rows whose grouping value is missing when FetchMatrixAsync
    /// keeps such rows. PCA sorts it after every real group.
    /// </summary>
    public const string UnlabelledGroup = "Unlabelled";

    /// <summary>
    /// Rows actually behind a result, over the same columns the aggregations select, so the report
    /// can put a sample size on what was computed alongside how much the request excluded.
    /// </summary>
    private static async Task CountRowsAsync(DuckDBConnection conn, string path, FigureComputeRequest req,
        FigureComputeResult result, CancellationToken ct)
    {
        // Every column that the channels or the table name must be present. The colour channel and
        // the row-count pseudo-column are left out by RequiredColumns. For example, value and cat
        // channels produce "value" IS NOT NULL AND "cat" IS NOT NULL.
        var conditions = RequiredColumns(req).Select(c => QuoteId(c) + " IS NOT NULL").ToList();
        if (!string.IsNullOrWhiteSpace(req.WeightColumn))
        {
            var weight = QuoteId(req.WeightColumn);
            // A usable row needs a strictly positive weight, the same test the weighted fetchers
            // apply, so zero-weight rows count as excluded.
            conditions.Add(weight + " IS NOT NULL AND " + weight + " > 0");
        }
        // When no column is required, for example a pure row-count figure, the filter is TRUE and
        // every row counts as used.
        var usable = conditions.Count == 0 ? "TRUE" : string.Join(" AND ", conditions);
        var weightSum = string.IsNullOrWhiteSpace(req.WeightColumn)
            ? "NULL"
            : $"SUM(CAST({QuoteId(req.WeightColumn)} AS DOUBLE)) FILTER (WHERE {usable})";

        using var cmd = conn.CreateCommand();
        // A single scan returns three values: the total row count, the count of usable rows and,
        // when weighted, the sum of usable weights cast to DOUBLE. For example, 1,000 rows of
        // which 40 lack the value give RowsUsed 960 and RowsExcluded 40.
        cmd.CommandText = $"SELECT COUNT(*), COUNT(*) FILTER (WHERE {usable}), {weightSum} FROM read_parquet({QuoteStr(path)})";
        using var reader = await cmd.ExecuteReaderAsync(ct);
        if (await reader.ReadAsync(ct))
        {
            // DuckDB.NET can return COUNT(*) as a BigInteger, so each count goes through ToDbl
            // before the cast to long.
            var total = (long)ToDbl(reader.GetValue(0));
            var used = (long)ToDbl(reader.GetValue(1));
            result.RowsUsed = used;
            result.RowsExcluded = total - used;
            // The sum is NULL when no weight column was given. Under SQL rules it is also NULL
            // when no row passes the filter, and in both cases WeightSum stays null.
            result.WeightSum = reader.IsDBNull(2) ? null : ToDbl(reader.GetValue(2));
        }
    }

    private static List<string> RequiredColumns(FigureComputeRequest req)
    {
        // The names are held in an ordinal set, so a column that appears on two channels, or both
        // on a channel and in the table, is tested only once.
        var columns = new HashSet<string>(StringComparer.Ordinal);
        foreach (var channel in req.Channels)
        {
            if (channel.Id == "colour") continue;  // rows without a colour are still drawn
            foreach (var c in channel.Columns)
                if (!c.IsRowCount) columns.Add(c.Name);
        }
        if (req.Table is not null)
        {
            // In a crosstab every row and column dimension must be present, matching the filter
            // GroupManyAsync applies to cells and totals.
            foreach (var c in req.Table.RowDims.Concat(req.Table.ColDims))
                columns.Add(c.Name);
            // The measure counts as required only when it names a real column rather than the
            // row-count pseudo-measure.
            if (req.Table.Measure is { IsRowCount: false } m)
                columns.Add(m.Name);
        }
        return columns.ToList();
    }

    /// <summary>
    /// Display names for a column's raw category values. A label shared by several values gets the
    /// value's own name appended so each category stays distinct.
    /// </summary>
    private sealed class CategoryKeys
    {
        /// <summary>
        /// The constructor makes two passes. The first resolves each raw value to its label and
        /// counts how often each label occurs; the second appends the code name to any label used
        /// more than once. For example, raws "1", "2", "3" with labels 1→Yes and 2→Yes give "Yes
        /// (1)", "Yes (2)" and "3". A raw value without a label stands as itself.
        /// </summary>
        public CategoryKeys(IEnumerable<string> raws, Dictionary<string, (string Label, string Name)>? labels)
        {
            Raws = raws.ToList();
            var titles = new List<string>(Raws.Count);
            var uses = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var raw in Raws)
            {
                var title = labels != null && labels.TryGetValue(raw, out var l) ? l.Label : raw;
                titles.Add(title);
                uses[title] = uses.TryGetValue(title, out var n) ? n + 1 : 1;
            }
            for (var i = 0; i < Raws.Count; i++)
            {
                var display = titles[i];
                if (uses[display] > 1)
                {
                    // The appended name is the original code stored by CategoryLabels. So a float
                    // column's raw "2.0", matched through its alternate spelling, displays as "Yes
                    // (2)" rather than "Yes (2.0)".
                    var name = labels != null && labels.TryGetValue(Raws[i], out var l) ? l.Name : Raws[i];
                    display = display + " (" + name + ")";
                }
                Display.Add(display);
                // Display keeps the raw order. The lookup maps each raw string to its final
                // display name, so grouped query results can be rekeyed to match the axis.
                displayByRaw[Raws[i]] = display;
            }
        }

        public List<string> Raws { get; }
        public List<string> Display { get; } = new();
        public int Count => Raws.Count;
        /// <summary>
        /// Of translates a raw value read back from a grouped query into its display name. A raw
        /// value that was not present when the keys were built passes through unchanged, and the
        /// axis loops never match it.
        /// </summary>
        public string Of(string raw) => displayByRaw.TryGetValue(raw, out var d) ? d : raw;

        private readonly Dictionary<string, string> displayByRaw = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Aggregate a value over a category column and an optional series column.
    /// </summary>
    private static async Task<CubeResult> ComputeCubeAsync(DuckDBConnection conn, string path, FigureComputeRequest req, List<string> notes, CancellationToken ct)
    {
        // Require fails when the channel is absent, and the ?? throw covers a channel that is
        // present but yields no first column.
        var cat = Require(req, "cat").First ?? throw new FigureComputeException("A category variable is required.");
        var series = req.Channel("series")?.First;
        var value = Require(req, "value").First ?? throw new FigureComputeException("A value variable is required.");

        // Categories come in raw-value order from DistinctCategoriesAsync, so bars follow the
        // column's own order rather than the order of their aggregates.
        var catKeys = await DistinctCategoriesAsync(conn, path, cat, ct);
        var valueExpr = AggExpression(value, req.WeightColumn);
        // The fill for cells with no aggregate depends on the aggregation: 0 for counts and sums,
        // NaN for means, minimums and maximums.
        var empty = EmptyCell(value);

        // Cats is a copy, so CapForDrawing can trim it without touching catKeys, which still has
        // to resolve every group key that the query returns.
        var cube = new CubeResult { ValueLabel = value.Label, Single = series == null, Cats = new List<string>(catKeys.Display) };
        cube.TruncatedCategories = CapForDrawing(cube.Cats, "categories of " + cat.Label, notes);

        if (series == null)
        {
            cube.Series = new List<string> { value.Label };
            // The grouped values are keyed by display name. Looping over the capped Cats list
            // drops values for hidden categories, and categories with no aggregate get the empty
            // fill.
            var grouped = await GroupOneAsync(conn, path, cat, catKeys, valueExpr, ct);
            foreach (var c in cube.Cats)
                cube.Matrix.Add(new List<double> { grouped.TryGetValue(c, out var v) ? v : empty });
        }
        else
        {
            var seriesKeys = await DistinctCategoriesAsync(conn, path, series, ct);
            cube.Series = new List<string>(seriesKeys.Display);
            cube.TruncatedSeries = CapForDrawing(cube.Series, "series of " + series.Label, notes);
            // This is one query over both columns, keyed by (category display, series display). A
            // pair that never occurs in the data is absent from the dictionary.
            var grouped = await GroupTwoAsync(conn, path, cat, catKeys, series, seriesKeys, valueExpr, ct);
            foreach (var c in cube.Cats)
            {
                var row = new List<double>(cube.Series.Count);
                // Each matrix row holds one value per kept series, in series order, so
                // Matrix[i][j] belongs to Cats[i] and Series[j].
                foreach (var s in cube.Series)
                    row.Add(grouped.TryGetValue((c, s), out var v) ? v : empty);
                cube.Matrix.Add(row);
            }
        }
        return cube;
    }

    /// <summary>
    /// This builds a row-by-column grid of aggregated values. Its rows come from the "cat" channel
    /// and its columns from the "series" channel, each capped separately and recorded in notes.
    /// </summary>
    private static async Task<HeatResult> ComputeHeatAsync(DuckDBConnection conn, string path, FigureComputeRequest req, List<string> notes, CancellationToken ct)
    {
        var rows = Require(req, "cat").First ?? throw new FigureComputeException("A row variable is required.");
        var cols = Require(req, "series").First ?? throw new FigureComputeException("A column variable is required.");
        var value = Require(req, "value").First ?? throw new FigureComputeException("A value variable is required.");

        var rowKeys = await DistinctCategoriesAsync(conn, path, rows, ct);
        var colKeys = await DistinctCategoriesAsync(conn, path, cols, ct);
        // The aggregate is computed for every pair in a single query, and the capped label lists
        // then decide which cells reach the grid.
        var grouped = await GroupTwoAsync(conn, path, rows, rowKeys, cols, colKeys, AggExpression(value, req.WeightColumn), ct);
        var emptyC = EmptyCell(value);

        var h = new HeatResult { RowLabels = new List<string>(rowKeys.Display), ColLabels = new List<string>(colKeys.Display), ValueLabel = value.Label };
        h.TruncatedRows = CapForDrawing(h.RowLabels, "rows of " + rows.Label, notes);
        h.TruncatedCols = CapForDrawing(h.ColLabels, "columns of " + cols.Label, notes);
        // Only kept rows and kept columns are walked. Pairs with no data take the empty fill for
        // the measure's aggregation.
        foreach (var r in h.RowLabels)
        {
            var row = new List<double>(h.ColLabels.Count);
            foreach (var c in h.ColLabels)
                row.Add(grouped.TryGetValue((r, c), out var v) ? v : emptyC);
            h.Matrix.Add(row);
        }
        return h;
    }

    /// <summary>
    /// This builds a multi-dimensional table with any number of row and column dimensions, plus row
    /// totals, column totals and a grand total, all aggregated by DuckDB rather than summed from
    /// the cells.
    /// </summary>
    private static async Task<CrosstabResult> ComputeCrosstabAsync(DuckDBConnection conn, string path, FigureComputeRequest req, List<string> notes, CancellationToken ct)
    {
        var table = req.Table ?? throw new FigureComputeException("A table specification is required.");
        if (table.Measure is not { } measure)
            throw new FigureComputeException("A measure is required.");

        var rowDims = new List<CrosstabDim>();
        var rowKeys = new List<CategoryKeys>();
        // Each row dimension gets its own distinct-value query and its own cap. rowKeys stays
        // uncapped so that grouped results can still be rekeyed.
        foreach (var d in table.RowDims)
        {
            var keys = await DistinctCategoriesAsync(conn, path, d, ct);
            rowKeys.Add(keys);
            var dim = new CrosstabDim { Name = d.Label, Cats = new List<string>(keys.Display) };
            dim.Truncated = CapForDrawing(dim.Cats, "categories of " + d.Label, notes);
            rowDims.Add(dim);
        }
        var colDims = new List<CrosstabDim>();
        var colKeys = new List<CategoryKeys>();
        foreach (var d in table.ColDims)
        {
            var keys = await DistinctCategoriesAsync(conn, path, d, ct);
            colKeys.Add(keys);
            var dim = new CrosstabDim { Name = d.Label, Cats = new List<string>(keys.Display) };
            dim.Truncated = CapForDrawing(dim.Cats, "categories of " + d.Label, notes);
            colDims.Add(dim);
        }

        var allDims = table.RowDims.Concat(table.ColDims).ToList();
        var allKeys = rowKeys.Concat(colKeys).ToList();
        var measureExpr = AggExpression(measure, req.WeightColumn);
        var empty = EmptyCell(measure);
        // grouped covers every dimension. rowTotals drops the column dimensions, colTotals drops
        // the row dimensions, and grand drops them all. Every query filters on all dimensions
        // being present, so the margins use exactly the rows the cells use. For an average, a
        // margin is therefore the mean over those rows, not a mean of the cell values.
        var grouped = await GroupManyAsync(conn, path, allDims, allKeys, allDims, measureExpr, ct);
        var rowTotals = await GroupManyAsync(conn, path, table.RowDims, rowKeys, allDims, measureExpr, ct);
        var colTotals = await GroupManyAsync(conn, path, table.ColDims, colKeys, allDims, measureExpr, ct);
        // With no dimensions the query has no GROUP BY and returns a single row, whose key is
        // GroupKey of an empty list, the empty string.
        var grand = await GroupManyAsync(conn, path, new List<FigureRequestColumn>(), new List<CategoryKeys>(), allDims, measureExpr, ct);

        // The tuples are built from the capped category lists, so hidden categories get neither
        // cells nor totals. For example, row dimensions with 2 and 3 categories give 6 row tuples
        // in nested order. With no column dimensions the product is one empty tuple, so each row
        // gets a single value column.
        var errorRowTuples = CartesianProduct(rowDims.Select(d => d.Cats).ToList());
        var errorColTuples = CartesianProduct(colDims.Select(d => d.Cats).ToList());

        var result = new CrosstabResult
        {
            RowDims = rowDims,
            ColDims = colDims,
            MeasureLabel = measure.Label,
            Agg = measure.Agg ?? FigureAggregation.Avg,
            GrandTotal = grand.TryGetValue(GroupKey(Array.Empty<string>()), out var gt) ? gt : empty
        };

        foreach (var rt in errorRowTuples)
        {
            var rowValues = new List<double>(errorColTuples.Count);
            foreach (var ct2 in errorColTuples)
            {
                // The key lists the row tuple first and then the column tuple. This matches the
                // order of allDims, which is also the order of the k0, k1, … columns in
                // GroupManyAsync.
                var key = GroupKey(rt.Concat(ct2));
                rowValues.Add(grouped.TryGetValue(key, out var v) ? v : empty);
            }
            result.Values.Add(rowValues);
            // Row totals are looked up by the row tuple alone, which matches the key that
            // rowTotals was grouped on.
            result.RowTotals.Add(rowTotals.TryGetValue(GroupKey(rt), out var rs) ? rs : empty);
        }
        foreach (var ct2 in errorColTuples)
            result.ColTotals.Add(colTotals.TryGetValue(GroupKey(ct2), out var cs) ? cs : empty);

        return result;
    }

    /// <summary>
    /// This produces per-group distribution figures: box statistics, mean and SD, a histogram, and
    /// a 48-point kernel density curve. Weights, when present, feed the box and summary statistics.
    /// </summary>
    private static async Task<DistributionResult> ComputeDistributionAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var value = Require(req, "value").First ?? throw new FigureComputeException("A variable is required.");
        var group = req.Channel("cat")?.First;

        var result = new DistributionResult { ValueLabel = value.Label, GroupLabel = group?.Label };

        var groups = new List<(string Label, double[] Values)>();
        var weight = req.WeightColumn;
        var groupWeights = new List<double[]>();
        if (group == null)
        {
            // Unweighted, the fetcher returns a weight of 1 for every value, so groupWeights stays
            // parallel to the values in both modes.
            var (v, w) = await FetchNumericWeightedAsync(conn, path, value.Name, weight, ct);
            groups.Add((value.Label, v));
            groupWeights.Add(w);
        }
        else
        {
            // Groups come back in the raw order of the grouping column, with display labels and
            // one value array and one weight array per group.
            var (labels, vals, ws) = await FetchNumericGroupedWeightedAsync(conn, path, value.Name, group, weight, ct);
            for (var i = 0; i < labels.Count; i++)
            {
                groups.Add((labels[i], vals[i]));
                groupWeights.Add(ws[i]);
            }
        }
        result.Weighted = weight != null;

        // A requested bin count is clamped to 2–100; without one, FigureMath picks a count from
        // the data. For example, Bins 500 becomes 100 and Bins 1 becomes 2.
        var bins = req.Bins is int b ? Math.Clamp(b, 2, 100) : (int?)null;
        double[]? sharedEdges = null;
        // With more than one group, bin edges are computed once from all values pooled, so every
        // group's histogram shares the same bars and can be compared or overlaid.
        if (groups.Count > 1)
        {
            var all = groups.SelectMany(g => g.Values).ToArray();
            if (all.Length > 0)
                sharedEdges = FigureMath.Histogram(all, bins ?? FigureMath.HistogramBinCount(all)).Edges;
        }

        for (var g = 0; g < groups.Count; g++)
        {
            var (label, v) = groups[g];
            // An ungrouped column with no usable values gives an empty array. That group is
            // skipped, so the result can have no groups at all.
            if (v.Length == 0) continue;
            var box = weight != null ? FigureMath.WeightedBox(v, groupWeights[g]) : FigureMath.Box(v);
            var st = weight != null ? FigureMath.WeightedSummarize(v, groupWeights[g]) : FigureMath.Summarize(v);
            // With shared edges a group's counts fall into the common bins. A single group instead
            // gets edges fitted to its own values.
            var (edges, counts) = sharedEdges != null
                ? FigureMath.Histogram(v, sharedEdges)
                : FigureMath.Histogram(v, bins ?? FigureMath.HistogramBinCount(v));
            var dg = new DistributionGroup
            {
                Label = label,
                N = v.Length,
                Mean = st.Mean,
                Sd = st.Sd,
                Min = st.Min,
                Q1 = box.Q1,
                Median = box.Q2,
                Q3 = box.Q3,
                Max = st.Max,
                WhiskerLo = box.WhiskerLo,
                WhiskerHi = box.WhiskerHi,
                Outliers = box.Outliers.ToList(),
                BinEdges = edges.ToList(),
                Counts = counts.ToList()
            };
            // KDE on a fixed grid across the group's own range
            double bw = FigureMath.SilvermanBandwidth(v);
            // The density is sampled at 48 evenly spaced points from the group's minimum to its
            // maximum. For example, a minimum of 0 and a maximum of 47 give step 1 and x = 0, 1,
            // …, 47.
            int gridN = 48;
            double lo = st.Min, hi = st.Max, step = (hi - lo) / (gridN - 1);
            // When every value in a group is equal, the step is 0 and no curve is added. KdeX and
            // KdeY then stay empty.
            if (step > 0)
                for (var i = 0; i < gridN; i++)
                {
                    double x = lo + i * step;
                    dg.KdeX.Add(x); dg.KdeY.Add(FigureMath.KernelDensity(v, x, bw));
                }
            result.Groups.Add(dg);
        }
        return result;
    }

    private static async Task<ScatterResult> ComputeScatterAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        // This reads raw point rows for a scatter plot and, with at least three points, fits an
        // ordinary least-squares line of Y on X.
        var x = Require(req, "x").First ?? throw new FigureComputeException("An X variable is required.");
        var y = Require(req, "y").First ?? throw new FigureComputeException("A Y variable is required.");
        var size = req.Channel("size")?.First;
        var colour = req.Channel("colour")?.First;

        // Size is treated as numeric and must be present like X and Y. Colour is not filtered, so
        // rows with a missing colour still plot with a null Group.
        var numericCols = new List<string> { x.Name, y.Name };
        if (size != null) numericCols.Add(size.Name);
        var select = numericCols.Select(QuoteId).ToList();
        if (colour != null) select.Add("CAST(" + QuoteId(colour.Name) + " AS VARCHAR)");

        var sql = $"SELECT {string.Join(", ", select)} FROM read_parquet({QuoteStr(path)}) " +
                  $"WHERE {string.Join(" AND ", numericCols.Select(c => QuoteId(c) + " IS NOT NULL"))}";
        // Colour codes are turned into labels through the column's value labels, without the
        // disambiguation CategoryKeys applies to shared labels.
        var groupLabels = CategoryLabels(colour);

        var result = new ScatterResult { XLabel = x.Label, YLabel = y.Label, SizeLabel = size?.Label, ColourLabel = colour?.Label };
        var xs = new List<double>(); var ys = new List<double>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
            {
                // The column positions are fixed by the select list: 0 is X, 1 is Y, then size if
                // present, then colour. idx advances past size only when size was selected.
                double xv = ToDbl(reader.GetValue(0)), yv = ToDbl(reader.GetValue(1));
                int idx = 2;
                double? sv = null;
                if (size != null) sv = ToDbl(reader.GetValue(idx++));
                string? group = colour != null && !reader.IsDBNull(idx) ? MapCategory(groupLabels, reader.GetValue(idx).ToString() ?? "") : null;
                xs.Add(xv); ys.Add(yv);
                result.Points.Add(new ScatterPoint { X = xv, Y = yv, Size = sv, Group = group });
            }
        }

        // A fit needs at least three points. An ArgumentException from Ols leaves the plot without
        // a line rather than failing the whole figure.
        if (xs.Count >= 3)
        {
            try
            {
                // Ols takes the response first and then an array of predictor columns. Coef[0] is
                // the intercept and Coef[1] the slope for the single predictor.
                var ols = FigureMath.Ols(ys.ToArray(), new[] { xs.ToArray() });
                result.Fit = new LinearFit { Intercept = ols.Coef[0], Slope = ols.Coef[1], R2 = ols.R2, N = ols.N };
            }
            catch (ArgumentException) { result.Fit = null; }
        }
        return result;
    }

    /// <summary>
    /// This handles the stats family. Each type reads its own channels and builds a fresh result,
    /// or returns Failed for unsupported types and for too few variables.
    /// </summary>
    private async Task<FigureComputeResult> ComputeStatsAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var result = new FigureComputeResult { Type = req.Type };

        switch (req.Type)
        {
            case "corr-matrix":
            case "splom":
            {
                var colsCh = Require(req, "vars");
                var names = colsCh.Columns.Select(c => c.Name).ToList();
                var labels = colsCh.Columns.Select(c => c.Label).ToList();
                // A correlation needs a pair, so one variable returns a failed result rather than
                // throwing.
                if (names.Count < 2) return FigureComputeResult.Failed(req.Type, "Select at least two variables.");
                // Listwise deletion keeps only rows where every selected column is present, so all
                // columns have equal length and each correlation uses the same rows.
                var data = await FetchNumericListwiseAsync(conn, path, names, ct);
                var (r, p) = FigureMath.CorrelationMatrix(data);
                result.MultiVar = new MultiVarResult
                {
                    Labels = labels,
                    N = data.Count > 0 ? data[0].Length : 0,
                    Columns = data.Select(c => c.ToList()).ToList(),
                    R = ToJagged(r),
                    P = ToJagged(p)
                };
                break;
            }
            case "regression":
            case "forest":
            {
                var dep = Require(req, "dep").First ?? throw new FigureComputeException("A dependent variable is required.");
                var predCh = Require(req, "pred");
                var preds = predCh.Columns.Select(c => c.Name).ToList();
                var predLabels = predCh.Columns.Select(c => c.Label).ToList();
                if (preds.Count == 0) return FigureComputeResult.Failed(req.Type, "Select at least one predictor.");
                var all = new List<string> { dep.Name };
                all.AddRange(preds);
                var data = await FetchNumericListwiseAsync(conn, path, all, ct);
                // data[0] is the dependent variable, because it was placed first in the list of
                // columns to fetch.
                var complete = data[0].Length;
                // OLS needs more observations than coefficients. With 2 predictors plus the
                // intercept, at least 4 complete rows are needed, and 3 or fewer return a failed
                // result.
                if (complete <= preds.Count + 1)
                    return FigureComputeResult.Failed(req.Type, $"Regression needs more complete observations than parameters: {complete} complete row(s) for {preds.Count} predictor(s) plus an intercept.");
                var ols = FigureMath.Ols(data[0], data.Skip(1).ToArray());
                result.Regression = BuildRegression(dep.Label, predLabels, ols);
                break;
            }
            case "chi-square":
            {
                var row = Require(req, "row").First ?? throw new FigureComputeException("A row variable is required.");
                var col = Require(req, "col").First ?? throw new FigureComputeException("A column variable is required.");
                // The chi-square notes go to this new result's Notes, since this result replaces
                // the one ComputeAsync started with.
                result.ChiSquare = await ComputeChiSquareAsync(conn, path, row, col, req.WeightColumn, result.Notes, ct);
                break;
            }
            default:
                return FigureComputeResult.Failed(req.Type, FigureTypes.LabelOf(req.Type) + " is not available yet.");
        }
        return result;
    }

    /// <summary>
    /// This handles the summary family: grouped descriptive statistics with confidence intervals,
    /// one-way ANOVA, and frequency tables. Unsupported types return Failed.
    /// </summary>
    private async Task<FigureComputeResult> ComputeSummaryFamilyAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var result = new FigureComputeResult { Type = req.Type };

        switch (req.Type)
        {
            case "summary":
            case "ci":
            {
                var cat = Require(req, "cat").First ?? throw new FigureComputeException("A group variable is required.");
                var value = Require(req, "value").First ?? throw new FigureComputeException("A measure is required.");
                // Survey weights are probability weights, so each group's mean, SD, quantiles and
                // confidence interval use them; the group counts stay a sample size either way.
                var weight = req.WeightColumn;
                // The group labels are display names in raw order, and each group's value and
                // weight arrays are parallel.
                var (groups, values, weights) = await FetchNumericGroupedWeightedAsync(conn, path, value.Name, cat, weight, ct);
                var summary = new SummaryResult { MeasureLabel = value.Label, GroupLabel = cat.Label, Weighted = weight is not null };
                for (var i = 0; i < groups.Count; i++)
                {
                    var v = values[i];
                    // Groups normally hold at least one value, since they are formed from fetched
                    // rows. The check keeps an empty array away from the statistics functions.
                    if (v.Length == 0) continue;
                    Describe st;
                    double lo, hi, effectiveN;
                    if (weight is not null)
                    {
                        st = FigureMath.WeightedSummarize(v, weights[i]);
                        (lo, hi, effectiveN) = FigureMath.WeightedMeanCi(v, weights[i]);
                    }
                    else
                    {
                        st = FigureMath.Summarize(v);
                        (lo, hi) = FigureMath.MeanCi(v);
                        // The effective sample size exists only for weighted data. NaN marks it as
                        // not applicable when unweighted.
                        effectiveN = double.NaN;
                    }
                    // N is the number of observations in the group whether or not the data are
                    // weighted.
                    summary.Groups.Add(new SummaryGroup { Label = groups[i], N = v.Length, Mean = st.Mean, Sd = st.Sd, Median = st.Median, Q1 = st.Q1, Q3 = st.Q3, Min = st.Min, Max = st.Max, CiLo = lo, CiHi = hi, EffectiveN = effectiveN });
                }
                result.Summary = summary;
                break;
            }
            case "anova":
            {
                var cat = Require(req, "cat").First ?? throw new FigureComputeException("A factor variable is required.");
                var value = Require(req, "value").First ?? throw new FigureComputeException("A response measure is required.");
                // ANOVA reads unweighted groups even when a weight column is set, so its sums of
                // squares treat each row equally.
                var (groups, values) = await FetchNumericGroupedAsync(conn, path, value.Name, cat, ct);
                var an = FigureMath.OneWayAnova(values);
                var anova = new Renbetra.Figures.AnovaResult
                {
                    FactorLabel = cat.Label,
                    ResponseLabel = value.Label,
                    SsBetween = an.SsBetween,
                    SsWithin = an.SsWithin,
                    SsTotal = an.SsTotal,
                    DfBetween = an.DfBetween,
                    DfWithin = an.DfWithin,
                    MsBetween = an.MsBetween,
                    MsWithin = an.MsWithin,
                    F = an.F,
                    P = an.P
                };
                for (var i = 0; i < groups.Count; i++)
                    anova.Groups.Add(new AnovaGroup { Label = groups[i], N = values[i].Length, Mean = FigureMath.Mean(values[i]), Sd = FigureMath.Sd(values[i]) });
                result.Anova = anova;
                break;
            }
            case "freq":
            {
                var cat = Require(req, "cat").First ?? throw new FigureComputeException("A variable is required.");
                // Counts come back keyed by display label, in the column's value order.
                var counts = await CategoryCountsAsync(conn, path, cat, req.WeightColumn, ct);
                // When weighted, total is the sum of the weights rather than a row count, and the
                // percentages are weight shares.
                var total = counts.Sum(c => c.Count);
                var freq = new FreqResult { VariableLabel = cat.Label, N = total, CategoryCount = counts.Count };
                // The most frequent categories keep their own rows; the rest merge into one "Other" row.
                var entries = counts.Select(c => (c.Label, c.Count, Merged: 0)).ToList();
                // Merging starts only past MaxCategories. For example, 70 categories keep the 49
                // largest and fold the other 21 into "Other (21 categories)", giving 50 rows.
                if (counts.Count > MaxCategories)
                {
                    // Ties in count are broken by ordinal label order, so the set of kept
                    // categories is deterministic.
                    var kept = counts.OrderByDescending(c => c.Count).ThenBy(c => c.Label, StringComparer.Ordinal).Take(MaxCategories - 1).Select(c => c.Label).ToHashSet(StringComparer.Ordinal);
                    var merged = counts.Where(c => !kept.Contains(c.Label)).ToList();
                    // The kept rows stay in their original raw-value order, and the Other row is
                    // appended last.
                    entries = counts.Where(c => kept.Contains(c.Label)).Select(c => (c.Label, c.Count, Merged: 0)).ToList();
                    entries.Add(($"Other ({merged.Count} categories)", merged.Sum(c => c.Count), merged.Count));
                }
                double cum = 0;
                foreach (var (label, count, merged) in entries)
                {
                    // A zero total, which happens with no rows or all-zero weights, gives 0%
                    // rather than dividing by zero.
                    var pct = total == 0 ? 0 : 100.0 * count / total;
                    // The cumulative percentage accumulates in the order the rows are listed, so
                    // after the last row it reaches 100 up to rounding whenever the total is
                    // positive.
                    cum += pct;
                    freq.Categories.Add(new FreqCategory { Label = label, Count = count, Percent = pct, Cumulative = cum, MergedCategories = merged });
                }
                result.Freq = freq;
                break;
            }
            default:
                return FigureComputeResult.Failed(req.Type, FigureTypes.LabelOf(req.Type) + " is not available yet.");
        }
        return result;
    }

    /// <summary>
    /// This builds time series of an aggregated value. It adds an index to 100, a moving average,
    /// the change, CAGR and per-period ranks, and caps the number of series at MaxCategories.
    /// </summary>
    private static async Task<TrendResult> ComputeTrendAsync(DuckDBConnection conn, string path, FigureComputeRequest req, List<string> notes, CancellationToken ct)
    {
        var time = req.Channel("time")?.First ?? throw new FigureComputeException("A time variable is required for trends.");
        var value = Require(req, "value").First ?? throw new FigureComputeException("A measure is required.");
        var series = req.Channel("series")?.First;

        // The time axis comes in raw-value order, so numeric years sort numerically. Each series
        // is aligned to this one list of labels.
        var timeKeys = await DistinctCategoriesAsync(conn, path, time, ct);
        var timeLabels = new List<string>(timeKeys.Display);
        var result = new TrendResult { ValueLabel = value.Label, TimeLabel = time.Label, TimeLabels = timeLabels };
        var valueExpr = AggExpression(value, req.WeightColumn);
        var seriesData = new List<(string Label, Dictionary<string, double> ByTime)>();
        if (series == null)
        {
            seriesData.Add((value.Label, await GroupOneAsync(conn, path, time, timeKeys, valueExpr, ct)));
        }
        else
        {
            var seriesKeys = await DistinctCategoriesAsync(conn, path, series, ct);
            // The series column is passed first, so the keys are (series display, time display).
            var grouped = await GroupTwoAsync(conn, path, series, seriesKeys, time, timeKeys, valueExpr, ct);
            foreach (var s in seriesKeys.Display)
            {
                var map = new Dictionary<string, double>();
                foreach (var t in timeLabels)
                    if (grouped.TryGetValue((s, t), out var v)) map[t] = v;
                seriesData.Add((s, map));
            }
        }

        foreach (var (label, byTime) in seriesData)
        {
            // A time point where a series has no aggregate becomes NaN, which leaves a gap rather
            // than a zero.
            var vals = timeLabels.Select(t => byTime.TryGetValue(t, out var v) ? v : double.NaN).ToArray();
            // The moving average window is 3, or the series length if that is shorter. A two-point
            // series therefore uses a window of 2.
            var ts = new TrendSeries
            {
                Label = label,
                Values = vals.ToList(),
                Indexed = FigureMath.IndexTo100(vals).ToList(),
                MovingAverage = FigureMath.MovingAverage(vals, Math.Min(3, vals.Length)).ToList()
            };
            // Change and CAGR need finite first and last values. The periods are the number of
            // time labels minus one, so five time points give a CAGR over 4 periods.
            if (vals.Length >= 2 && double.IsFinite(vals[0]) && double.IsFinite(vals[^1]))
            {
                ts.Change = vals[^1] - vals[0];
                ts.Cagr = FigureMath.Cagr(vals[0], vals[^1], vals.Length - 1);
            }
            else { ts.Change = double.NaN; ts.Cagr = double.NaN; }
            result.Series.Add(ts);
        }

        // Ranks are assigned across all series before truncation, so a kept series keeps its rank
        // among every series, including those hidden afterwards.
        AssignRanks(result);

        // When there are too many series, the first MaxCategories are kept in raw order and the
        // rest are dropped with a note. This applies only when a series channel was given.
        if (series != null && result.Series.Count > MaxCategories)
        {
            result.TruncatedSeries = result.Series.Count - MaxCategories;
            notes.Add($"Showing the first {MaxCategories} of {result.Series.Count} series of {series.Label}.");
            result.Series.RemoveRange(MaxCategories, result.TruncatedSeries);
        }
        return result;
    }

    /// <summary>
    /// This builds an observed contingency table of counts, or of summed weights when weighted, and
    /// runs the independence test on the full table before the axes are capped for drawing.
    /// </summary>
    private async Task<Renbetra.Figures.ChiSquareResult> ComputeChiSquareAsync(DuckDBConnection conn, string path, FigureRequestColumn row, FigureRequestColumn col, string? weight, List<string> notes, CancellationToken ct)
    {
        var rowKeys = await DistinctCategoriesAsync(conn, path, row, ct);
        var colKeys = await DistinctCategoriesAsync(conn, path, col, ct);
        // CountExpression makes each cell the row count, or the sum of weights when weighted, for
        // that (row, column) pair.
        var grouped = await GroupTwoAsync(conn, path, row, rowKeys, col, colKeys, CountExpression(weight), ct);
        var observed = new double[rowKeys.Count, colKeys.Count];
        // A combination that never occurs in the data gets an observed count of 0, not NaN, as a
        // contingency table requires.
        for (var i = 0; i < rowKeys.Count; i++)
            for (var j = 0; j < colKeys.Count; j++)
                observed[i, j] = grouped.TryGetValue((rowKeys.Display[i], colKeys.Display[j]), out var v) ? v : 0;

        var weighted = !string.IsNullOrWhiteSpace(weight);
        // Expected counts are always taken from this test. With weights the statistic, df and
        // p-value are blanked below, but Expected and N are still filled in.
        var test = FigureMath.ChiSquareContingency(observed);
        var result = new Renbetra.Figures.ChiSquareResult
        {
            RowVar = row.Label,
            ColVar = col.Label,
            RowLabels = new List<string>(rowKeys.Display),
            ColLabels = new List<string>(colKeys.Display),
            Observed = ToJagged(observed),
            Expected = ToJagged(test.Expected),
            // A weighted table is an estimate of the population, so the independence test does
            // not apply to it.
            Chi2 = weighted ? double.NaN : test.Chi2,
            Df = weighted ? 0 : test.Df,
            P = weighted ? double.NaN : test.P,
            N = test.Total,
            TestNote = weighted ? "Test omitted: survey-weighted counts are not independent observations." : null
        };
        // The test statistics above were computed on every category. Capping happens afterwards
        // and affects only what is drawn.
        result.TruncatedRows = CapForDrawing(result.RowLabels, "rows of " + row.Label, notes);
        result.TruncatedCols = CapForDrawing(result.ColLabels, "columns of " + col.Label, notes);
        if (result.TruncatedRows > 0 || result.TruncatedCols > 0)
        {
            // The observed and expected grids are trimmed to the kept row and column labels, so
            // their shape matches the drawn axes.
            result.Observed = result.Observed.Take(result.RowLabels.Count).Select(r => r.Take(result.ColLabels.Count).ToList()).ToList();
            result.Expected = result.Expected.Take(result.RowLabels.Count).Select(r => r.Take(result.ColLabels.Count).ToList()).ToList();
        }
        return result;
    }

    /// <summary>
    /// This runs PCA on two or more numeric variables and returns each observation's first two
    /// component scores, with an optional colour group given as an index into Groups.
    /// </summary>
    private static async Task<PcaResult> ComputePcaAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var vars = Require(req, "vars").Columns;
        if (vars.Count < 2) throw new FigureComputeException("PCA needs at least two numeric variables.");
        var group = req.Channel("colour")?.First;
        // The last argument keeps rows whose colour value is missing; those rows are labelled
        // UnlabelledGroup rather than dropped.
        var (rows, groups) = await FetchMatrixAsync(conn, path,
            vars.Select(v => v.Name).ToList(), group, true, ct);
        // PCA needs more complete rows than variables. With three variables, at least four rows
        // are needed.
        if (rows.Count == 0 || rows[0].Length <= vars.Count)
            throw new FigureComputeException("Not enough complete rows for PCA.");
        var model = FigureMath.Pca(rows);

        // Groups keep their first-seen order, except that UnlabelledGroup is moved after all the
        // others. OrderBy is stable, so only that group moves.
        var distinct = groups == null ? null
                     : groups.Distinct().OrderBy(g => g == UnlabelledGroup ? 1 : 0).ToList();
        var groupList = distinct ?? new List<string>();
        var groupIndex = new Dictionary<string, int>();
        for (var i = 0; i < groupList.Count; i++) groupIndex[groupList[i]] = i;

        var result = new PcaResult
        {
            VarLabels = vars.Select(v => v.Label).ToArray(),
            Eigenvalues = model.Eigenvalues,
            ExplainedPct = model.ExplainedPct,
            Loadings = model.Loadings,
            Groups = groupList.ToArray(),
            GroupLabel = group?.Label
        };
        for (var i = 0; i < model.N; i++)
            result.Scores.Add(new PcaPoint
            {
                PC1 = model.Scores[i].Length > 0 ? model.Scores[i][0] : 0,
                PC2 = model.Scores[i].Length > 1 ? model.Scores[i][1] : 0,
                Group = groups != null ? groupIndex[groups[i]] : 0
            });
        return result;
    }

    /// <summary>
    /// This clusters observations with k-means on standardized variables and places them by their
    /// first two principal component scores for plotting. It also projects the centroids onto the
    /// same two components.
    /// </summary>
    private static async Task<ClusterResult> ComputeClusterAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var vars = Require(req, "vars").Columns;
        if (vars.Count < 2) throw new FigureComputeException("Clustering needs at least two numeric variables.");
        var (rows, _) = await FetchMatrixAsync(conn, path, vars.Select(v => v.Name).ToList(), null, false, ct);
        // rows is column-major, so n is the number of complete observations and rows.Count is the
        // number of variables.
        var n = rows.Count == 0 ? 0 : rows[0].Length;
        if (n < 3) throw new FigureComputeException("Not enough complete rows for clustering.");
        // The requested count is clamped to 2–8 and then capped at n. For example, ClusterCount 10
        // with 5 rows gives k = 5, and ClusterCount 1 gives k = 2.
        var k = Math.Min(Math.Clamp(req.ClusterCount, 2, 8), n);

        // k-means on the standardized variables (columns of length n)
        var std = FigureMath.Standardize(rows);
        // The standardized columns are transposed into one point per observation, because KMeans
        // takes row vectors.
        var points = new List<double[]>(n);
        for (var i = 0; i < n; i++)
        {
            var p = new double[rows.Count];
            for (var d = 0; d < rows.Count; d++) p[d] = std[d][i];
            points.Add(p);
        }
        var (assign, centroids, inertia) = FigureMath.KMeans(points, k);

        // 2D PCA projection for plotting
        var model = FigureMath.Pca(rows);
        // Point positions come from FigureMath.Pca over the fetched columns, while the cluster
        // labels come from k-means. The two are computed independently and joined by observation
        // index.
        var result = new ClusterResult
        {
            K = k,
            VariableCount = vars.Count,
            Inertia = inertia,
            RetainedVariance = (model.ExplainedPct.Length > 0 ? model.ExplainedPct[0] : 0) +
                               (model.ExplainedPct.Length > 1 ? model.ExplainedPct[1] : 0)
        };
        for (var i = 0; i < n; i++)
            result.Points.Add(new ClusterPoint
            {
                PC1 = model.Scores[i].Length > 0 ? model.Scores[i][0] : 0,
                PC2 = model.Scores[i].Length > 1 ? model.Scores[i][1] : 0,
                Cluster = assign[i]
            });
        // centroids projected onto the same two PCs
        foreach (var cen in centroids)
        {
            var c = new double[2];
            // Each centroid coordinate is the sum over variables of cen[j] × Loadings[j][d]
            // divided by the square root of eigenvalue d. A component with an eigenvalue at or
            // below 1e-12 leaves its coordinate at 0.
            for (var d = 0; d < 2 && d < model.Dim; d++)
            {
                var ev = model.Eigenvalues[d];
                if (ev > 1e-12)
                {
                    var acc = 0.0;
                    for (var j = 0; j < model.Dim; j++) acc += cen[j] * model.Loadings[j][d] / Math.Sqrt(ev);
                    c[d] = acc;
                }
            }
            result.Centroids.Add(c);
        }
        return result;
    }

    /// <summary>
    /// This standardizes each variable, averages the standardized values within each group, and
    /// clusters those group profiles hierarchically, so each leaf of the tree is a group rather
    /// than a row.
    /// </summary>
    private static async Task<DendrogramResult> ComputeDendrogramAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var vars = Require(req, "vars").Columns;
        if (vars.Count < 1) throw new FigureComputeException("A dendrogram needs at least one numeric variable.");
        var group = req.Channel("group")?.First ?? throw new FigureComputeException("A grouping variable is required for a dendrogram.");
        // Rows with a missing group are dropped here, so every observation belongs to a named
        // group.
        var (rows, groups) = await FetchMatrixAsync(conn, path, vars.Select(v => v.Name).ToList(), group, false, ct);
        if (groups == null || rows.Count == 0 || rows[0].Length == 0)
            throw new FigureComputeException("Not enough data for a dendrogram.");

        var nVariables = rows.Count;
        var nObservations = rows[0].Length;
        var standardized = new double[nVariables][];
        // Each variable is rescaled to mean 0 and SD 1. A constant variable becomes all zeros, so
        // it does not affect distances.
        for (var i = 0; i < nVariables; i++)
        {
            var mean = FigureMath.Mean(rows[i]);
            var sd = FigureMath.Sd(rows[i]);
            standardized[i] = new double[nObservations];
            for (var j = 0; j < nObservations; j++)
                standardized[i][j] = sd > 0 ? (rows[i][j] - mean) / sd : 0;
        }

        // Leaves follow the order in which groups first appear in the fetched rows, since the
        // query has no ORDER BY.
        var labels = groups.Distinct().ToList();
        if (labels.Count < 2) throw new FigureComputeException("A dendrogram needs at least two groups.");
        var features = new List<double[]>();
        foreach (var label in labels)
        {
            var v = new double[nVariables];
            for (var i = 0; i < nVariables; i++)
            {
                double sum = 0; var count = 0;
                // Each group's feature is the mean of its standardized values. This scans every
                // observation once for each label and each variable.
                for (var j = 0; j < nObservations; j++)
                    if (groups[j] == label) { sum += standardized[i][j]; count++; }
                v[i] = count > 0 ? sum / count : 0;
            }
            features.Add(v);
        }

        var tree = FigureMath.Hclust(labels, features);
        return new DendrogramResult { Root = ToDendro(tree) };
    }

    /// <summary>
    /// This copies the clustering tree recursively into the result node type. Leaves have null
    /// children and internal nodes keep their merge height.
    /// </summary>
    private static DendroNode ToDendro(HclustNode n) => new()
    {
        Label = n.Label,
        Height = n.Height,
        Left = n.Left != null ? ToDendro(n.Left) : null,
        Right = n.Right != null ? ToDendro(n.Right) : null
    };

    /// <summary>
    /// This aggregates one value, and optionally a second, per region key for a map. Each feature
    /// is keyed by the region's display name.
    /// </summary>
    private static async Task<MapResult> ComputeMapAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var value = Require(req, "value").First ?? throw new FigureComputeException("A value variable is required.");
        var region = Require(req, "feature").First ?? throw new FigureComputeException("A feature (region key) variable is required.");
        var value2 = req.Channel("value2")?.First;
        var regionKeys = await DistinctCategoriesAsync(conn, path, region, ct);
        // Regions whose aggregate is NULL are absent from byKey, so they get no feature at all.
        var byKey = await GroupOneAsync(conn, path, region, regionKeys, AggExpression(value, req.WeightColumn), ct);
        Dictionary<string, double>? byKey2 = null;
        if (value2 != null)
            byKey2 = await GroupOneAsync(conn, path, region, regionKeys, AggExpression(value2, req.WeightColumn), ct);
        // A missing second value uses that measure's empty fill: 0 for counts or sums, NaN for
        // means. Without a second measure the field is 0.
        var empty2 = value2 != null ? EmptyCell(value2) : 0.0;
        var result = new MapResult { ValueLabel = value.Label, Value2Label = value2?.Label, FeatureLabel = region.Label };
        foreach (var kv in byKey)
        {
            double v2 = byKey2 != null && byKey2.TryGetValue(kv.Key, out var x) ? x : empty2;
            result.Features.Add(new MapFeatureValue { Key = kv.Key, Value = kv.Value, Value2 = v2 });
        }
        return result;
    }

    /// <summary>
    /// This aggregates flows between a source field and a target field into a square node matrix.
    /// It adds links, in and out strengths, PageRank, and a chi-square test where the flows are
    /// plain counts.
    /// </summary>
    private static async Task<NetworkResult> ComputeNetworkAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var from = Require(req, "from").First ?? throw new FigureComputeException("A source node field is required.");
        var to = Require(req, "to").First ?? throw new FigureComputeException("A target node field is required.");
        var weight = req.Channel("weight")?.First;
        // A weight channel aggregates that column per pair; without one, each pair counts rows, or
        // sums survey weights when weighted.
        var weightExpr = weight != null ? AggExpression(weight, req.WeightColumn) : CountExpression(req.WeightColumn);

        var fromKeys = await DistinctCategoriesAsync(conn, path, from, ct);
        var toKeys = await DistinctCategoriesAsync(conn, path, to, ct);
        var grouped = await GroupTwoAsync(conn, path, from, fromKeys, to, toKeys, weightExpr, ct);
        if (grouped.Count == 0)
            throw new FigureComputeException("No flows were found between the selected fields.");

        // Sources and targets hold only names that occur in some flow, sorted ordinally. A name
        // that is both a source and a target becomes a single node in the union.
        var sources = grouped.Keys.Select(k => k.A).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        var targets = grouped.Keys.Select(k => k.B).Distinct().OrderBy(x => x, StringComparer.Ordinal).ToList();
        var nodes = sources.Union(targets).OrderBy(x => x, StringComparer.Ordinal).ToList();
        var idx = new Dictionary<string, int>();
        for (var i = 0; i < nodes.Count; i++) idx[nodes[i]] = i;

        var n = nodes.Count;
        var matrix = new double[n][];
        for (var i = 0; i < n; i++) matrix[i] = new double[n];

        var result = new NetworkResult
        {
            ValueLabel = weight?.Label ?? "Count",
            FromLabel = from.Label,
            ToLabel = to.Label,
            Nodes = nodes,
            Sources = sources,
            Targets = targets
        };

        double total = 0;
        // Links are emitted in source-index order and then target-index order, so the output does
        // not depend on dictionary order.
        foreach (var kv in grouped.OrderBy(p => idx[p.Key.A]).ThenBy(p => idx[p.Key.B]))
        {
            int a = idx[kv.Key.A], b = idx[kv.Key.B];
            // Each (source, target) key occurs once in grouped, so the cell simply takes that
            // flow's value.
            matrix[a][b] += kv.Value;
            total += kv.Value;
            result.Links.Add(new NetworkLink { From = a, To = b, Weight = kv.Value });
        }
        result.TotalFlow = total;
        result.Matrix = matrix.Select(row => row.ToList()).ToList();
        // PageRank runs on the node matrix with the arguments 0.85 and 120, and its result is read
        // per node index.
        var pageRank = FigureMath.PageRank(matrix, 0.85, 120);

        for (var i = 0; i < n; i++)
        {
            // Out-strength is the node's row sum and in-strength its column sum. NetFlow is
            // positive for nodes that receive more than they send.
            double outS = 0, inS = 0;
            for (var j = 0; j < n; j++) { outS += matrix[i][j]; inS += matrix[j][i]; }
            result.Metrics.Add(new NetworkNodeMetric { Label = nodes[i], InStrength = inS, OutStrength = outS, NetFlow = inS - outS, PageRank = pageRank[i] });
        }

        // The test fields default to NaN and 0, and stay that way for every branch below that only
        // sets a note.
        result.Chi2 = double.NaN;
        result.Df = 0;
        result.P = double.NaN;
        if (weight != null)
            result.TestNote = "Test omitted: the flows are an aggregated measure, not counts.";
        else if (!string.IsNullOrWhiteSpace(req.WeightColumn))
            result.TestNote = "Test omitted: survey-weighted counts are not independent observations.";
        else if (sources.Count < 2 || targets.Count < 2)
            result.TestNote = "Test omitted: it needs at least two sources and two targets.";
        else
        {
            // The test runs on the sources-by-targets submatrix, not the full node matrix. This
            // keeps out rows and columns that hold only zeros.
            var contingency = new double[sources.Count, targets.Count];
            for (var i = 0; i < sources.Count; i++)
                for (var j = 0; j < targets.Count; j++)
                    contingency[i, j] = matrix[idx[sources[i]]][idx[targets[j]]];
            var test = FigureMath.ChiSquareContingency(contingency);
            result.Chi2 = test.Chi2;
            result.Df = test.Df;
            result.P = test.P;
        }
        return result;
    }

    private static async Task<SpatialResult> ComputeSpatialAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var value = Require(req, "value").First ?? throw new FigureComputeException("A value variable is required.");
        var lat = Require(req, "lat").First ?? throw new FigureComputeException("A latitude variable is required.");
        var lon = Require(req, "lon").First ?? throw new FigureComputeException("A longitude variable is required.");
        var region = req.Channel("region")?.First;

        // Columns come back in the order value, latitude, longitude. With a region, rows that lack
        // one are dropped.
        var (rows, groups) = await FetchMatrixAsync(conn, path, new[] { value.Name, lat.Name, lon.Name }, region, false, ct);
        if (rows[0].Length == 0)
            throw new FigureComputeException("The selected columns have no located rows.");

        double[] valueArr = rows[0], latRaw = rows[1], lonRaw = rows[2];
        var uLabels = new List<string>();
        var uVal = new List<double>();
        var uLat = new List<double>();
        var uLon = new List<double>();

        if (region != null && groups != null)
        {
            // Each region's value and coordinates are plain means of its rows. For example, rows
            // with values 2 and 4 and latitudes 10 and 12 give a value of 3 and a latitude of 11.
            var acc = new Dictionary<string, (double Val, double Lat, double Lon, int N)>();
            var seen = new List<string>();
            for (var i = 0; i < groups.Count; i++)
            {
                var g = groups[i];
                if (!acc.TryGetValue(g, out var cur)) { seen.Add(g); cur = (0, 0, 0, 0); }
                acc[g] = (cur.Val + valueArr[i], cur.Lat + latRaw[i], cur.Lon + lonRaw[i], cur.N + 1);
            }
            // Regions appear in the order the scan first meets them.
            foreach (var g in seen)
            {
                var a = acc[g];
                uLabels.Add(g);
                uVal.Add(a.Val / a.N);
                uLat.Add(a.Lat / a.N);
                uLon.Add(a.Lon / a.N);
            }
        }
        else
        {
            // Without regions each row is its own unit, labelled "1", "2" and so on in fetch
            // order.
            for (var i = 0; i < valueArr.Length; i++)
            {
                uLabels.Add((i + 1).ToString());
                uVal.Add(valueArr[i]);
                uLat.Add(latRaw[i]);
                uLon.Add(lonRaw[i]);
            }
        }

        var n = uVal.Count;
        // Any region averaging happens before this check, so three rows that all fall in one
        // region still fail it.
        if (n < 3) throw new FigureComputeException("At least three spatial units are required for Moran's I.");

        var coords = new List<double[]>(n);
        for (var i = 0; i < n; i++) coords.Add(new[] { uLat[i], uLon[i] });
        // k is the unit count minus one, with a minimum of 1 and a maximum of 4. Three units give
        // k = 2, and ten units give k = 4.
        var k = Math.Min(Math.Max(1, n - 1), 4);
        // Each coordinate pair is latitude then longitude, and every unit's neighbours are found
        // from these pairs.
        var weights = FigureMath.KnnWeights(coords, k);
        var moran = FigureMath.MoranI(uVal, weights);
        var (z, lag, lisa) = FigureMath.Lisa(uVal, weights);

        var result = new SpatialResult
        {
            ValueLabel = value.Label,
            RegionLabel = region?.Label,
            MoranI = moran,
            WeightsLabel = k + " nearest neighbours, great-circle distance"
        };
        for (var i = 0; i < n; i++)
        {
            // z is the unit's value on the scale Lisa returns, and lag is its neighbours' weighted
            // z. Zero counts as high on both, for the quadrant below.
            var zv = z[i];
            var lv = lag[i];
            // 0=HH 1=LL 2=HL 3=LH
            int quad = zv >= 0 ? (lv >= 0 ? 0 : 2) : (lv >= 0 ? 3 : 1);
            result.Units.Add(new SpatialUnit
            {
                Label = uLabels[i],
                Value = uVal[i],
                Lat = uLat[i],
                Lon = uLon[i],
                Z = zv,
                Lag = lv,
                Quadrant = quad,
                LocalI = lisa[i]
            });
        }
        return result;
    }

    /// <summary>Numeric columns (column-major) plus, optionally, the grouping text per row.</summary>
    private static async Task<(List<double[]> Columns, List<string>? Groups)> FetchMatrixAsync(
        DuckDBConnection conn, string path, IReadOnlyList<string> numericColumns, FigureRequestColumn? groupColumn,
        bool keepNullGroups, CancellationToken ct)
    {
        // The numeric columns are selected as stored. The group column is cast to text so labels
        // can be matched against value-label codes.
        var select = numericColumns.Select(QuoteId).ToList();
        if (groupColumn != null) select.Add("CAST(" + QuoteId(groupColumn.Name) + " AS VARCHAR)");
        var where = numericColumns.Select(c => QuoteId(c) + " IS NOT NULL").ToList();
        // When null groups are kept, a group value may be missing and is read back as
        // UnlabelledGroup. Numeric columns are required in both cases.
        if (groupColumn != null && !keepNullGroups) where.Add(QuoteId(groupColumn.Name) + " IS NOT NULL");
        var sql = $"SELECT {string.Join(", ", select)} FROM read_parquet({QuoteStr(path)}) WHERE {string.Join(" AND ", where)}";
        var groupLabels = CategoryLabels(groupColumn);
        // One list per numeric column. Every column gains a value for each kept row, so index i
        // refers to the same observation in every column and in groups.
        var columnLists = new List<double>[numericColumns.Count];
        for (var i = 0; i < columnLists.Length; i++) columnLists[i] = new List<double>();
        List<string>? groups = groupColumn != null ? new List<string>() : null;

        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A row with any missing numeric value is skipped, so every column stays the same length.
            var allPresent = true;
            for (var i = 0; i < numericColumns.Count; i++)
            {
                if (reader.IsDBNull(i)) { allPresent = false; break; }
            }
            if (!allPresent) continue;
            for (var i = 0; i < numericColumns.Count; i++)
                columnLists[i].Add(ToDbl(reader.GetValue(i)));
            if (groups != null)
                groups.Add(reader.IsDBNull(numericColumns.Count) ? UnlabelledGroup
                    : MapCategory(groupLabels, reader.GetValue(numericColumns.Count).ToString() ?? ""));
        }
        return (columnLists.Select(l => l.ToArray()).ToList(), groups);
    }

    private static async Task<ConcentrationResult> ComputeConcentrationAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        // This computes the Gini coefficient and the Lorenz curve for a non-negative variable,
        // overall and optionally per group, weighted when survey weights are set.
        var value = Require(req, "var").First ?? throw new FigureComputeException("A numeric variable is required.");
        var group = req.Channel("group")?.First;

        // With survey weights the Gini and the Lorenz curve are population-weighted.
        var weight = req.WeightColumn;
        var (values, weights) = await FetchNumericWeightedAsync(conn, path, value.Name, weight, ct);
        if (values.Length == 0) throw new FigureComputeException("The selected variable has no numeric values.");
        // A single negative value rejects the whole request, because shares of a total are not
        // meaningful with negatives.
        if (values.Any(v => v < 0))
            throw new FigureComputeException("Inequality measures (Gini, Lorenz, decile shares) require non-negative values.");

        var result = new ConcentrationResult
        {
            ValueLabel = value.Label,
            GroupLabel = group?.Label,
            Weighted = weight is not null,
            OverallGini = weight is not null ? FigureMath.WeightedGini(values, weights) : FigureMath.Gini(values),
            Curve = (weight is not null ? FigureMath.WeightedLorenzPoints(values, weights) : FigureMath.LorenzPoints(values))
                .Select(p => new LorenzPoint { Pop = p.CumulativeShareOfUnits, Val = p.CumulativeShareOfValue }).ToList()
        };
        if (group != null)
        {
            // A second query fetches per-group arrays. Only the overall negativity check above
            // applies to them, and that check already covers every group's rows.
            var (labels, groupValues, groupWeights) = await FetchNumericGroupedWeightedAsync(conn, path, value.Name, group, weight, ct);
            for (var i = 0; i < labels.Count; i++)
            {
                var g = weight is not null ? FigureMath.WeightedGini(groupValues[i], groupWeights[i]) : FigureMath.Gini(groupValues[i]);
                result.Groups.Add(new ConcentrationGroup { Label = labels[i], Gini = g });
            }
            // Groups are listed from the most unequal to the least, by descending Gini.
            result.Groups.Sort((a, b) => b.Gini.CompareTo(a.Gini));
        }
        return result;
    }

    /// <summary>
    /// This computes overall deciles and, per group, P10, P50, P90 and their ratios for a
    /// non-negative variable, weighted when survey weights are set.
    /// </summary>
    private static async Task<QuantileResult> ComputeQuantileAsync(DuckDBConnection conn, string path, FigureComputeRequest req, CancellationToken ct)
    {
        var value = Require(req, "var").First ?? throw new FigureComputeException("A numeric variable is required.");
        var group = req.Channel("group")?.First;

        var weight = req.WeightColumn;
        var (values, weights) = await FetchNumericWeightedAsync(conn, path, value.Name, weight, ct);
        if (values.Length == 0) throw new FigureComputeException("The selected variable has no numeric values.");
        if (values.Any(v => v < 0))
            throw new FigureComputeException("Inequality measures (Gini, Lorenz, decile shares) require non-negative values.");

        var result = new QuantileResult
        {
            ValueLabel = value.Label,
            GroupLabel = group?.Label,
            Weighted = weight is not null,
            OverallDeciles = weight is not null ? FigureMath.WeightedDeciles(values, weights) : FigureMath.Deciles(values)
        };
        if (group != null)
        {
            var (labels, groupValues, groupWeights) = await FetchNumericGroupedWeightedAsync(conn, path, value.Name, group, weight, ct);
            for (var i = 0; i < labels.Count; i++)
                result.Groups.Add(MakeQuantileGroup(labels[i], groupValues[i], weight is not null ? groupWeights[i] : null));
            // Groups are ordered by descending median.
            result.Groups.Sort((a, b) => b.P50.CompareTo(a.P50));
        }
        else
        {
            // Without a grouping column, a single row named after the variable summarizes all its
            // values.
            result.Groups.Add(MakeQuantileGroup(value.Label, values, weight is not null ? weights : null));
        }
        return result;
    }

    /// <summary>
    /// P10, P50 and P90 with the P90/P10 and P90/P50 ratios for one group, weighted when weights are given.
    /// </summary>
    private static QuantileGroup MakeQuantileGroup(string label, double[] values, double[]? weights)
    {
        double p10, p50, p90;
        // The weighted quantiles need values sorted together with their weights, so SortByValue
        // reorders both arrays before the three lookups.
        if (weights is not null)
        {
            var (sortedValues, sortedWeights) = FigureMath.SortByValue(values, weights);
            p10 = FigureMath.WeightedQuantile(sortedValues, sortedWeights, 0.10);
            p50 = FigureMath.WeightedQuantile(sortedValues, sortedWeights, 0.50);
            p90 = FigureMath.WeightedQuantile(sortedValues, sortedWeights, 0.90);
        }
        else
        {
            // The input array is copied before sorting, so the caller's array keeps its order.
            var sorted = values.ToArray();
            Array.Sort(sorted);
            p10 = FigureMath.Quantile(sorted, 0.10);
            p50 = FigureMath.Quantile(sorted, 0.50);
            p90 = FigureMath.Quantile(sorted, 0.90);
        }
        // A zero P10 or P50 would make its ratio undefined, so that ratio becomes NaN. For
        // example, P10 5 and P90 20 give R9010 4.
        return new QuantileGroup
        {
            Label = label,
            P10 = p10,
            P50 = p50,
            P90 = p90,
            R9010 = p10 == 0 ? double.NaN : p90 / p10,
            R9050 = p50 == 0 ? double.NaN : p90 / p50
        };
    }

    /// <summary>
    /// Every required channel goes through this, so a missing channel becomes a failed result
    /// naming the channel's id.
    /// </summary>
    private static FigureRequestChannel Require(FigureComputeRequest req, string id) =>
        req.Channel(id) ?? throw new FigureComputeException("The '" + id + "' channel is required for this figure.");

    /// <summary>
    /// What an empty cell stands for: zero rows for a count, the same zero for a sum or a count of
    /// distinct values, and nothing at all for a mean, minimum or maximum, whose value would be
    /// undefined rather than zero.
    /// </summary>
    private static double EmptyCell(FigureRequestColumn measure)
    {
        if (measure.IsRowCount) return 0;
        // A measure with no aggregation is treated as Avg here, matching AggExpression, so its
        // empty cells are NaN.
        return (measure.Agg ?? FigureAggregation.Avg) switch
        {
            FigureAggregation.Count or FigureAggregation.Sum or FigureAggregation.Distinct => 0,
            _ => double.NaN
        };
    }

    /// <summary>
    /// A drawing carries only so many bars, boxes or lines. An axis past the cap keeps its first
    /// categories and says in the report notes how many it shows, rather than the request failing.
    /// </summary>
    private static int CapForDrawing(List<string> categories, string what, List<string> notes)
    {
        // For example, 60 categories with what set to "categories of Region" add "Showing the
        // first 50 of 60 categories of Region.", drop the last 10 in place and return 10.
        if (categories.Count <= MaxCategories) return 0;
        var hidden = categories.Count - MaxCategories;
        notes.Add($"Showing the first {MaxCategories} of {categories.Count} {what}.");
        categories.RemoveRange(MaxCategories, hidden);
        return hidden;
    }

    /// <summary>
    /// Rejects negative survey weights before any aggregation runs over them.
    /// </summary>
    private static async Task ValidateWeightsAsync(DuckDBConnection conn, string path, string weight, CancellationToken ct)
    {
        using var cmd = conn.CreateCommand();
        // The minimum is taken over every row. An all-missing column or an empty file gives NULL
        // and passes, and zero weights are allowed here; the fetchers later drop rows whose weight
        // is not positive.
        cmd.CommandText = $"SELECT MIN({QuoteId(weight)}) FROM read_parquet({QuoteStr(path)})";
        var result = await cmd.ExecuteScalarAsync(ct);
        if (result is not null && result != DBNull.Value && ToDbl(result) < 0)
            throw new FigureComputeException("Survey weights must be non-negative.");
    }

    /// <summary>DuckDB.NET returns DOUBLE, BIGINT (BigInteger), INTEGER as different types; normalise via invariant convert.</summary>
    private static double ToDbl(object v) => v is System.Numerics.BigInteger b ? (double)b : Convert.ToDouble(v, CultureInfo.InvariantCulture);

    private static string AggExpression(FigureRequestColumn value, string? weight = null)
    {
        // The row-count pseudo-measure ignores the column entirely, counting rows or summing
        // weights.
        if (value.IsRowCount)
            return CountExpression(weight);
        var c = QuoteId(value.Name);
        // A measure without an aggregation is averaged, both weighted and unweighted.
        var agg = value.Agg ?? FigureAggregation.Avg;
        if (string.IsNullOrWhiteSpace(weight))
        {
            return agg switch
            {
                FigureAggregation.Count => "COUNT(" + c + ")",
                FigureAggregation.Sum => "SUM(" + c + ")",
                FigureAggregation.Avg => "AVG(" + c + ")",
                FigureAggregation.Min => "MIN(" + c + ")",
                FigureAggregation.Max => "MAX(" + c + ")",
                FigureAggregation.Distinct => "COUNT(DISTINCT " + c + ")",
                _ => "AVG(" + c + ")"
            };
        }
        // A weighted mean divides the weighted sum by the weight total over rows with a value. For
        // example, values 2 and 4 with weights 1 and 3 give (2 + 12) / 4 = 3.5.
        var w = QuoteId(weight);
        // Only rows with a value count toward the weight total; NULLIF leaves a cell null rather
        // than dividing by a zero weight total.
        var den = $"SUM(CASE WHEN {c} IS NOT NULL THEN {w} ELSE 0 END)";
        // A weighted Count is the weight total over rows with a value, and a weighted Sum scales
        // each value by its weight. Distinct counts ignore weights.
        return agg switch
        {
            FigureAggregation.Count => den,
            FigureAggregation.Sum => "SUM(" + c + " * " + w + ")",
            FigureAggregation.Avg => "SUM(" + c + " * " + w + ") / NULLIF(" + den + ", 0)",
            FigureAggregation.Min => "MIN(" + c + ")",  // weights do not affect order
            FigureAggregation.Max => "MAX(" + c + ")",
            FigureAggregation.Distinct => "COUNT(DISTINCT " + c + ")",
            _ => "SUM(" + c + " * " + w + ") / NULLIF(" + den + ", 0)"
        };
    }

    /// <summary>Row count for the row pseudo-measure: worth the row by weight when one is applied.</summary>
    private static string CountExpression(string? weight) =>
        string.IsNullOrWhiteSpace(weight) ? "COUNT(*)" : "SUM(" + QuoteId(weight) + ")";

    /// <summary>
    /// Coded column's value labels keyed by what the storage prints for each value (both spellings of a
    /// whole number, since a float column stores 3.0).
    /// </summary>
    private static Dictionary<string, (string Label, string Name)>? CategoryLabels(FigureRequestColumn? column)
    {
        // This builds the lookup from printed value to label and original code. It returns null
        // when the column has no value labels, which makes callers fall back to the raw text.
        var labels = column?.ValueLabels;
        if (labels is not { Count: > 0 }) return null;
        var map = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
        foreach (var (code, label) in labels)
        {
            map[code] = (label, code);
            // Numeric codes get extra spellings. Code "3" adds "3.0", and code "03" adds "3" and
            // "3.0", so a float column matches. TryAdd never replaces the entry for an exact code.
            if (double.TryParse(code, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
            {
                map.TryAdd(d.ToString(CultureInfo.InvariantCulture), (label, code));
                // Only whole numbers below 1e15 in magnitude get the ".0" spelling, which keeps
                // the cast to long exact. Code "2.5" gets no extra key.
                if (d == Math.Floor(d) && Math.Abs(d) < 1e15)
                    map.TryAdd(((long)d).ToString(CultureInfo.InvariantCulture) + ".0", (label, code));
            }
        }
        return map;
    }

    /// <summary>
    /// This maps a raw value straight to its label with no disambiguation, so two codes sharing a
    /// label produce the same group text.
    /// </summary>
    private static string MapCategory(Dictionary<string, (string Label, string Name)>? labels, string raw) =>
        labels != null && labels.TryGetValue(raw, out var l) ? l.Label : raw;

    private static async Task<CategoryKeys> DistinctCategoriesAsync(DuckDBConnection conn, string path, FigureRequestColumn column, CancellationToken ct)
    {
        // Categories come back as text, ordered by their raw value so numeric codes sort numerically.
        var sql = $"SELECT DISTINCT CAST({QuoteId(column.Name)} AS VARCHAR) AS v, {QuoteId(column.Name)} AS raw " +
                  $"FROM read_parquet({QuoteStr(path)}) WHERE {QuoteId(column.Name)} IS NOT NULL ORDER BY raw";
        // DISTINCT applies to the text and raw pair. Only the text is kept, and CategoryKeys gives
        // each raw value its display name.
        var raws = new List<string>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using (var reader = await cmd.ExecuteReaderAsync(ct))
        {
            while (await reader.ReadAsync(ct))
                raws.Add(reader.GetValue(0).ToString() ?? "");
        }
        return new CategoryKeys(raws, CategoryLabels(column));
    }

    /// <summary>Runs valueExpr per category of dim, keyed by the category's display name.</summary>
    private static async Task<Dictionary<string, double>> GroupOneAsync(DuckDBConnection conn, string path, FigureRequestColumn dim, CategoryKeys keys, string valueExpr, CancellationToken ct)
    {
        // Grouping by the text cast means the keys read back match the raw strings
        // DistinctCategoriesAsync gave CategoryKeys.
        var sql = $"SELECT CAST({QuoteId(dim.Name)} AS VARCHAR) AS k, {valueExpr} AS v FROM read_parquet({QuoteStr(path)}) " +
                  $"WHERE {QuoteId(dim.Name)} IS NOT NULL GROUP BY 1";
        var outv = new Dictionary<string, double>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            // A NULL aggregate, such as an average over no values or a weighted mean with zero
            // weight total, is skipped, so callers fill that cell with EmptyCell.
            if (reader.IsDBNull(1)) continue;
            outv[keys.Of(reader.GetValue(0).ToString() ?? "")] = ToDbl(reader.GetValue(1));
        }
        return outv;
    }

    private static async Task<Dictionary<(string A, string B), double>> GroupTwoAsync(DuckDBConnection conn, string path, FigureRequestColumn dim1, CategoryKeys keys1, FigureRequestColumn dim2, CategoryKeys keys2, string valueExpr, CancellationToken ct)
    {
        // Rows missing either dimension are excluded, so the aggregate for each pair uses only
        // rows that have both.
        var sql = $"SELECT CAST({QuoteId(dim1.Name)} AS VARCHAR) AS k1, CAST({QuoteId(dim2.Name)} AS VARCHAR) AS k2, {valueExpr} AS v FROM read_parquet({QuoteStr(path)}) " +
                  $"WHERE {QuoteId(dim1.Name)} IS NOT NULL AND {QuoteId(dim2.Name)} IS NOT NULL GROUP BY 1, 2";
        var outv = new Dictionary<(string, string), double>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (reader.IsDBNull(2)) continue;
            // Both parts of the key are rekeyed to display names, so lookups use the same strings
            // as the capped axis labels.
            outv[(keys1.Of(reader.GetValue(0).ToString() ?? ""), keys2.Of(reader.GetValue(1).ToString() ?? ""))] = ToDbl(reader.GetValue(2));
        }
        return outv;
    }

    private static async Task<Dictionary<string, double>> GroupManyAsync(DuckDBConnection conn, string path, List<FigureRequestColumn> dims, List<CategoryKeys> keys, List<FigureRequestColumn> filterDims, string valueExpr, CancellationToken ct)
    {
        // Each dimension becomes a text column k0, k1, … placed before the value, so the value
        // sits at position dims.Count.
        var selectDims = string.Concat(dims.Select((d, i) => $"CAST({QuoteId(d.Name)} AS VARCHAR) AS k{i}, "));
        // GROUP BY uses select-list positions 1 to dims.Count. With no dimensions the clause is
        // omitted and the whole filtered table forms one group.
        var groupBy = dims.Count == 0 ? "" : " GROUP BY " + string.Join(", ", Enumerable.Range(1, dims.Count));
        // Filtering on filterDims, not dims, is what lets the totals share the cells' row set.
        var whereClause = filterDims.Count == 0 ? "TRUE" : string.Join(" AND ", filterDims.Select(d => QuoteId(d.Name) + " IS NOT NULL"));
        var sql = $"SELECT {selectDims}{valueExpr} AS v FROM read_parquet({QuoteStr(path)}) WHERE {whereClause}{groupBy}";
        var outv = new Dictionary<string, double>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            if (reader.IsDBNull(dims.Count)) continue;
            var key = new string[dims.Count];
            for (var i = 0; i < dims.Count; i++) key[i] = keys[i].Of(reader.GetValue(i).ToString() ?? "");
            outv[GroupKey(key)] = ToDbl(reader.GetValue(dims.Count));
        }
        return outv;
    }

    /// <summary>
    /// Category names are joined with the ASCII unit separator. For example, ["North", "2020"]
    /// becomes North, U+001F, 2020, and an empty list becomes the empty string.
    /// </summary>
    private static string GroupKey(IEnumerable<string> categories) => string.Join('\x1f', categories);

    private static async Task<double[]> FetchNumericAsync(DuckDBConnection conn, string path, string column, CancellationToken ct)
    {
        // This returns every non-null value of one column in file order, with no weights.
        var sql = $"SELECT {QuoteId(column)} FROM read_parquet({QuoteStr(path)}) WHERE {QuoteId(column)} IS NOT NULL";
        var outv = new List<double>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            if (!reader.IsDBNull(0)) outv.Add(ToDbl(reader.GetValue(0)));
        return outv.ToArray();
    }

    private static async Task<(List<string> Groups, List<double[]> Values)> FetchNumericGroupedAsync(DuckDBConnection conn, string path, string valueColumn, FigureRequestColumn groupColumn, CancellationToken ct)
    {
        // Ordering by the raw value makes groups appear in the column's natural order, even though
        // each group's text is used as its key.
        var sql = $"SELECT CAST({QuoteId(groupColumn.Name)} AS VARCHAR) AS g, {QuoteId(valueColumn)} AS v, {QuoteId(groupColumn.Name)} AS raw FROM read_parquet({QuoteStr(path)}) " +
                  $"WHERE {QuoteId(groupColumn.Name)} IS NOT NULL AND {QuoteId(valueColumn)} IS NOT NULL ORDER BY raw";
        var raws = new List<string>();
        var map = new Dictionary<string, List<double>>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = sql;
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var g = reader.GetValue(0).ToString() ?? "";
                // A group is created the first time its text appears. Because rows arrive sorted
                // by raw value, raws ends up in raw order.
                if (!map.TryGetValue(g, out var list)) { list = new List<double>(); map[g] = list; raws.Add(g); }
                list.Add(ToDbl(reader.GetValue(1)));
            }
        }
        // Display names and value arrays are parallel lists in the order of raws.
        return (new CategoryKeys(raws, CategoryLabels(groupColumn)).Display, raws.Select(r => map[r].ToArray()).ToList());
    }

    /// <summary>
    /// Values and weights together. Unweighted this is the same readout as FetchNumericAsync, with
    /// every weight 1; weighted it returns the chosen positive weight beside each complete observation.
    /// </summary>
    private static async Task<(double[] Values, double[] Weights)> FetchNumericWeightedAsync(DuckDBConnection conn, string path, string column, string? weight, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(weight))
        {
            var plain = await FetchNumericAsync(conn, path, column, ct);
            // Unweighted, each value gets a weight of 1, so weighted formulas reduce to their
            // plain forms.
            return (plain, Enumerable.Repeat(1.0, plain.Length).ToArray());
        }
        var w = QuoteId(weight);
        // Weighted, a row needs a value, a weight, and a weight above zero. Zero-weight rows
        // contribute nothing and are dropped.
        var sql = $"SELECT {QuoteId(column)}, {w} FROM read_parquet({QuoteStr(path)}) " +
                  $"WHERE {QuoteId(column)} IS NOT NULL AND {w} IS NOT NULL AND {w} > 0";
        var values = new List<double>();
        var weights = new List<double>();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
        {
            values.Add(ToDbl(reader.GetValue(0)));
            weights.Add(ToDbl(reader.GetValue(1)));
        }
        return (values.ToArray(), weights.ToArray());
    }

    /// <summary>
    /// Grouped values and grouped weights. Unweighted each weight is 1, so counts and means match
    /// FetchNumericGroupedAsync exactly; weighted only rows with a value, a group and a positive
    /// weight survive.
    /// </summary>
    private static async Task<(List<string> Groups, List<double[]> Values, List<double[]> Weights)>
        FetchNumericGroupedWeightedAsync(DuckDBConnection conn, string path, string valueColumn, FigureRequestColumn groupColumn, string? weight, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(weight))
        {
            var (groups0, values0) = await FetchNumericGroupedAsync(conn, path, valueColumn, groupColumn, ct);
            return (groups0, values0, values0.Select(v => Enumerable.Repeat(1.0, v.Length).ToArray()).ToList());
        }
        var w = QuoteId(weight);
        // This is the weighted counterpart of FetchNumericGroupedAsync. It adds the
        // positive-weight filter and keeps each row's weight beside its value.
        var sql = $"SELECT CAST({QuoteId(groupColumn.Name)} AS VARCHAR) AS g, {QuoteId(valueColumn)} AS v, {w} AS wt, {QuoteId(groupColumn.Name)} AS raw FROM read_parquet({QuoteStr(path)}) " +
                  $"WHERE {QuoteId(groupColumn.Name)} IS NOT NULL AND {QuoteId(valueColumn)} IS NOT NULL AND {w} IS NOT NULL AND {w} > 0 ORDER BY raw";
        var raws = new List<string>();
        var map = new Dictionary<string, (List<double> Vs, List<double> Ws)>(StringComparer.Ordinal);
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = sql;
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
            {
                var g = reader.GetValue(0).ToString() ?? "";
                if (!map.TryGetValue(g, out var pair))
                {
                    pair = (new List<double>(), new List<double>());
                    map[g] = pair;
                    raws.Add(g);
                }
                pair.Vs.Add(ToDbl(reader.GetValue(1)));
                pair.Ws.Add(ToDbl(reader.GetValue(2)));
            }
        }
        // Group labels go through CategoryKeys, so duplicate labels stay distinct, as they do in
        // the unweighted path.
        var keys = new CategoryKeys(raws, CategoryLabels(groupColumn));
        return (new List<string>(keys.Display),
            raws.Select(r => map[r].Vs.ToArray()).ToList(),
            raws.Select(r => map[r].Ws.ToArray()).ToList());
    }

    private static async Task<List<double[]>> FetchNumericListwiseAsync(DuckDBConnection conn, string path, List<string> columns, CancellationToken ct)
    {
        var selectCols = string.Join(", ", columns.Select(QuoteId));
        var where = string.Join(" AND ", columns.Select(c => QuoteId(c) + " IS NOT NULL"));
        // Only rows complete on every listed column are read, so the returned columns are equal in
        // length and index-aligned.
        var sql = $"SELECT {selectCols} FROM read_parquet({QuoteStr(path)}) WHERE {where}";
        var cols = columns.Select(_ => new List<double>()).ToArray();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        using var reader = await cmd.ExecuteReaderAsync(ct);
        while (await reader.ReadAsync(ct))
            for (var i = 0; i < columns.Count; i++) cols[i].Add(ToDbl(reader.GetValue(i)));
        return cols.Select(c => c.ToArray()).ToList();
    }

    private static async Task<List<(string Label, double Count)>> CategoryCountsAsync(DuckDBConnection conn, string path, FigureRequestColumn column, string? weight, CancellationToken ct)
    {
        // weight may be null (unweighted: count rows) or a column name (survey weighted: SUM of weights per category)
        var countExpr = CountExpression(weight);
        // Grouping by both the text and the raw value allows ordering by raw, so counts come back
        // in the column's natural order.
        var sql = $"SELECT CAST({QuoteId(column.Name)} AS VARCHAR) AS k, {countExpr} AS c, {QuoteId(column.Name)} AS raw FROM read_parquet({QuoteStr(path)}) " +
                  $"WHERE {QuoteId(column.Name)} IS NOT NULL GROUP BY k, raw ORDER BY raw";
        var counts = new List<(string, double)>();
        using (var cmd = conn.CreateCommand())
        {
            cmd.CommandText = sql;
            using var reader = await cmd.ExecuteReaderAsync(ct);
            while (await reader.ReadAsync(ct))
                if (!reader.IsDBNull(1)) counts.Add((reader.GetValue(0).ToString() ?? "", ToDbl(reader.GetValue(1))));
        }
        // Counts are keyed by display name; a label shared by several values carries the value's name.
        var keys = new CategoryKeys(counts.Select(c => c.Item1), CategoryLabels(column));
        // Each raw text is replaced by its display name, so the frequency rows use the same names
        // as the other figures.
        return counts.Select(c => (keys.Of(c.Item1), c.Item2)).ToList();
    }

    /// <summary>
    /// This copies an OLS fit into a term table. The intercept comes first, followed by one term
    /// per predictor in input order.
    /// </summary>
    private static RegressionResult BuildRegression(string depLabel, List<string> predLabels, OlsResult ols)
    {
        var reg = new RegressionResult
        {
            DepLabel = depLabel,
            PredLabels = predLabels,
            R2 = ols.R2,
            AdjR2 = ols.AdjR2,
            F = ols.F,
            FP = ols.FP,
            N = ols.N
        };
        // The intercept sets no standardized beta or confidence bounds, unlike the predictor terms
        // that follow.
        reg.Terms.Add(new RegressionTerm { Name = "(Intercept)", B = ols.Coef[0], Se = ols.Se[0], T = ols.T[0], P = ols.P[0] });
        // Coefficient i belongs to predictor i - 1, because index 0 is the intercept.
        for (var i = 1; i < ols.Coef.Length; i++)
        {
            reg.Terms.Add(new RegressionTerm
            {
                Name = predLabels[i - 1],
                B = ols.Coef[i],
                Se = ols.Se[i],
                T = ols.T[i],
                P = ols.P[i],
                BetaStd = ols.BetaStd[i],
                CiLo = ols.CiLo[i],
                CiHi = ols.CiHi[i]
            });
        }
        return reg;
    }

    /// <summary>
    /// This ranks the series at each time point by value, from highest to lowest. A series with a
    /// non-finite value at a time point keeps rank 0 there.
    /// </summary>
    private static void AssignRanks(TrendResult result)
    {
        var t = result.TimeLabels.Count;
        foreach (var s in result.Series) s.Rank = new List<int>(new int[t]);
        for (var i = 0; i < t; i++)
        {
            // Only finite values are ranked. OrderByDescending is stable, so tied series rank in
            // their list order.
            var order = result.Series
                .Select((s, idx) => (Idx: idx, Val: i < s.Values.Count ? s.Values[i] : double.NaN))
                .Where(x => double.IsFinite(x.Val))
                .OrderByDescending(x => x.Val)
                .ToList();
            // For example, values 7, NaN and 9 at one time point give ranks 2, 0 and 1.
            for (var r = 0; r < order.Count; r++)
                result.Series[order[r].Idx].Rank[i] = r + 1;
        }
    }

    private static List<List<string>> CartesianProduct(List<List<string>> dims)
    {
        // This starts from one empty tuple and extends every tuple by each value of the next
        // dimension. For example, [a, b] and [x, y] give ax, ay, bx, by. An empty dimension list
        // yields one empty tuple, and any empty dimension yields none.
        var acc = new List<List<string>> { new() };
        foreach (var dim in dims)
        {
            var next = new List<List<string>>();
            foreach (var prefix in acc)
                foreach (var v in dim)
                {
                    var combined = new List<string>(prefix) { v };
                    next.Add(combined);
                }
            acc = next;
        }
        return acc;
    }

    /// <summary>
    /// This copies a rectangular array row by row into nested lists, keeping [i, k] at row i,
    /// position k.
    /// </summary>
    private static List<List<double>> ToJagged(double[,] m)
    {
        var rows = m.GetLength(0); var cols = m.GetLength(1);
        var j = new List<List<double>>(rows);
        for (var i = 0; i < rows; i++)
        {
            var row = new List<double>(cols);
            for (var k = 0; k < cols; k++) row.Add(m[i, k]);
            j.Add(row);
        }
        return j;
    }

    /// <summary>
    /// The name is wrapped in double quotes with inner quotes doubled, so a"b becomes "a""b".
    /// </summary>
    private static string QuoteId(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
    /// <summary>
    /// The value is wrapped in single quotes with inner quotes doubled, so O'Neil.parquet becomes
    /// 'O''Neil.parquet'.
    /// </summary>
    private static string QuoteStr(string value) => "'" + value.Replace("'", "''") + "'";
}
