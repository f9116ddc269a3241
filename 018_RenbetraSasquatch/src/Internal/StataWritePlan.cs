/*
 * Builds a checked layout for writing a Stata DTA file from an Arrow schema and its column
 * metadata. The plan's constructor validates the options and resolves the file timestamp. It then
 * finds which Arrow fields are missing-value companions of other fields, and builds one
 * StataWriteColumnPlan per remaining primary field, adding up byte offsets into a fixed row width.
 * Each column plan picks storage type, width, display format, value-label name and temporal
 * handling by weighing the caller's hint, the stored Stata metadata and the Arrow type. Finally
 * the release (118 or 119) is chosen from the variable count, and metadata that cannot be written
 * as UTF-8 tagged output is rejected.
 */
using Apache.Arrow;
using Apache.Arrow.Types;
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace Renbetra.Sasquatch.Internal;

internal sealed class StataWritePlan
{
    internal StataWriteColumnPlan[] Columns { get; }
    internal int RowWidth { get; }
    internal int Release { get; }
    internal StataInputMode Mode { get; }
    /// <summary>
    /// Non-fatal notes gathered while the constructor runs: timestamp normalization notes,
    /// materialized aliases and binary strL normalization.
    /// </summary>
    internal List<StataDiagnostic> Diagnostics { get; } = [];
    internal StataWriterOptions Options { get; }
    internal DataFrameDescription Metadata { get; }
    internal Schema Schema { get; }
    internal WriterTemporaryBudget Budget { get; }
    internal DateTime Timestamp { get; }

    internal StataWritePlan(DataFrameDescription metadata, Schema schema, StataWriterOptions options, WriterTemporaryBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumRowBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.MaximumValueBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumMetadataBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumTemporaryBytes);
        ArgumentNullException.ThrowIfNull(options.LeapSeconds);
        Options = options;
        // The budget is taken from the explicit argument first, then from the shared budget in the
        // options, and otherwise a new one is sized from the limits.
        Budget = budget ?? options.SharedBudget ?? new WriterTemporaryBudget(options.Limits);
        Metadata = metadata; Schema = schema;
        // The write definition's timestamp takes precedence over the source file's. With neither,
        // DateTime.MinValue is normalized with the flag false. A WriteTimestamp in the options
        // bypasses normalization entirely.
        DateTime? migrationTimestamp = options.Definition?.Timestamp ?? metadata.Stata?.Timestamp;
        StataWriteTimestamp timestampNormalization = options.WriteTimestamp ?? StataTimestampCodec.Normalize(migrationTimestamp ?? DateTime.MinValue, migrationTimestamp.HasValue);
        Timestamp = timestampNormalization.Value;
        timestampNormalization.AddDiagnostics(Diagnostics);
        // Each field is charged 512 bytes up front. For example, 100 fields cost 51,200 bytes, so
        // a 50,000-byte metadata limit fails here before any per-column work.
        if (schema.FieldsList.Count * (long)512 > options.Limits.MaximumMetadataBytes) throw new ArgumentException("Arrow fields exceed the writer metadata budget.");
        Mode = InputMode(schema, options);
        // Catches integer values cast to StataInputMode that name no member.
        if (!Enum.IsDefined(Mode)) throw new ArgumentOutOfRangeException(nameof(options.InputMode));

