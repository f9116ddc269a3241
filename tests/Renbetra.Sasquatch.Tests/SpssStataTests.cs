using System.IO.Compression;
using System.Security.Cryptography;

namespace Renbetra.Sasquatch.Tests;

public class SpssStataTests
{
    [Theory]
    [InlineData(SpssFileFormat.Sav, SpssCompression.None)]
    [InlineData(SpssFileFormat.Sav, SpssCompression.Bytecode)]
    [InlineData(SpssFileFormat.Zsav, SpssCompression.Zlib)]
    [InlineData(SpssFileFormat.Por, SpssCompression.None)]
    public async Task SpssRoundTrips(SpssFileFormat format, SpssCompression compression)
    {
        var (metadata, batch) = TestData.Table();
        string path = TestData.TempFile(".sav");
        var written = await SpssWriter.WriteAsync(path, metadata, batch, new SpssWriterOptions { Format = format, Compression = compression, UnsupportedMetadata = SpssUnsupportedMetadataPolicy.Omit });
        Assert.Equal(3, written.RowCount);
        await using var reader = await SpssReader.OpenAsync(path);
        Assert.Equal(format, reader.GetMetadata().Spss!.Format);
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
    }

    [Fact]
    public async Task CompressedSavWithoutSystemMissingWordKeepsSystemMissing()
    {
        var batch = new Apache.Arrow.RecordBatch.Builder()
            .Append("x", true, column => column.Double(values => values.Append(1).AppendNull()))
            .Build();
        var metadata = DataFrameDescription.Create("t", null, 2, [DataFrameColumnDescription.Create(0, "x", Apache.Arrow.Types.DoubleType.Default)]);
        using var plain = new MemoryStream();
        await SpssWriter.WriteAsync(plain, metadata, batch, new SpssWriterOptions { Compression = SpssCompression.Bytecode });
        // Renumbering the subtype 4 extension leaves the file with no declared system-missing word.
        byte[] bytes = plain.ToArray();
        bytes[bytes.AsSpan().IndexOf(new byte[] { 7, 0, 0, 0, 4, 0, 0, 0, 8, 0, 0, 0, 3, 0, 0, 0 }) + 4] = 99;
        string path = TestData.TempFile(".sav");
        await File.WriteAllBytesAsync(path, bytes);
        await using var reader = await SpssReader.OpenAsync(path);
        Assert.Equal(["1", null], (await TestData.ReadAllAsync(reader.GetRecordBatchStream()))["x"]);
    }

    [Fact]
    public async Task SavWithUnsupportedEncodingFallsBack()
    {
        var (metadata, batch) = TestData.Table();
        using var plain = new MemoryStream();
        await SpssWriter.WriteAsync(plain, metadata, batch);
        // Code page 65000 (UTF-7) is a valid number that .NET no longer supports.
        byte[] bytes = plain.ToArray();
        BitConverter.GetBytes(65000).CopyTo(bytes, bytes.AsSpan().IndexOf(new byte[] { 7, 0, 0, 0, 3, 0, 0, 0, 4, 0, 0, 0, 8, 0, 0, 0 }) + 44);
        string path = TestData.TempFile(".sav");
        await File.WriteAllBytesAsync(path, bytes);
        await using (var reader = await SpssReader.OpenAsync(path))
        {
            Assert.Equal("encoding extension", reader.GetMetadata().Spss!.EncodingSource);
            TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
        }
        // The declared name utf-7 is unsupported too, so neither source gives the encoding.
        "utf-7"u8.CopyTo(bytes.AsSpan(bytes.AsSpan().IndexOf("utf-8"u8)));
        await File.WriteAllBytesAsync(path, bytes);
        await using var declared = await SpssReader.OpenAsync(path);
        Assert.Equal("Latin-1 fallback", declared.GetMetadata().Spss!.EncodingSource);
        TestData.AssertTable(await TestData.ReadAllAsync(declared.GetRecordBatchStream()));
    }

    [Fact]
    public async Task PorRangeAndValueMissingConvertsToSav()
    {
        var (metadata, batch) = TestData.Table();
        string por = TestData.TempFile(".por"), sav = TestData.TempFile(".sav");
        // POR stores the range record before the discrete one, which together are SAV code -3.
        await SpssWriter.WriteAsync(por, metadata, batch, new SpssWriterOptions { Format = SpssFileFormat.Por, UnsupportedMetadata = SpssUnsupportedMetadataPolicy.Omit,
            Definition = new SpssWriteDefinition { Columns = [new SpssWriteColumn { MissingValues = SpssMissingValues.Range(2, 3, -3) }, new SpssWriteColumn()] } });
        await using (var reader = await SpssReader.OpenAsync(por))
            await SpssWriter.WriteAsync(sav, reader.GetMetadata(), reader.GetRecordBatchStream(), new SpssWriterOptions { UnsupportedMetadata = SpssUnsupportedMetadataPolicy.Omit });
        await using var converted = await SpssReader.OpenAsync(sav);
        var missing = converted.GetMetadata().Columns[0].Spss!.MissingValues;
        Assert.Equal((2.0, 3.0, -3.0), (missing.Lower!.Number, missing.Upper!.Number, missing.DiscreteValues.Single().Number));
    }

