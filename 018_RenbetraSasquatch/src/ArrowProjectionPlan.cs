/*
 * Turns a table description and read options into an ordered list of selected source columns plus
 * a matching Arrow schema. Both public Create overloads replace null options with defaults and
 * pass into one private Create. That method checks the batch size and picks columns either by
 * name, through ResolveColumns, or by source index. It then emits one field per selected column,
 * optionally followed by a string companion field. Companion names are reserved against every
 * source column name, case-insensitively, so no companion collides with a real column or with
 * another companion.
 */
using System.Globalization;

using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch;

/// <summary>
/// Plans selected and optional-missing projections as a first-class pipeline stage.
/// </summary>
internal sealed class ArrowProjectionPlan
{
    /// <summary>
    /// Private so that instances come only from Create, where columns and schema are built together
    /// and stay in step.
    /// </summary>
    private ArrowProjectionPlan(ProjectedColumnPlan[] columns, Schema schema)
    {
        Columns = columns;
        Schema = schema;
    }

    /// <summary>
    /// Gets the projected columns in requested orientation.
    /// </summary>
    public ProjectedColumnPlan[] Columns { get; }

    /// <summary>
    /// Gets the immutable projected schema consumed by backend columnar materializers.
    /// </summary>
    public Schema Schema { get; }

    /// <summary>
    /// Resolves a named or indexed SAS7BDAT projection and builds its schema once.
    /// </summary>
    public static ArrowProjectionPlan Create(
        DataFrameDescription description,
        Sas7bdatReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(description);
        // A null options object falls back to defaults, but a null Selection on a supplied object
        // is rejected on the next line.
        options ??= new();
        ArgumentNullException.ThrowIfNull(options.Selection);
        return Create(
            description,
            options.Selection.Names,
            options.IncludeMissingCompanions,
            options.BatchSize,
            nameof(options),
            requestedIndices: options.Selection.Indices);
    }

    /// <summary>
    /// Resolves a named or indexed SAS XPORT projection and builds its schema once.
    /// </summary>
    public static ArrowProjectionPlan Create(
        DataFrameDescription description,
        SasXportReadOptions options)
    {
        ArgumentNullException.ThrowIfNull(description);
        options ??= new();
        ArgumentNullException.ThrowIfNull(options.Selection);
        return Create(
            description,
            options.Selection.Names,
            options.IncludeMissingCompanions,
            options.BatchSize,
            nameof(options),
            requestedIndices: options.Selection.Indices);
    }

    /// <summary>
    /// When both requestedColumns and requestedIndices are null, every source column is selected in
    /// source order.
    /// </summary>
    private static ArrowProjectionPlan Create(
        DataFrameDescription description,
        IReadOnlyList<string>? requestedColumns,
        bool includeMissingValueFlags,
        int batchSize,
        string optionsParameterName,
        IReadOnlyList<int>? requestedIndices = null)
    {
        // batchSize is only validated here, so a zero or negative value fails before any column
        // work is done.
        if (batchSize <= 0)
        {
            throw new ArgumentOutOfRangeException(
                optionsParameterName,
                batchSize,
                "BatchSize must be greater than zero.");
        }

        DataFrameColumnDescription[] selected;
        if (requestedIndices is null)
        {
            selected = ResolveColumns(description.Columns, requestedColumns);
        }
        else
        {
            // Names and indexes are mutually exclusive, and indexes win the check only when names
            // are absent.
            if (requestedColumns is not null)
            {
                throw new ArgumentException(
                    "Specify column names or source indexes, not both.",
                    optionsParameterName);
            }

            selected = new DataFrameColumnDescription[requestedIndices.Count];
            HashSet<int> selectedIndices = new(requestedIndices.Count);
            for (int outputIndex = 0; outputIndex < selected.Length; outputIndex++)
            {
                int sourceIndex = requestedIndices[outputIndex];
                // The unsigned cast folds two checks into one: -1 becomes 4294967295 and fails the
                // range test like any too-large index. Add returning false catches a repeated
                // index.
                if ((uint)sourceIndex >= (uint)description.Columns.Count ||
                    !selectedIndices.Add(sourceIndex))
                {
                    throw new ArgumentException(
                        "Projected source indexes must be in range and unique.",
                        optionsParameterName);
                }

                selected[outputIndex] = description.Columns[sourceIndex];
            }
        }

        // Seeded with all source names, not only the selected ones, so a companion cannot take the
        // name of an unselected column. The checked sum throws OverflowException instead of
        // wrapping.
        HashSet<string> reservedNames = new(
            checked(description.Columns.Count + selected.Length),
            StringComparer.OrdinalIgnoreCase);
        foreach (DataFrameColumnDescription column in description.Columns)
        {
            reservedNames.Add(column.Name);
        }

        ProjectedColumnPlan[] planned = new ProjectedColumnPlan[selected.Length];
        // Capacity is doubled when companions are on, because each column then contributes two
        // fields.
        List<Field> fields = new(includeMissingValueFlags ? checked(selected.Length * 2) : selected.Length);

        for (int outputIndex = 0; outputIndex < selected.Length; outputIndex++)
        {
            DataFrameColumnDescription source = selected[outputIndex];

            string? missingName = null;
            // Each source field is followed immediately by its companion, giving a schema such as
            // [A, A__missing, B, B__missing].
            fields.Add(CreateSourceField(source));

            if (includeMissingValueFlags)
            {
                missingName = ReserveMissingFieldName(source.Name, reservedNames);
                fields.Add(CreateMissingField(source, missingName));
            }

            // MissingFieldName stays null when companions are off, which is how consumers tell
            // that no sidecar exists.
            planned[outputIndex] = new ProjectedColumnPlan(source, missingName);
        }

        return new ArrowProjectionPlan(planned, new Schema(fields, null));
    }