        // With a conversion plan, companions come only from it, because both metadata loops and
        // the explicit mapping below test for ConversionPlan being null.
        Dictionary<int, WriterMissingColumnPlan>? converted = WriterConvertedColumns.Index(options.ConversionPlan);
        Dictionary<int, int> companions = options.ConversionPlan != null ? WriterConvertedColumns.Companions(options.ConversionPlan) : new();
        HashSet<int> companionIndexes = new(companions.Values);
        Dictionary<int, int> companionSources = new();
        // First pass: maps each stata.source_index value to the ordinal of the field that carries
        // it, skipping companion fields. NumberStyles.None rejects signs and whitespace, and a
        // repeated index throws.
        for (int i = 0; options.ConversionPlan is null && i < schema.FieldsList.Count; i++)
        {
            Field field = schema.GetFieldByIndex(i);
            if (field.Metadata?.ContainsKey("stata.missing_value_for") == true) continue;
            if (field.Metadata?.TryGetValue("stata.source_index", out string? value) == true
                && (!int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out int source)
                    || !companionSources.TryAdd(source, i))) throw new ArgumentException("Invalid or duplicate Stata source field indexes.", nameof(schema));
        }
        // Second pass: each stata.missing_value_for value is resolved through the first pass to
        // its primary's field ordinal, and TryAdd lets a primary gain only one companion.
        for (int i = 0; options.ConversionPlan is null && i < schema.FieldsList.Count; i++)
        {
            string? source;
            if (schema.GetFieldByIndex(i).Metadata?.TryGetValue("stata.missing_value_for", out source) != true) continue;
            if (!int.TryParse(source, NumberStyles.None, CultureInfo.InvariantCulture, out int sourceIndex) || !companionSources.TryGetValue(sourceIndex, out int primary) || !companions.TryAdd(primary, i))
                throw new ArgumentException("Missing companion metadata does not identify one primary field.", nameof(schema));
            companionIndexes.Add(i);
        }
        if (options.ConversionPlan is null && options.MissingValueConversion.MissingColumns != null)
            foreach (var (primary, companion) in options.MissingValueConversion.MissingColumns)
            {
                // The unsigned casts make negative ordinals fail the range test too. Restating an
                // existing pair is accepted, but pairing a primary with a different companion
                // throws.
                if ((uint)primary >= schema.FieldsList.Count || (uint)companion >= schema.FieldsList.Count || primary == companion || companions.TryGetValue(primary, out int existing) && existing != companion)
                    throw new ArgumentException("Invalid explicit missing companion mapping.", nameof(options));
                companions[primary] = companion;
                companionIndexes.Add(companion);
            }
        // Equal counts mean no companion serves two primaries; for example, {0→2, 1→2} gives two
        // keys but one companion index. A field may not be both a primary and a companion, and Raw
        // mode permits no companions.
        if (companions.Count != companionIndexes.Count || companions.Keys.Any(companionIndexes.Contains) || Mode == StataInputMode.Raw && companions.Count != 0) throw new ArgumentException("Missing companions must have unique primaries and require split input.");

        // Companion fields never become output variables, so capacity is the field count minus the
        // companions.
        List<StataWriteColumnPlan> output = new(schema.FieldsList.Count - companionIndexes.Count);
        HashSet<string> names = new(StringComparer.OrdinalIgnoreCase);
        // ToDictionary throws if two metadata columns share a SourceIndex.
        Dictionary<int, DataFrameColumnDescription> sourceColumns = metadata.Columns.ToDictionary(column => column.SourceIndex);
        for (int i = 0; i < schema.FieldsList.Count; i++)
        {
            if (companionIndexes.Contains(i)) continue;
            Field field = schema.GetFieldByIndex(i);
            // Without stata.source_index, the primary's output position serves as its source
            // index.
            int sourceIndex = field.Metadata?.TryGetValue("stata.source_index", out string? storedIndex) == true
                ? int.Parse(storedIndex, CultureInfo.InvariantCulture) : output.Count;
            DataFrameColumnDescription? sourceColumn = converted is not null
                ? WriterConvertedColumns.Column(metadata, field, i, converted) : sourceColumns.GetValueOrDefault(sourceIndex);
            if (sourceColumn is null) throw new ArgumentException("Every primary Arrow field needs a corresponding metadata column.", nameof(metadata));
            // Names must be non-blank, equal the metadata name exactly, and be unique under
            // case-insensitive comparison.
            if (!names.Add(field.Name) || field.Name != sourceColumn.Name || string.IsNullOrWhiteSpace(field.Name)) throw new ArgumentException("Output names must agree with metadata and be unique ignoring case.", nameof(metadata));
            ValidateName(field.Name);
            // The write-definition column at this output ordinal supplies the migration override.
            StataWriteColumn? columnHint = options.Definition?.Columns is { } definitionColumns
                && output.Count < definitionColumns.Count ? definitionColumns[output.Count] : null;
            // Unmatched primaries get companion -1. The source release defaults to 118 when the
            // metadata carries no Stata details.
            StataWriteColumnPlan column = new(sourceColumn, field, i, companions.GetValueOrDefault(i, -1), metadata.Stata?.Release ?? 118,
                Mode, columnHint, options, converted is null ? null : converted.GetValueOrDefault(i));
            // Checked only for companions that have no conversion entry. The companion's Arrow
            // type must equal the native type of the column's source storage, not of its possibly
            // hinted output storage.
            if (column.CompanionIndex >= 0 && column.Conversion is null)
            {
                if (column.SourceStorage is StataStorageType.String or StataStorageType.StrL or StataStorageType.Alias)
                    throw new ArgumentException("Stata missing companions require a numeric source column.");
                ArrowTypeId expected = StataDataset.NativeType(column.SourceStorage, false).TypeId;
                if (schema.GetFieldByIndex(column.CompanionIndex).DataType.TypeId != expected)
                    throw new ArgumentException($"Missing companion for '{field.Name}' must have original storage type {expected}.");
            }
            // Offsets are running sums of the earlier widths. A byte, a double and a str10 get
            // offsets 0, 1 and 9, giving RowWidth 19. The checked addition throws on overflow.
            column.Offset = RowWidth;
            RowWidth = checked(RowWidth + column.Width);
            if (RowWidth > options.Limits.MaximumRowBytes) throw new ArgumentException("Output row exceeds MaximumRowBytes.");
            output.Add(column);
            if (sourceColumn.Stata?.StorageType == StataStorageType.Alias) Diagnostics.Add(new("AliasMaterialized", $"Alias '{sourceColumn.Name}' is materialized as an ordinary standalone variable.", Column: sourceColumn.SourceIndex));
            if (sourceColumn.Stata?.StorageType == StataStorageType.StrL && field.DataType.TypeId == ArrowTypeId.Binary)
                Diagnostics.Add(new("BinaryStrLNormalization", $"Binary output for '{sourceColumn.Name}' preserves contents and normalizes every payload to binary.", Column: sourceColumn.SourceIndex));
        }
        IReadOnlyList<StataWriteColumn>? hinted = options.Definition?.Columns;
        // Definition columns were matched by output ordinal above, so their count must equal the
        // primary count exactly.
        if (hinted != null && hinted.Count != output.Count) throw new ArgumentException("Write definition column count must equal the number of primary fields.");
        Columns = [.. output];
        // Requires room for one pooled buffer of at least 64 KiB, or one row if that is larger.
        options.Limits.RequireWorking(WriterResourceOptions.PooledBytes(Math.Max(65536, RowWidth), 1));
        // A release of 0 means automatic: 118 up to 32,767 variables, otherwise 119. For example,
        // 40,000 columns give 119.
        Release = (int)options.Release is 0 ? Columns.Length <= 32767 ? 118 : 119 : (int)options.Release;
        if (Release is not 118 and not 119 || (Release == 118 && Columns.Length > 32767)) throw new ArgumentException("The writer emits 118 or 119; 118 permits at most 32,767 variables.");
        if (Columns.Length > 1048575) throw new ArgumentException("Stata 119 permits at most 1,048,575 variables.");
        // Only expansion record types 0 and 1 are accepted.
        if (metadata.Stata?.ExpansionRecords.Any(record => record.Type is not 0 and not 1) is true)
            throw new NotSupportedException("Unknown legacy expansion metadata cannot be represented losslessly in a canonical tagged file.");
        if (metadata.Stata?.Diagnostics.Any(item => item.Code == "UndecodableMetadata") is true)
            throw new NotSupportedException("Undecodable source metadata requires an explicit repaired metadata definition before UTF-8 writing.");
    }

    /// <summary>
    /// An explicit option wins. Otherwise schema metadata stata.mode equal to exactly "Raw" selects
    /// Raw, and any other value or absence selects Values.
    /// </summary>
    internal static StataInputMode InputMode(Schema schema, StataWriterOptions options)
        => options.InputMode ?? (schema.Metadata?.TryGetValue("stata.mode", out string? mode) == true && mode == "Raw" ? StataInputMode.Raw : StataInputMode.Values);

    /// <summary>
    /// UTF-8 without a byte-order mark, which throws on invalid input instead of substituting.
    /// </summary>
    internal static readonly System.Text.Encoding Utf8 = new System.Text.UTF8Encoding(false, true);

    /// <summary>
    /// Counts Unicode scalars, not UTF-16 units. The first scalar must be a letter or underscore,
    /// and later ones may also be digits or combining marks. Names need 1 to 32 scalars and at most
    /// 128 UTF-8 bytes, and reserved names are refused. "2x" fails; 32 three-byte scalars (96
    /// bytes) pass.
    /// </summary>
    private static void ValidateName(string name)
    {
        int length = 0;
        bool valid = true;
        foreach (Rune rune in name.EnumerateRunes())
        {
            UnicodeCategory category = Rune.GetUnicodeCategory(rune);
            bool scalarValid = Rune.IsLetter(rune) || rune.Value == '_' || (length > 0 && (Rune.IsDigit(rune) || category is UnicodeCategory.NonSpacingMark or UnicodeCategory.SpacingCombiningMark));
            valid &= scalarValid;
            length++;
        }
        if (!valid || length < 1 || length > 32 || Utf8.GetByteCount(name) > 128 || name is "_all" or "_b" or "_n" or "_N" or "_coef" or "_cons" or "_pred" or "_skip" or "_pi" or "_rc" or "_se" or "_weight") throw new ArgumentException($"'{name}' cannot be represented as a Stata variable name.");
    }
}

