using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.Statistics;

namespace Renbetra.Figures.Compute;

/// <summary>
/// Shared numeric helpers used by more than one figure: MathNet handles the well defined
/// statistics (mean, variance, sorted-sample quantiles, the Pearson correlation matrix), and
/// this class holds the project-specific formulations: Lorenz curves, Gini coefficients and
/// deciles, their weighted counterparts, principal components, clustering, spatial statistics,
/// regression and the distribution tail helpers.
/// </summary>
public static class FigureMath
{
    // MathNet's SortedArrayStatistics take an array. Every figure in this suite uses default
    // NumPy-style linear interpolation and feeds an IReadOnlyList; materialise once at the
    // boundary instead of threading IList through the hand rolled loops.
    private static double[] AsArray(IReadOnlyList<double> a) =>
        a as double[] ?? a.ToArray();

    /// <summary>Arithmetic mean. Empty input is NaN.</summary>
    public static double Mean(IReadOnlyList<double> a) =>
        a.Count == 0 ? double.NaN : Statistics.Mean(a);

    /// <summary>Sample variance, the conventional default.</summary>
    public static double Variance(IReadOnlyList<double> a) =>
        a.Count < 2 ? double.NaN : Statistics.Variance(a);

    public static double Sd(IReadOnlyList<double> a) => Math.Sqrt(Variance(a));

    /// <summary>
    /// The <paramref name="q"/> quantile of an ascending-sorted sample, using linear
    /// interpolation between closest ranks (<c>q * (n-1)</c>, 0..1): the default method of NumPy,
    /// R and MathNet. Empty samples are NaN.
    /// </summary>
    public static double Quantile(IReadOnlyList<double> sortedAscending, double q)
    {
        if (sortedAscending.Count == 0)
        {
            return double.NaN;
        }
        // R7 is the q * (n - 1) interpolation described above, chosen explicitly rather than left
        // to a default.
        return SortedArrayStatistics.QuantileCustom(
            AsArray(sortedAscending), q, QuantileDefinition.R7);
    }

    /// <summary>
    /// Descriptive statistics, for a short data listing or an auditor sanity check.
    /// </summary>
    public static Describe Summarize(IReadOnlyList<double> values)
    {
        // The input is copied before sorting, so the caller's list is never reordered.
        double[] v = values.ToArray();
        Array.Sort(v);
        return new Describe
        {
            N = v.Length,
            Mean = Mean(v),
            Sd = Sd(v),
            Min = v.Length == 0 ? double.NaN : v[0],
            Q1 = Quantile(v, 0.25),
            Median = Quantile(v, 0.50),
            Q3 = Quantile(v, 0.75),
            Max = v.Length == 0 ? double.NaN : v[^1],
        };
    }

