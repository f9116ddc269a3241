/*
 * Reads a Parquet file's footer from a path or a readable stream and returns its Arrow schema,
 * root schema name, row count, row-group count, creator string, version and key-value metadata.
 * The path overload opens a read-only file and defers to the stream overload. The stream overload
 * reads the footer within the MaximumFooterBytes limit and exposes it through an overlay stream so
 * ParquetSharp can build the Arrow schema. It then decodes the Thrift metadata for the remaining
 * fields and restores the stream's position afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Renbetra.Sasquatch.Internal;
using ParquetWire = Renbetra.Sasquatch.Internal.ParquetWire;
using ParquetSharp.Arrow;

namespace Renbetra.Sasquatch;

public sealed record ParquetMetadataOptions
{
    /// <summary>
    /// The default is 512 × 1024 × 1024 = 536,870,912 bytes.
    /// </summary>
    public int MaximumFooterBytes { get; init; } = 512 * 1024 * 1024;

    public Func<string, bool>? CompressKey { get; init; }

    public Func<string, bool>? MigrateSchemaKey { get; init; }

    internal int Validate()
    {
        // The upper bound keeps the limit plus the footer's 8 trailing bytes (4-byte length and
        // 4-byte magic) inside int range.
        if (MaximumFooterBytes is < 1 or > int.MaxValue - 8)
            throw new ArgumentOutOfRangeException(nameof(MaximumFooterBytes));
        return MaximumFooterBytes;
    }
}

public sealed record ParquetMetadataEntry(string Key, string Value);

public sealed record ParquetInspection(
    Schema ArrowSchema,
    string SchemaName,
    long RowCount,
    int RowGroupCount,
    string? CreatedBy,
    int Version,
    IReadOnlyList<ParquetMetadataEntry> Metadata);

public static class ParquetInspector
{
    public static async Task<ParquetInspection> InspectAsync(
        string path,
        ParquetMetadataOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        // RandomAccess suits reading from the end of the file; the stream is disposed once
        // inspection returns or throws.
        await using FileStream source = new(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 4096,
            FileOptions.Asynchronous | FileOptions.RandomAccess);
        return await InspectAsync(source, options, cancellationToken)
            .ConfigureAwait(false);
    }

    public static async Task<ParquetInspection> InspectAsync(
        Stream source,
        ParquetMetadataOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        ParquetFooter.ValidateStream(source, requireWritable: false);
        options ??= new ParquetMetadataOptions();
        int limit = options.Validate();
        // The start position is saved so the finally block can put the caller's stream back,
        // whether reading succeeds or fails.
        long position = source.Position;
        try
        {
            ParquetFooter footer = await ParquetFooter
                .ReadAsync(source, limit, cancellationToken)
                .ConfigureAwait(false);
            using ParquetFooterOverlay overlay = new(footer, limit);
            // Subtracting 8 excludes the trailing length and magic, leaving the size of the
            // metadata bytes, which then bounds Thrift decoding.
            Schema schema = ReadArrowSchema(overlay, footer.Tail.Length - 8);
            // ReadArrowSchema takes no token, so cancellation is checked here, between the
            // synchronous schema read and the asynchronous decode.
            cancellationToken.ThrowIfCancellationRequested();
            ParquetWire.FileMetaData metadata = await footer
                .DecodeAsync(cancellationToken)
                .ConfigureAwait(false);
            return new ParquetInspection(
                schema,
                metadata.Schema[0].Name,
                metadata.NumRows,
                metadata.RowGroups.Count,
                metadata.CreatedBy,
                metadata.Version,
                ParquetMetadataValues.Read(
                    metadata.KeyValueMetadata,
                    options,
                    cancellationToken));
        }
        catch (ParquetSharp.ParquetException ex)
        {
            // ParquetSharp failures surface as InvalidDataException, with the original kept as the
            // inner exception.
            throw new InvalidDataException(
                "Invalid or unsupported Parquet footer.",
                ex);
        }
        finally
        {
            source.Position = position;
        }
    }

    internal static Schema ReadArrowSchema(
        Stream overlay,
        int footerBytes)
    {
        using ParquetSharp.ReaderProperties properties =
            ParquetSharp.ReaderProperties.GetDefaultReaderProperties();
        // Both Thrift limits are capped at the metadata size, so no single string or container can
        // claim more than the footer holds.
        properties.SetThriftStringSizeLimit(footerBytes);
        properties.SetThriftContainerSizeLimit(footerBytes);
        using ArrowReaderProperties arrowProperties =
            ArrowReaderProperties.GetDefault();
        // Prebuffering is off because only the schema is read here, not column data.
        arrowProperties.PreBuffer = false;
        arrowProperties.ArrowExtensionEnabled = true;
        // The overlay is rewound so FileReader starts at offset 0; leaveOpen leaves its disposal
        // to the caller.
        overlay.Position = 0;
        using FileReader reader = new(
            overlay,
            properties,
            arrowProperties,
            leaveOpen: true);
        return reader.Schema;
    }
}
