using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;
using ZentaNex.Blazor.Components.Controls;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.Controls
{
    /// <summary>
    /// A dialog for the settings a data file carries with it: the languages its text fields hold,
    /// and the metadata profiles that decide which fields the editor shows and requires.
    ///
    /// The profile settings belong to the file, not the computer, and are saved with it.
    ///
    /// DataDoc cannot be switched off. Where the host cannot write updated records at all (the Personal
    /// edition) the profile group is shown but inert, because a switch that is not saved anywhere
    /// is worse than one that is greyed out.
    /// </summary>
    public partial class FileSettingsDialog
    {
        /// <summary>
        /// Incremented before any check in AddLanguage, so it changes on every attempt, including
        /// blank and duplicate codes.
        /// </summary>
        private int pickerGeneration;

        private readonly List<LanguageEntry> languages = new();

        [CascadingParameter]
        public IDialogInstance? Dialog { get; set; }

        [Inject]
        public required DataFileService DataFileService { get; set; }

        [Inject]
        public required MetadataContext MetadataContext { get; set; }

        [Inject]
        public required EditService EditService { get; set; }

        [Inject]
        public required FileSettingsStore FileSettingsStore { get; set; }

        private string FileName => Path.GetFileName(DataFileService.ParquetFileName) ?? string.Empty;

        protected override void OnInitialized()
        {
            // Duplicates differing only in case are dropped, keeping the first spelling, which
            // matches the rule AddLanguage uses. Loading does not call ApplyLanguages, so opening
            // the dialog records no edit.
            foreach (string code in DataFileService.GetLanguages().Distinct(StringComparer.OrdinalIgnoreCase))
                languages.Add(CreateEntry(code));
        }

        private static LanguageEntry CreateEntry(string code)
            => new() { Code = code, DisplayName = FileSettingsDisplay.LanguageName(code) };

        // A custom profile has no catalogued description, so it says what its contents amount to.
        private static string? ProfileDescription(DcTap profile) => profile.Slug switch
        {
            "DataDoc" => "The structural facts about the file: records, variables, and value labels.",
            "CoreDescriptive" => "The descriptive fields repositories, catalogs, and citations agree on.",
            "DataCite" => "Fields for citing the dataset and registering a DOI.",
            "DublinCore" => "The full set of DCMI Metadata Terms.",
            "SchemaOrg" => "Fields that describe the dataset to web search engines.",
            "Dcat" => "Fields for open-data portals and DCAT-AP catalogs.",
            "HealthDcatAp" => "Fields for health data catalogs in the European Health Data Space.",
            "DdiCodebook" => "The study description a DDI Codebook deposit asks for, as the CESSDA profile requires it.",
            "DdiLifecycle" => "The study, data collection, and variable fields of DDI Lifecycle.",
            _ => "A custom profile from your Library: "
                + ProfileShapes.Summary(profile).ToLowerInvariant() + ".",
        };

        private void AddLanguage(string code)
        {
            pickerGeneration++;
            if (string.IsNullOrWhiteSpace(code))
                return;

            LanguageEntry entry = CreateEntry(code);
            // Compared ignoring case, so "en" and "EN" count as the same language.
            if (languages.Any(item => string.Equals(item.Code, entry.Code, StringComparison.OrdinalIgnoreCase)))
                return;

            languages.Add(entry);
            ApplyLanguages();
        }

        private void RemoveLanguage(LanguageEntry entry)
        {
            // A file always carries at least one language.
            if (languages.Count <= 1 || !languages.Remove(entry))
                return;
            ApplyLanguages();
        }

        private void ReorderLanguages(FluentSortableListEventArgs? args)
        {
            if (args is null || args.OldIndex == args.NewIndex)
                return;
            // An out-of-range source index is ignored rather than thrown on.
            if (args.OldIndex < 0 || args.OldIndex >= languages.Count)
                return;

            LanguageEntry moving = languages[args.OldIndex];
            languages.RemoveAt(args.OldIndex);

            // The list is one shorter after RemoveAt, so the clamp runs afterwards. With three
            // entries and NewIndex 5, the entry lands at index 2, the end.
            int newIndex = Math.Clamp(args.NewIndex, 0, languages.Count);
            languages.Insert(newIndex, moving);
            ApplyLanguages();
        }

        private void ApplyLanguages()
        {
            // ToList snapshots the order now, so the edit applies this order and not whatever the
            // list holds later.
            var codes = languages.Select(item => item.Code).ToList();
            EditService.Execute(new GenericEditCommand(() => DataFileService.SetLanguages(codes)));
        }

        private void SetProfileActive(DcTap profile, bool isActive)
        {
            // The same conditions that make the profile group inert, so a greyed-out switch can
            // never change the file.
            if (FileSettingsStore.IsReadOnly || !DataFileService.CanChooseMetadataProfiles)
                return;

            EditService.Execute(new GenericEditCommand(() =>
            {
                DataFileService.SetMetadataProfileActive(profile, isActive);
                // The store is updated only when a catalog record exists. It copies the record's
                // resulting set rather than applying the one toggle itself.
                if (DataFileService.CatalogRecord is not null)
                    FileSettingsStore.SetActiveMetadataProfiles(DataFileService.CatalogRecord.ActiveMetadataProfiles);
            }));
        }

        private async Task CloseAsync()
        {
            if (Dialog is not null)
                await Dialog.CancelAsync();
        }

        private sealed class LanguageEntry
        {
            public required string Code { get; init; }

            public required string DisplayName { get; init; }
        }
    }
}
