/*
 * Turns a parsed XPORT library into the public description tree: file metadata, plus one member
 * description per parsed member holding column metadata, a chosen row count and a data-frame view.
 * Create maps the dialect and the library header fields. It then calls CreateMember for each
 * member position, passing that position's entry from the optional resolvedTypes and
 * inferenceEvidence lists. CreateMember checks row width and entry lengths, then builds label
 * definitions and columns, picks a row count through CreateRowCountEvidence, and assigns Arrow
 * column types. Those types come either from the supplied entry or from SasSemanticTypeResolver.
 * Small helpers turn empty strings and zero widths into null and copy headers, timestamps and
 * diagnostics into public types.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Converts parsed XPORT metadata to Sasquatch's typed public descriptions.
/// </summary>
internal static class SasXportDescriptionBuilder
{
    /// <summary>
    /// resolvedTypes and inferenceEvidence are indexed by member position, so when given they need
    /// an entry for every member in library.Members; a null list means every member resolves its
    /// types from format metadata instead.
    /// </summary>
    public static SasXportDescription Create(
        InternalXportLibrary library,
        SasXportReaderOptions options,
        IReadOnlyList<IArrowType[]> resolvedTypes = null,
        IReadOnlyList<SasNumericTypeEvidence[]> inferenceEvidence = null)
    {
        ArgumentNullException.ThrowIfNull(library);
        ArgumentNullException.ThrowIfNull(options);

        // Only the Version5 and Version8 dialects map to a public version; any other value throws
        // before any member is described.
        SasXportVersion version = library.Dialect switch
        {
            XportDialect.Version5 => SasXportVersion.Version5,
            XportDialect.Version8 => SasXportVersion.Version8,
            _ => throw new InvalidDataException($"Unsupported XPORT dialect {library.Dialect}.")
        };

        // Empty identifier strings become null so consumers see absence rather than an empty
        // value, and both library timestamps use the same two-digit year window as the member
        // timestamps.
        SasXportFileMetadata file = new(
            version,
            library.TextEncoding.WebName,
            options.CharacterOutput,
            options.TwoDigitYearWindowStart,
            library.PhysicalRecordLength,
            library.PhysicalRecordCount,
            library.FileLength,
            NullIfEmpty(library.FirstProductIdentifier),
            NullIfEmpty(library.SecondProductIdentifier),
            NullIfEmpty(library.LibraryIdentifier),
            NullIfEmpty(library.CreatorRelease),
            NullIfEmpty(library.CreatorOperatingSystem),
            HeaderDescription(library.LibraryHeader),
            Timestamp(library.Created, options.TwoDigitYearWindowStart),
            Timestamp(library.Modified, options.TwoDigitYearWindowStart));

        SasXportMemberDescription[] members = new SasXportMemberDescription[library.Members.Length];
        for (int memberIndex = 0; memberIndex < members.Length; memberIndex++)
        {
            InternalXportMember source = library.Members[memberIndex];
            // The null-conditional index passes null for a member whenever the whole list is null,
            // which makes CreateMember take its format-based resolution path.
            members[memberIndex] = CreateMember(
                source,
                options,
                resolvedTypes?[memberIndex],
                inferenceEvidence?[memberIndex]);
        }

        return new SasXportDescription(file, members, ConvertDiagnostics(library.Diagnostics));
    }

    private static SasXportMemberDescription CreateMember(
        InternalXportMember source,
        SasXportReaderOptions options,
        IArrowType[] resolvedTypes,
        SasNumericTypeEvidence[] inferenceEvidence)
    {
        // This is the same limit the row cursor enforces, so a member the cursor would refuse to
        // read is rejected here, before any description is produced.
        if (source.RowWidth > SasXportRowCursor.MaximumRowWidth)
        {
            throw new NotSupportedException(
                $"XPORT member {source.SourceIndex + 1} row width {source.RowWidth:N0} exceeds " +
                $"the {SasXportRowCursor.MaximumRowWidth:N0}-byte managed safety limit.");
        }

        // Later loops index both arrays by column position, so a length that differs from the
        // variable count is rejected up front rather than misaligning types with columns.
        if (resolvedTypes is not null && resolvedTypes.Length != source.Variables.Length)
        {
            throw new ArgumentException("The resolved XPORT type count does not match the descriptor count.", nameof(resolvedTypes));
        }

        if (inferenceEvidence is not null && inferenceEvidence.Length != source.Variables.Length)
        {
            throw new ArgumentException("The XPORT inference evidence count does not match the descriptor count.", nameof(inferenceEvidence));
        }

        // labelV9Definitions keeps every long-metadata definition in source order, whatever the
        // section kind, while variableDefinitions is indexed by column and stays null for columns
        // that no definition names.
        SasXportLabelDefinitionDescription[] labelV9Definitions =
            new SasXportLabelDefinitionDescription[source.LongMetadataDefinitions.Length];
        SasXportLabelDefinitionDescription[] variableDefinitions =
            new SasXportLabelDefinitionDescription[source.Variables.Length];
        for (int index = 0; index < labelV9Definitions.Length; index++)
        {
            InternalXportLabelDefinition Definition = source.LongMetadataDefinitions[index];
            // Only LabelV9 sections are tagged LabelV9 and every other kind is tagged LabelV8; the
            // checked ushort cast throws OverflowException for a variable number outside 0 to
            // 65535.
            SasXportLabelDefinitionDescription Description = new(
                source.LongMetadataKind == XportLongMetadataKind.LabelV9
                    ? SasXportLabelSectionKind.LabelV9
                    : SasXportLabelSectionKind.LabelV8,
                Definition.SourceIndex,
                checked((ushort)Definition.VariableNumber),
                Definition.NameByteLength,
                Definition.LabelByteLength,
                Definition.FormatDescriptionByteLength,
                Definition.InformatDescriptionByteLength,
                Definition.Name,
                Definition.Label,
                Definition.FormatDescription,
                Definition.InformatDescription,
                Definition.AbsoluteOffset);
            labelV9Definitions[index] = Description;
            // VariableNumber is 1-based. The unsigned comparison rejects negative and too-large
            // indexes in one test; for example, number 0 gives -1, which as uint exceeds any
            // length and is skipped. If two definitions name the same variable, the later one
            // wins.
            int variableIndex = Definition.VariableNumber - 1;
            if ((uint)variableIndex < (uint)variableDefinitions.Length)
            {
                variableDefinitions[variableIndex] = Description;
            }
        }

        SasXportColumnMetadata[] columns = new SasXportColumnMetadata[source.Variables.Length];
        for (int index = 0; index < columns.Length; index++)
        {
            InternalXportVariable variable = source.Variables[index];
            // Storage types other than numeric and character throw, naming the member and the
            // column by 1-based position.
            SasColumnStorageKind storageKind = variable.StorageKind switch
            {
                XportVariableStorageKind.Numeric => SasColumnStorageKind.Numeric,
                XportVariableStorageKind.Character => SasColumnStorageKind.Character,
                _ => throw new InvalidDataException(
                    $"XPORT member {source.SourceIndex + 1} column {index + 1} has unsupported storage type {variable.StorageTypeRaw}.")
            };

            string shortFormat = variable.ShortFormat;
            string shortInformat = variable.ShortInformat;
            // When the long description is empty, the long format falls back to the short one; for
            // example, an empty long description with short format DATE reports DATE for both.
            string longFormat = NullIfEmpty(variable.LongFormatDescription) ?? NullIfEmpty(shortFormat);
            string longInformat = NullIfEmpty(variable.LongInformatDescription) ?? NullIfEmpty(shortInformat);
            // A column with no effective name gets VAR plus its 1-based position, so the third
            // column becomes VAR3. Zero format and informat widths and decimals are reported as
            // null, and missing declared byte lengths are reported as 0.
            columns[index] = new SasXportColumnMetadata(
                index,
                variable.VariableNumberRaw,
                storageKind,
                checked((int)variable.Position),
                variable.StoredWidth,
                variable.ShortName,
                NullIfEmpty(variable.LongName),
                string.IsNullOrEmpty(variable.EffectiveName) ? $"VAR{index + 1}" : variable.EffectiveName,
                NullIfEmpty(variable.ShortLabel),
                NullIfEmpty(variable.EffectiveLabel),
                NullIfEmpty(shortFormat),
                longFormat,
                ZeroToNull(variable.FormatWidth),
                ZeroToNull(variable.FormatDecimals),
                NullIfEmpty(shortInformat),
                longInformat,
                ZeroToNull(variable.InformatWidth),
                ZeroToNull(variable.InformatDecimals),
                variable.HashOrFlagsRaw,
                variable.JustificationRaw,
                variable.UnknownWord70Raw,
                variable.DeclaredLabelByteLength ?? 0,
                variable.DeclaredLongFormatByteLength ?? 0,
                variable.DeclaredLongInformatByteLength ?? 0,
                source.DescriptorSize,
                variable.DescriptorOffset,
                variableDefinitions[index],
                variable.DescriptorSuffixBytes);
        }

        // The selected count is computed once, so the member metadata and the data-frame row count
        // always agree.
        SasXportRowCountEvidence rowCount = CreateRowCountEvidence(source, options.AmbiguousRowCountPolicy);

        // A member with no name gets MEMBER plus its 1-based source index. The checked casts throw
        // if a row width does not fit in an int, and an unknown label-section kind throws.
        SasXportMemberMetadata file = new(
            source.SourceIndex,
            source.StartOffset,
            source.EndOffset,
            NullIfEmpty(source.ProductIdentifier),
            source.ShortName,
            source.LongName,
            string.IsNullOrEmpty(source.Name) ? $"MEMBER{source.SourceIndex + 1}" : source.Name,
            NullIfEmpty(source.MemberType),
            NullIfEmpty(source.DatasetType),
            NullIfEmpty(source.CreatorRelease),
            NullIfEmpty(source.CreatorOperatingSystem),
            Timestamp(source.Created, options.TwoDigitYearWindowStart),
            Timestamp(source.Modified, options.TwoDigitYearWindowStart),
            NullIfEmpty(source.Label),
            HeaderDescription(source.MemberHeader),
            HeaderDescription(source.DescriptorHeader),
            HeaderDescription(source.NamestrHeader),
            HeaderDescription(source.ObservationHeader),
            source.DescriptorSize,
            source.DescriptorPaddingBytes,
            checked((int)source.RowWidth),
            checked((int)source.SequentialRowWidth),
            source.ObservationHeader.Offset,
            source.ObservationDataOffset,
            source.ObservationRegionByteLength,
            rowCount,
            source.LongMetadataKind switch
            {
                XportLongMetadataKind.None => SasXportLabelSectionKind.None,
                XportLongMetadataKind.LabelV8 => SasXportLabelSectionKind.LabelV8,
                XportLongMetadataKind.LabelV9 => SasXportLabelSectionKind.LabelV9,
                _ => throw new InvalidDataException($"Unsupported XPORT label section {source.LongMetadataKind}.")
            },
            labelV9Definitions.Length,
            labelV9Definitions,
            columns);

        DataFrameColumnDescription[] dataFrameColumns = new DataFrameColumnDescription[source.Variables.Length];
        for (int index = 0; index < dataFrameColumns.Length; index++)
        {
            IArrowType arrowType;
            SasNumericTypeEvidence numericEvidence;
            // Supplied types are used as they are, and their evidence comes from inferenceEvidence
            // or stays null. Without supplied types, the type is derived from the column's storage
            // kind and format under the reader options.
            if (resolvedTypes is not null)
            {
                arrowType = resolvedTypes[index];
                numericEvidence = inferenceEvidence?[index];
            }
            else
            {
                (arrowType, SasNumericTypeDeterminationMethod determinationMethod) = SasSemanticTypeResolver.Resolve(
                    columns[index].StorageKind,
                    columns[index].Format,
                    options.ConvertTemporalValues,
                    options.CharacterOutput);

                // The ordinary reader never examines numeric payload.  Preserve
                // that zero-cost behavior while still making the semantic result
                // inspectable: the absence of inference is explicit.
                numericEvidence = columns[index].StorageKind == SasColumnStorageKind.Numeric
                    ? new SasNumericTypeEvidence(
                        determinationMethod,
                        0,
                        null,
                        null,
                        false)
                    : null;
            }

            dataFrameColumns[index] = new DataFrameColumnDescription(
                index,
                columns[index].EffectiveName,
                columns[index].EffectiveLabel,
                arrowType,
                columns[index],
                numericEvidence);
        }

        // The data frame reuses the member's effective name, its label and the selected row count,
        // and links back to the member metadata.
        DataFrameDescription dataFrame = new(
            file.EffectiveName,
            file.Label,
            rowCount.SelectedRowCount,
            dataFrameColumns,
            file);

        return new SasXportMemberDescription(dataFrame, file, ConvertDiagnostics(source.Diagnostics));
    }

    private static SasXportRowCountEvidence CreateRowCountEvidence(
        InternalXportMember source,
        SasXportAmbiguousRowCountPolicy policy)
    {
        // A member whose data length fits no row count cannot be described, so it throws rather
        // than guessing.
        if (source.RowCountCandidates.Length == 0)
        {
            throw new InvalidDataException(
                $"XPORT member {source.SourceIndex + 1} has no compatible observation count.");
        }

        // All candidates are copied to the public evidence, not only the selected one, so the
        // ambiguity stays visible.
        SasXportRowCountCandidate[] candidates = new SasXportRowCountCandidate[source.RowCountCandidates.Length];
        for (int index = 0; index < candidates.Length; index++)
        {
            candidates[index] = new SasXportRowCountCandidate(
                source.RowCountCandidates[index].RowCount,
                source.RowCountCandidates[index].PaddingBytes);
        }

        InternalXportRowCountCandidate selectedCandidate;
        // A known exact count must match one candidate; First throws if none has that count.
        if (source.ExactRowCount is long exact)
        {
            selectedCandidate = source.RowCountCandidates.First(candidate => candidate.RowCount == exact);
        }
        else
        {
            // Without an exact count, the policy chooses the candidate; for example, candidates of
            // 10 and 11 rows give 11 under MaximumRows and 10 under MinimumRows, and
            // RequireUnambiguous throws with the range.
            selectedCandidate = policy switch
            {
                SasXportAmbiguousRowCountPolicy.MaximumRows =>
                    source.RowCountCandidates.MaxBy(candidate => candidate.RowCount),
                SasXportAmbiguousRowCountPolicy.MinimumRows =>
                    source.RowCountCandidates.MinBy(candidate => candidate.RowCount),
                SasXportAmbiguousRowCountPolicy.RequireUnambiguous =>
                    throw new InvalidDataException(
                        $"XPORT member {source.SourceIndex + 1} has an ambiguous row count " +
                        $"({source.MinimumRowCount} through {source.MaximumRowCount})."),
                _ => throw new ArgumentOutOfRangeException(nameof(policy))
            };
        }

        // The declared count is accepted only when it equals the exact count and the exact count
        // came from the source string "OBSV8 header", compared ordinally.
        bool declaredCountAccepted =
            source.DeclaredObservationCount is long declared &&
            source.ExactRowCount == declared &&
            string.Equals(source.RowCountSource, "OBSV8 header", StringComparison.Ordinal);

        // The source is chosen in priority order: an accepted header count, then an exact count
        // derived from data length, and otherwise the policy.
        SasXportRowCountSource selectedSource =
            declaredCountAccepted ? SasXportRowCountSource.ObservationCountHeader :
            source.ExactRowCount is not null ? SasXportRowCountSource.DataLength :
            SasXportRowCountSource.AmbiguousByPolicy;

        return new SasXportRowCountEvidence(
            source.DeclaredObservationCount,
            declaredCountAccepted,
            candidates,
            selectedCandidate.RowCount,
            selectedCandidate.PaddingBytes,
            selectedSource,
            policy);
    }

    /// <summary>
    /// Exactly six numeric fields are required, and any other count throws; nullable entries are
    /// passed through as they are.
    /// </summary>
    private static SasXportHeaderNumericFields HeaderFields(InternalXportHeaderRecord header)
    {
        long?[] fields = header.NumericFields;
        if (fields.Length != 6)
        {
            throw new InvalidDataException($"XPORT header {header.Name} does not contain six numeric fields.");
        }

        return new SasXportHeaderNumericFields(
            fields[0],
            fields[1],
            fields[2],
            fields[3],
            fields[4],
            fields[5]);
    }

    /// <summary>
    /// HeaderFields runs on every header converted here, so a malformed header fails the whole
    /// description.
    /// </summary>
    private static SasXportHeaderDescription HeaderDescription(InternalXportHeaderRecord header)
        => new(
            header.Offset,
            header.Name,
            HeaderFields(header),
            header.TailDecimal,
            header.TailBytes,
            header.HasCanonicalSuffix);

    /// <summary>
    /// The raw text is kept next to the parsed value, together with the window that was used to
    /// interpret two-digit years.
    /// </summary>
    private static SasXportTimestampDescription Timestamp(InternalXportTimestamp value, int windowStart)
        => new(value.RawText, value.Value, windowStart);

    /// <summary>
    /// Each diagnostic is copied into a new array that is exposed through a read-only wrapper, so
    /// callers cannot change the member's list.
    /// </summary>
    private static IReadOnlyList<SasXportDiagnostic> ConvertDiagnostics(IReadOnlyList<InternalXportDiagnostic> source)
    {
        SasXportDiagnostic[] diagnostics = new SasXportDiagnostic[source.Count];
        for (int index = 0; index < diagnostics.Length; index++)
        {
            InternalXportDiagnostic diagnostic = source[index];
            diagnostics[index] = new SasXportDiagnostic(
                diagnostic.Code,
                diagnostic.Message,
                diagnostic.Offset,
                diagnostic.MemberIndex,
                diagnostic.ColumnIndex);
        }

        return Array.AsReadOnly(diagnostics);
    }

    private static string NullIfEmpty(string value)
        => string.IsNullOrEmpty(value) ? null : value;

    /// <summary>
    /// Format widths and decimals treat 0 as unspecified, so 0 and absent look the same to callers.
    /// </summary>
    private static int? ZeroToNull(int value)
        => value == 0 ? null : value;
}
