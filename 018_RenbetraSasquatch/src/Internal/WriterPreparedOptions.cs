/*
 * Builds a prepared copy of the caller's SPSS, Stata or SAS writer options for one write, filling
 * in per-column details from the conversion plan and the source data description. Each column in
 * the plan yields a primary output column and, when its missing values are kept separate, a
 * companion indicator column with its own generated value labels. Caller-supplied column settings
 * win; generated labels and computed string widths fill the gaps. Lists and dictionaries taken
 * from the caller are copied into new arrays. Each result carries the shared plan, budget and
 * resources, and SPSS and SAS results also get a strict text encoding.
 */
namespace Renbetra.Sasquatch.Internal;

internal static class WriterPreparedOptions
{
    /// <summary>
    /// Dispatches on the runtime type of the options object; any other type throws
    /// ArgumentException.
    /// </summary>
    internal static object Create(
        DataFrameDescription metadata,
        Apache.Arrow.Schema schema,
        object source,
        WriterMissingPlan mapping,
        int[] widths,
        WriterTemporaryBudget budget) => source switch
    {
        SpssWriterOptions spss => Spss(metadata, schema, spss, mapping, widths, budget),
        StataWriterOptions stata => Stata(metadata, schema, stata, mapping, widths, budget),
        SasWriterOptions sas => Sas(metadata, schema, sas, mapping, widths, budget),
        _ => throw new ArgumentException("Unknown writer options.")
    };

