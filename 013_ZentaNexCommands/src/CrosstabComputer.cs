/*
 * Runs a grouped aggregate query over a Parquet file on an in-memory DuckDB connection and returns
 * one cell per group. Dimension columns become the grouping keys; each measure is counted when it
 * has value labels and averaged otherwise. Result columns are read back by position: the first
 * dimensions.Count columns map to dimensions and are typed by their declared data type, and the
 * rest map to measures and are read as double. Column names and the file path are quoted through
 * StatisticsComputer's identifier and literal helpers.
 */
using System.Data;
using Renbetra.Data.CommandContracts.Statistics;
using Renbetra.Data.Metadata.Model;
using DuckDB.NET.Data;

namespace ZentaNex.Commands;

public class CrosstabComputer
{
    public static async Task<List<CrosstabCell>?> ComputeAsync(string parquetFileName, List<Renbetra.Data.Metadata.Model.DataColumn> dimensions, List<Renbetra.Data.Metadata.Model.DataColumn> measures)
    {
        // Returns null rather than an empty list when either list is empty, so no query without
        // keys or without aggregates is ever built.
        if (!dimensions.Any() || !measures.Any())
        {
            return null;
        }

        // The database lives only in memory for this call; the connection, command and reader are
        // disposed when the method returns.
        await using var connection = new DuckDBConnection("Data Source=:memory:");
        await connection.OpenAsync();

        var sql = "SELECT ";
        // Example: dimensions A, B and measures X (labelled) and Y give SELECT A, B, count(X),
        // mean(Y) FROM read_parquet(path) GROUP BY ALL, with each name quoted by SqlIdentifier.
        sql += string.Join(", ", dimensions.Select(x => StatisticsComputer.SqlIdentifier(x.Name)));
        sql += ", ";
        foreach (var measure in measures)
        {
            // Measures with value labels are treated as categories, so their non-null values are
            // counted; the others are averaged.
            var aggregate = measure.ValueLabelsIdentifier.HasValue ? "count" : "mean";
            sql += $"{aggregate}({StatisticsComputer.SqlIdentifier(measure.Name)}), ";
        }
        // Removes the trailing ", " that the loop leaves after the last aggregate.
        sql = sql.TrimEnd(' ', ',');
        // GROUP BY ALL groups on every non-aggregated column in the select list, which here is
        // exactly the dimension list.
        sql += $" FROM read_parquet({StatisticsComputer.SqlStringLiteral(parquetFileName)}) GROUP BY ALL";

        await using var command = connection.CreateCommand();
        command.CommandText = sql;

        Serilog.Log.Verbose("Executing SQL for crosstab. {sql}", sql);
        await using var reader = await command.ExecuteReaderAsync();

        var results = new List<CrosstabCell>();
        while (await reader.ReadAsync())
        {
            var dimensionValues = new List<object?>();
            var measureValues = new List<object?>();
            // Field order follows the select list, so the index alone tells a dimension column
            // from a measure column.
            for (int i = 0; i < reader.FieldCount; i++)
            {
                object? value = null;
                if (i < dimensions.Count)
                {
                    if (!await reader.IsDBNullAsync(i))
                    {
                        value = await GetValueForFieldAsync(reader, dimensions[i], i);
                    }
                    dimensionValues.Add(value);
                }
                else
                {
                    // Shifts the index past the dimensions; with 2 dimensions, field 3 maps to
                    // measures[1].
                    value = await GetValueForFieldAsync(reader, measures[i - dimensions.Count], i, isMeasure: true);
                    measureValues.Add(value);
                }
            }

            results.Add(new CrosstabCell(dimensionValues, measureValues));
        }

        return results;
    }

    /// <summary>
    /// Returns null for a database null, a double for any measure, and for dimensions a value typed
    /// by the column's DataType, falling back to object for unmatched types.
    /// </summary>
    private static async Task<object> GetValueForFieldAsync(System.Data.Common.DbDataReader reader, Renbetra.Data.Metadata.Model.DataColumn variable, int index, bool isMeasure = false)
    {
        if (await reader.IsDBNullAsync(index))
        {
            return null;
        }

        if (isMeasure)
        {
            return await reader.GetFieldValueAsync<double>(index);
        }

        // All three DateTime variants read as DateTime and both TimeSpan variants as TimeSpan.
        return (variable.DataType switch
        {
            Renbetra.Catalog.Domain.DataType.Int8 => await reader.GetFieldValueAsync<sbyte>(index),
            Renbetra.Catalog.Domain.DataType.Int16 => await reader.GetFieldValueAsync<short>(index),
            Renbetra.Catalog.Domain.DataType.Int32 => await reader.GetFieldValueAsync<int>(index),
            Renbetra.Catalog.Domain.DataType.Int64 => await reader.GetFieldValueAsync<long>(index),
            Renbetra.Catalog.Domain.DataType.UInt8 => await reader.GetFieldValueAsync<byte>(index),
            Renbetra.Catalog.Domain.DataType.UInt16 => await reader.GetFieldValueAsync<ushort>(index),
            Renbetra.Catalog.Domain.DataType.UInt32 => await reader.GetFieldValueAsync<uint>(index),
            Renbetra.Catalog.Domain.DataType.UInt64 => await reader.GetFieldValueAsync<ulong>(index),
            Renbetra.Catalog.Domain.DataType.Decimal => await reader.GetFieldValueAsync<decimal>(index),
            Renbetra.Catalog.Domain.DataType.Half => await reader.GetFieldValueAsync<Half>(index),
            Renbetra.Catalog.Domain.DataType.Float => await reader.GetFieldValueAsync<float>(index),
            Renbetra.Catalog.Domain.DataType.Double => await reader.GetFieldValueAsync<double>(index),
            Renbetra.Catalog.Domain.DataType.String => await reader.GetFieldValueAsync<string>(index),
            Renbetra.Catalog.Domain.DataType.Uuid => await reader.GetFieldValueAsync<Guid>(index),
            Renbetra.Catalog.Domain.DataType.DateTime => await reader.GetFieldValueAsync<DateTime>(index),
            Renbetra.Catalog.Domain.DataType.DateTime64 => await reader.GetFieldValueAsync<DateTime>(index),
            Renbetra.Catalog.Domain.DataType.DateTime96 => await reader.GetFieldValueAsync<DateTime>(index),
            Renbetra.Catalog.Domain.DataType.TimeSpan => await reader.GetFieldValueAsync<TimeSpan>(index),
            Renbetra.Catalog.Domain.DataType.TimeSpan64 => await reader.GetFieldValueAsync<TimeSpan>(index),
            Renbetra.Catalog.Domain.DataType.DateOnly => await reader.GetFieldValueAsync<DateOnly>(index),
            Renbetra.Catalog.Domain.DataType.Boolean => await reader.GetFieldValueAsync<bool>(index),
            Renbetra.Catalog.Domain.DataType.ByteArray => await reader.GetFieldValueAsync<byte[]>(index),
            _ => await reader.GetFieldValueAsync<object>(index)
        });
    }
}
