/*
 * Backs a settings dialog that loads the saved user preferences once at initialization, keeps
 * local copies of theme, organization name, logo path and update channel for rendering, and writes
 * each edit back by reloading, changing and saving the whole preferences object. When a theme
 * application service can be resolved, the component subscribes to its change event so the
 * highlighted theme follows changes made elsewhere, and it sends its own theme changes through
 * that service instead of saving them directly. Dispose removes that subscription. ThemeClass,
 * ChannelClass and Pressed turn the current state into CSS class and pressed-state strings.
 */
using Renbetra.Data.CommandContracts.Options;
using Renbetra.Data.CommandContracts.Services;
using ZentaNex.DesktopBlazor.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

using ThemeMode = Renbetra.Data.CommandContracts.Options.ThemeMode;

namespace ZentaNex.DesktopBlazor.Controls
{
    /// <summary>
    /// The application-wide settings dialog.
    ///
    /// This is not a per-file document panel and not workspace data. It
    /// edits the user's preferences for the whole application: theme, the
    /// update channel, and the organization name and logo used in every
    /// generated document.
    /// </summary>
    public partial class AppSettingsDialog : ComponentBase, IDisposable
    {
        [CascadingParameter]
        public IDialogInstance Dialog { get; set; }

        [Inject]
        public required IPreferencesService PreferencesService { get; set; }

        /// <summary>
        /// Used to apply a theme change immediately. The theme service is
        /// looked up through it, so the page works in a host that does not
        /// register that service.
        /// </summary>
        [Inject]
        public IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// Stays null when the host does not register the service, so every use is guarded.
        /// </summary>
        private ThemeApplicationService themeApplication;
        private ThemeMode theme;
        private string organizationName;
        private string logoPath;
        private UpdateChannel updateChannel;

        /// <summary>
        /// Each entry pairs a filter label with its wildcard patterns: image formats first, then a
        /// catch-all.
        /// </summary>
        private static readonly (string Description, string[] Extensions)[] LogoFilters = new[]
        {
            ("Images", new[] { "*.png", "*.jpg", "*.jpeg", "*.svg" }),
            ("All Files", new[] { "*.*" })
        };

        protected override async Task OnInitializedAsync()
        {
            themeApplication = ServiceProvider?.GetService(
                typeof(ThemeApplicationService)) as ThemeApplicationService;
            if (themeApplication != null)
            {
                // Must stay paired with the unsubscribe in Dispose, or the service keeps calling
                // back into a disposed component.
                themeApplication.ThemeChanged += OnThemeChanged;
            }

            var preferences = await PreferencesService.GetUserPreferences();
            theme = preferences.Theme;
            organizationName = preferences.OrganizationName;
            logoPath = preferences.LogoPath;

            var installed = UpdateChannels.BuildVersion(typeof(AppSettingsDialog).Assembly);
            // When no channel has been saved, the default comes from the installed build version;
            // this default is only shown and is not saved until the user picks a channel.
            updateChannel = preferences.UpdateChannel
                ?? UpdateChannels.DefaultForVersion(installed);
        }

        public void Dispose()
        {
            if (themeApplication != null)
            {
                themeApplication.ThemeChanged -= OnThemeChanged;
            }
        }

        private void OnThemeChanged()
        {
            if (themeApplication != null)
            {
                theme = themeApplication.CurrentTheme;
            }
            // InvokeAsync runs the re-render on the component's dispatcher, since the event can be
            // raised outside the render cycle.
            InvokeAsync(StateHasChanged);
        }

        private string ThemeClass(ThemeMode mode)
            => theme == mode ? "segment active" : "segment";

        private string ChannelClass(UpdateChannel channel)
            => updateChannel == channel ? "segment active" : "segment";

        private static string Pressed(bool isPressed) => isPressed ? "true" : "false";

        private async Task SetThemeAsync(ThemeMode mode)
        {
            // Set locally first so the highlight moves at once; with the service present, the
            // later change event sets the same value again.
            theme = mode;
            if (themeApplication != null)
            {
                // The service applies the theme and saves it in one step.
                await themeApplication.SetThemeAsync(mode);
                return;
            }

            await SavePreferenceAsync(preferences => preferences.Theme = mode);
        }

        private async Task SetOrganizationNameAsync(string value)
        {
            // Blank input clears the setting: "   " becomes null, while "  North Office " is saved
            // as "North Office".
            organizationName = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            await SavePreferenceAsync(preferences => preferences.OrganizationName = organizationName);
        }

        private async Task SetLogoPathAsync(string value)
        {
            logoPath = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            await SavePreferenceAsync(preferences => preferences.LogoPath = logoPath);
        }

        private async Task SetUpdateChannelAsync(UpdateChannel channel)
        {
            // Picking the already selected channel returns early without a save.
            if (updateChannel == channel)
            {
                return;
            }

            updateChannel = channel;
            await SavePreferenceAsync(preferences => preferences.UpdateChannel = channel);
        }

        private async Task SavePreferenceAsync(Action<UserPreferences> change)
        {
            // Re-reads the stored preferences so that only the one field changes and values saved
            // elsewhere since initialization are not overwritten with stale copies.
            var preferences = await PreferencesService.GetUserPreferences();
            change(preferences);
            await PreferencesService.SaveUserPreferences(preferences);
        }

        private async Task CloseAsync()
        {
            if (Dialog != null)
            {
                // Cancelling closes the dialog without a result; every edit has already been saved
                // as it was made.
                await Dialog.CancelAsync();
            }
        }
    }
}