// Retains only the additional metadata needed after Arrow conversion.
internal sealed class StataWriteColumnPlan
{
    internal DataFrameColumnDescription Metadata { get; }
    internal Field Field { get; }
    internal int PrimaryIndex { get; }
    internal int CompanionIndex { get; }
    internal WriterMissingColumnPlan? Conversion { get; }
    /// <summary>
    /// Assigned by StataWritePlan after construction, once the widths of earlier columns are known.
    /// </summary>
    internal int Offset { get; set; }
    internal int Width { get; }
    internal StataStorageType Storage { get; }
    internal StataStorageType SourceStorage { get; }
    /// <summary>
    /// True when the stored width came only from the Arrow type in Values mode.
    /// Options.NumericPromotions may then widen it by one step.
    /// </summary>
    internal bool InferNumericRange { get; }
    internal int SourceRelease { get; }
    internal string Format { get; }
    internal string LabelName { get; }
    internal StataTemporal Temporal { get; }
    /// <summary>
    /// Numeric types map to fixed codes, strL to 32768, and fixed strings to their own byte width
    /// (1 to 2045). Any other storage throws.
    /// </summary>
    internal ushort TypeCode => Storage switch
    {
        StataStorageType.Byte => 65530,
        StataStorageType.Int => 65529,
        StataStorageType.Long => 65528,
        StataStorageType.Float => 65527,
        StataStorageType.Double => 65526,
        StataStorageType.StrL => 32768,
        StataStorageType.String => checked((ushort)Width),
        _ => throw new InvalidOperationException()
    };

