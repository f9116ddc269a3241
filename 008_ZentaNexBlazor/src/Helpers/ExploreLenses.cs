/*
 * Turns a selection of dataset variables into suggested figure lenses, each holding a deferred
 * builder that authors a FigureDefinition without rendering anything. ExploreLenses.For sorts the
 * selection into numeric, categorical, date and text-like lists, picks lenses from those counts,
 * and returns them in an ExploreLensSet together with the text-like variables and a
 * shared-label-set flag. Every figure lens gets its Build delegate from the private Lens helper,
 * which creates a new definition of the lens's type and runs a fill action that sets the mode,
 * role pools, column labels and encoding channels. ExploreLens.Definition then calls Build and
 * binds a copied data source and the weight.
 */
using Renbetra.Figures;

namespace ZentaNex.Blazor.Helpers;

/// <summary>The lenses offered for a selection, together with the text-like variables set aside and
/// whether the selected categorical variables share one label set.</summary>
public sealed class ExploreLensSet
{
    /// <summary>
    /// Returned by For for an empty selection: no lenses, nothing set aside, and SharedLabelSet
    /// false.
    /// </summary>
    public static readonly ExploreLensSet Empty = new();

    /// <summary>
    /// Kept in suggestion order; for a single-variable selection the Profile lens always comes
    /// first.
    /// </summary>
    public IReadOnlyList<ExploreLens> Lenses { get; init; } = Array.Empty<ExploreLens>();

    /// <summary>
    /// For fills this with every selected variable whose IsTextLike is true, in selection order.
    /// </summary>
    public IReadOnlyList<ExploreVariable> SetAside { get; init; } = Array.Empty<ExploreVariable>();

    /// <summary>
    /// True only when at least two categorical variables are selected and all of them carry the
    /// same non-null LabelSetId.
    /// </summary>
    public bool SharedLabelSet { get; init; }

    /// <summary>
    /// Linear search that returns the first lens with a matching Id; a null id short-circuits to
    /// null without scanning.
    /// </summary>
    public ExploreLens? Find(string? id) => id == null ? null : Lenses.FirstOrDefault(lens => lens.Id == id);
}

/// <summary>One explore lens — a candidate, specific figure (or the variable Profile) for the
/// current selection.</summary>
public sealed record ExploreLens(
    string Id,
    string Label,
    string? FigureType,
    string Title,
    Func<FigureDefinition>? Build)
{
    /// <summary>The Profile (page) lens: not a figure.</summary>
    public bool IsProfile => FigureType == null;

    /// <summary>The authored definition, bound to a dataset and the weight. Every call builds a
    /// fresh definition rather than mutating a shared one.</summary>
    public FigureDefinition Definition(FigureDataSource source, string? weight, string? weightLabel = null)
    {
        // Only valid for figure lenses: the Profile lens has a null Build, so the null-forgiving
        // call requires callers to check IsProfile first.
        var def = Build!();
        // A new FigureDataSource is built from the listed fields, so later changes to
        // def.DataSource do not reach the caller's source object.
        def.DataSource = new FigureDataSource
        {
            EntityId = source.EntityId,
            ShapeUri = source.ShapeUri,
            RecordId = source.RecordId,
            FrameId = source.FrameId,
            FileId = source.FileId,
            Name = source.Name,
        };
        // The weight is kept only when FigureTypes.SupportsWeighting accepts the figure type;
        // otherwise WeightVar is null.
        def.WeightVar = FigureTypes.SupportsWeighting(def.Type) ? weight : null;
        if (weight != null)
        {
            // The label is added whether or not the type supports weighting; TryAdd leaves an
            // existing entry alone, so a weight column that is also a lens variable keeps the
            // Display label AddTo wrote, and a blank weightLabel falls back to the column name.
            def.ColumnLabels.TryAdd(weight, string.IsNullOrWhiteSpace(weightLabel) ? weight : weightLabel!);
        }
        return def;
    }
}

