/*
 * Opens an SPSS file path or seekable stream into a reader that exposes metadata, a projected
 * Arrow schema and one Arrow record-batch stream at a time. Opening reads up to 36 leading bytes
 * and unwraps an encrypted payload when the marker is present. It then parses either SAV/ZSAV or
 * portable metadata, and can scan every row to count rows and feed integer-type inference. One
 * lock guards the disposed flag and the active stream, and an interlocked flag lets the byte
 * source be closed at most once.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Apache.Arrow;
using Apache.Arrow.Ipc;
using Renbetra.Sasquatch.Internal;

namespace Renbetra.Sasquatch;

/// <summary>A thread-safe SPSS metadata/Arrow-stream source backed by one byte source.</summary>
public sealed class SpssReader : IDisposable, IAsyncDisposable
{
	private readonly SpssDataset _data;
	private SpssArrowStream? _active;
	private bool _disposed;
	/// <summary>
	/// An int rather than a bool so Interlocked.Exchange can flip it; 0 means the source is still
	/// open.
	/// </summary>
	private int _sourceDisposed;
	private readonly object _gate = new();

	private SpssReader(SpssDataset data)
	{
		_data = data;
	}

	/// <summary>Opens an SPSS SAV, ZSAV, or PORTABLE file path.</summary>
	/// <param name="path">File path.</param>
	/// <param name="options">Optional reader options.</param>
	/// <param name="progress">Optional progress sink.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	public static ValueTask<SpssReader> OpenAsync(
		string path,
		SpssReaderOptions? options = null,
		IProgress<SpssProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(path);
		return OpenSourceAsync(new SasFileDataSource(path), options ?? new SpssReaderOptions(), progress, cancellationToken);
	}

	/// <summary>Opens a seekable SPSS byte stream without consuming it.</summary>
	/// <param name="seekableStream">Seekable stream positioned at byte zero; the reader never disposes it.</param>
	/// <param name="options">Optional reader options.</param>
	/// <param name="progress">Optional progress sink.</param>
	/// <param name="cancellationToken">Cancellation token.</param>
	public static ValueTask<SpssReader> OpenAsync(
		Stream seekableStream,
		SpssReaderOptions? options = null,
		IProgress<SpssProgress>? progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(seekableStream);
		return OpenSourceAsync(new SasStreamDataSource(seekableStream), options ?? new SpssReaderOptions(), progress, cancellationToken);
	}

	/// <summary>Returns the metadata only, without allocating a result buffer.</summary>
	public DataFrameDescription GetMetadata()
	{
		lock (_gate)
		{
			ThrowIfDisposed();
			return _data.Description;
		}
	}

	/// <summary>Builds the projected Arrow schema.</summary>
	/// <param name="options">Optional projection options.</param>
	public Schema GetArrowSchema(SpssReadOptions? options = null)
	{
		lock (_gate)
		{
			ThrowIfDisposed();
			return new SpssProjection(_data, options ?? new SpssReadOptions()).Schema;
		}
	}

	/// <summary>Gets the bounded, atomic Arrow batch stream.</summary>
	/// <param name="options">Optional batch/projection options.</param>
	/// <param name="progress">Optional progress sink.</param>
	public IArrowArrayStream GetRecordBatchStream(SpssReadOptions? options = null, IProgress<SpssProgress>? progress = null)
	{
		options ??= new SpssReadOptions();
		lock (_gate)
		{
			ThrowIfDisposed();
			// A second request while a stream is live fails instead of sharing the source between
			// two cursors.
			if (_active is not null)
				throw new InvalidOperationException("Only one SPSS record-batch stream may be active per reader.");
			var projection = new SpssProjection(_data, options);
			// ReleaseStream is handed to the stream as its release callback, which is how the slot
			// is cleared and a deferred source close happens.
			_active = new SpssArrowStream(_data, projection, progress, options.Diagnostics, ReleaseStream);
			return _active;
		}
	}

	/// <summary>
	/// Clears the active slot so a new stream can be requested. If the reader was disposed while
	/// the stream was live, it closes the source outside the lock.
	/// </summary>
	private void ReleaseStream()
	{
		bool disposeSource;
		lock (_gate)
		{
			_active = null;
			disposeSource = _disposed;
		}
		if (disposeSource)
			DisposeSource();
	}

	/// <summary>Disposes the reader and closes its source.</summary>
	public void Dispose()
	{
		SpssArrowStream? active;
		lock (_gate)
		{
			if (_disposed)
				return;
			_disposed = true;
			// When a stream is live, only the stream is disposed here. The source is closed once
			// ReleaseStream runs and sees _disposed set.
			active = _active;
		}
		if (active is not null)
			active.Dispose();
		else
			DisposeSource();
	}

	/// <inheritdoc />
	public ValueTask DisposeAsync()
	{
		Dispose();
		return ValueTask.CompletedTask;
	}

	private void DisposeSource()
	{
		// Exchange returns the previous value, so only the first caller sees 0. A racing Dispose
		// and ReleaseStream therefore close the source once.
		if (Interlocked.Exchange(ref _sourceDisposed, 1) == 0)
			_data.Source.Dispose();
	}

	private void ThrowIfDisposed()
	{
		ObjectDisposedException.ThrowIf(_disposed, this);
	}

	private static async ValueTask<SpssReader> OpenSourceAsync(
		ISasDataSource source, SpssReaderOptions options, IProgress<SpssProgress>? progress, CancellationToken token)
	{
		try
		{
			token.ThrowIfCancellationRequested();
			var settings = new SpssSettings(options);
			bool infer = settings.InferIntegerTypes;
			// Inference needs every row's values, so it forces a scan even when Scan is off.
			bool scan = settings.Scan | infer;
			// Metadata reporting is phase 1 of 2 when a row scan follows, otherwise phase 1 of 1.
			var metadataPhases = scan ? 2 : 1;
			var metadataProgress = new SpssProgressReporter(progress, SpssProgressPhase.ReadingMetadata, 1,
				metadataPhases, source.Length);
			metadataProgress.Start();
			token.ThrowIfCancellationRequested();
			// A source shorter than 36 bytes is read whole. For example, a 20-byte source yields a
			// 20-byte buffer.
			var signature = new byte[(int)Math.Min(36, source.Length)];
			await source.ReadExactlyAsync(0, signature, token).ConfigureAwait(false);
			// The marker occupies bytes 8 through 16, so at least 17 bytes are required before
			// comparing.
			if (signature.Length >= 17 && signature.AsSpan(8, 9).SequenceEqual("ENCRYPTED"u8))
			{
				source = await SpssEncryptedSource.OpenAsync(source, options.Password, token).ConfigureAwait(false);
				// The same buffer is refilled from the decrypted payload. Decrypted data must
				// carry SAV/ZSAV magic, so a portable payload is rejected.
				await source.ReadExactlyAsync(0, signature, token).ConfigureAwait(false);
				if (!SpssSavParser.HasMagic(signature))
					throw new InvalidDataException("Decrypted SPSS payload has no SAV/ZSAV signature.");
			}
			var data = new SpssDataset(source, settings, new SpssDiagnosticLog(options.Diagnostics));
			if (source is SpssEncryptedSource encrypted)
				data.EncryptionHeader = encrypted.Header;
			// Anything without SAV/ZSAV magic is handed to the portable parser.
			if (SpssSavParser.HasMagic(signature))
				await SpssSavParser.ParseAsync(data, token, progress is null ? null : metadataProgress).ConfigureAwait(false);
			else
				await SpssPorParser.ParseAsync(data, token, progress is null ? null : metadataProgress).ConfigureAwait(false);
			token.ThrowIfCancellationRequested();
			metadataProgress.Complete();
			if (scan)
			{
				// With inference off, every flag stays false, and the cursor only counts rows.
				// With it on, only numeric columns (width 0) that are not timestamps or durations
				// are selected.
				var selected = new bool[data.Columns.Count];
				if (infer)
					for (int i = 0; i < selected.Length; i++)
						selected[i] = data.Columns[i].Width == 0 && data.Columns[i].ArrowType.TypeId is not (
							Apache.Arrow.Types.ArrowTypeId.Timestamp or Apache.Arrow.Types.ArrowTypeId.Duration);
				var scanProgress = new SpssProgressReporter(progress, SpssProgressPhase.ScanningRows,
					2, 2, source.Length, data.ExtendedRows ?? data.DeclaredRows ?? -1);
				scanProgress.Start();
				var cursor = new SpssRowCursor(data, selected, data.Diagnostics, progress is null ? null : scanProgress);
				try
				{
					while (await cursor.MoveNextAsync(token).ConfigureAwait(false))
					{
						if (infer)
							for (int c = 0; c < selected.Length; c++)
								if (selected[c])
								{
									var n = cursor.Numbers![c];
									var column = data.Columns[c];
									// Both system-missing values and the column's user-missing
									// values are kept out of inference.
									if (!n.IsSystemMissing && !column.IsMissing(n.Value))
										column.Inference.Add(n.Value);
								}
						// The mask is zero only on multiples of 1024, such as 1024 or 2048, which
						// throttles progress reports.
						if (progress is not null && (cursor.RowsProcessed & 1023) == 0)
							scanProgress.Intermediate(cursor.RowsProcessed, cursor.BytesProcessed);
					}
					data.RowCount = cursor.RowsProcessed;
					data.CountSource = SpssRowCountSource.Scanned;
					// The scanned count wins, but any differing declaration is recorded as a
					// diagnostic.
					if ((data.DeclaredRows is long declared && declared != data.RowCount) ||
						(data.ExtendedRows is long extended && extended != data.RowCount))
						data.Diagnostics.Add("RowCountDisagreement",
							"Scanned complete cases differ from a declared row count; both declarations are retained.");
					token.ThrowIfCancellationRequested();
					scanProgress.Complete(data.RowCount);
				}
				finally
				{
					cursor.Dispose();
				}
			}
			else
			{
				// Without a scan, the extended count is used when present. For example, extended
				// 500 and header 480 give 500 plus a disagreement diagnostic; neither present
				// gives -1 and Unknown.
				data.RowCount = data.ExtendedRows ?? data.DeclaredRows ?? -1;
				data.CountSource = data.RowCount < 0 ? SpssRowCountSource.Unknown : SpssRowCountSource.Declared;
				if (data.ExtendedRows is long extended && data.DeclaredRows is long declared && extended != declared)
					data.Diagnostics.Add("RowCountDisagreement",
						"Extended and header row counts disagree; using the extended declaration without a scan.");
			}
			data.BuildDescription();
			token.ThrowIfCancellationRequested();
			return new SpssReader(data);
		}
		catch
		{
			// Disposes whatever source is current, including the encrypted wrapper once it has
			// replaced the original, then rethrows.
			await source.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}
}
