/*
 * Builds a complete, validated plan for writing Arrow record batches as an XPORT file, so that no
 * file bytes are produced before every input has been checked. Create first checks the options and
 * rough metadata sizes. It then binds each dataframe column description to its Arrow field and to
 * an optional missing-flag companion. Next it scans character values to size their storage, and
 * finally calls CreateMember, which lays out columns at consecutive row offsets, builds
 * descriptors and optional long-metadata entries, and checks every value against its encoded form.
 * ColumnBinding objects carry encoded text from CreateColumn to the descriptor builders. Sizes and
 * counts use checked arithmetic, so an overflow throws instead of wrapping.
 */
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;
using System.Buffers;
using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Numerics;
using System.Text;

namespace Renbetra.Sasquatch;

/// <summary>
/// Holds only constants and static methods; all planning starts in Create, and the private methods
/// depend on being called in the order Create uses.
/// </summary>
internal static class SasXportWritePlanner
{
    /// <summary>
    /// Size of each per-column descriptor built by CreateNamestr. A member's namestr section is
    /// column count times this, so 3 columns give 420 bytes before AlignRecord pads them.
    /// </summary>
    internal const int NamestrLength = 140;
    /// <summary>
    /// Cap on one member's summed long-metadata entries, checked in CreateMember after every entry
    /// has been built.
    /// </summary>
    private const int MaximumSectionBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Inclusive year range accepted by EncodeTimestamp; its pattern keeps only two year digits, so
    /// only a single hundred-year span can be written without ambiguity.
    /// </summary>
    private const int TimestampWindowStart = 1920;
    private const int TimestampWindowEnd = 2019;

    /// <summary>
    /// Validates options and members, then runs two passes in order: a character scan for every
    /// member, then member planning. Any invalid input throws an ArgumentException or
    /// NotSupportedException, and no partial plan is returned. The returned totals combine header,
    /// metadata and observation bytes.
    /// </summary>
    public static SasXportWritePlan Create(
        IReadOnlyList<SasXportWriteMember> inputs,
        SasXportWriterOptions options,
        IProgress<SasXportProgress> progress,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(options);
        // Rebinds options to a snapshot of its limits, so every later limit check in this call,
        // including the RequireWorking charges, reads from that copy.
        options = options.WithResources(options.Limits.Snapshot());
        // An empty member list would describe a file with no datasets, so at least one member is
        // demanded before any other work.
        if (inputs.Count == 0) throw new ArgumentException("At least one XPORT member is required.", nameof(inputs));
        if (!Enum.IsDefined(options.Version)) throw new ArgumentOutOfRangeException(nameof(options), "The XPORT version is not defined.");
        if (!Enum.IsDefined(options.TextOverflowPolicy)) throw new ArgumentOutOfRangeException(nameof(options), "The text-overflow policy is not defined.");

        // All text below is encoded with this strict copy, so a character the target encoding
        // cannot hold throws instead of being replaced silently.
        var encoding = CloneStrictEncoding(options.TextEncoding);
        long totalRows = 0;
        // Rough size estimate: 512 per member, plus schema metadata, plus 512 and two bytes per
        // name or label character for each column. Example: columns "AGE" labelled "Patient age"
        // and "NAME" with no label add 540 + 520 = 1060, so that member costs 1572 plus its schema
        // bytes.
        long totalMetadataBytes = checked(inputs.Count * 512L);
        for (var memberIndex = 0; memberIndex < inputs.Count; memberIndex++)
        {
            var input = inputs[memberIndex] ?? throw new ArgumentException("An XPORT member cannot be null.", nameof(inputs));
            // Rows are totalled from the descriptions for progress reporting; CreateMember later
            // throws if a description disagrees with its batch length.
            totalRows = checked(totalRows + input.Description.LogicalRowCount);
            totalMetadataBytes = checked(totalMetadataBytes + WriterSchemaValidation.GetMetadataBytes(input.Batch.Schema));
            foreach (var column in input.Description.Columns)
                totalMetadataBytes = checked(totalMetadataBytes
                    + 512L
                    + 2L * (column.Name.Length + (column.Label?.Length ?? 0)));
            // The check sits inside the loop, so it throws at the first member that pushes the
            // running total past the limit.
            if (totalMetadataBytes > options.Limits.MaximumMetadataBytes)
                throw new ArgumentException("XPORT member metadata exceeds MaximumMetadataBytes.", nameof(inputs));
            WriterSchemaValidation.ValidateBatch(input.Batch.Schema, input.Batch, options.Limits.MaximumRowBytes, cancellationToken);
        }
        // Capacity is only a starting guess of two diagnostics per member; the list grows as
        // needed.
        var diagnostics = new List<SasXportDiagnostic>(inputs.Count * 2);
        // File-header text fields pass a null member index, so any truncation diagnostic they
        // raise is file-level and appears before all member diagnostics.
        var libraryName = EncodeFixed(options.LibraryName, 8, "library name",
            options.TextOverflowPolicy, encoding, diagnostics, null);
        var creatorRelease = EncodeFixed(options.CreatorRelease, 8,
            "creator release", options.TextOverflowPolicy, encoding, diagnostics, null);
        var creatorOperatingSystem = EncodeFixed(options.CreatorOperatingSystem, 8,
            "creator operating-system token", options.TextOverflowPolicy, encoding, diagnostics, null);
        var creationTimestamp = EncodeTimestamp(options.CreationTime, nameof(options.CreationTime));
        // A missing modification time falls back to the creation time; if both are null, both
        // timestamps encode as empty arrays.
        var modificationTimestamp = EncodeTimestamp(options.ModificationTime ?? options.CreationTime, nameof(options.ModificationTime));
        var columnsByMember = new ColumnBinding[inputs.Count][];
        for (var memberIndex = 0; memberIndex < inputs.Count; memberIndex++)
        {
            var input = inputs[memberIndex];
            // Binding and type checks run for every member before scanning, because the scan casts
            // character arrays to StringArray or BinaryArray and relies on those types being
            // confirmed.
            var bindings = BindColumns(input.Description, input.Batch, memberIndex, options.MissingValueConversion);
            foreach (var binding in bindings) ValidateSupportedType(binding.Description, binding.Array);
            columnsByMember[memberIndex] = bindings;
        }

        // Marks the start of the first validation step (character scanning) with no member yet
        // active and zero rows processed.
        progress?.Report(new SasXportProgress(
            SasXportProgressPhase.ValidatingOutput, 1, 2, -1, inputs.Count,
            0, -1, 0, totalRows, 0, -1));
        // Scan results are indexed by member and handed to CreateMember, which uses the per-column
        // maxima as default character widths.
        var characterScans = new CharacterScanResult[inputs.Count];
        long scannedRows = 0;
        long lastScanReportTimestamp = Stopwatch.GetTimestamp();
        for (var memberIndex = 0; memberIndex < inputs.Count; memberIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            characterScans[memberIndex] = ScanCharacterGeometry(columnsByMember[memberIndex],
                inputs[memberIndex].Batch.Length, encoding, options.Limits, progress, memberIndex, inputs.Count,
                totalRows, scannedRows, ref lastScanReportTimestamp, cancellationToken);
            // scannedRows offsets each member's progress so reported row positions keep rising
            // across members.
            scannedRows = checked(scannedRows + inputs[memberIndex].Batch.Length);
        }
        // Marks the scan step as finished, with every row counted.
        progress?.Report(new SasXportProgress(
            SasXportProgressPhase.ValidatingOutput, 1, 2, inputs.Count - 1, inputs.Count,
            0, -1, totalRows, totalRows, 0, -1));

        progress?.Report(new SasXportProgress(
            SasXportProgressPhase.ValidatingOutput, 2, 2, -1, inputs.Count,
            0, -1, 0, totalRows, 0, -1));
        var members = new SasXportMemberWritePlan[inputs.Count];
        // Member names are compared after encoding and truncation, ignoring case, so "Demo" and
        // "DEMO", or two long names cut to the same 8-byte prefix, collide.
        var normalizedMemberNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long completedRows = 0;
        // Starts the byte total at 240, the file-level bytes counted before any member; each
        // member's BytesWritten is then added.
        long metadataUnits = 240;
        long lastMetadataReportTimestamp = Stopwatch.GetTimestamp();
        for (var memberIndex = 0; memberIndex < members.Length; memberIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Members are planned strictly in order; precedingRows lets each member's progress
            // reports continue from the rows already completed.
            var member = CreateMember(inputs[memberIndex], columnsByMember[memberIndex], characterScans[memberIndex],
                memberIndex, options, encoding, progress, inputs.Count, totalRows, completedRows,
                ref lastMetadataReportTimestamp, cancellationToken);
            // HashSet.Add returns false for a name already seen, which is turned into an exception
            // naming the effective name.
            if (!normalizedMemberNames.Add(encoding.GetString(member.MemberName)))
            {
                throw new ArgumentException(
                    $"XPORT member name '{member.EffectiveName}' collides after dialect encoding and truncation.", nameof(inputs));
            }
            members[memberIndex] = member;
            completedRows = checked(completedRows + member.RowCount);
            metadataUnits = checked(metadataUnits + member.BytesWritten);
            diagnostics.AddRange(member.Diagnostics);
        }
        // Integer division into 80-byte records; any remainder would be dropped, so the count is
        // exact only when the total is a multiple of 80.
        var metadataRecords = metadataUnits / 80;
        progress?.Report(new SasXportProgress(
            SasXportProgressPhase.ValidatingOutput, 2, 2, members.Length - 1, members.Length,
            metadataRecords, metadataRecords, totalRows, totalRows, metadataUnits, metadataUnits));

        // The plan exposes diagnostics as a read-only copy taken here, so later changes to the
        // local list do not reach it.
        return new SasXportWritePlan
        {
            Version = options.Version,
            Encoding = encoding,
            LibraryName = libraryName,
            CreatorRelease = creatorRelease,
            CreatorOperatingSystem = creatorOperatingSystem,
            CreationTimestamp = creationTimestamp,
            ModificationTimestamp = modificationTimestamp,
            Members = members,
            TotalRows = totalRows,
            TotalRecords = metadataRecords,
            TotalBytes = metadataUnits,
            Diagnostics = Array.AsReadOnly(diagnostics.ToArray())
        };
    }

