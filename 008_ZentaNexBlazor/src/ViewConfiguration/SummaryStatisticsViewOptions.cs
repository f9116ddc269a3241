/*
 * Per-view switches for which summary statistics appear and how the data dictionary is shown;
 * valid/invalid counts, minimum, maximum, mean and median start on, while mode, quartiles,
 * standard deviation, variance, kurtosis and skewness start off.
 */
namespace ZentaNex.Blazor.ViewConfiguration;

public class SummaryStatisticsViewOptions
{
    public bool IncludeStatisticsInDataDictionary { get; set; } = true;

    public string? ExtraDimensionForDataDictionaryColumnName { get; set; }

    /// <summary>
    /// With no value set, this holds the enum's zero value.
    /// </summary>
    public DataDictionaryStyle DataDictionaryStyle { get; set; }

    public bool ShowValidInvalid { get; set; } = true;

    public bool ShowMinimum { get; set; } = true;

    public bool ShowMaximum { get; set; } = true;

    public bool ShowMean { get; set; } = true;

    public bool ShowMedian { get; set; } = true;

    public bool ShowMode { get; set; }

    public bool ShowQuartiles { get; set; }

    public bool ShowStandardDeviation { get; set; }

    public bool ShowVariance { get; set; }

    public bool ShowKurtosis { get; set; }

    public bool ShowSkewness { get; set; }
}
