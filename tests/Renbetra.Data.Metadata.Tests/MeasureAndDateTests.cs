using Renbetra.Catalog.Domain;
using Renbetra.Catalog.Domain.Entities;

namespace Renbetra.Data.Metadata.Tests;

public class MeasureAndDateTests
{
    [Theory]
    [InlineData(null, null, DataType.Int32, false, null, VariableRole.Identifier, Measure.Id)]
    [InlineData(null, null, DataType.DateTime, false, null, null, Measure.Date)]
    [InlineData(LogicalType.Number, LevelOfMeasurement.Nominal, DataType.Int32, true, 2, null, Measure.Binary)]
    [InlineData(LogicalType.Number, LevelOfMeasurement.Ratio, DataType.Int64, false, null, null, Measure.Continuous)]
    [InlineData(null, null, DataType.UInt8, false, null, null, Measure.Discrete)]
    [InlineData(null, null, DataType.String, false, null, null, Measure.Text)]
    public void MeasuresAreDerived(LogicalType? logical, LevelOfMeasurement? level, DataType dataType, bool hasLabels, int? labelCount, VariableRole? role, Measure expected)
    {
        Assert.Equal(expected, MeasureTaxonomy.Derive(logical, level, dataType, hasLabels, labelCount, role));
    }

    [Fact]
    public void MeasureGroupsFollowTheMeasure()
    {
        Assert.Equal(MeasureGroup.Numeric, MeasureTaxonomy.Group(Measure.Id));
        Assert.Equal(MeasureGroup.Date, MeasureTaxonomy.Group(Measure.Date));
        Assert.Equal(MeasureGroup.Text, MeasureTaxonomy.Group(Measure.Text));
    }

    [Fact]
    public void DateBinsAreChosenAndReadBack()
    {
        var bins = TemporalSummary.ChooseBins(new DateTime(2020, 1, 15), new DateTime(2022, 11, 3), TemporalStep.Day);

        Assert.NotNull(bins);
        Assert.Equal(TemporalStep.OfMonths(3), bins.Step);
        Assert.Equal(12, bins.Count);
        Assert.Equal("2020-01 – 2020-03", bins.Label(0));

        var statistics = new SummaryStatistics
        {
            Histogram = Enumerable.Repeat(1.0, bins.Count).ToList(),
            HistogramStart = TemporalSummary.Format(bins.Start, wholeDays: true),
            HistogramStep = bins.Step.ToString(),
            HistogramAbove = 2,
        };
        var read = TemporalSummary.ReadBins(statistics);

        Assert.NotNull(read);
        Assert.Equal(bins.Origin, read.Origin);
        Assert.Equal(bins.Step, read.Step);
        Assert.Equal("Not shown: 2 records after 2022-12.", TemporalSummary.DescribeOutside(statistics, read));
    }

    [Fact]
    public void BulkDatesNarrowTheBinsAndOutliersStayOutside()
    {
        var bins = TemporalSummary.ChooseBins(new DateTime(1900, 1, 1), new DateTime(2024, 6, 30), new DateTime(2024, 1, 1), new DateTime(2024, 6, 30), TemporalStep.Day);

        Assert.NotNull(bins);
        // Half a year of bulk fits in weekly bins; the minimum lies far before them.
        Assert.Equal("P1W", bins.Step.ToString());
        Assert.True(bins.Start <= new DateTime(2024, 1, 1) && bins.IndexOf(new DateTime(2024, 6, 30)) < bins.Count);
        Assert.True(bins.IndexOf(new DateTime(1900, 1, 1)) < 0);
    }

    [Fact]
    public void UnreadableHistogramStepGivesNoBins()
    {
        Assert.Null(TemporalSummary.ReadBins(new SummaryStatistics { Histogram = [1], HistogramStart = "2020-01-01", HistogramStep = "P0D" }));
    }
}
