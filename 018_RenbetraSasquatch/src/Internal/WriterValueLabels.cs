/*
 * Builds value-label definitions for SAS, SPSS and Stata writers from the labels a column carries
 * in its SPSS or Stata source metadata. Read turns those labels into SourceLabel records that flag
 * which keys are missing values. Select then filters them by the column's KeepSeparate plan, and
 * Key remaps missing keys through the column's prepared mapping. Each For* method converts
 * ordinary numeric keys with ConvertNumber, which re-encodes temporal values, and rejects keys or
 * labels that conflict. SeedSpssOrdinaryLabels runs the same read and conversion earlier so that
 * missing-value discovery sees the ordinary SPSS numbers ForSpss will later write.
 */
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Types;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Renbetra.Sasquatch.Internal;
internal static class WriterValueLabels
{
    /// <summary>
    /// Subtracted from Arrow microseconds for SAS targets; divided by MicrosecondsPerDay it is
    /// -3653, so Arrow day 0 becomes SAS day 3653.
    /// </summary>
    const long SasEpochMicroseconds = -315619200000000L;
    const long MicrosecondsPerDay = 86400000000L;
    /// <summary>
    /// Returns null when no labels are selected. Otherwise it returns one SAS format whose labels
    /// are deduplicated on the final target key, in source order.
    /// </summary>
    internal static SasCatalogWriteFormat? ForSas(
        DataFrameDescription metadata,
        WriterMissingColumnPlan column,
        string formatName,
        bool retainedCompanion = false,
        IArrowType destinationType = null,
        IReadOnlyDictionary<string, StataBusinessCalendar> sourceCalendars = null,
        StataLeapSecondTable sourceLeaps = null)
    {
        var selected = Select(metadata, column, retainedCompanion);
        if (selected.Length == 0) return null;
        // An explicit destination type overrides the field's own Arrow type, so a column retyped
        // for output gets character or numeric labels to match.
        var destination = destinationType ?? column.Binding.Field.DataType;
        bool character = destination.TypeId ==
            Apache.Arrow.Types.ArrowTypeId.String ||
            destination.TypeId ==
            Apache.Arrow.Types.ArrowTypeId.Binary;
        var labels = new List<SasCatalogWriteLabel>(selected.Length);
        // Maps each final target key to the first label seen for it, so repeated keys can be
        // checked against that label.
        var keys = new Dictionary<MissingValueCode, string>(
            selected.Length);
        for (int i = 0; i < selected.Length; i++)
        {
            var source = selected[i];
            var key = Key(column, source, retainedCompanion);
            SasCatalogWriteValue value;
            // A missing key has already been remapped by Key, so its Text is the prepared SAS
            // missing tag. Retained-companion labels skip this branch and keep their raw keys.
            if (source.IsMissing && !retainedCompanion)
            {
                value = SasCatalogWriteValue.Missing(key.Text ??
                    throw new ArgumentException(
                    "A prepared SAS missing label requires a SAS tag."));
            }
            else if (character)
            {
                // A numeric key on a character destination throws here, before any value is built.
                RequireCharacter(key);
                value = key.Kind ==
                    MissingValueCodeKind.String
                    ? SasCatalogWriteValue.Character(key.Text)
                    : SasCatalogWriteValue.Binary(key.Bytes);
            }
            else
            {
                double number = WriterMissingCodeReader.Number(key);
                // Companion keys are written exactly as read. Ordinary keys are converted into SAS
                // numeric or temporal units.
                if (!retainedCompanion)
                {
                    number = ConvertNumber(
                        metadata,
                        column.Binding,
                        number,
                        WriterMissingTarget.Sas,
                        null,
                        sourceCalendars,
                        sourceLeaps);
                }
                value = SasCatalogWriteValue.Numeric(number);
                // The key is rebuilt from the converted number so that deduplication happens in
                // target space. Negative zero is folded to 0 because it has different bits, so -0
                // and +0 would otherwise become two SAS entries.
                key = MissingValueCode.FromFloat64(
                    (number == 0d && double.IsNegative(number))
                    ? 0d
                    : number);
            }
            // A repeated key with the same label (ordinal comparison) is dropped silently. A
            // repeated key with a different label throws, because one SAS key can carry only one
            // label.
            if (!keys.TryAdd(key, source.Label))
            {
                if (!string.Equals(keys[key],
                    source.Label,
                    StringComparison.Ordinal))
                {
                    throw new NotSupportedException(
                        "Conflicting source labels for one SAS key require " +
                        "an explicit target label definition.");
                }
            }
            else labels.Add(new SasCatalogWriteLabel(value,
                source.Label));
        }
        return new SasCatalogWriteFormat
        {
            Name = formatName,
            IsCharacter = character,
            Labels = labels.AsReadOnly(),
        };
    }
    /// <summary>
    /// Builds one SPSS label per selected source label, in order and without deduplication.
    /// </summary>
    internal static IReadOnlyList<SpssValueLabel>? ForSpss(
        DataFrameDescription metadata,
        WriterMissingColumnPlan column,
        bool retainedCompanion = false,
        IArrowType destinationType = null,
        IReadOnlyDictionary<string, StataBusinessCalendar> sourceCalendars = null,
        StataLeapSecondTable sourceLeaps = null)
    {
        var selected = Select(metadata, column, retainedCompanion);
        if (selected.Length == 0)
        {
            // A KeepSeparate primary column with nothing selected gets an empty list instead of
            // null. Companion columns and non-separate columns get null.
            return column.KeepSeparate && !retainedCompanion
                ? Array.Empty<SpssValueLabel>() : null;
        }
        var destination = destinationType ?? column.Binding.Field.DataType;
        bool character = destination.TypeId ==
            Apache.Arrow.Types.ArrowTypeId.String ||
            destination.TypeId ==
            Apache.Arrow.Types.ArrowTypeId.Binary;
        var labels = new SpssValueLabel[selected.Length];
        for (int i = 0; i < selected.Length; i++)
        {
            var source = selected[i];
            var key = Key(column, source, retainedCompanion);
            SpssValue value;
            if (character)
            {
                RequireCharacter(key);
                value = key.Kind == MissingValueCodeKind.String
                    ? SpssValue.FromString(key.Text!)
                    : SpssValue.FromBytes(key.Bytes.Span);
            }
            else
            {
                double number = WriterMissingCodeReader.Number(key);
                // Missing keys are already in SPSS target space after Key, so only ordinary,
                // non-companion keys go through ConvertNumber.
                if (!source.IsMissing && !retainedCompanion)
                {
                    number = ConvertNumber(
                        metadata,
                        column.Binding,
                        number,
                        WriterMissingTarget.Spss,
                        null,
                        sourceCalendars,
                        sourceLeaps);
                }
                // double.MinValue is the sentinel FromSpss uses for system-missing. A missing
                // label carrying it is written as SPSS system-missing rather than as that number.
                value = number == double.MinValue && source.IsMissing &&
                    !retainedCompanion
                    ? SpssValue.SystemMissing : SpssValue.FromNumber(number);
            }
            labels[i] = new SpssValueLabel(value, source.Label,
                ReadOnlyMemory<byte>.Empty);
        }
        return Array.AsReadOnly(labels);
    }
    /// <summary>
    /// Builds a Stata label table in which every key is an int. Missing keys are placed above the
    /// ordinary range, and character destinations are rejected outright.
    /// </summary>
    internal static StataValueLabelTable? ForStata(
        DataFrameDescription metadata,
        WriterMissingColumnPlan column,
        string tableName,
        string? targetFormat = null,
        StataWriterOptions options = null,
        bool retainedCompanion = false,
        IArrowType destinationType = null,
        IReadOnlyDictionary<string, StataBusinessCalendar> sourceCalendars =
            null,
        StataLeapSecondTable? sourceLeaps = null)
    {
        var selected = Select(metadata, column, retainedCompanion);
        if (selected.Length == 0)
        {
            // As in ForSpss, a KeepSeparate primary column with nothing selected gets an empty
            // table of this name rather than null.
            return column.KeepSeparate && !retainedCompanion
                ? StataValueLabelTable.Create(
                    tableName, Array.Empty<StataValueLabel>())
                : null;
        }
        var destination = destinationType ?? column.Binding.Field.DataType;
        if (destination.TypeId == Apache.Arrow.Types.ArrowTypeId.String ||
            destination.TypeId == Apache.Arrow.Types.ArrowTypeId.Binary)
        {
            throw new NotSupportedException("Stata cannot attach value labels " +
                "to character columns. Supply an explicit target metadata decision.");
        }
        var labels = new StataValueLabel[selected.Length];
        // Records which source key produced each int value, so that different source keys
        // collapsing onto one Stata value can be detected.
        var keys = new Dictionary<int, MissingValueCode>();
        for (int i = 0; i < selected.Length; i++)
        {
            var source = selected[i];
            var key = Key(column, source, retainedCompanion);
            int value;
            if (source.IsMissing && !retainedCompanion)
            {
                // Only native numeric code kinds map to a storage type. A character missing key
                // throws in Storage.
                var storage = Storage(key.Kind);
                var missing = StataMissingValue.Classify(118, storage, key.Bits);
                // System-missing becomes 2147483621, and tag 'a' through 'z' becomes 2147483622
                // through 2147483647. For example, tag 'c' gives 2147483622 + 2 = 2147483624. Any
                // other classification throws.
                value = missing.Kind switch
                {
                    StataMissingKind.System => 2147483621,
                    StataMissingKind.Tagged => checked(
                        2147483622 + (missing.Tag!.Value - 'a')),
                    _ => throw new NotSupportedException(
                        "A noncanonical Stata missing key has no exact " +
                        "value-label table representation."),
                };
            }
            else
            {
                double number = WriterMissingCodeReader.Number(key);
                if (!retainedCompanion)
                {
                    // Calendars and leap tables passed by the caller take precedence, and the
                    // writer options fill in when they are null.
                    number = ConvertNumber(
                        metadata,
                        column.Binding,
                        number,
                        WriterMissingTarget.Stata,
                        targetFormat,
                        sourceCalendars ?? options?.BusinessCalendars,
                        sourceLeaps ?? options?.LeapSeconds,
                        options);
                }
                // Ordinary keys must be integral and finite, and must lie in
                // -2147483647..2147483620. This keeps them below the 2147483621 used above for
                // system-missing. For example, 3.5 or 2147483621 would throw.
                if (!double.IsFinite(number) ||
                    number != Math.Truncate(number) ||
                    number < -2147483647d || number > 2147483620d)
                {
                    throw new NotSupportedException(
                        "Ordinary Stata value-label keys must be exact " +
                        "nonmissing signed 32-bit values. Supply an explicit " +
                        "target label definition.");
                }
                value = (int)number;
            }
            // A repeated int value passes only when the column has Stata metadata and the same
            // source key produced it again. Both entries are still written to the array.
            if (!keys.TryAdd(value, source.Key))
            {
                if (column.Binding.Metadata?.Stata is null ||
                    keys[value] != source.Key)
                {
                    throw new NotSupportedException(
                        "Conflicting foreign or converted value-label keys " +
                        "require an explicit Stata target label definition.");
                }
            }
            labels[i] = new StataValueLabel(value, source.Label);
        }
        return StataValueLabelTable.Create(tableName, labels);
    }
    /// <summary>
    /// For each binding, reads its labels and converts every ordinary numeric key exactly as
    /// ForSpss would for a non-companion column. It then reports the result to the discovery under
    /// the binding's primary index. Cancellation is checked once per binding and is also passed
    /// into each observation.
    /// </summary>
    internal static void SeedSpssOrdinaryLabels(
        WriterMissingDiscovery discovery,
        DataFrameDescription metadata,
        IReadOnlyDictionary<string, StataBusinessCalendar> sourceCalendars =
            null,
        StataLeapSecondTable sourceLeaps = null,
        CancellationToken cancellationToken = default)
    {
        foreach (var binding in discovery.Bindings)
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var label in Read(metadata, binding))
            {
                // Missing keys and character keys are not ordinary numbers in SPSS space, so they
                // are skipped.
                if (label.IsMissing || label.Key.IsCharacter) continue;
                double number = ConvertNumber(
                    metadata,
                    binding,
                    WriterMissingCodeReader.Number(label.Key),
                    WriterMissingTarget.Spss,
                    null,
                    sourceCalendars,
                    sourceLeaps);
                discovery.ObserveOrdinaryNumber(
                    binding.PrimaryIndex,
                    number,
                    cancellationToken);
            }
        }
    }
    /// <summary>
    /// One source label: its key in source coding, whether the source format treats that key as
    /// missing, and its text.
    /// </summary>
    private readonly record struct SourceLabel(
        MissingValueCode Key,
        bool IsMissing,
        string Label);
    /// <summary>
    /// In companion mode, only missing labels are kept, and the column must be KeepSeparate. A
    /// KeepSeparate primary column keeps only non-missing labels. Any other column keeps all of
    /// them.
    /// </summary>
    private static SourceLabel[] Select(
        DataFrameDescription metadata,
        WriterMissingColumnPlan column,
        bool retainedCompanion)
    {
        var labels = Read(metadata, column.Binding);
        if (retainedCompanion)
        {
            if (!column.KeepSeparate)
            {
                throw new ArgumentException(
                    "Retained-companion labels require a KeepSeparate " +
                    "conversion column.");
            }
            return labels.Where(label => label.IsMissing).ToArray();
        }
        return column.KeepSeparate
            ? labels.Where(label => !label.IsMissing).ToArray()
            : labels;
    }
    /// <summary>
    /// Returns the key that the output should use. Ordinary labels and companion labels keep their
    /// source key, while missing labels are translated through the column's prepared missing-value
    /// mapping.
    /// </summary>
    private static MissingValueCode Key(
        WriterMissingColumnPlan column,
        SourceLabel label,
        bool retainedCompanion)
    {
        if (!label.IsMissing || retainedCompanion) return label.Key;
        // A missing key without a mapping means the mapping was prepared from different metadata
        // than these labels, so it fails instead of guessing a code.
        if (!column.TryMap(label.Key, out var target))
        {
            throw new ArgumentException(
                "A source missing value-label key is absent from the prepared " +
                "mapping. Prepare the complete metadata and data together.");
        }
        return target;
    }
    /// <summary>
    /// Reads labels from the binding's SPSS metadata if it has any, otherwise from the Stata table
    /// it names. It returns an empty array when neither applies, including a Stata column with an
    /// empty table name.
    /// </summary>
    private static SourceLabel[] Read(
        DataFrameDescription metadata,
        WriterMissingBinding binding)
    {
        var spss = binding.Metadata?.Spss;
        if (spss is not null)
        {
            var results = new SourceLabel[spss.ValueLabels.Count];
            for (int i = 0; i < results.Length; i++)
            {
                var label = spss.ValueLabels[i];
                // A Binary Arrow field makes string labels into byte keys rather than text keys.
                var key = FromSpss(
                    label.Value,
                    binding.Field.DataType.TypeId ==
                        Apache.Arrow.Types.ArrowTypeId.Binary,
                    metadata);
                // A label is missing if it is system-missing. A character key is missing when it
                // equals a discrete missing value after trailing spaces are trimmed. A numeric key
                // is missing when it falls in the SPSS missing definition.
                bool missing = label.Value.IsSystemMissing ||
                    (key.IsCharacter
                        ? spss.MissingValues.DiscreteValues.Any(value =>
                            CharacterEqual(key, FromSpss(value,
                            key.Kind == MissingValueCodeKind.Binary, metadata)))
                        : IsSpssMissing(spss.MissingValues,
                        WriterMissingCodeReader.Number(key)));
                results[i] = new SourceLabel(key, missing, label.Label);
            }
            return results;
        }
        var stata = binding.Metadata?.Stata;
        var source = metadata.Stata;
        if (stata is not null && source is not null &&
            stata.ValueLabelName.Value.Length != 0)
        {
            StataValueLabelTable? table = null;
            // The table is matched by exact, case-sensitive name. Zero matches or more than one
            // match both throw.
            foreach (var candidate in source.ValueLabels)
            {
                if (candidate.Name.Value == stata.ValueLabelName.Value)
                {
                    if (table is not null)
                    {
                        throw new ArgumentException(
                            "A Stata value-label reference resolves to " +
                            "multiple tables.");
                    }
                    table = candidate;
                }
            }
            if (table is null)
            {
                throw new ArgumentException(
                    "A referenced Stata value-label table is missing.");
            }
            var results = new SourceLabel[table.Labels.Count];
            for (int i = 0; i < results.Length; i++)
            {
                var label = table.Labels[i];
                // Label text that could not be decoded is rejected rather than passed on as raw
                // bytes.
                if (!label.Label.IsDecoded)
                {
                    throw new NotSupportedException(
                        "Undecoded Stata value-label text requires an " +
                        "explicit target label definition.");
                }
                // A resolved alias supplies the release and storage; otherwise the file-level
                // release is used.
                int release = stata.ResolvedAlias?.Release ?? source.Release;
                // The lowest missing value depends on release. With release ≥ 113 it is 2147483621
                // and 26 tagged values follow, so 2147483623 gives offset 2 and is missing. With
                // release ≤ 105 only 32767 is missing, and between those releases only
                // int.MaxValue is.
                long limit = release >= 113
                    ? 2147483621L
                    : release <= 105
                        ? 32767
                        : int.MaxValue;
                long offset = label.Value - limit;
                bool missing = offset == 0 || (release >= 113 && offset is >= 1 and <= 26);
                MissingValueCode key = MissingValueCode.FromInt32(label.Value);
                if (missing)
                {
                    var storage = stata.ResolvedAlias?.StorageType ??
                        stata.StorageType;
                    // The label's int value is turned back into native missing bits for the
                    // column's storage. Offset 0 gives the storage's system-missing bits, and each
                    // further offset adds one storage-dependent step.
                    ulong bits = StataMissingValue.SystemBits(
                        release, storage) + (ulong)(
                        offset * (storage == StataStorageType.Double
                            ? 1099511627776L
                            : storage == StataStorageType.Float
                                ? 2048L : 1L));
                    key = NativeStataCode(storage, bits);
                }
                results[i] = new SourceLabel(key, missing, label.Label.Value);
            }
            return results;
        }
        return Array.Empty<SourceLabel>();
    }
    /// <summary>
    /// Returns the number unchanged for non-temporal fields. For Date32, Timestamp, Struct and
    /// Duration fields it decodes the key with the source metadata into microseconds, then
    /// re-encodes it in the target's temporal units.
    /// </summary>
    static double ConvertNumber(
        DataFrameDescription metadata,
        WriterMissingBinding binding,
        double number,
        WriterMissingTarget target,
        string? targetFormat,
        IReadOnlyDictionary<string, StataBusinessCalendar> calendars,
        StataLeapSecondTable? leaps,
        StataWriterOptions? targetOptions = null)
    {
        var sourceType = binding.Field.DataType.TypeId;
        bool temporal = sourceType is
            Apache.Arrow.Types.ArrowTypeId.Date32 or
            Apache.Arrow.Types.ArrowTypeId.Timestamp or
            Apache.Arrow.Types.ArrowTypeId.Struct or
            Apache.Arrow.Types.ArrowTypeId.Duration;
        if (!temporal) return number;
        TemporalMetadataValue parsed;
        try
        {
            // Stata metadata is checked before SPSS. Without either, the source units are unknown
            // and the key cannot be converted.
            parsed = binding.Metadata switch
            {
                { Stata: StataColumnMetadata stata } => TemporalMetadataValue
                    .FromStata(number, stata.Format, calendars, leaps),
                { Spss: not null } => TemporalMetadataValue.FromSpss(
                    number,
                    sourceType ==
                        Apache.Arrow.Types.ArrowTypeId.Duration),
                _ => throw new NotSupportedException(
                    "The source temporal units for this value-label table " +
                    "are unresolved."),
            };
        }
        catch (Exception exception) when (exception is ArgumentException or
            OverflowException or System.IO.InvalidDataException)
        {
            // Parsing failures are rethrown as NotSupportedException naming the field, with the
            // original exception kept as the inner exception.
            throw new NotSupportedException(
                $"Cannot preserve a temporal value-label key for " +
                $"'{binding.Field.Name}': {exception.Message}", exception);
        }
        long micros = parsed.Microseconds;
        bool leapSecond = parsed.IsLeapSecond;
        // Only Stata encoding receives the leap-second flag; the other targets reject such keys.
        if (target != WriterMissingTarget.Stata && leapSecond)
        {
            throw new NotSupportedException(
                "The target cannot represent a leap-second value-label key.");
        }
        // A Date32 key must decode to a whole day, because it is later divided by
        // MicrosecondsPerDay.
        if (sourceType == Apache.Arrow.Types.ArrowTypeId.Date32 &&
            micros % MicrosecondsPerDay != 0)
        {
            throw new ArgumentException(
                "A Date32 value-label key is not an exact day boundary.");
        }
        if (target == WriterMissingTarget.Stata)
        {
            if (sourceType == Apache.Arrow.Types.ArrowTypeId.Duration)
            {
                throw new NotSupportedException(
                    "Stata has no supported Arrow duration writer mapping.");
            }
            // The format comes from the explicit target format, then from the binding's format
            // when the frame has Stata metadata. Otherwise it defaults to %tC for Struct, %td for
            // Date32 and %tc for anything else.
            string format = targetFormat ?? (metadata.Stata is null
                ? null : binding.Metadata?.Format) ?? (sourceType ==
                    Apache.Arrow.Types.ArrowTypeId.Struct
                ? "%tC" : sourceType == Apache.Arrow.Types.ArrowTypeId.Date32
                    ? "%td" : "%tc");
            // The target's own calendars and leap table override the source ones, and leaps
            // finally fall back to the bundled table.
            var calendarsForTarget = targetOptions?.BusinessCalendars ??
                calendars;
            var leapsForTarget = targetOptions?.LeapSeconds ??
                leaps ?? StataLeapSecondTable.Bundled;
            var encoded = StataTemporal.Resolve(
                format, calendarsForTarget, leapsForTarget);
            encoded.ValidateAvailable();
            // Date32 values are passed as whole days; the other types are passed as microseconds.
            return encoded.Encode(
                sourceType == Apache.Arrow.Types.ArrowTypeId.Date32
                ? micros / MicrosecondsPerDay : micros, leapSecond);
        }
        // Durations have no epoch offset. Dates and timestamps are shifted by the SAS or SPSS
        // epoch.
        long epoch = sourceType ==
            Apache.Arrow.Types.ArrowTypeId.Duration
            ? 0 : target == WriterMissingTarget.Sas ? SasEpochMicroseconds
            : SpssWriteValues.EpochMicroseconds;
        // SAS dates are counted in days, while every other SAS or SPSS value is counted in
        // seconds. For example, Arrow Date32 day 0 (micros 0) for SAS gives (0 + 315619200000000)
        // / 86400000000 = 3653.
        decimal scale = target == WriterMissingTarget.Sas &&
            sourceType == Apache.Arrow.Types.ArrowTypeId.Date32
            ? MicrosecondsPerDay : 1_000_000m;
        // Decimal arithmetic keeps the subtraction and division exact before the single rounding
        // to double.
        var encodedNumber = (double)(((decimal)micros - epoch) / scale);
        var expected = Math.Round(encodedNumber * (double)scale,
            MidpointRounding.ToEven);
        // Round-trip check: the double is scaled back, rounded half to even, and compared with the
        // original micros. For example, SPSS micros = epoch + 1500001 gives 1.500001 seconds and
        // must rebuild exactly. Keys that binary64 cannot hold exactly throw.
        if (!double.IsFinite(expected) || expected < long.MinValue ||
            expected >= long.MaxValue ||
            (Int128)(long)expected + epoch != micros)
        {
            throw new ArgumentException(
                "Target binary64 storage cannot preserve the temporal " +
                "value-label key.");
        }
        return encodedNumber;
    }
    /// <summary>
    /// Converts an SPSS value into a key. System-missing becomes double.MinValue, numbers become
    /// float64 keys, and text becomes a string key unless binary is requested. Otherwise raw bytes
    /// are used, re-encoded from the text when no raw bytes exist.
    /// </summary>
    static MissingValueCode FromSpss(
        SpssValue value,
        bool binary,
        DataFrameDescription metadata)
    {
        if (value.IsSystemMissing)
            return MissingValueCode.FromFloat64(double.MinValue);
        if (value.Number is { } number)
            return MissingValueCode.FromFloat64(number);
        // Trailing spaces are padding in fixed-width SPSS strings, so they are removed before keys
        // are compared.
        if (!binary && value.Text is not null)
            return MissingValueCode.FromString(value.Text.TrimEnd(' '));
        var bytes = value.RawData.Span;
        if (bytes.IsEmpty && value.Text is { Length: > 0 })
        {
            // The text is encoded in the file's declared encoding, or UTF-8 when none is declared.
            // The exception fallbacks make unencodable text throw instead of being silently
            // replaced.
            var encoding = System.Text.Encoding.GetEncoding(
                metadata.Spss?.Encoding ?? "utf-8",
                System.Text.EncoderFallback.ExceptionFallback,
                System.Text.DecoderFallback.ExceptionFallback);
            bytes = encoding.GetBytes(value.Text);
        }
        return MissingValueCode.FromBytes(Trim(bytes));
    }
    /// <summary>
    /// Two keys are equal only when they are of the same kind (string or binary) and their bytes
    /// match after trailing 0x20 bytes are trimmed.
    /// </summary>
    static bool CharacterEqual(MissingValueCode left, MissingValueCode right)
    {
        return left.Kind == right.Kind &&
            Trim(left.Bytes.Span).SequenceEqual(Trim(right.Bytes.Span));
    }
    static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> bytes)
    {
        while (!bytes.IsEmpty && bytes[^1] == 0x20)
            bytes = bytes[..^1];
        return bytes;
    }
    /// <summary>
    /// A number counts as missing if it is the system-missing sentinel, equals a discrete missing
    /// value, or lies inside the inclusive missing range. A null bound that is not marked unbounded
    /// makes the comparison false.
    /// </summary>
    static bool IsSpssMissing(SpssMissingValues definition, double number)
    {
        if (number == double.MinValue) return true;
        if (definition.DiscreteValues.Any(value => value.Number == number))
            return true;
        return definition.HasRange &&
            (definition.LowerUnbounded ||
             number >= definition.Lower?.Number) &&
            (definition.UpperUnbounded ||
             number <= definition.Upper?.Number);
    }
    static void RequireCharacter(MissingValueCode key)
    {
        if (!key.IsCharacter)
        {
            throw new NotSupportedException(
                "Numeric value-label keys cannot be attached to a " +
                "character target column.");
        }
    }
    /// <summary>
    /// Maps a native numeric key kind to the matching Stata storage type. String and binary keys
    /// throw.
    /// </summary>
    static StataStorageType Storage(MissingValueCodeKind kind) => kind switch
    {
        MissingValueCodeKind.Int8 => StataStorageType.Byte,
        MissingValueCodeKind.Int16 => StataStorageType.Int,
        MissingValueCodeKind.Int32 => StataStorageType.Long,
        MissingValueCodeKind.Float32 => StataStorageType.Float,
        MissingValueCodeKind.Float64 => StataStorageType.Double,
        _ => throw new ArgumentException(
            "Prepared Stata missing labels require native numeric codes."),
    };
    /// <summary>
    /// Narrows the computed missing bits to the storage width without an overflow check. The float
    /// and double widths rebuild the key from raw bits, so NaN payloads are kept.
    /// </summary>
    static MissingValueCode NativeStataCode(
        StataStorageType storage,
        ulong bits) => storage switch
    {
        StataStorageType.Byte => MissingValueCode.FromInt8(unchecked((sbyte)bits)),
        StataStorageType.Int => MissingValueCode.FromInt16(unchecked((short)bits)),
        StataStorageType.Long => MissingValueCode.FromInt32(unchecked((int)bits)),
        StataStorageType.Float => MissingValueCode.FromFloat32Bits(unchecked((uint)bits)),
        StataStorageType.Double => MissingValueCode.FromFloat64Bits(bits),
        _ => throw new ArgumentException(
            "A Stata value-label table requires numeric source storage."),
    };
}