/// <summary>Offers figures from a variable selection. Chooses figure types only and authors their
/// definitions — no rendering.</summary>
public static class ExploreLenses
{
    /// <summary>Figures become unreadable off a handful: past this a selection may still be
    /// characterised (Profile), but offers no figures until it is narrowed.</summary>
    public const int MaxSelection = 8;

    /// <summary>
    /// Chooses lenses in two ways: a single variable gets Profile plus lenses for its kind, while
    /// several variables get an optional time lens from the first date followed by FigureLenses.
    /// For example a date, a numeric and a categorical give Trend (series from the categorical),
    /// then box plot, summary, mean columns, confidence intervals, ANOVA and histograms.
    /// </summary>
    public static ExploreLensSet For(IReadOnlyList<ExploreVariable> selection)
    {
        // An empty selection returns the shared Empty instance.
        if (selection.Count == 0)
        {
            return ExploreLensSet.Empty;
        }

        // The lists keep selection order, and later code takes the first entry of a list as its
        // primary role; a variable whose several Is flags hold lands in each matching list.
        var textSet = selection.Where(v => v.IsTextLike).ToList();
        var nums = selection.Where(v => v.IsNumeric).ToList();
        var cats = selection.Where(v => v.IsCategorical).ToList();
        var dates = selection.Where(v => v.IsDate).ToList();
        // The property pattern captures the first categorical's label set only when it is
        // non-null, so two categoricals both with a null LabelSetId still count as not shared.
        var shared = cats.Count >= 2
                     && cats[0].LabelSetId is { } set
                     && cats.All(c => c.LabelSetId == set);

        var lenses = new List<ExploreLens>();
        // A lone variable that is neither numeric, categorical nor date, such as a text-like one,
        // gets the Profile lens alone.
        if (selection.Count == 1)
        {
            var v = selection[0];
            lenses.Add(Profile(v));
            if (v.IsNumeric)
            {
                lenses.Add(Histogram(v, null));
                lenses.Add(BoxPlot(v, null));
            }
            else if (v.IsCategorical)
            {
                lenses.Add(Frequency(v));
                lenses.Add(Donut(v));
            }
            else if (v.IsDate)
            {
                lenses.Add(CountsOverTime(v));
            }
            return new ExploreLensSet { Lenses = lenses, SetAside = textSet, SharedLabelSet = shared };
        }

        // Only the first date drives the time lens; any further dates are ignored here.
        if (dates.Count > 0)
        {
            var date = dates[0];
            if (nums.Count > 0)
            {
                // The first categorical, when present, becomes the trend's series.
                lenses.Add(Trend(date, nums[0], cats.Count > 0 ? cats[0] : null));
            }
            else if (cats.Count > 0)
            {
                lenses.Add(Composition(date, cats[0]));
                // The id crosstab-time keeps this lens apart from the plain crosstab that
                // FigureLenses emits when two or more categoricals are selected, so both can
                // appear together and Find can tell them apart.
                lenses.Add(Crosstab(new[] { date, cats[0] }, null, "crosstab-time"));
            }
            else
            {
                // Reached with only dates and non-numeric, non-categorical variables, for example
                // two dates.
                lenses.Add(CountsOverTime(date));
            }
        }

        // FigureLenses may add nothing: one date plus one numeric gives n = 1 and k = 0, which
        // matches no branch, so Trend is the only lens.
        lenses.AddRange(FigureLenses(nums, cats, shared));
        return new ExploreLensSet { Lenses = lenses, SetAside = textSet, SharedLabelSet = shared };
    }

