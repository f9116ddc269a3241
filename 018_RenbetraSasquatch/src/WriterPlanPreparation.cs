/*
 * Plans how a prepared table will be written to SPSS, SAS or Stata, and records the encoded byte
 * width of every column. PrepareAsync first rebinds resource limits to the input. DiscoverAsync
 * then replays the data once, feeding each batch to a missing-value discovery, an optional Stata
 * numeric range scan and ObserveWidths, and afterwards builds the missing-value plan. If that plan
 * can be written, the options are frozen against the plan and widths, optionally checked against
 * the target, and turned into output column descriptions. TryPrepareDeclared tries to reach frozen
 * options from declared metadata alone, without reading rows. When validation is on, failures to
 * represent text or metadata become plan issues instead of exceptions.
 */
namespace Renbetra.Sasquatch;

using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

internal static class WriterPlanPreparation
{
    /// <summary>
    /// The rebound options feed every later step, so their order matters. Discovery needs the
    /// widths. Freezing needs the plan. Validation needs the frozen options. Companion columns are
    /// removed only once the final plan is known.
    /// </summary>
    internal static async ValueTask<PreparedWriterPlan> PrepareAsync(
        PreparedWriterInput input,
        WriterMissingTarget target,
        object options,
        IProgress<WriterPreparationProgress>? progress,
        CancellationToken token,
        bool validateTarget = true)
    {
        ArgumentNullException.ThrowIfNull(input);
        // The resource options are resized to the prepared input before anything is read. Any
        // options type other than the three writers throws at this point, before any replay is
        // opened.
        options = options switch
        {
            SpssWriterOptions spss => spss.WithResources(
                WriterResourceOptions.ForPrepared(spss.Resources, input)),
            SasWriterOptions sas => sas.WithResources(
                WriterResourceOptions.ForPrepared(sas.Resources, input)),
            StataWriterOptions stata => stata.WithResources(
                WriterResourceOptions.ForPrepared(stata.Resources, input)),
            _ => throw new ArgumentException("Unknown target options."),
        };
        // The range scan exists only for Stata options. It watches the same batches as discovery,
        // and its Promote result is later applied to the frozen Stata options.
        var numericRanges = options as StataWriterOptions is { } stataWithRanges
            ? StataNumericRangeScan.ForDiscovery(input.Metadata, input.Schema, stataWithRanges)
            : null;
        WriterMissingPlan plan;
        int[] widths;
        try
        {
            // Passing null for the single batch makes DiscoverAsync pull batches from the replay
            // stream. validateTarget doubles as the flag that collects representation issues. The
            // replay is disposed as soon as discovery returns or throws.
            using (var replay = input.OpenReplay())
                (plan, widths) = await DiscoverAsync(
                    input.Metadata,
                    input.Schema,
                    null,
                    replay,
                    target,
                    options,
                    input.Budget,
                    progress,
                    input.Options.MaximumRowBytes,
                    token,
                    validateTarget,
                    numericRanges).ConfigureAwait(false);
        }
        catch (EncoderFallbackException error) when (validateTarget)
        {
            // An encoder failure that escapes discovery with validation on is turned into a plan
            // rather than rethrown. The bindings are resolved again from the options' explicit
            // pairs because discovery's own bindings were lost with the exception.
            IReadOnlyDictionary<int, int>? pairs = options switch
            {
                SpssWriterOptions value => value.MissingValueConversion.MissingColumns,
                StataWriterOptions value => value.MissingValueConversion.MissingColumns,
                SasWriterOptions value => value.MissingValueConversion?.MissingColumns,
                _ => null,
            };
            WriterMissingBinding[] bindings = WriterMissingBindings.Resolve(
                input.Metadata, input.Schema, Options(options), pairs);
            var failedColumns = new WriterMissingColumnPlan[bindings.Length];
            for (int index = 0; index < bindings.Length; index++)
            {
                WriterMissingBinding binding = bindings[index];
                // Each binding gets a report with flags true and false and no mappings, so every
                // column is listed even though no values were examined.
                var report = new MissingValueColumnReport(
                    binding.PrimaryIndex,
                    binding.CompanionIndex,
                    binding.SourceIndex,
                    binding.Field.Name,
                    true,
                    false,
                    Array.Empty<MissingValueMapping>());
                failedColumns[index] = new WriterMissingColumnPlan(binding, report, null, false, false);
            }

            // The plan carries a single TargetRepresentation issue holding the encoder's message
            // and no column index.
            plan = new WriterMissingPlan(
                failedColumns,
                new MissingValueConversionReport(
                    target,
                    failedColumns.Select(static column => column.Report).ToArray(),
                    [
                        new MissingValueConversionIssue(
                            "TargetRepresentation",
                            error.Message),
                    ],
                    false));
            // The widths are all zero because no row was measured. They are only used if the plan
            // can still write.
            widths = new int[input.Schema.FieldsList.Count];
        }
        // Starting from the rebound options means a plan that cannot write still returns usable
        // options in place of frozen ones.
        object frozen = options;
        try
        {
            if (plan.CanWrite)
            {
                frozen = WriterPreparedOptions.Create(
                    input.Metadata, input.Schema, options, plan, widths, input.Budget);
                // Numeric promotions apply only to Stata, which is also the only case where
                // numericRanges is non-null, so the cast cannot fail.
                if (numericRanges != null)
                    frozen = ((StataWriterOptions)frozen).WithNumericPromotions(numericRanges.Promote);
            }
        }
        catch (Exception error) when (validateTarget && error is
            NotSupportedException or EncoderFallbackException)
        {
            // When freezing throws NotSupportedException or EncoderFallbackException, frozen keeps
            // whatever was assigned before the throw, and the message is appended as a
            // TargetMetadataNotRepresentable issue.
            plan = AddIssue(
                plan,
                "TargetMetadataNotRepresentable",
                error.Message);
        }

        // Target validation runs only on a plan that can still write, and it may return a
        // different plan.
        if (plan.CanWrite && validateTarget)
            plan = await WriterTargetValidation.ValidateAsync(
                input, frozen, plan, progress, token).ConfigureAwait(false);
        Dictionary<int, WriterMissingColumnPlan> logicalColumns =
            WriterConvertedColumns.Index(plan);
        // Companions are the values of the primary-to-companion map. They fold into their
        // primary's description, so the list capacity is the field count minus their number.
        HashSet<int> companions = [.. WriterConvertedColumns.Companions(plan).Values];
        var columns = new List<DataFrameColumnDescription>(input.Schema.FieldsList.Count - companions.Count);
        for (int sourceIndex = 0; sourceIndex < input.Schema.FieldsList.Count; sourceIndex++)
        {
            if (!companions.Contains(sourceIndex))
                columns.Add(WriterConvertedColumns.Column(
                    input.Metadata,
                    input.Schema.GetFieldByIndex(sourceIndex),
                    sourceIndex,
                    logicalColumns));
        }
        // For POR output a write plan is built just to compute its geometry. Its short names then
        // rename the descriptions by position.
        if (plan.CanWrite && frozen is SpssWriterOptions { Format: SpssFileFormat.Por } por)
        {
            var porPlan = new SpssWritePlan(
                input.Metadata, input.Schema, por, token);
            porPlan.FinishGeometry();
            for (int index = 0; index < columns.Count; index++)
                columns[index] = columns[index].WithOutputName(
                    porPlan.Columns[index].ShortName);
        }
        return new PreparedWriterPlan(input, plan, frozen, columns);
    }

