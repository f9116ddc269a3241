/*
 * Builds and checks the layout used to write SPSS SAV, ZSAV or POR output from an Arrow schema and
 * a data-frame description. The constructor validates the options and the encoding, copies the
 * schema and the dictionary definition, pairs primary fields with their missing-value companion
 * fields, and creates one column plan per primary. FinishGeometry runs after the constructor, once
 * widths are known: it assigns short names, widths, byte offsets, slots and the weight slot, or
 * hands POR output to FinishPortableGeometry. Every copy or encoded text is charged against a
 * shared metadata budget through Reserve. Omit and the shared Diagnostics list record metadata the
 * chosen format cannot carry, and ValidateBatch checks each incoming batch against the copied
 * schema.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Types;

namespace Renbetra.Sasquatch.Internal;

internal sealed partial class SpssWritePlan
{
    /// <summary>
    /// String limit for SAV and ZSAV, exposed through StringLimit; POR output uses MaximumRowBytes
    /// as its limit instead.
    /// </summary>
    internal const int MaximumStringWidth = 32767;
    /// <summary>
    /// Strict UTF-8 with no byte-order mark that throws on invalid text, so measuring a key or
    /// value that holds a lone surrogate fails instead of being undercounted.
    /// </summary>
    internal static readonly Encoding Utf8 = new UTF8Encoding(false, true);
    /// <summary>
    /// Running total charged by Reserve across the constructor and later calls; it is never reset,
    /// so every reservation counts toward MaximumMetadataBytes.
    /// </summary>
    private long _metadataBytes;

    /// <summary>
    /// Two passes keep generated names from colliding: the first claims each valid, unique
    /// upper-cased source name, and the second gives every still-unnamed column a generated name
    /// that skips all claimed ones. Row width is then summed and any metadata POR cannot carry is
    /// passed to Omit.
    /// </summary>
    internal void FinishPortableGeometry()
    {
        // POR text goes through its own character table, so only the default UTF-8 setting is
        // accepted here; any other TextEncoding is rejected rather than ignored.
        if (Options.TextEncoding.CodePage != Encoding.UTF8.CodePage)
        {
            throw new ArgumentException("POR uses its canonical character table; TextEncoding is a SAV/ZSAV option.");
        }
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var column in Columns)
        {
            CancellationToken.ThrowIfCancellationRequested();
            var candidate = (column.Metadata.Spss?.ShortName ?? column.Field.Name).ToUpperInvariant();
            // POR also rejects '#' in short names. Add runs last, so a rejected candidate never
            // occupies the set, and a second column whose name upper-cases to one already taken is
            // left for the generation pass.
            if (IsShortName(candidate) && !candidate.Contains('#') && names.Add(candidate))
            {
                column.ShortName = candidate;
            }
        }
        var generated = 0;
        RowWidth = 0;
        foreach (var column in Columns)
        {
            CancellationToken.ThrowIfCancellationRequested();
            // A column not claimed in the first pass is recognised here by its empty ShortName.
            if (column.ShortName.Length == 0)
            {
                column.ShortName = NewShortName(names, ref generated);
            }
            // The comparison is case-sensitive, so a field named "age" exported as "AGE" is also
            // reported as renamed.
            if (column.ShortName != column.Field.Name)
            {
                Diagnostics.Add(new SpssDiagnostic(
                    "PortableVariableRenamed",
                    $"'{column.Field.Name}' is exported as '{column.ShortName}'.",
                    null,
                    1));
            }
            // Character columns get at least one byte and numeric columns a width of 0.
            column.Width = column.IsCharacter ? Math.Max(1, column.Width) : 0;
            column.FinishFormats();
            // Each column adds 24 bytes plus its width: a numeric column adds 24 and a width-10
            // character column adds 34. The checked addition throws on overflow before the limit
            // test.
            RowWidth = checked(RowWidth + 24 + column.Width);
            if (RowWidth > Options.Limits.MaximumRowBytes)
            {
                throw new ArgumentException("The encoded POR row exceeds MaximumRowBytes.");
            }
            if (column.Attributes.Length != 0)
            {
                Omit("VariableAttributes", "POR cannot encode variable attributes.");
            }
            if (column.Metadata.Spss?.Measure is not null ||
                column.Metadata.Spss?.DisplayWidth is not null ||
                column.Metadata.Spss?.Alignment is not null)
            {
                Omit("DisplayProperties", "POR does not carry SAV display properties.");
            }
        }
        if (Definition.Attributes.Count != 0)
        {
            Omit("Attributes", "POR cannot encode dataset attributes.");
        }
        if (Definition.VariableSets.Count != 0 || Definition.MultipleResponseSets.Count != 0)
        {
            Omit("VariableSets", "POR cannot encode variable or multiple-response sets.");
        }
        if (!string.IsNullOrEmpty(Metadata.Label))
        {
            Omit("FileLabel", "POR has no dataset-label field.");
        }
        // An unresolved optional extension at the offset of a dictionary record with subtype 14 or
        // 22 throws whatever the policy is; any other unresolved extension goes through Omit.
        foreach (var diagnostic in Metadata.Spss?.Diagnostics ?? [])
        {
            if (diagnostic.Code is "InvalidOptionalExtension" &&
                Metadata.Spss.Dictionary.FirstOrDefault(item => item.Offset == diagnostic.Offset)?.Subtype is 14 or 22)
            {
                throw new NotSupportedException("Unresolved source string geometry or missing definitions cannot be omitted.");
            }
            if (diagnostic.Code is "InvalidOptionalExtension")
            {
                Omit("InvalidExtension", "An unresolved optional source extension has no POR representation.");
            }
        }
        if (Metadata.Spss?.Format is SpssFileFormat.Sav or SpssFileFormat.Zsav)
        {
            foreach (var record in Metadata.Spss.Dictionary)
            {
                // Each type-7 record whose subtype is outside this list is reported once per
                // record through Omit.
                if (record.Type == 7 && record.Subtype is not (3 or 4 or 5 or 7 or 10 or 11 or 13 or 14 or 16 or 17 or 18 or 19 or 20 or 21 or 22))
                {
                    Omit("Extension", $"SAV extension {record.Subtype} has no POR representation.");
                }
            }
        }
        // A negative index means no weight. Unlike FinishGeometry, this path never sets
        // WeightSlot.
        if (Definition.WeightVariableIndex is { } weight && weight >= 0)
        {
            var output = Columns.FirstOrDefault(candidate => candidate.Metadata.SourceIndex == weight);
            if (output is null)
            {
                Omit("WeightVariable", "The source weight column was not selected for output.");
                // The weight check is the last step, so returning here skips only the numeric
                // test.
                return;
            }
            if (output.IsCharacter)
            {
                throw new ArgumentException("An SPSS weight variable must be numeric.");
            }
        }
    }

    /// <summary>
    /// Runs only when the source was itself POR. Each byte's first candidate position in the source
    /// translation table must hold the same entry as the canonical table, so raw bytes can be
    /// copied without transcoding.
    /// </summary>
    internal void ValidatePortableBinary(ReadOnlySpan<byte> bytes)
    {
        if (Metadata.Spss is { Format: SpssFileFormat.Por } source)
        {
            var table = source.PortableTranslationTable.Span;
            if (table.Length != 256)
            {
                throw new ArgumentException("Binary POR input requires its original character table.");
            }
            foreach (var code in bytes)
            {
                // The byte value indexes the per-byte candidate list directly; a byte with no
                // candidates is rejected.
                var candidates = source.PortableTranslationCandidates[(int)code];
                if (candidates.Count == 0 || table[candidates[0]] != SpssPorEncoding.Table[candidates[0]])
                {
                    throw new ArgumentException("Binary POR bytes require a compatible canonical character table; use decoded String input to transcode.");
                }
            }
        }
    }

    /// <summary>
    /// The encoder's counters are totals for everything it encoded. Per-column counts are reported
    /// and subtracted, and the remainder is charged to metadata: five replacements in total with
    /// three in columns leaves two for metadata.
    /// </summary>
    internal void AddPortableDiagnostics()
    {
        if (Encoding is not SpssPorEncoding por)
        {
            return;
        }
        var approximations = por.Approximations;
        var replacements = por.Replacements;
        var affected = por.AffectedValues;
        foreach (var column in Columns)
        {
            AddChanges(column.PorApproximations, column.PorReplacements, column.PorAffectedValues, $"column '{column.Field.Name}'");
            approximations -= column.PorApproximations;
            replacements -= column.PorReplacements;
            affected -= column.PorAffectedValues;
        }
        AddChanges(approximations, replacements, affected, "metadata");
    }

    /// <summary>
    /// Adds one diagnostic for each nonzero counter, with the counter as the diagnostic's count.
    /// </summary>
    private void AddChanges(long approximations, long replacements, long affected, string context)
    {
        if (approximations != 0) Diagnostics.Add(new SpssDiagnostic("PortableTextNormalized", $"Unsupported text elements in {context} were converted to supported normal forms.", null, approximations));
        if (replacements != 0) Diagnostics.Add(new SpssDiagnostic("PortableTextReplacedWithSpace", $"Unsupported text elements in {context} were replaced with individual spaces.", null, replacements));
        if (affected != 0) Diagnostics.Add(new SpssDiagnostic("PortableTextValuesChanged", $"Text values in {context} were changed by the opted-in POR fallback.", null, affected));
    }
    internal DataFrameDescription Metadata { get; }
    internal Schema Schema { get; }
    internal SpssWriterOptions Options { get; }
    internal Encoding Encoding { get; }
    internal SpssCompression Compression { get; }
    internal SpssWriteColumnPlan[] Columns { get; }
    internal SpssWriteDefinition Definition { get; }
    internal List<SpssDiagnostic> Diagnostics { get; } = [];
    /// <summary>
    /// Bytes per encoded row; zero until FinishGeometry or FinishPortableGeometry sums the columns.
    /// </summary>
    internal int RowWidth { get; private set; }
    /// <summary>
    /// One-based slot of the weight variable; it stays 0 when no output weight is set.
    /// </summary>
    internal int WeightSlot { get; private set; }
    /// <summary>
    /// Stays empty until FinishGeometry fills it, and stays empty for POR output.
    /// </summary>
    internal bool[] NumericSlots { get; private set; } = Array.Empty<bool>();
    /// <summary>
    /// True when any column plan needs its width inferred from data before geometry can be
    /// finished.
    /// </summary>
    internal bool NeedsInference { get; }
    internal CancellationToken CancellationToken { get; }
    internal bool IsPortable => Options.Format == SpssFileFormat.Por;
    /// <summary>
    /// Encoded-byte limit for a single string value.
    /// </summary>
    internal int StringLimit => IsPortable ? Options.Limits.MaximumRowBytes : MaximumStringWidth;

    internal int OutputWorkingBytes
    {
        get
        {
            // Working memory is the pooled size for a row buffer of at least 65536 bytes (1 for
            // POR), plus 64 KiB when output is POR or compressed, plus 512 KiB more for Zlib.
            // RequireWorking checks the total against the limits before it is returned.
            var bytes = WriterResourceOptions.PooledBytes(Math.Max(
                IsPortable ? 1 : 65536, RowWidth), sizeof(byte));
            bytes = checked(bytes + (IsPortable || Compression != SpssCompression.None ? 65536 : 0));
            bytes = checked(bytes + (Compression == SpssCompression.Zlib ? 524288 : 0));
            Options.Limits.RequireWorking(bytes);
            return checked((int)bytes);
        }
    }

    internal SpssWritePlan(
        DataFrameDescription metadata,
        Schema schema,
        SpssWriterOptions options,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(metadata);
        ArgumentNullException.ThrowIfNull(schema);
        ArgumentNullException.ThrowIfNull(options.TextEncoding);
        // Each limit must be positive, because a zero limit would make every write fail later.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumMetadataBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumRowBytes);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(options.Limits.MaximumTemporaryBytes);
        if (!Enum.IsDefined(options.Format) ||
            !Enum.IsDefined(options.UnsupportedMetadata) ||
            !Enum.IsDefined(options.CompressionLevel))
        {
            throw new ArgumentException("Invalid SPSS writer option.", nameof(options));
        }
        Compression = options.Compression;
        // ZSAV must use Zlib and only ZSAV may use it, while POR must use None; SAV therefore
        // takes any other defined compression value.
        if (!Enum.IsDefined(Compression) || (options.Format == SpssFileFormat.Zsav) != (Compression == SpssCompression.Zlib) ||
            (options.Format == SpssFileFormat.Por && Compression != SpssCompression.None))
        {
            throw new ArgumentException("SAV supports None/Bytecode; ZSAV requires Zlib.", nameof(options));
        }
        Metadata = metadata;
        Options = options;
        CancellationToken = token;
        // Fixed estimate of 512 bytes per field plus 16 per described column: 10 fields and 10
        // columns reserve 5160 bytes.
        Reserve(checked(schema.FieldsList.Count * 512L + metadata.Columns.Count * 16L));
        ReserveArrowMetadata(schema.Metadata);
        foreach (var field in schema.FieldsList)
        {
            token.ThrowIfCancellationRequested();
            ReserveArrowMetadata(field.Metadata);
        }
        // Rebuilds the schema with fresh metadata dictionaries, so later changes to the caller's
        // dictionaries cannot alter what ValidateBatch compares against.
        Schema = new Schema(
            schema.FieldsList.Select(field => new Field(field.Name, field.DataType, field.IsNullable, field.Metadata?.ToDictionary())),
            schema.Metadata?.ToDictionary());
        // POR uses its own encoder and counts substitutions for AddPortableDiagnostics. Other
        // formats clone the caller's encoding, so setting exception fallbacks below does not
        // change the caller's instance.
        Encoding = options.Format == SpssFileFormat.Por
            ? new SpssPorEncoding(options.PorUnsupportedCharacters, options.Limits.MaximumWorkingBytes) { CountChanges = true }
            : (Encoding)options.TextEncoding.Clone();
        if (options.Format != SpssFileFormat.Por)
        {
            Encoding.EncoderFallback = EncoderFallback.ExceptionFallback;
            Encoding.DecoderFallback = DecoderFallback.ExceptionFallback;
            // The probe characters must encode exactly as in ASCII. A multibyte encoding is
            // allowed only for one of the listed code pages, which include 65001 (UTF-8).
            if (!Encoding.GetBytes(" \0\t\nABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789=()'/:$").AsSpan().SequenceEqual(Encoding.ASCII.GetBytes(" \0\t\nABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789=()'/:$")) ||
                (!Encoding.IsSingleByte && Encoding.CodePage is not 936 and not 932 and not 950 and not 54936 and not 949 and not 1361 and not 65001))
                throw new NotSupportedException("SPSS writing requires a stateless ASCII-compatible encoding.");
        }
        // Each definition property falls back from the caller's selection to the source
        // dictionary, then to a default.
        var selected = options.Definition;
        var original = metadata.Spss;
        Reserve(checked((selected?.Columns?.Count ?? 0) * 64L));
        var selectedDocuments = selected?.Documents ?? original?.Documents ?? [];
        Reserve(checked(selectedDocuments.Count * 16L));
        var selectedSets = selected?.VariableSets ?? original?.VariableSets ?? [];
        Reserve(checked(selectedSets.Sum(set => 64L + set.Variables.Count * 8L)));
        var selectedMrs = selected?.MultipleResponseSets ?? original?.MultipleResponseSets ?? [];
        Reserve(checked(selectedMrs.Sum(set => 64L + set.Variables.Count * 8L)));
        Definition = new SpssWriteDefinition
        {
            Columns = selected?.Columns?.ToArray(),
            Product = selected?.Product ?? original?.Product ?? (IsPortable ? "Renbetra.Sasquatch" : "@(#) SPSS DATA FILE Renbetra.Sasquatch"),
            Author = selected?.Author ?? original?.Author,
            Subproduct = selected?.Subproduct ?? original?.Subproduct,
            CreationDate = selected?.CreationDate ?? original?.CreationDate,
            CreationTime = selected?.CreationTime ?? original?.CreationTime,
            WeightVariableIndex = selected?.WeightVariableIndex ?? original?.WeightVariableIndex,
            Documents = selectedDocuments.ToArray(),
            Attributes = CopyAttributes(selected?.Attributes ?? original?.Attributes ?? []),
            VariableSets = selectedSets.Select(set => new SpssVariableSet(set.Name, Array.AsReadOnly(set.Variables.ToArray()))).ToArray(),
            MultipleResponseSets = selectedMrs.Select(set => set with { Variables = Array.AsReadOnly(set.Variables.ToArray()) }).ToArray()
        };
        // Companion pairs come from the conversion plan when there is one. Otherwise they are
        // rebuilt below from field metadata and then from the explicit mapping.
        var converted = WriterConvertedColumns.Index(options.ConversionPlan);
        var companions = options.ConversionPlan is null
            ? new Dictionary<int, int>()
            : WriterConvertedColumns.Companions(options.ConversionPlan);
        // Maps a source index to the output index of the primary field that carries it.
        var legacyTemporaries = new Dictionary<int, int>();
        Reserve(checked((options.MissingValueConversion.MissingColumns?.Count ?? 0) * 32L));
        var missingTargets = new HashSet<int>(options.MissingValueConversion.MissingColumns?.Values ?? []);
        for (var outputIndex = 0; options.ConversionPlan is null && outputIndex < schema.FieldsList.Count; outputIndex++)
        {
            if ((outputIndex & 1023) == 0) token.ThrowIfCancellationRequested();
            var field = schema.GetFieldByIndex(outputIndex);
            // Only primaries count here: explicit missing targets and fields tagged as
            // missing-value fields are skipped. Two primaries with the same source index throw.
            if (!missingTargets.Contains(outputIndex) && field.Metadata?.ContainsKey("spss.missing_value_for") != true &&
                TrySourceIndex(field, out var primarySource) && !legacyTemporaries.TryAdd(primarySource, outputIndex))
            {
                throw new ArgumentException("Duplicate SPSS source indexes in Arrow primaries.");
            }
        }
        for (var outputIndex = 0; options.ConversionPlan is null && outputIndex < schema.FieldsList.Count; outputIndex++)
        {
            if ((outputIndex & 1023) == 0) token.ThrowIfCancellationRequested();
            var field = schema.GetFieldByIndex(outputIndex);
            // A tagged companion must carry a source index that belongs to a primary, the tag must
            // equal that primary's name, and each primary accepts only one companion.
            if (field.Metadata?.TryGetValue("spss.missing_value_for", out var sourceName) == true &&
                (!TrySourceIndex(field, out var sourceIndex) ||
                !legacyTemporaries.TryGetValue(sourceIndex, out var primaryIndex) ||
                schema.GetFieldByIndex(primaryIndex).Name != sourceName ||
                !companions.TryAdd(primaryIndex, outputIndex)))
            {
                throw new ArgumentException("SPSS missing relationship must identify exactly one source index and name.");
            }
        }
        if (options.ConversionPlan is null && options.MissingValueConversion.MissingColumns is not null)
        {
            foreach (var (primaryIndex, missingIndex) in options.MissingValueConversion.MissingColumns)
            {
                // The unsigned cast also rejects negative indexes. An explicit entry that repeats
                // a metadata-derived pair is accepted, but one that contradicts it throws.
                if ((uint)primaryIndex >= schema.FieldsList.Count || (uint)missingIndex >= schema.FieldsList.Count || primaryIndex == missingIndex ||
                    companions.TryGetValue(primaryIndex, out var existingMissing) && existingMissing != missingIndex)
                {
                    throw new ArgumentException("Invalid explicit SPSS missing companion mapping.");
                }
                companions[primaryIndex] = missingIndex;
            }
        }
        var missingIndexes = new HashSet<int>(companions.Values);
        // Rejects a companion shared by two primaries, as in {0→1, 2→1}, and a companion that is
        // itself a primary, as in {0→1, 1→2}.
        if (missingIndexes.Count != companions.Count || companions.Keys.Any(missingIndexes.Contains))
        {
            throw new ArgumentException("Missing companion relationships must be unique and nonrecursive.");
        }
        // Every schema field that is not a companion becomes one output column.
        var primaryCount = schema.FieldsList.Count - companions.Count;
        if (Definition.Columns is not null && Definition.Columns.Count != primaryCount)
        {
            throw new ArgumentException("Column definitions must match the number of output primaries.");
        }
        var sourceDescriptions = metadata.Columns.ToDictionary(column => column.SourceIndex);
        var originalShortNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Columns = new SpssWriteColumnPlan[primaryCount];
        int outputColumn = 0;
        for (var outputIndex = 0; outputIndex < schema.FieldsList.Count; outputIndex++)
        {
            if ((outputIndex & 1023) == 0)
            {
                token.ThrowIfCancellationRequested();
            }
            if (missingIndexes.Contains(outputIndex))
            {
                continue;
            }
            var field = schema.GetFieldByIndex(outputIndex);
            // Without a source-index tag, a field maps to the source column at its position among
            // primaries.
            var sourceIndex = TrySourceIndex(field, out var explicitSourceIndex) ? explicitSourceIndex : outputColumn;
            var translated = converted is null
                ? sourceDescriptions.GetValueOrDefault(sourceIndex)
                : WriterConvertedColumns.Column(metadata, field, outputIndex, converted);
            // Names are checked case-insensitively, so "Age" and "AGE" cannot both be output
            // primaries.
            if (translated is null || field.Name != translated.Name || !originalShortNames.Add(field.Name))
            {
                throw new ArgumentException("Primary fields require matching metadata and unique output names.");
            }
            if (!IsPortable)
            {
                ValidateName(field.Name);
            }
            var companion = companions.GetValueOrDefault(outputIndex, -1);
            var conversion = converted?.GetValueOrDefault(outputIndex);
            var column = new SpssWriteColumnPlan(this, translated, field, outputIndex, companion,
                Definition.Columns?[outputColumn], conversion);
            // Without a conversion, a numeric primary's companion must be Float64 and a character
            // primary's companion must have the primary's exact type.
            if (column.CompanionIndex >= 0 && column.Conversion is null &&
                !SameType(column.IsCharacter ? field.DataType : DoubleType.Default, schema.GetFieldByIndex(column.CompanionIndex).DataType))
            {
                throw new ArgumentException("SPSS numeric companions must be Float64; character companions must match their primary type.");
            }
            Columns[outputColumn++] = column;
            NeedsInference |= column.InferWidth;
        }
        if (original?.IsEncrypted == true)
        {
            Omit("Encryption", "The output is unencrypted; the source encryption envelope is not copied.");
        }
        if (original?.Format == SpssFileFormat.Por && !IsPortable)
        {
            Omit("PortableEnvelope", "POR translation, precision, author, and header records have no equivalent SAV envelope.");
        }
        foreach (var diagnostic in original?.Diagnostics ?? [])
        {
            if (diagnostic.Code == "UnresolvedLabelReference")
            {
                Omit("LabelReference", "An unresolved source label association cannot be assigned to output variables; its raw reference is not copied.");
            }
            else if (diagnostic.Code == "UnresolvedWeightReference" && selected?.WeightVariableIndex is null)
            {
                Omit("WeightReference", "An unresolved source weight reference is omitted; no output weight variable is inferred.");
            }
        }
    }

    /// <summary>
    /// Short names are claimed and then generated as in the POR path, except that '#' is allowed
    /// and duplicates are compared case-insensitively. Each column is then laid out in 8-byte
    /// units: a numeric column takes 8 bytes and a character column rounds each segment up to a
    /// multiple of 8.
    /// </summary>
    internal void FinishGeometry()
    {
        if (IsPortable)
        {
            FinishPortableGeometry();
            return;
        }
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var column in Columns)
        {
            CancellationToken.ThrowIfCancellationRequested();
            // Short names are upper case, as the generated and segment names are; the long-name
            // record keeps the field's own name.
            var candidate = (column.Metadata.Spss?.ShortName ?? column.Field.Name).ToUpperInvariant();
            if (IsShortName(candidate) && names.Add(candidate))
            {
                column.ShortName = candidate;
            }
        }
        var generated = 0;
        foreach (var column in Columns)
        {
            CancellationToken.ThrowIfCancellationRequested();
            if (column.ShortName.Length == 0)
            {
                column.ShortName = NewShortName(names, ref generated);
            }
        }
        foreach (var column in Columns)
        {
            CancellationToken.ThrowIfCancellationRequested();
            column.Width = column.IsCharacter ? Math.Max(1, column.Width) : 0;
            column.FinishFormats();
            // Widths over 255 are split into segments: width 600 gives (600+251)/252 = 3 segments
            // of 255, 255 and 96 characters, stored as 256, 256 and 96 bytes.
            var segmentCount = column.Width > 255 ? (column.Width + 251) / 252 : 1;
            column.Segments = new SpssWriteSegment[segmentCount];
            column.Offset = RowWidth;
            // Slots are one-based 8-byte units, so a column at byte offset 16 is slot 3.
            column.Slot = RowWidth / 8 + 1;
            int generatedSegment = 0;
            for (var index = 0; index < segmentCount; index++)
            {
                var segmentWidth = segmentCount == 1 ? column.Width : index < segmentCount - 1 ? 255 : column.Width - (segmentCount - 1) * 252;
                var segmentBytes = column.IsCharacter ? (segmentWidth + 7) / 8 * 8 : 8;
                // The first segment carries the column's short name; later segments take names
                // drawn from the same set, so none collide.
                column.Segments[index] = new SpssWriteSegment(index == 0 ? column.ShortName : NewSegmentName(column.Field.Name, names, ref generatedSegment), segmentWidth, segmentBytes, RowWidth);
                RowWidth = checked(RowWidth + segmentBytes);
                if (RowWidth > Options.Limits.MaximumRowBytes)
                {
                    throw new ArgumentException("SPSS output row exceeds MaximumRowBytes.");
                }
            }
        }
        // One flag per 8-byte unit, set only at the starting unit of each numeric column.
        NumericSlots = new bool[RowWidth / 8];
        foreach (var column in Columns)
        {
            if (!column.IsCharacter)
            {
                NumericSlots[column.Offset / 8] = true;
            }
        }
        if (Definition.WeightVariableIndex is { } weight && weight >= 0)
        {
            var output = Columns.FirstOrDefault(candidate => candidate.Metadata.SourceIndex == weight);
            if (output is null)
            {
                Omit("WeightVariable", "The source weight column was not selected for output.");
                return;
            }
            if (output.IsCharacter)
            {
                throw new ArgumentException("An SPSS weight variable must be numeric.");
            }
            WeightSlot = output.Slot;
        }
    }
    /// <summary>
    /// The encoded length is checked against the limit before it is charged to the metadata budget,
    /// so an oversized value throws before anything is reserved.
    /// </summary>
    internal byte[] Text(string value, int limit = int.MaxValue)
    {
        var length = Encoding.GetByteCount(value);
        if (length > limit)
        {
            throw new ArgumentException($"SPSS text exceeds its {limit}-byte limit.");
        }
        Reserve(length);
        return Encoding.GetBytes(value);
    }
    /// <summary>
    /// Charges 64 bytes per entry plus the UTF-8 length of each key and value.
    /// </summary>
    private void ReserveArrowMetadata(IReadOnlyDictionary<string, string>? metadata)
    {
        if (metadata is null) return;
        Reserve(checked(metadata.Count * 64L));
        foreach (var (key, value) in metadata)
        {
            CancellationToken.ThrowIfCancellationRequested();
            Reserve(checked((long)Utf8.GetByteCount(key) + Utf8.GetByteCount(value)));
        }
    }

    /// <summary>
    /// Accumulates across calls. The checked addition throws OverflowException on long overflow,
    /// and exceeding the configured maximum throws ArgumentException.
    /// </summary>
    internal void Reserve(long bytes)
    {
        _metadataBytes = checked(_metadataBytes + bytes);
        if (_metadataBytes > Options.Limits.MaximumMetadataBytes)
        {
            throw new ArgumentException("SPSS writer metadata exceeds MaximumMetadataBytes.");
        }
    }

    /// <summary>
    /// Under the Throw policy the message becomes a NotSupportedException. Otherwise one diagnostic
    /// with code "Omitted" plus the item name and count 1 is recorded.
    /// </summary>
    internal void Omit(string item, string message)
    {
        if (Options.UnsupportedMetadata == SpssUnsupportedMetadataPolicy.Throw)
        {
            throw new NotSupportedException(message);
        }
        Diagnostics.Add(new SpssDiagnostic("Omitted" + item, message, null, 1));
    }

    internal void ValidateBatch(RecordBatch batch)
    {
        // Compares against the copied Schema, so field names, types and metadata may not change
        // between batches.
        if (batch.Length < 0 || batch.ColumnCount != Schema.FieldsList.Count || batch.Schema.FieldsList.Count != batch.ColumnCount)
        {
            throw new ArgumentException("Arrow batch shape differs from the input schema.");
        }
        for (var index = 0; index < batch.ColumnCount; index++)
        {
            var expected = Schema.GetFieldByIndex(index);
            var actual = batch.Schema.GetFieldByIndex(index);
            var array = batch.Column(index);
            // An array may be longer than the batch but not shorter. Field metadata must match
            // because it carries the source-index and companion relationships.
            if (expected.Name != actual.Name || !SameType(expected.DataType, actual.DataType) ||
                !SameType(expected.DataType, array.Data.DataType) || array.Length < batch.Length ||
                !SameMetadata(expected.Metadata, actual.Metadata))
            {
                throw new ArgumentException("Arrow field types, relationships, or array lengths change within the input.");
            }
        }
        // Companions are not counted here, so a batch with rows needs at least one primary column.
        if (Columns.Length == 0 && batch.Length != 0)
        {
            throw new ArgumentException("SPSS cannot represent nonzero cases without variables.");
        }
    }

    /// <summary>
    /// A null dictionary equals an empty one. Equal counts plus every left entry found in right
    /// with the same value make the two equal.
    /// </summary>
    private static bool SameMetadata(IReadOnlyDictionary<string, string>? left, IReadOnlyDictionary<string, string>? right) =>
        (left?.Count ?? 0) == (right?.Count ?? 0) &&
        (left is null || left.All(pair => right is not null && right.TryGetValue(pair.Key, out var value) && value == pair.Value));

    /// <summary>
    /// Compares TypeId, plus unit and time zone for timestamps and unit for durations; no other
    /// type parameters are compared.
    /// </summary>
    internal static bool SameType(IArrowType left, IArrowType right) =>
        left.TypeId == right.TypeId && (left is not TimestampType timestamp || right is TimestampType timestamp2 &&
            timestamp.Unit == timestamp2.Unit && timestamp.Timezone == timestamp2.Timezone) &&
        (left is not DurationType duration || right is DurationType duration2 && duration.Unit == duration2.Unit);

    /// <summary>
    /// Returns false when the field has no source-index tag. NumberStyles.None allows only digits,
    /// so "-1" or " 3" throws instead of returning false.
    /// </summary>
    private static bool TrySourceIndex(Field field, out int index)
    {
        index = default;
        if (field.Metadata?.TryGetValue("spss.source_index", out var text) != true)
        {
            return false;
        }
        if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out index))
        {
            throw new ArgumentException("Invalid SPSS source index in Arrow field metadata.");
        }
        return true;
    }

    /// <summary>
    /// Charges 64 bytes per attribute plus 8 per value, then copies each value list into its own
    /// read-only array.
    /// </summary>
    internal SpssAttribute[] CopyAttributes(IReadOnlyList<SpssAttribute> attributes)
    {
        Reserve(attributes.Sum(value => 64L + value.Values.Count * 8L));
        return attributes.Select(value => new SpssAttribute(value.Name, Array.AsReadOnly(value.Values.ToArray()))).ToArray();
    }

    private void ValidateName(string name)
    {
        // A valid name has 1 to 64 encoded bytes, starts with a letter or '@', does not end with
        // '.', and is not a reserved word in any case. Its other characters must be letters,
        // digits, or one of '#', '$', '.', '@' and '_'.
        if (string.IsNullOrEmpty(name) || Encoding.GetByteCount(name) > 64 || (!Rune.IsLetter(Rune.GetRuneAt(name, 0)) && name[0] != '@') || name.EndsWith('.') ||
            name.ToUpperInvariant() is "ALL" or "AND" or "NOT" or "BY" or "EQ" or "GE" or "GT" or "LE" or "LT" or "NE" or "OR" or "TO" or "WITH" ||
            name.EnumerateRunes().Any(value => !Rune.IsLetterOrDigit(value) && value.Value is not (35 or 36 or 46 or 64 or 95)))
        {
            throw new ArgumentException($"'{name}' is not a valid SPSS variable name.");
        }
    }

    /// <summary>
    /// A short name has 1 to 8 characters, starts with an ASCII letter or '@', and otherwise uses
    /// ASCII letters, digits, '#', '$', '@' or '_'.
    /// </summary>
    private static bool IsShortName(string value) =>
        value.Length is > 0 and <= 8 && (char.IsAsciiLetter(value[0]) || value[0] == '@') &&
        value.All(static character => char.IsAsciiLetterOrDigit(character) || character is '#' or '$' or '@' or '_');

    /// <summary>
    /// Produces V0000001, V0000002 and so on in seven hex digits. The counter is passed by
    /// reference, so later calls continue the sequence and skip names already in the set.
    /// </summary>
    private static string NewShortName(HashSet<string> names, ref int generated)
    {
        string name;
        do
        {
            name = "V" + (++generated).ToString("X7", CultureInfo.InvariantCulture);
        } while (!names.Add(name));
        return name;
    }

    /// <summary>
    /// Returns the longest prefix made of whole runes whose encoded length fits maximumBytes. In
    /// UTF-8 with a 4-byte limit, "ab€" yields "ab" because the euro sign needs three bytes.
    /// </summary>
    private string EncodedPrefix(string value, int maximumBytes)
    {
        var length = 0;
        foreach (var rune in value.EnumerateRunes())
        {
            var next = length + rune.Utf16SequenceLength;
            if (Encoding.GetByteCount(value.AsSpan(0, next)) > maximumBytes)
            {
                break;
            }
            length = next;
        }
        return value[..length];
    }
}