    /// <summary>The figure-producing lenses for a multi-variable selection, in suggestion order.</summary>
    private static IEnumerable<ExploreLens> FigureLenses(
        List<ExploreVariable> nums, List<ExploreVariable> cats, bool shared)
    {
        // The first categorical doubles as the colour variable in the numeric branches.
        var n = nums.Count;
        var k = cats.Count;
        var colour = k > 0 ? cats[0] : null;

        // With two or more numerics the categorical count only affects colour; no grouped lenses
        // are offered.
        if (n >= 2)
        {
            if (n == 2)
            {
                // The first numeric goes on x and the second on y.
                yield return Scatter(nums[0], nums[1], colour);
                yield return Correlation(nums);
                yield return Regression(nums);
            }
            else if (n == 3)
            {
                // The third numeric sets bubble size.
                yield return Bubble(nums[0], nums[1], nums[2], colour);
                yield return Correlation(nums);
                yield return ScatterMatrix(nums);
                yield return Regression(nums);
            }
            else
            {
                // From four numerics on, no scatter or bubble is offered; the matrix-style lenses
                // and PCA take all of them.
                yield return Correlation(nums);
                yield return ScatterMatrix(nums);
                yield return Regression(nums);
                yield return Pca(nums, colour);
            }
        }
        else if (n == 1 && k == 1)
        {
            // Exactly one numeric and one categorical: distribution and group-comparison lenses.
            yield return BoxPlot(nums[0], cats[0]);
            yield return Summary(nums[0], cats[0]);
            yield return MeanColumns(nums[0], cats[0]);
            yield return ConfidenceIntervals(nums[0], cats[0]);
            yield return Anova(nums[0], cats[0]);
            yield return Histogram(nums[0], cats[0]);
        }
        else if (n == 1 && k >= 2)
        {
            // Only the first two categoricals feed the grouped columns and heatmap, while the
            // crosstab takes every categorical as a dimension.
            yield return GroupedColumns(nums[0], cats[0], cats[1]);
            yield return Heatmap(cats[0], cats[1], nums[0]);
            yield return Crosstab(cats, nums[0], "crosstab");
            yield return BoxPlot(nums[0], cats[0]);
            yield return Summary(nums[0], cats[0]);
        }
        else if (n == 0 && k >= 2)
        {
            // A shared label set means both variables use the same categories, so the flow lenses
            // treat the first as source and the second as target.
            if (shared)
            {
                yield return Transition(cats[0], cats[1]);
                yield return Sankey(cats[0], cats[1]);
                yield return Chord(cats[0], cats[1]);
            }
            yield return Crosstab(cats, null, "crosstab");
            yield return ChiSquare(cats[0], cats[1]);
            yield return Heatmap(cats[0], cats[1], null);
            // Stacked columns are offered only when the label sets differ.
            if (!shared)
            {
                yield return StackedColumns(cats[0], cats[1]);
            }
        }
    }

    /// <summary>
    /// Null FigureType makes IsProfile true, and the null Build means Definition cannot be used on
    /// it.
    /// </summary>
    private static ExploreLens Profile(ExploreVariable v)
        => new("profile", "Profile", null, v.Display, null);

    /// <summary>
    /// A group switches the id to histogram-panels and the label to the plural form, so the grouped
    /// and ungrouped histograms are distinct lenses.
    /// </summary>
    private static ExploreLens Histogram(ExploreVariable value, ExploreVariable? group)
        => Lens(group == null ? "histogram" : "histogram-panels",
            group == null ? "Histogram" : "Histograms",
            "histogram",
            group == null ? $"Distribution of {value.Display}" : $"Distribution of {value.Display} by {group.Display}",
            def => Distribution(def, value, group));

    /// <summary>
    /// Without a group the title falls back to an empty string when the variable has no Display.
    /// </summary>
    private static ExploreLens BoxPlot(ExploreVariable value, ExploreVariable? group)
        => Lens("boxplot", "Box plot", "boxplot",
            group == null ? value.Display ?? "" : $"{value.Display} by {group.Display}",
            def => Distribution(def, value, group));

