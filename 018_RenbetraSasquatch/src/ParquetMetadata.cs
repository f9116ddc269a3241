/*
 * Rewrites only the key-value metadata in a Parquet file's footer, in place. The footer offset
 * must stay the same, so the bytes before it are not rewritten. The stream overload checks the
 * requested upserts and removals, reads the original footer and builds every change inside a
 * ParquetFooterOverlay, so the real stream is untouched until all checks pass. The overlay must
 * first re-encode the unchanged footer byte for byte. After removals, upserts and ARROW:schema
 * migration, the result is re-read, decoded and compared, and putting the original entries back
 * must reproduce the original tail. Only then is the tail overwritten at the original offset, with
 * the original tail written back if that commit fails.
 */
using System.IO;

using Renbetra.Sasquatch.Internal;
using ParquetWire = Renbetra.Sasquatch.Internal.ParquetWire;

namespace Renbetra.Sasquatch;

/// <summary>
/// Updates custom Parquet file metadata without rewriting its data pages.
/// </summary>
public static class ParquetMetadata
{
	//
	// METHODS
	//

	/// <summary>
	/// Applies metadata upserts and removals under the chosen compatibility policy.
	/// </summary>
	/// <remarks>
	/// Logical keys may include the reserved <c>ARROW:schema</c> key as well as
	/// any custom key. An updated <c>ARROW:schema</c> must match the Parquet
	/// schema field by field. After its removal, the remaining footer must still
	/// yield an Arrow schema.
	///
	/// Footer preparation and complete validation finish before the dedicated
	/// stream is disturbed. If writing the new footer fails, the original footer
	/// is restored when possible.
	/// </remarks>
	public static async Task UpdateAsync(
		string path,
		IEnumerable<ParquetMetadataEntry> upserts,
		IEnumerable<string>? removals = null,
		ParquetMetadataOptions options = default,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrEmpty(path);

		// FileShare.None keeps other handles out while the footer is replaced. The await using
		// disposal happens only after the stream overload returns, so the handle outlives both
		// commit and rollback.
		await using var source = new FileStream(
			path,
			FileMode.Open,
			FileAccess.ReadWrite,
			FileShare.None,
			bufferSize: 4096,
			FileOptions.Asynchronous |
			FileOptions.RandomAccess);
		await UpdateAsync(
			source,
			upserts,
			removals,
			options,
			cancellationToken).ConfigureAwait(false);
	}

