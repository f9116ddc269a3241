/*
 * Collects the missing-value reasons each bound column carries, then assigns each reason a code
 * the target writer can store. The constructor resolves column bindings. It seeds codes from
 * supplied complete code sets, explicit mappings and SPSS or Stata metadata, and records ordinary
 * values that generated codes must avoid. Observe scans record batches for companion codes, system
 * missing and native missing primary values. Build then runs once, choosing explicit, character,
 * SPSS numeric or tag assignment per column, and returns a plan with a report. Per-column state
 * lives in ColumnState, and every retained item is charged against one metadata byte budget.
 */
using System.Collections;
using System.Text;
using Apache.Arrow;

namespace Renbetra.Sasquatch.Internal;

/// <summary>
/// Single-use: once Build has run, both Observe and Build throw. Dispose releases the SPSS blocker
/// store.
/// </summary>
internal sealed class WriterMissingDiscovery : IDisposable
{
    private readonly DataFrameDescription _metadata;
    private readonly Schema _schema;
    private readonly WriterMissingTarget _target;
    private readonly MissingValueConversionOptions _options;
    private readonly WriterResourceOptions _limits;
    private readonly Encoding _encoding;
    private readonly ColumnState[] _columns;
    /// <summary>
    /// Maps a binding's primary field index to its position in _columns. The methods taking
    /// primaryIndex look up through it, so an index that is not a bound primary field throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<int, int> _byPrimary;
    /// <summary>
    /// Created only for the SPSS target, where it holds ordinary numbers per column that Build
    /// feeds to gap finders and explicit-collision checks. It is null for other targets, so the
    /// null-conditional Add calls do nothing there.
    /// </summary>
    private readonly WriterMissingBlockers? _blockers;
    /// <summary>
    /// Running total charged by Reserve; it only grows, so the budget covers everything retained
    /// over the instance's life.
    /// </summary>
    private long _metadataBytes;
    /// <summary>
    /// Set at the start of Build, so a second Build or any later Observe throws.
    /// </summary>
    private bool _built;
    private bool _disposed;

