using System.IO.Compression;
using System.Xml.Linq;
using Apache.Arrow;
using ParquetSharp;

namespace Renbetra.Sasquatch.Tests;

public class InterchangeTests
{
    [Theory]
    [InlineData(FeatherCompression.Uncompressed)]
    [InlineData(FeatherCompression.Lz4Frame)]
    [InlineData(FeatherCompression.Zstandard)]
    public async Task FeatherRoundTrips(FeatherCompression compression)
    {
        var (metadata, batch) = TestData.Table();
        string path = TestData.TempFile(".feather");
        await FeatherWriter.WriteAsync(path, metadata, batch, new FeatherWriterOptions { Compression = compression });
        await using var reader = await FeatherReader.OpenAsync(path);
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
    }

    [Fact]
    public async Task CsvWritesHeaderQuotingAndNulls()
    {
        var (metadata, _) = TestData.Table();
        var batch = new RecordBatch.Builder()
            .Append("score", true, column => column.Double(values => values.Append(1.5).AppendNull().Append(-3)))
            .Append("name", false, column => column.String(values => values.Append("a,b").Append("say \"hi\"").Append("c")))
            .Build();
        string path = TestData.TempFile(".csv");
        var result = await CsvWriter.WriteAsync(path, metadata, batch, new CsvWriterOptions { NewLine = "\n" });
        Assert.Equal(3, result.RowCount);
        Assert.Equal("score,name\n1.5,\"a,b\"\n,\"say \"\"hi\"\"\"\n-3,c\n", await File.ReadAllTextAsync(path));
    }

    [Fact]
    public async Task ExcelWorkbookHoldsNumbersTextAndShadedMissingCells()
    {
        var (metadata, _) = TestData.Table();
        var batch = new RecordBatch.Builder()
            .Append("score", true, column => column.Double(values => values.Append(1.5).AppendNull().Append(0.1234567890123456789)))
            .Append("name", false, column => column.String(values => values.AppendRange(TestData.Texts)))
            .Build();
        using var input = await WriterInputPreparation.PrepareAsync(metadata, batch);
        string path = TestData.TempFile(".xlsx");
        await Assert.ThrowsAsync<InvalidDataException>(async () => await ExcelWriter.WriteAsync(path, input, new ExcelWriterOptions { Precision = ExcelPrecisionPolicy.Reject }));
        var result = await ExcelWriter.WriteAsync(path, input, new ExcelWriterOptions { WorksheetName = "Scores", Precision = ExcelPrecisionPolicy.Round, Overwrite = true });
        Assert.Contains(result.Diagnostics, diagnostic => diagnostic.Code == "ExcelPrecisionRounded");

        using var zip = ZipFile.OpenRead(path);
        XNamespace x = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
        Assert.Equal("Scores", XDocument.Load(zip.GetEntry("xl/workbook.xml")!.Open()).Descendants(x + "sheet").Single().Attribute("name")!.Value);
        var rows = XDocument.Load(zip.GetEntry("xl/worksheets/sheet1.xml")!.Open()).Descendants(x + "row").Select(row => row.Elements(x + "c").ToArray()).ToArray();
        Assert.Equal(4, rows.Length);
        Assert.Equal(new[] { "score", "name" }, rows[0].Select(cell => cell.Value));
        Assert.Equal("1.5", rows[1][0].Element(x + "v")!.Value);
        Assert.Equal("1", rows[2][0].Attribute("s")!.Value);
        Assert.Equal("0.123456789012346", rows[3][0].Element(x + "v")!.Value);
        Assert.Equal("gamma", rows[3][1].Value);
    }

    [Fact]
    public async Task ParquetFooterMetadataIsReadAndUpdatedInPlace()
    {
        string path = TestData.TempFile(".parquet");
        using (var writer = new ParquetFileWriter(path, [new Column<int>("id")], keyValueMetadata: new Dictionary<string, string> { ["keep"] = "1", ["drop"] = "2" }))
        {
            using var group = writer.AppendRowGroup();
            using (var ids = group.NextColumn().LogicalWriter<int>()) ids.WriteBatch([1, 2, 3]);
            writer.Close();
        }
        var options = new ParquetMetadataOptions { CompressKey = key => key == "doc" };
        string document = new string('x', 5000);
        await ParquetMetadata.UpdateAsync(path, [new ParquetMetadataEntry("doc", document), new("keep", "one")], ["drop"], options);

        var inspection = await ParquetInspector.InspectAsync(path, options);
        Assert.Equal(3, inspection.RowCount);
        Assert.Equal(document, inspection.Metadata.Single(entry => entry.Key == "doc").Value);
        Assert.Equal("one", inspection.Metadata.Single(entry => entry.Key == "keep").Value);
        Assert.DoesNotContain(inspection.Metadata, entry => entry.Key == "drop");
        // The compressed value is stored under its physical key; the data pages are untouched.
        using var reader = new ParquetFileReader(path);
        Assert.Contains("doc_zstd_b64", reader.FileMetaData.KeyValueMetadata.Keys);
        using var column = reader.RowGroup(0).Column(0).LogicalReader<int>();
        Assert.Equal(new[] { 1, 2, 3 }, column.ReadAll(3));
    }
}
