namespace Renbetra.Reporting.Typst.DocumentGeneration;

/// <summary>
/// A file written in full under a partial name beside its target and then moved into place, so
/// the target is never a torn file.
/// </summary>
internal static class StagedFile
{
    /// <summary>A unique partial name in the target's own directory, so the move stays on one volume.</summary>
    public static string PathFor(string fullTargetPath)
        => Path.Combine(
            Path.GetDirectoryName(fullTargetPath)!,
            "." + Path.GetFileName(fullTargetPath) + "." + Guid.NewGuid().ToString("N") + ".partial");

    /// <summary>Replaces the target with the staged file, unless the build was cancelled.</summary>
    public static void MoveIntoPlace(string stagedPath, string fullTargetPath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        File.Move(stagedPath, fullTargetPath, overwrite: true);
    }

    /// <summary>Deletes a staged file that is left over; a file that is gone or locked is let be.</summary>
    public static void TryDelete(string stagedPath)
    {
        try
        {
            File.Delete(stagedPath);
        }
        catch (IOException ex)
        {
            Serilog.Log.Warning(ex, "Could not remove staged file {Path}", stagedPath);
        }
        catch (UnauthorizedAccessException ex)
        {
            Serilog.Log.Warning(ex, "Could not remove staged file {Path}", stagedPath);
        }
    }
}
