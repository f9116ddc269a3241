using Apache.Arrow;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Tests;

/// <summary>A three-row table (a number and a text column) and helpers that read a written file back.</summary>
internal static class TestData
{
    internal static readonly double[] Numbers = [1, 2.5, -3];
    internal static readonly string[] Texts = ["alpha", "beta", "gamma"];

    internal static (DataFrameDescription Metadata, RecordBatch Batch) Table()
    {
        var columns = new[]
        {
            DataFrameColumnDescription.Create(0, "score", DoubleType.Default, label: "Score"),
            DataFrameColumnDescription.Create(1, "name", StringType.Default, storageLength: 8),
        };
        var batch = new RecordBatch.Builder()
            .Append("score", false, column => column.Double(values => values.AppendRange(Numbers)))
            .Append("name", false, column => column.String(values => values.AppendRange(Texts)))
            .Build();
        return (DataFrameDescription.Create("TEST", "Test data", Numbers.Length, columns), batch);
    }

    internal static string TempFile(string extension) =>
        Path.Combine(Path.GetTempPath(), "sasquatch-" + Guid.NewGuid().ToString("N") + extension);

    /// <summary>Every cell of the stream as invariant text, by column name.</summary>
    internal static async Task<Dictionary<string, List<string?>>> ReadAllAsync(IArrowArrayStream stream)
    {
        var result = new Dictionary<string, List<string?>>();
        foreach (var field in stream.Schema.FieldsList) result[field.Name] = [];
        while (await stream.ReadNextRecordBatchAsync() is { } batch)
            using (batch)
                for (int c = 0; c < batch.ColumnCount; c++)
                    for (int row = 0; row < batch.Length; row++)
                        result[stream.Schema.GetFieldByIndex(c).Name].Add(Text(batch.Column(c), row));
        stream.Dispose();
        return result;
    }

    internal static string? Text(IArrowArray array, int row) => array.IsNull(row) ? null : array switch
    {
        DoubleArray a => a.GetValue(row)!.Value.ToString(System.Globalization.CultureInfo.InvariantCulture),
        StringArray a => a.GetString(row),
        BinaryArray a => System.Text.Encoding.UTF8.GetString(a.GetBytes(row)),
        Int8Array a => a.GetValue(row).ToString(),
        Int16Array a => a.GetValue(row).ToString(),
        Int32Array a => a.GetValue(row).ToString(),
        Int64Array a => a.GetValue(row).ToString(),
        Date32Array a => a.GetDateTime(row)!.Value.ToString("yyyy-MM-dd"),
        DictionaryArray a => Text(a.Dictionary, ((Int32Array)a.Indices).GetValue(row)!.Value),
        _ => throw new NotSupportedException(array.Data.DataType.Name),
    };

    /// <summary>Checks that the round-tripped columns hold the original numbers and (trimmed) texts.</summary>
    internal static void AssertTable(Dictionary<string, List<string?>> columns, string numberColumn = "score", string textColumn = "name")
    {
        var byName = new Dictionary<string, List<string?>>(columns, StringComparer.OrdinalIgnoreCase);
        Assert.Equal(Numbers.Select(n => n.ToString(System.Globalization.CultureInfo.InvariantCulture)), byName[numberColumn]);
        Assert.Equal(Texts, byName[textColumn].Select(t => t?.TrimEnd()));
    }
}
