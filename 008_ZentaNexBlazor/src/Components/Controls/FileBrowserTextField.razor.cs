/*
 * Text field with a browse button that fills a path through the interaction service's folder, save
 * or open prompts. A chosen path either goes to the Browsed callback, when one is bound, or
 * updates FilePath and raises FilePathChanged. Typed edits raise FilePathChanged only when the
 * text actually differs.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using ZentaNex.Blazor.Interaction;

namespace ZentaNex.Blazor.Components.Controls;

public partial class FileBrowserTextField : ComponentBase
{
    [Parameter]
    public string? FilePath { get; set; }

    [Parameter]
    public EventCallback<string> FilePathChanged { get; set; }

    [Parameter]
    public string? Label { get; set; }

    [Parameter]
    public bool? IsSave { get; set; }

    [Parameter]
    public (string Name, string[] Extensions)[]? Filters { get; set; }

    [Parameter]
    public string? Extension { get; set; }

    [Parameter]
    public bool IsDirectoryPicker { get; set; }

    [Parameter]
    public EventCallback<string?> Browsed { get; set; }

    private async Task OnChooseFileClick(MouseEventArgs e)
    {
        string? path;
        // Directory mode wins over IsSave, and an IsSave of null or false opens an existing file.
        if (IsDirectoryPicker)
        {
            path = await InteractionService.PromptForFolder(FilePath ?? "");
        }
        else if (IsSave == true)
        {
            // Save mode falls back to a ".parquet" extension and a Parquet filter when those
            // parameters are not given.
            path = await InteractionService.PromptForSaveFile(
                FilePath ?? "",
                Extension ?? ".parquet",
                Filters ?? [("Parquet Files", ["*.parquet"])]);
        }
        else
        {
            path = await InteractionService.PromptForOpenFile(FilePath ?? "", Filters);
        }

        if (!string.IsNullOrEmpty(path))
        {
            // If a consumer subscribed to Browsed, hand the chosen path to that
            // consumer and let it own FilePath. Otherwise behave as a plain
            // two-way bound text field.
            if (Browsed.HasDelegate)
            {
                await Browsed.InvokeAsync(path);
            }
            else if (FilePath != path)
            {
                FilePath = path;
                await FilePathChanged.InvokeAsync(FilePath);
            }
        }
    }

    /// <summary>
    /// Skipping unchanged values avoids raising FilePathChanged for edits that leave the path the
    /// same.
    /// </summary>
    private async Task OnFilePathChangedHandler(string newValue)
    {
        if (FilePath != newValue)
        {
            FilePath = newValue;
            await FilePathChanged.InvokeAsync(FilePath);
        }
    }
}