    internal static SpssWriterOptions Spss(
        DataFrameDescription metadata,
        Apache.Arrow.Schema schema,
        SpssWriterOptions source,
        WriterMissingPlan mapping,
        int[] widths,
        WriterTemporaryBudget budget)
    {
        // This encoding is only used to measure byte lengths below. A POR file gets its own
        // encoding built from the unsupported-character setting and the working-byte limit, so
        // widths match what that format will write.
        System.Text.Encoding encoding = source.Format == SpssFileFormat.Por
            ? new SpssPorEncoding(
                source.PorUnsupportedCharacters,
                source.Limits.MaximumWorkingBytes)
            : source.TextEncoding;
        List<(int Index, SpssWriteColumn Column)> columns = new();
        for (int i = 0; i < mapping.Columns.Length; i++)
        {
            var item = mapping.Columns[i];

            // Caller column settings line up with plan columns by position, not by source index.
            var userColumn = source.Definition?.Columns is { } columnsByIndex
                ? columnsByIndex[i]
                : null;

            // Caller value labels replace generated ones entirely. Labels are generated only when
            // the plan can write, and then for the primary column (the false flag, with no
            // companion type).
            IReadOnlyList<SpssValueLabel> labels = userColumn?.ValueLabels ??
                (mapping.CanWrite
                    ? WriterValueLabels.ForSpss(
                        metadata,
                        item,
                        false,
                        null,
                        source.MissingValueConversion.SourceBusinessCalendars,
                        source.MissingValueConversion.SourceLeapSeconds)
                    : null);

            int? width = userColumn?.StringWidth;
            if (item.Binding.IsCharacter && width is null)
            {
                // A character column without a caller width takes the widest of several byte
                // lengths, with a floor of 1. For example, measured width 3, declared storage 8, a
                // missing-code destination of 2 bytes and a label "Unknown  " (7 bytes once
                // trailing spaces are trimmed) gives 8.
                int fieldWidth = Math.Max(1, widths[item.PrimaryIndex]);
                // The declared storage length counts only when the column is not Stata strL and
                // the source encoding matches the target, since byte lengths from another encoding
                // do not carry over.
                if (item.Binding.Metadata?.Stata?.StorageType != StataStorageType.StrL &&
                    SameEncoding(metadata, source.TextEncoding))
                {
                    fieldWidth = Math.Max(
                        fieldWidth,
                        item.Binding.Metadata?.StorageLength ?? 0);
                }
                // Missing-value codes mapped to strings must fit in the column, so their encoded
                // lengths are included.
                foreach (var codeMapping in item.Report.Mappings)
                {
                    fieldWidth = Math.Max(
                        fieldWidth,
                        EncodedLength(codeMapping.Destination, encoding));
                }
                foreach (var label in labels ?? [])
                {
                    fieldWidth = Math.Max(fieldWidth, LabelLength(label.Value, encoding));
                }
                width = fieldWidth;
            }
            columns.Add((item.PrimaryIndex, new SpssWriteColumn
            {
                StringWidth = width,
                PrintFormat = userColumn?.PrintFormat,
                WriteFormat = userColumn?.WriteFormat,
                MissingValues = item.KeepSeparate
                    ? SpssMissingValues.None
                    : item.SpssMissingValues ?? userColumn?.MissingValues,
                ValueLabels = labels?.ToArray(),
                Attributes = CopyAttributes(userColumn?.Attributes),
                Measure = userColumn?.Measure,
                DisplayWidth = userColumn?.DisplayWidth,
                Alignment = userColumn?.Alignment
            }));
            // The companion indicator gets a width only when its measured width is positive;
            // otherwise it is left null. Its labels are generated with the companion's Arrow type.
            if (item.KeepSeparate && item.CompanionIndex >= 0)
            {
                columns.Add((item.CompanionIndex, new SpssWriteColumn
                {
                    StringWidth = widths[item.CompanionIndex] > 0
                        ? widths[item.CompanionIndex]
                        : null,
                    MissingValues = SpssMissingValues.None,
                    ValueLabels = mapping.CanWrite
                        ? WriterValueLabels.ForSpss(
                            metadata,
                            item,
                            true,
                            schema.GetFieldByIndex(item.CompanionIndex).DataType,
                            source.MissingValueConversion.SourceBusinessCalendars,
                            source.MissingValueConversion.SourceLeapSeconds)
                        : null
                }));
            }
        }
        var sourceDefinition = source.Definition;
        // Columns are sorted by output index, so primaries and companions sit at their schema
        // positions in the definition array.
        return new SpssWriterOptions
        {
            Format = source.Format,
            Compression = source.Compression,
            CompressionLevel = source.CompressionLevel,
            PorUnsupportedCharacters = source.PorUnsupportedCharacters,
            TextEncoding = StrictEncoding(source.TextEncoding),
            Definition = new SpssWriteDefinition
            {
                Columns = columns.OrderBy(column => column.Index).Select(column =>
                    column.Column).ToArray(),
                Product = sourceDefinition?.Product,
                Author = sourceDefinition?.Author,
                Subproduct = sourceDefinition?.Subproduct,
                CreationDate = sourceDefinition?.CreationDate,
                CreationTime = sourceDefinition?.CreationTime,
                Documents = sourceDefinition?.Documents?.ToArray(),
                Attributes = CopyAttributes(sourceDefinition?.Attributes),
                VariableSets = sourceDefinition?.VariableSets is null
                    ? null
                    : sourceDefinition.VariableSets.Select(set => new SpssVariableSet(
                        set.Name,
                        Array.AsReadOnly(set.Variables.ToArray()))).ToArray(),
                MultipleResponseSets = sourceDefinition?.MultipleResponseSets is null
                    ? null
                    : sourceDefinition.MultipleResponseSets.Select(set => set with
                    {
                        Variables = Array.AsReadOnly(set.Variables.ToArray())
                    }).ToArray(),
                WeightVariableIndex = sourceDefinition?.WeightVariableIndex
            },
            ConversionPlan = mapping,
            SharedBudget = budget,
            NativeMissingCodes = source.NativeMissingCodes,
            UnsupportedMetadata = source.UnsupportedMetadata,
            Diagnostics = source.Diagnostics,
            Resources = budget.Resources,
            MissingValueConversion = source.MissingValueConversion.WithMissingColumns(
                source.MissingValueConversion.MissingColumns is { } missingColumns
                    ? missingColumns.ToDictionary()
                    : null)
        };
    }