    internal StataWriteColumnPlan(DataFrameColumnDescription metadata, Field field, int primary, int companion, int sourceRelease, StataInputMode mode, StataWriteColumn? hint, StataWriterOptions options, WriterMissingColumnPlan? conversion = null)
    {
        Metadata = metadata; Field = field; PrimaryIndex = primary; CompanionIndex = companion; Conversion = conversion;
        // An alias's resolved release overrides the file release passed in.
        SourceRelease = metadata.Stata?.ResolvedAlias?.Release ?? sourceRelease;
        ArrowTypeId sourceType = field.DataType.TypeId;
        if (mode == StataInputMode.Raw && sourceType is not (ArrowTypeId.Int8 or ArrowTypeId.Int16 or ArrowTypeId.Int32 or ArrowTypeId.Float or ArrowTypeId.Double or ArrowTypeId.String or ArrowTypeId.Binary))
            throw new ArgumentException("Raw input requires native Stata numeric types, String, or Binary.");
        // Unsigned types widen to the next signed storage: UInt8 becomes Int, and UInt16 becomes
        // Long. Int64, UInt32, UInt64 and the temporal types become Double.
        StataStorageType natural = sourceType switch
        {
            ArrowTypeId.Boolean or ArrowTypeId.Int8 => StataStorageType.Byte,
            ArrowTypeId.Int16 or ArrowTypeId.UInt8 => StataStorageType.Int,
            ArrowTypeId.Int32 or ArrowTypeId.UInt16 => StataStorageType.Long,
            ArrowTypeId.Float => StataStorageType.Float,
            ArrowTypeId.Int64 or ArrowTypeId.UInt32 or ArrowTypeId.UInt64 or ArrowTypeId.Double or ArrowTypeId.Date32 or ArrowTypeId.Timestamp or ArrowTypeId.Struct => StataStorageType.Double,
            ArrowTypeId.String or ArrowTypeId.Binary => StataStorageType.StrL,
            _ => throw new NotSupportedException($"Arrow type {field.DataType.Name} is not supported by the Stata writer.")
        };
        // Uses the alias target's storage if resolved, otherwise the column's own storage unless
        // it is Alias.
        StataStorageType? storedStorage = metadata.Stata?.ResolvedAlias?.StorageType
            ?? (metadata.Stata?.StorageType is { } sourceStorage and not StataStorageType.Alias ? (StataStorageType?)sourceStorage : null);
        // SourceStorage prefers stored metadata, while Storage prefers the hint. A hint can
        // therefore change the output width while companions are still checked against the stored
        // type.
        SourceStorage = storedStorage ?? hint?.StorageType ?? natural;
        Storage = hint?.StorageType ?? storedStorage ?? natural;
        if (Storage == StataStorageType.Alias) throw new ArgumentException("Standalone DTA output cannot retain aliases.");
        // Promote ambiguous Boolean widths only for an Arrow-native migration. A 113+
        // DTA retains its exact storage even when its value labels leave metadata-less.
        if (SourceRelease < 113 || (metadata.Stata is null && mode != StataInputMode.Raw)) Storage = hint?.StorageType is null ? (Storage switch { StataStorageType.Byte when sourceType != ArrowTypeId.Boolean => StataStorageType.Int, StataStorageType.Int => StataStorageType.Long, StataStorageType.Long => StataStorageType.Double, StataStorageType.Float when metadata.Stata is null => StataStorageType.Double, _ => Storage }) : Storage;
        // A caller-supplied example is authoritative evidence for any physical width.
        InferNumericRange = mode == StataInputMode.Values && hint?.StorageType is null
            && (Storage, sourceType) is (StataStorageType.Byte, ArrowTypeId.Int8) or (StataStorageType.Int, ArrowTypeId.Int16) or (StataStorageType.Long, ArrowTypeId.Int32) or (StataStorageType.Float, ArrowTypeId.Float or ArrowTypeId.Double);
        // NumericPromotions is indexed by Arrow field ordinal. A promotion moves one step:
        // Byte→Int→Long→Double, and Float→Double.
        if (InferNumericRange && options.NumericPromotions?[primary] == true) Storage = Storage == StataStorageType.Byte ? StataStorageType.Int : Storage == StataStorageType.Int ? StataStorageType.Long : StataStorageType.Double;
        if (sourceType is ArrowTypeId.String or ArrowTypeId.Binary)
        {
            if (Storage is not (StataStorageType.String or StataStorageType.StrL)) throw new ArgumentException("Character Arrow input requires string or strL storage.");
            // The width falls back to the metadata StorageLength, and then to 0, which forces strL
            // below.
            int declaredWidth = hint?.StringWidth ?? metadata.StorageLength ?? 0;
            // Arrow-native String columns with a known positive length become fixed-width strings.
            if (metadata.Stata is null && metadata.StorageLength is > 0 && hint?.StorageType is null && sourceType == ArrowTypeId.String) Storage = StataStorageType.String;
            if (hint?.StringWidth is not null) Storage = declaredWidth <= 2045 ? StataStorageType.String : StataStorageType.StrL;
            // Pre-118 widths count characters, and UTF-8 needs up to 4 bytes each, so a str100
            // becomes 400 bytes.
            if (sourceRelease < 118 && Storage == StataStorageType.String && sourceType == ArrowTypeId.String) declaredWidth = checked(declaredWidth * 4);
            // Binary goes to strL unless the hint explicitly asks for String.
            if (declaredWidth > 2045 || declaredWidth <= 0 || (sourceType == ArrowTypeId.Binary && hint?.StorageType != StataStorageType.String))
                Storage = StataStorageType.StrL;
            // A strL holds an 8-byte reference in the row rather than its contents.
            Width = Storage == StataStorageType.String ? declaredWidth : 8;
        }
        else Width = Storage switch { StataStorageType.Byte => 1, StataStorageType.Int => 2, StataStorageType.Long or StataStorageType.Float => 4, StataStorageType.Double => 8, _ => throw new ArgumentException("Numeric Arrow input requires numeric Stata storage.") };
        // Format precedence: hint, then the stored format for authored or DTA sources, then a
        // default chosen by Arrow type.
        string format = hint?.Format ?? (metadata.SourceFormat is DataFrameSourceFormat.Authored or DataFrameSourceFormat.StataDta ? metadata.Format : null)
            ?? (sourceType == ArrowTypeId.Date32 ? "%td" : sourceType == ArrowTypeId.Timestamp ? "%tc" : sourceType == ArrowTypeId.Struct ? "%tC" : sourceType is ArrowTypeId.String or ArrowTypeId.Binary ? "%9s" : "%9.0g");
        Format = format;
        // The name is empty when neither the hint nor the metadata names a label. Either way it
        // must satisfy the 32-character limit.
        LabelName = hint?.ValueLabelName ?? metadata.Stata?.ValueLabelName.Value ?? "";
        StataWriteMetadata.CharacterLimit(LabelName, 32, "value-label name");
        Temporal = StataTemporal.Resolve(format, options.BusinessCalendars, options.LeapSeconds);
        // Temporal Arrow types must match the Arrow type that the resolved format expects, such as
        // Date32 for %td.
        if (sourceType is ArrowTypeId.Date32 or ArrowTypeId.Timestamp or ArrowTypeId.Struct)
        {
            Temporal.ValidateAvailable();
            if (Temporal.ArrowType?.TypeId != sourceType) throw new ArgumentException($"Arrow type {field.DataType.Name} is incompatible with Stata format '{format}'.");
            if (sourceType == ArrowTypeId.Struct && !IsLeapType(field.DataType)) throw new ArgumentException("%tC input must have timestamp[us, UTC] and Boolean is_leap_second children.");
        }
    }

    /// <summary>
    /// Accepts only a two-child struct: UTC microsecond "timestamp" first, then Boolean
    /// "is_leap_second".
    /// </summary>
    internal static bool IsLeapType(IArrowType type)
        => type is StructType { Fields.Count: 2 } leap
        && leap.Fields[0].Name == "timestamp" && leap.Fields[0].DataType is TimestampType { Unit: TimeUnit.Microsecond, Timezone: "UTC" }
        && leap.Fields[1].Name == "is_leap_second" && leap.Fields[1].DataType.TypeId == ArrowTypeId.Boolean;
}