    /// <summary>
    /// Shared by histograms and box plots: the value is an averaged measure, and with no group the
    /// cat channel is marked cleared rather than left unset.
    /// </summary>
    private static void Distribution(FigureDefinition def, ExploreVariable value, ExploreVariable? group)
    {
        def.Mode = AnalysisMode.Tab;
        AddMeasure(def, value);
        def.Enc["value"] = Single(value);
        if (group != null)
        {
            AddDim(def, group);
            def.Enc["cat"] = Single(group);
        }
        else
        {
            def.Enc["cat"] = new FigureChannelOverride { Cleared = true };
        }
    }

    /// <summary>
    /// Counts one categorical; no measure is added, only the dimension and cat channel.
    /// </summary>
    private static ExploreLens Frequency(ExploreVariable cat)
        => Lens("freq", "Frequency", "freq", $"Frequency of {cat.Display}", def =>
        {
            def.Mode = AnalysisMode.Tab;
            AddDim(def, cat);
            def.Enc["cat"] = Single(cat);
        });

    private static ExploreLens Donut(ExploreVariable cat)
        => Lens("donut", "Donut", "donut", $"Share of {cat.Display}", def =>
        {
            def.Mode = AnalysisMode.Tab;
            AddDim(def, cat);
            def.Enc["cat"] = Single(cat);
        });

    /// <summary>
    /// No measure is added, so the columns stand for rows per date value; the series channel is
    /// cleared explicitly.
    /// </summary>
    private static ExploreLens CountsOverTime(ExploreVariable date)
        => Lens("counts-over-time", "Counts over time", "columns", $"Rows by {date.Display}", def =>
        {
            def.Mode = AnalysisMode.Tab;
            AddDim(def, date);
            def.Enc["cat"] = Single(date);
            def.Enc["series"] = new FigureChannelOverride { Cleared = true };
        });

    /// <summary>
    /// The date runs along the category axis and the categorical forms the stacked series.
    /// </summary>
    private static ExploreLens Composition(ExploreVariable date, ExploreVariable cat)
        => Lens("composition", "Composition over time", "columns-stacked",
            $"{cat.Display} by {date.Display}", def =>
            {
                def.Mode = AnalysisMode.Tab;
                AddDim(def, date);
                AddDim(def, cat);
                def.Enc["cat"] = Single(date);
                def.Enc["series"] = Single(cat);
            });

    private static ExploreLens Trend(ExploreVariable date, ExploreVariable value, ExploreVariable? series)
        => Lens("trend", "Trend", "trend-multi",
            series == null
                ? $"Mean {value.Display} by {date.Display}"
                : $"Mean {value.Display} by {date.Display} and {series.Display}",
            def =>
            {
                // Trend mode puts the optional series in the Grp role instead of Dims, unlike the
                // tabular lenses.
                def.Mode = AnalysisMode.Trend;
                AddDim(def, date);
                AddMeasure(def, value);
                def.Enc["time"] = Single(date);
                def.Enc["value"] = Single(value);
                if (series != null)
                {
                    AddTo(def.Roles.Grp, def, series);
                    def.Enc["series"] = Single(series);
                }
                else
                {
                    def.Enc["series"] = new FigureChannelOverride { Cleared = true };
                }
            });

    /// <summary>
    /// The title reads y by x, so the second numeric is named first.
    /// </summary>
    private static ExploreLens Scatter(ExploreVariable x, ExploreVariable y, ExploreVariable? colour)
        => Lens("scatter", "Scatter", "scatter", $"{y.Display} by {x.Display}", def =>
        {
            def.Mode = AnalysisMode.Rel;
            AddTo(def.Roles.Vars, def, x);
            AddTo(def.Roles.Vars, def, y);
            def.Enc["x"] = Single(x);
            def.Enc["y"] = Single(y);
            Colour(def, colour);
        });

