/*
 * Translates missing-value codes while writing, column by column. Each column plan indexes its
 * report's mappings from source to destination. Character sources are also grouped by byte hash,
 * so a raw Arrow binary cell can be matched without first building a code. Other arrays have their
 * cell read into a code through WriterMissingCodeReader, which is then looked up in the main
 * dictionary. WriterMissingPlan pairs the column plans with the conversion report that decides
 * whether writing may go ahead.
 */
using System;
using System.Collections.Generic;
using Apache.Arrow;

namespace Renbetra.Sasquatch.Internal;

internal sealed class WriterMissingColumnPlan {
    private readonly Dictionary<MissingValueCode, MissingValueCode> _mappings;
    /// <summary>
    /// Buckets character sources by CharacterHash. Sources whose hashes collide share one list, so
    /// a match must still compare kind and bytes.
    /// </summary>
    private readonly Dictionary<ulong, List<MissingValueMapping>> _characterMappings = new();
    internal WriterMissingColumnPlan(
        WriterMissingBinding binding,
        MissingValueColumnReport report,
        SpssMissingValues spssMissing,
        bool readsPrimaryCodes,
        bool rejectsUndeclaredSystemMissing = false) {
        Binding = binding; Report = report; SpssMissingValues = spssMissing; ReadsPrimaryCodes = readsPrimaryCodes; RejectsUndeclaredSystemMissing = rejectsUndeclaredSystemMissing;
        _mappings = new(report.Mappings.Count);
        foreach (var mapping in report.Mappings) {
            // Dictionary.Add throws if the report lists the same source code twice.
            _mappings.Add(mapping.Source, mapping.Destination);
            if (mapping.Source.IsCharacter) {
                var hash = MissingValueCode.CharacterHash(mapping.Source.Bytes.Span);
                if (!_characterMappings.TryGetValue(hash, out var items)) { items = new(); _characterMappings.Add(hash, items); }
                items.Add(mapping);
            }
        }
    }
    internal WriterMissingBinding Binding { get; }
    internal MissingValueColumnReport Report { get; }
    internal SpssMissingValues SpssMissingValues { get; }
    internal bool ReadsPrimaryCodes { get; }
    internal bool RejectsUndeclaredSystemMissing { get; }
    internal int PrimaryIndex => Binding.PrimaryIndex;
    internal int CompanionIndex => Binding.CompanionIndex;
    internal bool KeepSeparate => Report.KeepSeparate;
    /// <summary>
    /// Does nothing unless the plan was built with RejectsUndeclaredSystemMissing set; then it
    /// always throws.
    /// </summary>
    internal void ValidateSystemMissing() {
        if (RejectsUndeclaredSystemMissing) {
            throw new ArgumentException("Observed system missing contradicts a complete supplied code domain.");
        }
    }
    internal bool TryMap(
        MissingValueCode source,
        out MissingValueCode destination) =>
        _mappings.TryGetValue(source, out destination);
    internal bool TryMap(
        IArrowArray source,
        int row,
        out MissingValueCode destination) {
        if (source is BinaryArray binary) {
            var data = binary.GetBytes(row);
            if (Binding.IsCharacter
                && Binding.Metadata?.Spss is not null) {
                // Trailing spaces are trimmed only for character columns with SPSS metadata, so a
                // cell "AB  " matches a source stored as "AB". An all-space cell becomes empty.
                while (!data.IsEmpty && data[^1] == (byte)' ') {
                    data = data[..^1];
                }
            }
            // StringArray derives from BinaryArray, so checking the kind keeps text and raw binary
            // sources with equal bytes apart.
            var kind = source is StringArray
                ? MissingValueCodeKind.String
                : MissingValueCodeKind.Binary;
            if (_characterMappings.TryGetValue(
                MissingValueCode.CharacterHash(data),
                out var candidates)) {
                foreach (var candidate in candidates) {
                    if (candidate.Source.Kind == kind
                        && candidate.Source.Bytes.Span.SequenceEqual(data)) {
                        destination = candidate.Destination;
                        return true;
                    }
                }
            }
            destination = default;
            return false;
        }
        // Arrays that are not binary go through the general code reader and the main dictionary
        // instead of the hash buckets.
        return TryMap(
            WriterMissingCodeReader.Read(source, row),
            out destination);
    }
}

internal sealed class WriterMissingPlan {
    internal WriterMissingPlan(
        WriterMissingColumnPlan[] columns,
        MissingValueConversionReport report) {
        Columns = columns; Report = report;
    }
    internal WriterMissingColumnPlan[] Columns { get; }
    internal MissingValueConversionReport Report { get; }
    /// <summary>
    /// Whether writing is allowed rests entirely on the report.
    /// </summary>
    internal bool CanWrite => Report.CanWrite;
}