    /// <summary>
    /// Reads either the stream or, when input is null, only the single batch. It returns the built
    /// plan and the maximum encoded byte width per schema field.
    /// </summary>
    internal static async ValueTask<(WriterMissingPlan, int[])> DiscoverAsync(
        DataFrameDescription metadata,
        Schema schema,
        RecordBatch? single,
        Apache.Arrow.Ipc.IArrowArrayStream? input,
        WriterMissingTarget target,
        object options,
        WriterTemporaryBudget budget,
        IProgress<WriterPreparationProgress>? progress,
        int maximumRowBytes,
        CancellationToken token,
        bool collectRepresentationIssues = false,
        StataNumericRangeScan? numericRanges = null)
    {
        Encoding encoding = EncodingFor(options);
        using var discovery = CreateDiscovery(metadata, schema, target, options, budget, token);
        // String and binary fields start at width 1, so a column that is empty or all null still
        // gets width 1. All other fields stay 0.
        var widths = new int[schema.FieldsList.Count];
        // The failure array holds at most one encoder message per column and exists only when
        // issues are collected. Otherwise encoder failures propagate.
        var encodingFailures = collectRepresentationIssues ? new string[widths.Length] : null;
        for (int index = 0; index < widths.Length; index++)
        {
            ArrowTypeId type = schema.GetFieldByIndex(index).DataType.TypeId;
            if (type is ArrowTypeId.String or ArrowTypeId.Binary) widths[index] = 1;
        }
        char[]? characters = null;
        long rows = 0;
        var reporter = new WriterPreparationReporter(
            progress, WriterPreparationPhase.Planning, metadata.LogicalRowCount);
        try
        {
            reporter.Start();
            for (bool first = true; ; first = false)
            {
                token.ThrowIfCancellationRequested();
                // Without a stream, the first pass yields the single batch and the second yields
                // null, which ends the loop.
                RecordBatch? batch = input is not null
                    ? await input.ReadNextRecordBatchAsync(token).ConfigureAwait(false)
                    : first ? single : null;
                if (batch is null) break;
                try
                {
                    WriterSchemaValidation.ValidateBatch(schema, batch, maximumRowBytes, token);
                    discovery.Observe(batch, token, collectRepresentationIssues);
                    numericRanges?.Observe(batch, token);
                    ObserveWidths(
                        batch,
                        widths,
                        encoding,
                        ref characters,
                        maximumRowBytes,
                        budget.Resources,
                        token,
                        encodingFailures);
                    // Checked arithmetic makes a row count that overflows a long throw rather than
                    // wrap.
                    rows = checked(rows + batch.Length);
                    reporter.Intermediate(rows, budget.Used);
                }
                finally
                {
                    // Only batches read from the stream are disposed here. The single batch
                    // belongs to the caller.
                    if (input is not null) batch.Dispose();
                }
            }
            WriterMissingPlan plan = discovery.Build(token);
            if (encodingFailures is not null)
            {
                for (int index = 0; index < encodingFailures.Length; index++)
                {
                    string? message = encodingFailures[index];
                    if (message is null) continue;
                    // A failure in a companion column is reported against its primary. For
                    // example, if companion 5 belongs to primary 2, the issue is raised on 2. An
                    // index with no plan column is reported on itself.
                    int primary = plan.Columns.FirstOrDefault(
                        column => column.PrimaryIndex == index || column.CompanionIndex == index
                    )?.PrimaryIndex ?? index;
                    // An issue is skipped if that primary already has a TargetRepresentation
                    // issue, so one primary and its companion failing together produce one issue.
                    if (!plan.Report.Issues.Any(
                        issue => issue.PrimaryFieldIndex == primary &&
                            issue.Code == "TargetRepresentation"))
                    {
                        plan = AddIssue(
                            plan,
                            "TargetRepresentation",
                            message,
                            primary);
                    }
                }
            }
            // Cancellation is checked on both sides of the completion report, so a cancelled run
            // never returns a plan.
            token.ThrowIfCancellationRequested();
            reporter.Complete(rows, budget.Used);
            token.ThrowIfCancellationRequested();
            return (plan, widths);
        }
        finally
        {
            // The pooled buffer may have grown during ObserveWidths through the ref parameter. It
            // is returned here once, on success or failure.
            if (characters is not null) ArrayPool<char>.Shared.Return(characters);
        }
    }

