using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Components.Controls;

/// <summary>
/// A multi-select file browse field that keeps a bindable <see cref="Files"/> list in
/// sync with a list of the chosen files.
/// </summary>
public partial class FileListField : ComponentBase
{
    [Parameter] public IReadOnlyList<string> Files { get; set; } = Array.Empty<string>();
    [Parameter] public EventCallback<List<string>> FilesChanged { get; set; }
    [Parameter] public string? Label { get; set; }
    [Parameter] public string AddText { get; set; } = "Add files";
    [Parameter] public string EmptyText { get; set; } = "No files chosen.";
    [Parameter] public (string Name, string[] Extensions)[]? Filters { get; set; }

    private async Task AddAsync()
    {
        // Start the picker in the folder of the most-recently added file, so
        // consecutive "Add files" clicks stay in the same directory.
        var initialPath = Files.Count > 0 ? Path.GetDirectoryName(Files[^1]) : null;
        var picked = await InteractionService.PromptForOpenFiles(initialPath, Filters);

        // A copy is built so the parent receives a new list and Files is never mutated in place.
        var updated = Files.ToList();
        foreach (var path in picked)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                continue;
            }
            // Duplicates are skipped by exact, case-sensitive comparison, so paths differing only
            // in case are both kept.
            if (!updated.Contains(path, StringComparer.Ordinal))
            {
                updated.Add(path);
            }
        }

        // Since items are only ever added, an unchanged count means nothing new was picked,
        // including a cancelled dialog.
        if (updated.Count != Files.Count)
        {
            await FilesChanged.InvokeAsync(updated);
        }
    }

    private Task RemoveAsync(string path)
    {
        // Every entry equal to the path is removed, and FilesChanged fires even if nothing
        // matched.
        var updated = Files.Where(file => file != path).ToList();
        return FilesChanged.InvokeAsync(updated);
    }
}
