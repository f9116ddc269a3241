/*
 * Decides which Parquet key-value metadata keys hold documents: "datadoc" and keys prefixed
 * "datadoc-" are owned and migrated, and only five named keys are compressed. ForKey narrows both
 * rules to a single key for reading, while WriteOptions applies them to every key.
 */
namespace Renbetra.Data;

using Apache.Arrow;
using Renbetra.Sasquatch;

/// <summary>
/// Configures generic Parquet metadata operations for Renbetra documents.
/// </summary>
public static class RenbetraParquetMetadata
{
    public static ParquetMetadataOptions ForKey(string key)
    {
        return new ParquetMetadataOptions
        {
            CompressKey = name => name == key && IsCompressedKey(name),
            MigrateSchemaKey = name => name == key && OwnsKey(name)
        };
    }

    internal static bool HasEmbeddedValues(Schema schema)
    {
        IReadOnlyDictionary<string, string>? metadata = schema.Metadata;
        // The key "datadoc_zstd_b64" counts as an embedded value even though its underscore keeps
        // it out of OwnsKey.
        return metadata?.Keys.Any(key => key == "datadoc_zstd_b64" || OwnsKey(key)) == true;
    }

    internal static bool OwnsKey(string key) =>
        key == "datadoc" || key.StartsWith("datadoc-", StringComparison.Ordinal);

    private static bool IsCompressedKey(string key) =>
        key is "datadoc" or "datadoc-analysis" or "datadoc-geojson" or "datadoc-curation" or
        "datadoc-settings";

    public static async Task<string?> ReadValueAsync(string path, string key,
        CancellationToken cancellationToken = default)
    {
        ParquetMetadataEntry? entry = (await ParquetInspector.InspectAsync(path,
            ForKey(key), cancellationToken)).Metadata.SingleOrDefault(entry => entry.Key == key);
        // An absent key returns null, but a present key with a blank value is rejected;
        // SingleOrDefault also throws if the key appears more than once.
        if (entry is not null && string.IsNullOrWhiteSpace(entry.Value))
        {
            throw new InvalidDataException($"The Parquet file contains an empty '{key}' document.");
        }
        return entry?.Value;
    }

    public static ParquetMetadataOptions WriteOptions { get; } = new()
    {
        CompressKey = IsCompressedKey,
        MigrateSchemaKey = OwnsKey
    };
}