	/// <summary>
	/// Applies metadata upserts and removals under the chosen compatibility policy.
	/// </summary>
	public static async Task UpdateAsync(
		Stream source,
		IEnumerable<ParquetMetadataEntry> upserts,
		IEnumerable<string>? removals = null,
		ParquetMetadataOptions options = default,
		CancellationToken cancellationToken = default)
	{
		// The stream must be writable because the commit rewrites the tail in place.
		ParquetFooter.ValidateStream(source, requireWritable: true);
		ArgumentNullException.ThrowIfNull(upserts);
		// A default argument arrives as null and is replaced with fresh options. Validate returns
		// the byte limit used both for tallying the request and for reading footers.
		options ??= new();
		int limit = options.Validate();
		cancellationToken.ThrowIfCancellationRequested();

		long requested = 0;
		var changes = new Dictionary<string, string?>(StringComparer.Ordinal);
		foreach (var entry in upserts)
		{
			cancellationToken.ThrowIfCancellationRequested();
			ArgumentNullException.ThrowIfNull(entry);
			ArgumentNullException.ThrowIfNull(entry.Key);
			ValidateLogicalKey(entry.Key, options);

			// Each upsert adds 2 plus the UTF-8 byte counts of key and value, and a null value
			// adds 0; key "a" with value "bc" adds 2+1+2=5. The tally is checked before any footer
			// is read.
			requested += 2 + ParquetMetadataValues.Utf8.GetByteCount(entry.Key) +
				(entry.Value is null ? 0 : ParquetMetadataValues.Utf8.GetByteCount(entry.Value));
			if (requested > limit)
				throw new InvalidDataException("Requested metadata exceeds the configured footer limit.");
			// Keys compare ordinally, and a repeated key throws instead of letting the last value
			// win.
			if (!changes.TryAdd(entry.Key, entry.Value))
				throw new ArgumentException($"Repeated upsert for '{entry.Key}'.", nameof(upserts));
		}

		var deleted = new HashSet<string>(StringComparer.Ordinal);
		foreach (var key in removals ?? [])
		{
			cancellationToken.ThrowIfCancellationRequested();
			ArgumentNullException.ThrowIfNull(key);
			ValidateLogicalKey(key, options);
			// A key removed twice, or both removed and upserted, throws.
			if (!deleted.Add(key) || changes.ContainsKey(key))
				throw new ArgumentException($"Conflicting operations for '{key}'.", nameof(removals));
		}

		// The outer finally restores this position, so the caller's position is unchanged on
		// success or failure.
		long position = source.Position;
		try
		{
			var original = await ParquetFooter.ReadAsync(
				source,
				limit,
				cancellationToken).ConfigureAwait(false);
			var prepared = new ParquetFooterOverlay(original, limit);
			ParquetWire.FileMetaData metadata;
			try
			{
				original.ValidateBeforeManagedParsing(prepared);
				cancellationToken.ThrowIfCancellationRequested();
				metadata = await original.DecodeAsync(cancellationToken).ConfigureAwait(false);
				RejectEncryption(metadata);

				var updated = new Dictionary<string, string?>(StringComparer.Ordinal);
				foreach (var entry in metadata.KeyValueMetadata ?? [])
				{
					if (!updated.TryAdd(entry.Key, entry.Value))
						throw new NotSupportedException(
							$"Metadata key '{entry.Key}' is duplicated; footer updates require unambiguous keys.");
				}

				// Writing the unchanged metadata and comparing tails proves the overlay re-encodes
				// the footer losslessly. Without that proof, the structural comparison below would
				// mean nothing.
				await prepared.WriteMetadataAsync(metadata, cancellationToken).ConfigureAwait(false);
				if (!original.Tail.AsSpan().SequenceEqual(prepared.GetTail().Span))
					throw new NotSupportedException(
						"Cannot losslessly reproduce the original Parquet footer.");
				// Kept so a later schema check can tell whether migration changed ARROW:schema.
				string? originalSchema = updated.GetValueOrDefault(
					"ARROW:schema");

				// Migrate runs on the existing entries before removals and upserts, and runs again
				// below only when ARROW:schema is itself upserted.
				StoredArrowSchema.Migrate(updated, options, changes, deleted, cancellationToken);

				foreach (var key in deleted)
				{
					updated.Remove(key);
					// For a key that Compressed reports as compressed, its "_zstd_b64" companion
					// is removed with it.
					if (ParquetMetadataValues.Compressed(key, options))
						updated.Remove(key + "_zstd_b64");
				}

				foreach (var (key, value) in changes)
				{
					ParquetMetadataValues.Upsert(
						updated,
						key,
						value,
						options,
						cancellationToken);
				}

				if (changes.ContainsKey("ARROW:schema"))
					StoredArrowSchema.Migrate(updated, options, changes, deleted, cancellationToken);

				var originalEntries = metadata.KeyValueMetadata;
				// When nothing remains, an original null or nonempty list becomes null, and only
				// an originally empty list stays an empty list. Entry order follows the
				// dictionary's enumeration, which the check below relies on.
				metadata.KeyValueMetadata = updated.Count == 0 &&
					originalEntries is not { Count: 0 }
					? null
					: updated.Select(entry => new ParquetWire.KeyValue(entry.Key)
					{
						Value = entry.Value,
					}).ToList();

				await prepared.WriteMetadataAsync(metadata, cancellationToken).ConfigureAwait(false);
				// Re-reading the overlay as a footer container gives the new offset and tail. A
				// different offset means the boundary with the data pages moved.
				var replacementContainer = await ParquetFooter.ReadAsync(
					prepared,
					limit,
					cancellationToken).ConfigureAwait(false);
				if (replacementContainer.Offset != original.Offset)
					throw new NotSupportedException(
						"Footer preparation changed the dataset page boundary.");

				var replacement = await replacementContainer.DecodeAsync(cancellationToken)
					.ConfigureAwait(false);
				// The decoded entries must match the intended ones entry by entry and in the same
				// order.
				if (!(replacement.KeyValueMetadata ?? [])
					.Select(entry => new ParquetMetadataEntry(entry.Key, entry.Value))
					.SequenceEqual(updated.Select(entry => new ParquetMetadataEntry(
						entry.Key,
						entry.Value))))
					throw new InvalidDataException(
						"The prepared footer does not contain the requested metadata entries.");
				// The schema is checked against the Parquet schema when migration changed it or
				// the caller upserted it. A null value for the key throws.
				if (updated.TryGetValue("ARROW:schema", out var migratedSchema) &&
					(migratedSchema != originalSchema ||
						changes.ContainsKey("ARROW:schema")))
				{
					ValidateStoredSchema(
						prepared,
						migratedSchema ?? throw new InvalidDataException(
							"ARROW:schema requires an IPC schema."));
				}
				else if (deleted.Contains("ARROW:schema"))
				{
					// Keep the removal, but require the remaining footer to decode.
					ParquetInspector.ReadArrowSchema(
						prepared,
						replacementContainer.Tail.Length - 8);
				}
				// Swapping the original entries back and re-encoding must reproduce the original
				// tail, which shows that only key-value metadata differs.
				replacement.KeyValueMetadata = originalEntries;
				await prepared.WriteMetadataAsync(replacement, cancellationToken).ConfigureAwait(false);
				if (!original.Tail.AsSpan().SequenceEqual(prepared.GetTail().Span))
					throw new InvalidDataException(
						"The prepared footer changed structural Parquet metadata.");

				cancellationToken.ThrowIfCancellationRequested();
				try
				{
					// The new tail may be shorter than the old one, so SetLength truncates
					// whatever old bytes remain after it.
					source.Position = original.Offset;
					await source.WriteAsync(replacementContainer.Tail, cancellationToken).ConfigureAwait(false);
					cancellationToken.ThrowIfCancellationRequested();
					source.SetLength(original.Offset + replacementContainer.Tail.Length);
					await source.FlushAsync(cancellationToken).ConfigureAwait(false);
					cancellationToken.ThrowIfCancellationRequested();
				}
				catch (Exception commitFailure)
				{
					// Restore the original bytes when possible, including
					// cancellation after an uncertain partial write.
					try
					{
						// The rollback uses CancellationToken.None so the restore itself cannot be
						// cancelled. If it fails, both exceptions are wrapped together; otherwise
						// the commit failure is rethrown.
						source.Position = original.Offset;
						await source.WriteAsync(original.Tail, CancellationToken.None)
							.ConfigureAwait(false);
						source.SetLength(original.Offset + original.Tail.Length);
						await source.FlushAsync(CancellationToken.None).ConfigureAwait(false);
					}
					catch (Exception rollbackFailure)
					{
						throw new ParquetMetadataRollbackException(
							commitFailure,
							rollbackFailure);
					}

					throw;
				}
			}
			finally
			{
				// The overlay is disposed whether or not the commit ran.
				prepared.Dispose();
			}
		}
		finally
		{
			source.Position = position;
		}
	}