    /// <summary>
    /// Plans one member: chooses and encodes its name, lays out columns at running offsets, picks
    /// the long-metadata section kind, validates every value, then computes the member's total byte
    /// count. The bindings are changed as a side effect, because CreateColumn stores encoded text
    /// on them for later use.
    /// </summary>
    private static SasXportMemberWritePlan CreateMember(
        SasXportWriteMember input,
        ColumnBinding[] bindings,
        CharacterScanResult characterScan,
        int memberIndex,
        SasXportWriterOptions options,
        Encoding encoding,
        IProgress<SasXportProgress> progress,
        int memberCount,
        long totalRows,
        long precedingRows,
        ref long lastReportTimestamp,
        CancellationToken cancellationToken)
    {
        var description = input.Description;
        var batch = input.Batch;
        // Descriptions and batches must agree on row count, because offsets, candidates and the
        // byte count all use batch.Length.
        if (description.LogicalRowCount != batch.Length)
            throw new ArgumentException($"Member {memberIndex} describes {description.LogicalRowCount} rows but its batch contains {batch.Length}.", nameof(input));
        // Column numbers are written as 16-bit values in descriptors, so more than 65535 columns
        // cannot be numbered.
        if (description.Columns.Count > ushort.MaxValue)
            throw new ArgumentException($"Member {memberIndex} has more than {ushort.MaxValue} XPORT variables.", nameof(input));
        var diagnostics = new List<SasXportDiagnostic>(4);
        // A name counts as generated only when both the member input and the description lack a
        // non-blank name; only then is a MemberNameGenerated diagnostic raised.
        var nameWasGenerated = string.IsNullOrWhiteSpace(input.MemberName)
            && string.IsNullOrWhiteSpace(description.Name);
        // Name precedence: input.MemberName, then description.Name, then "DATA" plus the one-based
        // position, so the first unnamed member becomes DATA1.
        var authoredName = string.IsNullOrWhiteSpace(input.MemberName)
            ? string.IsNullOrWhiteSpace(description.Name) ? "DATA" + (memberIndex + 1).ToString(CultureInfo.InvariantCulture) : description.Name
            : input.MemberName;
        if (nameWasGenerated)
            diagnostics.Add(new SasXportDiagnostic("MemberNameGenerated",
                $"Generated member name '{authoredName}' because no authored member name was supplied.", MemberIndex: memberIndex));
        // Version 8 allows 32-byte member names; every other version is held to 8 bytes.
        var nameLength = options.Version == SasXportVersion.Version8 ? 32 : 8;
        var memberName = EncodeFixed(authoredName, nameLength, "member name",
            options.TextOverflowPolicy, encoding, diagnostics, memberIndex);
        // An encoded name with zero bytes cannot identify a member, so it is rejected instead of
        // written blank.
        if (memberName.Length == 0)
            throw new ArgumentException($"Member {memberIndex} has an empty encoded name.", nameof(input));
        var memberLabel = EncodeFixed(description.Label ?? string.Empty, 40, "member label",
            options.TextOverflowPolicy, encoding, diagnostics, memberIndex);

        var columns = new SasXportColumnWritePlan[bindings.Length];
        var effectiveColumnNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Running byte position within one observation row; each column starts where the previous
        // column's storage ends.
        var offset = 0;
        var maximumUtf8ByteLength = characterScan.MaximumUtf8ByteLength;
        var longSectionRequired = false;
        var temporalSectionRequired = false;
        for (var columnIndex = 0; columnIndex < bindings.Length; columnIndex++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var binding = bindings[columnIndex];
            // CreateColumn must run before the collision check below, because it fills
            // binding.LongNameBytes, which that check decodes.
            var column = CreateColumn(binding, columnIndex, memberIndex, offset, options, encoding, diagnostics,
                characterScan.MaximumEncodedLengths[columnIndex]);
            // Example: storage widths 8, 20 and 8 give offsets 0, 8 and 28 and a final row width
            // of 36.
            offset = checked(offset + column.StorageWidth);
            if (offset > options.Limits.MaximumRowBytes)
                throw new ArgumentException($"Member {memberIndex} row width exceeds MaximumRowBytes.", nameof(input));
            // Column names are compared after encoding and truncation, ignoring case, so two names
            // sharing a truncated prefix are rejected.
            var normalizedColumnName = encoding.GetString(binding.LongNameBytes);
            if (!effectiveColumnNames.Add(normalizedColumnName))
                throw new ArgumentException(
                    $"Member {memberIndex} column '{binding.Description.Name}' collides after dialect encoding and truncation.", nameof(input));
            longSectionRequired |= binding.NeedsLongNameOrLabel;
            temporalSectionRequired |= binding.NeedsLongFormatOrInformat;
            columns[columnIndex] = column;
        }

        // Version 5 never writes long metadata. Otherwise any column needing a long format or
        // informat selects LabelV9, any long name or label alone selects LabelV8, and none selects
        // no section. Both Needs flags are set only for Version 8, so other versions end with
        // None.
        var labelSection = options.Version == SasXportVersion.Version5
            ? SasXportLabelSectionKind.None
            : temporalSectionRequired
                ? SasXportLabelSectionKind.LabelV9
                : longSectionRequired
                    ? SasXportLabelSectionKind.LabelV8
                    : SasXportLabelSectionKind.None;
        // With no stored bytes per row, the row count could not be recovered from the data, so
        // rows with zero width are rejected.
        if (offset == 0 && batch.Length != 0)
            throw new NotSupportedException($"Member {memberIndex} has rows but no stored columns; XPORT cannot delimit zero-width observations.");

        // Charges the working budget for one row buffer of at least one byte and, when string
        // values exist, a char scratch big enough to decode the longest UTF-8 value. The second
        // argument matches the byte and char element sizes.
        var workingBytes = WriterResourceOptions.PooledBytes(Math.Max(1, offset), 1);
        if (maximumUtf8ByteLength > 0)
            workingBytes = checked(workingBytes + WriterResourceOptions.PooledBytes(
                XportWriterBytes.StrictUtf8.GetMaxCharCount(maximumUtf8ByteLength), 2));
        options.Limits.RequireWorking(workingBytes);

        // Value validation runs only after all columns exist, because it walks every column of
        // each row together.
        var (valueCharacterTruncations, roundedValues) = ValidateValues(columns, batch.Length, memberIndex, diagnostics,
            progress, memberCount, totalRows, precedingRows, characterScan.MaximumUtf8ByteLength,
            ref lastReportTimestamp, cancellationToken);
        var longMetadataCount = 0;
        for (var index = 0; index < columns.Length; index++)
        {
            // Columns get an entry only for the reasons the chosen section covers: LabelV8 takes
            // long names or labels, and LabelV9 also takes long formats or informats.
            var requiresLongMetadata = labelSection switch
            {
                SasXportLabelSectionKind.LabelV8 => bindings[index].NeedsLongNameOrLabel,
                SasXportLabelSectionKind.LabelV9 => bindings[index].NeedsLongNameOrLabel
                    || bindings[index].NeedsLongFormatOrInformat,
                _ => false
            };
            columns[index].LongMetadata = requiresLongMetadata
                ? CreateLongMetadata(bindings[index], index, labelSection)
                : Array.Empty<byte>();
            if (requiresLongMetadata) ++longMetadataCount;
        }
        // Long arithmetic keeps the product safe even at 65535 columns.
        var namestrSectionBytes = checked(columns.Length * (long)NamestrLength);
        var longMetadataBytes = 0L;
        foreach (var column in columns)
            longMetadataBytes = checked(longMetadataBytes + column.LongMetadata.Length);
        // The limit applies to unpadded entry bytes, checked before AlignRecord padding is added.
        if (longMetadataBytes > MaximumSectionBytes)
            throw new ArgumentException($"Member {memberIndex} long-metadata section exceeds the {MaximumSectionBytes}-byte safety limit.", nameof(input));
        var rowBytes = checked(batch.Length * (long)offset);
        // Only Version 5 needs trailing-space counting, because V5 row counts are inferred from
        // observation geometry rather than stored.
        var trailingObservationSpaces = options.Version == SasXportVersion.Version5
            ? CountTrailingObservationSpaces(columns, offset, batch.Length, maximumUtf8ByteLength)
            : 0;
        // Total member bytes are a 400-byte fixed part, the padded namestr section, an 80-byte
        // header plus the padded entries when a long section exists, another 80-byte header, and
        // the padded observation rows.
        var bytesWritten = checked(400L
            + XportWriterBytes.AlignRecord(namestrSectionBytes)
            + (labelSection == SasXportLabelSectionKind.None
                ? 0L
                : checked(80L + XportWriterBytes.AlignRecord(longMetadataBytes)))
            + 80L
            + XportWriterBytes.AlignRecord(rowBytes));
        // For V5 this lists every row count a reader could derive from the observation bytes;
        // other versions get no candidates.
        var candidates = options.Version == SasXportVersion.Version5
            ? GetV5RowCountCandidates(rowBytes, offset, batch.Length, trailingObservationSpaces)
            : Array.Empty<SasXportRowCountCandidate>();
        if (candidates.Length != 0)
        {
            // The diagnostic reports the range of readable row counts, which
            // GetV5RowCountCandidates guarantees includes the count actually written.
            diagnostics.Add(new SasXportDiagnostic("V5RowCountCandidates",
                $"V5 has no exact observation count; this member writes {batch.Length} rows and its " +
                $"geometry is compatible with {candidates.Min(candidate => candidate.RowCount)} through " +
                $"{candidates.Max(candidate => candidate.RowCount)} rows.",
                MemberIndex: memberIndex));
        }
        // Object-initializer assignments run in textual order, so the DataSetType truncation
        // diagnostic is added before MetadataFieldsTruncated counts TextTruncated entries and
        // before Diagnostics is copied.
        var member = new SasXportMemberWritePlan
        {
            Input = input,
            EffectiveName = encoding.GetString(memberName),
            MemberName = memberName,
            MemberLabel = memberLabel,
            DataSetType = EncodeFixed(input.DataSetType ?? string.Empty, 8,
                "dataset type", options.TextOverflowPolicy, encoding, diagnostics, memberIndex),
            Columns = columns,
            LabelSection = labelSection,
            LongMetadataCount = longMetadataCount,
            RowWidth = offset,
            RowCount = batch.Length,
            MaximumUtf8ByteLength = maximumUtf8ByteLength,
            BytesWritten = bytesWritten,
            V5RowCountCandidates = candidates,
            NumericValuesRounded = roundedValues,
            CharacterValuesTruncated = valueCharacterTruncations,
            MetadataFieldsTruncated = diagnostics.Count(diagnostic => diagnostic.Code == "TextTruncated"),
            Diagnostics = Array.AsReadOnly(diagnostics.ToArray())
        };
        return member;
    }

