using System;
using System.Collections.Generic;

namespace Renbetra.Catalog.Domain.Entities;

/// <summary>
/// Summary statistics for a variable, shared by search results, column search, and faceted vocabulary.
/// </summary>
public class SummaryStatistics
{
    /// <summary>
    /// When set, this names the column whose values weighted these statistics.
    /// </summary>
    public Guid? WeightColumn { get; set; }

    /// <summary>
    /// Valid and invalid counts are kept apart, so missing values stay out of the moments below.
    /// </summary>
    public long? ValidCount { get; set; }

    public long? InvalidCount { get; set; }

    public double? Minimum { get; set; }

    public double? Maximum { get; set; }

    public double? Mean { get; set; }

    public double? Mode { get; set; }

    public double? StandardDeviation { get; set; }

    public double? Variance { get; set; }

    public double? Kurtosis { get; set; }

    public double? Skewness { get; set; }

    public double? FirstQuartile { get; set; }

    public double? Median { get; set; }

    public double? ThirdQuartile { get; set; }

    /// <summary>
    /// Category frequencies for valid and invalid values are kept in separate lists.
    /// </summary>
    public List<CategoryStatistic>? ValidCategoryStatistics { get; set; }

    public List<CategoryStatistic>? InvalidCategoryStatistics { get; set; }

    /// <summary>
    /// Holds per-bin values. Bin edges come from HistogramStart and HistogramStep, so bin i begins
    /// at start + i × step.
    /// </summary>
    public List<double>? Histogram { get; set; }

    /// <summary>
    /// The minimum of a temporal variable, as text.
    /// </summary>
    public string? TemporalMinimum { get; set; }

    /// <summary>
    /// The maximum of a temporal variable, as text.
    /// </summary>
    public string? TemporalMaximum { get; set; }

    /// <summary>
    /// The lower edge of the first histogram bin, as text.
    /// </summary>
    public string? HistogramStart { get; set; }

    /// <summary>
    /// The width between consecutive histogram bin edges, as text.
    /// </summary>
    public string? HistogramStep { get; set; }

    /// <summary>
    /// The count of valid samples below the histogram's first edge.
    /// </summary>
    public long? HistogramBelow { get; set; }

    /// <summary>
    /// The count of valid samples above the histogram's last edge.
    /// </summary>
    public long? HistogramAbove { get; set; }
}
