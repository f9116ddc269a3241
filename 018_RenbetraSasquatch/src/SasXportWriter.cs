/*
 * Writes SAS transport (XPORT V5 or V8) libraries from Arrow data along two routes. In the
 * in-memory route, members carry whole record batches and SasXportWritePlanner computes every
 * layout and the total byte count up front. WritePlanAsync then emits the library header, each
 * member's headers, namestr and optional long-label sections and its fixed-width rows, and checks
 * the bytes written against the plan. In the prepared route, PrepareAsync plans from an empty
 * batch and dry-runs the write; the matching WriteAsync then replays the source batch by batch
 * through NormalizeXportBatch and hands rows to WriteMemberAsync through a callback.
 * WritePathCoreAsync writes to a temporary file beside the target and moves it into place only
 * after the write completes.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Ipc;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;
namespace Renbetra.Sasquatch;

/// <summary>
/// Library-level write settings. Resources may stay null, in which case Limits falls back to
/// WriterResourceOptions.Default.
/// </summary>
public sealed class SasXportWriterOptions
{
    public SasXportVersion Version { get; init; } = SasXportVersion.Version8;
    public System.Text.Encoding TextEncoding { get; init; } = System.Text.Encoding.Latin1;
    public string LibraryName { get; init; } = "SASLIB";
    public string CreatorRelease { get; init; } = "SASQUAT";
    public string CreatorOperatingSystem { get; init; } = "DOTNET";
    private WriterResourceOptions? _resources;
    public WriterResourceOptions Resources { get => _resources; init => _resources = value; }
    /// <summary>
    /// MemberwiseClone copies every setting, so the caller's instance keeps its own resources while
    /// the copy gets the given ones.
    /// </summary>
    internal SasXportWriterOptions WithResources(WriterResourceOptions resources)
    {
        var copy = (SasXportWriterOptions)MemberwiseClone();
        copy._resources = resources;
        return copy;
    }
    /// <summary>
    /// Effective limits: the configured resources, or the defaults when none were set.
    /// </summary>
    internal WriterResourceOptions Limits => Resources ?? WriterResourceOptions.Default;
    public SasXportTextOverflowPolicy TextOverflowPolicy { get; init; }
    public MissingValueConversionOptions MissingValueConversion { get; init; } = new();
    public DateTime? CreationTime { get; init; }
    public DateTime? ModificationTime { get; init; }
}

/// <summary>One member to write.</summary>
public sealed class SasXportWriteMember
{
    /// <summary>
    /// One member carries one batch holding all of its rows. DataSetType starts from the
    /// description's XPORT metadata, and internal callers can replace it through the init accessor,
    /// as PreparedMember does.
    /// </summary>
    public SasXportWriteMember(DataFrameDescription description, Apache.Arrow.RecordBatch batch,
                               string? memberName = null)
    {
        Description = description ?? throw new ArgumentNullException(nameof(description));
        Batch = batch ?? throw new ArgumentNullException(nameof(batch));
        MemberName = memberName;
        DataSetType = description.Xport?.DataSetType;
    }
    public DataFrameDescription Description { get; }
    public Apache.Arrow.RecordBatch Batch { get; }
    public string? MemberName { get; }
    internal string? DataSetType { get; init; }
}

    /// <summary>
    /// Writes SAS Transport files (both V5 and V8)
    /// </summary>
    public static class SasXportWriter
    {
        /// <summary>
        /// Asynchronously writes an XPORT file to a file path.
        /// </summary>
        public static ValueTask<SasXportWriteResult> WriteAsync(
            string path,
            IReadOnlyList<SasXportWriteMember> members,
            SasXportWriterOptions? options = null,
            IProgress<SasXportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // Arguments are checked synchronously so bad input throws before any asynchronous work
            // starts.
            ArgumentException.ThrowIfNullOrWhiteSpace(path);
            ArgumentNullException.ThrowIfNull(members);
            return WritePathCoreAsync(path, members, options, progress, cancellationToken);
        }

        /// <summary>
        /// Asynchronously writes an XPORT file to a writable caller-owned stream.
        /// </summary>
        public static ValueTask<SasXportWriteResult> WriteAsync(
            Stream writableStream,
            IReadOnlyList<SasXportWriteMember> members,
            SasXportWriterOptions? options = null,
            IProgress<SasXportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(writableStream);
            ArgumentNullException.ThrowIfNull(members);
            // A non-writable stream is rejected before planning starts.
            if (!writableStream.CanWrite)
                throw new ArgumentException("The XPORT destination stream must be writable.", nameof(writableStream));
            return WriteStreamCoreAsync(writableStream, members, options, progress, cancellationToken);
        }

        /// <summary>
        /// Asynchronously writes one Arrow batch as an XPORT member file.
        /// </summary>
        public static ValueTask<SasXportWriteResult> WriteAsync(
            string path,
            DataFrameDescription description,
            RecordBatch batch,
            SasXportWriterOptions? options = null,
            IProgress<SasXportProgress>? progress = null,
            CancellationToken cancellationToken = default)
            => WriteAsync(path, new[] { new SasXportWriteMember(description, batch) }, options, progress, cancellationToken);

        /// <summary>
        /// Asynchronously writes one Arrow batch as an XPORT member transport stream.
        /// </summary>
        public static ValueTask<SasXportWriteResult> WriteAsync(
            Stream writableStream,
            DataFrameDescription description,
            RecordBatch batch,
            SasXportWriterOptions? options = null,
            IProgress<SasXportProgress>? progress = null,
            CancellationToken cancellationToken = default)
            => WriteAsync(writableStream, new[] { new SasXportWriteMember(description, batch) },
                options, progress, cancellationToken);

        private static async ValueTask<SasXportWriteResult> WritePathCoreAsync(
            string path,
            IReadOnlyList<SasXportWriteMember> members,
            SasXportWriterOptions? options,
            IProgress<SasXportProgress>? progress,
            CancellationToken cancellationToken)
        {
            // The resource limits are snapshotted into a copy of the options, so planning and the
            // temporary-file budget use one fixed set of limits and the caller's options stay
            // unchanged.
            options = (options ?? new()).WithResources((options?.Limits ?? WriterResourceOptions.Default).Snapshot());
            string fullPath = Path.GetFullPath(path);
            string? directory = Path.GetDirectoryName(fullPath);
            // A parent directory is required because the temporary file is created in that same
            // directory before it is moved over the target.
            if (string.IsNullOrEmpty(directory))
                throw new ArgumentException("The XPORT output path must have a parent directory.", nameof(path));

            // Validate time zone data, encoding, etc. before creating a file.
            var plan = SasXportWritePlanner.Create(members, options, progress, cancellationToken);
            // The name is a dot-prefixed copy of the target name plus a random GUID, for example
            // ".out.xpt.<guid>.tmp". FileMode.CreateNew fails rather than overwrite a file of that
            // name.
            string temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(fullPath)}.{Guid.NewGuid():N}.tmp");
            bool moved = false;
            try
            {
                // A buffer size of 1 turns off FileStream's own buffering. Writes pass through
                // WriterBudgetedStream, which gets a temporary-byte budget built from the limits.
                await using var stream = new WriterBudgetedStream(
                    new FileStream(
                        temporaryPath,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 1,
                        FileOptions.Asynchronous | FileOptions.SequentialScan),
                    new WriterTemporaryBudget(options.Limits),
                    null);
                var result = await WritePlanAsync(stream, plan, progress, cancellationToken).ConfigureAwait(false);
                // The file is closed before File.Move replaces the target with it.
                stream.Close();
                // overwrite: true lets the move replace an existing target file.
                File.Move(temporaryPath, fullPath, overwrite: true);
                moved = true;
                return result;
            }
            finally
            {
                // After any failure or cancellation the temporary file is deleted. IO and access
                // errors during that cleanup are swallowed so the original exception keeps
                // propagating.
                if (!moved)
                {
                    try
                    {
                        File.Delete(temporaryPath);
                    }
                    catch (IOException)
                    {
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }

        private static async ValueTask<SasXportWriteResult> WriteStreamCoreAsync(
            Stream stream,
            IReadOnlyList<SasXportWriteMember> members,
            SasXportWriterOptions? options,
            IProgress<SasXportProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Unlike the path route, the options are used as given, without snapshotting the
            // resource limits, and the caller's stream is written directly.
            var plan = SasXportWritePlanner.Create(members, options ?? new SasXportWriterOptions(), progress, cancellationToken);
            return await WritePlanAsync(stream, plan, progress, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Emits a fully planned library in order: the library header, each member in turn, then
        /// CompleteAsync. rowsWritten accumulates across members so row progress includes the rows
        /// of earlier members.
        /// </summary>
        private static async ValueTask<SasXportWriteResult> WritePlanAsync(
            Stream stream,
            SasXportWritePlan plan,
            IProgress<SasXportProgress>? progress,
            CancellationToken cancellationToken)
        {
            // Initial report: nothing written yet, with the plan's record, row and byte totals.
            progress?.Report(new SasXportProgress(SasXportProgressPhase.WritingFile, 1, 1, -1,
                plan.Members.Length, 0L, plan.TotalRecords, 0L, plan.TotalRows,
                0L, plan.TotalBytes));
            var memberResults = new SasXportWriteMemberResult[plan.Members.Length];
            long rowsWritten = 0L;
            await using var output = new SasXportRecordWriter(stream);
            await WriteLibraryHeaderAsync(output, plan, cancellationToken).ConfigureAwait(false);
            for (int memberIndex = 0; memberIndex < plan.Members.Length; memberIndex++)
            {
                var member = plan.Members[memberIndex];
                // A member's byte count is the growth of BytesWritten across WriteMemberAsync, so
                // it includes that member's headers and padding.
                long memberStart = output.BytesWritten;
                await WriteMemberAsync(output, member, plan, memberIndex, progress, rowsWritten, cancellationToken)
                    .ConfigureAwait(false);
                // Checked so a row total past long.MaxValue throws instead of wrapping.
                rowsWritten = checked(rowsWritten + member.RowCount);
                memberResults[memberIndex] = new SasXportWriteMemberResult(
                    memberIndex, member.EffectiveName, member.RowCount,
                    output.BytesWritten - memberStart,
                    member.V5RowCountCandidates,
                    member.NumericValuesRounded, member.CharacterValuesTruncated,
                    member.MetadataFieldsTruncated, member.Diagnostics);
            }

            await output.CompleteAsync(cancellationToken).ConfigureAwait(false);
            // The planner's byte total must equal what was produced. For the path route a mismatch
            // throws before the move, so the temporary file is deleted and the target stays
            // untouched.
            if (output.BytesWritten != plan.TotalBytes)
            {
                throw new InvalidOperationException($"The XPORT writer planned {plan.TotalBytes} bytes but produced {output.BytesWritten}.");
            }
            // Final report with every counter at its total and the member index set to the last
            // member.
            progress?.Report(new SasXportProgress(SasXportProgressPhase.WritingFile, 1, 1, plan.Members.Length - 1,
                plan.Members.Length, plan.TotalRecords, plan.TotalRecords, plan.TotalRows, plan.TotalRows,
                plan.TotalBytes, plan.TotalBytes));
            return new SasXportWriteResult(
                plan.Version, plan.TotalBytes, plan.TotalRows, memberResults, plan.Diagnostics);
        }

        /// <summary>
        /// Writes the three library records. The first is a header naming LIBV8 or LIBRARY. The
        /// second holds two SAS fields, the library name, the creator release and the OS in 8-byte
        /// fields at offsets 0 to 32, plus the creation timestamp at 64. The third starts with the
        /// modification timestamp; bytes not written stay as the spaces CreateSpaceRecord starts
        /// with.
        /// </summary>
        private static async ValueTask WriteLibraryHeaderAsync(
            SasXportRecordWriter output, SasXportWritePlan plan, CancellationToken cancellationToken)
        {
            await output.WriteRecordAsync(XportWriterBytes.CreateHeader(
                plan.Version == SasXportVersion.Version8 ? "LIBV8" : "LIBRARY"), cancellationToken).ConfigureAwait(false);
            var libraryRecord = XportWriterBytes.CreateSpaceRecord();
            XportWriterBytes.CopyField(libraryRecord, 0, 8, XportWriterBytes.AsciiSas);
            XportWriterBytes.CopyField(libraryRecord, 8, 8, XportWriterBytes.AsciiSas);
            XportWriterBytes.CopyField(libraryRecord, 16, 8, plan.LibraryName);
            XportWriterBytes.CopyField(libraryRecord, 24, 8, plan.CreatorRelease);
            XportWriterBytes.CopyField(libraryRecord, 32, 8, plan.CreatorOperatingSystem);
            XportWriterBytes.CopyField(libraryRecord, 64, 16, plan.CreationTimestamp);
            await output.WriteRecordAsync(libraryRecord, cancellationToken).ConfigureAwait(false);
            var modificationRecord = XportWriterBytes.CreateSpaceRecord();
            XportWriterBytes.CopyField(modificationRecord, 0, 16, plan.ModificationTimestamp);
            await output.WriteRecordAsync(modificationRecord, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Writes one member: the member and descriptor headers, two descriptor records, a NAMESTR
        /// header carrying the column count and then each column's namestr bytes, an optional
        /// LABELV8 or LABELV9 section, the observation header and the rows, ending on a record
        /// boundary. Rows come from streamingRows when it is supplied; otherwise the planned
        /// columns encode them row by row from the member's batch.
        /// </summary>
        private static async ValueTask WriteMemberAsync(
            SasXportRecordWriter output, SasXportMemberWritePlan member, SasXportWritePlan plan,
            int memberIndex, IProgress<SasXportProgress>? progress, long precedingRows,
            CancellationToken cancellationToken,
            Func<SasXportRecordWriter, ValueTask>? streamingRows = null)
        {
            long lastReportTimestamp = Stopwatch.GetTimestamp();
            bool isV8 = plan.Version == SasXportVersion.Version8;
            await output.WriteRecordAsync(XportWriterBytes.CreateHeader(
                isV8 ? "MEMBV8" : "MEMBER",
                0, 0, 0, 160, 0, 140), cancellationToken).ConfigureAwait(false);
            await output.WriteRecordAsync(XportWriterBytes.CreateHeader(
                isV8 ? "DSCPTV8" : "DSCRPTR"),
                cancellationToken).ConfigureAwait(false);
            var member1 = XportWriterBytes.CreateSpaceRecord();
            XportWriterBytes.CopyField(member1, 0, 8, XportWriterBytes.AsciiSas);
            // In V8 the member name gets 32 bytes at offset 8, which shifts the following fields
            // 24 bytes right (SASDATA moves from 16 to 40). V5 keeps an 8-byte name, and both put
            // the creation timestamp at 64.
            if (isV8)
            {
                XportWriterBytes.CopyField(member1, 8, 32, member.MemberName);
                XportWriterBytes.CopyField(member1, 40, 8, XportWriterBytes.AsciiSasData);
                XportWriterBytes.CopyField(member1, 48, 8, plan.CreatorRelease);
                XportWriterBytes.CopyField(member1, 56, 8, plan.CreatorOperatingSystem);
                XportWriterBytes.CopyField(member1, 64, 16, plan.CreationTimestamp);
            }
            else
            {
                XportWriterBytes.CopyField(member1, 8, 8, member.MemberName);
                XportWriterBytes.CopyField(member1, 16, 8, XportWriterBytes.AsciiSasData);
                XportWriterBytes.CopyField(member1, 24, 8, plan.CreatorRelease);
                XportWriterBytes.CopyField(member1, 32, 8, plan.CreatorOperatingSystem);
                XportWriterBytes.CopyField(member1, 64, 16, plan.CreationTimestamp);
            }
            await output.WriteRecordAsync(member1, cancellationToken).ConfigureAwait(false);
            var member2 = XportWriterBytes.CreateSpaceRecord();
            XportWriterBytes.CopyField(member2, 0, 16, plan.ModificationTimestamp);
            // Second descriptor record: modification timestamp at 0, a 40-byte member label at 32
            // and an 8-byte data set type at 72.
            XportWriterBytes.CopyField(member2, 32, 40, member.MemberLabel);
            XportWriterBytes.CopyField(member2, 72, 8, member.DataSetType);
            await output.WriteRecordAsync(member2, cancellationToken).ConfigureAwait(false);
            await output.WriteRecordAsync(XportWriterBytes.CreateHeader(
                isV8 ? "NAMSTV8" : "NAMESTR",
                0, member.Columns.Length, 0, 0, 0, 0), cancellationToken).ConfigureAwait(false);
            // Namestr entries are written back to back with no separators.
            foreach (var column in member.Columns)
            {
                await output.WriteAsync(column.Namestr, cancellationToken).ConfigureAwait(false);
            }
            // Padding ends the namestr section on a record boundary so the next header starts a
            // fresh record.
            await output.PadToRecordBoundaryAsync(cancellationToken).ConfigureAwait(false);
            // The long-metadata section is written only when the planner chose one. Its header
            // carries the count of long entries, and every column contributes its LongMetadata
            // bytes.
            if (member.LabelSection != SasXportLabelSectionKind.None)
            {
                await output.WriteRecordAsync(XportWriterBytes.CreateCountHeader(
                    member.LabelSection == SasXportLabelSectionKind.LabelV9 ? "LABELV9" : "LABELV8",
                    member.LongMetadataCount), cancellationToken).ConfigureAwait(false);
                foreach (var column in member.Columns)
                {
                    await output.WriteAsync(column.LongMetadata, cancellationToken).ConfigureAwait(false);
                }
                await output.PadToRecordBoundaryAsync(cancellationToken).ConfigureAwait(false);
            }
            // V8 puts the row count into its observation header, while the V5 OBS header is
            // written with no count.
            await output.WriteRecordAsync(isV8
                ? XportWriterBytes.CreateObservationHeader(member.RowCount)
                : XportWriterBytes.CreateHeader("OBS"),
                cancellationToken).ConfigureAwait(false);
            // The prepared route supplies its own row writer here, so rows are encoded from
            // replayed batches instead of the member's single batch.
            if (streamingRows is not null)
            {
                await streamingRows(output).ConfigureAwait(false);
            }
            else if (member.RowWidth > 0 && member.RowCount > 0)
            {
                // The pool may return a larger array, so only the first RowWidth bytes are used
                // and written.
                var rowBuffer = ArrayPool<byte>.Shared.Rent(member.RowWidth);
                char[]? characterScratch = null;
                try
                {
                    // Character scratch is rented only when some column carries UTF-8 text, sized
                    // by GetMaxCharCount for the widest byte length.
                    if (member.MaximumUtf8ByteLength != 0)
                        characterScratch = ArrayPool<char>.Shared.Rent(XportWriterBytes.StrictUtf8.GetMaxCharCount(
                            member.MaximumUtf8ByteLength));
                    for (int row = 0; row < member.RowCount; row++)
                    {
                        // Cancellation is checked every 4096 rows (row & 4095 is 0 at rows 0,
                        // 4096, 8192 and so on) to keep the per-row cost low.
                        if ((row & 4095) == 0)
                            cancellationToken.ThrowIfCancellationRequested();
                        var span = rowBuffer.AsSpan(0, member.RowWidth);
                        // The row is prefilled with spaces so bytes that no column writes are
                        // spaces.
                        span.Fill((byte)' ');
                        foreach (var column in member.Columns)
                        {
                            // Each column encodes its value into its own slice, starting at its
                            // Offset and spanning its StorageWidth.
                            column.Write(row, span.Slice(column.Offset, column.StorageWidth), characterScratch);
                        }
                        await output.WriteAsync(rowBuffer.AsMemory(0, member.RowWidth), cancellationToken).ConfigureAwait(false);
                        // Progress is considered only on 4096-row boundaries, and reported only if
                        // at least 100 ms have passed since the last report.
                        if (progress is not null && (row & 4095) == 0 &&
                            Stopwatch.GetElapsedTime(lastReportTimestamp).TotalMilliseconds >= 100.0)
                        {
                            lastReportTimestamp = Stopwatch.GetTimestamp();
                            long completedRows = checked(precedingRows + row + 1L);
                            progress.Report(new SasXportProgress(SasXportProgressPhase.WritingFile, 1, 1, memberIndex,
                                plan.Members.Length, output.RecordsWritten, plan.TotalRecords,
                                completedRows, plan.TotalRows, output.BytesWritten, plan.TotalBytes));
                        }
                    }
                }
                finally
                {
                    if (characterScratch is not null) ArrayPool<char>.Shared.Return(characterScratch);
                    ArrayPool<byte>.Shared.Return(rowBuffer);
                }
            }
            // Row data is padded so the member ends on a record boundary.
            await output.PadToRecordBoundaryAsync(cancellationToken).ConfigureAwait(false);
        }
        /// <summary>
        /// Plans XPORT V5/V8 storage, names, conversions, and output schema.
        /// </summary>
        public static async ValueTask<SasXportPreparedPlan> PrepareAsync(
            PreparedWriterInput input, SasXportWriterOptions? options = null,
            IProgress<WriterPreparationProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(input);
            options = (options ?? new()).WithResources(WriterResourceOptions.ForPrepared(options?.Resources, input));
            // The options are frozen into a private copy so later changes by the caller cannot
            // affect the plan.
            options = Freeze(options);
            // Every limit must be positive; zero or a negative value throws.
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumMetadataBytes);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumRowBytes);
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumTemporaryBytes);
            WriterSchemaValidation.ValidateMetadata(input.Schema, options.Limits.MaximumMetadataBytes);
            var sasOptions = new SasWriterOptions
            {
                Encoding = options.TextEncoding,
                Resources = options.Limits,
                MissingValueConversion = options.MissingValueConversion.WithMissingColumns(
                    options.MissingValueConversion.MissingColumns)
            };
            WriterMissingPlan missingPlan;
            int[] lengths;
            // The replay is disposed once discovery has read through it.
            using (var replay = input.OpenReplay())
            {
                (missingPlan, lengths) = await WriterPlanPreparation.DiscoverAsync(
                    input.Metadata, input.Schema, null, replay, WriterMissingTarget.Xport, sasOptions,
                    input.Budget, progress, Math.Min(input.Options.MaximumRowBytes, options.Limits.MaximumRowBytes),
                    cancellationToken).ConfigureAwait(false);
            }
            var outputFieldsList = new List<Apache.Arrow.Field>();
            var columns = new List<DataFrameColumnDescription>();
            var convertedColumns = new List<XportPreparedColumn>();
            var ownedConverted = WriterConvertedColumns.Index(missingPlan);
            // Input indexes that serve as companion columns of another field are not emitted as
            // columns of their own.
            var protectedNames = WriterConvertedColumns.Companions(missingPlan).Values.ToHashSet();
            // Case-insensitive set of every input name, used so generated companion names never
            // collide with an existing field.
            var usedNames = new HashSet<string>(
                input.Schema.FieldsList.Select(field => field.Name), StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < input.Schema.FieldsList.Count; index++)
            {
                if (protectedNames.Contains(index)) continue;
                var field = input.Schema.GetFieldByIndex(index);
                ownedConverted.TryGetValue(index, out var binding);
                var baseColumn = WriterConvertedColumns.Column(input.Metadata, field, index, ownedConverted);
                // String and binary columns take the metadata's storage length, or the discovered
                // length when none is set; other types get no storage length.
                columns.Add(DataFrameColumnDescription.Create(baseColumn.SourceIndex, field.Name, field.DataType, baseColumn.Label,
                    field.DataType is Apache.Arrow.Types.StringType or Apache.Arrow.Types.BinaryType
                        ? baseColumn.StorageLength ?? lengths[index] : null,
                    baseColumn.Format, baseColumn.FormatWidth, baseColumn.FormatDecimals, baseColumn.Informat));
                outputFieldsList.Add(new Apache.Arrow.Field(field.Name, field.DataType, true));
                // A tag column is added only for a numeric binding that is not kept separate and
                // that either has a companion input column or reads missing codes from its own
                // values.
                bool tagged = binding is not null && !binding.KeepSeparate && !binding.Binding.IsCharacter &&
                    (binding.CompanionIndex >= 0 || binding.ReadsPrimaryCodes);
                if (tagged)
                {
                    // The companion name is the field name plus "__missing", with 1, 2 and so on
                    // appended until the name is unused: if "x__missing" exists, "x__missing1" is
                    // tried next.
                    string companion = field.Name + "__missing";
                    int companionExtra = 1;
                    while (!usedNames.Add(companion)) companion = field.Name + "__missing" + companionExtra++;
                    // The tag field records, in its metadata, which field it flags and that
                    // field's source index.
                    outputFieldsList.Add(new(companion, StringType.Default, true,
                        new Dictionary<string, string>
                        {
                            ["sas.missing_flag_for"] = field.Name,
                            ["sas.source_index"] = baseColumn.SourceIndex.ToString(CultureInfo.InvariantCulture)
                        }));
                }
                // One projection entry per output primary column, in schema order;
                // NormalizeXportBatch walks these entries.
                convertedColumns.Add(new XportPreparedColumn(index, binding, tagged));
            }
            var plan = new SasXportPreparedPlan(input, options, missingPlan, columns.ToArray(),
                new Apache.Arrow.Schema(outputFieldsList, null), convertedColumns.ToArray());
            // Only plans that can be written are dry-run.
            if (plan.CanWrite)
            {
                progress?.Report(new(WriterPreparationPhase.ValidatingTarget, 0, input.RowCount, input.TemporaryBytes, false));
                try
                {
                    // The dry run writes to Stream.Null, which discards the bytes but still
                    // replays and encodes every row, so encoding errors and diagnostics surface at
                    // prepare time.
                    var validation = await WritePreparedCoreAsync(Stream.Null, plan, null, cancellationToken).ConfigureAwait(false);
                    plan.Diagnostics = validation.Diagnostics;
                }
                catch (Exception ex) when (ex is ArgumentException or NotSupportedException or InvalidDataException)
                {
                    plan.ValidationError = ex.Message;
                }
                cancellationToken.ThrowIfCancellationRequested();
                progress?.Report(new(WriterPreparationPhase.ValidatingTarget, input.RowCount, input.RowCount, input.TemporaryBytes, true));
                cancellationToken.ThrowIfCancellationRequested();
            }
            return plan;
        }

        /// <summary>
        /// Writes a prepared input without starting another input, planning, or row pass.
        /// </summary>
        public static async ValueTask<SasXportWriteResult> WriteAsync(
            Stream destination, PreparedWriterInput input, SasXportPreparedPlan plan,
            IProgress<SasXportProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(destination);
            ArgumentNullException.ThrowIfNull(plan);
            // A plan stays bound to the exact input instance it was prepared from; any other
            // instance is rejected.
            if (!ReferenceEquals(input, plan.Input))
                throw new ArgumentException("The XPORT plan belongs to a different prepared input.");
            // A conversion that cannot be written throws with its report, before any byte reaches
            // the destination.
            if (!plan.Conversion.CanWrite)
                throw new MissingValueConversionException(plan.Conversion);
            // A failure recorded during the prepare-time dry run is raised here instead of
            // writing.
            if (plan.ValidationError is not null)
                throw new NotSupportedException(plan.ValidationError);
            if (!destination.CanWrite)
                throw new ArgumentException("Destination must be writable.");
            return await WritePreparedCoreAsync(destination, plan, progress, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Atomically writes a prepared XPORT file, committing only after success.
        /// </summary>
        public static async ValueTask<SasXportWriteResult> WriteAsync(
            string path, PreparedWriterInput input, SasXportPreparedPlan plan,
            IProgress<SasXportProgress>? progress = null, CancellationToken cancellationToken = default)
        {
            SasXportWriteResult? result = null;
            // The inner delegate captures the full result; InterchangeOutput only receives the row
            // count and an empty diagnostics list.
            await InterchangeOutput.WritePathAsync(path, overwrite: true, async destination =>
            {
                result = await WriteAsync(destination, input, plan, progress, cancellationToken).ConfigureAwait(false);
                return new InterchangeWriteResult(result.RowsWritten, Array.Empty<InterchangeDiagnostic>());
            }, cancellationToken,
                input.Resources, input.Budget).ConfigureAwait(false);
            // The callback assigned result before WritePathAsync returned successfully, so it is
            // set here.
            return result!;
        }

        /// <summary>
        /// Prepares and writes metadata plus caller-owned `IArrowArrayStream` without materializing the source.
        /// </summary>
        public static async ValueTask<SasXportWriteResult> WriteAsync(
            Stream destination, DataFrameDescription metadata, IArrowArrayStream batches,
            SasXportWriterOptions? options = null, IProgress<SasXportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            // The options are frozen before input preparation, so both preparation steps see the
            // same settings.
            options = Freeze(options ?? new());
            var input = await WriterInputPreparation.PrepareAsync(
                metadata, batches, CaptureOptions(options), cancellationToken: cancellationToken).ConfigureAwait(false);
            try
            {
                var prepared = await PrepareAsync(input, options, cancellationToken: cancellationToken).ConfigureAwait(false);
                return await WriteAsync(destination, input, prepared, progress, cancellationToken).ConfigureAwait(false);
            }
            finally { input?.Dispose(); }
        }

        /// <summary>
        /// Prepares and atomically writes caller-owned `IArrowArrayStream` without materializing the source.
        /// </summary>
        public static async ValueTask<SasXportWriteResult> WriteAsync(
            string path, DataFrameDescription metadata, IArrowArrayStream batches,
            SasXportWriterOptions? options = null, IProgress<SasXportProgress>? progress = null,
            CancellationToken cancellationToken = default)
        {
            options = Freeze(options ?? new());
            var input = await WriterInputPreparation.PrepareAsync(
                metadata, batches, CaptureOptions(options), cancellationToken: cancellationToken).ConfigureAwait(false);
            try
            {
                var prepared = await PrepareAsync(input, options, cancellationToken: cancellationToken).ConfigureAwait(false);
                return await WriteAsync(path, input, prepared, progress, cancellationToken).ConfigureAwait(false);
            }
            finally { input?.Dispose(); }
        }

        /// <summary>
        /// The limits snapshot handed to WriterInputPreparation.PrepareAsync.
        /// </summary>
        private static WriterResourceOptions CaptureOptions(SasXportWriterOptions options) =>
            options.Limits.Snapshot();

        /// <summary>
        /// Copies every option into a new instance. The encoding goes through StrictEncoding, and
        /// the missing-columns map is copied into a new dictionary, so later edits to the caller's
        /// map do not reach a plan.
        /// </summary>
        private static SasXportWriterOptions Freeze(SasXportWriterOptions options) => new()
        {
            Version = options.Version,
            TextEncoding = WriterPreparedOptions.StrictEncoding(options.TextEncoding),
            TextOverflowPolicy = options.TextOverflowPolicy,
            LibraryName = options.LibraryName,
            CreatorRelease = options.CreatorRelease,
            CreatorOperatingSystem = options.CreatorOperatingSystem,
            CreationTime = options.CreationTime,
            ModificationTime = options.ModificationTime,
            Resources = options.Limits,
            MissingValueConversion = options.MissingValueConversion.WithMissingColumns(
                options.MissingValueConversion.MissingColumns?.ToDictionary(pair => pair.Key, pair => pair.Value))
        };

        /// <summary>
        /// A one-batch member whose description uses the plan's columns and the batch's row count,
        /// with the data set type taken from the input metadata.
        /// </summary>
        private static SasXportWriteMember PreparedMember(SasXportPreparedPlan plan, RecordBatch batch)
        {
            var metadata = plan.Input.Metadata;
            return new SasXportWriteMember(
                DataFrameDescription.Create(metadata.Name, metadata.Label, batch.Length, plan.Columns), batch)
            { DataSetType = metadata.Xport?.DataSetType };
        }

        /// <summary>
        /// Plans the layout from an empty batch, sets the prepared row count and checks the total
        /// against the remaining temporary budget. It then writes the header and the member, with
        /// WriteRows as the streaming callback. Each replayed batch is normalized and re-planned
        /// only to encode its rows, and its row width must match the empty-batch plan. Diagnostics
        /// merge by code and column across chunks, rounding and truncation counts are summed, and
        /// V5 row-count candidates are recomputed at the end from the actual bytes.
        /// </summary>
        private static async ValueTask<SasXportWriteResult> WritePreparedCoreAsync(
            Stream destination, SasXportPreparedPlan plan,
            IProgress<SasXportProgress>? progress, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var emptyBatch = EmptyBatch(plan.Schema);
            try
            {
                // Validate the full member layout in this empty batch, then stream
                // replay records. Each record normalizes placement and writes or validates only
                // that row, so output writing is writer-owned while sources retain ownership.
                var metadataPlan = SasXportWritePlanner.Create(
                    new[] { SasXportWriter.PreparedMember(plan, emptyBatch) }, plan.Options, null, token);
                var member = metadataPlan.Members[0];
                // The full row count is set on the empty-batch member so the headers and the byte
                // total use it.
                member.RowCount = plan.Input.RowCount;
                // A member with no columns has zero row width, which cannot hold rows. Zero
                // columns with zero rows is still allowed.
                if (member.RowWidth == 0 && member.RowCount != 0)
                    throw new NotSupportedException("XPORT cannot store rows with no columns.");
                // The total is the metadata bytes plus the row data rounded up to a record
                // boundary. With 80-byte records, 3 rows of 30 bytes make 90 bytes, which rounds
                // up to 160.
                long totalBytes = checked(metadataPlan.TotalBytes + XportWriterBytes.AlignRecord(
                    checked(member.RowCount * member.RowWidth)));
                var diagnostics = new Dictionary<(string Code, int? ColumnIndex), SasXportDiagnostic>();
                // Empty-plan V5 candidates are dropped because they are recomputed after the rows
                // are written. TryAdd keeps the first diagnostic for each code and column pair.
                foreach (var diagnostic in metadataPlan.Diagnostics.Where(item => item.Code != "V5RowCountCandidates"))
                    diagnostics.TryAdd((diagnostic.Code, diagnostic.ColumnIndex), diagnostic);
                long rounded = 0, truncated = 0, rows = 0, lastReport = 0;
                int trailingSpaces = 0;
                // Budget left after the prepared input's own temporary bytes. The write is refused
                // up front if the planned output will not fit, and the output stream is bounded to
                // this remainder.
                long remaining = plan.Options.Limits.MaximumTemporaryBytes - plan.Input.TemporaryBytes;
                if (remaining <= 0 || totalBytes > remaining)
                    throw new InvalidDataException("Prepared input and XPORT output exceed MaximumTemporaryBytes.");
                using var bounded = new InterchangeOutputStream(destination, remaining, token);
                await using var output = new SasXportRecordWriter(bounded);
                // Reports at most every 100 ms unless forced. lastReport starts at 0, so the first
                // unforced call also reports, and record totals are the byte total divided by 80.
                void ReportProgress(long count, bool force = false)
                {
                    if (progress is not null && (force || Stopwatch.GetElapsedTime(lastReport).TotalMilliseconds >= 100))
                    {
                        lastReport = Stopwatch.GetTimestamp();
                        progress.Report(new(SasXportProgressPhase.WritingFile, 1, 1, 0, 1,
                            output.RecordsWritten, totalBytes / 80, count, plan.Input.RowCount,
                            output.BytesWritten, totalBytes));
                    }
                }
                // Streaming callback that WriteMemberAsync runs after the observation header; it
                // replays the input from the start.
                async ValueTask WriteRows(SasXportRecordWriter output)
                {
                    using var replay = plan.Input.OpenReplay();
                    for (RecordBatch? sourceBatch;
                         (sourceBatch = await replay.ReadNextRecordBatchAsync(token).ConfigureAwait(false)) is not null;)
                    {
                        using var batch = sourceBatch;
                        // The normalized batch has the plan's schema, with a tag column after each
                        // tagged numeric column.
                        using var normalized = NormalizeXportBatch(batch, plan, token);
                        var chunkPlan = SasXportWritePlanner.Create(new[] { PreparedMember(plan, normalized) }, plan.Options, null, token);
                        var chunk = chunkPlan.Members[0];
                        // Widths are fixed by the empty-batch plan that the headers were written
                        // from, so a chunk that plans a different width is rejected.
                        if (chunk.RowWidth != member.RowWidth) throw new InvalidDataException("XPORT widths changed after preparation.");
                        foreach (var diagnostic in chunkPlan.Diagnostics.Where(item => item.Code != "V5RowCountCandidates"))
                            diagnostics.TryAdd((diagnostic.Code, diagnostic.ColumnIndex), diagnostic);
                        rounded = checked(rounded + chunk.NumericValuesRounded);
                        truncated = checked(truncated + chunk.CharacterValuesTruncated);
                        // Math.Max(1, …) still rents a buffer when a chunk has zero width.
                        var rowBuffer = ArrayPool<byte>.Shared.Rent(Math.Max(1, chunk.RowWidth));
                        char[]? characters = null;
                        try
                        {
                            if (chunk.MaximumUtf8ByteLength > 0)
                                characters = ArrayPool<char>.Shared.Rent(
                                    XportWriterBytes.StrictUtf8.GetMaxCharCount(chunk.MaximumUtf8ByteLength));
                            for (int row = 0; row < batch.Length; row++)
                            {
                                if ((row & 4095) == 0) token.ThrowIfCancellationRequested();
                                // Each row is prefilled with spaces before the columns write into
                                // it.
                                var span = rowBuffer.AsSpan(0, member.RowWidth); span.Fill((byte)' ');
                                foreach (var column in chunk.Columns)
                                    column.Write(row, span.Slice(column.Offset, column.StorageWidth), characters);
                                // Counts this row's trailing spaces, capped at 79. An all-space
                                // row adds to the running count (still capped at 79); any other
                                // row restarts it. With width 10, a row ending in 3 spaces gives
                                // 3, and a following blank row gives 13. The final value is the
                                // run of spaces that ends the data.
                                int decorative = 0;
                                while (decorative < Math.Min(span.Length, 79) &&
                                    span[span.Length - decorative - 1] == ' ') decorative++;
                                trailingSpaces = decorative == span.Length ? Math.Min(79, trailingSpaces + decorative) : decorative;
                                await output.WriteAsync(rowBuffer.AsMemory(0, member.RowWidth), token).ConfigureAwait(false);
                            }
                        }
                        finally { ArrayPool<byte>.Shared.Return(rowBuffer); if (characters is not null) ArrayPool<char>.Shared.Return(characters); }
                        // Rows are counted per replayed batch and progress may be reported after
                        // each batch.
                        rows = checked(rows + batch.Length); ReportProgress(rows);
                    }
                }
                // Forced report at zero before any bytes are written.
                ReportProgress(0, true);
                await SasXportWriter.WriteLibraryHeaderAsync(output, metadataPlan, token).ConfigureAwait(false);
                // Progress is passed as null so that only ReportProgress reports during this
                // write.
                await SasXportWriter.WriteMemberAsync(output, member, metadataPlan, 0, null, 0, token, WriteRows).ConfigureAwait(false);
                await output.CompleteAsync(token).ConfigureAwait(false);
                // Replay must yield exactly the prepared row count, because the headers and the
                // byte budget already assumed it.
                if (rows != plan.Input.RowCount) throw new InvalidDataException("Prepared row count changed.");
                long dataBytes = checked(rows * member.RowWidth);
                // Padding bytes after the data, for example 70 when 90 data bytes round up to 160.
                int fill = checked((int)(XportWriterBytes.AlignRecord(dataBytes) - dataBytes));
                // Candidates are computed for V5 only, from the data length, row width, row count
                // and the trailing run of spaces plus padding, capped at 79.
                var candidates = plan.Options.Version == SasXportVersion.Version5
                    ? SasXportWritePlanner.GetV5RowCountCandidates(dataBytes, member.RowWidth, rows,
                        Math.Min(79, fill + trailingSpaces)) : Array.Empty<SasXportRowCountCandidate>();
                // The recomputed candidate diagnostic replaces any entry under the same key.
                if (candidates.Length != 0)
                    diagnostics[("V5RowCountCandidates", null)] = new(
                        "V5RowCountCandidates",
                        $"V5 writes {rows} rows; compatible future counts are {string.Join(", ", candidates.Select(item => item.RowCount))}.",
                        ColumnIndex: 0);
                var memberDiagnostics = diagnostics.Values.ToArray();
                // The member's bytes are the total minus 240, which is the three library records
                // of 80 bytes each written by WriteLibraryHeaderAsync.
                var result = new SasXportWriteResult(plan.Options.Version, output.BytesWritten, rows,
                    new[] { new SasXportWriteMemberResult(0, member.EffectiveName, rows, output.BytesWritten - 240,
                        candidates, rounded, truncated, member.MetadataFieldsTruncated, memberDiagnostics) },
                    memberDiagnostics)
                { Conversion = plan.Conversion };
                // Cancellation is checked on both sides of the final forced report, so a cancelled
                // write still throws after the bytes are out.
                token.ThrowIfCancellationRequested();
                ReportProgress(rows, true);
                token.ThrowIfCancellationRequested();
                return result;
            }
            finally { emptyBatch.Dispose(); }
        }

        /// <summary>
        /// Builds zero-length arrays for each field. String and binary fields get a validity
        /// buffer, a 4-byte offsets buffer holding a single zero offset, and a data buffer; other
        /// fields get validity and value buffers.
        /// </summary>
        private static RecordBatch EmptyBatch(Apache.Arrow.Schema schema)
        {
            var arrays = new List<IArrowArray>();
            try
            {
                foreach (var field in schema.FieldsList)
                    arrays.Add(ArrowArrayFactory.BuildArray(new ArrayData(field.DataType, 0, 0, 0,
                        (field.DataType is StringType or BinaryType) ?
                        new[] { ArrowBuffer.Empty, new ArrowBuffer(new byte[sizeof(int)]), ArrowBuffer.Empty } :
                        new[] { ArrowBuffer.Empty, ArrowBuffer.Empty })));
                return new(schema, arrays, 0);
            }
            catch { foreach (var item in arrays) item.Dispose(); throw; }
        }

        /// <summary>
        /// Projects one replayed batch onto the plan's output schema. Each projected column reuses
        /// the input column's buffers, retained so the new array holds its own reference. For
        /// tagged columns it rebuilds the validity bitmap and adds a string tag column holding the
        /// missing code, and a row that gets a code has its primary value marked null.
        /// </summary>
        private static RecordBatch NormalizeXportBatch(RecordBatch batch, SasXportPreparedPlan plan, CancellationToken token)
        {
            var arrays = new List<IArrowArray>();
            try
            {
                foreach (var column in plan.Projection)
                {
                    var source = batch.Column(column.InputIndex);
                    // Retaining gives the new array its own reference to each buffer.
                    var buffers = source.Data.Buffers.Select(buffer => buffer.Retain()).ToArray();
                    int nullCount = source.NullCount;
                    IArrowArray? tags = null;
                    try
                    {
                        if (column.HasTag)
                        {
                            var binding = column.Conversion!;
                            var companionArray = binding.CompanionIndex < 0 ? null : batch.Column(binding.CompanionIndex);
                            // The new bitmap keeps the source array's offset: one false bit is
                            // added for each offset position before the bits for the batch rows.
                            var validity = new ArrowBuffer.BitmapBuilder(64);
                            var tagBuilder = new StringArray.Builder(); tagBuilder.Reserve(batch.Length);
                            for (int i = 0; i < source.Offset; i++) validity.Append(false);
                            nullCount = 0;
                            for (int i = 0; i < batch.Length; i++)
                            {
                                if ((i & 4095) == 0) token.ThrowIfCancellationRequested();
                                bool valid = !source.IsNull(i);
                                MissingValueCode tag = default;
                                // If the companion has a value on this row, its mapping decides.
                                // Otherwise, for bindings that read codes from the primary, a
                                // valid primary value that maps to a code becomes that code.
                                if (companionArray is not null && !companionArray.IsNull(i)
                                    ? binding.TryMap(companionArray, i, out tag)
                                    : binding.ReadsPrimaryCodes && valid && binding.TryMap(source, i, out tag))
                                {
                                    // A companion reason next to a valid primary value is
                                    // contradictory input and is rejected.
                                    if (valid && companionArray is not null && !companionArray.IsNull(i))
                                        throw new ArgumentException("A primary value and its missing reason cannot both be present.");
                                    // The row becomes null in the primary column, and its missing
                                    // code goes into the tag column.
                                    valid = false; tagBuilder.Append(tag.Bytes.Span);
                                }
                                else
                                {
                                    // A companion value that mapped to no prepared code is
                                    // rejected rather than dropped.
                                    if (companionArray is not null && !companionArray.IsNull(i))
                                        throw new ArgumentException("A missing reason was not in the prepared domain.");
                                    tagBuilder.AppendNull();
                                }
                                validity.Append(valid); if (!valid) nullCount++;
                            }
                            // The rebuilt bitmap replaces the retained validity buffer, which is
                            // disposed first.
                            tags = tagBuilder.Build(); buffers[0].Dispose(); buffers[0] = validity.Build();
                        }
                        arrays.Add(ArrowArrayFactory.BuildArray(new ArrayData(source.Data.DataType, batch.Length,
                            nullCount, source.Offset, buffers)));
                        // The buffers now belong to the new array; emptying the local keeps the
                        // finally block from disposing them.
                        buffers = Array.Empty<ArrowBuffer>();
                        // The tag column goes right after its primary column, matching the field
                        // order PrepareAsync built into plan.Schema.
                        if (tags is not null) { arrays.Add(tags); tags = null; }
                    }
                    finally
                    {
                        foreach (var buffer in buffers) buffer.Dispose();
                        tags?.Dispose();
                    }
                }
                // The new batch has the plan's schema and the replayed batch's row count.
                return new(plan.Schema, arrays, batch.Length);
            }
            catch { foreach (var item in arrays) item.Dispose(); throw; }
        }

    }