    internal static StataWriterOptions Stata(
        DataFrameDescription metadata,
        Apache.Arrow.Schema schema,
        StataWriterOptions source,
        WriterMissingPlan mapping,
        int[] widths,
        WriterTemporaryBudget budget)
    {
        List<(int Index, StataWriteColumn Column)> columns = new();
        // Value label tables start from the caller's definition, then the source's Stata tables,
        // then empty. Their names seed a case-insensitive set used to keep generated names unique.
        List<StataValueLabelTable> labels = new(
            source.Definition?.ValueLabels ??
            metadata.Stata?.ValueLabels ??
            Array.Empty<StataValueLabelTable>());
        HashSet<string> labelNames = new(
            labels.Select(table => table.Name.Value),
            StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < mapping.Columns.Length; i++)
        {
            var item = mapping.Columns[i];
            var userColumn = source.Definition?.Columns?[i];

            string? labelName = userColumn?.ValueLabelName;
            // Labels are generated only when the plan can write, the column has no caller label
            // name, and the caller supplied no label tables at all. Supplying any tables turns off
            // generation for every column.
            if (mapping.CanWrite &&
                userColumn?.ValueLabelName is null &&
                source.Definition?.ValueLabels is null)
            {
                // The name is "SQ{i}F", or "SQ{i}F_1", "SQ{i}F_2", … on a clash. UniqueName
                // reserves it in labelNames even if no table is produced.
                string generated = UniqueName(
                    "SQ" + i.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + "F",
                    labelNames);
                var table = WriterValueLabels.ForStata(
                    metadata,
                    item,
                    generated,
                    userColumn?.Format,
                    source,
                    false,
                    null,
                    source.MissingValueConversion.SourceBusinessCalendars ??
                        source.BusinessCalendars,
                    source.MissingValueConversion.SourceLeapSeconds ?? source.LeapSeconds);
                if (table is not null)
                {
                    labels.Add(table);
                    labelName = generated;
                }
                else if (item.KeepSeparate)
                {
                    labelName = "";
                }
            }
            int? width = userColumn?.StringWidth;
            // A computed width applies only to character columns with no Stata metadata, no caller
            // width and a positive declared storage length. It is the larger of the measured width
            // and that storage length.
            if (item.Binding.IsCharacter && item.Binding.Metadata?.Stata is null &&
                width is null && item.Binding.Metadata?.StorageLength is > 0)
            {
                width = Math.Max(
                    widths[item.PrimaryIndex],
                    item.Binding.Metadata.StorageLength.Value);
            }
            columns.Add((item.PrimaryIndex, new StataWriteColumn
            {
                StorageType = userColumn?.StorageType,
                StringWidth = width,
                Format = userColumn?.Format,
                ValueLabelName = labelName
            }));
            if (item.KeepSeparate && item.CompanionIndex >= 0)
            {
                // The companion's "SQM{i}F" name is reserved before it is known whether a table
                // will be generated. The name is attached to the column only when a table exists.
                string generated = UniqueName(
                    "SQM" + i.ToString(
                        System.Globalization.CultureInfo.InvariantCulture) + "F",
                    labelNames);
                var table = mapping.CanWrite
                    ? WriterValueLabels.ForStata(
                        metadata,
                        item,
                        generated,
                        null,
                        source,
                        true,
                        schema.GetFieldByIndex(item.CompanionIndex).DataType,
                        source.MissingValueConversion.SourceBusinessCalendars ??
                            source.BusinessCalendars,
                        source.MissingValueConversion.SourceLeapSeconds ??
                            source.LeapSeconds)
                    : null;
                if (table is not null)
                {
                    labels.Add(table);
                }
                columns.Add((item.CompanionIndex, new StataWriteColumn
                {
                    ValueLabelName = table is null ? null : generated
                }));
            }
        }
        return new StataWriterOptions
        {
            InputMode = source.InputMode,
            Release = source.Release,
            Definition = new StataWriteDefinition
            {
                Columns = columns.OrderBy(column => column.Index).Select(column =>
                    column.Column).ToArray(),
                Characteristics = source.Definition?.Characteristics?.ToArray(),
                ValueLabels = labels.ToArray(),
                SortColumns = source.Definition?.SortColumns?.ToArray(),
                Timestamp = source.Definition?.Timestamp
            },
            ConversionPlan = mapping,
            SharedBudget = budget,
            MaximumValueBytes = source.MaximumValueBytes,
            BusinessCalendars = source.BusinessCalendars?.ToDictionary(),
            LeapSeconds = source.LeapSeconds,
            TimestampClock = source.TimestampClock,
            Resources = budget.Resources,
            MissingValueConversion = source.MissingValueConversion.WithMissingColumns(
                source.MissingValueConversion.MissingColumns is
                    { } missingColumns
                    ? missingColumns.ToDictionary()
                    : null)
        }.WithTimestampState(source);
    }

