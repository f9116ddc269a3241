/*
 * Stages output in a hidden, uniquely named temporary file beside the target, then moves it over
 * the target on Commit; disposing without Commit deletes the staged file.
 */
using System;
using System.IO;

namespace Renbetra.Data;

/// <summary>Writes to a sibling file and replaces the target after completion.</summary>
internal sealed class StagedOutputFile : IDisposable
{
    private bool committed;

    internal StagedOutputFile(string targetFileName, bool overwrite)
    {
        TargetFileName = Path.GetFullPath(targetFileName);
        Overwrite = overwrite;

        if (!overwrite && File.Exists(TargetFileName))
        {
            throw new InvalidOperationException("File already exists.");
        }

        var directory = Path.GetDirectoryName(TargetFileName)
            ?? throw new InvalidOperationException("The target file does not have a parent directory.");
        var name = Path.GetFileName(TargetFileName);
        // A leading dot and a fresh GUID give each working name its own file in the target's
        // directory, so Commit's move stays within that directory.
        WorkingFileName = Path.Combine(directory, $".{name}.{Guid.NewGuid():N}.tmp");
    }

    internal string TargetFileName { get; }

    internal string WorkingFileName { get; private set; }

    internal bool Overwrite { get; }

    internal void Commit()
    {
        File.Move(WorkingFileName, TargetFileName, Overwrite);
        committed = true;
    }

    public void Dispose()
    {
        // The working file is deleted only when Commit never ran and the file was actually
        // created.
        if (!committed && File.Exists(WorkingFileName))
        {
            File.Delete(WorkingFileName);
        }
    }
}
