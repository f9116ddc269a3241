using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Renbetra.Sasquatch.Tests;

public class RTests
{
    /// <summary>
    /// Writes the test table as an R data.frame in XDR serialization version 3: a list with names,
    /// class and compact row.names attributes.
    /// </summary>
    private static void DataFrame(BinaryWriterBE output)
    {
        output.Int(19 | 1 << 9); output.Int(2);
        output.Int(14); output.Int(TestData.Numbers.Length);
        foreach (double number in TestData.Numbers) output.Double(number);
        Strings(output, TestData.Texts);
        Attribute(output, "names", () => Strings(output, ["score", "name"]));
        Attribute(output, "class", () => Strings(output, ["data.frame"]));
        Attribute(output, "row.names", () => { output.Int(13); output.Int(2); output.Int(int.MinValue); output.Int(-TestData.Numbers.Length); });
        output.Int(254);
    }

    private static void Attribute(BinaryWriterBE output, string name, Action value)
    {
        output.Int(2 | 1 << 10); output.Int(1); output.Text(name); value();
    }

    private static void Strings(BinaryWriterBE output, string[] values)
    {
        output.Int(16); output.Int(values.Length);
        foreach (string value in values) output.Text(value);
    }

    private static byte[] Serialize(string prefix, Action<BinaryWriterBE> body)
    {
        var output = new BinaryWriterBE();
        output.Bytes(Encoding.ASCII.GetBytes(prefix + "X\n"));
        output.Int(3); output.Int(0x040301); output.Int(0x030500); output.Int(5); output.Bytes("UTF-8"u8.ToArray());
        body(output);
        return output.Stream.ToArray();
    }

    [Fact]
    public async Task GzipRdsDataFrameReads()
    {
        string path = TestData.TempFile(".rds");
        await using (var gzip = new GZipStream(File.Create(path), CompressionLevel.Fastest))
            gzip.Write(Serialize("", DataFrame));
        await using var reader = await RReader.OpenAsync(path, new RReaderOptions { CharacterOutput = CharacterOutput.String });
        Assert.Equal(RCompression.Gzip, reader.GetMetadata().Compression);
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
    }

    [Fact]
    public async Task RDataWorkspaceBindingReads()
    {
        string path = TestData.TempFile(".RData");
        // A workspace is a pairlist binding each object to its name.
        await File.WriteAllBytesAsync(path, Serialize("RDX3\n", output =>
        {
            output.Int(2 | 1 << 10); output.Int(1); output.Text("scores"); DataFrame(output); output.Int(254);
        }));
        await using var reader = await RReader.OpenAsync(path, new RReaderOptions { CharacterOutput = CharacterOutput.String });
        var frame = reader.GetMetadata().Frames.Single();
        Assert.Equal("scores", frame.Name);
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream(frame)));
    }

    /// <summary>Big-endian (XDR) integers, doubles and CHARSXP strings.</summary>
    private sealed class BinaryWriterBE
    {
        internal MemoryStream Stream { get; } = new();
        internal void Bytes(byte[] bytes) => Stream.Write(bytes);
        internal void Int(int value) { Span<byte> b = stackalloc byte[4]; BinaryPrimitives.WriteInt32BigEndian(b, value); Stream.Write(b); }
        internal void Double(double value) { Span<byte> b = stackalloc byte[8]; BinaryPrimitives.WriteDoubleBigEndian(b, value); Stream.Write(b); }
        /// <summary>A CHARSXP marked ASCII.</summary>
        internal void Text(string value) { Int(9 | 64 << 12); Int(value.Length); Bytes(Encoding.ASCII.GetBytes(value)); }
    }
}