    /// <summary>
    /// Selects native descriptions after validating public projection names.
    /// </summary>
    internal static DataFrameColumnDescription[] ResolveColumns(
        IReadOnlyList<DataFrameColumnDescription> sourceColumns,
        IReadOnlyList<string>? requestedNames)
    {
        // A null name list selects every column, copied into a new array in source order.
        if (requestedNames is null)
        {
            DataFrameColumnDescription[] allColumns = new DataFrameColumnDescription[sourceColumns.Count];
            for (int index = 0; index < allColumns.Length; index++)
            {
                allColumns[index] = sourceColumns[index];
            }

            return allColumns;
        }

        Dictionary<string, DataFrameColumnDescription> columnsByName = new(
            sourceColumns.Count,
            StringComparer.OrdinalIgnoreCase);
        HashSet<string> ambiguousNames = new(sourceColumns.Count, StringComparer.OrdinalIgnoreCase);
        foreach (DataFrameColumnDescription column in sourceColumns)
        {
            // On a case-insensitive duplicate the first column stays in the dictionary, but the
            // name is marked ambiguous, so requesting it fails later instead of silently picking
            // one.
            if (!columnsByName.TryAdd(column.Name, column))
            {
                ambiguousNames.Add(column.Name);
            }
        }

        DataFrameColumnDescription[] selected = new DataFrameColumnDescription[requestedNames.Count];
        HashSet<int> selectedIndices = new(requestedNames.Count);
        for (int index = 0; index < requestedNames.Count; index++)
        {
            string requestedName = requestedNames[index]
                ?? throw new ArgumentException("A projected column name cannot be null.", nameof(requestedNames));
            if (requestedName.Length == 0)
            {
                throw new ArgumentException("A projected column name cannot be empty.", nameof(requestedNames));
            }

            // Checked before the lookup, because the lookup alone would succeed with the first
            // duplicate.
            if (ambiguousNames.Contains(requestedName))
            {
                throw new ArgumentException(
                    "The projected column name '" + requestedName + "' is ambiguous.",
                    nameof(requestedNames));
            }

            if (!columnsByName.TryGetValue(requestedName, out DataFrameColumnDescription? column))
            {
                throw new ArgumentException(
                    "The projected column '" + requestedName + "' does not exist.",
                    nameof(requestedNames));
            }

            // Spellings that differ only in case, such as "age" and "AGE", resolve to the same
            // column. Duplicates are therefore detected by SourceIndex rather than by the
            // requested string.
            if (!selectedIndices.Add(column.SourceIndex))
            {
                throw new ArgumentException(
                    "The projected column '" + requestedName + "' was selected more than once.",
                    nameof(requestedNames));
            }

            selected[index] = column;
        }

        return selected;
    }

    /// <summary>
    /// Source index is always recorded, while width, offset and format are added only when present.
    /// Numbers use the invariant culture so the metadata reads the same under any locale.
    /// </summary>
    private static Field CreateSourceField(DataFrameColumnDescription column)
    {
        Dictionary<string, string?> metadata = new(4, StringComparer.Ordinal)
        {
            ["sas.source_index"] = column.SourceIndex.ToString(CultureInfo.InvariantCulture),
        };

        if (column.StorageLength is { } storageLength)
        {
            metadata["sas.storage_width"] = storageLength.ToString(CultureInfo.InvariantCulture);
        }

        if (column.SourceOffset is { } storageOffset)
        {
            metadata["sas.storage_offset"] = storageOffset.ToString(CultureInfo.InvariantCulture);
        }

        if (!string.IsNullOrEmpty(column.Format))
        {
            metadata["sas.format"] = column.Format;
        }

        // Every source field is declared nullable, regardless of the column description.
        return new(column.Name, column.ArrowType, nullable: true, metadata);
    }

    private static Field CreateMissingField(
        DataFrameColumnDescription sourceColumn,
        string missingFieldName)
    {
        Dictionary<string, string?> metadata = new(2, StringComparer.Ordinal)
        {
            ["sas.missing_flag_for"] = sourceColumn.Name,
            ["sas.source_index"] = sourceColumn.SourceIndex.ToString(CultureInfo.InvariantCulture),
        };

        // Companion fields are strings and carry the source name and index so that they can be
        // linked back to their column.
        return new(missingFieldName, StringType.Default, nullable: true, metadata);
    }

    /// <summary>
    /// Tries "Name__missing" first, then appends _2, _3 and so on until Add succeeds. For example,
    /// if the source already has "Age__missing", the companion for Age becomes "Age__missing_2".
    /// The chosen name is added to reservedNames, so later calls avoid it.
    /// </summary>
    internal static string ReserveMissingFieldName(
        string sourceName,
        HashSet<string> reservedNames)
    {
        string candidate = sourceName + "__missing";
        if (reservedNames.Add(candidate))
        {
            return candidate;
        }

        for (int suffix = 2; ; suffix++)
        {
            string suffixedCandidate = candidate + "_" + suffix.ToString(CultureInfo.InvariantCulture);
            if (reservedNames.Add(suffixedCandidate))
            {
                return suffixedCandidate;
            }
        }
    }
}

/// <summary>
/// Represents one selected source column with the optional sidecar requested for it.
/// </summary>
internal readonly record struct ProjectedColumnPlan(
    DataFrameColumnDescription Source,
    string? MissingFieldName);
