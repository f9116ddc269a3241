using System.Security.Cryptography;

namespace ZentaNex.Commands.Export;

/// <summary>
/// Hashes exported files with the checksum algorithms a package asks for.
/// </summary>
public static class FileChecksums
{
    /// <summary>
    /// Large enough that a big data file is read in few, large chunks.
    /// </summary>
    private const int BufferSize = 1024 * 1024;

    /// <summary>Hashes a file as lower-hex digest.</summary>
    public static async Task<string> HashAsync(
        string path,
        Renbetra.Data.CommandContracts.Options.PackageChecksum algorithm,
        CancellationToken cancellationToken) =>
        (await HashAsync(path, [algorithm], cancellationToken).ConfigureAwait(false))[algorithm];

    /// <summary>
    /// Hashes a file with each requested algorithm in one pass, so selecting a second algorithm does not make
    /// the file be read twice.
    /// </summary>
    public static async Task<IReadOnlyDictionary<Renbetra.Data.CommandContracts.Options.PackageChecksum, string>> HashAsync(
        string path,
        IReadOnlyCollection<Renbetra.Data.CommandContracts.Options.PackageChecksum> algorithms,
        CancellationToken cancellationToken)
    {
        // Distinct stops a repeated algorithm from being created twice and breaking ToDictionary
        // on a duplicate key.
        var hashers = algorithms.Distinct().ToDictionary(algorithm => algorithm, Create);
        try
        {
            await using var stream = new FileStream(path, new FileStreamOptions
            {
                Mode = FileMode.Open,
                Access = FileAccess.Read,
                Share = FileShare.Read,
                Options = FileOptions.SequentialScan | FileOptions.Asynchronous,
                BufferSize = BufferSize,
            });

            var buffer = new byte[BufferSize];
            int read;
            // Each chunk is fed to every hasher, so the file is read once however many algorithms
            // are asked for.
            while ((read = await stream.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                foreach (var hasher in hashers.Values)
                {
                    hasher.AppendData(buffer, 0, read);
                }
            }

            // An empty algorithm list still reads the whole file and returns an empty dictionary.
            return hashers.ToDictionary(pair => pair.Key, pair => Convert.ToHexStringLower(pair.Value.GetHashAndReset()));
        }
        finally
        {
            // Hashers are disposed even when opening or reading the file throws or is cancelled.
            foreach (var hasher in hashers.Values)
            {
                hasher.Dispose();
            }
        }
    }

    /// <summary>
    /// Any value other than Sha512 falls back to SHA-256.
    /// </summary>
    private static IncrementalHash Create(Renbetra.Data.CommandContracts.Options.PackageChecksum algorithm) =>
        IncrementalHash.CreateHash(algorithm switch
        {
            Renbetra.Data.CommandContracts.Options.PackageChecksum.Sha512 => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256,
        });
}
