/*
 * Writes several CSV tables next to a base file, one file per name registered with AddTable.
 * Fields and record ends are routed to a table by its name, so AddTable must be called before
 * writing to that table. FinishAsync flushes every writer, and Dispose closes them.
 */
using System.Globalization;
using System.Text;
using CsvHelper;
using CsvHelper.Configuration;
using Serilog;

namespace ZentaNex.Commands.Utility;

public class CsvTabularWriter(string baseFileName) : ITabularWriter, IDisposable
{
    private readonly string baseFileName = baseFileName;
    private readonly Dictionary<string, CsvWriter> tableWriters = [];

    public void AddTable(string name)
    {
        var path = Path.GetDirectoryName(baseFileName);

        // A bare file name such as "report.csv" has no directory part and is rejected here.
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new InvalidOperationException("The base file name must include a path.");
        }

        var baseOnlyName = Path.GetFileNameWithoutExtension(baseFileName);
        // Example: base "/data/report.csv" and table "Age Group" give "/data/report_agegroup.csv";
        // names that differ only in case or spaces map to the same file.
        var dimensionName = name.ToLower().Replace(" ", "");

        var finalName = Path.Combine(path, $"{baseOnlyName}_{dimensionName}.csv");

        // FileMode.Create overwrites any existing file with the same name.
        var writerOptions = new FileStreamOptions
        {
            Mode = FileMode.Create,
            Access = FileAccess.Write
        };
        // Invariant culture keeps the delimiter and number formatting independent of machine
        // settings.
        var csvOptions = new CsvConfiguration(CultureInfo.InvariantCulture);

        var csv = new CsvWriter(new StreamWriter(finalName, Encoding.UTF8, writerOptions), csvOptions);

        // Dictionary.Add throws if the same table name is registered twice.
        tableWriters.Add(name, csv);
    }

    public void WriteField(string tableName, string value)
    {
        if(!tableWriters.TryGetValue(tableName, out var writer))
        {
            throw new Exception($"Table {tableName} not found.");
        }

        writer.WriteField(value);
    }

    public async Task NextRecordAsync(string tableName)
    {
        if (!tableWriters.TryGetValue(tableName, out var writer))
        {
            throw new Exception($"Table {tableName} not found.");
        }

        await writer.NextRecordAsync();
    }

    /// <summary>
    /// Only flushes; the writers stay open until Dispose.
    /// </summary>
    public async Task FinishAsync()
    {
        foreach (var tableWriter in tableWriters.Values)
        {
            await tableWriter.FlushAsync();
        }
    }

    public void Dispose()
    {
        foreach (var tableWriter in tableWriters.Values)
        {
            tableWriter.Dispose();
        }
    }
}