    private static ExploreLens Bubble(
        ExploreVariable x, ExploreVariable y, ExploreVariable size, ExploreVariable? colour)
        => Lens("bubble", "Bubble", "bubble", $"{y.Display} by {x.Display}, sized by {size.Display}", def =>
        {
            def.Mode = AnalysisMode.Rel;
            AddTo(def.Roles.Vars, def, x);
            AddTo(def.Roles.Vars, def, y);
            AddTo(def.Roles.Vars, def, size);
            def.Enc["x"] = Single(x);
            def.Enc["y"] = Single(y);
            def.Enc["size"] = Single(size);
            Colour(def, colour);
        });

    /// <summary>
    /// The colour variable goes into the Cvars role; with none, the colour channel is marked
    /// cleared.
    /// </summary>
    private static void Colour(FigureDefinition def, ExploreVariable? colour)
    {
        if (colour != null)
        {
            AddTo(def.Roles.Cvars, def, colour);
            def.Enc["colour"] = Single(colour);
        }
        else
        {
            def.Enc["colour"] = new FigureChannelOverride { Cleared = true };
        }
    }

    private static ExploreLens Correlation(List<ExploreVariable> nums)
        => Lens("corr-matrix", "Correlation", "corr-matrix", $"Correlation of {Join(nums)}", def
            => Multi(def, nums));

    private static ExploreLens ScatterMatrix(List<ExploreVariable> nums)
        => Lens("splom", "Scatter matrix", "splom", $"Scatter matrix of {Join(nums)}", def => Multi(def, nums));

    /// <summary>
    /// The vars channel lists variable names in selection order, matching the order they were added
    /// to Vars.
    /// </summary>
    private static void Multi(FigureDefinition def, List<ExploreVariable> nums)
    {
        def.Mode = AnalysisMode.Rel;
        foreach (var v in nums) AddTo(def.Roles.Vars, def, v);
        def.Enc["vars"] = new FigureChannelOverride { VariableIds = nums.Select(v => v.Name).ToList() };
    }

    /// <summary>
    /// The first numeric is the dependent variable and the rest are predictors; for a, b, c the
    /// title is a regressed on b and c.
    /// </summary>
    private static ExploreLens Regression(List<ExploreVariable> nums)
        => Lens("regression", "Regression", "regression",
            $"{nums[0].Display} regressed on {Join(nums.Skip(1).ToList())}", def =>
            {
                def.Mode = AnalysisMode.Rel;
                foreach (var v in nums) AddTo(def.Roles.Vars, def, v);
                def.Enc["dep"] = Single(nums[0]);
                def.Enc["pred"] = new FigureChannelOverride { VariableIds = nums.Skip(1).Select(v => v.Name).ToList() };
            });

    /// <summary>
    /// Unlike Colour, the PCA colour variable is put into Grp rather than Cvars, under Multi mode.
    /// </summary>
    private static ExploreLens Pca(List<ExploreVariable> nums, ExploreVariable? colour)
        => Lens("pca", "PCA", "pca-biplot", $"Principal components of {Join(nums)}", def =>
        {
            def.Mode = AnalysisMode.Multi;
            foreach (var v in nums) AddTo(def.Roles.Vars, def, v);
            def.Enc["vars"] = new FigureChannelOverride { VariableIds = nums.Select(v => v.Name).ToList() };
            if (colour != null)
            {
                AddTo(def.Roles.Grp, def, colour);
                def.Enc["colour"] = Single(colour);
            }
            else
            {
                def.Enc["colour"] = new FigureChannelOverride { Cleared = true };
            }
        });

    /// <summary>
    /// Summary, confidence intervals and ANOVA share Grouped and differ only in id, type and title.
    /// </summary>
    private static ExploreLens Summary(ExploreVariable value, ExploreVariable group)
        => Lens("summary", "Summary", "summary", $"{value.Display} by {group.Display}", def
            => Grouped(def, value, group));

    private static ExploreLens ConfidenceIntervals(ExploreVariable value, ExploreVariable group)
        => Lens("ci", "Conf. intervals", "ci", $"Mean {value.Display} by {group.Display}", def
            => Grouped(def, value, group));

