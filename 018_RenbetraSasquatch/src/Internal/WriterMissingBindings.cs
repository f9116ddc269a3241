/*
 * Decides which schema fields are primary data columns and which are companion columns holding
 * their missing-value reasons, then binds each primary to a source index, a column description and
 * a source format. Pairs come from explicit index maps and from field metadata under the sas, spss
 * and stata prefixes, where a companion repeats its primary's source index and names it in a
 * marker key. Resolve merges both sources and rejects any conflict. It then matches each primary
 * to the data-frame description by source index or by name. HasRelationships tells callers whether
 * any of this is needed.
 */
using System.Globalization;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// One resolved primary field; CompanionIndex is -1 when it has no companion.
/// </summary>
internal sealed class WriterMissingBinding
{
    internal required int PrimaryIndex { get; init; }
    internal required int CompanionIndex { get; init; }
    internal required int SourceIndex { get; init; }
    internal required Field Field { get; init; }
    internal required DataFrameColumnDescription Metadata { get; init; }
    internal required DataFrameSourceFormat SourceFormat { get; init; }
    internal bool IsCharacter =>
        Field.DataType.TypeId is ArrowTypeId.String or ArrowTypeId.Binary;
}

internal static class WriterMissingBindings
{
    private static readonly string[] Prefixes = ["sas", "spss", "stata"];

    internal static bool HasRelationships(
        Schema schema,
        MissingValueConversionOptions options,
        IReadOnlyDictionary<int, int>? explicitMappings = null) =>
        options.MissingColumns?.Count > 0 || explicitMappings?.Count > 0
        || schema.FieldsList.Any(static field => IsCompanion(field));