    [Fact]
    public async Task PasswordProtectedSavOpensOnlyWithItsPassword()
    {
        var (metadata, batch) = TestData.Table();
        using var plain = new MemoryStream();
        await SpssWriter.WriteAsync(plain, metadata, batch);
        // An encrypted system file is a 36-byte header naming the payload, then the file in AES-256
        // ECB blocks with PKCS#7 padding under the key derived from the password.
        using var aes = Aes.Create();
        aes.Key = Internal.SpssEncryptedSource.DeriveKey("secret"u8);
        byte[] header = new byte[36];
        "ENCRYPTEDSAV"u8.CopyTo(header.AsSpan(8));
        string path = TestData.TempFile(".sav");
        await File.WriteAllBytesAsync(path, [.. header, .. aes.EncryptEcb(plain.ToArray(), PaddingMode.PKCS7)]);

        using (var password = SpssPassword.FromText("secret"))
        await using (var reader = await SpssReader.OpenAsync(path, new SpssReaderOptions { Password = password }))
            TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
        using var wrong = SpssPassword.FromText("guess");
        await Assert.ThrowsAsync<InvalidDataException>(async () => await SpssReader.OpenAsync(path, new SpssReaderOptions { Password = wrong }));
    }

    [Fact]
    public async Task StataDta118RoundTrips()
    {
        var (metadata, batch) = TestData.Table();
        string path = TestData.TempFile(".dta");
        var written = await StataWriter.WriteAsync(path, metadata, batch, new StataWriterOptions { Release = StataWriteRelease.Release118 });
        Assert.Equal(118, written.Release);
        await using var reader = await StataReader.OpenAsync(path);
        Assert.Equal("Score", reader.GetMetadata().Columns[0].Label);
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
    }

    [Fact]
    public async Task StataBusinessDatesRoundTripThroughTheirCalendar()
    {
        // Weekends and New Year's Day are not business days; ordinal 0 is the center date.
        var calendar = StataBusinessCalendar.Parse("work", "version 11\npurpose \"test\"\ndateformat ymd\nrange 2024jan01 2024dec31\ncenterdate 2024jan02\nomit dayofweek (Sa Su)\nomit date 2024jan01\n");
        Assert.Equal(new DateOnly(2024, 1, 8), calendar.GetDate(4));
        Assert.Throws<InvalidDataException>(() => calendar.GetOrdinal(new DateOnly(2024, 1, 6)));
        var dates = new[] { new DateOnly(2024, 1, 2), new DateOnly(2024, 1, 5), new DateOnly(2024, 3, 1) };
        var batch = new Apache.Arrow.RecordBatch.Builder()
            .Append("day", false, column => column.Date32(values => values.AppendRange(dates.Select(d => d.ToDateTime(TimeOnly.MinValue)))))
            .Build();
        var metadata = DataFrameDescription.Create("days", null, 3, [DataFrameColumnDescription.Create(0, "day", Apache.Arrow.Types.Date32Type.Default)]);
        var calendars = new Dictionary<string, StataBusinessCalendar> { ["work"] = calendar };
        string path = TestData.TempFile(".dta");
        await StataWriter.WriteAsync(path, metadata, batch, new StataWriterOptions
        {
            BusinessCalendars = calendars,
            Definition = new StataWriteDefinition { Columns = [new StataWriteColumn { Format = "%tbwork" }] },
        });
        await using var reader = await StataReader.OpenAsync(path, new StataReaderOptions { BusinessCalendars = calendars });
        using var stream = reader.GetRecordBatchStream();
        using var read = await stream.ReadNextRecordBatchAsync();
        var days = (Apache.Arrow.Date32Array)read!.Column(0);
        Assert.Equal(dates, Enumerable.Range(0, 3).Select(i => DateOnly.FromDateTime(days.GetDateTime(i)!.Value)));
    }

    [Fact]
    public async Task StataFramesetReadsEachFrame()
    {
        var (metadata, batch) = TestData.Table();
        string path = TestData.TempFile(".dtas");
        // A frameset is a zip of one dta per frame and a .frameinfo manifest of name, member and release.
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            await using (var manifest = new StreamWriter(zip.CreateEntry(".frameinfo").Open()))
                await manifest.WriteAsync("*! VERSION 1\ndefault f1 118\nsecond f2 118\n");
            foreach (string member in new[] { "f1", "f2" })
            {
                using var dta = new MemoryStream();
                await StataWriter.WriteAsync(dta, metadata, batch);
                await using var entry = zip.CreateEntry(member + ".dta").Open();
                await entry.WriteAsync(dta.ToArray());
            }
        }
        await using var frameset = await StataFramesetReader.OpenAsync(path);
        TestData.AssertTable(await TestData.ReadAllAsync(frameset.GetRecordBatchStream("second")));
    }
}
