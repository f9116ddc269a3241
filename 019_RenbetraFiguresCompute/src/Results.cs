/*
 * Declares result holders with public settable properties and no behavior of their own. Every
 * array property starts as an empty array, so a result that has not been filled reads as empty
 * rather than null.
 */
namespace Renbetra.Figures.Compute;

public sealed class OlsResult
{
    /// <summary>
    /// Starts empty rather than null. The seven arrays here are independent, so nothing in the
    /// class keeps their lengths equal to each other or to K.
    /// </summary>
    public double[] Coef { get; set; } = [];
    public double[] Se { get; set; } = [];
    public double[] T { get; set; } = [];
    public double[] P { get; set; } = [];
    public double[] BetaStd { get; set; } = [];
    public double[] CiLo { get; set; } = [];
    public double[] CiHi { get; set; } = [];
    public int N { get; set; }
    public int K { get; set; }
    public double R2 { get; set; }
    public double AdjR2 { get; set; }
    public double F { get; set; }
    public double FP { get; set; }
}

public sealed class ChiSquareResult
{
    /// <summary>
    /// Defaults to a 0 by 0 array, so GetLength(0) and GetLength(1) both return 0 until a table is
    /// assigned.
    /// </summary>
    public double[,] Expected { get; set; } = new double[0, 0];
    public double Chi2 { get; set; }
    public int Df { get; set; }
    public double P { get; set; }
    public double Total { get; set; }
}

public sealed class AnovaResult
{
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

/// <summary>
/// Descriptive statistics of one sample: its size, mean, standard deviation and five numbers.
/// </summary>
public sealed class Describe
{
    public int N { get; set; }
    public double Mean { get; set; }
    public double Sd { get; set; }
    public double Min { get; set; }
    public double Q1 { get; set; }
    public double Median { get; set; }
    public double Q3 { get; set; }
    public double Max { get; set; }
}

public sealed class BoxStats
{
    public double Q1 { get; set; }
    public double Q2 { get; set; }
    public double Q3 { get; set; }
    public double WhiskerLo { get; set; }
    public double WhiskerHi { get; set; }
    /// <summary>
    /// Starts as an empty array, so a box with no outliers can be looped over without a null check.
    /// </summary>
    public double[] Outliers { get; set; } = [];
    public double Mean { get; set; }
}

public sealed class PcaModel
{
    public double[] Eigenvalues { get; set; } = [];
    public double[] ExplainedPct { get; set; } = [];
    /// <summary>
    /// These are jagged arrays, so this class does not force the inner rows to share one length or
    /// to match N or Dim.
    /// </summary>
    public double[][] Loadings { get; set; } = [];
    public double[][] Scores { get; set; } = [];
    public int N { get; set; }
    public int Dim { get; set; }
}

public sealed class HclustNode
{
    public string? Label { get; set; }
    public double Height { get; set; }
    public HclustNode? Left { get; set; }
    public HclustNode? Right { get; set; }
    /// <summary>
    /// Vec and Count are internal fields rather than properties, so only code in this assembly can
    /// read or set them.
    /// </summary>
    internal double[] Vec = [];
    /// <summary>
    /// Defaults to 1, not 0, for every new node.
    /// </summary>
    internal int Count = 1;
}
