/*
 * Builds the Arrow schema and batch sizing for reading Lotus worksheet data, either as a fixed
 * one-row-per-cell layout or as a table projection of chosen worksheet columns. Table resolves the
 * caller's selection against the sheet metadata and gives each column that has a status its own
 * string field right after its value field. It records where each field landed in a
 * LotusProjectedColumn, so readers can fill batches by position. Both factories size batches
 * through CapacityFor.
 */
using System.Globalization;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// Maps one selected source column to its output schema positions: Primary is the value field's
/// index, and Status is the paired status field's index, or -1 when the column has none.
/// </summary>
internal readonly record struct LotusProjectedColumn(
    int SourceColumn, int Primary, int Status, Apache.Arrow.Types.IArrowType Type);

internal sealed class LotusProjection
{
    internal required Schema Schema { get; init; }
    internal required LotusReadOptions Options { get; init; }
    internal bool IsSparse { get; init; }
    /// <summary>
    /// Rows per record batch, set by both factories from CapacityFor.
    /// </summary>
    internal int Capacity { get; init; }
    /// <summary>
    /// Divides the byte target by an estimate of 24 bytes per field per row, keeps at least one
    /// row, then caps the result at BatchSize. With 15 fields and a TargetBatchBytes of 36,000 this
    /// gives 36,000 / 360 = 100 rows, unless BatchSize is smaller. Zero or negative options throw.
    /// </summary>
    private static int CapacityFor(LotusReadOptions options, int fields)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.BatchSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.TargetBatchBytes);
        return (int)Math.Min(options.BatchSize, Math.Max(1L, options.TargetBatchBytes / Math.Max(1L, fields * 24L)));
    }
    /// <summary>
    /// Cell-per-row layout: uses the fixed CellSchema and leaves Columns empty.
    /// </summary>
    internal static LotusProjection Sparse(LotusReadOptions options) => new()
    {
        Schema = CellSchema,
        Options = options,
        IsSparse = true,
        Capacity = CapacityFor(options, CellSchema.FieldsList.Count)
    };

    internal static LotusProjection Table(LotusSheet sheet, LotusReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(options.Selection);
        var all = sheet.Metadata.Columns;
        // Rejects a selection longer than the sheet before resolving any entry.
        if (options.Selection.Indices?.Count > all.Count || options.Selection.Names?.Count > all.Count)
            throw new ArgumentException("A Lotus projection cannot select more columns than its worksheet table.");
        List<DataFrameColumnDescription> selectedDescriptions;
        // Indices take precedence over Names when both are set. Each index must match a
        // SourceIndex, and SingleOrDefault also throws if more than one column does.
        if (options.Selection.Indices is not null)
        {
            selectedDescriptions = new List<DataFrameColumnDescription>(options.Selection.Indices.Count);
            foreach (var index in options.Selection.Indices)
                selectedDescriptions.Add(all.SingleOrDefault(column => column.SourceIndex == index)
                    ?? throw new ArgumentException($"Unknown Lotus source column index {index}."));
        }
        else if (options.Selection.Names is not null)
        {
            selectedDescriptions = new List<DataFrameColumnDescription>(options.Selection.Names.Count);
            foreach (var name in options.Selection.Names)
            {
                // Names match case-insensitively and must hit exactly one column, so a name shared
                // by two columns that differ only in case is refused.
                var matches = all.Where(column => string.Equals(column.Name, name, StringComparison.OrdinalIgnoreCase)).ToArray();
                if (matches.Length != 1) throw new ArgumentException($"Unknown or ambiguous Lotus column name '{name}'; use source indexes.");
                selectedDescriptions.Add(matches[0]);
            }
        }
        else
        {
            selectedDescriptions = all.ToList();
        }
        // Rejects a column chosen twice, such as the same index listed twice or a name repeated.
        if (selectedDescriptions.Select(column => column.SourceIndex).Distinct().Count() != selectedDescriptions.Count)
            throw new ArgumentException("Duplicate Lotus projection indexes.");
        // Status names are derived from every column, not just the selected ones, and are reserved
        // against all column names case-insensitively. A status field therefore keeps the same
        // name whatever the selection. If column A's candidate A__status is taken, A__status_2 and
        // then A__status_3 are tried.
        var reserved = new HashSet<string>(all.Select(column => column.Name), StringComparer.OrdinalIgnoreCase);
        var statusNames = new Dictionary<int, string>();
        foreach (var column in all)
            if (column.Lotus.HasStatus)
            {
                var candidate = column.Name + "__status"; var suffix = 2;
                while (!reserved.Add(candidate)) candidate = column.Name + "__status_" + suffix++.ToString(CultureInfo.InvariantCulture);
                statusNames.Add(column.SourceIndex, candidate);
            }
        var fields = new List<Field>(selectedDescriptions.Count * 2);
        var columns = new LotusProjectedColumn[selectedDescriptions.Count];
        for (var output = 0; output < selectedDescriptions.Count; output++)
        {
            var column = selectedDescriptions[output];
            var issue = column.Lotus.TableReadIssue;
            // A column whose metadata reports a table read issue stops the whole projection.
            if (issue is not null) throw new NotSupportedException($"Lotus column {column.Name}: {issue}");
            var sourceIndex = column.SourceIndex.ToString(CultureInfo.InvariantCulture);
            // Primary and Status store positions in fields, which readers use to address the
            // output arrays.
            var primary = fields.Count;
            fields.Add(new Field(column.Name, column.ArrowType, true, new Dictionary<string, string>
            {
                ["lotus.source_index"] = sourceIndex
            }));
            var status = -1;
            if (statusNames.TryGetValue(column.SourceIndex, out var statusName))
            {
                status = fields.Count;
                // The status field directly follows its value field, and lotus.status_for points
                // it back to the source index.
                fields.Add(new Field(statusName, Apache.Arrow.Types.StringType.Default, true,
                    new Dictionary<string, string>
                    {
                        ["lotus.status_for"] = sourceIndex,
                        ["lotus.source_index"] = sourceIndex
                    }));
            }
            columns[output] = new LotusProjectedColumn(column.SourceIndex, primary, status, column.ArrowType);
        }
        return new LotusProjection
        {
            Schema = new Schema(fields, null),
            Options = options,
            Columns = columns,
            Capacity = CapacityFor(options, fields.Count)
        };
    }
    /// <summary>
    /// Stays empty for sparse projections.
    /// </summary>
    internal LotusProjectedColumn[] Columns { get; init; } = [];
    /// <summary>
    /// Fixed 15-field layout of a sparse read. The fields number, text, raw_text and formula are
    /// nullable, and every other field is declared non-nullable.
    /// </summary>
    internal static readonly Schema CellSchema = new Schema.Builder()
        .Field(new Field("worksheet_index", Apache.Arrow.Types.Int32Type.Default, false))
        .Field(new Field("source_sheet", Apache.Arrow.Types.Int32Type.Default, false))
        .Field(new Field("row", Apache.Arrow.Types.Int32Type.Default, false))
        .Field(new Field("column", Apache.Arrow.Types.Int32Type.Default, false))
        .Field(new Field("stream_index", Apache.Arrow.Types.Int32Type.Default, false))
        .Field(new Field("record_offset", Apache.Arrow.Types.Int64Type.Default, false))
        .Field(new Field("record_id", Apache.Arrow.Types.Int32Type.Default, false))
        .Field(new Field("value_kind", Apache.Arrow.Types.StringType.Default, false))
        .Field(new Field("number", Apache.Arrow.Types.DoubleType.Default, true))
        .Field(new Field("text", Apache.Arrow.Types.StringType.Default, true))
        .Field(new Field("raw_record", Apache.Arrow.Types.BinaryType.Default, false))
        .Field(new Field("raw_text", Apache.Arrow.Types.BinaryType.Default, true))
        .Field(new Field("formula", Apache.Arrow.Types.BinaryType.Default, true))
        .Field(new Field("parsed_formula_bytes", Apache.Arrow.Types.Int32Type.Default, false))
        .Field(new Field("format_byte", Apache.Arrow.Types.Int32Type.Default, false))
        .Build();
}