    /// <summary>
    /// Builds a new plan with the same columns and an issue appended to a copy of the report. The
    /// final report flag is false, and a primary of -1 ties the issue to no column.
    /// </summary>
    internal static WriterMissingPlan AddIssue(
        WriterMissingPlan plan,
        string code,
        string message,
        int primary = -1)
    {
        MissingValueConversionIssue[] issues = [.. plan.Report.Issues,
            new MissingValueConversionIssue(code, message, primary)];
        return new WriterMissingPlan(
            plan.Columns,
            new MissingValueConversionReport(
                plan.Report.Target,
                [.. plan.Report.Columns],
                issues,
                false));
    }

    /// <summary>
    /// Returns frozen options when declared metadata suffices, or null when a data pass is needed.
    /// It throws MissingValueConversionException when the built plan cannot write. SPSS always
    /// needs observation.
    /// </summary>
    internal static object? TryPrepareDeclared(
        DataFrameDescription metadata,
        Schema schema,
        WriterMissingTarget target,
        object options,
        WriterTemporaryBudget budget,
        CancellationToken token)
    {
        if (target == WriterMissingTarget.Spss) return null;
        using var discovery = CreateDiscovery(
            metadata, schema, target, options, budget, token);
        if (!discovery.CanBuildWithoutObservation) return null;
        WriterMissingBinding[] bindings = discovery.Bindings;
        int[] widths = new int[schema.FieldsList.Count];
        Encoding encoding = EncodingFor(options);
        // For Stata, character columns whose source encoding differs from the target encoding send
        // the caller to the data pass.
        if (options is StataWriterOptions &&
            (metadata.Spss?.Encoding ?? metadata.Sas?.DecodingEncoding) is { } sourceEncoding &&
            !sourceEncoding.Equals(encoding.WebName, StringComparison.OrdinalIgnoreCase) &&
            bindings.Any(binding => binding.IsCharacter))
            return null;
        // Every SAS character binding needs a positive width before the data pass can be skipped.
        // If any width is missing or not positive, the method returns null.
        if (options is SasWriterOptions sasCharets)
        {
            string? namedEncoding = metadata.Spss?.Encoding ??
                (metadata.Stata?.EncodingName ?? metadata.Sas?.DecodingEncoding);
            bool sameEncoding = namedEncoding is null ||
                namedEncoding.Equals(encoding.WebName, StringComparison.OrdinalIgnoreCase);
            foreach (WriterMissingBinding binding in bindings)
            {
                if (!binding.IsCharacter) continue;
                // The SAS definition's StringWidth for the source column comes first. Otherwise
                // the source StorageLength is used, but only when the encodings match or are
                // unnamed and the column is not a Stata strL. For example, a storage length of 8
                // under the same encoding gives width 8.
                int? knownWidth = sasCharets.Definition?.Columns.GetValueOrDefault(
                        binding.SourceIndex)?.StringWidth
                    ?? (sameEncoding &&
                        binding.Metadata?.Stata?.StorageType != StataStorageType.StrL
                            ? binding.Metadata?.StorageLength
                            : null);
                if (knownWidth is not > 0) return null;
                widths[binding.PrimaryIndex] = knownWidth.Value;
            }
        }
        MissingValueConversionOptions conversionOptions = Options(options);
        foreach (WriterMissingBinding binding in bindings)
        {
            token.ThrowIfCancellationRequested();
            // A character companion must hold the longest code of its primary's complete code set.
            // String codes are measured in target-encoding bytes and byte codes by their length,
            // with a minimum of 1. For example, codes of 2 and 3 bytes give width 3.
            if (binding.CompanionIndex >= 0)
            {
                ArrowTypeId type =
                    schema.GetFieldByIndex(binding.CompanionIndex).DataType.TypeId;
                if (type is ArrowTypeId.String or ArrowTypeId.Binary)
                {
                    int width = 1;
                    foreach (MissingValueCode code in
                        conversionOptions.CompleteCodeSets[binding.PrimaryIndex].Codes)
                    {
                        width = Math.Max(
                            width,
                            code.Kind == MissingValueCodeKind.String
                                ? encoding.GetByteCount(code.Text!)
                                : code.Bytes.Length);
                    }
                    widths[binding.CompanionIndex] = width;
                }
            }
        }
        WriterMissingPlan plan = discovery.Build(token);
        return plan.CanWrite
            ? WriterPreparedOptions.Create(
                metadata, schema, options, plan, widths, budget)
            : throw new MissingValueConversionException(plan.Report);
    }