	//
	// HELPER METHODS
	//

	/// <summary>
	/// Checks the stored schema's Arrow logical field types and metadata against
	/// its Parquet canonical schema.
	/// </summary>
	private static void ValidateStoredSchema(
		ParquetFooterOverlay prepared,
		string declaration)
	{
		Apache.Arrow.Schema reported;
		try
		{
			// Reads the Arrow schema that the Parquet reader derives from the prepared footer. A
			// ParquetException becomes InvalidDataException.
			reported = ParquetInspector.ReadArrowSchema(
				prepared,
				prepared.GetTail().Length - 8);
		}
		catch (ParquetSharp.ParquetException failure)
		{
			throw new InvalidDataException(
				"The prepared Arrow schema cannot be inspected.",
				failure);
		}

		// The decoded declaration must have the same field count as the derived schema, and each
		// pair of fields at the same index must pass SameField.
		var stored = StoredArrowSchema.Read(declaration);
		if (stored.FieldsList.Count != reported.FieldsList.Count)
			throw new InvalidDataException(
				"ARROW:schema field count disagrees with the Parquet schema.");

		for (int i = 0; i < stored.FieldsList.Count; i++)
		{
			if (!WriterSchemaValidation.SameField(
				stored.GetFieldByIndex(i), reported.GetFieldByIndex(i), false))
				throw new InvalidDataException(
					"ARROW:schema field " + i + " is incompatible with the Parquet schema.");
		}
	}

	/// <summary>
	/// Throws when encrypted metadata would be removed from the replacement footer.
	/// </summary>
	private static void RejectEncryption(ParquetWire.FileMetaData metadata)
	{
		// Any one of these throws: a footer encryption algorithm, footer signing key metadata, or
		// crypto data on any column chunk.
		if (metadata.EncryptionAlgorithm is not null ||
			metadata.FooterSigningKeyMetadata is not null ||
			metadata.RowGroups.Any(group => group.Columns.Any(column =>
				column.CryptoMetadata is not null ||
				column.EncryptedColumnMetadata is not null)))
		{
			throw new NotSupportedException("Encrypted or signed Parquet metadata cannot be updated.");
		}
	}

	/// <summary>
	/// Requires callers to use the logical name of compressed metadata.
	/// </summary>
	private static void ValidateLogicalKey(
		string key,
		ParquetMetadataOptions options)
	{
		// A key that LogicalKey maps to a different name, such as a compressed companion, is
		// rejected.
		if (ParquetMetadataValues.LogicalKey(key, options) != key)
		{
			throw new ArgumentException(
				"Use the logical key for compressed metadata '" + key + "'.");
		}
	}
}