    internal static SasWriterOptions Sas(
        DataFrameDescription metadata,
        Apache.Arrow.Schema schema,
        SasWriterOptions source,
        WriterMissingPlan mapping,
        int[] widths,
        WriterTemporaryBudget budget)
    {
        // Unlike SPSS and Stata, SAS column definitions are keyed by source index, and caller
        // settings are looked up by the binding's source index rather than by position.
        var columns = new Dictionary<int, SasWriteColumnDefinition>();
        // Companion keys are placed above the largest metadata SourceIndex, or start at 0 when
        // there are no metadata columns.
        int companionsBase = metadata.Columns.Count == 0
            ? -1
            : metadata.Columns.Max(column => column.SourceIndex);
        HashSet<string> memberNames = new(
            StringComparer.OrdinalIgnoreCase);
        // Format names already used by caller value labels are reserved first, so generated names
        // avoid them case-insensitively.
        foreach (var column in source.Definition?.Columns.Values ??
            Enumerable.Empty<SasWriteColumnDefinition>())
        {
            if (column.ValueLabels is { } labelReference)
            {
                memberNames.Add(
                    SasValueLabelResolver.NormalizeFormatReference(labelReference.Name));
            }
        }
        foreach (var parquetColumn in mapping.Columns)
        {
            var userColumn = source.Definition?.Columns.GetValueOrDefault(
                parquetColumn.Binding.SourceIndex);
            // A name is reserved for every column, even one whose caller labels will be used.
            // Character columns get a "$" prefix, e.g. "$SQ5F", or "$SQ5_1F" on a clash.
            string originalName = UniqueSasName(
                (parquetColumn.Binding.IsCharacter ? "$" : "") + "SQ" +
                    parquetColumn.Binding.SourceIndex.ToString(
                        System.Globalization.CultureInfo.InvariantCulture),
                memberNames);
            var labels = userColumn?.ValueLabels ??
                (mapping.CanWrite
                    ? WriterValueLabels.ForSas(
                        metadata,
                        parquetColumn,
                        originalName,
                        false,
                        null,
                        source.MissingValueConversion?.SourceBusinessCalendars,
                        source.MissingValueConversion?.SourceLeapSeconds)
                    : null);
            int? width = userColumn?.StringWidth;
            if (parquetColumn.Binding.IsCharacter && width is null)
            {
                // The declared storage length is ignored for Stata strL columns and when encodings
                // differ. The width is the largest of that length, the measured width and 1.
                int declaredWidth = parquetColumn.Binding.Metadata?.Stata?.StorageType ==
                        StataStorageType.StrL ||
                    !SameEncoding(metadata, source.Encoding)
                    ? 0
                    : parquetColumn.Binding.Metadata?.StorageLength ?? 0;
                width = Math.Max(1, Math.Max(declaredWidth, widths[parquetColumn.PrimaryIndex]));
            }
            columns.Add(parquetColumn.Binding.SourceIndex,
                new SasWriteColumnDefinition
                {
                    Name = userColumn?.Name,
                    Label = userColumn?.Label,
                    StringWidth = width,
                    Format = userColumn?.Format ?? labels?.Name,
                    FormatWidth = userColumn?.FormatWidth,
                    FormatDecimals = userColumn?.FormatDecimals,
                    Informat = userColumn?.Informat,
                    InformatWidth = userColumn?.InformatWidth,
                    InformatDecimals = userColumn?.InformatDecimals,
                    ValueLabels = labels?.Snapshot()
                });
            if (parquetColumn.KeepSeparate && parquetColumn.CompanionIndex >= 0)
            {
                var type = schema.GetFieldByIndex(parquetColumn.CompanionIndex).DataType;
                // Only String and Binary Arrow types count as character for the indicator. They
                // get a "$"-prefixed name and a width of at least 1; other types get no width.
                bool character = type.TypeId is Apache.Arrow.Types.ArrowTypeId.String or
                    Apache.Arrow.Types.ArrowTypeId.Binary;
                string indicatorName = UniqueSasName(
                    (character ? "$" : "") + "SQM" +
                        parquetColumn.Binding.SourceIndex.ToString(
                            System.Globalization.CultureInfo.InvariantCulture),
                    memberNames);
                var indicatorLabels = mapping.CanWrite
                    ? WriterValueLabels.ForSas(
                        metadata,
                        parquetColumn,
                        indicatorName,
                        true,
                        type,
                        source.MissingValueConversion?.SourceBusinessCalendars,
                        source.MissingValueConversion?.SourceLeapSeconds)
                    : null;
                // For example, with a largest SourceIndex of 4 and companion index 6, the key is
                // 11. The checked arithmetic throws OverflowException instead of wrapping.
                columns.Add(checked(companionsBase + 1 + parquetColumn.CompanionIndex),
                    new SasWriteColumnDefinition
                    {
                        StringWidth = character ? Math.Max(1, widths[parquetColumn.CompanionIndex]) : null,
                        Format = indicatorLabels?.Name,
                        ValueLabels = indicatorLabels?.Snapshot()
                    });
            }
        }
        return new SasWriterOptions
        {
            Compression = source.Compression,
            Encoding = StrictEncoding(source.Encoding),
            Definition = new SasWriteDefinition
            {
                Name = source.Definition?.Name,
                Label = source.Definition?.Label,
                Created = source.Definition?.Created,
                Modified = source.Definition?.Modified,
                Columns = columns
            },
            ConversionPlan = mapping,
            SharedBudget = budget,
            NativeMissingCodes = source.NativeMissingCodes,
            Overwrite = source.Overwrite,
            CatalogPath = source.CatalogPath,
            Diagnostics = source.Diagnostics,
            Resources = budget.Resources,
            MissingValueConversion = (source.MissingValueConversion ??
                new MissingValueConversionOptions()).WithMissingColumns(
                source.MissingValueConversion?.MissingColumns is
                    { } missingColumns
                    ? missingColumns.ToDictionary()
                    : null)
        };
    }