    /// <summary>
    /// Only StrictNative mode with MissingColumns set resolves bindings into a primary-to-companion
    /// map, keeping those that have a companion. Any other case returns explicitPairs unchanged.
    /// </summary>
    internal static IReadOnlyDictionary<int, int>? ResolveStrictMissingColumns(
        DataFrameDescription metadata,
        Schema schema,
        MissingValueConversionOptions options,
        IReadOnlyDictionary<int, int>? explicitPairs)
    {
        if (options.Mode != MissingValueConversionMode.StrictNative ||
            options.MissingColumns is null)
            return explicitPairs;
        return WriterMissingBindings
            .Resolve(metadata, schema, options, explicitPairs)
            .Where(static binding => binding.CompanionIndex >= 0)
            .ToDictionary(static binding => binding.PrimaryIndex, static binding => binding.CompanionIndex);
    }

    /// <summary>
    /// Builds the discovery and applies SPSS label seeding and the column definitions to it. If any
    /// step throws, the discovery is disposed before rethrowing, because the caller never receives
    /// it to dispose.
    /// </summary>
    private static WriterMissingDiscovery CreateDiscovery(
        DataFrameDescription metadata,
        Schema schema,
        WriterMissingTarget target,
        object options,
        WriterTemporaryBudget budget,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        IReadOnlyDictionary<int, int>? explicitPairs = options switch
        {
            SpssWriterOptions value => value.MissingValueConversion.MissingColumns,
            StataWriterOptions value => value.MissingValueConversion.MissingColumns,
            SasWriterOptions value => value.MissingValueConversion?.MissingColumns,
            _ => null,
        };
        var discovery = new WriterMissingDiscovery(
            metadata,
            schema,
            target,
            Options(options),
            explicitPairs,
            EncodingFor(options),
            budget);
        try
        {
            if (target == WriterMissingTarget.Spss)
            {
                MissingValueConversionOptions conversionOptions = Options(options);
                WriterValueLabels.SeedSpssOrdinaryLabels(
                    discovery,
                    metadata,
                    conversionOptions.SourceBusinessCalendars,
                    conversionOptions.SourceLeapSeconds,
                    token);
            }
            WriterMissingBinding[] bindings = discovery.Bindings;
            if (options is SpssWriterOptions
            {
                Definition: { Columns: { } spssColumns },
            })
            {
                // Definitions are matched to bindings by position, one per primary field with
                // companions excluded, so a count mismatch is rejected.
                if (spssColumns.Count != bindings.Length)
                    throw new ArgumentException(
                        "Column definitions must match primary fields, excluding designated companions.");
                for (int index = 0; index < bindings.Length; index++)
                {
                    SpssWriteColumn column = spssColumns[index];
                    // An SPSS definition is set only when the column gives missing values or
                    // labels. Missing values fall back to the source SPSS metadata and then to
                    // None.
                    if (column.MissingValues is not null || column.ValueLabels is not null)
                        discovery.SetSpssDefinition(
                            bindings[index].PrimaryIndex,
                            column.MissingValues ??
                                bindings[index].Metadata?.Spss?.MissingValues ??
                                SpssMissingValues.None,
                            column.ValueLabels,
                            column.StringWidth);
                    if (column.StringWidth is { } width)
                        discovery.SetCharacterWidth(bindings[index].PrimaryIndex, width);
                }
            }
            if (options is StataWriterOptions
            {
                Definition: { Columns: { } stataColumns },
            })
            {
                if (stataColumns.Count != bindings.Length)
                    throw new ArgumentException(
                        "Column definitions must match primary fields, excluding designated companions.");
                for (int index = 0; index < bindings.Length; index++)
                    if (stataColumns[index].StorageType is { } storage)
                        discovery.SetStataStorage(bindings[index].PrimaryIndex, storage);
            }
            return discovery;
        }
        catch
        {
            discovery.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Every branch yields an encoding that throws on unencodable text. This is how representation
    /// failures surface as EncoderFallbackException. Stata uses UTF-8 without a byte order mark.
    /// </summary>
    private static Encoding EncodingFor(object options) => options switch
    {
        SpssWriterOptions { Format: SpssFileFormat.Por } value =>
            new SpssPorEncoding(
                value.PorUnsupportedCharacters,
                value.Limits.MaximumWorkingBytes),
        SpssWriterOptions value => WriterPreparedOptions.StrictEncoding(value.TextEncoding),
        SasWriterOptions value => WriterPreparedOptions.StrictEncoding(value.Encoding),
        _ => new UTF8Encoding(false, true),
    };

    /// <summary>
    /// SAS options may leave missing-value conversion null, in which case default options stand in.
    /// An unknown options type throws.
    /// </summary>
    internal static MissingValueConversionOptions Options(object options) => options switch
    {
        SpssWriterOptions value => value.MissingValueConversion,
        StataWriterOptions value => value.MissingValueConversion,
        SasWriterOptions value => value.MissingValueConversion ?? new(),
        _ => throw new ArgumentException("Unknown writer options."),
    };

    /// <summary>
    /// StrictNative mode never converts. Otherwise conversion is needed for explicit relationships,
    /// code sets or mappings, or when the source format family differs from the target. For
    /// example, a StataDta source written to SPSS needs conversion.
    /// </summary>
    internal static bool NeedsConversion(
        DataFrameDescription metadata,
        Schema schema,
        WriterMissingTarget target,
        MissingValueConversionOptions options,
        IReadOnlyDictionary<int, int>? explicitPairs)
    {
        if (options.Mode == MissingValueConversionMode.StrictNative) return false;
        var needs = WriterMissingBindings.HasRelationships(schema, options, explicitPairs) ||
            options.CompleteCodeSets is not null || options.ExplicitMappings is not null;
        if (!needs)
            needs = metadata.SourceFormat switch
            {
                DataFrameSourceFormat.StataDta => target != WriterMissingTarget.Stata,
                DataFrameSourceFormat.SpssSav or DataFrameSourceFormat.SpssZsav
                    or DataFrameSourceFormat.SpssPor => target != WriterMissingTarget.Spss,
                DataFrameSourceFormat.Sas7bdat or DataFrameSourceFormat.SasXport =>
                    target != WriterMissingTarget.Sas,
                _ => false,
            };
        return needs;
    }

    private static void ObserveWidths(
        RecordBatch batch,
        int[] widths,
        Encoding encoding,
        ref char[]? characters,
        int maximumRowBytes,
        WriterResourceOptions resources,
        CancellationToken token,
        string[]? encodingFailures)
    {
        for (int column = 0; column < batch.ColumnCount; column++)
        {
            // String arrays are measured here as binary arrays. A column that already recorded an
            // encoder failure is skipped for the remaining batches.
            if (batch.Column(column) is not BinaryArray array ||
                encodingFailures?[column] is not null) continue;
            for (int row = 0; row < batch.Length; row++)
            {
                // Cancellation is polled once every 1024 rows to keep the check cheap.
                if ((row & 1023) == 0) token.ThrowIfCancellationRequested();
                if (array.IsNull(row)) continue;
                ReadOnlySpan<byte> loaded = array.GetBytes(row);
                int bytes = loaded.Length;
                if (array is StringArray)
                {
                    int chars = SpssWritePlan.Utf8.GetCharCount(loaded);
                    // Code page 65001 is UTF-8, whose byte count equals the stored length. Any
                    // other target re-encodes the decoded characters to count bytes. For example,
                    // "é" takes 2 UTF-8 bytes but 1 byte in a single-byte code page.
                    if (encoding.CodePage != 65001)
                    {
                        if (characters is null || characters.Length < chars)
                        {
                            // The old buffer is returned and the field cleared before the budget
                            // check. If RequireWorking throws, the finally in DiscoverAsync then
                            // has nothing to return twice.
                            if (characters is not null)
                                ArrayPool<char>.Shared.Return(characters);
                            characters = null;
                            resources.RequireWorking(
                                WriterResourceOptions.PooledBytes(
                                    Math.Max(chars, 256), 2));
                            characters = ArrayPool<char>.Shared.Rent(Math.Max(chars, 256));
                        }
                        SpssWritePlan.Utf8.GetChars(loaded, characters);
                        try { bytes = encoding.GetByteCount(characters.AsSpan(0, chars)); }
                        catch (EncoderFallbackException error) when (encodingFailures is not null)
                        {
                            // The first failing value records the message and stops scanning that
                            // column. Its width keeps the value reached by earlier rows.
                            encodingFailures[column] = error.Message;
                            break;
                        }
                    }
                }
                // The row limit is checked against the value's width in the target encoding, not
                // its UTF-8 length.
                if (bytes > maximumRowBytes) throw new ArgumentException(
                    "Encoded character value exceeds MaximumRowBytes.");
                widths[column] = Math.Max(widths[column], bytes);
            }
        }
    }
}
