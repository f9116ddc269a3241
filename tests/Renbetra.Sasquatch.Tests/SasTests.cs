using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Tests;

public class SasTests
{
    private static SasCatalogWriteFormat NameLabels() => new()
    {
        Name = "$NAMEFMT",
        IsCharacter = true,
        Labels = [new(SasCatalogWriteValue.Character("alpha"), "First"), new(SasCatalogWriteValue.Character("beta"), "Second")],
    };

    [Fact]
    public async Task Sas7bdatWithCatalogRoundTripsValuesAndValueLabels()
    {
        var (metadata, batch) = TestData.Table();
        string path = TestData.TempFile(".sas7bdat");
        var options = new SasWriterOptions
        {
            Definition = new SasWriteDefinition { Columns = new Dictionary<int, SasWriteColumnDefinition> { [1] = new() { ValueLabels = NameLabels() } } },
        };
        var result = await Sas7bdatWriter.WriteAsync(path, metadata, batch, options);
        Assert.Equal(3, result.RowCount);
        Assert.NotNull(result.CatalogPath);

        await using var reader = await Sas7bdatReader.OpenAsync(path, new Sas7bdatReaderOptions { Catalogs = [new() { Path = result.CatalogPath }] });
        var description = reader.GetMetadata();
        Assert.Equal("Score", description.Columns[0].Label);
        var labels = description.Columns[1].Sas!.ValueLabels!;
        Assert.Equal(SasValueLabelResolutionStatus.Resolved, labels.Status);
        Assert.Equal(new[] { "alpha=First", "beta=Second" },
            labels.Associations.Select(item => item.Source.Value.Key.CharacterValue + "=" + item.Source.Label.Text));
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
    }

    [Fact]
    public async Task CompressedSas7bdatRoundTrips()
    {
        var (metadata, batch) = TestData.Table();
        foreach (var compression in new[] { SasCompressionKind.Rle, SasCompressionKind.Rdc })
        {
            string path = TestData.TempFile(".sas7bdat");
            await Sas7bdatWriter.WriteAsync(path, metadata, batch, new SasWriterOptions { Compression = compression });
            await using var reader = await Sas7bdatReader.OpenAsync(path);
            TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
        }
    }

    [Fact]
    public async Task Sas7bcatWriterOutputReadsBackFormatsAndLabels()
    {
        string path = TestData.TempFile(".sas7bcat");
        var numeric = new SasCatalogWriteFormat
        {
            Name = "YESNO",
            Labels = [new(SasCatalogWriteValue.Numeric(1), "Yes"), new(SasCatalogWriteValue.Numeric(-2.5), "No"), new(SasCatalogWriteValue.Missing(".A"), "Refused")],
        };
        var written = await Sas7bcatWriter.WriteAsync(path, new SasCatalogWriteDefinition { Name = "FORMATS", Formats = [numeric, NameLabels()] });
        Assert.Equal(5, written.LabelCount);

        await using var reader = await Sas7bcatReader.OpenAsync(path);
        var catalog = reader.GetMetadata();
        Assert.Empty(catalog.Diagnostics);
        var yesNo = catalog.Formats.Single(format => format.EffectiveName == "YESNO");
        Assert.Equal(new[] { 1, -2.5 }, yesNo.Values.Take(2).Select(value => value.Key.NumericValue));
        Assert.Equal((byte)'A', yesNo.Values[2].Key.NormalizedMissingTag);
        Assert.Equal(new[] { "Yes", "No", "Refused" }, yesNo.Labels.Select(label => label.Text));
        var names = catalog.Formats.Single(format => format.EffectiveName == "$NAMEFMT");
        Assert.Equal(new[] { "alpha", "beta" }, names.Values.Select(value => value.Key.CharacterValue));
    }

    [Theory]
    [InlineData(SasXportVersion.Version5)]
    [InlineData(SasXportVersion.Version8)]
    public async Task XportRoundTrips(SasXportVersion version)
    {
        var (metadata, batch) = TestData.Table();
        string path = TestData.TempFile(".xpt");
        await SasXportWriter.WriteAsync(path, [new SasXportWriteMember(metadata, batch)], new SasXportWriterOptions { Version = version });
        // Version 5 stores no row count, so the blank padding after the third row is ambiguous.
        await using var reader = await SasXportReader.OpenAsync(path, new SasXportReaderOptions { AmbiguousRowCountPolicy = SasXportAmbiguousRowCountPolicy.MinimumRows });
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
    }
}
