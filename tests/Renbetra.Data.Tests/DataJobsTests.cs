using System.Text;
using Apache.Arrow;
using ParquetSharp.Arrow;
using Renbetra.Catalog.Domain;
using Renbetra.Data;
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.Export;
using Renbetra.Data.Metadata.Model;

namespace Renbetra.Data.Tests;

/// <summary>
/// The jobs of Renbetra.Data through its own sessions: delimited text and Parquet into Parquet
/// with metadata, Parquet out to the native formats through SasquatchExportSession and back in
/// through SasquatchDatasetImporter, and the program's keys in the Parquet footer.
/// </summary>
public sealed class DataJobsTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("renbetra-data-").FullName;

    public void Dispose() => Directory.Delete(folder, recursive: true);

    private string PathOf(string name) => Path.Combine(folder, name);

    private static async Task<DatasetEntity> ImportAsync(IDatasetImportSession session, string target)
    {
        using (session)
        {
            DatasetImportInspection inspection = await session.InspectAsync();
            return await session.WriteParquetAsync(inspection.Frames[0], new ParquetOutputOptions(target));
        }
    }

    /// <summary>
    /// A small survey as CSV: an id, a count with a missing token, a date (left out for SAS
    /// transport, whose writer takes no dates), a category and a yes/no column.
    /// </summary>
    private async Task<(string Parquet, DataFrameEntity Frame)> SurveyAsParquetAsync(bool dated = true)
    {
        string csv = PathOf("survey.csv");
        string[] dates = dated ? ["visit_date", "2021-03-04", "2021-03-05", "2021-04-01", "2021-05-17"] : ["", "", "", "", ""];
        string separator = dated ? "," : "";
        File.WriteAllText(csv,
            $"id,age,{dates[0]}{separator}region,smoker\n" +
            $"1,34,{dates[1]}{separator}North,yes\n" +
            $"2,NA,{dates[2]}{separator}South,no\n" +
            $"3,51,{dates[3]}{separator}North,yes\n" +
            $"4,29,{dates[4]}{separator}South,no\n");
        string parquet = PathOf("survey.parquet");
        DatasetEntity dataset = await ImportAsync(new CsvDatasetImporter(new CsvImportOptions(csv)), parquet);
        return (parquet, dataset.DataFrames[0]);
    }

    private static List<object?> ReadColumn(string parquet, int column)
    {
        using var reader = new FileReader(parquet);
        using var stream = reader.GetRecordBatchReader();
        var values = new List<object?>();
        while (stream.ReadNextRecordBatchAsync().AsTask().Result is { } batch)
        {
            using (batch)
            {
                IArrowArray array = batch.Column(column);
                for (int row = 0; row < batch.Length; row++)
                {
                    values.Add(array.IsNull(row) ? null : array switch
                    {
                        StringArray text => text.GetString(row),
                        Date32Array date => date.GetDateOnly(row),
                        Int32Array number => number.GetValue(row),
                        Int64Array number => number.GetValue(row),
                        _ => array.GetType().Name
                    });
                }
            }
        }
        return values;
    }

    [Fact]
    public async Task CsvImportInfersTypesDatesCategoriesAndMissingTokens()
    {
        (string parquet, DataFrameEntity frame) = await SurveyAsParquetAsync();

        Assert.Equal(4, frame.RecordCount);
        DataColumn age = frame.Columns.Single(column => column.Name == "age");
        DataColumn visit = frame.Columns.Single(column => column.Name == "visit_date");
        DataColumn region = frame.Columns.Single(column => column.Name == "region");
        DataColumn smoker = frame.Columns.Single(column => column.Name == "smoker");
        Assert.Contains(age.DataType, new[] { DataType.Int8, DataType.Int16, DataType.Int32, DataType.Int64 });
        Assert.Equal(DataType.DateOnly, visit.DataType);
        Assert.NotNull(region.ValueLabelsIdentifier);
        Assert.NotNull(smoker.ValueLabelsIdentifier);

        Assert.Null(ReadColumn(parquet, age.Index)[1]);
        Assert.Equal(new DateOnly(2021, 4, 1), ReadColumn(parquet, visit.Index)[2]);
        // The category codes written are the ones the value labels name.
        ValueLabels regions = frame.ValueLabels.Single(set => set.Uuid == region.ValueLabelsIdentifier);
        object? firstCode = ReadColumn(parquet, region.Index)[0];
        Assert.Equal("North", regions.Values.Single(label => label.Notation == Convert.ToString(firstCode)).Label.Values.Single());

        // The document travels in the footer under the program's own key.
        string? document = await RenbetraParquetMetadata.ReadValueAsync(parquet, "datadoc");
        Assert.Contains("visit_date", document);
    }

    [Fact]
    public async Task SemicolonFileWithDecimalCommasIsReadAsNumbers()
    {
        string csv = PathOf("prices.txt");
        File.WriteAllText(csv, "item;price\napple;1,50\npear;2,25\nplum;0,75\n", Encoding.UTF8);
        using var session = new CsvDatasetImporter(new CsvImportOptions(csv));
        DatasetImportInspection inspection = await session.InspectAsync();

        Assert.Equal("semicolon", inspection.SourceProfile.Delimiter);
        DataColumn price = inspection.Frames[0].Metadata.Columns[1];
        Assert.Contains(price.DataType, new[] { DataType.Double, DataType.Decimal });
    }

    [Fact]
    public void DateOrderAndNumberGroupingRules()
    {
        var ambiguous = new Renbetra.Data.Csv.CsvDateCandidateSet(includePublicDatasetFormats: false);
        ambiguous.Update("03/04/2021");
        Assert.True(ambiguous.DayMonthAmbiguous);
        var dayFirst = new Renbetra.Data.Csv.CsvDateCandidateSet(includePublicDatasetFormats: false);
        dayFirst.Update("03/04/2021");
        dayFirst.Update("13/04/2021");
        Assert.False(dayFirst.DayMonthAmbiguous);
        Assert.All(dayFirst.Survivors, format => Assert.NotEqual(Renbetra.Data.Csv.CsvDateOrder.MonthFirst, format.Order));
        // A bare digit run is a date only where the column name says so.
        var digits = new Renbetra.Data.Csv.CsvDateCandidateSet(includePublicDatasetFormats: false);
        digits.Update("20210304");
        Assert.False(digits.Any);

        Assert.True(Renbetra.Data.Csv.CsvNumberParser.TryParseDouble("1,234.5", Renbetra.Data.Csv.CsvDecimalStyle.Point, out double grouped));
        Assert.Equal(1234.5, grouped);
        Assert.False(Renbetra.Data.Csv.CsvNumberParser.TryParseDouble("1,23", Renbetra.Data.Csv.CsvDecimalStyle.Point, out _));
        Assert.True(Renbetra.Data.Csv.CsvNumberParser.TryParseDecimal("(1.234,50 €)", Renbetra.Data.Csv.CsvDecimalStyle.Comma, out decimal money));
        Assert.Equal(-1234.50m, money);
    }

    [Fact]
    public async Task ExistingParquetFileIsImportedWithItsColumns()
    {
        (string parquet, DataFrameEntity frame) = await SurveyAsParquetAsync();
        string copy = PathOf("copy.parquet");
        DatasetEntity dataset = await ImportAsync(new ParquetDatasetImporter(new ParquetImportOptions(parquet)), copy);

        Assert.Equal(frame.Columns.Select(column => column.Name), dataset.DataFrames[0].Columns.Select(column => column.Name));
        Assert.Equal(4, dataset.DataFrames[0].RecordCount);
        Assert.Equal(ReadColumn(parquet, 1), ReadColumn(copy, 1));
    }

    [Theory]
    [InlineData(DatasetExportTarget.Sas7bdat, "sas7bdat")]
    [InlineData(DatasetExportTarget.Xport8, "xpt")]
    [InlineData(DatasetExportTarget.Sav, "sav")]
    [InlineData(DatasetExportTarget.Zsav, "zsav")]
    [InlineData(DatasetExportTarget.Stata118, "dta")]
    [InlineData(DatasetExportTarget.Feather, "feather")]
    public async Task NativeExportReadsBackThroughTheImporter(DatasetExportTarget target, string extension)
    {
        (string parquet, DataFrameEntity frame) = await SurveyAsParquetAsync(dated: target != DatasetExportTarget.Xport8);
        var settings = new DatasetExportSettings
        {
            Target = target,
            Compression = target == DatasetExportTarget.Feather ? DatasetExportCompression.Zstandard : DatasetExportCompression.Default
        };
        string output = PathOf("out." + extension);
        using (SasquatchExportSession session = await SasquatchExportSession.PrepareAsync(parquet, frame, settings))
        {
            Assert.True(session.Report.CanWrite, string.Join("; ", session.Report.Diagnostics.Select(item => item.Message)));
            DatasetExportResult result = await session.WriteAsync(output);
            Assert.Equal(4, result.RowCount);
            // The value labels of a SAS data set travel in a format catalog beside it.
            Assert.Equal(target == DatasetExportTarget.Sas7bdat,
                result.Files.Any(file => file.FileName.EndsWith(".sas7bcat", StringComparison.Ordinal)));
        }

        SasquatchImportOptions options = SasquatchImportOptions.FromDesktopPath(output)!;
        DatasetEntity back = await ImportAsync(new SasquatchDatasetImporter(options), PathOf("back.parquet"));
        DataFrameEntity reread = back.DataFrames[0];
        Assert.Equal(4, reread.RecordCount);
        // The readers add a missing-value companion beside each variable they read.
        Assert.Equal(frame.Columns.Select(column => column.Name),
            reread.Columns.Where(column => !column.IsFlaggedMissingValues).Select(column => column.Name));
        // Category labels go out as the target's value labels and come back in.
        Assert.Equal(target is not (DatasetExportTarget.Feather or DatasetExportTarget.Xport8),
            reread.ValueLabels.Any(set => set.Values.Any(value => value.Label?.Values.Contains("North") == true)));
        // The reader's provenance record names the format it read.
        string? provenance = reread.ExtensionProperties
            .OfType<Renbetra.Catalog.Domain.Entities.PropertyString>()
            .FirstOrDefault(property => property.Uri == SourceEvidence.PropertyUri)?.Value;
        Assert.NotNull(SourceEvidence.Read(provenance!)?.Format);

        // The file read back, its companions included, exports again with its labels.
        using (SasquatchExportSession again = await SasquatchExportSession.PrepareAsync(PathOf("back.parquet"), reread, settings))
        {
            Assert.True(again.Report.CanWrite, string.Join("; ", again.Report.Diagnostics.Select(item => item.Message)));
            await again.WriteAsync(PathOf("again." + extension));
        }
        DatasetEntity twice = await ImportAsync(new SasquatchDatasetImporter(SasquatchImportOptions.FromDesktopPath(PathOf("again." + extension))!), PathOf("twice.parquet"));
        Assert.Equal(reread.ValueLabels.Count, twice.DataFrames[0].ValueLabels.Count);
    }

    [Fact]
    public async Task FeatherWithMissingValueCompanionsImportsEveryColumnOnce()
    {
        (string parquet, DataFrameEntity frame) = await SurveyAsParquetAsync();
        // Read back from SPSS, each variable has a companion, which Feather records beside it.
        using (SasquatchExportSession spss = await SasquatchExportSession.PrepareAsync(parquet, frame,
            new DatasetExportSettings { Target = DatasetExportTarget.Sav }))
            await spss.WriteAsync(PathOf("out.sav"));
        DataFrameEntity reread = (await ImportAsync(new SasquatchDatasetImporter(
            SasquatchImportOptions.FromDesktopPath(PathOf("out.sav"))!), PathOf("spss.parquet"))).DataFrames[0];
        using (SasquatchExportSession feather = await SasquatchExportSession.PrepareAsync(PathOf("spss.parquet"), reread,
            new DatasetExportSettings { Target = DatasetExportTarget.Feather, Compression = DatasetExportCompression.Zstandard }))
            await feather.WriteAsync(PathOf("out.feather"));

        // The default selection holds owners and companions alike.
        DatasetEntity back = await ImportAsync(new SasquatchDatasetImporter(
            SasquatchImportOptions.FromDesktopPath(PathOf("out.feather"))!), PathOf("back.parquet"));
        Assert.Equal(reread.Columns.Select(column => column.Name), back.DataFrames[0].Columns.Select(column => column.Name));
    }

    [Theory]
    [InlineData(DatasetExportTarget.Csv, "csv")]
    [InlineData(DatasetExportTarget.Excel, "xlsx")]
    public async Task TextAndWorkbookExportsWriteEveryRow(DatasetExportTarget target, string extension)
    {
        (string parquet, DataFrameEntity frame) = await SurveyAsParquetAsync();
        using SasquatchExportSession session = await SasquatchExportSession.PrepareAsync(parquet, frame,
            new DatasetExportSettings { Target = target });
        string output = PathOf("out." + extension);
        DatasetExportResult result = await session.WriteAsync(output);

        Assert.Equal(4, result.RowCount);
        Assert.True(new FileInfo(output).Length > 0);
        if (target == DatasetExportTarget.Csv)
        {
            Assert.Equal(frame.Columns.Count, session.CsvLayout!.Columns.Count);
            Assert.Equal(5, File.ReadAllLines(output).Length);
        }
        else
        {
            using var workbook = System.IO.Compression.ZipFile.OpenRead(output);
            using var sheet = new StreamReader(workbook.GetEntry("xl/worksheets/sheet1.xml")!.Open());
            // A date is an Excel serial number in a date style: 4 March 2021 is day 44259.
            Assert.Contains("<c s=\"2\"><v>44259</v></c>", sheet.ReadToEnd());
        }
    }

    [Fact]
    public async Task ExportBlockersStopTheWrite()
    {
        (string parquet, DataFrameEntity frame) = await SurveyAsParquetAsync();
        using (SasquatchExportSession lz4Sas = await SasquatchExportSession.PrepareAsync(parquet, frame,
            new DatasetExportSettings { Target = DatasetExportTarget.Sas7bdat, Compression = DatasetExportCompression.Lz4Frame }))
        {
            Assert.False(lz4Sas.Report.CanWrite);
            Assert.Contains(lz4Sas.Report.Diagnostics, item => item.Blocking);
            await Assert.ThrowsAsync<InvalidOperationException>(() => lz4Sas.WriteAsync(PathOf("never.sas7bdat")));
        }

        using SasquatchExportSession csv = await SasquatchExportSession.PrepareAsync(parquet, frame,
            new DatasetExportSettings { Target = DatasetExportTarget.Csv, Overwrite = true });
        await Assert.ThrowsAsync<InvalidOperationException>(() => csv.WriteAsync(parquet));
    }

    [Fact]
    public async Task RDataFrameIsImported()
    {
        // data.frame(x = c(1.5, 2.5), g = c("a", "b")) saved by saveRDS(ascii = TRUE): a list with
        // names, row.names and class attributes, one token a line.
        const string ascii = "2 263683 131840 787 2 14 2 1.5 2.5 16 2 262153 1 a 262153 1 b " +
            "1026 1 262153 5 names 16 2 262153 1 x 262153 1 g " +
            "1026 1 262153 9 row.names 13 2 NA -2 " +
            "1026 1 262153 5 class 16 1 262153 10 data.frame 254";
        string rds = PathOf("frame.rds");
        File.WriteAllText(rds, "A\n" + string.Join("\n", ascii.Split(' ')) + "\n");

        DatasetEntity dataset = await ImportAsync(
            new SasquatchDatasetImporter(SasquatchImportOptions.FromDesktopPath(rds)!), PathOf("frame.parquet"));

        DataFrameEntity frame = dataset.DataFrames[0];
        Assert.Equal(2, frame.RecordCount);
        Assert.Equal(["x", "g"], frame.Columns.Where(column => !column.IsFlaggedMissingValues).Select(column => column.Name));
    }

    [Fact]
    public async Task LotusWorksheetIsImported()
    {
        // A WK1 worksheet: BOF, a label row and two rows of a label and an integer, EOF.
        using var sheet = new MemoryStream();
        using (var writer = new BinaryWriter(sheet, Encoding.ASCII, leaveOpen: true))
        {
            void Record(ushort type, params byte[] data)
            {
                writer.Write(type);
                writer.Write((ushort)data.Length);
                writer.Write(data);
            }
            byte[] Cell(int column, int row, byte[] value) =>
                [0xFF, (byte)column, 0, (byte)row, 0, .. value];
            Record(0x0000, 0x06, 0x04);
            string[][] rows = [["name", "score"], ["ann", "7"], ["bob", "9"]];
            for (int row = 0; row < rows.Length; row++)
            {
                Record(0x000F, Cell(0, row, [.. Encoding.ASCII.GetBytes("'" + rows[row][0]), 0]));
                Record(row == 0 ? (ushort)0x000F : (ushort)0x000D, Cell(1, row, row == 0
                    ? [.. Encoding.ASCII.GetBytes("'" + rows[row][1]), 0]
                    : BitConverter.GetBytes(short.Parse(rows[row][1]))));
            }
            Record(0x0001);
        }
        string wk1 = PathOf("sheet.wk1");
        File.WriteAllBytes(wk1, sheet.ToArray());

        SasquatchImportOptions options = SasquatchImportOptions.FromDesktopPath(wk1)!;
        options.HeaderRowIndex = 0;
        DatasetEntity dataset = await ImportAsync(new SasquatchDatasetImporter(options), PathOf("sheet.parquet"));

        DataFrameEntity frame = dataset.DataFrames[0];
        Assert.Equal(2, frame.RecordCount);
        Assert.Equal(["name", "score"], frame.Columns.Where(column => !column.IsFlaggedMissingValues).Select(column => column.Name));
        Assert.Equal(DataType.Double, frame.Columns.Single(column => column.Name == "score").DataType);
    }

    [Fact]
    public async Task LabelsAreReadAsTheTypeOfTheirCodes()
    {
        // An SPSS string variable labelled North, with "DK" a labelled user-missing code, and a
        // Stata double labelled "Refused" on .a (2147483622, one above the long missing value).
        string sav = PathOf("strlab.sav"), dta = PathOf("miss.dta");
        var region = Sasquatch.DataFrameColumnDescription.Create(0, "region", Apache.Arrow.Types.StringType.Default, storageLength: 8);
        await Sasquatch.SpssWriter.WriteAsync(sav, Sasquatch.DataFrameDescription.Create("S", null, 2, [region]),
            new RecordBatch.Builder().Append("region", false, column => column.String(values => values.AppendRange(["North", "DK"]))).Build(),
            new Sasquatch.SpssWriterOptions { Definition = new() { Columns = [new() {
                MissingValues = Sasquatch.SpssMissingValues.Discrete(Sasquatch.SpssValue.FromString("DK")),
                ValueLabels = [new(Sasquatch.SpssValue.FromString("North"), "North", default), new(Sasquatch.SpssValue.FromString("DK"), "Don't know", default)] }] } });
        var age = Sasquatch.DataFrameColumnDescription.Create(0, "age", Apache.Arrow.Types.DoubleType.Default);
        await Sasquatch.StataWriter.WriteAsync(dta, Sasquatch.DataFrameDescription.Create("M", null, 2, [age]),
            new RecordBatch.Builder().Append("age", false, column => column.Double(values => values.AppendRange([34, 51]))).Build(),
            new Sasquatch.StataWriterOptions { Definition = new() { Columns = [new() { ValueLabelName = "why" }],
                ValueLabels = [Sasquatch.StataValueLabelTable.Create("why", [new Sasquatch.StataValueLabel(2_147_483_622, "Refused")])] } });

        foreach ((string file, string label, string code) in new[] { (sav, "North", "North"), (sav, "Don't know", "DK"),
            (dta, "Refused", BitConverter.UInt64BitsToDouble(0x7fe0_0100_0000_0000).ToString("R", System.Globalization.CultureInfo.InvariantCulture)) })
        {
            DatasetEntity dataset = await ImportAsync(new SasquatchDatasetImporter(SasquatchImportOptions.FromDesktopPath(file)!), PathOf(label + ".parquet"));
            DataFrameEntity frame = dataset.DataFrames[0];
            ValueLabel value = frame.ValueLabels.SelectMany(set => set.Values).Single(item => item.Label.Values.Single() == label);
            Assert.Equal(code, value.Notation);
            // Labels of missing codes sit on the missing-value companion, the others on the variable.
            ValueLabels owner = frame.ValueLabels.Single(set => set.Values.Contains(value));
            Assert.Equal(label != "North", frame.Columns.Single(column => column.ValueLabelsIdentifier == owner.Uuid).IsFlaggedMissingValues);
        }
    }

    [Fact]
    public async Task EncryptedSpssFileAsksForItsPassword()
    {
        string sav = PathOf("secret.sav");
        byte[] header = new byte[36 + 16 * 12];
        "ENCRYPTEDSAV"u8.CopyTo(header.AsSpan(8));
        File.WriteAllBytes(sav, header);
        using var session = new SasquatchDatasetImporter(SasquatchImportOptions.FromDesktopPath(sav)!);

        DatasetPasswordException error = await Assert.ThrowsAsync<DatasetPasswordException>(() => session.InspectAsync());
        Assert.Equal(DatasetPasswordFailure.Required, error.Reason);
    }

    [Fact]
    public void SourceEvidenceReadsOnlyVersionOneRecords()
    {
        SourceEvidence? evidence = SourceEvidence.Read(
            """{"Version":1,"Format":"SpssSav","ReaderVersion":"2","DatasetName":"SURVEY","Options":{"SourceFileName":"a.sav"}}""");
        Assert.Equal("SPSS system file", evidence!.FormatLabel);
        Assert.Equal("a.sav", evidence.SourceFileName);
        Assert.Equal("SURVEY", evidence.DatasetName);
        Assert.Null(SourceEvidence.Read("""{"Version":2,"Format":"SpssSav"}"""));
        Assert.Null(SourceEvidence.Read("not json"));
    }
}
