/*
 * Plans how an Arrow schema is written as a SAS dataset. The constructor resolves the encoding,
 * name, label and timestamps, pairs primary fields with their missing-value companion fields,
 * binds every remaining field to one metadata column and resolves its formats and character width.
 * FinishGeometry then derives column offsets, row length, page size and the working-memory budget
 * from the final widths, so it belongs after any width inference. ValidateBatch checks each
 * incoming RecordBatch against the schema snapshot taken here. SasWriteColumn carries one output
 * column's resolved attributes, and later steps may still change its Offset, Width, InferWidth and
 * NullStrings.
 */
using System.Globalization;
using System.Text;
using Apache.Arrow;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed class SasWritePlan
{
    /// <summary>
    /// Serves both as the largest character width in encoded bytes and as the largest number of
    /// output columns.
    /// </summary>
    internal const int MaximumStringWidth = 32_767;
    /// <summary>
    /// A strict UTF-8 encoding that writes no byte-order mark and throws on invalid bytes instead
    /// of substituting characters.
    /// </summary>
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    internal List<SasWriteDiagnostic> Diagnostics { get; } = [];
    internal DataFrameDescription Metadata { get; }
    internal Schema Schema { get; }
    internal SasWriterOptions Options { get; }
    internal Encoding Encoding { get; }
    internal byte EncodingCode { get; }
    internal string Name { get; }
    internal string Label { get; }
    internal DateTime? Created { get; }
    internal DateTime? Modified { get; }
    internal SasWriteColumn[] Columns { get; }
    /// <summary>
    /// True when at least one character column has InferWidth set, so its final width must come
    /// from the data.
    /// </summary>
    internal bool NeedsInference { get; }
    /// <summary>
    /// RowLength, CompressedRowCapacity and PageSize stay zero until FinishGeometry runs.
    /// </summary>
    internal int RowLength { get; private set; }
    internal int CompressedRowCapacity { get; private set; }
    internal int PageSize { get; private set; }

    internal SasWritePlan(
        DataFrameDescription metadata,
        Schema schema,
        SasWriterOptions options)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(options.Encoding);
        if (options.Definition is not null)
            ArgumentNullException.ThrowIfNull(options.Definition.Columns);
        // Rejects compression values outside the enum and any limit that is zero or negative.
        if (!Enum.IsDefined(options.Compression) ||
            options.Limits.MaximumMetadataBytes <= 0 ||
            options.Limits.MaximumRowBytes <= 0 ||
            options.Limits.MaximumTemporaryBytes <= 0)
            throw new ArgumentOutOfRangeException(nameof(options));
        // The byte limit is clamped to int.MaxValue before the checked cast, so a large long limit
        // cannot overflow.
        WriterSchemaValidation.ValidateMetadata(
            schema,
            checked((int)Math.Min(options.Limits.MaximumMetadataBytes, int.MaxValue)));
        // Rebuilds the schema with new dictionaries for field and schema metadata, so
        // ValidateBatch compares batches against this snapshot.
        Metadata = metadata; Schema = new(
            [.. schema.FieldsList.Select(static field => new Field(
                field.Name,
                field.DataType,
                field.IsNullable,
                field.Metadata?.ToDictionary()))],
            schema.Metadata?.ToDictionary());
        Options = options;
        // Core .NET exposes most legacy SAS encodings through this provider.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Exception fallbacks make any character the target encoding cannot represent throw,
        // including inside the GetByteCount calls of ValidateText, rather than being silently
        // replaced.
        Encoding = Encoding.GetEncoding(options.Encoding.CodePage,
            EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        // Name and label come from the writer definition first, then the metadata, then defaults
        // of "DATA" and an empty label.
        EncodingCode = ResolveEncodingCode(Encoding); Name = options.Definition?.Name ??
            metadata.Name ?? "DATA"; Label = options.Definition?.Label
                ?? metadata.Label ?? string.Empty;
        Created = options.Definition?.Created ?? metadata.Sas?.Created;
        Modified = options.Definition?.Modified ?? metadata.Sas?.Modified;
        // The dataset name must be non-empty, while the label may be empty.
        ValidateText(Name, 32, "dataset name", false);
        ValidateText(Label, 256, "dataset label"); ValidateDate(Created);
        ValidateDate(Modified);

        // mappings maps a primary field index to its companion field index, and companions holds
        // every field index used as a companion.
        var mappings = new Dictionary<int, int>();
        var companions = new HashSet<int>();
        var converted = WriterConvertedColumns.Index(
            options.ConversionPlan);
        // A conversion plan supplies its own companion pairs; otherwise the explicit missing-value
        // conversion map, if any, is used.
        var sourceMissing = options.ConversionPlan is not null
            ? WriterConvertedColumns.Companions(options.ConversionPlan)
            : options.MissingValueConversion?.MissingColumns;
        if (sourceMissing is not null)
            foreach (var pair in sourceMissing)
                AddCompanion(pair.Key, pair.Value, mappings, companions);
        // The loop condition stops this metadata-driven discovery from running at all when a
        // conversion plan index exists.
        for (var index = 0; converted is null && index < Schema.FieldsList.Count; ++index)
        {
            var companion = Schema.GetFieldByIndex(index);
            if (companion.Metadata?.TryGetValue(
                "sas.missing_flag_for", out var primaryName) != true)
                continue;
            var primary = -1;
            // When the companion has a source index, the primary is the field with the same source
            // index; otherwise it is the field named by the flag.
            var sourceIndex = SourceIndex(companion);
            for (var candidate = 0; candidate < Schema.FieldsList.Count;
                ++candidate)
            {
                var field = Schema.GetFieldByIndex(candidate);
                // Other flagged companions and companions already assigned can never be primaries.
                if (field.Metadata?.ContainsKey(
                    "sas.missing_flag_for") ?? false)
                    continue;
                if (companions.Contains(candidate))
                    continue;
                var matchesSource = sourceIndex.HasValue
                    ? SourceIndex(field) == sourceIndex
                    : field.Name == primaryName;
                if (matchesSource)
                {
                    // A second matching candidate makes the pairing ambiguous, so it fails instead
                    // of picking one.
                    if (primary >= 0)
                        throw new ArgumentException(
                            "Ambiguous SAS missing companion relationship.");
                    primary = candidate;
                }
            }
            // When no candidate matched, primary is still -1 and AddCompanion rejects it.
            AddCompanion(primary, index, mappings, companions);
        }
        // Forbids chains: if field 1 is the companion of field 0 and field 2 is the companion of
        // field 1, field 1 would be both, and this throws.
        foreach (var primary in mappings.Keys)
            if (companions.Contains(primary))
                throw new ArgumentException(
                    "A missing companion cannot also be a primary field.");
        // Companions are folded into their primaries, so 5 fields with 2 companions give 3 output
        // columns.
        var outputColumns = Schema.FieldsList.Count - companions.Count;
        if (outputColumns is < 1 or > MaximumStringWidth)
            throw new NotSupportedException(
                "The SAS writer profile requires 1 through 32,767 output columns.");
        Columns = new SasWriteColumn[outputColumns];
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var matched = new HashSet<int>(); var sourceColumns
            = new Dictionary<int, DataFrameColumnDescription>();
        // Maps each metadata name to its column, and a name seen twice is set to null so that
        // binding by that name can report it as ambiguous.
        var unchecked_ = new Dictionary<string,
            DataFrameColumnDescription?>(StringComparer.Ordinal);
        foreach (var source in metadata.Columns)
        {
            if (!sourceColumns.TryAdd(source.SourceIndex, source))
                throw new ArgumentException(
                    "SAS source metadata must have distinct source indexes."); if (
                !unchecked_.TryAdd(source.Name, source))
                unchecked_[source.Name] = null;
        }
        // Budgets 1024 bytes per column plus the encoded label: 100 columns and a 10-byte label
        // count as 102,410 bytes against MaximumMetadataBytes.
        if (checked((long)outputColumns * 1024 + Encoding.GetByteCount(Label)) >
            options.Limits.MaximumMetadataBytes)
            throw new InvalidDataException(
                "SAS metadata exceeds MaximumMetadataBytes.");
        var output = 0;
        for (var index = 0; index < Schema.FieldsList.Count; ++index)
        {
            if (companions.Contains(index))
                continue;
            var field = Schema.GetFieldByIndex(index);
            var sourceIndex = SourceIndex(field);
            // With a conversion plan the converted-column index chooses the metadata column;
            // otherwise a source index must name an existing column, and a name match is used
            // unless it is ambiguous.
            DataFrameColumnDescription? source = converted is null
                ? null
                : WriterConvertedColumns.Column(metadata, field, index, converted);
            if (converted is null)
                if (sourceIndex.HasValue)
                {
                    if (!sourceColumns.TryGetValue(
                        sourceIndex.Value, out source))
                        throw new ArgumentException(
                            "SAS Arrow source index does not exist in the " +
                            "supplied metadata.");
                }
                else if (unchecked_.TryGetValue(field.Name, out source) &&
                    source is null)
                    throw new ArgumentException(
                        "Ambiguous metadata column; supply source-index field " +
                        "metadata.");
            // When nothing else bound, the output ordinal picks the metadata column by position.
            source ??= output < metadata.Columns.Count
                ? metadata.Columns[output] : null;
            // Each metadata column may back only one output column, tracked by its source index.
            if (source is null || !matched.Add(source.SourceIndex))
                throw new ArgumentException(
                    "Arrow primaries must bind to distinct metadata columns.");
            SasWriteColumnDefinition? hint = null;
            // Definition hints are keyed by the bound metadata column's source index, not by the
            // Arrow field position.
            options.Definition?.Columns.TryGetValue(
                source.SourceIndex, out hint);
            // A companion index of -1 means the column has no missing-value companion.
            var output_ = new SasWriteColumn(
                index, mappings.GetValueOrDefault(index, -1), field, source, hint);
            output_.Conversion = converted?.GetValueOrDefault(index);
            Columns[output++] = output_;
            // Validation follows construction because names and formats may come from hints as
            // well as from the field.
            ValidateText(output_.Name, 32, "column name", false);
            ValidateText(output_.Label, 256, "column label");
            ValidateText(output_.Format, 32, "format name");
            ValidateText(output_.Informat, 32, "informat name");
            if (!names.Add(output_.Name))
                throw new ArgumentException(
                    "SAS column names must be unique ignoring case.");
            // Without a conversion plan a companion field must be a String array.
            if (output_.Conversion is null &&
                output_.CompanionIndex >= 0 && Schema.GetFieldByIndex(
                output_.CompanionIndex).DataType.TypeId != ArrowTypeId.String)
                throw new ArgumentException(
                    "Native SAS companions must use String arrays.");
            if (output_.IsCharacter)
            {
                // SAS catalog metadata is encoding aware. A string Arrow value
                // is already Unicode and may be emitted in any supported SAS
                // byte encoding. Binary source bytes are not self-describing,
                // so they retain the source encoding and must not be guessed.
                var sourceEncoding = metadata.Sas?.DecodingEncoding
                    ?? metadata.Spss?.Encoding ?? metadata.Stata?.EncodingName;
                // Binary data is rejected only when a source encoding is known and its code page
                // differs from the target's.
                if (field.DataType.TypeId == ArrowTypeId.Binary
                    && sourceEncoding is not null
                    && Encoding.GetEncoding(sourceEncoding).CodePage
                        != Encoding.CodePage)
                    throw new ArgumentException(
                        "Binary character data cannot be transcoded to a different SAS encoding.");
                // Width precedence: an explicit hint width, then the source storage length when
                // the source encoding is unknown or has the same code page, then inference
                // starting from width 1.
                if (hint?.StringWidth is { } width)
                    output_.Width = width;
                else if (source.StorageLength is { } storage
                    && (sourceEncoding is null
                        || Encoding.GetEncoding(sourceEncoding).CodePage
                            == Encoding.CodePage))
                {
                    output_.Width = storage;
                    // XPORT string columns with no recorded source encoding keep the storage width
                    // but are also flagged for inference.
                    if (source.SourceFormat is DataFrameSourceFormat.SasXport
                        && sourceEncoding is null
                        && field.DataType.TypeId == ArrowTypeId.String)
                    {
                        output_.InferWidth = true; NeedsInference = true;
                    }
                }
                else
                {
                    output_.InferWidth = true; NeedsInference = true;
                    output_.Width = 1;
                }
                var outputWidth = output_.Width;
                // The range check also covers widths taken from hints and source storage lengths.
                if (outputWidth is < 1 or > MaximumStringWidth)
                    throw new ArgumentOutOfRangeException(
                        nameof(options),
                        "SAS character widths must be 1 through 32,767 encoded bytes.");
            }
        }
    }

    /// <summary>
    /// Records one primary-to-companion pair after checking that both indexes are in range and
    /// distinct. Adding the same pair again is a no-op. It throws when the primary already has a
    /// different companion or the companion already serves another primary.
    /// </summary>
    void AddCompanion(
        int primary, int companion, Dictionary<int, int> mappings,
        HashSet<int> companions)
    {
        if (primary < 0 || primary >= Schema.FieldsList.Count ||
            companion < 0 || companion >= Schema.FieldsList.Count ||
            primary == companion)
            throw new ArgumentException(
                "Invalid SAS missing companion field indexes.");
        if (mappings.TryGetValue(primary, out var existing))
        {
            if (existing != companion)
                throw new ArgumentException(
                    "Conflicting SAS missing companion relationships.");
            return;
        }
        if (!companions.Add(companion))
            throw new ArgumentException(
                "A missing companion is assigned to more than one primary.");
        mappings.Add(primary, companion);
    }

    /// <summary>
    /// Lays out a row with every numeric column first in 8-byte slots, then the character columns
    /// packed by width in column order.
    /// </summary>
    internal void FinishGeometry()
    {
        var offset = 0;
        foreach (var column in Columns)
            if (!column.IsCharacter)
            {
                column.Offset = offset;
                offset = checked(offset + 8);
            }
        // Rounding to a multiple of 8 applies only when numeric columns exist: two numerics plus
        // widths 3 and 6 end at 25, giving 32, while character widths 3 and 6 alone give 9.
        var hasNumeric = offset != 0;
        foreach (var column in Columns)
            if (column.IsCharacter)
            {
                column.Offset = offset;
                offset = checked(offset + column.Width);
            }
        RowLength = hasNumeric ? checked(offset + 7) & ~7 : offset;
        if (RowLength > Options.Limits.MaximumRowBytes)
            throw new InvalidDataException("SAS row width exceeds MaximumRowBytes.");
        // Compressed capacity adds 2 bytes per started 16-byte chunk plus 1, so RowLength 32 gives
        // 32 + 4 + 1 = 37.
        CompressedRowCapacity = Options.Compression == SasCompressionKind.None
            ? RowLength : checked(RowLength + (RowLength + 15) / 16 * 2 + 1);
        // The page holds at least 65,536 bytes and is rounded up to a multiple of 1024, so a
        // capacity of 100,000 needs 100,089 bytes and gets 100,352.
        PageSize = checked(Math.Max(65_536, CompressedRowCapacity + 89) + 1023) & ~1023;
        // Sums the buffers the writer needs at once, with fixed extras for RDC compression and for
        // any character column, and checks the total against the working-memory limit.
        var temporary = WriterResourceOptions.PooledBytes(RowLength, 1)
            + WriterResourceOptions.PooledBytes(PageSize, 1);
        if (Options.Compression != SasCompressionKind.None)
            temporary = checked(temporary + WriterResourceOptions.PooledBytes(
                CompressedRowCapacity, 1));
        if (Options.Compression == SasCompressionKind.Rdc)
            temporary = checked(temporary + 16_384);
        if (Columns.Any(static column => column.IsCharacter))
            temporary = checked(temporary + 98_304L);
        Options.Limits.RequireWorking(temporary);
        // The page-size cap is checked after the working-memory check.
        if (PageSize > 16 * 1024 * 1024)
            throw new NotSupportedException(
                "SAS page size exceeds the 16 MiB supported page budget.");
    }

    /// <summary>
    /// Requires the batch to match the planned column count, schema metadata, each field and each
    /// array type, and each array to hold at least the batch's row count.
    /// </summary>
    internal void ValidateBatch(RecordBatch batch)
    {
        if (batch.Length < 0 || batch.ColumnCount != Schema.FieldsList.Count ||
            batch.Schema.FieldsList.Count != batch.ColumnCount ||
            !WriterSchemaValidation.SameMetadata(Schema.Metadata, batch.Schema.Metadata))
            throw new ArgumentException(
                "Arrow batch shape differs from the SAS input schema.");
        for (var index = 0; index < batch.ColumnCount; ++index)
        {
            var planned = Schema.GetFieldByIndex(index);
            var current = batch.Schema.GetFieldByIndex(index);
            var array = batch.Column(index);
            if (!WriterSchemaValidation.SameField(planned, current, true)
                || !WriterSchemaValidation.SameType(
                    planned.DataType, array.Data.DataType, true)
                || array.Length < batch.Length)
                throw new ArgumentException(
                    "Arrow field types, relationships, or lengths change within the SAS input.");
        }
    }

    /// <summary>
    /// Lengths are counted in encoded bytes of the target encoding, so in UTF-8 a name of 17
    /// two-byte characters measures 34 and fails the 32-byte limit. NUL characters are always
    /// rejected, and unencodable text throws from GetByteCount.
    /// </summary>
    void ValidateText(
        string text, int maximum, string description, bool allowEmpty = true)
    {
        if ((!allowEmpty && text.Length == 0) || text.Contains('\0') ||
            Encoding.GetByteCount(text) > maximum)
            throw new ArgumentException(
                $"Invalid SAS {description}; its encoded length must not exceed {maximum} bytes.");
    }

    /// <summary>
    /// Null passes, and otherwise only DateTimeKind.Unspecified is accepted.
    /// </summary>
    static void ValidateDate(DateTime? value)
    {
        if (value is { Kind: not DateTimeKind.Unspecified })
            throw new ArgumentException(
                "SAS header timestamps must have DateTimeKind.Unspecified.");
    }

    /// <summary>
    /// Returns null when the field has no "sas.source_index" metadata. NumberStyles.None admits
    /// only plain digits, so "-1" or " 3" throws.
    /// </summary>
    static int? SourceIndex(Field field)
    {
        if (field.Metadata?.TryGetValue("sas.source_index", out var text) != true)
            return null;
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture,
            out var value))
            throw new ArgumentException("Invalid SAS source-index field metadata.");
        return value;
    }

    /// <summary>
    /// Tries the listed SAS encoding identifiers in order and returns the first whose resolved code
    /// page equals the target's, skipping any identifier whose resolution throws
    /// NotSupportedException.
    /// </summary>
    internal static byte ResolveEncodingCode(Encoding encoding)
    {
        ReadOnlySpan<byte> representable = [20, 28, 29, 30, 31, 32, 33, 34, 35, 36, 37,
            38, 39, 40, 41, 42, 43, 44, 45, 46, 47, 48, 49, 50, 51, 55, 56, 57, 58, 59,
            60, 61, 62, 63, 64, 65, 66, 67, 68, 69, 118, 125, 126, 134, 136, 140, 141,
            227, 242];
        foreach (var code in representable)
        {
            try
            {
                if (SasEncodingResolver.Resolve(code).Encoding.CodePage == encoding.CodePage)
                    return code;
            }
            catch (NotSupportedException)
            {
            }
        }
        throw new NotSupportedException(
            $"Encoding '{encoding.WebName}' has no supported SAS writer encoding identifier.");
    }
}

