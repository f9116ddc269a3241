/*
 * Turns a dataset and read options into the column plan and Arrow schema used for reading batches.
 * The constructor checks the options, then resolves the selection either by index or by name. For
 * each selected column it adds a primary field, and outside Raw mode it adds a companion
 * missing-value field for numeric storage. It records each column's field positions and estimates
 * bytes per row to size batches against a byte budget. When forReading is set, it also rejects
 * aliases without a containing frameset and validates temporal availability.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Apache.Arrow;
using Apache.Arrow.Types;


namespace Renbetra.Sasquatch;

/// <summary>
/// PrimaryIndex and MissingIndex are positions in the schema's field list, and MissingIndex is -1
/// when no missing field was added.
/// </summary>
internal readonly record struct StataProjectedColumn(
    int SourceIndex,
    StataColumnMetadata Column,
    IArrowType Type,
    Internal.StataTemporal Temporal,
    int PrimaryIndex,
    int MissingIndex)
{
    /// <summary>
    /// A resolved alias reads with its target's storage type; otherwise the column's own storage
    /// type is used.
    /// </summary>
    internal StataStorageType EffectiveStorage => Column.ResolvedAlias?.StorageType ?? Column.StorageType;
}

internal sealed class StataProjection
{
    internal StataReadOptions Options { get; }
    internal Schema Schema { get; }
    internal StataProjectedColumn[] Columns { get; }
    internal int Capacity { get; }
    internal long ByteBudget { get; }

    internal StataProjection(Internal.StataDataset data, StataReadOptions options, bool forReading)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.BatchSize);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.TargetBatchBytes);
        if (!Enum.IsDefined(options.Mode)) throw new ArgumentOutOfRangeException(nameof(options));
        ArgumentNullException.ThrowIfNull(options.Selection);
        Options = options;

        // Stata's buffer accepts C int; leave decoding headroom below that.
        var safetyMargin = Math.Min(int.MaxValue - 1L, data.Options.MaximumValueBytes * 3L);
        // The budget is the smaller of the requested bytes and int.MaxValue minus the margin, and
        // never below 1. For example, with MaximumValueBytes of 1,000,000 the margin is 3,000,000,
        // so a 4 GiB target is cut to 2,144,483,647.
        ByteBudget = Math.Min(options.TargetBatchBytes, Math.Max(1L, int.MaxValue - safetyMargin));

        var available = data.Description(options.Mode);
        DataFrameColumnDescription[] selection;
        if (options.Selection.Indices is { } indices)
        {
            selection = new DataFrameColumnDescription[indices.Count];
            var seen = new HashSet<int>();
            for (var i = 0; i < selection.Length; i++)
            {
                var source = indices[i];
                // The uint cast turns a negative index into a huge value, so one comparison checks
                // both ends of the range. A repeated index fails seen.Add.
                if ((uint)source >= (uint)data.Columns.Length || !seen.Add(source))
                    throw new ArgumentException("Projection indexes must be in range and unique.", nameof(options));
                selection[i] = available.Columns[source];
            }
        }
        else
        {
            selection = ArrowProjectionPlan.ResolveColumns(available.Columns, options.Selection.Names);
        }

        // Holds the names of every dataset column, not just the selected ones, compared ignoring
        // case. These are passed to ReserveMissingFieldName.
        var occupied = new HashSet<string>(
            data.Columns.Select(column => column.Name.Value),
            StringComparer.OrdinalIgnoreCase);
        // Raw mode needs one field per column, while the other modes reserve room for one possible
        // missing field each.
        var fields = new List<Field>(checked(selection.Length *
            (options.Mode == StataValueMode.Raw ? 1 : 2)));
        Columns = new StataProjectedColumn[selection.Length];
        long rowBytes = 0;

        for (var p = 0; p < selection.Length; p++)
        {
            var selected = selection[p];
            var source = data.Columns[selected.SourceIndex];
            if (forReading && source.StorageType == StataStorageType.Alias && data.Aliases == null)
                throw new NotSupportedException(
                    $"Alias '{selected.Name}' requires a containing frameset. Project local columns instead.");
            // Temporal information is taken only in SplitMissingTemporal, and the other modes get
            // the default value.
            var temporal = options.Mode == StataValueMode.SplitMissingTemporal ?
                data.Temporals[selected.SourceIndex] : default;
            if (forReading) temporal.ValidateAvailable();
            var primary = fields.Count;
            var sourceIndex = selected.SourceIndex.ToString(CultureInfo.InvariantCulture);
            // The primary field is nullable only outside Raw mode.
            fields.Add(new(selected.Name, selected.ArrowType, options.Mode != StataValueMode.Raw,
                new Dictionary<string, string>
                {
                    ["stata.source_index"] = sourceIndex,
                    ["stata.storage_type"] = source.StorageType.ToString(),
                    ["stata.format"] = source.Format,
                    ["stata.unresolved_alias"] = source.IsUnresolvedAlias.ToString(CultureInfo.InvariantCulture)
                }));
            var missing = -1;
            var storage = source.ResolvedAlias?.StorageType ?? source.StorageType;
            // Only numeric storage, after alias resolution, gets a companion field. That field
            // uses the native storage type and is tagged with the source index it is the missing
            // value for.
            if (options.Mode != StataValueMode.Raw && storage is StataStorageType.Byte or StataStorageType.Int
                or StataStorageType.Long or StataStorageType.Float or StataStorageType.Double)
            {
                missing = fields.Count;
                fields.Add(new(
                    ArrowProjectionPlan.ReserveMissingFieldName(selected.Name, occupied),
                    Internal.StataDataset.NativeType(storage, false), true,
                    new Dictionary<string, string>
                    {
                        ["stata.source_index"] = sourceIndex,
                        ["stata.missing_value_for"] = sourceIndex
                    }));
            }
            Columns[p] = new(selected.SourceIndex, source, selected.ArrowType, temporal,
                primary, missing);
            // Each column is estimated at three bytes per stored byte, plus 9 with a missing field
            // or 1 without, and at least 16. For example, a width-8 double with a missing field
            // costs 33 bytes.
            rowBytes = checked(rowBytes + Math.Max(16L, source.Width * 3L + (missing >= 0 ? 9 : 1)));
        }

        // Rows per batch are BatchSize capped at 1,048,576, then limited to how many estimated
        // rows fit in the budget, and at least 1. For example, with BatchSize 1,000,000, a 64 MiB
        // budget and rowBytes 100, the result is 671,088.
        Capacity = (int)Math.Max(1L, Math.Min((long)Math.Min(options.BatchSize, 1_048_576), ByteBudget / Math.Max(1L, rowBytes)));
        // stata.mode merges both split modes into SplitMissing, and stata.numeric_mode tells them
        // apart.
        Schema = new(fields, new Dictionary<string, string>
        {
            ["stata.mode"] = options.Mode == StataValueMode.Raw ? "Raw" : "SplitMissing",
            ["stata.numeric_mode"] = options.Mode == StataValueMode.SplitMissingTemporal ?
                "Semantic" : "Native",
            ["stata.release"] = data.Release.ToString(CultureInfo.InvariantCulture),
        });
    }
}
