/*
 * Reads and rewrites the Base64 Arrow schema stored under the ARROW:schema key of a Parquet
 * footer. Read decodes one length-prefixed IPC schema message. Migrate moves selected schema
 * metadata entries out into the footer, then re-serializes the trimmed schema with the serializer
 * that reproduces the stored string exactly and checks the result by reading it back. The footer
 * dictionary passed in is changed in place.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using ParquetSharp;
using ParquetSharp.Arrow;

namespace Renbetra.Sasquatch.Internal
{
    internal static class StoredArrowSchema
    {
        internal const string Key = "ARROW:schema";

        internal static Schema Read(string declaration)
        {
            byte[] body;
            try
            {
                body = Convert.FromBase64String(declaration);
            }
            catch (FormatException exception)
            {
                throw new InvalidDataException("ARROW:schema contains invalid Base64.", exception);
            }

            // An IPC message starts either with the -1 continuation marker followed by a length,
            // or with the length alone. That length must match the rest of the body exactly; for
            // example, a 200-byte body with the marker needs a length of 192.
            int prefix = body.Length >= 4 &&
                BinaryPrimitives.ReadInt32LittleEndian(body) == -1 ? 8 : 4;
            if (body.Length <= prefix ||
                BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(prefix - 4)) != body.Length - prefix)
            {
                throw new InvalidDataException("ARROW:schema must contain one bounded IPC schema message.");
            }

            using MemoryStream stream = new MemoryStream(body, writable: false);
            using ArrowStreamReader reader = new ArrowStreamReader(stream);
            // Only the listed reader failure types are rewrapped as InvalidDataException; other
            // exceptions propagate unchanged.
            try
            {
                return reader.Schema;
            }
            catch (Exception exception) when (exception is ArgumentException or IndexOutOfRangeException or InvalidOperationException)
            {
                throw new InvalidDataException("ARROW:schema contains invalid IPC data.", exception);
            }
        }

        internal static void Migrate(
            Dictionary<string, string> footer,
            ParquetMetadataOptions options,
            IReadOnlyDictionary<string, string> upserts,
            IReadOnlySet<string> removals,
            CancellationToken token)
        {
            // Nothing happens without a migration predicate or a stored schema string.
            if (options.MigrateSchemaKey is null
                || !footer.TryGetValue(Key, out string? declaration)
                || declaration is null)
            {
                return;
            }

            Schema schema = Read(declaration);
            IReadOnlyDictionary<string, string>? metadata = schema.Metadata;
            if (metadata is null || metadata.Count <= 0)
            {
                return;
            }

            List<KeyValuePair<string, string>> retained =
                new List<KeyValuePair<string, string>>(metadata.Count);
            Dictionary<string, string> migrated = new Dictionary<string, string>(StringComparer.Ordinal);
            // Entries are matched by their logical key, and the schema key itself is never moved
            // out.
            foreach (KeyValuePair<string, string> pair in metadata)
            {
                string embeddedCompression = ParquetMetadataValues.LogicalKey(pair.Key, options);
                if (embeddedCompression != Key && options.MigrateSchemaKey(embeddedCompression))
                {
                    migrated.Add(pair.Key, pair.Value);
                }
                else
                {
                    retained.Add(pair);
                }
            }
            if (migrated.Count == 0)
                return;

            foreach (KeyValuePair<string, string> pair in migrated)
            {
                token.ThrowIfCancellationRequested();
                string logical = ParquetMetadataValues.LogicalKey(pair.Key, options);
                string physical = ParquetMetadataValues.Compressed(logical, options)
                    ? logical + "_zstd_b64"
                    : logical;
                // Changes the caller asked for, and keys already in the footer, win over values
                // migrated from the schema.
                if (upserts.ContainsKey(logical) || removals.Contains(logical) ||
                    footer.ContainsKey(physical))
                {
                    continue;
                }
                // Prefers an existing footer value under the logical name, which is upserted
                // again; next, a migrated entry whose key equals the physical name; and last, the
                // value taken from the schema.
                if (footer.TryGetValue(logical, out string? preServedLogical))
                    ParquetMetadataValues.Upsert(footer, logical, preServedLogical, options, token);
                else if (migrated.TryGetValue(physical, out string? preservedPhysical))
                    footer[physical] = preservedPhysical;
                else
                    ParquetMetadataValues.Upsert(footer, logical, pair.Value, options, token);
            }

            Schema migratedSchema = new Schema(schema.FieldsList, retained);
            // The trimmed schema must be written by the serializer whose output matches the
            // original string exactly; if neither matches, the migration is refused.
            string serialized = SerializeNative(schema) == declaration
                ? SerializeNative(migratedSchema)
                : SerializeManaged(schema) == declaration
                    ? SerializeManaged(migratedSchema)
                    : throw new NotSupportedException("Cannot losslessly migrate the stored Arrow schema.");

            // Reading the result back confirms that the fields and retained metadata survived
            // before the stored schema is replaced.
            Schema reread = Read(serialized);
            if (!WriterSchemaValidation.SameMetadata(migratedSchema.Metadata, reread.Metadata) ||
                migratedSchema.FieldsList.Count != reread.FieldsList.Count ||
                !System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(
                    migratedSchema.FieldsList, reread.FieldsList),
                    pair => WriterSchemaValidation.SameField(pair.First, pair.Second, true)))
            {
                throw new InvalidDataException("The prepared Arrow schema changed a retained field or metadata entry.");
            }
            footer[Key] = serialized;
        }

        /// <summary>
        /// Writes an empty Parquet file with the schema stored in it, reads the footer back and
        /// returns the value the native writer put under the schema key.
        /// </summary>
        private static string SerializeNative(Schema schema)
        {
            using MemoryStream stream = new MemoryStream();
            using (ArrowWriterPropertiesBuilder builder = new ArrowWriterPropertiesBuilder())
            using (ArrowWriterProperties properties = builder.StoreSchema().Build())
            using (FileWriter writer = new FileWriter(stream, schema, (WriterProperties?)null, properties, true))
                writer.Close();
            stream.Position = 0;
            using ReaderProperties readerProperties = ReaderProperties.GetDefaultReaderProperties();
            // The Thrift limits are raised to the stream's length so that the reader does not
            // reject a large stored schema.
            int limit = (int)Math.Min(stream.Length, int.MaxValue);
            readerProperties.SetThriftStringSizeLimit(limit);
            readerProperties.SetThriftContainerSizeLimit(limit);
            using ParquetFileReader reader = new ParquetFileReader(stream, readerProperties, true);
            return reader.FileMetaData.KeyValueMetadata[Key];
        }

        private static string SerializeManaged(Schema schema)
        {
            using MemoryStream stream = new MemoryStream();
            using (ArrowStreamWriter writer = new ArrowStreamWriter(stream, schema, leaveOpen: true))
            {
                writer.WriteStart();
                // Captures the buffer right after the schema message, while the writer is still
                // open, so only the bytes written by WriteStart are encoded.
                return Convert.ToBase64String(stream.GetBuffer(), 0, checked((int)stream.Length));
            }
        }
    }
}