    /// <summary>
    /// Returns null for null input. Otherwise each attribute gets a fresh read-only copy of its
    /// values.
    /// </summary>
    private static IReadOnlyList<SpssAttribute>? CopyAttributes(
        IReadOnlyList<SpssAttribute>? attributes)
        => attributes?.Select(attribute => new SpssAttribute(
            attribute.Name,
            Array.AsReadOnly(attribute.Values.ToArray()))).ToArray();

    /// <summary>
    /// HashSet.Add both tests and reserves the name, so each returned name stays taken for later
    /// calls. The numeric suffix goes after the whole proposal.
    /// </summary>
    private static string UniqueName(string proposed, HashSet<string> names)
    {
        string candidate = proposed;
        int suffix = 1;
        while (!names.Add(candidate))
        {
            candidate = proposed + "_" +
                suffix++.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        return candidate;
    }

    /// <summary>
    /// Same as UniqueName, but the suffix goes before the trailing "F": "stemF", then "stem_1F",
    /// "stem_2F", and so on.
    /// </summary>
    private static string UniqueSasName(string stem, HashSet<string> names)
    {
        string candidate = stem + "F";
        int suffix = 1;
        while (!names.Add(candidate))
        {
            candidate = stem + "_" +
                suffix++.ToString(System.Globalization.CultureInfo.InvariantCulture) + "F";
        }
        return candidate;
    }

    /// <summary>
    /// Uses the first encoding recorded for SPSS, Stata or SAS. With none recorded, the encodings
    /// are treated as matching; otherwise the recorded name is compared case-insensitively with the
    /// encoding's WebName.
    /// </summary>
    private static bool SameEncoding(
        DataFrameDescription metadata, System.Text.Encoding encoding)
    {
        string? source = metadata.Spss?.Encoding ?? metadata.Stata?.EncodingName ??
            metadata.Sas?.DecodingEncoding;
        return source is null ||
            source.Equals(encoding.WebName, StringComparison.OrdinalIgnoreCase);
    }

    internal static System.Text.Encoding StrictEncoding(System.Text.Encoding source)
    {
        // Cloning leaves the caller's encoding object untouched while the copy's fallbacks are
        // changed.
        var strict = (System.Text.Encoding)source.Clone();
        strict.EncoderFallback = System.Text.EncoderFallback.ExceptionFallback;
        strict.DecoderFallback = System.Text.DecoderFallback.ExceptionFallback;
        return strict;
    }

    /// <summary>
    /// String codes are measured by their encoded byte count; every other kind by its raw byte
    /// length.
    /// </summary>
    private static int EncodedLength(MissingValueCode code, System.Text.Encoding encoding)
        => code.Kind == MissingValueCodeKind.String
            ? encoding.GetByteCount(code.Text!)
            : code.Bytes.Length;

    /// <summary>
    /// Trailing spaces are dropped before encoding text labels. Labels without text use their raw
    /// byte length.
    /// </summary>
    private static int LabelLength(SpssValue value, System.Text.Encoding encoding)
        => value.Text is null
            ? value.RawData.Length
            : encoding.GetByteCount(value.Text.TrimEnd(' '));
}