internal sealed class SasWriteColumn
{
    /// <summary>
    /// Both indexes are schema field positions, not output column ordinals.
    /// </summary>
    internal int PrimaryIndex { get; }
    internal int CompanionIndex { get; }
    internal Field Field { get; }
    internal bool IsCharacter { get; }
    internal string Name { get; }
    internal string Label { get; }
    internal string Format { get; }
    internal string Informat { get; }
    internal ushort FormatWidth { get; }
    internal ushort FormatDecimals { get; }
    internal ushort InformatWidth { get; }
    internal ushort InformatDecimals { get; }
    internal SasNumericTypeDeterminationMethod Semantic { get; }
    internal WriterMissingColumnPlan? Conversion { get; set; }
    internal int Offset { get; set; }
    /// <summary>
    /// Numeric columns keep the default of 8 bytes, and the plan sets character widths.
    /// </summary>
    internal int Width { get; set; } = 8;
    internal bool InferWidth { get; set; }
    internal long NullStrings { get; set; }

    /// <summary>
    /// A column with no value labels passes. Otherwise the label set must match the column's
    /// character or numeric storage, and an explicit format must name that label set after
    /// normalization, ignoring case.
    /// </summary>
    internal static void ValidateCatalogAttachment(SasWriteColumnDefinition? hint,
        bool character)
    {
        if (hint?.ValueLabels is null)
            return;
        if (hint.ValueLabels.IsCharacter != character)
            throw new ArgumentException("A SAS value-label format must match its column's numeric or character storage.");
        if (hint.Format is not null &&
            !SasValueLabelResolver.NormalizeFormatReference(hint.Format).Equals(
                SasValueLabelResolver.NormalizeFormatReference(hint.ValueLabels.Name),
                StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("An explicit SAS display format must reference its supplied value-label format name.");
    }

    internal SasWriteColumn(
        int primary,
        int companion,
        Field field,
        DataFrameColumnDescription source,
        SasWriteColumnDefinition? hint)
    {
        PrimaryIndex = primary;
        CompanionIndex = companion;
        Field = field;
        // Only String and Binary fields are stored as character data, and every other accepted
        // type is stored as numeric.
        IsCharacter = field.DataType.TypeId is ArrowTypeId.String
            or ArrowTypeId.Binary;
        ValidateCatalogAttachment(hint, IsCharacter);
        Name = hint?.Name ?? field.Name;
        Label = hint?.Label ?? source.Label ?? string.Empty;
        // Format and informat names are inherited only from SAS catalog, XPORT or authored
        // sources.
        var sasSemantic = source.SourceFormat is DataFrameSourceFormat.SasCatalog
            or DataFrameSourceFormat.SasXport or DataFrameSourceFormat.Authored;
        var valueFormat = hint?.ValueLabels is null
            ? null
            : SasCatalogWritePlan.NormalizeName(
                hint.Format?.Trim() ?? hint.ValueLabels.Name, IsCharacter);
        // Display format precedence: the value-label format, the hint format, an inherited source
        // format, then DATE, DATETIME or TIME by Arrow type, else empty. Width and decimals follow
        // the same order and default to 0.
        var normalized = SasFormatDeclaration.Normalize(valueFormat ?? hint?.Format
                ?? (sasSemantic ? source.Format : null) ?? (field.DataType.TypeId == ArrowTypeId.Date32
                    ? "DATE" : field.DataType.TypeId == ArrowTypeId.Timestamp ? "DATETIME"
                        : field.DataType.TypeId == ArrowTypeId.Duration ? "TIME" : string.Empty),
            hint?.FormatWidth ?? (sasSemantic ? source.FormatWidth : null) ?? 0,
            hint?.FormatDecimals ?? (sasSemantic ? source.FormatDecimals : null) ?? 0,
            "display format", source.SourceFormat == DataFrameSourceFormat.SasXport
                && hint?.Format is null && valueFormat is null);
        // Unlike the informat name, the informat width and decimals fall back to SAS or XPORT
        // details whatever the source format.
        var informatDeclaration = SasFormatDeclaration.Normalize(
            hint?.Informat ?? (sasSemantic ? source.Informat : null),
            hint?.InformatWidth ?? source.Sas?.InformatWidth ?? source.Xport?.InformatWidth ?? 0,
            hint?.InformatDecimals ?? source.Sas?.InformatDecimals ?? source.Xport?.InformatDecimals ?? 0,
            "informat", source.SourceFormat == DataFrameSourceFormat.SasXport
                && hint?.Informat is null);
        Format = normalized.Name;
        FormatWidth = normalized.Width;
        FormatDecimals = normalized.Decimals;
        Informat = informatDeclaration.Name;
        InformatWidth = informatDeclaration.Width;
        InformatDecimals = informatDeclaration.Decimals;
        Semantic = SasSemanticTypeResolver.Resolve(
            IsCharacter ? SasColumnStorageKind.Character
                : SasColumnStorageKind.Numeric, Format, true,
            CharacterOutput.String).Method;
        // A temporal field whose format gives no temporal meaning gets one from its type. A
        // Timestamp becomes a date only if its inherited source format resolves to a date,
        // otherwise a datetime.
        if (Semantic == SasNumericTypeDeterminationMethod.NotApplicable &&
            field.DataType.TypeId is ArrowTypeId.Date32 or ArrowTypeId.Timestamp or ArrowTypeId.Duration)
        {
            var sourceSemantic = SasSemanticTypeResolver.Resolve(
                SasColumnStorageKind.Numeric, sasSemantic ? source.Format : null, true,
                CharacterOutput.String).Method;
            Semantic = field.DataType.TypeId switch
            {
                ArrowTypeId.Date32 => SasNumericTypeDeterminationMethod.SasDateFormat,
                ArrowTypeId.Duration => SasNumericTypeDeterminationMethod.SasTimeFormat,
                _ => sourceSemantic == SasNumericTypeDeterminationMethod.SasDateFormat
                    ? sourceSemantic : SasNumericTypeDeterminationMethod.SasDateTimeFormat,
            };
        }
        if (field.DataType.TypeId is not (
            ArrowTypeId.Boolean or ArrowTypeId.Int8 or ArrowTypeId.Int16 or ArrowTypeId.Int32 or
            ArrowTypeId.Int64 or ArrowTypeId.UInt8 or ArrowTypeId.UInt16 or ArrowTypeId.UInt32 or
            ArrowTypeId.UInt64 or ArrowTypeId.Float or ArrowTypeId.Double or ArrowTypeId.String or
            ArrowTypeId.Binary or ArrowTypeId.Date32 or ArrowTypeId.Timestamp or ArrowTypeId.Duration))
            throw new NotSupportedException(
                $"Unsupported SAS Arrow input type {field.DataType.TypeId}.");
        // Any non-empty timezone is rejected.
        if (field.DataType is TimestampType { Timezone.Length: > 0 })
            throw new ArgumentException(
                "SAS timestamps have no timezone; convert explicitly before writing.");
        // A format that resolves to the wrong temporal kind still fails here, for example a
        // Duration field with a DATE format.
        if ((field.DataType.TypeId is ArrowTypeId.Date32 or ArrowTypeId.Timestamp && Semantic is not
            (SasNumericTypeDeterminationMethod.SasDateFormat
                or SasNumericTypeDeterminationMethod.SasDateTimeFormat)) ||
            (field.DataType.TypeId == ArrowTypeId.Duration &&
                Semantic != SasNumericTypeDeterminationMethod.SasTimeFormat))
            throw new ArgumentException(
                "Temporal Arrow input requires a compatible SAS display format.");
    }
}