    /// <summary>
    /// Matches description columns, in order, to the non-flag Arrow fields, and attaches an
    /// optional missing-flag companion to each. Companions come from explicit index pairs in
    /// conversion, or from fields whose metadata names a source column; flag fields may appear
    /// anywhere in the schema.
    /// </summary>
    private static ColumnBinding[] BindColumns(DataFrameDescription description, RecordBatch batch, int memberIndex,
        MissingValueConversionOptions conversion)
    {
        // Schema field count and batch column count must agree, because fields and arrays are read
        // by the same index below.
        if (batch.Schema.FieldsList.Count != batch.ColumnCount)
            throw new ArgumentException($"Member {memberIndex} has inconsistent Arrow schema geometry.", nameof(batch));
        var fieldCount = batch.Schema.FieldsList.Count;
        // Maps a source column name to its companion field index, ignoring case, taken from schema
        // metadata.
        var names = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var flagFields = new bool[fieldCount];
        var missingByColumn = new Dictionary<int, int>();
        // Explicit pairs map a source field index to a flag field index. The uint casts reject
        // negatives along with out-of-range values, and a flag already claimed by an earlier pair
        // is refused.
        foreach (var pair in conversion.MissingColumns ?? new Dictionary<int, int>())
        {
            if ((uint)pair.Key >= fieldCount || (uint)pair.Value >= fieldCount || pair.Key == pair.Value || flagFields[pair.Value])
                throw new ArgumentException("Missing companion indexes must identify distinct, unique fields.", nameof(conversion));
            missingByColumn.Add(pair.Key, pair.Value);
            flagFields[pair.Value] = true;
        }
        // Runs before the metadata pass, so it only rejects explicit sources that are explicit
        // flags themselves.
        if (missingByColumn.Keys.Any(index => flagFields[index]))
            throw new ArgumentException("A missing companion cannot itself have a companion.", nameof(conversion));
        // Any field carrying sas.missing_flag_for becomes a flag field; two flags naming the same
        // source, ignoring case, throw.
        for (var index = 0; index < fieldCount; index++)
        {
            var candidateField = batch.Schema.FieldsList[index];
            if (candidateField.HasMetadata
                && candidateField.Metadata.TryGetValue("sas.missing_flag_for", out var source))
            {
                if (string.IsNullOrWhiteSpace(source) || !names.TryAdd(source, index))
                    throw new ArgumentException($"Member {memberIndex} has a duplicate or empty authoritative missing companion.", nameof(batch));
                flagFields[index] = true;
            }
        }
        // Every flag, explicit or from metadata, must be a nullable UTF-8 string field backed by a
        // StringArray, because it is later cast to StringArray.
        for (var index = 0; index < fieldCount; index++)
        {
            var candidateField = batch.Schema.FieldsList[index];
            if (!flagFields[index]) continue;
            if (!candidateField.IsNullable || candidateField.DataType.TypeId != ArrowTypeId.String || batch.Column(index) is not StringArray)
                throw new ArgumentException($"Missing companion field '{candidateField.Name}' must be nullable Arrow UTF-8.", nameof(batch));
        }
        // A metadata companion must name a described column; a reference to an unknown name throws
        // here instead of being silently left unused.
        foreach (var sourceName in names.Keys)
            if (!description.Columns.Any(column => string.Equals(
                column.Name, sourceName, StringComparison.OrdinalIgnoreCase)))
                throw new ArgumentException($"Member {memberIndex} missing companion references unknown source '{sourceName}'.", nameof(batch));

        // Walk example: fields [AGE, AGE_FLAG marked for AGE, NAME] with description [AGE, NAME].
        // AGE binds field 0, field 1 is skipped as a flag, NAME binds field 2, and batchIndex ends
        // at 3.
        var bindings = new ColumnBinding[description.Columns.Count];
        var seenMissing = new HashSet<int>();
        var batchIndex = 0;
        for (var description_index = 0; description_index < description.Columns.Count; description_index++)
        {
            // Skips flag fields, so batchIndex always points at the next data field.
            while (batchIndex < fieldCount && flagFields[batchIndex])
                ++batchIndex;
            if (batchIndex >= fieldCount)
                throw new ArgumentException($"Member {memberIndex} Arrow batch omits source column {description_index}.", nameof(batch));
            var dataColumn = description.Columns[description_index];
            var field = batch.Schema.FieldsList[batchIndex];
            var array = batch.Column(batchIndex);
            // Field names must match exactly, case included, and both the field type and the
            // array's data type must match the description.
            if (!string.Equals(field.Name, dataColumn.Name, StringComparison.Ordinal)
                || !ArrowTypesMatch(dataColumn.ArrowType, field.DataType)
                || !ArrowTypesMatch(dataColumn.ArrowType, array.Data.DataType))
            {
                throw new ArgumentException($"Member {memberIndex} source field {description_index} must exactly match description " +
                    $"column '{dataColumn.Name}' and type '{dataColumn.ArrowType}'.", nameof(batch));
            }
            // An explicit pair wins over a metadata pair for the same column, but only when the
            // two agree or metadata gives none.
            var missingIndex = names.TryGetValue(dataColumn.Name, out var inferred) ? inferred : (int?)null;
            var explicitMissingIndex = missingByColumn.TryGetValue(batchIndex, out var explicitIndex) ? explicitIndex : (int?)null;
            if (explicitMissingIndex.HasValue)
            {
                if (missingIndex.HasValue && missingIndex.GetValueOrDefault() != explicitMissingIndex.GetValueOrDefault())
                    throw new ArgumentException("Schema and explicit missing-column relationships disagree.", nameof(conversion));
                missingIndex = explicitMissingIndex;
            }
            // Each companion may serve only one column; seenMissing also feeds the completeness
            // check below.
            if (missingIndex.HasValue && !seenMissing.Add(missingIndex.GetValueOrDefault()))
                throw new ArgumentException("A missing companion cannot be reused by another column.", nameof(batch));
            bindings[description_index] = new ColumnBinding(dataColumn, field, array,
                missingIndex.HasValue ? (StringArray)batch.Column(missingIndex.GetValueOrDefault()) : null);
            ++batchIndex;
        }
        // Trailing flags after the last data field are skipped, so that only undescribed data
        // fields leave batchIndex short of fieldCount.
        while (batchIndex < fieldCount && flagFields[batchIndex])
            ++batchIndex;
        // Fails if data fields remain unbound or if any flag field was never attached to a column.
        if (batchIndex != fieldCount || seenMissing.Count != flagFields.Count(isFlag => isFlag))
            throw new ArgumentException($"Member {memberIndex} Arrow batch contains fields not described by its dataframe.", nameof(batch));
        return bindings;
    }