    /// <summary>
    /// The Gini coefficient in 0..1 (0 equal, 1 fully concentrated), computed by the
    /// ascending-rank formula <c>2 * sum(rank*value) / (n * sum) - (n+1) / n</c>.
    /// </summary>
    public static double Gini(IReadOnlyList<double> values)
    {
        int n = values.Count;
        if (n == 0)
        {
            return double.NaN;
        }
        double[] v = values.ToArray();
        Array.Sort(v);
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            sum += v[i];
        }
        // An all-zero sample has no shares, so it returns NaN rather than dividing by zero.
        if (sum == 0)
        {
            return double.NaN;
        }
        double weighted = 0;
        for (int i = 0; i < n; i++)
        {
            weighted += (i + 1) * v[i];
        }
        // For values 0, 0, 1: sum = 1 and weighted = 3, so 2 * 3 / 3 - 4 / 3 = 0.667. This is the
        // largest possible Gini for n = 3, which is (n - 1) / n, so the value only reaches 1 as n
        // grows.
        return 2 * weighted / (n * sum) - (n + 1.0) / n;
    }

    /// <summary>
    /// Lorenz curve points: the cumulative share of value held by the bottom cumulative share
    /// of observations, starting at (0,0). A flat stretch is an observation holding none of it.
    /// </summary>
    public static List<(double CumulativeShareOfUnits, double CumulativeShareOfValue)> LorenzPoints(
        IReadOnlyList<double> values)
    {
        List<(double, double)> points = [(0.0, 0.0)];
        int n = values.Count;
        if (n == 0)
        {
            return points;
        }
        double[] v = values.ToArray();
        Array.Sort(v);
        double total = 0;
        for (int i = 0; i < n; i++)
        {
            total += v[i];
        }

        double running = 0;
        for (int i = 0; i < n; i++)
        {
            running += v[i];
            double x = (i + 1.0) / n;
            // When the total is zero every share is undefined, so the curve falls back to the
            // equality diagonal (y = x) instead of producing NaN points.
            points.Add((x, total == 0 ? x : running / total));
        }
        return points;
    }

    /// <summary>
    /// Percentage of value held by each tenth of the observations, sorted ascending, so index
    /// 0 is the bottom tenth.
    /// </summary>
    public static double[] Deciles(IReadOnlyList<double> values)
    {
        var result = new double[10];
        int n = values.Count;
        if (n == 0)
        {
            return result;
        }
        double[] v = values.ToArray();
        Array.Sort(v);
        double total = 0;
        for (int i = 0; i < n; i++)
        {
            total += v[i];
        }
        if (total == 0)
        {
            return result;
        }

        for (int d = 0; d < 10; d++)
        {
            // Tenths are cut by floor(d * n / 10), so their sizes differ by at most one. With n =
            // 25 the first tenth holds indices 0..1 and the second holds 2..4. With n < 10 some
            // tenths are empty and get 0%.
            int a = (int)Math.Floor((double)d * n / 10.0);
            int b = (int)Math.Floor((double)(d + 1) * n / 10.0);
            double part = 0;
            for (int i = a; i < b; i++)
            {
                part += v[i];
            }
            result[d] = part / total * 100.0;
        }
        return result;
    }

    /// <summary>
    /// The weighted mean, <c>sum(w * v) / sum(w)</c>. Weights need not sum to one.
    /// </summary>
    public static double WeightedMean(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        int n = values.Count;
        if (n == 0)
        {
            return double.NaN;
        }
        double weightSum = 0;
        double weightedSum = 0;
        for (int i = 0; i < n; i++)
        {
            weightSum += weights[i];
            weightedSum += weights[i] * values[i];
        }
        return weightSum == 0 ? double.NaN : weightedSum / weightSum;
    }

    /// <summary>
    /// Weighted sample variance with reliability denominator
    /// <c>sum(w) - sum(w^2) / sum(w)</c>, reducing to the ordinary sample variance when every
    /// weight equals one. It is undefined unless <c>sum(w^2) &lt; sum(w)^2</c>. This is the
    /// weighted convention (mean deviations normalised by reliability weights) rather than the
    /// interpolated weighted empirical distribution function used elsewhere in this class.
    /// </summary>
    public static double WeightedVariance(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        int n = values.Count;
        if (n < 2)
        {
            return double.NaN;
        }
        double sumW = 0;
        double sumW2 = 0;
        for (int i = 0; i < n; i++)
        {
            sumW += weights[i];
            sumW2 += weights[i] * weights[i];
        }
        // With three unit weights, denom = 3 - 3 / 3 = 2 = n - 1, the ordinary sample divisor.
        double denom = sumW - sumW2 / sumW;
        // The negated comparisons also reject NaN, which arises when sumW is zero and sumW2 / sumW
        // divides by zero.
        if (!(sumW > 0) || !(denom > 0))
        {
            return double.NaN;
        }
        double mean = WeightedMean(values, weights);
        double score = 0;
        for (int i = 0; i < n; i++)
        {
            double d = values[i] - mean;
            score += weights[i] * d * d;
        }
        return score / denom;
    }

    /// <summary>Weighted standard deviation, the square root of <see cref="WeightedVariance"/>.</summary>
    public static double WeightedSd(IReadOnlyList<double> values, IReadOnlyList<double> weights) =>
        Math.Sqrt(WeightedVariance(values, weights));

    /// <summary>
    /// The <paramref name="q"/> quantile of weighted values already sorted ascending by value.
    /// Weights are rescaled so their total is the observation count, the cumulative rescaled
    /// weight forms a step distribution over all observations, and the quantile is the value
    /// where the cumulative weight reaches <c>1 + (total - 1) * q</c>, interpolating between
    /// adjacent values. With every weight equal this reduces exactly to <see cref="Quantile"/>,
    /// so the weighted median of equal weights is the ordinary median.
    /// </summary>
    public static double WeightedQuantile(
        IReadOnlyList<double> sortedValues, IReadOnlyList<double> sortedWeights, double q)
    {
        int n = sortedValues.Count;
        if (n == 0)
        {
            return double.NaN;
        }
        double weightSum = 0;
        for (int i = 0; i < n; i++)
        {
            weightSum += sortedWeights[i];
        }
        if (weightSum <= 0)
        {
            return double.NaN;
        }

        double[] cum = new double[n];
        double running = 0;
        for (int i = 0; i < n; i++)
        {
            // Rescaling each weight by n / weightSum makes the ladder end at n, so equal weights
            // step by exactly 1 per observation and the positions match Quantile's q * (n - 1)
            // ranks.
            running += sortedWeights[i] * n / weightSum;
            cum[i] = running;
        }
        double total = cum[n - 1];

        double linear = 1 + (total - 1) * q;
        // kLow is held at 1 or more and kHigh at total or less, so q = 0 or q = 1 lands on the
        // first or last value. With four equal weights and q = 0.5: cum = 1, 2, 3, 4, linear =
        // 2.5, kLow = 2, kHigh = 3 and upper = 0.5, so the result is the mean of the 2nd and 3rd
        // values, the ordinary median.
        double kLow = Math.Max(Math.Floor(linear), 1);
        double kHigh = Math.Min(kLow + 1, total);
        double upper = linear - Math.Floor(linear);
        return (1 - upper) * StepLookup(sortedValues, cum, kLow)
            + upper * StepLookup(sortedValues, cum, kHigh);
    }

    // The value at (or just above) a cumulative count along a cumulative-weight step ladder,
    // with the final observation as the fallback for floating point overshoot.
    private static double StepLookup(IReadOnlyList<double> values, double[] cum, double target)
    {
        for (int i = 0; i < cum.Length; i++)
        {
            // >= rather than > is needed so a target that equals a step's cumulative weight
            // returns that step's value. An integer position k then maps to the k-th observation
            // when the weights are equal.
            if (cum[i] >= target)
            {
                return values[i];
            }
        }
        return values[^1];
    }

    /// <summary>
    /// Parallel value and weight arrays sorted ascending by value (ties by the original index,
    /// keeping the order deterministic, NaN ordering as the default comparer).
    /// </summary>
    public static (double[] SortedValues, double[] SortedWeights) SortByValue(
        IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        int[] idx = Enumerable.Range(0, values.Count).ToArray();
        Array.Sort(idx, (a, b) =>
        {
            int byValue = values[a].CompareTo(values[b]);
            // Array.Sort is unstable, so the index tie-break is what keeps equal values in input
            // order and the weights paired the same way on every run.
            return byValue != 0 ? byValue : a.CompareTo(b);
        });
        // The weights are reordered by the same index permutation, so each weight stays with its
        // value.
        return (idx.Select(i => values[i]).ToArray(), idx.Select(i => weights[i]).ToArray());
    }

    /// <summary>
    /// Weighted descriptive statistics in the five-number shape, for a short listing or an
    /// auditor sanity check. Quartiles are weighted quantiles. Weights are assumed non-missing.
    /// </summary>
    public static Describe WeightedSummarize(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        var (v, w) = SortByValue(values, weights);
        return new Describe
        {
            N = v.Length,
            Mean = WeightedMean(v, w),
            Sd = WeightedSd(v, w),
            Min = v.Length == 0 ? double.NaN : v[0],
            Q1 = WeightedQuantile(v, w, 0.25),
            Median = WeightedQuantile(v, w, 0.50),
            Q3 = WeightedQuantile(v, w, 0.75),
            Max = v.Length == 0 ? double.NaN : v[^1],
        };
    }

    /// <summary>
    /// Weighted box and whisker statistics, the Chambers and Tukey convention: weighted median
    /// and quartiles, fences 1.5 times the interquartile range outside them, and whiskers
    /// reaching the furthest observation still inside. Observations outside the fences are
    /// returned in <see cref="BoxStats.Outliers"/>.
    /// </summary>
    public static BoxStats WeightedBox(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        var (v, w) = SortByValue(values, weights);
        double q1 = WeightedQuantile(v, w, 0.25);
        double med = WeightedQuantile(v, w, 0.50);
        double q3 = WeightedQuantile(v, w, 0.75);
        double iqr = q3 - q1;
        double loFence = q1 - 1.5 * iqr;
        double hiFence = q3 + 1.5 * iqr;
        double wLo = double.NaN;
        double wHi = double.NaN;
        var outliers = new List<double>();
        foreach (double value in v)
        {
            // The fences come from weighted quartiles, but each observation is tested once
            // regardless of its weight.
            if (value < loFence || value > hiFence)
            {
                outliers.Add(value);
            }
            else
            {
                if (double.IsNaN(wLo))
                {
                    wLo = value;
                }
                wHi = value;
            }
        }
        return new BoxStats
        {
            Q1 = q1,
            Q2 = med,
            Q3 = q3,
            WhiskerLo = wLo,
            WhiskerHi = wHi,
            Mean = WeightedMean(v, w),
            Outliers = [.. outliers],
        };
    }

    /// <summary>
    /// Kish's effective sample size <c>(sum w)^2 / sum(w^2)</c>, the sample a weighted mean
    /// behaves like, so interval arithmetic belongs to this effective sample, not to the raw
    /// row count. Undefined when there are no weighted observations.
    /// </summary>
    public static double KishEffectiveN(IReadOnlyList<double> weights)
    {
        double sum = 0;
        double sumSquared = 0;
        foreach (double w in weights)
        {
            sum += w;
            sumSquared += w * w;
        }
        return sumSquared == 0 ? double.NaN : sum * sum / sumSquared;
    }

    /// <summary>
    /// Student-t interval around the weighted mean, using the weighted standard error and the
    /// Kish effective sample size for the degrees of freedom. Returns NaN bounds when fewer
    /// than two observations or an effective size no larger than one.
    /// </summary>
    public static (double Lo, double Hi, double N) WeightedMeanCi(
        IReadOnlyList<double> values, IReadOnlyList<double> weights, double level = 0.95)
    {
        int n = values.Count;
        // Equal weights give nEff = n, so the interval matches MeanCi. Unequal weights shrink nEff
        // below n and widen the interval.
        double nEff = n == 0 ? double.NaN : KishEffectiveN(weights);
        if (n < 2 || !(nEff > 1))
        {
            return (double.NaN, double.NaN, nEff);
        }
        double mean = WeightedMean(values, weights);
        double se = WeightedSd(values, weights) / Math.Sqrt(nEff);
        // 0.5 + level / 2 is the upper critical point: 0.975 for level 0.95. The degrees of
        // freedom nEff - 1 may be fractional.
        double t = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, nEff - 1, 0.5 + level / 2);
        return (mean - t * se, mean + t * se, nEff);
    }

    /// <summary>
    /// The weighted Gini coefficient (0 equal, 1 fully concentrated), computed on the
    /// cumulative weight fraction (shares of the weight sum) as position. An empty sample or
    /// all zero weights are NaN, not a silent swap to the raw-count Gini.
    /// </summary>
    public static double WeightedGini(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        int n = values.Count;
        if (n == 0)
        {
            return double.NaN;
        }
        var (v, w) = SortByValue(values, weights);
        double sumW = 0;
        double sumVW = 0;
        for (int i = 0; i < n; i++)
        {
            sumW += w[i];
            sumVW += w[i] * v[i];
        }
        // A zero weighted total would make every pvw a division by zero, so it returns NaN
        // instead, the same as a zero weight total.
        if (sumW == 0 || sumVW == 0)
        {
            return double.NaN;
        }
        var pw = new double[n];
        var pvw = new double[n];
        double runW = 0;
        double runVW = 0;
        for (int i = 0; i < n; i++)
        {
            runW += w[i];
            runVW += w[i] * v[i];
            pw[i] = runW / sumW;
            pvw[i] = runVW / sumVW;
        }
        double a = 0;
        double b = 0;
        for (int i = 1; i < n; i++)
        {
            // The pw and pvw arrays run along the weighted Lorenz curve, and a - b is the
            // cross-product sum over its consecutive points. Two equal values with unit weights
            // give pw = pvw = (0.5, 1), so a = 0.5, b = 0.5 and the Gini is 0.
            a += pvw[i] * pw[i - 1];
            b += pvw[i - 1] * pw[i];
        }
        return a - b;
    }

    /// <summary>
    /// The weighted Lorenz curve: cumulative weight fraction against cumulative value
    /// fraction, starting at (0,0).
    /// </summary>
    public static List<(double CumulativeShareOfUnits, double CumulativeShareOfValue)> WeightedLorenzPoints(
        IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        var points = new List<(double, double)> { (0.0, 0.0) };
        int n = values.Count;
        if (n == 0)
        {
            return points;
        }
        var (v, w) = SortByValue(values, weights);
        double sumW = 0;
        double sumVW = 0;
        for (int i = 0; i < n; i++)
        {
            sumW += w[i];
            sumVW += w[i] * v[i];
        }
        double runW = 0;
        double runVW = 0;
        for (int i = 0; i < n; i++)
        {
            runW += w[i];
            runVW += w[i] * v[i];
            double x = runW / sumW;
            // With a zero weighted value total the curve falls back to the equality diagonal, as
            // in LorenzPoints.
            points.Add((x, sumVW == 0 ? x : runVW / sumVW));
        }
        return points;
    }

    /// <summary>
    /// Percentage of weighted value held by each tenth of the weight, sorted ascending, so
    /// index 0 is the bottom tenth. Weight is assigned to intervals by length along the
    /// cumulative weight, the same construction as the weighted Lorenz curve. Each share is
    /// left unfloored.
    /// </summary>
    public static double[] WeightedDeciles(IReadOnlyList<double> values, IReadOnlyList<double> weights)
    {
        var result = new double[10];
        int n = values.Count;
        if (n == 0)
        {
            return result;
        }
        var (v, w) = SortByValue(values, weights);
        double sumW = 0;
        double sumVW = 0;
        for (int i = 0; i < n; i++)
        {
            sumW += w[i];
            sumVW += w[i] * v[i];
        }
        if (sumW == 0 || sumVW == 0)
        {
            return result;
        }
        double lo = 0;
        for (int i = 0; i < n; i++)
        {
            double hi = lo + w[i];
            for (int d = 0; d < 10; d++)
            {
                // Decile d covers the cumulative weight interval [d/10, (d+1)/10] of sumW. An
                // observation whose weight straddles a boundary is split between the two deciles
                // in proportion to the overlap length.
                double a = d * sumW / 10.0;
                double b = (d + 1) * sumW / 10.0;
                // A non-positive overlap means the observation's weight span lies outside this
                // decile. Zero-weight observations never contribute.
                double overlap = Math.Min(hi, b) - Math.Max(lo, a);
                if (overlap > 0)
                {
                    result[d] += overlap * v[i];
                }
            }
            lo = hi;
        }
        for (int d = 0; d < 10; d++)
        {
            result[d] = result[d] / sumVW * 100.0;
        }
        return result;
    }

    /// <summary>
    /// Principal components on standardised columns: eigen-decompose the Pearson correlation
    /// matrix (MathNet), order the components by descending eigenvalue, then place each
    /// variable <c>i</c> and each observation <c>t</c> on component <c>j</c>:
    /// <c>loading[i][j] = eigenvector[i][j] * sqrt(eigenvalue_j)</c> (the correlation between
    /// variable <c>i</c> and component <c>j</c>) and
    /// <c>score[t][j] = sum_i column_i[t] * eigenvector[i][j]</c> over the standardised columns.
    /// Self guarded: zero variance columns standardise to 0 and undefined correlations to 0.
    /// </summary>
    public static PcaModel Pca(IReadOnlyList<double[]> columns)
    {
        int dim = columns.Count;
        int n = dim > 0 ? columns[0].Length : 0;
        if (dim == 0 || n == 0)
        {
            return new PcaModel();
        }

        List<double[]> std = Standardize(columns);

        // Pearson correlation of the original columns (unstandardised is the same correlation)
        Matrix<double> r = Correlation.PearsonMatrix(columns);
        for (int i = 0; i < dim; i++)
        {
            for (int j = 0; j < dim; j++)
            {
                if (double.IsNaN(r[i, j]))
                {
                    r[i, j] = 0;
                }
            }
        }

        // Decompose as a symmetric matrix, then order the eigenvalues descending.
        var evd = r.Evd(Symmetricity.Symmetric);
        double[] rawVals = evd.EigenValues.Select(x => x.Real).ToArray();
        Matrix<double> vecSource = evd.EigenVectors;
        // OrderByDescending is a stable sort, so equal eigenvalues keep MathNet's order.
        int[] order = Enumerable.Range(0, dim).OrderByDescending(idx => rawVals[idx]).ToArray();
        double[] ev = order.Select(idx => rawVals[idx]).ToArray();
        double tot = ev.Sum();
        // A non-positive eigenvalue total is replaced by 1 only to avoid a division by zero in the
        // percentages.
        if (tot <= 0)
        {
            tot = 1;
        }
        double[] expl = ev.Select(v => v / tot * 100).ToArray();

        // Variable loadings (rows) on each component: eigenvector scaled by the root eigenvalue
        var loadings = new double[dim][];
        for (int i = 0; i < dim; i++)
        {
            loadings[i] = new double[dim];
            for (int j = 0; j < dim; j++)
            {
                // Max(ev, 0) stops round-off negatives on nearly singular matrices from making the
                // square root NaN.
                loadings[i][j] = vecSource[i, order[j]] * Math.Sqrt(Math.Max(ev[j], 0));
            }
        }

        // Observation scores on each component: standardised values projected on the eigenvectors
        var scores = new double[n][];
        for (int t = 0; t < n; t++)
        {
            scores[t] = new double[dim];
            for (int j = 0; j < dim; j++)
            {
                double s = 0;
                for (int i = 0; i < dim; i++)
                {
                    // Scores use the standardised columns, not the raw ones, to match the
                    // correlation matrix the eigenvectors came from.
                    s += std[i][t] * vecSource[i, order[j]];
                }
                scores[t][j] = s;
            }
        }

        return new PcaModel { N = n, Dim = dim, Eigenvalues = ev, ExplainedPct = expl, Loadings = loadings, Scores = scores };
    }

    /// <summary>
    /// <c>scale</c> standardisation of each column (mean 0, sd 1).
    /// A column with no spread standardises to 0.
    /// </summary>
    public static List<double[]> Standardize(IReadOnlyList<double[]> columns)
    {
        var result = new List<double[]>(columns.Count);
        foreach (double[] col in columns)
        {
            double m = Mean(col);
            double s = Sd(col);
            var z = new double[col.Length];
            for (int i = 0; i < col.Length; i++)
            {
                z[i] = s > 0 ? (col[i] - m) / s : 0;
            }
            result.Add(z);
        }
        return result;
    }

    /// <summary>
    /// Deterministic k-means: the first start is farthest-first, later restarts use k-means++
    /// seeding from a fixed-seed stream, and the run with the smallest total within-cluster sum
    /// of squares wins. Ties break in index order.
    /// </summary>
    public static (int[] Assignment, double[][] Centers, double TotSq) KMeans(
        IReadOnlyList<double[]> pts, int k, int restarts = 10, int iters = 100)
    {
        int n = pts.Count;
        if (n == 0)
        {
            return ([], [], 0);
        }
        // k is clamped to 1..n, so there are never more centres than points.
        k = Math.Max(1, Math.Min(k, n));
        restarts = Math.Max(1, restarts);

        int[] bestAssign = [];
        double[][] bestCenters = [];
        double best = double.PositiveInfinity;

        for (int start = 0; start < restarts; start++)
        {
            // Seed deterministically: restart 0 is farthest-first; later restarts use a
            // fixed-seed draw sequence so the perturbed-start positions differ but are
            // reproducible.
            List<double[]> seeds = start == 0
                ? FarthestFirstSeeds(pts, k)
                : PlusPlusSeeds(pts, k, new DeterministicRandom(20260701UL + (ulong)start));

            var (assign, centers, tot) = Lloyd(pts, seeds, iters);
            // Strict < keeps the earliest restart on ties, so restart 0 (farthest-first) wins any
            // draw.
            if (tot < best)
            {
                best = tot;
                bestAssign = assign;
                bestCenters = centers;
            }
        }
        return (bestAssign, bestCenters, best);
    }

    private static double SquaredDistance(double[] a, double[] b)
    {
        double s = 0;
        for (int i = 0; i < a.Length; i++)
        {
            double d = a[i] - b[i];
            s += d * d;
        }
        return s;
    }

    // The point farthest from the columns' mean (found by index scan), then repeatedly the
    // point farthest from its nearest chosen seed.
    private static List<double[]> FarthestFirstSeeds(IReadOnlyList<double[]> pts, int k)
    {
        int n = pts.Count, dim = pts[0].Length;
        var mean = new double[dim];
        foreach (double[] p in pts)
        {
            for (int i = 0; i < dim; i++)
            {
                mean[i] += p[i] / n;
            }
        }

        var seeds = new List<double[]>();
        int first = 0;
        double maxD = -1;
        for (int i = 0; i < n; i++)
        {
            double d = SquaredDistance(pts[i], mean);
            // Strict > picks the lowest index among equally far points.
            if (d > maxD)
            {
                maxD = d;
                first = i;
            }
        }
        seeds.Add((double[])pts[first].Clone());

        while (seeds.Count < k)
        {
            int pick = 0;
            double bestDist = -1;
            for (int i = 0; i < n; i++)
            {
                double nearest = double.MaxValue;
                foreach (double[] s in seeds)
                {
                    nearest = Math.Min(nearest, SquaredDistance(pts[i], s));
                }
                // Points already chosen have nearest = 0, so they are only picked again when every
                // point coincides with a seed.
                if (nearest > bestDist)
                {
                    bestDist = nearest;
                    pick = i;
                }
            }
            seeds.Add((double[])pts[pick].Clone());
        }
        return seeds;
    }

    // k-means++ under a fixed stream: first centre uniform, each next centre drawn with
    // probability proportional to squared distance from the nearest existing centre.
    private static List<double[]> PlusPlusSeeds(
        IReadOnlyList<double[]> pts, int k, DeterministicRandom random)
    {
        int n = pts.Count;
        var seeds = new List<double[]> { (double[])pts[random.Next(n)].Clone() };
        var d2 = new double[n];
        while (seeds.Count < k)
        {
            double sum = 0;
            for (int i = 0; i < n; i++)
            {
                double nearest = double.MaxValue;
                foreach (double[] s in seeds)
                {
                    nearest = Math.Min(nearest, SquaredDistance(pts[i], s));
                }
                d2[i] = nearest;
                sum += nearest;
            }
            int pick;
            if (sum > 0)
            {
                double target = random.NextDouble() * sum;
                double acc = 0;
                // pick starts at n - 1 so that if rounding leaves acc just under target, the draw
                // still lands on a valid point.
                pick = n - 1;
                for (int i = 0; i < n; i++)
                {
                    acc += d2[i];
                    if (acc >= target)
                    {
                        pick = i;
                        break;
                    }
                }
            }
            else
            {
                pick = random.Next(n);
            }
            seeds.Add((double[])pts[pick].Clone());
        }
        return seeds;
    }

    // Deterministic 64-bit xorshift* stream: a fixed-seed generator producing the same unit
    // draws each build.
    private sealed class DeterministicRandom
    {
        private ulong state;

        public DeterministicRandom(ulong seed) =>
            state = seed == 0 ? 0x9E3779B97F4A7C15UL : seed;

        private ulong NextRaw()
        {
            state ^= state >> 12;
            state ^= state << 25;
            state ^= state >> 27;
            return state * 0x2545F4914F6CDD1DUL;
        }

        /// <summary>
        /// The top 53 bits scaled by 2^-53 give a double in [0, 1). This keeps Next(n) strictly
        /// below n.
        /// </summary>
        public double NextDouble() => (NextRaw() >> 11) * (1.0 / (1UL << 53));

        public int Next(int n) => (int)(NextDouble() * n);
    }

    // Lloyd's algorithm with index ordered ties both for the assignment and empty centers.
    private static (int[] Assignment, double[][] Centers, double TotSq) Lloyd(
        IReadOnlyList<double[]> pts, List<double[]> seeds, int iters)
    {
        int n = pts.Count;
        int k = seeds.Count;
        int dim = pts[0].Length;
        double[][] centers = seeds.Select(s => (double[])s.Clone()).ToArray();
        int[] assign = new int[n];
        // -1 matches no cluster, so the first pass always registers a change and the centres are
        // recomputed at least once.
        Array.Fill(assign, -1);

        for (int it = 0; it < iters; it++)
        {
            bool changed = false;
            for (int i = 0; i < n; i++)
            {
                int best = 0;
                double bestDist = double.MaxValue;
                for (int c = 0; c < k; c++)
                {
                    double d = SquaredDistance(pts[i], centers[c]);
                    if (d < bestDist)
                    {
                        bestDist = d;
                        best = c;
                    }
                }
                if (assign[i] != best)
                {
                    assign[i] = best;
                    changed = true;
                }
            }
            // Convergence is tested before the centre update, so the returned centres are the ones
            // the final assignment was made against.
            if (!changed)
            {
                break;
            }

            var sums = new double[k][];
            var counts = new int[k];
            for (int c = 0; c < k; c++)
            {
                sums[c] = new double[dim];
            }
            for (int i = 0; i < n; i++)
            {
                int a = assign[i];
                counts[a]++;
                for (int p = 0; p < dim; p++)
                {
                    sums[a][p] += pts[i][p];
                }
            }
            for (int c = 0; c < k; c++)
            {
                // An empty cluster keeps its previous centre rather than dividing by zero.
                if (counts[c] == 0)
                {
                    continue;
                }
                for (int p = 0; p < dim; p++)
                {
                    centers[c][p] = sums[c][p] / counts[c];
                }
            }
        }

        double tot = 0;
        for (int i = 0; i < n; i++)
        {
            tot += SquaredDistance(pts[i], centers[assign[i]]);
        }
        return (assign, centers, tot);
    }

    /// <summary>
    /// Hierarchical average-linkage clustering, returned as a merge tree (the root node ends up
    /// with Count equal to the label count). Distances are Euclidean on the rows of
    /// <paramref name="vectors"/> (the caller supplies standardised columns, so the result does
    /// not depend on the original variables' scale).
    /// </summary>
    public static HclustNode Hclust(IReadOnlyList<string> labels, IReadOnlyList<double[]> vectors)
    {
        static double Dist(double[] a, double[] b)
        {
            double s = 0;
            for (int i = 0; i < a.Length; i++)
            {
                double d = a[i] - b[i];
                s += d * d;
            }
            return Math.Sqrt(s);
        }

        var active = new List<HclustNode>();
        for (int i = 0; i < labels.Count; i++)
        {
            active.Add(new HclustNode { Label = labels[i], Vec = (double[])vectors[i].Clone(), Count = 1, Height = 0 });
        }
        var dist = new List<List<double>>();
        for (int i = 0; i < active.Count; i++)
        {
            var row = new List<double>();
            for (int j = 0; j < active.Count; j++)
            {
                row.Add(i == j ? 0 : Dist(active[i].Vec, active[j].Vec));
            }

            dist.Add(row);
        }

        while (active.Count > 1)
        {
            int bi = 0;
            int bj = 1;
            double best = double.MaxValue;
            for (int i = 0; i < active.Count; i++)
            {
                for (int j = i + 1; j < active.Count; j++)
                {
                    // Strict < keeps the first pair in scan order on ties, so the merge order is
                    // deterministic.
                    if (dist[i][j] < best)
                    {
                        best = dist[i][j];
                        bi = i;
                        bj = j;
                    }
                }
            }

            HclustNode left = active[bi];
            HclustNode right = active[bj];
            int na = left.Count;
            int nb = right.Count;
            var mean = new double[left.Vec.Length];
            for (int k = 0; k < mean.Length; k++)
            {
                // The parent's vector is the size-weighted centroid of its two children.
                mean[k] = (left.Vec[k] * na + right.Vec[k] * nb) / (na + nb);
            }
            var parent = new HclustNode { Vec = mean, Count = na + nb, Height = best, Left = left, Right = right };

            // average linkage: the parent's distance to each other cluster is the size-weighted
            // mean of its members' distances
            var newCol = new List<double>();
            for (int i = 0; i < active.Count; i++)
            {
                if (i == bi || i == bj)
                {
                    continue;
                }

                // Average linkage update: for sizes 2 and 1 at distances 4 and 1, the parent's
                // distance is (2 * 4 + 1 * 1) / 3 = 3.
                newCol.Add((na * dist[bi][i] + nb * dist[bj][i]) / (na + nb));
            }

            // bj > bi, so removing bj first leaves bi's index valid for the next removal.
            active.RemoveAt(bj);
            active.RemoveAt(bi);
            dist.RemoveAt(bj);
            dist.RemoveAt(bi);
            foreach (List<double> row in dist)
            {
                row.RemoveAt(bj);
                row.RemoveAt(bi);
            }

            // newCol was built skipping bi and bj in ascending order, so its entries line up with
            // the remaining rows.
            for (int i = 0; i < dist.Count; i++)
            {
                dist[i].Add(newCol[i]);
            }

            // The trailing 0 is the parent's distance to itself, which keeps the matrix square.
            newCol.Add(0);
            dist.Add(newCol);
            active.Add(parent);
        }
        return active[0];
    }

    /// <summary>
    /// PageRank over a dense weight matrix (outWeights[j][i] is the weight of the edge j to i),
    /// by power iteration: start uniform, each pass is teleport
    /// <c>(1 - damping) / n</c> plus <c>damping</c> times the incoming weighted share (nodes
    /// with no out-edges pass their whole rank to every node). Returns one score per node,
    /// summing to 1.
    /// </summary>
    public static double[] PageRank(double[][] outWeights, double damping = 0.85, int iterations = 120)
    {
        int n = outWeights.Length;
        var rank = new double[n];
        if (n == 0)
        {
            return rank;
        }

        var outSum = new double[n];
        for (int j = 0; j < n; j++)
        {
            double s = 0;
            for (int i = 0; i < n; i++)
            {
                s += outWeights[j][i];
            }

            outSum[j] = s;
            rank[j] = 1.0 / n;
        }
        for (int pass = 0; pass < iterations; pass++)
        {
            var next = new double[n];
            for (int i = 0; i < n; i++)
            {
                next[i] = (1 - damping) / n;
            }

            for (int j = 0; j < n; j++)
            {
                // A node with no out-weight spreads its rank evenly over all nodes. This keeps the
                // total rank at 1.
                if (outSum[j] == 0)
                {
                    for (int i = 0; i < n; i++)
                    {
                        next[i] += damping * rank[j] / n;
                    }
                }
                else
                {
                    for (int i = 0; i < n; i++)
                    {
                        // Each outgoing share is weighted by the edge weight divided by the node's
                        // row sum, so each row's shares add to 1.
                        next[i] += damping * rank[j] * outWeights[j][i] / outSum[j];
                    }
                }
            }

            rank = next;
        }
        return rank;
    }

    /// <summary>
    /// K nearest neighbour weights by Great Circle distance: in each point's row, each of its
    /// <paramref name="k"/> nearest other points gets the weight 1/k (row standardised).
    /// </summary>
    public static double[][] KnnWeights(IReadOnlyList<double[]> coords, int k)
    {
        int n = coords.Count;
        var weights = new double[n][];
        if (n == 0)
        {
            return weights;
        }

        // k is capped at n - 1 because a point never neighbours itself. With n = 1 the neighbour
        // list is empty and the row stays all zero.
        k = Math.Max(1, Math.Min(k, n - 1));
        for (int i = 0; i < n; i++)
        {
            weights[i] = new double[n];
            List<int> nearest = [.. Enumerable.Range(0, n)
                .Where(j => j != i)
                .OrderBy(j => GreatCircleDistance(coords[i], coords[j]))
                .Take(k)];
            double w = nearest.Count > 0 ? 1.0 / nearest.Count : 0;
            foreach (int j in nearest)
            {
                weights[i][j] = w;
            }
        }
        return weights;
    }

    /// <summary>
    /// Great Circle distance in kilometers between <c>{lat, lon}</c> degree points (the
    /// haversine formula) with a mean Earth radius of 6371 km.
    /// </summary>
    public static double GreatCircleDistance(double[] a, double[] b)
    {
        const double R = 6371.0;
        double lat1 = a[0] * Math.PI / 180;
        double lat2 = b[0] * Math.PI / 180;
        double dLat = lat2 - lat1;
        double dLon = (b[1] - a[1]) * Math.PI / 180;
        double h = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
            + Math.Cos(lat1) * Math.Cos(lat2) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Rounding can push h slightly outside 0..1, which would make Asin or Sqrt return NaN. The
        // clamp prevents this.
        h = Math.Max(0, Math.Min(1, h));
        return 2 * R * Math.Asin(Math.Sqrt(h));
    }

    /// <summary>
    /// Global Moran's I under a dense weight matrix:
    /// <c>(n / S0) * (sum_ij w_ij * z_i * z_j) / sum_i z_i^2</c>, where z is the deviation
    /// from the mean and S0 the sum of all weights. Positive means clustering, negative
    /// dispersion, near zero randomness.
    /// </summary>
    public static double MoranI(IReadOnlyList<double> values, double[][] weights)
    {
        int n = values.Count;
        if (n < 2)
        {
            return double.NaN;
        }

        double m = FigureMath.Mean(values);
        var z = new double[n];
        for (int i = 0; i < n; i++)
        {
            z[i] = values[i] - m;
        }

        double numer = 0;
        double denom = 0;
        double weightTotal = 0;
        for (int i = 0; i < n; i++)
        {
            denom += z[i] * z[i];
            for (int j = 0; j < n; j++)
            {
                numer += weights[i][j] * z[i] * z[j];
                weightTotal += weights[i][j];
            }
        }
        if (denom == 0 || weightTotal == 0)
        {
            return double.NaN;
        }

        // With row-standardised weights such as KnnWeights, S0 equals n, so the leading factor is
        // 1.
        return n / weightTotal * (numer / denom);
    }

    /// <summary>
    /// The Local Moran's I of every location: returns the standardised deviation from the
    /// mean (x), its standardised spatial lag (y), and
    /// <c>Ii = deviation_i / variance * lag_i</c>. Quadrants: HH x &gt; 0 and y &gt; 0,
    /// LL x &lt; 0 and y &lt; 0, HL x &gt; 0 and y &lt; 0, LH x &lt; 0 and y &gt; 0.
    /// </summary>
    public static (double[] X, double[] Y, double[] LocalI) Lisa(
        IReadOnlyList<double> values, double[][] weights)
    {
        int n = values.Count;
        double m = FigureMath.Mean(values);
        var dev = new double[n];
        for (int i = 0; i < n; i++)
        {
            dev[i] = values[i] - m;
        }

        double variance = 0;
        for (int i = 0; i < n; i++)
        {
            variance += dev[i] * dev[i];
        }

        // This is the population variance (divide by n), not the sample variance used by Variance.
        variance /= n;
        double sd = Math.Sqrt(variance);

        var lag = new double[n];
        var localI = new double[n];
        for (int i = 0; i < n; i++)
        {
            double s = 0;
            for (int j = 0; j < n; j++)
            {
                s += weights[i][j] * dev[j];
            }

            lag[i] = s;
            localI[i] = variance == 0 ? double.NaN : dev[i] / variance * s;
        }
        // Both axes are divided by the same sd, so the slope of the scatter stays equal to Moran's
        // I.
        double[] stdDev = dev.Select(v => sd == 0 ? 0 : v / sd).ToArray();
        double[] stdLag = lag.Select(v => sd == 0 ? 0 : v / sd).ToArray();
        return (stdDev, stdLag, localI);
    }

    /// <summary>
    /// Pearson correlation of two paired samples, truncated to the shorter so columns from
    /// different data sources or years line up; NaN when fewer than two pairs remain.
    /// </summary>
    public static double Pearson(IReadOnlyList<double> a, IReadOnlyList<double> b)
    {
        int n = Math.Min(a.Count, b.Count);
        if (n < 2)
        {
            return double.NaN;
        }
        // Take is used only when a list is longer than n, so equal-length inputs pass through
        // unchanged.
        return MathNet.Numerics.Statistics.Correlation.Pearson(
            a.Count == n ? a : a.Take(n),
            b.Count == n ? b : b.Take(n));
    }

    /// <summary>
    /// Two tailed p-value of a correlation coefficient,
    /// <c>p = 2 * t.cdf(-abs(r) * sqrt(n - 2) / sqrt(1 - r * r), n - 2)</c>. A perfect
    /// coefficient clamps the denominator so the p-value collapses to zero rather than dividing
    /// by zero.
    /// </summary>
    public static double PearsonP(double r, int n)
    {
        if (n <= 2)
        {
            return double.NaN;
        }
        int df = n - 2;
        // At |r| = 1 the denominator is clamped to 1e-12, which makes t very large and the p-value
        // effectively 0.
        double denom = Math.Max(1 - r * r, 1e-12);
        return TwoTailedT(r * Math.Sqrt(df / denom), df);
    }

    /// <summary>
    /// Pairwise Pearson correlation matrix and its two tailed p-value matrix over equal length
    /// columns. Diagonals are 1 and 0.
    /// </summary>
    public static (double[,] R, double[,] P) CorrelationMatrix(IReadOnlyList<double[]> columns)
    {
        int k = columns.Count;
        int n = k > 0 ? columns[0].Length : 0;
        Matrix<double> pc = k > 0
            ? Correlation.PearsonMatrix(columns)
            : Matrix<double>.Build.Dense(0, 0);
        var r = new double[k, k];
        var p = new double[k, k];
        for (int i = 0; i < k; i++)
        {
            r[i, i] = 1;
            p[i, i] = 0;
            for (int j = i + 1; j < k; j++)
            {
                double c = pc[i, j];
                r[i, j] = r[j, i] = c;
                // p-values come from the shared row count n, so all columns must have the same
                // length.
                double pv = PearsonP(c, n);
                p[i, j] = p[j, i] = pv;
            }
        }
        return (r, p);
    }

    /// <summary>
    /// Ordinary least squares of <paramref name="y"/> on the <paramref name="predictors"/>
    /// with an intercept (coefficient 0). The design is solved by an orthogonal QR
    /// factorisation rather than inverting the normal-equation matrix, which squares the
    /// condition number. The predictors must not be constant or linearly dependent on one
    /// another. BetaStd is each slope scaled by the predictor over the dependent variable's
    /// standard deviation; CiLo and CiHi are those standardised 95% bounds.
    /// </summary>
    public static OlsResult Ols(double[] y, IReadOnlyList<double[]> predictors)
    {
        int n = y.Length;
        int slopes = predictors.Count;
        int k = slopes + 1;
        if (n <= k)
        {
            throw new ArgumentException("Not enough observations for the number of predictors.");
        }

        var x = Matrix<double>.Build.Dense(n, k, (row, col) =>
            col == 0 ? 1.0 : predictors[col - 1][row]);

        // The normal equations square the condition number and can hide a dependency among
        // the predictors. The R of a QR factorisation of the design exposes multicollinearity
        // through its small diagonals instead.
        var qr = x.QR(MathNet.Numerics.LinearAlgebra.Factorization.QRMethod.Thin);
        // The threshold is relative to the largest diagonal of R, so the collinearity test does
        // not depend on the units of the variables.
        double biggest = 0;
        for (int i = 0; i < k; i++)
        {
            biggest = Math.Max(biggest, Math.Abs(qr.R[i, i]));
        }

        // j starts at 1, so the intercept column is never rejected. The negated comparison also
        // rejects a NaN diagonal.
        for (int j = 1; j < k; j++)
        {
            if (!(Math.Abs(qr.R[j, j]) > biggest * 1e-10))
            {
                throw new ArgumentException(
                    $"Predictor {j} is constant or collinear with the other predictors; drop it to fit the model.");
            }
        }

        Vector<double> beta = qr.Solve(Vector<double>.Build.Dense(y));

        // The covariance of beta-hat follows from R alone, since the normal equation matrix is
        // R-prime times R: the covariance is sigma squared times the inverse of R-prime R,
        // which is R-inverse times its transpose, with no additional solve that would square
        // the condition number again.
        Matrix<double> rInv = qr.R.SubMatrix(0, k, 0, k).Inverse();
        Matrix<double> rInvOuter = rInv * rInv.Transpose();

        Vector<double> resid = Vector<double>.Build.Dense(y) - x * beta;
        double ssr = resid.DotProduct(resid);
        int dof = n - k;
        // dof = n - k is at least 1, because n <= k was rejected above.
        double sigmaSq = ssr / dof;
        double meanY = Vector<double>.Build.Dense(y).Sum() / n;
        double sst = 0;
        for (int i = 0; i < n; i++)
        {
            double dev = y[i] - meanY;
            sst += dev * dev;
        }

        // A constant y has no variation to explain, so R2 is reported as 0.
        double r2 = sst == 0 ? 0 : 1 - ssr / sst;
        double adj = 1 - (1 - r2) * (n - 1) / dof;
        double f = slopes > 0 ? ((sst - ssr) / slopes) / (ssr / dof) : double.NaN;
        double fP = slopes > 0 ? FUpper(f, slopes, dof) : double.NaN;
        double yStd = Sd(y);
        // 0.975 gives the two-sided 95% critical value. It is used only for the standardised
        // bounds.
        double crit = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, dof, 0.975);

        OlsResult model = new()
        {
            N = n,
            K = k,
            R2 = r2,
            AdjR2 = adj,
            F = f,
            FP = fP,
            Coef = new double[k],
            Se = new double[k],
            T = new double[k],
            P = new double[k],
            BetaStd = new double[k],
            CiLo = new double[k],
            CiHi = new double[k],
        };

        for (int j = 0; j < k; j++)
        {
            double se = Math.Sqrt(Math.Max(sigmaSq * rInvOuter[j, j], 0));
            double b = beta[j];
            double t = se == 0 ? 0 : b / se;
            model.Coef[j] = b;
            model.Se[j] = se;
            model.T[j] = t;
            model.P[j] = TwoTailedT(t, dof);

            if (j == 0)
            {
                // The intercept has no standardised slope, and its CiLo and CiHi stay 0.
                model.BetaStd[j] = double.NaN;
            }
            else
            {
                // For example, a slope of 2 with predictor sd 3 and y sd 6 gives a standardised
                // beta of 1.
                double scale = yStd > 0 ? Sd(predictors[j - 1]) / yStd : 0;
                model.BetaStd[j] = b * scale;
                model.CiLo[j] = (b - crit * se) * scale;
                model.CiHi[j] = (b + crit * se) * scale;
            }
        }

        return model;
    }

    /// <summary>
    /// The chi squared test for association in a contingency table, with the expected counts
    /// and the test statistic.
    /// </summary>
    public static ChiSquareResult ChiSquareContingency(double[,] observed)
    {
        int rows = observed.GetLength(0);
        int cols = observed.GetLength(1);
        var rowSums = new double[rows];
        var colSums = new double[cols];
        double total = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                rowSums[r] += observed[r, c];
                colSums[c] += observed[r, c];
                total += observed[r, c];
            }
        }

        var expected = new double[rows, cols];
        double chi2 = 0;
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                double e = total == 0 ? 0 : rowSums[r] * colSums[c] / total;
                expected[r, c] = e;
                // A cell whose row or column is all zero has expected 0 and is left out of the
                // sum.
                if (e > 0)
                {
                    double d = observed[r, c] - e;
                    chi2 += d * d / e;
                }
            }
        }

        // A table with a single row or column gives df = 0, and ChiUpper then returns 1.
        int df = (rows - 1) * (cols - 1);
        return new ChiSquareResult
        {
            Expected = expected,
            Chi2 = chi2,
            Df = df,
            P = ChiUpper(chi2, df),
            Total = total,
        };
    }

    /// <summary>
    /// The one way analysis of variance F test: the between and within sums of squares, the
    /// degrees of freedom, the mean squares, and the F statistic with its p-value.
    /// </summary>
    public static AnovaResult OneWayAnova(IReadOnlyList<double[]> groups)
    {
        int k = groups.Count;
        long total = 0;
        double sum = 0;
        foreach (double[] g in groups)
        {
            total += g.Length;
            foreach (double v in g)
            {
                sum += v;
            }
        }
        // With no observations, total is 0 and the grand mean is NaN.
        double grand = sum / total;

        double between = 0;
        double within = 0;
        foreach (double[] g in groups)
        {
            double m = Mean(g);
            between += g.Length * (m - grand) * (m - grand);
            foreach (double v in g)
            {
                double d = v - m;
                within += d * d;
            }
        }

        double ssTotal = between + within;
        int dfB = k - 1;
        // The within degrees of freedom are the observations minus the groups: 3 groups of 5 give
        // 12.
        int dfW = (int)(total - k);
        double msb = between / dfB;
        double msw = dfW > 0 ? within / dfW : double.NaN;
        double f = msw == 0 ? double.NaN : msb / msw;
        double p = dfW > 0 && !double.IsNaN(f) ? FUpper(f, dfB, dfW) : double.NaN;
        return new AnovaResult
        {
            SsBetween = between,
            SsWithin = within,
            SsTotal = ssTotal,
            DfBetween = dfB,
            DfWithin = dfW,
            MsBetween = msb,
            MsWithin = msw,
            F = f,
            P = p,
        };
    }

    /// <summary>Box and whisker statistics with Chambers and Tukey whiskers and outlier marks.</summary>
    public static BoxStats Box(IReadOnlyList<double> values)
    {
        double[] v = values.ToArray();
        Array.Sort(v);
        double q1 = Quantile(v, 0.25);
        double med = Quantile(v, 0.50);
        double q3 = Quantile(v, 0.75);
        double iqr = q3 - q1;
        double loFence = q1 - 1.5 * iqr;
        double hiFence = q3 + 1.5 * iqr;
        double wLo = double.NaN;
        double wHi = double.NaN;
        var outliers = new List<double>();
        foreach (double value in v)
        {
            // The whiskers end at the smallest and largest sorted values inside the fences. If
            // every value is an outlier, they stay NaN.
            if (value < loFence || value > hiFence)
            {
                outliers.Add(value);
            }
            else
            {
                if (double.IsNaN(wLo))
                {
                    wLo = value;
                }
                wHi = value;
            }
        }

        return new BoxStats
        {
            Q1 = q1,
            Q2 = med,
            Q3 = q3,
            WhiskerLo = wLo,
            WhiskerHi = wHi,
            Mean = Mean(v),
            Outliers = [.. outliers],
        };
    }

    /// <summary>
    /// Equal width histogram counts. An empty input gives a single zero count bin; a constant
    /// input gets a unit width so the bins are non zero.
    /// </summary>
    public static (double[] Edges, long[] Counts) Histogram(IReadOnlyList<double> values, int binCount)
    {
        binCount = Math.Max(1, binCount);
        double min = double.PositiveInfinity;
        double max = double.NegativeInfinity;
        foreach (double v in values)
        {
            if (v < min)
            {
                min = v;
            }
            if (v > max)
            {
                max = v;
            }
        }

        if (!double.IsFinite(min) || !double.IsFinite(max))
        {
            // Non-finite bounds here mean the input was empty, so a single zero bin over [0, 1] is
            // returned.
            return ([0, 1], [0]);
        }
        if (max <= min)
        {
            // A constant sample gets the span [min, min + 1], so every value falls in the first
            // bin.
            max = min + 1;
        }
        double width = (max - min) / binCount;
        var edges = new double[binCount + 1];
        for (int i = 0; i <= binCount; i++)
        {
            edges[i] = min + i * width;
        }
        // The last edge is set exactly to max so that accumulated rounding in min + i * width
        // cannot leave the maximum outside the last bin.
        edges[binCount] = max;
        return Histogram(values, edges);
    }

    /// <summary>
    /// Histogram counts on explicit bin edges (at least two); the last bin is closed at its
    /// upper edge, and values outside the edges are clamped into the end bins.
    /// </summary>
    public static (double[] Edges, long[] Counts) Histogram(IReadOnlyList<double> values, double[] edges)
    {
        int binCount = Math.Max(1, edges.Length - 1);
        var counts = new long[binCount];
        foreach (double value in values)
        {
            int lo = 0;
            int hi = edges.Length;
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                // The search finds the first edge greater than value, and bin = lo - 1 is the bin
                // whose lower edge is at or below it. A value equal to the last edge yields
                // binCount and is clamped back, which is what closes the last bin.
                if (edges[mid] <= value)
                {
                    lo = mid + 1;
                }
                else
                {
                    hi = mid;
                }
            }
            int bin = lo - 1;
            if (bin < 0)
            {
                bin = 0;
            }
            if (bin >= binCount)
            {
                bin = binCount - 1;
            }
            counts[bin]++;
        }
        return (edges, counts);
    }

    /// <summary>
    /// Freedman and Diaconis bin count over the pooled values, clamped to a readable range,
    /// falling back to the square root of the count when the interquartile range gives no
    /// usable width.
    /// </summary>
    public static int HistogramBinCount(IReadOnlyList<double> values)
    {
        int n = values.Count;
        if (n < 2)
        {
            return 1;
        }
        double[] sorted = values.ToArray();
        Array.Sort(sorted);
        double q1 = Quantile(sorted, 0.25);
        double q3 = Quantile(sorted, 0.75);
        double iqr = q3 - q1;
        // Freedman and Diaconis width 2 * IQR * n^(-1/3): with IQR 10 and n = 125, the width is 4,
        // and a span of 60 gives 15 bins.
        double width = 2 * iqr * Math.Pow(n, -1.0 / 3.0);
        double span = sorted[^1] - sorted[0];
        int bins;
        if (width <= 0 || span <= 0)
        {
            bins = (int)Math.Ceiling(Math.Sqrt(n));
        }
        else
        {
            bins = (int)Math.Ceiling(span / width);
        }
        // The count is clamped to 5..30 whichever rule produced it.
        return Math.Max(5, Math.Min(30, bins));
    }

    /// <summary>
    /// Silverman's rule of thumb bandwidth, <c>0.9 * min(sd, IQR/1.34) * n^-0.2</c>, falling
    /// back to the scale of the data so a degenerate sample still draws a visible density.
    /// </summary>
    public static double SilvermanBandwidth(IReadOnlyList<double> values)
    {
        int n = values.Count;
        if (n == 0)
        {
            return 1;
        }
        double s = Sd(values);
        double[] sorted = values.ToArray();
        Array.Sort(sorted);
        double iqr = Quantile(sorted, 0.75) - Quantile(sorted, 0.25);
        // IQR / 1.34 is the standard deviation implied by the IQR under a normal distribution, so
        // the smaller of the two resists outliers.
        double spread = Math.Min(s, iqr / 1.34);
        if (!(spread > 0))
        {
            spread = s;
        }
        if (!(spread > 0))
        {
            // If every value is identical, the magnitude of the values sets the width. Only an
            // all-zero sample falls through to 1.
            spread = Math.Abs(values[0]);
        }
        if (!(spread > 0))
        {
            spread = 1;
        }
        return 0.9 * spread * Math.Pow(n, -0.2);
    }

    /// <summary>
    /// Gaussian kernel density at <paramref name="x"/>: the mean of the scaled normal
    /// densities centred on each observation.
    /// </summary>
    public static double KernelDensity(IReadOnlyList<double> values, double x, double bw)
    {
        int n = values.Count;
        if (n == 0 || bw <= 0)
        {
            return 0;
        }
        double sum = 0;
        for (int i = 0; i < n; i++)
        {
            sum += MathNet.Numerics.Distributions.Normal.PDF(0, 1, (x - values[i]) / bw);
        }
        // Dividing by bw as well as n makes the estimate integrate to 1.
        return sum / (n * bw);
    }

    /// <summary>
    /// Student t interval around the mean at the given confidence level; NaN bounds for
    /// fewer than two observations.
    /// </summary>
    public static (double Lo, double Hi) MeanCi(IReadOnlyList<double> values, double level = 0.95)
    {
        int n = values.Count;
        if (n < 2)
        {
            return (double.NaN, double.NaN);
        }
        double m = Mean(values);
        double se = Sd(values) / Math.Sqrt(n);
        double t = MathNet.Numerics.Distributions.StudentT.InvCDF(0, 1, n - 1, 0.5 + level / 2);
        return (m - t * se, m + t * se);
    }

    /// <summary>
    /// Index an aligned series to 100 at its first finite non-zero value; a series without one
    /// gives all NaN.
    /// </summary>
    public static double[] IndexTo100(IReadOnlyList<double> series)
    {
        double baseValue = double.NaN;
        foreach (double v in series)
        {
            if (double.IsFinite(v) && v != 0)
            {
                baseValue = v;
                break;
            }
        }
        var result = new double[series.Count];
        for (int i = 0; i < series.Count; i++)
        {
            // Each value is scaled by the base: a series 50, 60 becomes 100, 120. Zeros and
            // non-finite values are skipped when choosing the base.
            result[i] = double.IsNaN(baseValue) ? double.NaN : series[i] / baseValue * 100;
        }
        return result;
    }

    /// <summary>
    /// Trailing moving average of <paramref name="window"/> observations using only the defined
    /// values within each window; NaN where none are defined.
    /// </summary>
    public static double[] MovingAverage(IReadOnlyList<double> series, int window)
    {
        window = Math.Max(1, window);
        var result = new double[series.Count];
        for (int i = 0; i < series.Count; i++)
        {
            // Early positions use a shorter window of the observations available so far.
            int start = Math.Max(0, i - window + 1);
            double sum = 0;
            int count = 0;
            for (int j = start; j <= i; j++)
            {
                if (!double.IsNaN(series[j]))
                {
                    sum += series[j];
                    count++;
                }
            }
            result[i] = count == 0 ? double.NaN : sum / count;
        }
        return result;
    }

    /// <summary>
    /// Compound annual growth rate between the first and last values of a series
    /// <paramref name="periods"/> apart; NaN when the endpoints are not both
    /// positive, or there is no span.
    /// </summary>
    public static double Cagr(double first, double last, int periods)
    {
        if (periods <= 0 || first <= 0 || last <= 0)
        {
            return double.NaN;
        }
        // For example, 100 growing to 121 over 2 periods gives 1.21^(1/2) - 1 = 0.10.
        return Math.Pow(last / first, 1.0 / periods) - 1;
    }

    /// <summary>
    /// Two tailed p-value of a Student t statistic with <paramref name="df"/> degrees of
    /// freedom, computed by MathNet. Non-positive df is NaN, infinities and NaNs give NaN.
    /// </summary>
    public static double TwoTailedT(double t, int df)
    {
        if (df <= 0 || !double.IsFinite(t))
        {
            return double.NaN;
        }
        // The statistic is symmetric, so twice the upper tail at |t| is the two-sided p-value.
        return 2 * (1 - MathNet.Numerics.Distributions.StudentT.CDF(0, 1, df, Math.Abs(t)));
    }

    /// <summary>
    /// Upper tail p-value of the F distribution with <paramref name="d1"/> and
    /// <paramref name="d2"/> degrees of freedom, computed by MathNet. Non-positive f is 1.
    /// </summary>
    public static double FUpper(double f, int d1, int d2)
    {
        if (f <= 0 || d1 <= 0 || d2 <= 0)
        {
            return 1;
        }
        return 1 - MathNet.Numerics.Distributions.FisherSnedecor.CDF(d1, d2, f);
    }

    /// <summary>
    /// Upper tail p-value of the chi squared distribution with <paramref name="df"/> degrees
    /// of freedom, computed by MathNet. Non-positive x2 is 1.
    /// </summary>
    public static double ChiUpper(double x2, int df)
    {
        if (x2 <= 0 || df <= 0)
        {
            return 1;
        }
        return 1 - MathNet.Numerics.Distributions.ChiSquared.CDF(df, x2);
    }
}
