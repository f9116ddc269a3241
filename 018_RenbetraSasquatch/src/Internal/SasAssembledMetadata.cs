/*
 * Immutable value bundling the row width, row counts, file label, compression kind and column list
 * gathered for one dataset.
 */
namespace Renbetra.Sasquatch.Internal;

internal readonly record struct SasAssembledMetadata(
    int RowLength,
    long PhysicalRowCount,
    long DeletedRowCount,
    int MixedPageRowCount,
    string FileLabel,
    SasCompressionKind Compression,
    InternalSasColumn[] Columns);
