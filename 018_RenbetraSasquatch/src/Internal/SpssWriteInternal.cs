/*
 * Builds and checks the per-column plan for writing Arrow fields as SPSS variables, and provides
 * the scratch buffers and byte budget used while writing. The column plan constructor takes each
 * setting from the explicit hint first, then from the source SPSS metadata, then from a type
 * default. It rejects any type, width, format, missing-value definition or label it cannot
 * represent. Layout properties stay settable after construction, AcceptWidth grows an inferred
 * string width, and FinishFormats must run once the width is final because default character
 * formats are sized from it. SpssWriteScratch converts UTF-8 text to the target encoding in pooled
 * buffers under a byte ceiling, and SpssWriteBudget passes size changes on to a shared temporary
 * budget.
 */
using System.Buffers;
using System.Text;
using Apache.Arrow;
using Array = System.Array;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch.Internal
{
    /// <summary>Final external variable identity used for deterministic formats and records.</summary>
    internal readonly record struct SpssWriteSegment(string Name, int Width, int Storage, int Offset);

    /// <summary>Immutable, source-independent representation of one converted SPSS output column.</summary>
    internal sealed class SpssWriteColumnPlan
    {
        /// <summary>
        /// Construction either throws or leaves every metadata key encoded and checked. Only Width,
        /// the layout slots, the counters and the default character formats change later.
        /// </summary>
        internal SpssWriteColumnPlan(
            SpssWritePlan plan, DataFrameColumnDescription metadata, Field field, int primary, int companion,
            SpssWriteColumn? hint, WriterMissingColumnPlan? conversion = null)
        {
            Metadata = metadata;
            _stringLimit = plan.StringLimit;
            _portable = plan.IsPortable;
            Field = field;
            PrimaryIndex = primary;
            CompanionIndex = companion;
            Conversion = conversion;

            var type = field.DataType.TypeId;
            IsCharacter = type is ArrowTypeId.String or ArrowTypeId.Binary;
            // Only these scalar Arrow types map to SPSS storage; any other type id throws here,
            // before any metadata is looked at.
            if (type is not (ArrowTypeId.Boolean or ArrowTypeId.Int8 or ArrowTypeId.Int16
                or ArrowTypeId.Int32 or ArrowTypeId.Int64 or ArrowTypeId.UInt8 or ArrowTypeId.UInt16 or ArrowTypeId.UInt32
                or ArrowTypeId.UInt64 or ArrowTypeId.Float or ArrowTypeId.Double or ArrowTypeId.String or ArrowTypeId.Binary
                or ArrowTypeId.Timestamp or ArrowTypeId.Date32 or ArrowTypeId.Duration))
            {
                throw new NotSupportedException($"SPSS writing does not support Arrow {type}.");
            }
            var timestampType = field.DataType as TimestampType;
            if (timestampType is not null && !string.IsNullOrEmpty(timestampType.Timezone))
            {
                throw new NotSupportedException("SPSS timestamps have no timezone; supply a timezone-free Arrow timestamp.");
            }
            // The first non-null source encoding wins, checked in the order SPSS, then SAS
            // decoding, then Stata.
            var sourceEncoding = plan.Metadata.Spss?.Encoding
                                 ?? plan.Metadata.Sas?.DecodingEncoding ?? plan.Metadata.Stata?.EncodingName;
            // exactSource is true when no source encoding is known, when it matches the target
            // WebName ignoring case, or when a POR source is written as portable. Only then are
            // source storage lengths and raw binary bytes taken over as they are.
            bool exactSource = sourceEncoding is null
                               || sourceEncoding.Equals(plan.Encoding.WebName, StringComparison.OrdinalIgnoreCase)
                               || (plan.IsPortable && plan.Metadata.Spss?.Format == SpssFileFormat.Por);
            if (type == ArrowTypeId.Binary && !exactSource)
            {
                throw new ArgumentException("Binary input preserves source bytes; select the matching source encoding explicitly.");
            }

            // Exact widths bound input and prevent blank-padding ambiguity when re-reading.
            if (IsCharacter)
            {
                // A null width means the width is inferred from the data. For example, with no
                // hint and a transcoding source, Width starts at 0 with InferWidth true and is
                // grown by AcceptWidth.
                int? width = hint?.StringWidth
                             ?? (exactSource ? metadata.StorageLength : null);
                // A null width fails both comparisons, so only explicit widths are range-checked
                // here.
                if (width is <= 0 || width > plan.StringLimit)
                {
                    throw new ArgumentException("SPSS string widths must be 1 through 32767 encoded bytes.");
                }
                Width = width ?? 0;
                InferWidth = width is null;
            }
            else if (hint?.StringWidth is not null)
            {
                throw new ArgumentException("StringWidth cannot be specified for a numeric field.");
            }

            var sourceFormat = metadata.Spss;
            Print = ResolveFormat(plan, hint?.PrintFormat, sourceFormat?.PrintFormat, type, out _defaultPrint);
            Write = ResolveFormat(plan, hint?.WriteFormat, sourceFormat?.WriteFormat, type, out _defaultWrite);
            // A conversion that does not keep missing values separate supplies its own SPSS
            // missing definition, which overrides both the hint and the source.
            Missing = conversion is { KeepSeparate: false, SpssMissingValues: { } converted }
                      ? converted
                      : hint?.MissingValues ?? sourceFormat?.MissingValues ?? SpssMissingValues.None;
            // A canonical definition has at most three discrete values, or one discrete value plus
            // a range, and character columns have no ranges. A range with two discrete values
            // fails because 2 > 1.
            if (Missing.RawCode == -1 || (Missing.DiscreteValues.Count > (Missing.HasRange ? 1 : 3)) ||
                (IsCharacter && Missing.HasRange))
            {
                throw new NotSupportedException("The missing definition cannot be represented as canonical SAV missing values.");
            }
            // Each bounded side needs a number. The lifted comparison is false when either side is
            // null, so an unbounded endpoint never fails the ordering test.
            if (Missing.HasRange &&
                ((!Missing.LowerUnbounded && Missing.Lower?.Number is null) ||
                 (!Missing.UpperUnbounded && Missing.Upper?.Number is null) ||
                 Missing.Lower?.Number > Missing.Upper?.Number))
            {
                throw new ArgumentException("Invalid numeric missing range.");
            }
            // Bounded endpoints equal to double.MaxValue, double.MinValue or the fixed bit pattern
            // are rejected, because the message says they would read back as LOWEST/HIGHEST.
            if (Missing.HasRange &&
                ((!Missing.LowerUnbounded && (Missing.Lower.Number == BitConverter.UInt64BitsToDouble(0xffef_ffff_ffff_fffe) ||
                  Missing.Lower.Number == double.MinValue)) ||
                 (!Missing.UpperUnbounded && Missing.Upper.Number == double.MaxValue)))
            {
                throw new ArgumentException("A bounded missing endpoint collides with SPSS LOWEST/HIGHEST; specify an unbounded endpoint explicitly.");
            }
            // With missing set to true, RequiredNumber rejects non-finite values and
            // double.MinValue in numeric missing values.
            MissingNumbers = IsCharacter ? Array.Empty<double>() : Missing.DiscreteValues.Select(value => RequiredNumber(value, true)).ToArray();
            // Character missing values are limited to 8 encoded bytes and are encoded in the
            // target encoding.
            MissingStrings = IsCharacter ? Missing.DiscreteValues.Select(value => CharacterKey(plan, value, 8)).ToArray() : Array.Empty<byte[]>();
            // The same missing values are also kept as source bytes with trailing spaces trimmed:
            // UTF-8 for text, raw bytes otherwise. This lets input values be matched before
            // transcoding.
            _originalMissingStrings = IsCharacter
                                       ? Missing.DiscreteValues.Select(value => value.Text is { } text
                                                                           ? SpssWritePlan.Utf8.GetBytes(text.TrimEnd(' '))
                                                                           : SpssColumn.Trim(value.RawData.Span, 32).ToArray()).ToArray()
                                       : Array.Empty<byte[]>();
            var rawLabels = hint?.ValueLabels ?? sourceFormat?.ValueLabels ?? Array.Empty<SpssValueLabel>();
            // 64 bytes per label are charged against the plan before the labels are copied.
            plan.Reserve(rawLabels.Count * 64L);
            Labels = rawLabels.ToArray();
            LabelKeys = new byte[IsCharacter ? Labels.Length : 0][];
            for (int index = 0; index < Labels.Length; index++)
            {
                // Cancellation is checked at index 0, 1024, 2048 and so on, which keeps the check
                // cheap on large label sets.
                if ((index & 1023) == 0) plan.CancellationToken.ThrowIfCancellationRequested();
                if (IsCharacter)
                {
                    LabelKeys[index] = CharacterKey(plan, Labels[index].Value, plan.StringLimit);
                }
                else
                {
                    // Numeric labels are only validated here. A system-missing label key is
                    // allowed and maps to double.MinValue.
                    RequiredNumber(Labels[index].Value, false);
                }
            }
            // Encoded keys widen an inferred width or throw if they overflow a fixed one. For
            // example, inferred keys of 3 and 10 bytes leave Width at no less than 10.
            foreach (byte[] value in MissingStrings.Concat(LabelKeys)) AcceptWidth(value.Length);
            if (plan.IsPortable && IsCharacter)
            {
                // The first check covers missing values alone. The second covers missing values
                // followed by labels, and keeps indices aligned between the original values and
                // their encoded keys.
                ValidatePortableKeys(Missing.DiscreteValues, MissingStrings);
                ValidatePortableKeys(Missing.DiscreteValues.Concat(Labels.Select(label => label.Value)).ToArray(),
                    MissingStrings.Concat(LabelKeys).ToArray());
            }
            Attributes = plan.CopyAttributes(hint?.Attributes ?? sourceFormat?.Attributes ?? Array.Empty<SpssAttribute>());
            // When nothing is supplied, character columns default to measure 1 and alignment 0,
            // numeric columns to measure 3 and alignment 1, and the display width to 8.
            Measure = hint?.Measure ?? sourceFormat?.Measure ?? (IsCharacter ? 1 : 3);
            DisplayWidth = hint?.DisplayWidth ?? sourceFormat?.DisplayWidth ?? 8;
            Alignment = hint?.Alignment ?? sourceFormat?.Alignment ?? (IsCharacter ? 0 : 1);
            if (Measure is < 0 or > 3 || DisplayWidth < 0 || Alignment is < 0 or > 2)
            {
                throw new ArgumentException("Invalid SPSS measure, display width, or alignment.");
            }
        }

        internal DataFrameColumnDescription Metadata { get; }
        internal Field Field { get; }
        internal int PrimaryIndex { get; }
        internal int CompanionIndex { get; }
        internal WriterMissingColumnPlan? Conversion { get; }
        internal bool IsCharacter { get; }
        internal bool InferWidth { get; }

        // Slot/layout fields.
        internal int Width { get; set; }
        internal int Offset { get; set; }
        internal int Slot { get; set; }
        internal string ShortName { get; set; } = "";
        internal SpssWriteSegment[] Segments { get; set; } = Array.Empty<SpssWriteSegment>();

        // Format and missing-value fields.
        internal SpssFormat? Print { get; private set; }
        internal SpssFormat? Write { get; private set; }
        internal SpssMissingValues Missing { get; }
        internal double[] MissingNumbers { get; }
        internal byte[][] MissingStrings { get; }
        internal SpssValueLabel[] Labels { get; }
        internal byte[][] LabelKeys { get; }
        internal SpssAttribute[] Attributes { get; }
        internal int Measure { get; }
        internal int DisplayWidth { get; }
        internal int Alignment { get; }
        /// <summary>
        /// These are plain fields rather than properties, so callers can increment them in place.
        /// </summary>
        internal long NullStrings;
        internal long PorApproximations, PorReplacements, PorAffectedValues;

        private readonly bool _defaultPrint, _defaultWrite;
        private readonly int _stringLimit;
        private readonly bool _portable;
        private readonly byte[][] _originalMissingStrings;

        /// <summary>
        /// A length above the string limit always throws. With a fixed Width of 8, a length of 9
        /// throws; with an inferred width, a length of 9 raises Width to 9.
        /// </summary>
        internal void AcceptWidth(int length)
        {
            if (length > _stringLimit || (!InferWidth && length > Width))
            {
                throw new ArgumentException($"'{Field.Name}' exceeds its SPSS string width.");
            }
            if (InferWidth) Width = Math.Max(Width, length);
        }

        /// <summary>Numeric NaN stays data here; its independent missing bit controls user-missingness.</summary>
        internal bool IsMissing(double value)
        {
            // Range bounds are inclusive, so with a range of 1 to 5 the value 5 is missing.
            // Discrete values are matched with exact equality.
            if (double.IsNaN(value)) return false;
            if (Missing.HasRange &&
                (Missing.LowerUnbounded || value >= Missing.Lower!.Number) &&
                (Missing.UpperUnbounded || value <= Missing.Upper!.Number))
                { return true; }
            foreach (double candidate in MissingNumbers)
            {
                if (candidate == value) return true;
            }
            return false;
        }

        /// <summary>
        /// Matches untranscoded input against the source-byte copies, ignoring trailing spaces on
        /// the input.
        /// </summary>
        internal bool IsOriginalCharacterMissing(ReadOnlySpan<byte> value)
        {
            value = SpssColumn.Trim(value, 32);
            foreach (var candidate in _originalMissingStrings)
            {
                if (value.SequenceEqual(candidate)) return true;
            }
            return false;
        }

        /// <summary>
        /// Keys are compared as hex of their trimmed bytes. When two keys collide, it throws only
        /// if the originals differ: different texts after trimming trailing spaces, a text against
        /// a raw value, or different raw bytes. Identical originals may share a key.
        /// </summary>
        private static void ValidatePortableKeys(IReadOnlyList<SpssValue> original, byte[][] keys)
        {
            var bytes = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int index = 0; index < keys.Length; index++)
            {
                string key = Convert.ToHexString(SpssColumn.Trim(keys[index], 32));
                if (bytes.TryGetValue(key, out int previous))
                {
                    var left = original[previous];
                    var right = original[index];
                    bool distinct = left.Text is not null && right.Text is not null
                        ? !string.Equals(left.Text.TrimEnd(' '), right.Text.TrimEnd(' '), StringComparison.Ordinal)
                        : left.Text is not null || right.Text is not null || !left.RawData.Span.SequenceEqual(right.RawData.Span);
                    if (distinct) throw new ArgumentException("POR character conversion collapses distinct metadata keys.");
                }
                else bytes.Add(key, index);
            }
        }

        /// <summary>
        /// Trailing spaces are trimmed on both sides, so an encoded "AB" matches "AB   ".
        /// </summary>
        internal bool IsMissing(ReadOnlySpan<byte> value)
        {
            value = SpssColumn.Trim(value, 32);
            foreach (byte[] candidate in MissingStrings)
            {
                if (value.SequenceEqual(SpssColumn.Trim(candidate, 32))) return true;
            }
            return false;
        }

        /// <summary>
        /// Label keys may be system-missing and then become double.MinValue. Any other key needs a
        /// number other than double.MinValue, and missing values must also be finite.
        /// </summary>
        internal static double RequiredNumber(SpssValue value, bool missing)
        {
            if (value.IsSystemMissing && !missing) return double.MinValue;
            if (value.Number is not { } number || number == double.MinValue || (missing && !double.IsFinite(number)))
            {
                throw new ArgumentException("A numeric metadata key has no representable numeric value.");
            }
            return number;
        }

        /// <summary>
        /// Text keys are trimmed of trailing spaces and encoded with the plan's encoding. Raw keys
        /// are trimmed and copied as they are, after a portable-binary check when writing POR.
        /// </summary>
        private static byte[] CharacterKey(SpssWritePlan plan, SpssValue value, int limit)
        {
            if (value.Number is not null || value.IsSystemMissing)
                throw new ArgumentException("Character metadata requires a character key.");
            var text = value.Text.AsSpan().TrimEnd(' ');
            var raw = SpssColumn.Trim(value.RawData.Span, 32);
            int count = value.Text is not null
                ? plan.Encoding.GetByteCount(text)
                : raw.Length;
            // The limit applies to encoded bytes, not characters, and the bytes are reserved
            // before the array is allocated.
            if (count > limit)
                throw new ArgumentException($"A character metadata key exceeds {limit} encoded bytes.");
            plan.Reserve(count);
            var result = new byte[count];
            if (value.Text is not null) plan.Encoding.GetBytes(text, result);
            else
            {
                plan.Encoding.GetCharCount(raw);
                if (plan.IsPortable) plan.ValidatePortableBinary(raw);
                raw.CopyTo(result);
            }
            return result;
        }

        /// <summary>
        /// Character columns default to width 8; timestamps and durations carry 6 decimals, and
        /// other numerics default to width 8 with 2 decimals.
        /// </summary>
        private static SpssFormat DefaultFormat(ArrowTypeId type) => type switch
        {
            ArrowTypeId.String or ArrowTypeId.Binary => new SpssFormat(1, 8, 0, 0),
            ArrowTypeId.Date32 => new SpssFormat(20, 11, 0, 0),
            ArrowTypeId.Timestamp => new SpssFormat(22, 26, 6, 0),
            ArrowTypeId.Duration => new SpssFormat(25, 20, 6, 0),
            _ => new SpssFormat(5, 8, 2, 0)
        };

        /// <summary>Final non-round-trip defaults. Print and write have independent widths.</summary>
        internal void FinishFormats()
        {
            // Only defaulted character formats are resized. The width is capped at 40 for portable
            // and 255 otherwise, so a Width of 300 becomes 255 while a portable Width of 12 stays
            // 12.
            if (IsCharacter && _defaultPrint)
                Print = new SpssFormat(1, Math.Min(_portable ? 40 : 255, Width), 0, 0);
            if (IsCharacter && _defaultWrite)
                Write = new SpssFormat(1, Math.Min(_portable ? 40 : 255, Width), 0, 0);
        }

        /// <summary>
        /// An authored format beats an inherited one. When neither exists, the type default is used
        /// and useDefault is set to true.
        /// </summary>
        private static SpssFormat? ResolveFormat(SpssWritePlan plan,
            SpssFormat? authored, SpssFormat? inherited, ArrowTypeId type, out bool useDefault)
        {
            useDefault = authored is null && inherited is null;
            if (useDefault) return DefaultFormat(type);
            var checkedFormat = authored ?? inherited!;
            // Only inherited formats from a POR source are shifted. A type between 83 and 123
            // drops by 82, so 87 becomes 5.
            if (authored is null && plan.Metadata.SourceFormat == DataFrameSourceFormat.SpssPor &&
                checkedFormat.Type is > 82 and <= 123)
                { checkedFormat = checkedFormat with { Type = checkedFormat.Type - 82 }; }
            bool character = type is ArrowTypeId.String or ArrowTypeId.Binary;
            // Type, width and decimals must fit a byte and HighByte must be 0. Character columns
            // need type 1 or 2 with no decimals, and numeric columns must avoid those two types.
            bool valid =
                checkedFormat.Type is > 0 and <= 255 &&
                checkedFormat.Width is > 0 and <= 255 &&
                checkedFormat.Decimals is >= 0 and <= 255 && checkedFormat.HighByte == 0 &&
                (character ? checkedFormat.Type is 1 or 2 && checkedFormat.Decimals == 0 :
                 checkedFormat.Type is not 1 and not 2);
            // Portable output also limits the type to the listed ranges and caps width and
            // decimals at 40.
            bool portableCompatible = !plan.IsPortable || (
                checkedFormat.Type is (>= 1 and <= 12) or (>= 15 and <= 17) or (>= 20 and <= 41) &&
                checkedFormat.Width <= 40 && checkedFormat.Decimals <= 40);
            if (!(valid && portableCompatible))
            {
                // A bad authored format is an error. A bad inherited format is replaced silently,
                // apart from the Omit record.
                if (authored is not null)
                    throw new ArgumentException(
                        "The authored SPSS format is incompatible with its column or packed representation.");
                plan.Omit("Format", "An incompatible inherited SPSS print/write format was replaced by its canonical default.");
                useDefault = true;
                return DefaultFormat(type);
            }
            return checkedFormat;
        }
    }

    /// <summary>Encoded values and a per-writer whole-transform working budget.</summary>
    internal sealed class SpssWriteScratch : IDisposable
    {
        /// <summary>
        /// This is the ceiling shared by the reserved output and both scratch buffers, counting
        /// each char as 2 bytes.
        /// </summary>
        private readonly int _maximumBytes;
        private int _reserved;
        private char[]? _characters;
        private byte[]? _encoded;

        public SpssWriteScratch(int maximumBytes) => _maximumBytes = maximumBytes;

        /// <summary>
        /// The reserved amount replaces any earlier reservation rather than adding to it, and is
        /// checked against the buffers already held.
        /// </summary>
        internal void ReserveOutput(int bytes)
        {
            _reserved = bytes;
            if (bytes + (_characters?.Length ?? 0) * 2L + (_encoded?.Length ?? 0) > _maximumBytes)
                throw new ArgumentException("SPSS character and output buffers exceed MaximumWorkingBytes.");
        }

        /// <summary>
        /// Decodes UTF-8 to chars, then encodes them with the target encoding. Buffers only grow,
        /// and a replaced buffer is returned to the pool first. For example, with a ceiling of 1000
        /// and 400 reserved, 250 chars fit (500 ≤ 600) but 301 chars throw (602 &gt; 600).
        /// </summary>
        internal ReadOnlySpan<byte> Encode(ReadOnlySpan<byte> utf8, Encoding encoding)
        {
            int characters = SpssWritePlan.Utf8.GetCharCount(utf8);
            if (characters * 2L > _maximumBytes - _reserved)
                throw new ArgumentException("SPSS character conversion exceeds its working budget.");
            if (_characters is null || _characters.Length < characters)
            {
                if (WriterResourceOptions.PooledBytes(characters, 2) + (_encoded?.Length ?? 0) >
                    _maximumBytes - _reserved)
                    throw new ArgumentException("SPSS character conversion exceeds its working budget.");
                if (_characters is not null) ArrayPool<char>.Shared.Return(_characters);
                _characters = ArrayPool<char>.Shared.Rent(Math.Max(1, characters));
            }
            SpssWritePlan.Utf8.GetChars(utf8, _characters);
            // The budget is set before counting and again before encoding, because the encoded
            // buffer may have been replaced in between.
            SetNormalizationBudget(encoding);
            int count = encoding.GetByteCount(_characters.AsSpan(0, characters));
            if (checked((long)_characters.Length * 2 + count) > _maximumBytes - _reserved)
                throw new ArgumentException("SPSS character conversion exceeds its working budget.");
            if (_encoded is null || _encoded.Length < count)
            {
                long encodedBytes = WriterResourceOptions.PooledBytes(count, 1);
                if ((long)_characters.Length * 2 + encodedBytes > _maximumBytes - _reserved)
                    throw new ArgumentException("SPSS character conversion exceeds its working budget.");
                if (_encoded is not null) ArrayPool<byte>.Shared.Return(_encoded);
                _encoded = ArrayPool<byte>.Shared.Rent(Math.Max(1, count));
            }
            if ((long)_characters.Length * 2 + _encoded.Length > _maximumBytes - _reserved)
                throw new ArgumentException("SPSS character conversion exceeds its working budget.");
            SetNormalizationBudget(encoding);
            encoding.GetBytes(_characters.AsSpan(0, characters), _encoded);
            // The returned span aliases the pooled buffer and stays valid only until the next
            // Encode or Dispose.
            return _encoded.AsSpan(0, count);
        }

        private void SetNormalizationBudget(Encoding encoding)
        {
            // Only SpssPorEncoding receives the bytes left after the reservation and both buffers;
            // checked arithmetic turns an overflow into an exception.
            if (encoding is SpssPorEncoding por)
                por.AvailableWorkingBytes = checked(_maximumBytes - _reserved - (_characters?.Length ?? 0) * 2 -
                                                        (_encoded?.Length ?? 0));
        }

        public void Dispose()
        {
            // Each buffer is nulled after it is returned, so a second Dispose does not return it
            // again.
            if (_characters is not null)
            {
                ArrayPool<char>.Shared.Return(_characters);
                _characters = null;
            }
            if (_encoded is not null)
            {
                ArrayPool<byte>.Shared.Return(_encoded);
                _encoded = null;
            }
        }
    }

    /// <summary>Merges SPSS temps into an optional shared request budget.</summary>
    internal sealed class SpssWriteBudget
    {
        private long _maximum;
        private readonly WriterTemporaryBudget _shared;

        /// <summary>
        /// Without a shared budget, a private one is created with the same maximum.
        /// </summary>
        public SpssWriteBudget(long maximum, WriterTemporaryBudget? shared = null)
        {
            _maximum = maximum;
            _shared = shared ?? new WriterTemporaryBudget(_maximum);
        }

        /// <summary>
        /// Each change is charged to the shared budget under this writer's own maximum.
        /// </summary>
        internal void Change(long delta) => _shared.Change(delta, _maximum);
    }
}