    /// <summary>
    /// Encodes a column's names, label, format and informat into both the short fixed-width forms
    /// and the long forms, records on the binding whether long metadata is needed, picks the
    /// storage width, and builds the namestr descriptor. The binding's byte properties are set here
    /// and read later by CreateMember.
    /// </summary>
    private static SasXportColumnWritePlan CreateColumn(ColumnBinding binding, int columnIndex, int memberIndex, int offset,
        SasXportWriterOptions options, Encoding encoding, List<SasXportDiagnostic> diagnostics, int maximumEncodedValueLength)
    {
        // The long name follows the overflow policy and may throw or raise a diagnostic; the
        // 8-byte short name is cut to a prefix silently.
        var nameWidth = options.Version == SasXportVersion.Version8 ? 32 : 8;
        binding.LongNameBytes = EncodeFixed(binding.Description.Name, nameWidth, "column name",
            options.TextOverflowPolicy, encoding, diagnostics, memberIndex, columnIndex);
        binding.ShortNameBytes = EncodePrefix(binding.Description.Name, 8, encoding);
        // Labels allow 65535 bytes in Version 8, the most a 16-bit length field can hold, and 40
        // bytes otherwise; the short label is always a silent 40-byte prefix.
        var labelWidth = options.Version == SasXportVersion.Version8 ? 65535 : 40;
        binding.LabelBytes = EncodeFixed(binding.Description.Label ?? string.Empty, labelWidth, "column label",
            options.TextOverflowPolicy, encoding, diagnostics, memberIndex, columnIndex);
        binding.ShortLabelBytes = EncodePrefix(binding.Description.Label ?? string.Empty, 40, encoding);
        // Without an explicit format, timestamps default to DATETIME and durations to TIME; other
        // types get an empty format.
        var formatName = binding.Description.Format ?? GetDefaultFormat(binding.Description);
        var informatName = binding.Description.Informat ?? string.Empty;
        // A format name containing a dot is treated as explicit, so its missing width and decimals
        // default to 0 instead of the type defaults (20 or 15 width, 6 decimals).
        var explicitNonSasFormat = formatName.Contains('.');
        binding.Format = SasFormatDeclaration.Normalize(formatName, binding.Description.FormatWidth
            ?? (explicitNonSasFormat ? 0 : GetDefaultFormatWidth(binding.Description)),
            binding.Description.FormatDecimals ?? (explicitNonSasFormat ? 0 : GetDefaultFormatDecimals(binding.Description)),
            "XPORT display format", true);
        // Informat width and decimals come from the Sas options first, then Xport, then 0.
        binding.Informat = SasFormatDeclaration.Normalize(informatName,
            binding.Description.Sas?.InformatWidth ?? binding.Description.Xport?.InformatWidth ?? 0,
            binding.Description.Sas?.InformatDecimals ?? binding.Description.Xport?.InformatDecimals ?? 0,
            "XPORT informat", true);
        var formatLimit = options.Version == SasXportVersion.Version8 ? 65535 : 8;
        // Long format and informat bytes encode the raw names given, while the short 8-byte forms
        // below use the names after Normalize.
        binding.FormatBytes = EncodeFixed(formatName, formatLimit, "format description",
            options.TextOverflowPolicy, encoding, diagnostics, memberIndex, columnIndex);
        binding.InformatBytes = EncodeFixed(informatName, formatLimit, "informat description",
            options.TextOverflowPolicy, encoding, diagnostics, memberIndex, columnIndex);
        binding.ShortFormatBytes = EncodePrefix(binding.Format.Name, 8, encoding);
        binding.ShortInformatBytes = EncodePrefix(binding.Informat.Name, 8, encoding);
        // Only Version 8 flags long metadata: a name over 8 bytes or a label over 40 bytes needs a
        // long-name entry.
        binding.NeedsLongNameOrLabel = options.Version == SasXportVersion.Version8
            && (binding.LongNameBytes.Length > 8
                || binding.LabelBytes.Length > 40);
        binding.NeedsLongFormatOrInformat = options.Version == SasXportVersion.Version8
            && (binding.FormatBytes.Length > 8
                || binding.InformatBytes.Length > 8);
        // Numeric columns always take 8 bytes. Character columns use their declared StorageLength,
        // or else the longest encoded value seen in the scan, at least 1, so an all-empty column
        // still gets one byte.
        var storageWidth = binding.Description.StorageKind == SasColumnStorageKind.Character
            ? binding.Description.StorageLength ?? Math.Max(1, maximumEncodedValueLength)
            : 8;
        // Width must fit the 16-bit length field in the namestr; zero or negative declared lengths
        // are rejected too.
        if (storageWidth <= 0 || storageWidth > ushort.MaxValue)
            throw new ArgumentException($"Member {memberIndex} column '{binding.Description.Name}' has invalid XPORT storage width {storageWidth}.");
        var namestr = CreateNamestr(binding, columnIndex, offset, storageWidth, options.Version);
        // A timestamp column stores days instead of date-time values when its type determination
        // method is SasDateFormat, or when its format resolves to that method.
        var timestampStoresDays = binding.Description.ArrowType.TypeId == ArrowTypeId.Timestamp
            && (binding.Description.TypeDetermination?.Method == SasNumericTypeDeterminationMethod.SasDateFormat
                || SasSemanticTypeResolver.Resolve(SasColumnStorageKind.Numeric, binding.Description.Format,
                    true, CharacterOutput.String).Item2 == SasNumericTypeDeterminationMethod.SasDateFormat);
        return new SasXportColumnWritePlan
        {
            ColumnIndex = columnIndex,
            Description = binding.Description,
            Array = binding.Array,
            MissingFlags = binding.MissingFlags,
            Encoding = encoding,
            TextEncoder = encoding.GetEncoder(),
            OverflowPolicy = options.TextOverflowPolicy,
            Offset = offset,
            StorageWidth = storageWidth,
            TimestampStoresDays = timestampStoresDays,
            Namestr = namestr,
            LongMetadata = Array.Empty<byte>()
        };
    }

