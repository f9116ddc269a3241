/*
 * Opens a modal Fluent UI dialog that renders component T, passes data to it as its Content
 * parameter, and returns true unless the user cancelled the dialog.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Interaction;

public static class DialogExtensions
{
    public static async Task<bool> ShowContentDialogAsync<T>(this IDialogService dialogService, object data,
        string title, string width, string height, string? primaryAction, string? secondaryAction) where T : ComponentBase
    {
        var options = new DialogOptions()
        {
            Width = width,
            Height = height,
            Modal = true,
            Parameters = { ["Content"] = data }
        };

        options.Header.Title = title;
        options.Footer.PrimaryAction.Label = primaryAction;
        // A null label also hides its button, so passing null for both actions leaves the footer
        // with no buttons.
        options.Footer.PrimaryAction.Visible = primaryAction != null;
        options.Footer.SecondaryAction.Label = secondaryAction;
        options.Footer.SecondaryAction.Visible = secondaryAction != null;

        var result = await dialogService.ShowDialogAsync<T>(options);

        return !result.Cancelled;
    }
}
