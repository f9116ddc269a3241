/*
 * Summary statistics whose values follow declaration order, from Mean at 0 to Variance at 26, so
 * inserting a member shifts every later value.
 */
namespace Ixvoria.Renbetra.Model.Ddi
{
    public enum SummaryStatisticType
    {
        Mean,
        Mode,
        Median,
        ValidCases,
        InvalidCases,
        Minimum,
        Maximum,
        StandardDeviation,
        FirstQuartile,
        ThirdQuartile,
        FirstQuintile,
        SecondQuintile,
        ThirdQuintile,
        FourthQuintile,
        FirstDecile,
        SecondDecile,
        ThirdDecile,
        FourthDecile,
        FifthDecile,
        SixthDecile,
        SeventhDecile,
        EightDecile,
        NinthDecile,
        UseOther,
        Kurtosis,
        Skewness,
        Variance,
    }
}
