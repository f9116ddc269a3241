namespace ZentaNex.Blazor.Services;

/// <summary>
/// Cached SHA-256 of a file plus the length and modification time it was computed
/// from. It is valid only while the file still has the recorded length and
/// <see cref="System.IO.FileSystemInfo.LastWriteTimeUtc"/>.
/// </summary>
public sealed record FileChecksum(string Sha256, long Length, DateTime LastWriteTimeUtc)
{
    /// <summary>
    /// True when this checksum was computed from the file's current contents — recorded
    /// length and last write time both still match.
    /// </summary>
    public bool IsCurrentFor(FileInfo file) => Length == file.Length && LastWriteTimeUtc == file.LastWriteTimeUtc;
}