    /// <summary>
    /// Checks every value of every row before any output exists. It enforces missing-flag rules,
    /// counts or rejects character overflow, and proves each numeric value encodes and decodes back
    /// into its Arrow type. It returns summed truncation and rounding counts, and adds one
    /// diagnostic per affected column.
    /// </summary>
    private static (long ValueCharacterTruncations, long RoundedValues) ValidateValues(SasXportColumnWritePlan[] columns,
        int rowCount, int memberIndex, List<SasXportDiagnostic> diagnostics, IProgress<SasXportProgress> progress,
        int memberCount, long totalRows, long precedingRows, int maximumUtf8,
        ref long lastReportTimestamp, CancellationToken cancellationToken)
    {
        var truncations = new long[columns.Length];
        var rounds = new long[columns.Length];
        // The scratch buffer is sized by the longest UTF-8 value found in the scan, so it can
        // decode any string value of this member; no string data means no buffer.
        var characterScratch = maximumUtf8 == 0
            ? null
            : ArrayPool<char>.Shared.Rent(XportWriterBytes.StrictUtf8.GetMaxCharCount(maximumUtf8));
        try
        {
        // One 8-byte buffer receives each encoded numeric value in turn, so no allocation happens
        // per value.
        Span<byte> numericBytes = stackalloc byte[8];
        for (var row = 0; row < rowCount; row++)
        {
            // Cancellation is checked at rows 0, 4096, 8192 and so on, which keeps the check off
            // the per-row path.
            if ((row & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
            foreach (var column in columns)
            {
                // Tag 0 means no flag; otherwise only '.', '_' and 'A' through 'Z' are accepted.
                var missing = column.GetMissingTag(row);
                var missingIsValid = missing is 0 or (byte)'.' or (byte)'_' or >= (byte)'A' and <= (byte)'Z';
                if (!missingIsValid)
                {
                    throw new ArgumentException($"Member {memberIndex} column '{column.Description.Name}' row {row} " +
                        "has an invalid missing flag; allowed values are '.', '._', and '.A' through '.Z'.");
                }
                var arrowMissing = column.Array.IsNull(row);
                // A flag describes why a value is missing, so it may only sit on a null primary
                // value.
                if (missing != 0 && !arrowMissing)
                {
                    throw new ArgumentException($"Member {memberIndex} column '{column.Description.Name}' row {row} " +
                        "has a missing flag but its primary value is not null.");
                }
                if (column.Description.StorageKind == SasColumnStorageKind.Character)
                {
                    // Missing flags are only allowed on numeric columns.
                    if (missing != 0)
                        throw new ArgumentException($"Member {memberIndex} character column '{column.Description.Name}' must not contain missing flags.");
                    // Null character values are never measured; only non-null values can overflow
                    // the storage width.
                    if (!arrowMissing && CharacterWouldTruncate(column, row, characterScratch))
                    {
                        if (column.OverflowPolicy == SasXportTextOverflowPolicy.Throw)
                        {
                            throw new ArgumentException($"Member {memberIndex} column '{column.Description.Name}' row {row} " +
                                $"exceeds its {column.StorageWidth}-byte XPORT width.");
                        }
                        ++truncations[column.ColumnIndex];
                    }
                    continue;
                }
                // Null numerics need no encoding check and cannot round.
                if (arrowMissing) continue;
                double rawValue;
                try
                {
                    // GetNumericValue may overflow when converting the source value; that is
                    // reported as a bad value at its row.
                    rawValue = column.GetNumericValue(row);
                }
                catch (OverflowException exception)
                {
                    throw new ArgumentException(
                        $"Member {memberIndex} column '{column.Description.Name}' row {row} " +
                        "cannot be converted to an XPORT numeric value.", exception);
                }
                // TryEncode fails for values the XPORT numeric form cannot hold, and its status is
                // included in the message.
                if (!XportNumericCodec.TryEncode(rawValue, numericBytes, out var encodingStatus))
                {
                    throw new ArgumentException($"Member {memberIndex} column '{column.Description.Name}' row {row} " +
                        $"has an XPORT-unrepresentable numeric value ({encodingStatus}).");
                }
                // Validation uses the decoded value, so later checks see exactly what a reader
                // would see.
                var encodedValue = XportNumericCodec.Decode(numericBytes).Value;
                // Timestamps and durations must convert back to microseconds after encoding; other
                // types always pass.
                if (!CanMaterializeSemanticValue(column, encodedValue))
                {
                    throw new ArgumentException(
                        $"Member {memberIndex} column '{column.Description.Name}' row {row} " +
                        "cannot be materialized in its semantic Arrow type after XPORT conversion.");
                }
                // A value is counted once as rounded, whether the codec rounded it or converting
                // back fails to reproduce the source.
                if (encodingStatus == XportNumericEncodingStatus.Rounded
                    || SourceConversionRounded(column, row, encodedValue))
                    ++rounds[column.ColumnIndex];
            }
            // Progress is considered only on rows that are multiples of 4096, and reported at most
            // once per 100 ms of elapsed time.
            if (progress is not null && (row & 4095) == 0
                && Stopwatch.GetElapsedTime(lastReportTimestamp).TotalMilliseconds >= 100)
            {
                lastReportTimestamp = Stopwatch.GetTimestamp();
                progress.Report(new SasXportProgress(SasXportProgressPhase.ValidatingOutput,
                    2, 2, memberIndex, memberCount, 0, -1,
                    checked(precedingRows + row + 1), totalRows, 0, -1));
            }
        }
        }
        finally
        {
            // The rented scratch is returned even when validation throws.
            if (characterScratch is not null) ArrayPool<char>.Shared.Return(characterScratch);
        }
        // Per-column counts are summed for the member totals, and a diagnostic is added only for
        // columns with a nonzero count.
        var totalCharacter = 0L;
        var totalRounded = 0L;
        for (var index = 0; index < columns.Length; index++)
        {
            totalCharacter = checked(totalCharacter + truncations[index]);
            totalRounded = checked(totalRounded + rounds[index]);
            if (truncations[index] > 0) diagnostics.Add(new SasXportDiagnostic("CharacterValuesTruncated",
                $"Truncated {truncations[index]} value(s) at complete encoding boundaries.", MemberIndex: memberIndex, ColumnIndex: index));
            if (rounds[index] > 0) diagnostics.Add(new SasXportDiagnostic("NumericValuesRounded",
                $"Rounded {rounds[index]} value(s) during integer, temporal, or IBM conversion.", MemberIndex: memberIndex, ColumnIndex: index));
        }
        return (totalCharacter, totalRounded);
    }

    /// <summary>
    /// Decides whether one non-null character value exceeds its column's storage width after
    /// conversion to the target encoding. Raw binary arrays are compared by byte length alone.
    /// String values are decoded from UTF-8 strictly, then measured in the column's encoding, so a
    /// 2-byte UTF-8 "é" counts as 1 byte under ISO-8859-1.
    /// </summary>
    private static bool CharacterWouldTruncate(SasXportColumnWritePlan column, int rowIndex,
        char[]? characterScratch)
    {
        if (column.Array is BinaryArray binary and not StringArray)
            return binary.GetBytes(rowIndex).Length > column.StorageWidth;
        var stringArray = (StringArray)column.Array;
        var source = stringArray.GetBytes(rowIndex);
        // An empty value encodes to zero bytes and cannot overflow.
        if (source.IsEmpty) return false;
        if (characterScratch is null)
            throw new InvalidOperationException("The text validation scratch buffer is missing.");
        int charCount;
        try
        {
            // Strict UTF-8 decoding turns malformed input into an ArgumentException naming the
            // column.
            charCount = XportWriterBytes.StrictUtf8.GetChars(source, characterScratch);
        }
        catch (DecoderFallbackException exception)
        {
            throw new ArgumentException($"Column '{column.Description.Name}' contains invalid UTF-8.",
                exception);
        }
        try
        {
            // Only the byte count is computed here; the value is not encoded into any output
            // buffer at this stage.
            return column.Encoding.GetByteCount(characterScratch.AsSpan(0, charCount)) > column.StorageWidth;
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException($"Column '{column.Description.Name}' contains a value unavailable in encoding '{column.Encoding.WebName}'.", exception);
        }
    }

    /// <summary>
    /// Reports whether converting the source value changed it. Int64 values check exact double
    /// representation; timestamps and durations convert the encoded value back and compare
    /// microseconds; other types never count.
    /// </summary>
    private static bool SourceConversionRounded(SasXportColumnWritePlan column, int rowIndex, double value) => column.Description.ArrowType.TypeId switch
    {
        ArrowTypeId.Int64 => !IsExactlyRepresentableAsDouble(((Int64Array)column.Array).GetValue(rowIndex)!.Value),
        ArrowTypeId.Timestamp => TimestampRoundTrip(column, rowIndex, value),
        ArrowTypeId.Duration => DurationRoundTrip(column, rowIndex, value),
        _ => false
    };

    /// <summary>
    /// Checks that an encoded value converts back to microseconds for temporal columns, taking the
    /// days-storage choice into account for timestamps; other types always pass.
    /// </summary>
    private static bool CanMaterializeSemanticValue(SasXportColumnWritePlan column, double encodedValue)
    => column.Description.ArrowType.TypeId switch
    {
        ArrowTypeId.Timestamp => SasValueConversion.TryToTimestampMicroseconds(
            encodedValue, column.TimestampStoresDays, out _),
        ArrowTypeId.Duration => SasValueConversion.TryToMicroseconds(encodedValue, out _),
        _ => true
    };

    /// <summary>
    /// A double keeps 53 significant bits, so a 64-bit integer is exact only when the bits below
    /// its top 53 are zero. Example: 2^53 + 1 has 54 bits and a set lowest bit, so it is inexact;
    /// 2^53 + 2 is exact.
    /// </summary>
    private static bool IsExactlyRepresentableAsDouble(long value)
    {
        // Negating value + 1 avoids overflow for long.MinValue, whose magnitude 2^63 cannot be
        // held by long; that value is exact, since its low 11 bits are zero.
        var magnitude = value < 0 ? unchecked((ulong)(-(value + 1)) + 1) : unchecked((ulong)value);
        if (magnitude == 0) return true;
        var bitLength = BitOperations.Log2(magnitude) + 1;
        var discardedBits = bitLength - 53;
        if (discardedBits <= 0) return true;
        // Mask of the low bits a double would drop; all of them must be zero.
        var discarded = (1UL << discardedBits) - 1;
        return (magnitude & discarded) == 0;
    }

    /// <summary>
    /// Counts as rounded when converting the encoded value back to microseconds gives a different
    /// value or overflows.
    /// </summary>
    private static bool TimestampRoundTrip(SasXportColumnWritePlan column, int rowIndex, double sasValue)
    {
        var microseconds = ((TimestampArray)column.Array).GetValue(rowIndex)!.Value;
        try { return SasValueConversion.ToTimestampMicroseconds(sasValue, column.TimestampStoresDays) != microseconds; }
        catch (OverflowException) { return true; }
    }

    /// <summary>
    /// Same comparison for durations: a different result or an overflow on converting back counts
    /// as rounding.
    /// </summary>
    private static bool DurationRoundTrip(SasXportColumnWritePlan column, int rowIndex, double sasValue)
    {
        var microseconds = ((DurationArray)column.Array).GetValue(rowIndex)!.Value;
        try { return SasValueConversion.ToMicroseconds(sasValue) != microseconds; }
        catch (OverflowException) { return true; }
    }

    /// <summary>
    /// Builds the fixed 140-byte descriptor with big-endian integers. The fields are the type code
    /// (1 numeric, 2 character), storage width, one-based column number, short name, label and
    /// format, format width and decimals, a flag set to 1 for numeric columns, short informat with
    /// width and decimals, and the row offset. Bytes not written stay zero.
    /// </summary>
    private static byte[] CreateNamestr(ColumnBinding binding, int columnIndex, int offset, int storageWidth, SasXportVersion version)
    {
        var descriptor = new byte[NamestrLength];
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(0, 2), binding.Description.StorageKind == SasColumnStorageKind.Numeric ? (ushort)1 : (ushort)2);
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(4, 2), checked((ushort)storageWidth));
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(6, 2), checked((ushort)(columnIndex + 1)));
        // Short forms are used here for every version, so Version 5 descriptors carry only
        // prefixes of the longer names.
        XportWriterBytes.CopyField(descriptor, 8, 8, binding.ShortNameBytes);
        XportWriterBytes.CopyField(descriptor, 16, 40, binding.ShortLabelBytes);
        XportWriterBytes.CopyField(descriptor, 56, 8, binding.ShortFormatBytes);
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(64, 2), binding.Format.Width);
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(66, 2), binding.Format.Decimals);
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(68, 2), (ushort)(binding.Description.StorageKind == SasColumnStorageKind.Numeric ? 1 : 0));
        XportWriterBytes.CopyField(descriptor, 72, 8, binding.ShortInformatBytes);
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(80, 2), binding.Informat.Width);
        BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(82, 2), binding.Informat.Decimals);
        // The checked casts throw instead of writing a wrapped value if an offset or length no
        // longer fits its field.
        BinaryPrimitives.WriteUInt32BigEndian(descriptor.AsSpan(84, 4), checked((uint)offset));
        // Version 8 also stores a 32-byte long name and the byte lengths of the long label, format
        // and informat, which point a reader at the long-metadata entries.
        if (version == SasXportVersion.Version8)
        {
            XportWriterBytes.CopyField(descriptor, 88, 32, binding.LongNameBytes);
            BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(120, 2), checked((ushort)binding.LabelBytes.Length));
            BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(122, 2), checked((ushort)binding.FormatBytes.Length));
            BinaryPrimitives.WriteUInt16BigEndian(descriptor.AsSpan(124, 2), checked((ushort)binding.InformatBytes.Length));
        }
        return descriptor;
    }

    /// <summary>
    /// Builds one long-metadata entry: a big-endian prefix of the column number and byte lengths,
    /// then the bytes themselves in the same order. Example: a LabelV8 entry with a 12-byte name
    /// and a 50-byte label is 6 + 12 + 50 = 68 bytes.
    /// </summary>
    private static byte[] CreateLongMetadata(ColumnBinding binding, int columnIndex, SasXportLabelSectionKind kind)
    {
        if (kind == SasXportLabelSectionKind.None) return Array.Empty<byte>();
        var hasFormats = kind == SasXportLabelSectionKind.LabelV9;
        // LabelV9 adds format and informat lengths, growing the prefix from three 16-bit fields to
        // five.
        var globalPrefix = hasFormats ? 10 : 6;
        var totalLength = checked(globalPrefix
            + binding.LongNameBytes.Length
            + binding.LabelBytes.Length
            + (hasFormats ? checked(binding.FormatBytes.Length + binding.InformatBytes.Length) : 0));
        var output = new byte[totalLength];
        BinaryPrimitives.WriteUInt16BigEndian(
            output.AsSpan(0, 2),
            checked((ushort)(columnIndex + 1)));
        BinaryPrimitives.WriteUInt16BigEndian(
            output.AsSpan(2, 2),
            checked((ushort)binding.LongNameBytes.Length));
        BinaryPrimitives.WriteUInt16BigEndian(
            output.AsSpan(4, 2),
            checked((ushort)binding.LabelBytes.Length));
        var offset = globalPrefix;
        if (hasFormats)
        {
            BinaryPrimitives.WriteUInt16BigEndian(
                output.AsSpan(6, 2),
                checked((ushort)binding.FormatBytes.Length));
            BinaryPrimitives.WriteUInt16BigEndian(
                output.AsSpan(8, 2),
                checked((ushort)binding.InformatBytes.Length));
        }
        // Payload order matches the prefix: name, label, then format and informat for LabelV9
        // only.
        binding.LongNameBytes.CopyTo(output, offset);
        offset += binding.LongNameBytes.Length;
        binding.LabelBytes.CopyTo(output, offset);
        offset += binding.LabelBytes.Length;
        if (hasFormats)
        {
            binding.FormatBytes.CopyTo(output, offset);
            offset += binding.FormatBytes.Length;
            binding.InformatBytes.CopyTo(output, offset);
        }
        return output;
    }

    /// <summary>
    /// Encodes a metadata string in the strict encoding. Text that fits returns exactly its bytes
    /// without padding. Overflow either throws under the Throw policy, or adds a TextTruncated
    /// diagnostic and returns the longest prefix that EncodeFittingPrefix can fit within the limit.
    /// </summary>
    private static byte[] EncodeFixed(string value, int maximumBytes, string fieldName,
        SasXportTextOverflowPolicy policy, Encoding encoding, List<SasXportDiagnostic> diagnostics,
        int? memberIndex, int? columnIndex = null)
    {
        ArgumentNullException.ThrowIfNull(value);
        try
        {
            var byteCount = encoding.GetByteCount(value);
            // Fitting text is returned at its true length, so callers can compare that length with
            // short-field limits.
            if (byteCount <= maximumBytes)
            {
                var exact = new byte[byteCount];
                encoding.GetBytes(value.AsSpan(), exact);
                return exact;
            }
            if (policy == SasXportTextOverflowPolicy.Throw)
                throw new ArgumentException($"The {fieldName} exceeds its {maximumBytes}-byte XPORT limit.");
            diagnostics.Add(new SasXportDiagnostic("TextTruncated",
                $"The {fieldName} was truncated at a complete '{encoding.WebName}' character boundary to fit {maximumBytes} bytes.",
                MemberIndex: memberIndex, ColumnIndex: columnIndex));
            // A maximum-size buffer is filled with a prefix and then trimmed to the bytes actually
            // written.
            var buffer = new byte[maximumBytes];
            var written = XportWriterBytes.EncodeFittingPrefix(value.AsSpan(), buffer, encoding, encoding.GetEncoder());
            return buffer.AsSpan(0, written).ToArray();
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException($"The {fieldName} contains a character unavailable in encoding '{encoding.WebName}'.", exception);
        }
    }

    /// <summary>
    /// Same encoding as EncodeFixed, but overflow is always cut silently with no policy check or
    /// diagnostic; it feeds the short fields of descriptors.
    /// </summary>
    private static byte[] EncodePrefix(string value, int maximumBytes, Encoding encoding)
    {
        try
        {
            var byteCount = encoding.GetByteCount(value);
            if (byteCount <= maximumBytes)
            {
                var exact = new byte[byteCount];
                encoding.GetBytes(value.AsSpan(), exact);
                return exact;
            }
            var buffer = new byte[maximumBytes];
            var written = XportWriterBytes.EncodeFittingPrefix(value.AsSpan(), buffer, encoding, encoding.GetEncoder());
            return buffer.AsSpan(0, written).ToArray();
        }
        catch (EncoderFallbackException exception)
        {
            throw new ArgumentException($"Text contains a character unavailable in encoding '{encoding.WebName}'.", exception);
        }
    }

    /// <summary>
    /// Copies the caller's encoding and gives the copy exception fallbacks, so the caller's object
    /// is not changed and unmappable characters throw instead of becoming replacement characters.
    /// </summary>
    private static Encoding CloneStrictEncoding(Encoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);
        // Encoding.Clone returns a writable copy, which is needed before the fallbacks can be
        // assigned.
        var clone = (Encoding)encoding.Clone();
        clone.EncoderFallback = EncoderFallback.ExceptionFallback;
        clone.DecoderFallback = DecoderFallback.ExceptionFallback;
        return clone;
    }

    /// <summary>
    /// Formats an optional timestamp as upper-case ASCII. Example: 5 March 2015 14:07:09 becomes
    /// "05MAR15:14:07:09". A null value yields an empty array.
    /// </summary>
    private static byte[] EncodeTimestamp(DateTime? value, string optionName)
    {
        if (value is null) return Array.Empty<byte>();
        // The year is checked before formatting, since the two-digit pattern would otherwise write
        // years outside the window ambiguously.
        var unspecified = DateTime.SpecifyKind(value.Value, DateTimeKind.Unspecified);
        var year = unspecified.Year;
        if (year < TimestampWindowStart || year > TimestampWindowEnd)
            throw new ArgumentOutOfRangeException(optionName, value,
                $"XPORT's two-digit year must be between {TimestampWindowStart} and {TimestampWindowEnd} for the fixed reader window.");
        // Invariant culture keeps English month abbreviations whatever the current culture is.
        return Encoding.ASCII.GetBytes(unspecified.ToString("ddMMMyy:HH:mm:ss", CultureInfo.InvariantCulture).ToUpperInvariant());
    }

    /// <summary>
    /// Measures, for each character column, the longest value in the target encoding. It also finds
    /// the longest UTF-8 source value over all string columns, which later sizes every char scratch
    /// buffer. Binary columns contribute only their raw byte lengths.
    /// </summary>
    private static CharacterScanResult ScanCharacterGeometry(ColumnBinding[] bindings, int rowCount,
        Encoding encoding, WriterResourceOptions resources,
        IProgress<SasXportProgress> progress, int memberIndex, int memberCount,
        long totalRows, long precedingRows, ref long lastReportTimestamp,
        CancellationToken cancellationToken)
    {
        var maximums = new int[bindings.Length];
        var hasCharacterColumns = bindings.Any(binding =>
            binding.Description.StorageKind == SasColumnStorageKind.Character);
        // Without character columns or rows, all maxima stay zero, so CreateColumn falls back to a
        // one-byte width.
        if (!hasCharacterColumns || rowCount == 0)
            return new CharacterScanResult(maximums, 0);
        var maximumUtf8 = 0;
        char[]? chars = null;
        try
        {
            for (var row = 0; row < rowCount; row++)
            {
                if ((row & 4095) == 0) cancellationToken.ThrowIfCancellationRequested();
                for (var column = 0; column < bindings.Length; column++)
                {
                    var binding = bindings[column];
                    if (binding.Description.StorageKind != SasColumnStorageKind.Character || binding.Array.IsNull(row))
                        continue;
                    // Binary (non-string) values are stored as raw bytes, so their length needs no
                    // decoding.
                    if (binding.Array is BinaryArray binaryArray and not StringArray)
                    {
                        maximums[column] = Math.Max(maximums[column], binaryArray.GetBytes(row).Length);
                        continue;
                    }
                    var stringArray = (StringArray)binding.Array;
                    var source = stringArray.GetBytes(row);
                    // Recorded before the empty check; it is only a size bound and does not depend
                    // on decoding.
                    maximumUtf8 = Math.Max(maximumUtf8, source.Length);
                    if (source.IsEmpty) continue;
                    var maxChars = XportWriterBytes.StrictUtf8.GetMaxCharCount(source.Length);
                    // The scratch only grows. Each growth charges the working budget before
                    // renting and returns the old buffer first, so at most one rented buffer is
                    // held.
                    if (chars is null || chars.Length < maxChars)
                    {
                        resources.RequireWorking(WriterResourceOptions.PooledBytes(maxChars, 2));
                        if (chars is not null)
                        {
                            ArrayPool<char>.Shared.Return(chars);
                            chars = null;
                        }
                        chars = ArrayPool<char>.Shared.Rent(maxChars);
                    }
                    try
                    {
                        // Decoding is strict, then bytes are counted in the target encoding;
                        // either failure becomes an ArgumentException naming the member and
                        // column.
                        var charCount = XportWriterBytes.StrictUtf8.GetChars(source, chars);
                        maximums[column] = Math.Max(maximums[column],
                            encoding.GetByteCount(chars.AsSpan(0, charCount)));
                    }
                    catch (DecoderFallbackException exception)
                    {
                        throw new ArgumentException($"Member {memberIndex} column '{binding.Description.Name}' contains invalid UTF-8.",
                            exception);
                    }
                    catch (EncoderFallbackException exception)
                    {
                        throw new ArgumentException($"Member {memberIndex} column '{binding.Description.Name}' contains a character " +
                            $"unavailable in encoding '{encoding.WebName}'.", exception);
                    }
                }
                // Same throttling as value validation: only rows that are multiples of 4096, and
                // at least 100 ms since the last report.
                if (progress is not null && (row & 4095) == 0
                    && Stopwatch.GetElapsedTime(lastReportTimestamp).TotalMilliseconds >= 100)
                {
                    lastReportTimestamp = Stopwatch.GetTimestamp();
                    progress.Report(new SasXportProgress(SasXportProgressPhase.ValidatingOutput,
                        1, 2, memberIndex, memberCount, 0, -1,
                        checked(precedingRows + row + 1), totalRows, 0, -1));
                }
            }
        }
        finally
        {
            if (chars is not null) ArrayPool<char>.Shared.Return(chars);
        }
        return new CharacterScanResult(maximums, maximumUtf8);
    }

    /// <summary>
    /// Accepts only the Arrow type and array pairs the writer handles: UTF-8 strings, raw binary,
    /// double, 8- to 64-bit signed integers, microsecond timestamps without a time zone, and
    /// microsecond durations. Everything else throws NotSupportedException.
    /// </summary>
    private static void ValidateSupportedType(DataFrameColumnDescription column, IArrowArray array)
    {
        var supported = column.ArrowType.TypeId switch
        {
            ArrowTypeId.String => array is StringArray,
            ArrowTypeId.Binary => array is BinaryArray and not StringArray,
            ArrowTypeId.Double => array is DoubleArray,
            ArrowTypeId.Int8 => array is Int8Array,
            ArrowTypeId.Int16 => array is Int16Array,
            ArrowTypeId.Int32 => array is Int32Array,
            ArrowTypeId.Int64 => array is Int64Array,
            ArrowTypeId.Timestamp => array is TimestampArray && column.ArrowType is TimestampType timestamp
                && timestamp.Unit == TimeUnit.Microsecond && !timestamp.IsTimeZoneAware,
            ArrowTypeId.Duration => array is DurationArray && column.ArrowType is DurationType duration
                && duration.Unit == TimeUnit.Microsecond,
            _ => false
        };
        if (!supported) throw new NotSupportedException($"Column '{column.Name}' Arrow type '{column.ArrowType}' is not supported for XPORT writing.");
    }

    /// <summary>
    /// Compares types by id; timestamps must also agree on unit and on time zone text, compared
    /// exactly, and durations on unit. Other types match on id alone.
    /// </summary>
    private static bool ArrowTypesMatch(IArrowType left, IArrowType right)
    {
        if (left.TypeId != right.TypeId) return false;
        return left.TypeId switch
        {
            ArrowTypeId.Timestamp => left is TimestampType leftTimestamp && right is TimestampType
                {
                    Unit: var unit, Timezone: var timezone
                } && leftTimestamp.Unit == unit && string.Equals(leftTimestamp.Timezone, timezone, StringComparison.Ordinal),
            ArrowTypeId.Duration => left is DurationType leftDuration && right is DurationType rightDuration
                && leftDuration.Unit == rightDuration.Unit,
            _ => true
        };
    }

    /// <summary>
    /// Default display format by type, used only when the description gives none.
    /// </summary>
    private static string GetDefaultFormat(DataFrameColumnDescription column) => column.ArrowType.TypeId switch
    {
        ArrowTypeId.Timestamp => "DATETIME",
        ArrowTypeId.Duration => "TIME",
        _ => string.Empty
    };

    /// <summary>
    /// Default format widths: 20 for timestamps and 15 for durations, with 0 for other types.
    /// </summary>
    private static int GetDefaultFormatWidth(DataFrameColumnDescription column) => column.ArrowType.TypeId switch
    {
        ArrowTypeId.Timestamp => 20,
        ArrowTypeId.Duration => 15,
        _ => 0
    };

    /// <summary>
    /// Temporal defaults carry six decimal places; other types get none.
    /// </summary>
    private static int GetDefaultFormatDecimals(DataFrameColumnDescription column) => column.ArrowType.TypeId
        is ArrowTypeId.Timestamp or ArrowTypeId.Duration
        ? 6
        : 0;

    /// <summary>
    /// Lists every row count that fits V5 observation bytes: each trailing-space count from 0 up to
    /// the trailing spaces present, capped at 79, whose remaining byte count divides evenly by the
    /// row width. Example: if AlignRecord gives 160 bytes and rows are 10 wide with 15 trailing
    /// spaces, 0 spaces yields 16 rows and 10 spaces yields 15.
    /// </summary>
    internal static SasXportRowCountCandidate[] GetV5RowCountCandidates(
        long rowBytes, int rowWidth, long actualRows, int trailingObservationSpaces)
    {
        // A zero width cannot be divided by; only the actual count is returned.
        if (rowWidth == 0)
            return [new SasXportRowCountCandidate(actualRows, 0)];
        var observationBytes = XportWriterBytes.AlignRecord(rowBytes);
        var candidates = new List<SasXportRowCountCandidate>(4);
        var maximumTrailingSpaces = Math.Min(79, trailingObservationSpaces);
        for (var trailingSpaces = 0; trailingSpaces <= maximumTrailingSpaces; trailingSpaces++)
        {
            var nonSpaceBytes = observationBytes - trailingSpaces;
            if (nonSpaceBytes % rowWidth == 0)
                candidates.Add(new SasXportRowCountCandidate(nonSpaceBytes / rowWidth, trailingSpaces));
        }
        // The written count must be among the candidates, or a reader could never recover it, so
        // the plan fails here.
        if (!candidates.Any(candidate => candidate.RowCount == actualRows))
            throw new InvalidOperationException(
                "The written V5 row count is not geometrically recoverable.");
        return candidates.ToArray();
    }

    /// <summary>
    /// Counts the space bytes ending the V5 observation section: the padding AlignRecord adds, plus
    /// real trailing spaces rendered from the last rows. The total never exceeds 79.
    /// </summary>
    private static int CountTrailingObservationSpaces(SasXportColumnWritePlan[] columns, int rowWidth, int rowCount,
        int maximumUtf8ByteLength)
    {
        var rowBytes = checked(rowWidth * (long)rowCount);
        // Padding already present is aligned size minus raw size.
        var preexistingTrailingSpaces = checked((int)(XportWriterBytes.AlignRecord(rowBytes) - rowBytes));
        // Without rows, or with padding already at 79, nothing more can be counted.
        if (rowCount == 0 || preexistingTrailingSpaces == 79) return preexistingTrailingSpaces;
        var limit = 79 - preexistingTrailingSpaces;
        var countedAcrossRows = 0;
        var rowBuffer = ArrayPool<byte>.Shared.Rent(rowWidth);
        char[]? characterScratch = null;
        try
        {
            if (maximumUtf8ByteLength != 0)
                characterScratch = ArrayPool<char>.Shared.Rent(
                    XportWriterBytes.StrictUtf8.GetMaxCharCount(maximumUtf8ByteLength));
            // Rows are rendered from last to first, moving to an earlier row only while the later
            // row was all spaces, until the limit is reached.
            for (var row = rowCount - 1; row >= 0 && countedAcrossRows < limit; row--)
            {
            var builder = rowBuffer.AsSpan(0, rowWidth);
            // The buffer is filled with spaces first, so bytes left unwritten by column.Write
            // count as spaces.
            builder.Fill((byte)' ');
            foreach (var column in columns)
                column.Write(row, builder.Slice(column.Offset, column.StorageWidth), characterScratch);
            var countedInRow = 0;
            // Spaces are counted backward from the row's last byte, stopping at the first other
            // byte or at the limit.
            while (countedInRow < rowWidth && countedAcrossRows < limit && builder[rowWidth - 1 - countedInRow] == (byte)' ')
            {
                ++countedInRow;
                ++countedAcrossRows;
            }
            // A row holding any other byte ends the run; earlier rows cannot add to the trailing
            // spaces.
            if (countedInRow < rowWidth) break;
            }
        }
        finally
        {
            if (characterScratch is not null) ArrayPool<char>.Shared.Return(characterScratch);
            ArrayPool<byte>.Shared.Return(rowBuffer);
        }
        // Example: raw 150 bytes padded to 160 gives 10, and a last row ending in 3 spaces gives
        // 13.
        return checked(preexistingTrailingSpaces + countedAcrossRows);
    }

    /// <summary>
    /// Mutable per-column state shared between planning steps: BindColumns fills the constructor
    /// values, CreateColumn sets the encoded byte forms, formats and Needs flags, and
    /// CreateNamestr, CreateLongMetadata and CreateMember read them.
    /// </summary>
    private sealed class ColumnBinding
    {
        public ColumnBinding(DataFrameColumnDescription description, Apache.Arrow.Field field,
            IArrowArray array, StringArray? missingFlags)
        {
            Description = description;
            Field = field;
            Array = array;
            MissingFlags = missingFlags;
        }

        public DataFrameColumnDescription Description { get; }
        public Apache.Arrow.Field Field { get; }
        public IArrowArray Array { get; }
        /// <summary>
        /// Companion flag array, or null when the column has none.
        /// </summary>
        public StringArray? MissingFlags { get; }
        public SasFormatComponents Format { get; set; }
        public SasFormatComponents Informat { get; set; }
        /// <summary>
        /// The byte properties start empty and are set by CreateColumn; before that they hold no
        /// encoded text.
        /// </summary>
        public byte[] LongNameBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] ShortNameBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] ShortLabelBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] LabelBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] ShortFormatBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] FormatBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] ShortInformatBytes { get; set; } = System.Array.Empty<byte>();
        public byte[] InformatBytes { get; set; } = System.Array.Empty<byte>();
        public bool NeedsLongNameOrLabel { get; set; }
        public bool NeedsLongFormatOrInformat { get; set; }
    }

    /// <summary>
    /// Per-column longest encoded character lengths, indexed like the bindings, plus the longest
    /// UTF-8 source value of the member.
    /// </summary>
    private readonly record struct CharacterScanResult(int[] MaximumEncodedLengths, int MaximumUtf8ByteLength);
}
