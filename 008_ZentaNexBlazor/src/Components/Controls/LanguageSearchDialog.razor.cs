/*
 * Searches all languages and returns one: typed text narrows the grid's query, and a clicked row
 * closes the cascaded dialog, passing back that language.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.Models;

public partial class LanguageSearchDialog
{
    [CascadingParameter]
    public IDialogInstance? Dialog { get; set; }

    private IQueryable<LanguageInfo> filtered = LanguageService.AllLanguages.AsQueryable();

    private void Filter(string? text)
    {
        filtered = LanguageService.FilterLanguages(text ?? string.Empty);
    }

    /// <summary>
    /// Row clicks without an item, or with no cascaded dialog, do nothing.
    /// </summary>
    private async Task ChooseAsync(FluentDataGridRow<LanguageInfo> row)
    {
        if (row.Item is not null && Dialog is not null)
        {
            await Dialog.CloseAsync(DialogResult.Ok(row.Item));
        }
    }
}