    private static ExploreLens Anova(ExploreVariable value, ExploreVariable group)
        => Lens("anova", "ANOVA", "anova", $"{value.Display} by {group.Display}", def
            => Grouped(def, value, group));

    private static ExploreLens MeanColumns(ExploreVariable value, ExploreVariable group)
        => Lens("mean-columns", "Mean columns", "columns", $"Mean {value.Display} by {group.Display}", def =>
        {
            // Grouped runs first, then the series channel is cleared for plain mean columns.
            Grouped(def, value, group);
            def.Enc["series"] = new FigureChannelOverride { Cleared = true };
        });

    /// <summary>
    /// The group is a dimension on the cat channel and the value is a measure averaged by
    /// AddMeasure.
    /// </summary>
    private static void Grouped(FigureDefinition def, ExploreVariable value, ExploreVariable group)
    {
        def.Mode = AnalysisMode.Tab;
        AddDim(def, group);
        AddMeasure(def, value);
        def.Enc["cat"] = Single(group);
        def.Enc["value"] = Single(value);
    }

    private static ExploreLens GroupedColumns(ExploreVariable value, ExploreVariable cat, ExploreVariable series)
        => Lens("grouped-columns", "Grouped columns", "columns-grouped",
            $"Mean {value.Display} by {cat.Display} and {series.Display}", def =>
            {
                def.Mode = AnalysisMode.Tab;
                AddDim(def, cat);
                AddDim(def, series);
                AddMeasure(def, value);
                def.Enc["cat"] = Single(cat);
                def.Enc["series"] = Single(series);
                def.Enc["value"] = Single(value);
            });

    private static ExploreLens StackedColumns(ExploreVariable cat, ExploreVariable series)
        => Lens("stacked-columns", "Stacked columns", "columns-stacked",
            $"{series.Display} by {cat.Display}", def =>
            {
                def.Mode = AnalysisMode.Tab;
                AddDim(def, cat);
                AddDim(def, series);
                def.Enc["cat"] = Single(cat);
                def.Enc["series"] = Single(series);
            });

    /// <summary>
    /// Without a value no measure is added; with one, its mean is shown per cat and series cell.
    /// </summary>
    private static ExploreLens Heatmap(ExploreVariable cat, ExploreVariable series, ExploreVariable? value)
        => Lens("heatmap", "Heatmap", "heatmap",
            value == null ? $"{series.Display} by {cat.Display}" : $"Mean {value.Display} by {cat.Display} and {series.Display}",
            def =>
            {
                def.Mode = AnalysisMode.Tab;
                AddDim(def, cat);
                AddDim(def, series);
                def.Enc["cat"] = Single(cat);
                def.Enc["series"] = Single(series);
                if (value != null)
                {
                    AddMeasure(def, value);
                    def.Enc["value"] = Single(value);
                }
            });

    /// <summary>
    /// The first dimension goes to rows and every other one to columns; for dims A, B, C with no
    /// value the title is B and C by A.
    /// </summary>
    private static ExploreLens Crosstab(IReadOnlyList<ExploreVariable> dims, ExploreVariable? value, string id)
        => Lens(id, "Crosstab", "table",
            value == null
                ? $"{Join(dims.Skip(1).ToList())} by {dims[0].Display}"
                : $"Mean {value.Display} by {Join(dims)}",
            def =>
            {
                def.Mode = AnalysisMode.Tab;
                for (int d = 0; d < dims.Count; d++)
                {
                    AddDim(def, dims[d]);
                    // TableAxis is keyed by variable name, so a repeated name keeps the axis from
                    // its last position.
                    def.TableAxis[dims[d].Name] = d == 0 ? FigureTableAxis.Rows : FigureTableAxis.Cols;
                }
                if (value != null)
                {
                    AddMeasure(def, value);
                }
            });