    internal static WriterMissingBinding[] Resolve(
        DataFrameDescription metadata,
        Schema schema,
        MissingValueConversionOptions options,
        IReadOnlyDictionary<int, int>? explicitMappings = null)
    {
        var companions = new Dictionary<int, int>();
        // Explicit pairs map primary index to companion index, and explicitMappings must agree
        // with options.MissingColumns.
        AddExplicit(companions, options.MissingColumns, schema.FieldsList.Count);
        AddExplicit(companions, explicitMappings, schema.FieldsList.Count);
        // Fields already named as explicit companions are kept out of the primary lookup below.
        var roles = new HashSet<int>(companions.Values);

        var matches = new Dictionary<(string Prefix, int Index), int>();
        for (int fieldIndex = 0; fieldIndex < schema.FieldsList.Count; fieldIndex++)
        {
            Field field = schema.GetFieldByIndex(fieldIndex);
            // Each candidate primary is recorded under every prefix where it has a source index;
            // two primaries sharing a prefix and index throw because a companion could not tell
            // them apart.
            if (IsCompanion(field) || roles.Contains(fieldIndex)) continue;
            foreach (string prefix in Prefixes)
            {
                if (TrySourceIndex(field, prefix, out int sourceIndex)
                    && !matches.TryAdd((prefix, sourceIndex), fieldIndex))
                {
                    throw new ArgumentException("Duplicate source indexes make missing-column relationships ambiguous.");
                }
            }
        }

        for (int fieldIndex = 0; fieldIndex < schema.FieldsList.Count; fieldIndex++)
        {
            Field field = schema.GetFieldByIndex(fieldIndex);
            foreach (string prefix in Prefixes)
            {
                string metadataKey = prefix == "sas"
                    ? "sas.missing_flag_for"
                    : $"{prefix}.missing_value_for";
                // A companion must carry a source index for the same prefix that matches a
                // primary. For stata, the key's value is that index as text; for sas and spss, it
                // is the primary's name. For example, spss.source_index 3 with
                // spss.missing_value_for "age" pairs with the primary "age" at index 3.
                if (field.Metadata?.TryGetValue(metadataKey, out string? value) != true) continue;
                if (!TrySourceIndex(field, prefix, out int sourceIndex)
                    || !matches.TryGetValue((prefix, sourceIndex), out int companionIndex)
                    || (prefix == "stata"
                        ? value != sourceIndex.ToString(CultureInfo.InvariantCulture)
                        : value != schema.GetFieldByIndex(companionIndex).Name))
                {
                    throw new ArgumentException($"Invalid {prefix} missing relationship on '{field.Name}'.");
                }

                if (companions.TryGetValue(companionIndex, out int existing)
                    && existing != fieldIndex)
                {
                    throw new ArgumentException("Schema and explicit missing-column relationships disagree.");
                }
                // companionIndex is the matched primary's index and becomes the key, with this
                // field as its companion, the same direction as the explicit pairs.
                companions[companionIndex] = fieldIndex;
            }
        }

        var companionSet = new HashSet<int>(companions.Values);
        // Rejects one companion serving two primaries, and a primary that is also another
        // primary's companion.
        if (companionSet.Count != companions.Count
            || companions.Keys.Any(companionSet.Contains))
        {
            throw new ArgumentException("Missing companions must be unique and cannot themselves have a companion.");
        }

        var bindings = new List<WriterMissingBinding>(
            schema.FieldsList.Count - companions.Count);
        var metadataBySource = new Dictionary<int, DataFrameColumnDescription>(
            metadata.Columns.Count);
        var metadataByName = new Dictionary<string, DataFrameColumnDescription?>(
            StringComparer.Ordinal);
        foreach (DataFrameColumnDescription column in metadata.Columns)
        {
            if (!metadataBySource.TryAdd(column.SourceIndex, column))
            {
                throw new ArgumentException("Duplicate metadata source indexes are ambiguous.");
            }
            // A name seen twice is stored as null to mark it ambiguous for the name lookup below.
            if (!metadataByName.TryAdd(column.Name, column))
                metadataByName[column.Name] = null;
        }

        int ordinal = 0;
        for (int fieldIndex = 0; fieldIndex < schema.FieldsList.Count; fieldIndex++)
        {
            if (companionSet.Contains(fieldIndex)) continue;
            Field field = schema.GetFieldByIndex(fieldIndex);
            int selectedSource = -1;
            int candidates = 0;
            // An explicit SourceFormat wins. Otherwise the marker prefix decides, and with no
            // markers the description's format is used.
            DataFrameSourceFormat sourceFormat = options.SourceFormat ?? metadata.SourceFormat;
            foreach (string prefix in Prefixes)
            {
                if (!TrySourceIndex(field, prefix, out int candidate))
                    continue;
                candidates++;
                if (selectedSource >= 0 && selectedSource != candidate)
                    throw new ArgumentException("Source index metadata disagree on a primary field.");
                selectedSource = candidate;
                if (options.SourceFormat is null)
                {
                    DataFrameSourceFormat inferred = prefix switch
                    {
                        "sas" => DataFrameSourceFormat.Sas7bdat,
                        "stata" => DataFrameSourceFormat.StataDta,
                        _ => DataFrameSourceFormat.SpssSav,
                    };
                    sourceFormat = inferred;
                }
            }
            // More than one marker family needs an explicit format even when they agree on the
            // index.
            if (candidates > 1 && options.SourceFormat is null)
            {
                throw new ArgumentException(
                    "Multiple native source marker families require an explicit source-format interpretation.");
            }
            DataFrameColumnDescription? column = null;
            if (selectedSource >= 0)
            {
                // An index with no matching description leaves column null; a found description
                // must have the same name.
                metadataBySource.TryGetValue(selectedSource, out column);
                if (column is not null && column.Name != field.Name)
                    throw new ArgumentException("Arrow source metadata disagrees with the data-frame column name.");
            }
            else
            {
                if (metadataByName.TryGetValue(field.Name, out column) && column is null)
                    throw new ArgumentException("Ambiguous metadata names require explicit source-index field metadata.");
                // Without markers, the description found by name supplies the index; with no
                // match, the position among primaries is used, so fields a, a's companion and b
                // give b the index 1.
                selectedSource = column?.SourceIndex ?? ordinal;
            }
            bindings.Add(new WriterMissingBinding
            {
                PrimaryIndex = fieldIndex,
                CompanionIndex = companions.GetValueOrDefault(fieldIndex, -1),
                SourceIndex = selectedSource,
                Field = field,
                Metadata = column!,
                SourceFormat = sourceFormat,
            });
            ordinal++;
        }

        return bindings.ToArray();
    }

    internal static bool IsCompanion(Field field) =>
        field.Metadata?.ContainsKey("sas.missing_flag_for") == true
        || field.Metadata?.ContainsKey("spss.missing_value_for") == true
        || field.Metadata?.ContainsKey("stata.missing_value_for") == true;

    private static bool TrySourceIndex(Field field, string prefix, out int index)
    {
        index = -1;
        if (field.Metadata?.TryGetValue($"{prefix}.source_index", out string? value) != true)
            return false;
        // NumberStyles.None rejects signs and whitespace, so a present but unparseable or
        // overflowing value throws instead of returning false.
        if (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out index))
            throw new ArgumentException("Arrow source indexes must be nonnegative integers.");
        return true;
    }

    private static void AddExplicit(
        Dictionary<int, int> pairs,
        IReadOnlyDictionary<int, int>? supplied,
        int fieldCount)
    {
        if (supplied is null) return;
        foreach ((int primary, int companion) in supplied)
        {
            // The uint casts reject negative and too-large indexes in one comparison; repeating a
            // pair is allowed, but giving a primary two different companions throws.
            if ((uint)primary >= fieldCount || (uint)companion >= fieldCount
                || primary == companion
                || pairs.TryGetValue(primary, out int existing) && existing != companion)
            {
                throw new ArgumentException("Invalid or conflicting explicit missing-column indexes.");
            }
            pairs[primary] = companion;
        }
    }
}
