using System.Buffers.Binary;
using System.Text;

namespace Renbetra.Sasquatch.Tests;

public class LotusTests
{
    /// <summary>
    /// A WK1 worksheet: BOF (revision 0x0406), a header row of labels, number and label cells,
    /// then EOF. Each record is a type, a length and a body; cells hold format, column and row.
    /// </summary>
    private static byte[] Worksheet()
    {
        var output = new MemoryStream();
        void Record(ushort type, byte[] body)
        {
            Span<byte> header = stackalloc byte[4];
            BinaryPrimitives.WriteUInt16LittleEndian(header, type);
            BinaryPrimitives.WriteUInt16LittleEndian(header[2..], (ushort)body.Length);
            output.Write(header);
            output.Write(body);
        }
        byte[] Cell(int column, int row, byte[] value)
        {
            var body = new byte[5 + value.Length];
            body[0] = 0xFF;
            BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(1), (ushort)column);
            BinaryPrimitives.WriteUInt16LittleEndian(body.AsSpan(3), (ushort)row);
            value.CopyTo(body, 5);
            return body;
        }
        byte[] Label(string text) => Encoding.Latin1.GetBytes("'" + text + "\0");
        Record(0x00, [0x06, 0x04]);
        Record(0x0F, Cell(0, 0, Label("score")));
        Record(0x0F, Cell(1, 0, Label("name")));
        for (int row = 0; row < TestData.Numbers.Length; row++)
        {
            Record(0x0E, Cell(0, row + 1, BitConverter.GetBytes(TestData.Numbers[row])));
            Record(0x0F, Cell(1, row + 1, Label(TestData.Texts[row])));
        }
        Record(0x01, []);
        return output.ToArray();
    }

    [Fact]
    public async Task Wk1WorksheetReadsWithHeaderRow()
    {
        string path = TestData.TempFile(".wk1");
        await File.WriteAllBytesAsync(path, Worksheet());
        await using var reader = await LotusReader.OpenAsync(path, new LotusReaderOptions { DefaultWorksheet = new() { HeaderRowIndex = 0 } });
        Assert.Equal(LotusFileFormat.Wk1, reader.GetMetadata().Streams.Single().Format);
        TestData.AssertTable(await TestData.ReadAllAsync(reader.GetRecordBatchStream()));
    }
}
