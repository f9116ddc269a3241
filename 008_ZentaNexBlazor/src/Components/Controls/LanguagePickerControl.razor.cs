using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.Blazor.Components.Controls;

using ZentaNex.Blazor.Services;
using ZentaNex.Blazor.Models;

public partial class LanguagePickerControl
{
    [Inject] private IDialogService? DialogService { get; set; }

    /// <summary>
    /// The selected language code.
    /// </summary>
    [Parameter]
    public string? SelectedLanguage { get; set; }

    /// <summary>
    /// Event callback when the selected language changes.
    /// </summary>
    [Parameter]
    public EventCallback<string> SelectedLanguageChanged { get; set; }

    /// <summary>
    /// Languages to display in the dropdown. Starts with the common languages and
    /// always ends with the "More..." pseudo-entry.
    /// </summary>
    private List<LanguageInfo>? CommonLanguageOptions { get; set; }

    /// <summary>
    /// Start the list of common languages.
    /// </summary>
    protected override void OnInitialized()
    {
        CommonLanguageOptions = new List<LanguageInfo>(LanguageService.CommonLanguages);
        // The "more" code is the sentinel that HandleLanguageSelected checks for; it must not
        // clash with a real language code.
        CommonLanguageOptions.Add(new LanguageInfo("More...", "more", "", ""));
    }

    /// <summary>
    /// Update the list of languages to contain the provided
    /// language, so the provided language appears in the dropdown.
    /// </summary>
    protected override void OnParametersSet()
    {
        // Set the passed language
        if (!String.IsNullOrEmpty(SelectedLanguage) && CommonLanguageOptions != null && !CommonLanguageOptions.Any(l => l.LanguageCode == SelectedLanguage))
        {
            var language = LanguageService.FindLanguageByCode(SelectedLanguage);
            if (language != null)
            {
                // Inserting at Count - 1 keeps the "More..." pseudo-entry last. An unknown code is
                // not added, so that value has no option in the list.
                CommonLanguageOptions.Insert(CommonLanguageOptions.Count - 1, language);
            }
        }
    }

    /// <summary>
    /// Selection handler for the inner select. Handles the "more" pseudo-entry by opening
    /// the language dialog instead of forwarding the selection.
    /// </summary>
    private async Task HandleLanguageSelected(string language)
    {
        // The sentinel is never stored in SelectedLanguage or forwarded to the parent.
        if (language == "more")
        {
            await ShowMoreAsync();
            return;
        }

        // Set locally too, so the picker shows the choice before the parent sends the value back.
        SelectedLanguage = language;
        await SelectedLanguageChanged.InvokeAsync(language);
    }

    private async Task ShowMoreAsync()
    {
        // With no dialog service injected, choosing "More..." does nothing.
        if (DialogService is null)
        {
            return;
        }

        var parameters = new DialogOptions()
        {
            Modal = true,
            Width = "560px",
        };
        parameters.Header.Title = "Select language";
        parameters.Footer.PrimaryAction.Visible = false;
        parameters.Footer.SecondaryAction.Label = "Cancel";
        parameters.Footer.SecondaryAction.Visible = true;

        var result = await DialogService.ShowDialogAsync<LanguageSearchDialog>(parameters);
        // A cancelled dialog or a null value leaves the selection unchanged.
        if (!result.Cancelled)
        {
            var language = result.GetValue<LanguageInfo>();
            if (language is not null)
            {
                await SelectLanguageAsync(language);
            }
        }

        // Re-render after the dialog either way, so the select no longer shows "More..." as its
        // value.
        StateHasChanged();
    }

    private async Task SelectLanguageAsync(LanguageInfo language)
    {
        // Only null before OnInitialized has run.
        if (CommonLanguageOptions is null)
        {
            return;
        }

        // Ensure it's in the list so it can be displayed after the dialog closes.
        if (!CommonLanguageOptions.Any(l => l.LanguageCode == language.LanguageCode))
        {
            // Insert just before the "More..." pseudo-entry, which is always last.
            CommonLanguageOptions.Insert(CommonLanguageOptions.Count - 1, language);
        }

        SelectedLanguage = language.LanguageCode;
        await SelectedLanguageChanged.InvokeAsync(language.LanguageCode);
    }

    /// <summary>
    /// Setting whether to show native names in parentheses.
    /// </summary>
    private bool showNativeNames = true;

    /// <summary>
    /// A null language gives an empty string. With native names on, "German" and "Deutsch" give
    /// "German (Deutsch)", and equal names are shown once.
    /// </summary>
    private string GetLanguageDisplay(LanguageInfo language)
    {
        if (!showNativeNames || language == null)
        {
            return language?.DisplayName ?? string.Empty;
        }

        // Show both names if they're different
        if (language.NativeName != language.DisplayName)
        {
            return $"{language.DisplayName} ({language.NativeName})";
        }

        return language.DisplayName;
    }
}
