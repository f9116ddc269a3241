using Renbetra.Data;
using Renbetra.Data.Metadata.Model;
using ZentaNex.Blazor.Helpers;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Components.Import;

/// <summary>
/// Builds the notes shown beside an import and names the part of the source each one concerns;
/// blocking diagnostics are left to the readiness check.
/// </summary>
public static class ImportNotes
{
    /// Every recorded concern: one entry per non-blocking diagnostic carrying its
    /// code alongside the readable sentence, plus the reader's own warnings.
    public static IReadOnlyList<ImportNote> Collect(
        DatasetEntity dataset,
        IReadOnlyList<DatasetSourceFrame> sources,
        IReadOnlyList<DatasetImportDiagnostic> diagnostics,
        CsvSourceProfile? profile)
    {
        var notes = new List<ImportNote>();
        foreach (var diagnostic in diagnostics)
        {
            // Blocking diagnostics decide readiness, so they never appear as notes.
            if (diagnostic.Blocking)
            {
                continue;
            }
            notes.Add(new ImportNote(diagnostic.Message, Scope(dataset, sources, diagnostic), diagnostic.Code));
        }

        if (profile is not null)
        {
            // Reader warnings carry no code or scope, so they always read as applying to the whole
            // file.
            foreach (string warning in profile.Warnings)
            {
                notes.Add(new ImportNote(warning, null, null));
            }
        }

        return notes;
    }

    /// What part of the import a concern applies to, in the source's own vocabulary.
    /// Null when it applies to the file as a whole.
    public static string? Scope(
        DatasetEntity dataset,
        IReadOnlyList<DatasetSourceFrame> sources,
        DatasetImportDiagnostic diagnostic)
    {
        // A diagnostic without a frame is read as frame 0 only when there is exactly one source;
        // with several sources it stays unplaced.
        int? frame = diagnostic.Frame ?? (sources.Count == 1 ? 0 : null);
        // The frame name is shown only when the diagnostic names a frame and there is more than
        // one, since a single frame needs no label.
        string? frameLabel = diagnostic.Frame is int index && sources.Count > 1
            ? SourceFrameDisplay.FrameLabel(dataset, sources, index)
            : null;
        string? columnLabel = null;
        // The column name is looked up by the column's own Index, not by list position, and only
        // when the frame is in range.
        if (diagnostic.Column is int columnIndex
            && frame is int frameForName
            && frameForName >= 0
            && frameForName < sources.Count)
        {
            columnLabel = sources[frameForName].Columns
                .FirstOrDefault(item => item.Index == columnIndex)?.Name;
        }

        // Both parts give "frame / column"; with neither, null means the whole file.
        return frameLabel is not null && columnLabel is not null
            ? $"{frameLabel} / {columnLabel}"
            : frameLabel ?? columnLabel;
    }
}