    /// <summary>
    /// Order matters here. Column states must exist before options are applied. Option keys are
    /// validated only after the loop, because TryGetValue silently skips unknown indexes. _blockers
    /// is created before SeedMetadata, so seeded labels can block SPSS ranges.
    /// </summary>
    internal WriterMissingDiscovery(DataFrameDescription metadata, Schema schema, WriterMissingTarget target,
        MissingValueConversionOptions options, IReadOnlyDictionary<int, int>? explicitMappings = null,
        Encoding? encoding = null, WriterTemporaryBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(metadata); ArgumentNullException.ThrowIfNull(schema); ArgumentNullException.ThrowIfNull(options);
        // Without a budget the default resource options apply; a budget's resources replace them
        // entirely.
        _limits = budget?.Resources ?? WriterResourceOptions.Default;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_limits.MaximumMetadataBytes); ArgumentOutOfRangeException.ThrowIfLessThan(_limits.MaximumWorkingBytes, 1024); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(_limits.MaximumTemporaryBytes);
        // Enum.IsDefined rejects values cast from out-of-range integers; SourceFormat is checked
        // only when present.
        if (!Enum.IsDefined(target) || !Enum.IsDefined(options.Mode) || !Enum.IsDefined(options.UnrepresentableValues) || (options.SourceFormat is { } source && !Enum.IsDefined(source)))
            throw new ArgumentException("Invalid missing-value conversion option.");
        (_metadata, _schema, _target, _options) = (metadata, schema, target, options);
        // Cloning leaves the caller's encoding untouched while its fallbacks are replaced.
        // Exception fallbacks make unencodable text throw EncoderFallbackException instead of
        // substituting characters, which Observe can turn into a representation issue.
        _encoding = (Encoding)(encoding ?? new UTF8Encoding(false, true)).Clone(); _encoding.EncoderFallback = EncoderFallback.ExceptionFallback; _encoding.DecoderFallback = DecoderFallback.ExceptionFallback;
        var bindings = WriterMissingBindings.Resolve(metadata, schema, options, explicitMappings);
        // Each binding is charged a flat 512 bytes up front, so a schema with many bound columns
        // can exceed MaximumMetadataBytes before any data is read.
        Reserve((long)bindings.Length * 512);
        _columns = new ColumnState[bindings.Length]; _byPrimary = new(bindings.Length);
        for (var i = 0; i < bindings.Length; i++)
        {
            var binding = bindings[i]; var state = new ColumnState(binding); _columns[i] = state; _byPrimary.Add(binding.PrimaryIndex, i);
            // A complete code set fixes the column's domain. AddCode later rejects any code
            // outside it, including explicit mapping sources and metadata seeds added below, and
            // ContainsSystem starts from the declared flag.
            if (options.CompleteCodeSets?.TryGetValue(binding.PrimaryIndex, out var declared) == true)
            {
                Reserve(declared.Codes.Count * 64L);
                state.Declared = new(declared.Codes); state.DeclaredContainsSystem = declared.ContainsSystemMissing; state.ContainsSystem = declared.ContainsSystemMissing;
                // Declared codes are added as not observed, so they are reported even if no batch
                // contains them.
                foreach (var code in declared.Codes) AddCode(state, code, false);
            }
            if (options.ExplicitMappings?.TryGetValue(binding.PrimaryIndex, out var mappings) == true)
            {
                Reserve(mappings.Count * 80L); state.Explicit = new(mappings.Count);
                foreach (var mapping in mappings)
                {
                    // Two mappings with the same source code would be ambiguous, so the first
                    // duplicate throws.
                    if (!state.Explicit.TryAdd(mapping.Source, mapping.Destination)) throw new ArgumentException("Explicit missing mappings contain duplicate source identities.");
                    // Float64 destinations widen ExplicitLower and ExplicitUpper. With more than
                    // three mappings, ObserveExplicitCollision tests ordinary numbers against this
                    // interval, which matches the range NumericDefinition produces; destinations
                    // -9 and -1 give bounds -9 and -1.
                    if (mapping.Destination.Kind == MissingValueCodeKind.Float64) { var destination = WriterMissingCodeReader.Number(mapping.Destination); state.ExplicitLower = Math.Min(state.ExplicitLower, destination); state.ExplicitUpper = Math.Max(state.ExplicitUpper, destination); }
                    // Each mapping source becomes a known code, so it appears in the plan even if
                    // no batch contains it.
                    AddCode(state, mapping.Source, false);
                }
            }
            // Only Stata sources whose schema metadata marks raw mode read missing codes from the
            // primary field itself; SeedMetadata overwrites this flag for columns with SPSS
            // metadata.
            state.ReadsPrimaryCodes = binding.SourceFormat == DataFrameSourceFormat.StataDta && schema.Metadata?.GetValueOrDefault("stata.mode") == "Raw";
        }
        // Rejects option entries keyed by an index that is not a bound primary field, which the
        // loop above would otherwise ignore.
        ValidateOptionIndexes(options.CompleteCodeSets?.Keys); ValidateOptionIndexes(options.ExplicitMappings?.Keys);
        if (target == WriterMissingTarget.Spss)
            _blockers = new WriterMissingBlockers(_limits, budget ?? new WriterTemporaryBudget(_limits));
        // If seeding throws, the partly built instance is disposed, so the blocker store is
        // released before the exception propagates.
        try { SeedMetadata(); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Builds a new array on each access.
    /// </summary>
    internal WriterMissingBinding[] Bindings => _columns.Select(column => column.Binding).ToArray();
    /// <summary>
    /// True only when Build can run without batches. The target must not be SPSS, so no ordinary
    /// values need scanning. Each column must either have a complete declared set, or have no
    /// companion, no known codes and no native codes in the primary.
    /// </summary>
    internal bool CanBuildWithoutObservation => _target != WriterMissingTarget.Spss
        && _columns.All(state => state.Declared != null || (state.Binding.CompanionIndex < 0 && state.Codes.Count == 0 && !state.ReadsPrimaryCodes));

    /// <summary>
    /// May be called for many batches before Build, each adding to the same column state. With
    /// collectRepresentationIssues, the first encoding or number-conversion failure in a column is
    /// stored instead of thrown, and that column's later ordinary values are skipped.
    /// </summary>
    internal void Observe(RecordBatch batch, CancellationToken token = default, bool collectRepresentationIssues = false)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_built) throw new InvalidOperationException("Discovery has already been completed.");
        // Every batch must match the construction schema in field count, schema metadata, each
        // field and each column type, because bindings hold field positions.
        if (batch.Schema.FieldsList.Count != _schema.FieldsList.Count || !WriterSchemaValidation.SameMetadata(_schema.Metadata, batch.Schema.Metadata)) throw new ArgumentException("Arrow schema changed during missing-code discovery.");
        // A column shorter than the batch would make the row loop below read past its end, so it
        // is rejected too.
        for (var i = 0; i < _schema.FieldsList.Count; i++)
            if (!WriterSchemaValidation.SameField(_schema.GetFieldByIndex(i), batch.Schema.GetFieldByIndex(i), true) || !WriterSchemaValidation.SameType(_schema.GetFieldByIndex(i).DataType, batch.Column(i).Data.DataType, true) || batch.Column(i).Length < batch.Length) throw new ArgumentException("Arrow field metadata or type changed during missing-code discovery.");
        for (var c = 0; c < _columns.Length; c++)
        {
            token.ThrowIfCancellationRequested();
            var state = _columns[c];
            var primaryArray = batch.Column(state.Binding.PrimaryIndex);
            var companion = state.Binding.CompanionIndex >= 0 ? batch.Column(state.Binding.CompanionIndex) : null;
            for (var row = 0; row < batch.Length; row++)
            {
                // Checks cancellation once every 4096 rows (rows 0, 4096, 8192 and so on), keeping
                // the per-row cost low.
                if ((row & 0xfff) == 0) token.ThrowIfCancellationRequested();
                var primaryNull = primaryArray.IsNull(row);
                // A non-null companion value names the missing reason, so the primary must be null
                // in that row. The companion code is recorded as observed, which also enforces
                // explicit mapping coverage.
                if (companion != null && !companion.IsNull(row))
                {
                    if (!primaryNull)
                        throw new ArgumentException($"'{state.Binding.Field.Name}' has simultaneous primary and companion values at batch row {row}.");
                    AddCode(state, ReadCode(state, companion, row), true);
                    continue;
                }
                // A null primary with no companion value is system missing; a complete declared
                // set that excludes system missing makes this row a contradiction.
                if (primaryNull)
                {
                    if (state.Declared is not null && !state.DeclaredContainsSystem) throw new ArgumentException("Observed system missing contradicts a complete supplied code domain.");
                    state.ContainsSystem = true;
                    continue;
                }
                // Native missing primaries are recorded as codes: SPSS numeric columns use the
                // Float64 value itself, and all other columns go through ReadCode.
                if (state.ReadsPrimaryCodes && IsNativePrimaryMissing(state, primaryArray, row))
                    AddCode(state, state.Binding.Metadata?.Spss is { } spss && !state.Binding.IsCharacter ? MissingValueCode.FromFloat64(WriterMissingCodeReader.Number(primaryArray, row)) : ReadCode(state, primaryArray, row), true);
                else if (_target == WriterMissingTarget.Spss)
                {
                    // Ordinary values only matter for SPSS, where they are blockers that generated
                    // missing keys and ranges must not collide with.
                    if (state.Binding.IsCharacter)
                    {
                        if (state.RepresentationFailure is not null) continue;
                        // StringArray values are flagged as UTF-8, so they are compared after
                        // conversion to the target encoding.
                        try { AddCharacterBlocker(state, ((BinaryArray)primaryArray).GetBytes(row), primaryArray is StringArray); }
                        catch (EncoderFallbackException exception) when (collectRepresentationIssues) { state.RepresentationFailure = exception.Message; }
                    }
                    else
                    {
                        if (state.RepresentationFailure is not null) continue;
                        double number;
                        // Only the listed exception types are captured when collecting issues; any
                        // other exception propagates.
                        try { number = WriterMissingCodeReader.Number(primaryArray, row); }
                        catch (Exception exception) when (collectRepresentationIssues
                            && exception is ArgumentException or NotSupportedException or OverflowException) { state.RepresentationFailure = exception.Message; continue; }
                        // _blockers is non-null here, because this branch runs only for the SPSS
                        // target, which creates it.
                        _blockers!.Add(c, number, token);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Adds a known, unobserved code, so explicit mapping coverage is not enforced, but a declared
    /// complete set still is.
    /// </summary>
    internal void SeedCode(int primaryIndex, MissingValueCode code) => AddCode(_columns[_byPrimary[primaryIndex]], code, false);
    /// <summary>
    /// Does nothing for non-SPSS targets, because _blockers is null.
    /// </summary>
    internal void ObserveOrdinaryNumber(int primaryIndex, double value, CancellationToken token = default) => _blockers?.Add(_byPrimary[primaryIndex], value, token);

    /// <summary>
    /// Consumes the discovery. Gap finders are fed the blockers first, then each column is assigned
    /// codes in sorted code order while issues are collected. Overall success is false if any
    /// column has a representation failure or an unrepresentable set that is not delegated to a
    /// companion.
    /// </summary>
    internal WriterMissingPlan Build(CancellationToken token = default)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_built) throw new InvalidOperationException("Discovery has already been completed.");
        _built = true;
        var gaps = new WriterMissingGapFinder[_columns.Length];
        for (var column = 0; column < _columns.Length; column++)
        {
            var state = _columns[column];
            // Each gap finder is sized by the count of non-system codes, which is how many
            // generated values Spss consumes.
            gaps[column] = new WriterMissingGapFinder(state.Codes.Count(code => NativeTag(state, code) is not '.'));
        }
        // Blockers arrive in the order Sorted yields them; each one also feeds the column's
        // explicit collision check.
        if (_blockers != null) foreach (var blocker in _blockers.Sorted(token)) { gaps[blocker.Column].Observe(blocker.Value); _columns[blocker.Column].ObserveExplicitCollision(blocker.Value); }
        var plans = new WriterMissingColumnPlan[_columns.Length];
        var reports = new MissingValueColumnReport[_columns.Length];
        var issues = new List<MissingValueConversionIssue>();
        var succeeded = true;
        for (var index = 0; index < _columns.Length; index++)
        {
            token.ThrowIfCancellationRequested(); var state = _columns[index];
            // A representation failure fails the build, but the column is still planned and
            // reported.
            if (state.RepresentationFailure is not null) { issues.Add(new("TargetRepresentation", state.RepresentationFailure, state.Binding.PrimaryIndex)); succeeded = false; }
            // Sorting gives a deterministic order, and the same order pairs codes[i] with
            // assigned[i] in the mappings below.
            var codes = state.Codes.Order().ToArray();
            MissingValueCode[]? assigned;
            SpssMissingValues? definition = null;
            string? failure = null;
            // Strategy precedence: explicit mappings come first, then character columns, then SPSS
            // numeric columns; the remaining numeric columns get target tags.
            if (state.Explicit != null) assigned = Explicit(state, codes, out definition, out failure);
            else if (state.Binding.IsCharacter) assigned = Characters(state, codes, out definition, out failure);
            else if (_target == WriterMissingTarget.Spss) assigned = Spss(state, codes, gaps[index].Finish(), out definition, out failure);
            else assigned = Tags(state, codes, out failure);
            // A failure is delegated rather than fatal when the policy keeps unrepresentable
            // reasons in a separate companion; it is still reported, under a different condition.
            var delegated = assigned is null && _options.UnrepresentableValues == UnrepresentableMissingValuePolicy.KeepSeparate;
            if (assigned is null)
            {
                var condition = delegated ? "MissingCompanionKeptSeparate" : "MissingValuesNotRepresentable";
                issues.Add(new(condition, failure ?? "The target cannot represent every missing reason distinctly.", state.Binding.PrimaryIndex));
                // &= keeps any earlier failure, including a representation failure on this same
                // column.
                succeeded &= delegated;
            }
            // Empty when assignment failed; otherwise each strategy returns exactly one
            // destination per sorted code.
            var mappings = new MissingValueMapping[assigned?.Length ?? 0];
            for (var i = 0; i < mappings.Length; i++) mappings[i] = new(codes[i], assigned![i]);
            var report = new MissingValueColumnReport(state.Binding.PrimaryIndex, state.Binding.CompanionIndex,
                state.Binding.SourceIndex, state.Binding.Field.Name, state.ContainsSystem, delegated, mappings);
            // The last plan flag is true only for a complete declared set that excludes system
            // missing.
            reports[index] = report; plans[index] = new(state.Binding, report, definition, state.ReadsPrimaryCodes, state.Declared is not null && !state.DeclaredContainsSystem);
        }
        return new(plans, new(_target, reports, issues.ToArray(), succeeded));
    }

    /// <summary>
    /// Assigns native tag slots to numeric missing codes for SAS, XPORT and Stata targets in two
    /// passes. First, codes whose own tag has a free slot keep it. Then the rest take the lowest
    /// free tagged slot, with system-missing slot 0 as the last resort.
    /// </summary>
    private MissingValueCode[]? Tags(ColumnState state, MissingValueCode[] codes, out string? failure)
    {
        failure = null;
        var source = NativeSource(state);
        // Codes count as native when the source family matches the target: SAS7BDAT or XPORT for
        // SAS and XPORT targets, Stata DTA for the others.
        var nativeSource = _target is WriterMissingTarget.Sas or WriterMissingTarget.Xport
            ? source is DataFrameSourceFormat.Sas7bdat or DataFrameSourceFormat.SasXport
            : source == DataFrameSourceFormat.StataDta;
        // StrictNative refuses to reinterpret codes from another format, even when tags would fit.
        if (_options.Mode == MissingValueConversionMode.StrictNative && codes.Length > 0 && !nativeSource) { failure = "Strict native conversion cannot reinterpret explicitly declared foreign missing codes."; return null; }
        // SAS and XPORT offer ._ and .A to .Z, which is 27 tagged slots; Stata offers 26 lettered
        // ones. Slot 0 is system missing in both.
        var slots = _target is WriterMissingTarget.Sas or WriterMissingTarget.Xport ? 27 : 26;
        var destinations = new MissingValueCode[codes.Length];
        var used = new bool[slots + 1]; // slot zero is system missing, the rest are tagged missing codes.
        // System missing occupies slot 0 before any code is placed, so the second pass can only
        // use slot 0 when the column has no system missing.
        used[0] = state.ContainsSystem;
        var natural = new bool[codes.Length];
        for (var i = 0; i < codes.Length; i++)
        {
            // Keep Stata payloads unchanged when neither the column's release
            // nor release 118 classifies them as canonical missing values.
            if (_target == WriterMissingTarget.Stata && source == DataFrameSourceFormat.StataDta
                && Storage(codes[i].Kind) is { } sourceStorage && (state.StataStorage is null || state.StataStorage == sourceStorage))
            {
                // Classification is retried under release 118 only when the column's release finds
                // the payload noncanonical. A kept payload counts as natural and consumes no slot.
                var source118 = StataMissingValue.Classify(Release(state), sourceStorage, codes[i].Bits);
                if (source118.Kind == StataMissingKind.Noncanonical)
                {
                    source118 = StataMissingValue.Classify(118, sourceStorage, codes[i].Bits);
                    if (source118.Kind == StataMissingKind.Noncanonical) { destinations[i] = codes[i]; natural[i] = true; continue; }
                }
            }
            var tag = NativeTag(state, codes[i]);
            // Tag 'C' maps to slot 4 for SAS (2 + 2) and slot 3 for Stata (2 + 1). '_' only has a
            // slot for SAS. An untagged code gets -1 and waits for the second pass.
            int slot = tag switch
            {
                '.' => 0,
                '_' when _target is WriterMissingTarget.Sas or WriterMissingTarget.Xport => 1,
                >= 'A' and <= 'Z' => tag.Value - 'A' + (_target is WriterMissingTarget.Sas or WriterMissingTarget.Xport ? 2 : 1),
                _ => -1
            };
            // Several codes may share slot 0, since each is a system-missing code. Any other slot
            // goes to the first code, in sorted order, that claims it.
            if (slot >= 0 && (!used[slot] || tag is '.')) { used[slot] = true; destinations[i] = TagDestination(slot); natural[i] = true; continue; }
            // In StrictNative, any code without a free native slot fails the whole column.
            if (_options.Mode == MissingValueConversionMode.StrictNative) { failure = "Strict native conversion requires compatible, distinct native missing tags."; return null; }
        }
        for (var i = 0; i < codes.Length; i++)
        {
            if (natural[i]) continue;
            var available = -1;
            // Scans from slot 1, so reassigned reasons prefer tagged codes over system missing.
            for (var slot = 1; slot < used.Length; slot++) if (!used[slot]) { available = slot; break; }
            if (available < 0 && !used[0]) available = 0;
            // A Stata column with system missing and 27 non-native codes fills slots 1 to 26, then
            // finds slot 0 taken and fails.
            if (available < 0) { failure = $"The column needs {codes.Length} distinct missing reasons plus {(state.ContainsSystem ? 1 : 0)} system-missing category; {_target} has {slots + 1} numeric missing codes."; return null; }
            used[available] = true;
            destinations[i] = TagDestination(available);
        }
        return destinations;
    }

    /// <summary>
    /// Maps a slot to the target's code. SAS and XPORT use strings: 0 is ".", 1 is "._" and 4 is
    /// ".C". Other targets use a Float64 bit pattern that adds the slot shifted left 40 bits to a
    /// fixed base, so slot 3 adds 3 &lt;&lt; 40 and each slot has distinct bits.
    /// </summary>
    private MissingValueCode TagDestination(int slot)
    {
        if (_target is WriterMissingTarget.Sas or WriterMissingTarget.Xport)
        {
            var text = slot switch { 0 => ".", 1 => "._", _ => "." + (char)('A' + slot - 2) };
            return MissingValueCode.FromString(text);
        }
        return MissingValueCode.FromFloat64Bits(0x7fe0000000000000UL + ((ulong)slot << 40));
    }

    /// <summary>
    /// Returns '.', an uppercase tag letter or '_' for codes that the column's effective source
    /// format treats as native missing, and null otherwise.
    /// </summary>
    private char? NativeTag(ColumnState state, MissingValueCode code)
    {
        var source = NativeSource(state);
        if (source is DataFrameSourceFormat.Sas7bdat or DataFrameSourceFormat.SasXport)
        {
            ReadOnlySpan<byte> bytes = code.Bytes.Span;
            if (code.Kind == MissingValueCodeKind.String && bytes.SequenceEqual("."u8)) return '.';
            // SAS tags are two-byte strings: a dot, then an uppercase letter or an underscore.
            if (code.Kind == MissingValueCodeKind.String && bytes.Length == 2 && bytes[0] == '.' && ((bytes[1] is >= (byte)'A' and <= (byte)'Z') || bytes[1] == '_')) return (char)bytes[1];
        }
        if (source == DataFrameSourceFormat.StataDta && !code.IsCharacter && Storage(code.Kind) is { } storage)
        {
            var missing = StataMissingValue.Classify(Release(state), storage, code.Bits);
            // Stata tags are uppercased so they share the A to Z slot mapping used in Tags.
            return missing.Kind switch { StataMissingKind.System => '.', StataMissingKind.Tagged => char.ToUpperInvariant(missing.Tag!.Value), _ => null };
        }
        if (DataFrameDescription.IsSpss(state.Binding.SourceFormat) || state.SpssDefinition is not null)
        {
            // For SPSS sources, or any column given an SPSS definition, double.MinValue is treated
            // as system missing.
            if (code.Kind == MissingValueCodeKind.Float64 && BitConverter.UInt64BitsToDouble(code.Bits) == double.MinValue) return '.';
        }
        return null;
    }
    /// <summary>
    /// In StrictNative, authored columns are read with the rules of the target's own format; other
    /// modes use the binding's source format.
    /// </summary>
    private DataFrameSourceFormat NativeSource(ColumnState state)
        => _options.Mode == MissingValueConversionMode.StrictNative && state.Binding.SourceFormat == DataFrameSourceFormat.Authored
            ? (_target is WriterMissingTarget.Sas or WriterMissingTarget.Xport
                ? DataFrameSourceFormat.Sas7bdat
                : (_target == WriterMissingTarget.Stata ? DataFrameSourceFormat.StataDta : DataFrameSourceFormat.SpssSav))
            : state.Binding.SourceFormat;

    /// <summary>
    /// Decides whether a non-null primary value is itself a native missing code. SPSS columns test
    /// the declared user-missing values, plus double.MinValue for numbers. Other columns ask the
    /// Stata classifier, and kinds without a Stata storage type are never missing.
    /// </summary>
    private bool IsNativePrimaryMissing(ColumnState state, IArrowArray array, int row)
    {
        if (state.Binding.Metadata?.Spss is { } spss)
        {
            if (state.Binding.IsCharacter) return IsMissing(spss.MissingValues, ((BinaryArray)array).GetBytes(row));
            var number = WriterMissingCodeReader.Number(array, row);
            return number == double.MinValue || IsMissing(spss.MissingValues, number);
        }
        var code = WriterMissingCodeReader.Read(array, row);
        if (Storage(code.Kind) is { } storage)
            return StataMissingValue.Classify(Release(state), storage, code.Bits).Kind != StataMissingKind.Noncanonical;
        return false;
    }

    /// <summary>
    /// Falls back from the column's resolved alias release to the dataset's Stata release, then to
    /// 118.
    /// </summary>
    private int Release(ColumnState state)
        => state.Binding.Metadata?.Stata?.ResolvedAlias?.Release ?? _metadata.Stata?.Release ?? 118;

    private static StataStorageType? Storage(MissingValueCodeKind kind) => kind switch
    {
        MissingValueCodeKind.Int8 => StataStorageType.Byte,
        MissingValueCodeKind.Int16 => StataStorageType.Int,
        MissingValueCodeKind.Int32 => StataStorageType.Long,
        MissingValueCodeKind.Float32 => StataStorageType.Float,
        MissingValueCodeKind.Float64 => StataStorageType.Double,
        _ => null
    };

    /// <summary>
    /// Keeps a native definition when it already covers every code. Otherwise it uses generated
    /// values from the column's gap finder: system missing is mapped to double.MinValue, and each
    /// other code takes the next generated value in sorted order.
    /// </summary>
    private MissingValueCode[]? Spss(ColumnState state, MissingValueCode[] codes, MissingValueCode[]? generated,
        out SpssMissingValues? missing, out string? failure)
    {
        failure = null;
        missing = null;
        // A definition set through SetSpssDefinition takes precedence over the binding metadata.
        var native = state.SpssDefinition ?? state.Binding.Metadata?.Spss?.MissingValues;
        // All is true for an empty code list, so a column with a native definition and no codes
        // keeps that definition.
        if (native != null && codes.All(code => NativeTag(state, code) is '.' || (code.Kind == MissingValueCodeKind.Float64 && IsMissing(native, WriterMissingCodeReader.Number(code)))))
        {
            missing = native;
            return codes.Select(code => NativeTag(state, code) is '.' ? MissingValueCode.FromFloat64(double.MinValue) : code).ToArray();
        }
        if (_options.Mode == MissingValueConversionMode.StrictNative && codes.Length > 0)
        {
            failure = "Strict SPSS conversion requires declared native missing values."; return null;
        }
        // A null gap result is only fatal when some non-system code needs a generated value;
        // system-only columns continue with an empty list.
        if (generated == null && codes.Any(code => NativeTag(state, code) is not '.')) { failure = "No collision-free finite SPSS missing interval is available."; return null; }
        generated ??= [];
        // Up to three generated values become discrete keys; more become a range from their
        // minimum to their maximum.
        missing = NumericDefinition(generated);
        var assigned = new MissingValueCode[codes.Length]; var next = 0;
        for (var i = 0; i < assigned.Length; i++) assigned[i] = NativeTag(state, codes[i]) is '.' ? MissingValueCode.FromFloat64(double.MinValue) : generated[next++];
        return assigned;
    }

    /// <summary>
    /// Assigns SPSS character missing keys, at most three per column. Each code first tries to keep
    /// its own declared native key. Otherwise it takes the next generated token that fits the width
    /// and avoids blockers and keys already chosen. Other targets cannot merge character reasons,
    /// so any code fails there.
    /// </summary>
    private MissingValueCode[]? Characters(ColumnState state, MissingValueCode[] codes, out SpssMissingValues? missing, out string? failure)
    {
        failure = null; missing = null;
        if (codes.Length == 0) return [];
        if (_target != WriterMissingTarget.Spss || codes.Length > 3) { failure = "The target cannot merge these distinct character missing reasons; keep the companion separately."; return null; }
        // Keys are capped at eight bytes and at the column width, with a set width taking
        // precedence over storage length: storage length 4 gives width 4, and no width at all
        // gives 8.
        var width = Math.Min(8, state.CharacterWidth ?? state.Binding.Metadata?.StorageLength ?? 8);
        var binary = state.Binding.Field.DataType.TypeId == Apache.Arrow.Types.ArrowTypeId.Binary;
        var assigned = new MissingValueCode[codes.Length];
        var used = new HashSet<MissingValueCode>();
        var nativeSpss = state.SpssDefinition ?? state.Binding.Metadata?.Spss?.MissingValues;
        // Shared across codes, so a token rejected or taken for one code is never retried for the
        // next.
        var nativeIndex = 0;
        for (var i = 0; i < codes.Length; i++)
        {
            var code = codes[i];
            // Trimming makes "AB  " and "AB" the same key. Non-character codes, such as system
            // missing, get null and go straight to token generation.
            var bytes = code.IsCharacter ? TrimPadding(Encode(code)).ToArray() : null;
            // SAV user-missing keys hold at most eight bytes.
            if (nativeSpss is not null && bytes is not null && bytes.Length <= width
                && code.Kind == (binary ? MissingValueCodeKind.Binary : MissingValueCodeKind.String)
                && IsMissing(nativeSpss, bytes)
                && state.CharacterBlockers.Contains(MissingValueCode.FromBytes(bytes)) is false
                && used.Add(MissingValueCode.FromBytes(bytes)))
            {
                // String columns keep the key as decoded text; binary columns keep the bytes.
                assigned[i] = binary ? MissingValueCode.FromBytes(bytes) : MissingValueCode.FromString(_encoding.GetString(bytes));
                continue;
            }
            if (_options.Mode == MissingValueConversionMode.StrictNative) { failure = "Strict SPSS character conversion requires compatible declared missing keys."; return null; }
            var found = false;
            // The bound leaves room for each blocker and each code of the column to reject one
            // token, plus one more.
            var attempts = state.CharacterBlockers.Count + codes.Length + 1;
            while (nativeIndex < attempts)
            {
                var text = CharacterToken(nativeIndex++);
                // POR missing-value tokens avoid '#' and '`'.
                if (_encoding is SpssPorEncoding)
                    text = text.Replace('#', '£').Replace('`', '‘');
                var candidate = _encoding.GetBytes(text);
                // The search for this code stops at the first token too wide to encode within the
                // width, even if attempts remain.
                if (candidate.Length > width) break;
                var value = MissingValueCode.FromBytes(candidate);
                if (!state.CharacterBlockers.Contains(value) && used.Add(value)) { assigned[i] = binary ? value : MissingValueCode.FromString(text); found = true; break; }
            }
            if (!found) { failure = "No collision-free character missing tokens fit the authored width."; return null; }
        }
        // The definition lists the assigned keys as discrete values, in sorted-code order.
        missing = SpssMissingValues.Discrete(assigned.Select(code => code.Kind == MissingValueCodeKind.Binary
            ? SpssValue.FromBytes(code.Bytes.Span) : SpssValue.FromString(code.Text!)).ToArray());
        return assigned;
    }

    /// <summary>
    /// Widths must be positive; a set width overrides storage length when Characters and Explicit
    /// cap key sizes.
    /// </summary>
    internal void SetCharacterWidth(int primaryIndex, int width)
    { ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width); _columns[_byPrimary[primaryIndex]].CharacterWidth = width; }
    /// <summary>
    /// Records the Stata storage type that Tags uses to decide which codes may keep their raw
    /// payload.
    /// </summary>
    internal void SetStataStorage(int primaryIndex, StataStorageType storage)
    { if (!Enum.IsDefined(storage)) throw new ArgumentOutOfRangeException(nameof(storage)); _columns[_byPrimary[primaryIndex]].StataStorage = storage; }
    /// <summary>
    /// Installs an SPSS definition for a column and seeds it the same way SeedMetadata does.
    /// Discrete values and labels inside the definition become known codes. Numeric labels outside
    /// it block generated ranges, and character labels outside it become character blockers. Only
    /// calls made before Build affect the plan.
    /// </summary>
    internal void SetSpssDefinition(int primaryIndex, SpssMissingValues missing, IReadOnlyList<SpssValueLabel>? labels = null, int? width = null)
    {
        ArgumentNullException.ThrowIfNull(missing); var state = _columns[_byPrimary[primaryIndex]]; state.SpssDefinition = missing;
        if (width != null) SetCharacterWidth(primaryIndex, width.Value);
        foreach (var value in missing.DiscreteValues) AddCode(state, FromSpss(value, state), false);
        foreach (var label in labels ?? [])
        {
            if (label.Value.IsSystemMissing) { AddCode(state, MissingValueCode.FromFloat64(double.MinValue), false); continue; }
            if (label.Value.Number is { } number)
            {
                if (IsMissing(missing, number)) AddCode(state, MissingValueCode.FromFloat64(number), false);
                else ObserveOrdinaryNumber(primaryIndex, number);
            }
            else if (state.Binding.IsCharacter)
            {
                var value = FromSpss(label.Value, state); var encoded = Encode(value);
                if (IsMissing(missing, encoded))
                    AddCode(state, value, false);
                else
                    AddCharacterBlocker(state, encoded);
            }
        }
    }

    /// <summary>
    /// Turns an ordinal into a token over a 91-character alphabet using bijective numbering, capped
    /// at eight characters: 0 gives "0", 90 gives "~", 91 gives "00" and 92 gives "01".
    /// </summary>
    private static string CharacterToken(int ordinal)
    {
        const string alphabet = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz!#$%&()*+,-./:;<=>?@[]^_`{|}~";
        Span<char> buffer = stackalloc char[8];
        var length = 0;
        do
        {
            buffer[length++] = alphabet[ordinal % alphabet.Length];
            // Subtracting one after dividing makes each token length follow the last without gaps.
            // For 91, 91 % 91 picks '0'; then 91 / 91 - 1 = 0 picks another '0'; then 0 / 91 - 1 =
            // -1 ends the loop.
            ordinal = ordinal / alphabet.Length - 1;
        } while (ordinal >= 0 && length < buffer.Length);
        // Characters are produced least significant first, so they are reversed into reading
        // order.
        buffer[..length].Reverse();
        return new(buffer[..length]);
    }

    /// <summary>
    /// Validates explicit mappings rather than choosing destinations. Every sorted code must be
    /// mapped, destinations must be distinct, and each must be a valid code for the target. For
    /// SPSS it also builds the definition, and fails the column on a collision with ordinary values
    /// or labels.
    /// </summary>
    private MissingValueCode[]? Explicit(ColumnState state, MissingValueCode[] codes, out SpssMissingValues? missing, out string? failure)
    {
        missing = null; failure = null; var assigned = new MissingValueCode[codes.Length]; var destinations = new HashSet<MissingValueCode>();
        var encodedCharacters = new HashSet<MissingValueCode>();
        for (var i = 0; i < codes.Length; i++)
        {
            // Unlike AddCode, this check also covers codes added without observation, such as
            // seeded metadata codes.
            if (!state.Explicit!.TryGetValue(codes[i], out var destination)) throw new ArgumentException("Explicit mappings do not cover every discovered source missing reason.");
            if (!destinations.Add(destination)) throw new ArgumentException("Explicit mappings collapse distinct source missing reasons.");
            if (_target is WriterMissingTarget.Sas or WriterMissingTarget.Stata or WriterMissingTarget.Xport)
            {
                // Counts include slot 0, so the loop accepts every TagDestination the target can
                // produce: 28 for SAS and XPORT, 27 for Stata.
                var slots = _target is WriterMissingTarget.Sas or WriterMissingTarget.Xport ? 28 : 27;
                var valid = false;
                // When the column has system missing, only system-missing sources may map to slot
                // 0, which keeps that code reserved for them.
                var firstSlot = state.ContainsSystem && NativeTag(state, codes[i]) is not '.' ? 1 : 0;
                for (var slot = firstSlot; slot < slots; slot++) valid |= destination == TagDestination(slot);
                if (!valid) throw new ArgumentException("Explicit destination must be an available canonical target missing code.");
            }
            else if (!state.Binding.IsCharacter)
            {
                // double.MinValue is the system-missing code elsewhere in this class; the
                // neighbouring value above it and double.MaxValue are refused as well.
                if (destination.Kind != MissingValueCodeKind.Float64 || !double.IsFinite(WriterMissingCodeReader.Number(destination))
                    || WriterMissingCodeReader.Number(destination) == double.MaxValue || WriterMissingCodeReader.Number(destination) == double.MinValue
                    || WriterMissingCodeReader.Number(destination) == Math.BitIncrement(double.MinValue))
                    throw new ArgumentException("SPSS numeric destinations require finite nonreserved Float64 codes.");
            }
            else
            {
                var expected = state.Binding.Field.DataType.TypeId == Apache.Arrow.Types.ArrowTypeId.Binary
                    ? MissingValueCodeKind.Binary : MissingValueCodeKind.String;
                var maximumWidth = Math.Min(8, state.CharacterWidth ?? state.Binding.Metadata?.StorageLength ?? 8);
                if (destination.Kind != expected || Encode(destination).Length > maximumWidth)
                    throw new ArgumentException("SPSS character destinations must match the primary type and fit its width and eight-byte missing-key limit.");
                // Keys are compared after encoding and after trimming trailing spaces, so "A" and
                // "A " collide.
                var key = MissingValueCode.FromBytes(TrimPadding(Encode(destination)));
                if (!encodedCharacters.Add(key))
                    throw new ArgumentException("Explicit SPSS character codes become identical after target encoding and fixed padding.");
                // Collisions are recorded rather than thrown, so the column fails with an issue
                // once the definition is built.
                state.ExplicitCollision |= state.CharacterBlockers.Contains(key);
            }
            assigned[i] = destination;
        }
        if (_target == WriterMissingTarget.Spss)
        {
            if (state.Binding.IsCharacter)
            {
                if (assigned.Length > 3) { failure = "SPSS supports at most three character missing keys."; return null; }
                missing = SpssMissingValues.Discrete(assigned.Select(code => code.Kind == MissingValueCodeKind.Binary
                    ? SpssValue.FromBytes(code.Bytes.Span) : SpssValue.FromString(code.Text!)).ToArray());
            }
            else missing = NumericDefinition(assigned);
            // ExplicitCollision can come from character blockers found here, or from numeric
            // blockers fed in Build before this method runs.
            if (state.ExplicitCollision) { failure = "An explicit SPSS missing code or its encompassing range collides with an ordinary primary value or label."; return null; }
        }
        return assigned;
    }

    /// <summary>
    /// -9, -8 and -7 become three discrete values. Adding -1 makes a range from -9 to -1, which
    /// also covers every ordinary value in between.
    /// </summary>
    private static SpssMissingValues NumericDefinition(MissingValueCode[] values)
    {
        if (values.Length <= 3) return SpssMissingValues.Discrete(values.Select(code => SpssValue.FromNumber(WriterMissingCodeReader.Number(code))).ToArray());
        var low = double.PositiveInfinity; var high = double.NegativeInfinity;
        foreach (var code in values) { var number = WriterMissingCodeReader.Number(code); low = Math.Min(low, number); high = Math.Max(high, number); }
        return SpssMissingValues.Range(low, high);
    }

    /// <summary>
    /// For string and binary arrays, an equal code already known to the column is returned, so
    /// repeated rows allocate nothing new; only new byte codes are charged to the budget.
    /// </summary>
    private MissingValueCode ReadCode(ColumnState state, IArrowArray array, int row)
    {
        if (array is BinaryArray bytes)
        {
            var raw = bytes.GetBytes(row);
            // SPSS character values are space padded, so the padding is trimmed to match seeded
            // keys.
            if (state.Binding.IsCharacter && state.Binding.Metadata?.Spss != null) raw = TrimPadding(raw);
            var kind = array is StringArray ? MissingValueCodeKind.String : MissingValueCodeKind.Binary;
            // Reuse an already known code and equality-compare only the bytes
            // in its hash bucket.
            var hash = MissingValueCode.CharacterHash(raw);
            if (state.CharacterCodes.TryGetValue(hash, out var candidates))
                foreach (var candidate in candidates)
                    if (candidate.Kind == kind && candidate.Bytes.Span.SequenceEqual(raw)) return candidate;
            Reserve(raw.Length + 32);
            return new(kind, 0, raw.ToArray());
        }
        return WriterMissingCodeReader.Read(array, row);
    }

    /// <summary>
    /// observed is true for codes read from batches, and only those must be covered by an explicit
    /// mapping. Every code, observed or seeded, must lie in a declared complete set.
    /// </summary>
    private void AddCode(ColumnState state, MissingValueCode code, bool observed)
    {
        if (state.Declared is not null && !state.Declared.Contains(code))
            throw new ArgumentException("Observed missing code is absent from the supplied complete code set.");
        if (state.Explicit is not null && observed && !state.Explicit.ContainsKey(code))
            throw new ArgumentException("Observed missing code is absent from the supplied complete mapping.");
        // Duplicates return before the budget is charged, so the cost is paid once per distinct
        // code.
        if (state.Codes.Contains(code)) return;
        Reserve(160 + code.Bytes.Length);
        state.Codes.Add(code);
        // Character codes are also indexed by hash, so ReadCode can find them without allocating.
        if (code.IsCharacter)
        {
            var hash = MissingValueCode.CharacterHash(code.Bytes.Span);
            if (!state.CharacterCodes.TryGetValue(hash, out var collisions))
                state.CharacterCodes.Add(hash, collisions = []);
            collisions.Add(code);
        }
    }

    /// <summary>
    /// Records an ordinary character value that SPSS missing keys must not equal. UTF-8 input is
    /// converted to the target encoding and trailing spaces are trimmed. Values longer than eight
    /// bytes are dropped because no key can match them, and duplicates are stored once.
    /// </summary>
    private void AddCharacterBlocker(ColumnState state, scoped ReadOnlySpan<byte> bytes, bool utf8 = false)
    {
        Span<char> text = stackalloc char[32];
        Span<byte> encodedBytes = stackalloc byte[128];
        // Conversion is skipped when the target encoding is already UTF-8 (code page 65001).
        // Inputs over 32 bytes are dropped before decoding, which keeps the decode within the
        // 32-character buffer.
        if (utf8 && _encoding.CodePage != 65001)
        {
            // Compare UTF-8 values in the target encoding.
            if (bytes.Length > text.Length) return;
            var characters = SpssWritePlan.Utf8.GetChars(bytes, text);
            var encoded = _encoding.GetBytes(text[..characters], encodedBytes);
            bytes = encodedBytes[..encoded];
        }
        // SPSS character missing codes are space padded. Treat padded
        // variants as the same value.
        bytes = TrimPadding(bytes);
        // Longer character values cannot match an authored SPSS missing key
        // and are excluded before allocating their candidate reservation.
        if (bytes.Length > 8) return;
        var hash = MissingValueCode.CharacterHash(bytes);
        if (state.BlockerHashes.TryGetValue(hash, out var collisions))
            foreach (var existing in collisions)
                if (existing.Bytes.Span.SequenceEqual(bytes)) return;
        // Charged only for new blockers, after the length and duplicate checks.
        Reserve(96 + bytes.Length);
        var value = MissingValueCode.FromBytes(bytes);
        state.CharacterBlockers.Add(value);
        (collisions ??= []).Add(value);
        // Stores the bucket back in case it was just created.
        state.BlockerHashes[hash] = collisions;
    }

    /// <summary>
    /// Text goes through the exception-fallback encoding, so unencodable text throws
    /// EncoderFallbackException.
    /// </summary>
    private byte[] Encode(MissingValueCode code)
        => code.Kind == MissingValueCodeKind.Binary ? code.Bytes.ToArray() : _encoding.GetBytes(code.Text!);

    /// <summary>
    /// Only trailing 0x20 bytes are removed: "AB  " becomes "AB", while leading spaces and other
    /// whitespace stay.
    /// </summary>
    private static ReadOnlySpan<byte> TrimPadding(ReadOnlySpan<byte> bytes)
    {
        var end = bytes.Length;
        while (end > 0 && bytes[end - 1] == 0x20) end--;
        return bytes[..end];
    }

    /// <summary>
    /// Seeds codes and blockers from source metadata: SPSS missing values and value labels, and
    /// Stata value labels whose values sit at or just above a release-dependent base.
    /// </summary>
    private void SeedMetadata()
    {
        foreach (var state in _columns)
        {
            if (state.Binding.Metadata?.Spss is { } spss)
            {
                // Columns with SPSS metadata and no companion carry their missing values in the
                // primary field.
                state.ReadsPrimaryCodes = state.Binding.CompanionIndex < 0;
                foreach (var value in spss.MissingValues.DiscreteValues) AddCode(state, FromSpss(value, state), false);
                foreach (var label in spss.ValueLabels)
                {
                    if (label.Value.IsSystemMissing) AddCode(state, MissingValueCode.FromFloat64(double.MinValue), false);
                    else if (label.Value.Number is { } number)
                    {
                        // A numeric label inside the missing definition is a missing reason; any
                        // other labelled number is an ordinary value that generated SPSS ranges
                        // must avoid.
                        if (IsMissing(spss.MissingValues, number)) AddCode(state, MissingValueCode.FromFloat64(number), false);
                        else _blockers?.Add(_byPrimary[state.Binding.PrimaryIndex], number);
                    }
                    else if (state.Binding.IsCharacter)
                    {
                        var value = FromSpss(label.Value, state); var encoded = Encode(value);
                        if (IsMissing(spss.MissingValues, encoded))
                            AddCode(state, value, false);
                        else
                            AddCharacterBlocker(state, encoded);
                    }
                }
            }
            if (state.Binding.Metadata?.Stata is { } stata && _metadata.Stata is { } table)
            {
                // Only the label set named by this column's Stata metadata applies. Labels outside
                // the missing offsets become blockers, unless the primary is a date, timestamp,
                // struct or duration type.
                foreach (var values in table.ValueLabels.Where(value => value.Name.Value == stata.ValueLabelName.Value))
                {
                    foreach (var label in values.Labels)
                    {
                        var release = Release(state);
                        // The base depends on the release: 2147483621 from release 113 on, 32767
                        // up to release 105, and int.MaxValue in between.
                        var native = release >= 113 ? 2147483621L : release <= 105 ? (long)short.MaxValue : int.MaxValue;
                        var delta = label.Value - native;
                        // delta 0 is system missing; from release 113, deltas 1 to 26 are tagged
                        // codes. Release 118 with label 2147483623 gives delta 2.
                        if (delta == 0 || (release >= 113 && delta is >= 1 and <= 26))
                        {
                            var storage = stata.ResolvedAlias?.StorageType ?? stata.StorageType;
                            // The payload adds delta steps to the storage type's system bits: 1 <<
                            // 40 for double, 0x800 for float and 1 for integer types, so delta 2
                            // on a long column adds 2.
                            var bits = StataMissingValue.SystemBits(release, storage)
                                + (ulong)(delta * (storage == StataStorageType.Double ? 0x0000010000000000L : storage == StataStorageType.Float ? 0x00000800L : 1));
                            // The code kind follows the storage type, matching the kinds that
                            // Storage maps back.
                            AddCode(state, storage switch
                            {
                                StataStorageType.Byte => MissingValueCode.FromInt8((sbyte)bits),
                                StataStorageType.Int => MissingValueCode.FromInt16((short)bits),
                                StataStorageType.Long => MissingValueCode.FromInt32((int)bits),
                                StataStorageType.Float => MissingValueCode.FromFloat32Bits((uint)bits),
                                _ => MissingValueCode.FromFloat64Bits(bits)
                            }, false);
                        }
                        else if (state.Binding.Field.DataType.TypeId is not (Apache.Arrow.Types.ArrowTypeId.Date32
                            or Apache.Arrow.Types.ArrowTypeId.Timestamp or Apache.Arrow.Types.ArrowTypeId.Struct
                            or Apache.Arrow.Types.ArrowTypeId.Duration))
                            _blockers?.Add(_byPrimary[state.Binding.PrimaryIndex], label.Value);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Converts an SPSS value to this column's code form. System missing and numbers become
    /// Float64; character values become trimmed text for string fields, or trimmed bytes otherwise.
    /// </summary>
    private MissingValueCode FromSpss(SpssValue value, ColumnState state)
    {
        if (value.IsSystemMissing) return MissingValueCode.FromFloat64(double.MinValue);
        if (!state.Binding.IsCharacter)
        {
            if (value.Number is not { } number) throw new ArgumentException("Numeric missing definition has a nonnumeric key.");
            return MissingValueCode.FromFloat64(number);
        }
        if (state.Binding.Field.DataType.TypeId == Apache.Arrow.Types.ArrowTypeId.String && value.Text != null) return MissingValueCode.FromString(value.Text.TrimEnd(' '));
        var bytes = value.RawData.Span;
        // When no raw bytes were kept, the text is encoded with the dataset's SPSS encoding for
        // non-POR files, and with the writer encoding otherwise; both throw on unencodable text.
        if (bytes.IsEmpty && value.Text != null) bytes = (_metadata.Spss?.Encoding is { } encoding && _metadata.Spss!.Format != SpssFileFormat.Por
            ? Encoding.GetEncoding(encoding, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback) : _encoding).GetBytes(value.Text);
        return MissingValueCode.FromBytes(TrimPadding(bytes));
    }

    private static bool IsMissing(SpssMissingValues definition, double value)
    {
        // Discrete matches use exact Float64 equality.
        foreach (var discrete in definition.DiscreteValues) if (discrete.Number is { } number && number == value) return true;
        // A range test needs both ends to pass; a bound with no number that is not marked
        // unbounded makes its comparison false.
        return definition.HasRange && (definition.LowerUnbounded || value >= definition.Lower?.Number)
            && (definition.UpperUnbounded || value <= definition.Upper?.Number);
    }
    private bool IsMissing(SpssMissingValues definition, ReadOnlySpan<byte> value)
    {
        // Declared text is encoded with the writer encoding on each call, and both sides lose
        // trailing spaces before comparing.
        foreach (var discrete in definition.DiscreteValues)
            if (TrimPadding(discrete.Text != null ? _encoding.GetBytes(discrete.Text) : discrete.RawData.ToArray())
                .SequenceEqual(TrimPadding(value))) return true;
        return false;
    }

    private void ValidateOptionIndexes(IEnumerable<int>? indexes)
    {
        if (indexes is null) return;
        foreach (var index in indexes)
            if (!_byPrimary.ContainsKey(index)) throw new ArgumentException("Missing conversion options reference a nonprimary field index.");
    }

    private void Reserve(long bytes)
    {
        // checked turns a running-total overflow into OverflowException rather than wrapping below
        // the limit.
        _metadataBytes = checked(_metadataBytes + bytes);
        if (_metadataBytes > _limits.MaximumMetadataBytes) throw new InvalidDataException("Missing-code discovery exceeds MaximumMetadataBytes.");
    }

    /// <summary>
    /// Repeated calls return early; only the blocker store needs releasing.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _blockers?.Dispose();
    }

    /// <summary>
    /// Mutable per-column discovery state, shared by Observe, the seeding methods and Build.
    /// </summary>
    private sealed class ColumnState(WriterMissingBinding binding)
    {
        public WriterMissingBinding Binding { get; } = binding;
        /// <summary>
        /// Distinct missing reasons known for the column, whether observed or seeded; Build sorts
        /// them.
        /// </summary>
        public HashSet<MissingValueCode> Codes { get; } = new();
        /// <summary>
        /// Hash buckets over character codes, so ReadCode can return an existing instance.
        /// </summary>
        public Dictionary<ulong, List<MissingValueCode>> CharacterCodes { get; } = new();
        /// <summary>
        /// Trimmed ordinary character values of at most eight bytes that SPSS character keys must
        /// avoid.
        /// </summary>
        public HashSet<MissingValueCode> CharacterBlockers { get; } = new();
        /// <summary>
        /// Hash buckets used to skip duplicate blockers.
        /// </summary>
        public Dictionary<ulong, List<MissingValueCode>> BlockerHashes { get; } = new();
        /// <summary>
        /// Complete declared code set; when it is set, AddCode rejects any other code.
        /// </summary>
        public HashSet<MissingValueCode>? Declared { get; set; }
        public bool DeclaredContainsSystem { get; set; }
        public Dictionary<MissingValueCode, MissingValueCode>? Explicit { get; set; }
        /// <summary>
        /// True once system missing is declared or seen; Tags reserves slot 0 for it.
        /// </summary>
        public bool ContainsSystem { get; set; }
        public bool ReadsPrimaryCodes { get; set; }
        /// <summary>
        /// Set when an explicit SPSS destination matches an ordinary value or label; Explicit then
        /// fails the column.
        /// </summary>
        public bool ExplicitCollision { get; set; }
        /// <summary>
        /// Starts as an empty interval, so no number falls inside until a Float64 destination is
        /// added.
        /// </summary>
        public double ExplicitLower { get; set; } = double.PositiveInfinity;
        public double ExplicitUpper { get; set; } = double.NegativeInfinity;
        public int? CharacterWidth { get; set; }
        public StataStorageType? StataStorage { get; set; }
        public SpssMissingValues? SpssDefinition { get; set; }
        /// <summary>
        /// First representation error for the column. Once it is set, Observe skips the column's
        /// ordinary values and Build reports the error.
        /// </summary>
        public string? RepresentationFailure { get; set; }

        /// <summary>
        /// Only numeric columns with explicit mappings are checked.
        /// </summary>
        internal void ObserveExplicitCollision(double number)
        {
            if (Explicit is null || Binding.IsCharacter) return;
            // Avoid retaining every ordinary number when many finite ranges are
            // authored; bounds conservatively reject any number they might cover.
            if (Explicit.Count > 3) { ExplicitCollision |= number >= ExplicitLower && number <= ExplicitUpper; return; }
            // NumericDefinition keeps three or fewer destinations discrete, so only exact equality
            // collides.
            foreach (var value in Explicit.Values)
                if (value.Kind == MissingValueCodeKind.Float64)
                { var explicit_ = WriterMissingCodeReader.Number(value); ExplicitCollision |= number == explicit_; }
        }
    }
}