    /// <summary>
    /// Both categoricals go into Cvars under Rel mode, with the first as row and the second as
    /// column.
    /// </summary>
    private static ExploreLens ChiSquare(ExploreVariable row, ExploreVariable col)
        => Lens("chi-square", "Chi-square", "chi-square", $"{col.Display} by {row.Display}", def =>
        {
            def.Mode = AnalysisMode.Rel;
            AddTo(def.Roles.Cvars, def, row);
            AddTo(def.Roles.Cvars, def, col);
            def.Enc["row"] = Single(row);
            def.Enc["col"] = Single(col);
        });

    private static ExploreLens Transition(ExploreVariable from, ExploreVariable to)
        => Lens("transition", "Transition", "transition", $"{from.Display} to {to.Display}", def
            => Flow(def, from, to));

    private static ExploreLens Sankey(ExploreVariable from, ExploreVariable to)
        => Lens("sankey", "Sankey", "sankey", $"{from.Display} to {to.Display}", def => Flow(def, from, to));

    private static ExploreLens Chord(ExploreVariable from, ExploreVariable to)
        => Lens("chord", "Chord", "chord", $"{from.Display} to {to.Display}", def => Flow(def, from, to));

    /// <summary>
    /// Net mode with both variables as nodes; the weight channel is cleared, so flows are not
    /// driven by a variable.
    /// </summary>
    private static void Flow(FigureDefinition def, ExploreVariable from, ExploreVariable to)
    {
        def.Mode = AnalysisMode.Net;
        AddTo(def.Roles.Nodes, def, from);
        AddTo(def.Roles.Nodes, def, to);
        def.Enc["from"] = Single(from);
        def.Enc["to"] = Single(to);
        def.Enc["weight"] = new FigureChannelOverride { Cleared = true };
    }

    /// <summary>
    /// Wraps the fill action in a closure that builds a new definition of the given type on each
    /// call, so every Build returns an independent definition.
    /// </summary>
    private static ExploreLens Lens(
        string id, string label, string type, string title, Action<FigureDefinition> fill)
        => new(id, label, type, title, () =>
        {
            var def = new FigureDefinition { Type = type };
            fill(def);
            return def;
        });

    /// <summary>
    /// Channels reference variables by Name, the same key used in role pools and ColumnLabels.
    /// </summary>
    private static FigureChannelOverride Single(ExploreVariable v)
        => new() { VariableId = v.Name };

    private static void AddDim(FigureDefinition def, ExploreVariable v) => AddTo(def.Roles.Dims, def, v);

    /// <summary>
    /// Adds the name once per pool, so repeated calls for one variable do not duplicate it, but
    /// always overwrites the column label with Display.
    /// </summary>
    private static void AddTo(List<string> pool, FigureDefinition def, ExploreVariable v)
    {
        if (!pool.Contains(v.Name))
        {
            pool.Add(v.Name);
        }
        def.ColumnLabels[v.Name] = v.Display;
    }

    /// <summary>
    /// Deduplicates by column; an existing measure for that column is left as it is, and new ones
    /// always use Avg.
    /// </summary>
    private static void AddMeasure(FigureDefinition def, ExploreVariable v)
    {
        if (def.Roles.Measures.All(m => m.Column != v.Name))
        {
            def.Roles.Measures.Add(new FigureMeasure { Column = v.Name, Agg = FigureAggregation.Avg });
        }
        def.ColumnLabels[v.Name] = v.Display;
    }

    /// <summary>
    /// Builds a readable list with a serial comma: one name alone, two joined by and, three as a,
    /// b, and c; an empty list gives an empty string.
    /// </summary>
    private static string Join(IReadOnlyList<ExploreVariable> vars) => vars.Count switch
    {
        0 => string.Empty,
        1 => vars[0].Display!,
        2 => $"{vars[0].Display} and {vars[1].Display}",
        _ => $"{string.Join(", ", vars.Take(vars.Count - 1).Select(v => v.Display))}, and {vars[^1].Display}"
    };
}
