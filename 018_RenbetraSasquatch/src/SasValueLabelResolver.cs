/*
 * Matches each column's declared format name against the formats of every supplied SAS7BCAT
 * catalog. When exactly one storage-compatible format matches, its label keys are converted into
 * typed logical values for the column's Arrow type. Resolve wraps ResolveMetadata, which flattens
 * all catalog formats into one array with pre-normalized names and then runs ResolveColumn on each
 * column in order. ResolveColumn reports the outcome as not referenced, not found, type mismatch,
 * ambiguous or resolved. Only the resolved case calls ConvertAssociations, whose output is cached
 * per target format and conversion so that columns sharing both reuse one collection.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using Apache.Arrow.Types;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>
/// Resolves complete SAS7BCAT catalog format families against read column formats.
/// </summary>
public static class SasValueLabelResolver {
    /// <summary>Resolves one metadata snapshot against one or more catalogs.</summary>
    /// <remarks>
    /// Catalog files are immutable after opening, and the supplied metadata snapshot is not modified.
    /// Catalog order is significant only for ambiguity diagnostics and does not imply precedence.
    /// </remarks>
    public static SasDataFrameValueLabelResolution Resolve(
        DataFrameDescription dataFrame, IReadOnlyList<Sas7bcatDescription> catalogs) {
        // Passing CancellationToken.None means this public path cannot be cancelled; metadata has
        // one entry per column in column order, which the loop below relies on when pairing it
        // with dataFrame.Columns[index].
        var metadata = ResolveMetadata(dataFrame, catalogs, CancellationToken.None);
        var columns = new SasColumnValueLabelResolution[metadata.Length];
        for (var index = 0; index < columns.Length; ++index)
            columns[index] = new SasColumnValueLabelResolution(dataFrame.Columns[index], metadata[index]);
        return new SasDataFrameValueLabelResolution(dataFrame, catalogs, columns);
    }

    internal static SasColumnValueLabelMetadata[] ResolveMetadata(
        DataFrameDescription dataFrame, IReadOnlyList<Sas7bcatDescription> catalogs,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(dataFrame);
        ArgumentNullException.ThrowIfNull(catalogs);
        cancellationToken.ThrowIfCancellationRequested();
        if (catalogs.Count == 0)
            throw new ArgumentException("At least one SAS7BCAT catalog is required.",
                nameof(catalogs));
        // The first pass rejects null catalogs and sizes the flat array; checked makes a total
        // format count above int.MaxValue throw OverflowException instead of wrapping.
        var formatCount = 0;
        for (var catalogIndex = 0; catalogIndex < catalogs.Count; ++catalogIndex) {
            cancellationToken.ThrowIfCancellationRequested();
            var catalog = catalogs[catalogIndex]
                ?? throw new ArgumentException("A catalog cannot be null.", nameof(catalogs));
            formatCount = checked(formatCount + catalog.Formats.Count);
        }
        var allFormats = new CatalogFormatReference[formatCount];
        var copied = 0;
        // Catalog order and format order are preserved, so candidates for a column later appear
        // grouped by catalog in the order the caller supplied.
        for (var catalogIndex = 0; catalogIndex < catalogs.Count; ++catalogIndex) {
            var catalog = catalogs[catalogIndex];
            for (var formatIndex = 0; formatIndex < catalog.Formats.Count; ++formatIndex) {
                // Masking with 0x3ff checks the token at indices 0, 1024, 2048 and so on, one
                // check per 1024 formats within each catalog.
                if ((formatIndex & 0x3ff) == 0)
                    cancellationToken.ThrowIfCancellationRequested();
                var format = catalog.Formats[formatIndex];
                // Names are normalized once here so the per-column scan compares precomputed
                // strings instead of normalizing every format again for each column.
                allFormats[copied++] = new CatalogFormatReference(
                    catalogIndex, catalog, formatIndex, format,
                    NormalizeFormatReference(format.EffectiveName));
            }
        }
        // Keyed by owning catalog index, format index within that catalog and the key conversion;
        // shared by all columns of one ResolveMetadata call.
        var conversions = new Dictionary<
            (int TargetCatalogIndex, int TargetFormatIndex, KeyConversion Conversion),
            ReadOnlyCollection<SasResolvedValueLabelAssociation>>();
        var results = new SasColumnValueLabelMetadata[dataFrame.Columns.Count];
        for (var column = 0; column < results.Length; ++column) {
            cancellationToken.ThrowIfCancellationRequested();
            results[column] = ResolveColumn(dataFrame.Columns[column], allFormats, conversions,
                cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();
        return results;
    }

    /// <summary>
    /// Trims surrounding whitespace and then removes at most one trailing period, so " SEXFMT. "
    /// becomes "SEXFMT" and "X.." becomes "X."; null, empty or whitespace input yields an empty
    /// string, which ResolveColumn treats as no reference.
    /// </summary>
    internal static string NormalizeFormatReference(string formatName) {
        if (string.IsNullOrWhiteSpace(formatName))
            return string.Empty;
        var normalized = formatName.AsSpan().Trim();
        if (normalized.Length > 0 && normalized[^1] == '.')
            normalized = normalized[..^1];
        return normalized.ToString();
    }

    private static SasColumnValueLabelMetadata ResolveColumn(
        DataFrameColumnDescription column, CatalogFormatReference[] formats,
        Dictionary<
            (int TargetCatalogIndex, int TargetFormatIndex, KeyConversion Conversion),
            ReadOnlyCollection<SasResolvedValueLabelAssociation>> conversions,
        CancellationToken cancellationToken) {
        // The raw Format string is kept for the result while the normalized name drives matching.
        var referenced = column.Format;
        var referencedName = NormalizeFormatReference(referenced);
        if (referencedName.Length == 0)
            return Unresolved(SasValueLabelResolutionStatus.NotReferenced, referenced, []);
        var candidates = new List<SasValueLabelCandidate>(Math.Min(4, formats.Length));
        SasValueLabelCandidate? compatibleCandidate = null;
        var compatibleCount = 0;
        for (var formatIndex = 0; formatIndex < formats.Length; ++formatIndex) {
            if ((formatIndex & 0x3ff) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var format = formats[formatIndex];
            // Informats are skipped, and names compare ordinal and case-insensitively, so
            // "sexfmt." matches a catalog format normalized to "SEXFMT"; matches with incompatible
            // storage are still kept as candidates for diagnostics.
            if (format.Format.IsInformat
                || !string.Equals(referencedName, format.NormalizedName,
                    StringComparison.OrdinalIgnoreCase))
                continue;
            var compatible = IsStorageCompatible(column, format.Format);
            var candidate = new SasValueLabelCandidate(
                format.CatalogIndex, format.Catalog, format.FormatIndex, format.Format, compatible);
            candidates.Add(candidate);
            // compatibleCandidate holds the last compatible match, which is only used when the
            // count ends at exactly one.
            if (compatible) {
                ++compatibleCount;
                compatibleCandidate = candidate;
            }
        }
        // Checks run in this order: no name match gives NotFound with no candidates, matches with
        // none compatible give TypeMismatch, and two or more compatible matches, for example a
        // numeric format of the same name in two catalogs, give Ambiguous whatever the catalog
        // order.
        if (candidates.Count == 0)
            return Unresolved(SasValueLabelResolutionStatus.NotFound, referenced, []);
        if (compatibleCount == 0)
            return Unresolved(SasValueLabelResolutionStatus.TypeMismatch, referenced, candidates);
        if (compatibleCount > 1)
            return Unresolved(SasValueLabelResolutionStatus.Ambiguous, referenced, candidates);
        var selected = compatibleCandidate!;
        // DateInDays is true only for Timestamp columns whose numeric type was determined from a
        // SAS date format; a Timestamp column without TypeDetermination gets false.
        var conversion = new KeyConversion(column.ArrowType.TypeId,
            column.ArrowType.TypeId == ArrowTypeId.Timestamp &&
            column.TypeDetermination?.Method == SasNumericTypeDeterminationMethod.SasDateFormat);
        var cacheKey = (selected.CatalogIndex, selected.FormatIndex, conversion);
        // Two Int32 columns referencing the same format share one converted collection, while an
        // Int32 and a Double column referencing it produce two cache entries because their
        // conversions differ.
        if (!conversions.TryGetValue(cacheKey, out var resolvedAssociations)) {
            resolvedAssociations = ConvertAssociations(
                selected.Format.Associations, conversion, cancellationToken);
            conversions.Add(cacheKey, resolvedAssociations);
        }
        return new SasColumnValueLabelMetadata(SasValueLabelResolutionStatus.Resolved,
            referenced, candidates, selected, resolvedAssociations);
    }

    /// <summary>
    /// Produces one result per source association in the same order; a key that cannot be
    /// represented is marked NotConvertible rather than dropped, so the output length always equals
    /// the source count.
    /// </summary>
    private static ReadOnlyCollection<SasResolvedValueLabelAssociation> ConvertAssociations(
        IReadOnlyList<Sas7bcatValueLabelAssociation> sourceAssociations,
        KeyConversion conversion, CancellationToken cancellationToken) {
        var resolved = new SasResolvedValueLabelAssociation[sourceAssociations.Count];
        for (var index = 0; index < resolved.Length; ++index) {
            if ((index & 0x3ff) == 0)
                cancellationToken.ThrowIfCancellationRequested();
            var source = sourceAssociations[index];
            var status = TryConvert(conversion, source.Value.Key, out var logicalValue)
                ? SasValueLabelConversionStatus.Converted
                : SasValueLabelConversionStatus.NotConvertible;
            resolved[index] = new SasResolvedValueLabelAssociation(source, status, logicalValue);
        }
        return Array.AsReadOnly(resolved);
    }

    /// <summary>
    /// Unresolved results carry no selected format and an empty association list, but keep the
    /// candidate list so TypeMismatch and Ambiguous results can show what matched.
    /// </summary>
    private static SasColumnValueLabelMetadata Unresolved(
        SasValueLabelResolutionStatus status, string referencedName,
        IReadOnlyList<SasValueLabelCandidate> candidates) => new(
            status, referencedName, candidates, null,
            ReadOnlyCollection<SasResolvedValueLabelAssociation>.Empty);

    /// <summary>
    /// Storage kinds other than Numeric and Character are never compatible, so a name match on such
    /// a column always ends as TypeMismatch.
    /// </summary>
    private static bool IsStorageCompatible(
        DataFrameColumnDescription column, Sas7bcatFormatDescription format) =>
        column.StorageKind switch {
            SasColumnStorageKind.Numeric => format.Kind == Sas7bcatFormatKind.Numeric,
            SasColumnStorageKind.Character => format.Kind == Sas7bcatFormatKind.Character,
            _ => false
        };

    private static bool TryConvert(KeyConversion conversion, Sas7bcatKey key,
        out SasLogicalValue logicalValue) {
        // Missing keys convert for every target type, before the key kind is examined.
        if (key.IsMissing) {
            logicalValue = SasLogicalValue.Missing(key);
            return true;
        }
        // Character keys convert only for String columns; any other target type reports the key as
        // not convertible.
        if (key.Kind == Sas7bcatKeyKind.Character) {
            if (conversion.ArrowType == ArrowTypeId.String) {
                logicalValue = SasLogicalValue.Utf8(key.CharacterValue);
                return true;
            }
            logicalValue = default;
            return false;
        }
        if (key.Kind != Sas7bcatKeyKind.Numeric) {
            logicalValue = default;
            return false;
        }

        var value = key.NumericValue;
        // Double takes the value unchanged, integer targets go through TryConvertInteger with that
        // type's bounds, and any Arrow type not listed falls through to false.
        switch (conversion.ArrowType) {
            case ArrowTypeId.Double:
                logicalValue = SasLogicalValue.Float64(value);
                return true;
            case ArrowTypeId.Int8:
                return TryConvertInteger(value, sbyte.MinValue, sbyte.MaxValue,
                    SasLogicalValueKind.Int8, out logicalValue);
            case ArrowTypeId.Int16:
                return TryConvertInteger(value, short.MinValue, short.MaxValue,
                    SasLogicalValueKind.Int16, out logicalValue);
            case ArrowTypeId.Int32:
                return TryConvertInteger(value, int.MinValue, int.MaxValue,
                    SasLogicalValueKind.Int32, out logicalValue);
            case ArrowTypeId.Int64:
                return TryConvertInteger(value, long.MinValue, long.MaxValue,
                    SasLogicalValueKind.Int64, out logicalValue);
            case ArrowTypeId.Timestamp:
                if (SasValueConversion.TryToTimestampMicroseconds(value, conversion.DateInDays,
                    out var timestampMicroseconds)) {
                    logicalValue = SasLogicalValue.Integer(
                        SasLogicalValueKind.TimestampMicroseconds, timestampMicroseconds);
                    return true;
                }
                break;
            case ArrowTypeId.Duration:
                if (SasValueConversion.TryToMicroseconds(value, out var durationMicroseconds)) {
                    logicalValue = SasLogicalValue.Integer(
                        SasLogicalValueKind.DurationMicroseconds, durationMicroseconds);
                    return true;
                }
                break;
        }
        logicalValue = default;
        return false;
    }

    private static bool TryConvertInteger(double value, long minimum, long maximum,
        SasLogicalValueKind kind, out SasLogicalValue logicalValue) {
        if (SasValueConversion.TryToExactInteger(value, minimum, maximum, out var integer)) {
            logicalValue = SasLogicalValue.Integer(kind, integer);
            return true;
        }
        logicalValue = default;
        return false;
    }

    /// <summary>
    /// DateInDays is part of the cache key, so Timestamp columns with and without day-based dates
    /// get separate conversions of the same format.
    /// </summary>
    private readonly record struct KeyConversion(ArrowTypeId ArrowType, bool DateInDays);

    /// <summary>
    /// Holds both the owning catalog index and the catalog-local format index so a candidate and
    /// the cache key can point back to one exact source format.
    /// </summary>
    private readonly record struct CatalogFormatReference(
        int CatalogIndex, Sas7bcatDescription Catalog, int FormatIndex,
        Sas7bcatFormatDescription Format, string NormalizedName);
}
