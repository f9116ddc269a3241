using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Renbetra.Catalog.Domain.Entities;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.EntityHelpers;
using Renbetra.Data.Metadata.ProfileEditing;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Interaction;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services;
using Renbetra.Data.Metadata.Vocabularies;
using Microsoft.AspNetCore.Components;
using Microsoft.FluentUI.AspNetCore.Components;
using Serilog;

namespace ZentaNex.DesktopBlazor.DatasetViews;

/// <summary>
/// Library view: browse and manage persons, organizations, and value‑label sets for reuse.
/// </summary>
public partial class LibraryView : ComponentBase, IDisposable
{
    [Inject] public required LibraryService LibraryService { get; set; }
    [Inject] public required VocabularyLibraryService VocabularyLibraryService { get; set; }
    [Inject] public required ProfileLibraryService ProfileLibrary { get; set; }
    [Inject] public required IInteractionService InteractionService { get; set; }
    [Inject] public required DataFileService DataFileService { get; set; }
    [Inject] public required MetadataContext MetadataContext { get; set; }
    [Inject] public required IDatasetsLicenseContext Licenses { get; set; }
    [Inject] public IDialogService DialogService { get; set; }
    [Inject] public IToastService ToastService { get; set; }

    /// <summary>Which section the library opens on: one of “ValueLabels”, “Persons”, “Organizations”, “Vocabularies”, “Profiles”.</summary>
    [Parameter] public string InitialSection { get; set; }

    /// <summary>The library set to select once the view opens (used with the “ValueLabels” section).</summary>
    [Parameter] public Guid? InitialValueLabelSetId { get; set; }

    /// <summary>
    /// Left navigation tab: one of “ValueLabels”, “Persons”, “Organizations”, “Vocabularies”, “Profiles”.
    /// </summary>
    public string ActiveLibraryTab { get; private set; } = "Persons";

    /// <summary>Currently selected value‑label set (a file set or a library set).</summary>
    public EntityResponse ActiveValueLabelSet { get; private set; }

    /// <summary>Currently selected person (library or file entity).</summary>
    public EntityResponse ActivePerson { get; set; }

    /// <summary>Currently selected organization (library or file entity).</summary>
    public EntityResponse ActiveOrganization { get; set; }

    private readonly EditService libraryEditHistory = new();

    private List<EntityResponse> persons = new();
    private List<EntityResponse> organizations = new();
    private List<EntityResponse> libraryValueLabelSets = new();

    /// <summary>Scheme selected on the Vocabularies tab.</summary>
    public ConceptScheme ActiveVocabulary { get; private set; }

    /// <summary>
    /// Profile selected on the Profiles tab.
    /// </summary>
    public DcTap ActiveProfile { get; private set; }

    /// <summary>Whether the selected profile is one that ships with the application.</summary>
    private bool activeProfileIsBuiltIn;

    /// <summary>The editor session for the selected profile (null until one is selected).</summary>
    public ProfileEditorSession ProfileSession { get; private set; }

    private List<DcTap> customProfiles = new();

    /// <summary>The custom profiles in the profile library.</summary>
    public IReadOnlyList<DcTap> CustomProfiles => customProfiles;

    /// <summary>Search box on the vocabulary detail.</summary>
    public string VocabularyQuery { get; set; }

    /// <summary>Detail tab on the Vocabularies tab: “Terms” or “About”.</summary>
    public string VocabularyTab { get; set; } = "Terms";

    /// <summary>Schemes the application ships.</summary>
    public IReadOnlyList<ConceptScheme> BundledVocabularies
        => VocabularyLibraryService.Registry.Schemes.Where(scheme => scheme.IsBundled).ToList();

    /// <summary>Schemes the user has imported.</summary>
    public IReadOnlyList<ConceptScheme> ImportedVocabularies => VocabularyLibraryService.Registry.Imported.ToList();

    /// <summary>
    /// The language vocabulary text is shown in: the first of the file's languages.
    /// </summary>
    private string UiLanguage => ConfiguredLanguages[0];

    /// <summary>Persons shipped in the user's library (saved between sessions).</summary>
    public List<EntityResponse> Persons => persons;

    /// <summary>Organizations shipped in the user's library (saved between sessions).</summary>
    public List<EntityResponse> Organizations => organizations;

    /// <summary>Value-label sets defined in the currently open data file.</summary>
    public IReadOnlyList<EntityResponse> FileValueLabelSets =>
        DataFileService.DataFrameContext?.ValueLabels ?? System.Array.Empty<EntityResponse>();

    /// <summary>Value-label sets shipped in the user's library (saved between sessions).</summary>
    public List<EntityResponse> LibraryValueLabelSets => libraryValueLabelSets;

    /// <summary>
    /// Configured languages for the file's metadata, in the same order the metadata
    /// form uses for its language tabs.
    /// </summary>
    private List<string> ConfiguredLanguages
    {
        get
        {
            var languages = DataFileService.DataFrameContext?.Frame.GetLanguages(MetadataContext);

            // Falls back to English when no file is open or the file names no languages, so
            // ConfiguredLanguages is never empty and UiLanguage can always take index 0.
            return languages is { Count: > 0 } ? languages : ["en"];
        }
    }

    protected override void OnInitialized()
    {
        // Any other value, including null, keeps the default Persons tab.
        if (InitialSection is "ValueLabels" or "Persons" or "Organizations" or "Vocabularies" or "Profiles")
        {
            ActiveLibraryTab = InitialSection;
        }

        // The profile tab shows every bundled profile, whatever the file is set to use.
        if (MetadataContext.Profiles.Count == 0)
        {
            MetadataContext.LoadEmbedded();
        }

        DataFileService.FileClosed += OnFileClosed;

        persons = LibraryService.GetByShapeUri("https://datadocumentation.org/ns/datadoc#Person");
        organizations = LibraryService.GetByShapeUri("https://datadocumentation.org/ns/datadoc#Organization");
        libraryValueLabelSets = LibraryService.GetByShapeUri("https://datadocumentation.org/ns/datadoc#ValueLabels");
        customProfiles = ProfileLibrary.Custom.ToList();

        if (InitialValueLabelSetId is { } initialSetId)
        {
            // A file set wins over a library set with the same id; if neither matches, the initial
            // id is ignored and the tab chosen above stays.
            var match = FileValueLabelSets.FirstOrDefault(set => set.Id == initialSetId)
                ?? libraryValueLabelSets.FirstOrDefault(set => set.Id == initialSetId);

            if (match is not null)
            {
                ActiveLibraryTab = "ValueLabels";
                SelectValueLabelSet(match);
            }
        }
    }

    public void Dispose()
    {
        DataFileService.FileClosed -= OnFileClosed;
        ReleaseProfileSession();
    }

    private void OnFileClosed(object sender, System.EventArgs args)
    {
        // A file set belongs to the closed file and can no longer be edited, so it is deselected;
        // a library set stays selected.
        if (ActiveValueLabelSet is not null && !LibraryService.Contains(ActiveValueLabelSet))
        {
            ActiveValueLabelSet = null;
        }

        // The closed-file event may arrive from outside the render cycle, so the view is asked to
        // render again.
        StateHasChanged();
    }

    private string NavItemClass(string section)
        => ActiveLibraryTab == section ? "lib-nav-item selected" : "lib-nav-item";

    /// <summary>
    /// Shows another library section. A profile with unsaved edits is in the way, so
    /// moving to a different section asks first; a changed section changes nothing else.
    /// </summary>
    private async Task SelectSectionAsync(string section)
    {
        // Asks only when leaving the Profiles tab for another one; reselecting the current tab, or
        // leaving any other tab, never prompts.
        if (section != ActiveLibraryTab && ActiveLibraryTab == "Profiles" && !await ConfirmLeaveAsync())
        {
            return;
        }

        ActiveLibraryTab = section;
    }

    private void SelectValueLabelSet(EntityResponse valueLabelSet)
    {
        // The set is applied to the metadata context before it becomes the active selection.
        MetadataContext.Apply(valueLabelSet);
        ActiveValueLabelSet = valueLabelSet;
    }

    /// <summary>
    /// Whether the selected set lives in the library rather than the open file, which
    /// decides where its edits are saved and whether it can be deleted.
    /// </summary>
    private bool IsLibrarySet(EntityResponse valueLabelSet) => LibraryService.Contains(valueLabelSet);

    private string SetLabel(EntityResponse valueLabelSet)
    {
        var label = valueLabelSet.GetFirstLabel(MetadataContext);
        if (!string.IsNullOrWhiteSpace(label))
        {
            return label;
        }

        var name = valueLabelSet.GetName(MetadataContext);
        return !string.IsNullOrWhiteSpace(name) ? name : "Untitled set";
    }

    private string PersonLabel(EntityResponse person)
    {
        var label = person.GetDisplayLabel(MetadataContext);
        return !string.IsNullOrWhiteSpace(label) ? label : "Unnamed person";
    }

    private string OrganizationLabel(EntityResponse organization)
    {
        var label = organization.GetDisplayLabel(MetadataContext);
        return !string.IsNullOrWhiteSpace(label) ? label : "Unnamed organization";
    }

    /// <summary>A short second line for an organization: its ROR id, or its URL.</summary>
    private string OrganizationSecondary(EntityResponse organization)
        => organization.GetRorId(MetadataContext) ?? organization.GetOrgUrl(MetadataContext);

    /// <summary>
    /// Creates a new person in the library and selects it for editing.
    /// </summary>
    public void CreateNewPerson()
    {
        var person = LibraryService.CreateEntity("https://datadocumentation.org/ns/datadoc#Person");
        persons.Add(person);
        ActiveLibraryTab = "Persons";
        ActivePerson = person;
    }

    /// <summary>
    /// Creates a new organization in the library and selects it for editing.
    /// </summary>
    public void CreateNewOrganization()
    {
        var organization = LibraryService.CreateEntity("https://datadocumentation.org/ns/datadoc#Organization");
        organizations.Add(organization);
        ActiveLibraryTab = "Organizations";
        ActiveOrganization = organization;
    }

    /// <summary>
    /// Creates a new value-label set in the library and selects it for editing.
    /// </summary>
    public void CreateNewValueLabelSet()
    {
        var set = LibraryService.CreateEntity("https://datadocumentation.org/ns/datadoc#ValueLabels");
        libraryValueLabelSets.Add(set);
        ActiveLibraryTab = "ValueLabels";
        SelectValueLabelSet(set);
    }

    /// <summary>
    /// Deletes a library entity (person, organization, or value-label set). If the open
    /// file references the entity, its copy is folded into that file first, so the file
    /// keeps its metadata and the next save writes it back out rather than failing on a
    /// dangling reference.
    /// </summary>
    private async Task DeleteLibraryEntityAsync(EntityResponse entity, string displayName)
    {
        // The copy a file references lives nowhere else, so it has to move into the
        // file's own store rather than disappear.
        var referencedByOpenFile = DataFileService.DataFrameContext != null
                                   && DataFileService.GetReferencedEntityIds().Contains(entity.Id);

        var message = referencedByOpenFile
            ? $"Delete \"{displayName}\" from the library? The open file references it, so the file keeps its own copy."
            : $"Delete \"{displayName}\" from the library?";

        // With no dialog service the delete proceeds without asking.
        if (DialogService is not null)
        {
            var result = await DialogService.ShowConfirmationAsync(message, "Delete from library", "Delete", "Cancel");
            if (result.Cancelled)
            {
                return;
            }
        }

        if (referencedByOpenFile)
        {
            // The copy must be added to the file's store before the library drops it, or the file
            // would be left holding a reference to an entity that exists nowhere.
            DataFileService.LocalEntityStore.Add(entity);
        }

        // The entity is removed from all three lists because the caller does not say which kind it
        // is; removing from a list that lacks it is harmless.
        LibraryService.Remove(entity);
        persons.Remove(entity);
        organizations.Remove(entity);
        libraryValueLabelSets.Remove(entity);

        if (ActivePerson == entity)
        {
            ActivePerson = null;
        }
        if (ActiveOrganization == entity)
        {
            ActiveOrganization = null;
        }
        if (ActiveValueLabelSet == entity)
        {
            ActiveValueLabelSet = null;
        }
    }

    #region vocabularies

    /// <summary>
    /// Selects a scheme to read in the Vocabularies tab.
    /// </summary>
    private void SelectVocabulary(ConceptScheme scheme)
    {
        ActiveVocabulary = scheme;
        // Clears the search so a query typed for one scheme does not filter the next one.
        VocabularyQuery = null;
    }

    private string VocabularySummary(ConceptScheme scheme)
    {
        var terms = $"{scheme.Concepts.Count} {(scheme.Concepts.Count == 1 ? "term" : "terms")}";
        return scheme.Version != null ? $"{terms}, v{scheme.Version}" : terms;
    }

    /// <summary>
    /// Imports a vocabulary file. A CSV that names no scheme is asked for the IRI and title.
    /// </summary>
    private async Task ImportVocabularyAsync()
    {
        // Importing is blocked in editions that do not allow customizing, even if this is called
        // directly.
        if (!VocabularyLibraryService.CanCustomize)
        {
            return;
        }

        var path = await InteractionService.PromptForOpenFile(null, VocabularyLibraryService.ImportFilters);
        if (path is null)
        {
            return;
        }

        string uri = null;
        string title = null;

        if (VocabularyLibraryService.NeedsSchemeDetails(path))
        {
            var prompted = await PromptForSchemeDetailsAsync(path, "A CSV vocabulary does not name its scheme. Give it the IRI and title the profiles should use.");
            if (prompted is null)
            {
                return;
            }

            uri = prompted.Uri;
            title = prompted.Title;
        }

        // At most two passes: the first may fail because a CSV names no scheme, which prompts for
        // an IRI and title and retries once with them. The exception filter only catches that case
        // when no details were given yet, so a second InvalidDataException, or one after details
        // were already supplied, falls through to the general handler and ends the import.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            try
            {
                var scheme = VocabularyLibraryService.Import(path, uri, title);

                ActiveLibraryTab = "Vocabularies";
                SelectVocabulary(scheme);
                ToastService?.ShowSuccess("Imported " + scheme.DisplayTitle(UiLanguage), $"{scheme.Concepts.Count} terms");
                return;
            }
            catch (InvalidDataException exception) when (attempt == 0 && uri is null)
            {
                // The CSV's own columns did not say which scheme its terms belong to.
                var prompted = await PromptForSchemeDetailsAsync(path, exception.Message);
                if (prompted is null)
                {
                    return;
                }

                uri = prompted.Uri;
                title = prompted.Title;
            }
            catch (Exception exception)
            {
                Log.Warning(exception, "Could not import the vocabulary {FileName}", path);
                ToastService?.ShowError("Could not import " + Path.GetFileName(path) + ": " + exception.Message);
                return;
            }
        }
    }

    private async Task<VocabularyImportDialog.Result> PromptForSchemeDetailsAsync(string path, string message)
    {
        // Without a dialog service there is no way to prompt, so the import is abandoned.
        if (DialogService is null)
        {
            return null;
        }

        var content = new VocabularyImportDialog.Model
        {
            FileName = Path.GetFileName(path),
            Message = message,
            SuggestedTitle = Path.GetFileNameWithoutExtension(path)
        };

        var options = new DialogOptions
        {
            Class = "lib-dialog",
            Modal = true,
            Width = "520px",
            Parameters = { ["Content"] = content }
        };

        var result = await DialogService.ShowDialogAsync<VocabularyImportDialog>(options);

        // Returns null when the dialog is cancelled, which callers treat as abandoning the import.
        return result.Cancelled ? null : result.GetValue<VocabularyImportDialog.Result>();
    }

    private async Task RemoveVocabularyAsync(ConceptScheme scheme)
    {
        if (!VocabularyLibraryService.CanCustomize)
        {
            return;
        }

        if (DialogService is not null)
        {
            var message = "Remove \"" + scheme.DisplayTitle(UiLanguage) + "\" from the library? Terms already stored in files keep their labels and identifiers.";
            var result = await DialogService.ShowConfirmationAsync(message, "Remove vocabulary", "Remove", "Cancel");
            if (result.Cancelled)
            {
                return;
            }
        }

        VocabularyLibraryService.Remove(scheme);

        // Clears the selection so the detail pane does not show a removed scheme.
        if (ActiveVocabulary == scheme)
        {
            ActiveVocabulary = null;
        }
    }

    #endregion

    /// <summary>
    /// Persists a library entity after an in-library edit.
    /// </summary>
    private void OnLibraryEntityEdited()
    {
        // Every edit to a library person or organization saves the whole library at once.
        LibraryService.Save();
        StateHasChanged();
    }

    /// <summary>
    /// A value-label set that lives in the library is saved as it is edited; one that
    /// belongs to the open file is written out by the next file save.
    /// </summary>
    private void OnActiveValueLabelSetEdited()
    {
        // File sets are left to the next file save; only library sets are written here.
        if (ActiveValueLabelSet is not null && IsLibrarySet(ActiveValueLabelSet))
        {
            LibraryService.Save();
        }

        StateHasChanged();
    }

    #region profiles

    /// <summary>
    /// Asks before the profile in the editor is replaced, discarded, or saved in the
    /// background. Returns whether navigation may continue.
    /// </summary>
    public async Task<bool> ConfirmLeaveAsync()
    {
        // A save in flight holds the old name and contents in a background task, so
        // leaving now would silently abandon it.
        if (ProfileSession is not { IsDirty: true })
        {
            // With no unsaved edits, leaving is allowed unless a save is still running; with no
            // session at all, IsSaving is not true and leaving is allowed.
            return ProfileSession?.IsSaving != true;
        }

        // Without a dialog service there is no way to ask, so unsaved edits block navigation
        // rather than being discarded silently.
        if (DialogService is null)
        {
            return false;
        }

        var session = ProfileSession;
        var message = "\"" + FileSettingsDisplay.ProfileLabel(session.Draft) + "\" has unsaved changes. Discard them?";
        var result = await DialogService.ShowConfirmationAsync(message, "Unsaved profile changes", "Discard changes", "Keep editing");
        if (result.Cancelled)
        {
            return false;
        }

        // Discards through the captured session, which is the one the prompt was about.
        session.Discard();
        return true;
    }

    private bool IsActiveProfile(DcTap profile, bool builtIn)
        => ActiveProfile is not null
           && ProfileSession is not null
           && activeProfileIsBuiltIn == builtIn
           && string.Equals(ProfileSession.OriginalSlug, profile.Slug, System.StringComparison.OrdinalIgnoreCase);

    /// <summary>The edition that decides what this screen allows, by name.</summary>
    private string EditionName
    {
        get
        {
            var license = Licenses.Current;
            return license == null ? "this edition" : $"the {license.Edition} edition";
        }
    }

    /// <summary>Footnote under the profile list, naming the edition when editing is off.</summary>
    private string ProfilesFootnote
    {
        get
        {
            if (ProfileLibrary.CanCustomize)
            {
                return "Built-in profiles are read-only. Duplicate one to customize it, or start a new profile.";
            }

            return DataFileService.CanChooseMetadataProfiles
                ? $"Profiles are read-only in {EditionName}. File settings switches the built-in profiles on and off. Creating and changing profiles needs the Enterprise edition."
                : $"Profiles are read-only in {EditionName}, and every file uses the default profiles. Switching profiles on and off needs the Professional edition, and creating and changing them needs the Enterprise edition.";
        }
    }

    /// <summary>Hint shown under a profile that cannot be changed here.</summary>
    private string ReadOnlyProfileHint => ProfileLibrary.CanCustomize
        ? "Built-in profiles ship with the application. Duplicate this one to change it."
        : activeProfileIsBuiltIn
            ? "Built-in profiles ship with the application. Customizing one needs the Enterprise edition."
            : "This custom profile is kept in the Library. Changing it, and using it in a file, needs the Enterprise edition.";

    /// <summary>
    /// A built-in profile's purpose, as it reads in the profile list. The DataDoc profile
    /// is marked as always on.
    /// </summary>
    private static string BuiltInSummary(DcTap profile)
    {
        var summary = ProfileShapes.Summary(profile);

        // Lowercases only the first character of the summary so it continues the "Always on, "
        // prefix; this assumes the summary is not empty.
        return profile.Slug == "DataDoc"
            ? "Always on, " + char.ToLowerInvariant(summary[0]) + summary[1..]
            : summary;
    }

    /// <summary>
    /// Whether the selected profile is one of the active profiles in the open file's
    /// context. DataDoc is active whenever a file is open.
    /// </summary>
    private string ActiveProfileUsage
    {
        get
        {
            var slug = ActiveProfile?.Slug;
            // Usage is shown only while a file's catalog record is loaded.
            if (slug == null || DataFileService.CatalogRecord == null)
            {
                return null;
            }

            if (slug == "DataDoc")
            {
                return "Always on";
            }

            var active = MetadataContext.ActiveProfiles.Any(profile =>
                string.Equals(profile.Slug, slug, System.StringComparison.OrdinalIgnoreCase));
            return active ? "Active in the open file" : null;
        }
    }

    /// <summary>Confirms before leaving an edited profile, then selects another.</summary>
    private async Task SelectProfileAsync(DcTap profile, bool builtIn)
    {
        // Clicking the profile that is already open does not prompt and reopens it from the
        // library.
        if (!IsActiveProfile(profile, builtIn) && !await ConfirmLeaveAsync())
        {
            return;
        }

        // Resolve the library copy, so a profile edited elsewhere shows its current contents.
        var current = builtIn ? profile : ProfileLibrary.GetCustom(profile.Slug) ?? profile;
        OpenProfile(current, builtIn);
    }

    private void OpenProfile(DcTap profile, bool builtIn)
    {
        // The old session is released first, so its Changed handler is detached before a new
        // session can raise events on this view.
        ReleaseProfileSession();

        ActiveProfile = profile;
        activeProfileIsBuiltIn = builtIn;

        var overlayProfiles = ProfileLibrary.BuiltIn.Concat(customProfiles);
        // Built-in profiles are always read-only; custom ones are read-only when the edition does
        // not allow customizing.
        var readOnly = builtIn || !ProfileLibrary.CanCustomize;

        ProfileSession = new ProfileEditorSession(ProfileLibrary, profile, profile.Slug, readOnly, ConfiguredLanguages, overlayProfiles);
        ProfileSession.Changed += OnProfileSessionChanged;
    }

    private void ReleaseProfileSession()
    {
        if (ProfileSession is not null)
        {
            ProfileSession.Changed -= OnProfileSessionChanged;
            ProfileSession.Dispose();
            ProfileSession = null;
        }

        ActiveProfile = null;
    }

    /// <summary>
    /// Session changes may be raised off the render thread, so rendering is marshalled through
    /// InvokeAsync.
    /// </summary>
    private void OnProfileSessionChanged() => InvokeAsync(StateHasChanged);

    /// <summary>
    /// Keeps the overview and the open file's profile list in step with the library.
    /// </summary>
    private void OnProfilesChanged()
    {
        // The list is copied, so the rendered custom list changes only when this method runs.
        customProfiles = ProfileLibrary.Custom.ToList();
        DataFileService.RefreshLibraryProfiles();
    }

    private async Task SaveProfileAsync()
    {
        if (ProfileSession is null)
        {
            return;
        }

        var session = ProfileSession;
        // The session is captured before awaiting, because the user may select another profile
        // while the save runs. If the save fails or the session was replaced in the meantime,
        // nothing after this line may touch the new selection.
        if (!await session.SaveAsync() || session != ProfileSession)
        {
            return;
        }

        OnProfilesChanged();
        // Reads back the stored copy by the draft's slug, which may differ from the slug the
        // profile was opened with if it was renamed during editing.
        ActiveProfile = ProfileLibrary.GetCustom(session.Draft.Slug);
        ToastService?.ShowSuccess("Saved " + FileSettingsDisplay.ProfileLabel(session.Draft));
    }

    private async Task DuplicateProfileAsync()
    {
        if (!ProfileLibrary.CanCustomize || ActiveProfile is null || ProfileSession is null)
        {
            return;
        }

        // Duplicating opens the copy and so replaces the current editor session, which is why
        // unsaved edits are confirmed first.
        if (!await ConfirmLeaveAsync())
        {
            return;
        }

        try
        {
            var copy = ProfileLibrary.Duplicate(ActiveProfile);

            OnProfilesChanged();
            OpenProfile(copy, builtIn: false);

            ToastService?.ShowSuccess(
                "Created " + FileSettingsDisplay.ProfileLabel(copy),
                "Rename it and change it, then choose Done.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Could not duplicate the profile {Slug}", ActiveProfile.Slug);
            ToastService?.ShowError("Could not duplicate the profile: " + exception.Message);
        }
    }

    private async Task NewProfileAsync()
    {
        if (!ProfileLibrary.CanCustomize || !await ConfirmLeaveAsync())
        {
            return;
        }

        try
        {
            var created = ProfileLibrary.Create(ConfiguredLanguages);

            OnProfilesChanged();
            OpenProfile(created, builtIn: false);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Could not create a profile");
            ToastService?.ShowError("Could not create the profile: " + exception.Message);
        }
    }

    private async Task DeleteProfileAsync()
    {
        // Only an editable session with a known original slug can be deleted; the slug is taken
        // before the await so the delete targets the profile that was confirmed.
        if (ProfileSession is not { IsReadOnly: false, OriginalSlug: { } slug })
        {
            return;
        }

        var label = FileSettingsDisplay.ProfileLabel(ProfileSession.Draft);

        if (DialogService is not null)
        {
            var message = "Delete \"" + label + "\" from the library? Files that use it keep its slug, and their stored metadata is unchanged.";

            var result = await DialogService.ShowConfirmationAsync(message, "Delete profile", "Delete", "Cancel");
            if (result.Cancelled)
            {
                return;
            }
        }

        try
        {
            ProfileLibrary.Delete(slug);

            // The session is released only after the library delete succeeds; on an IO or access
            // error the editor stays open.
            ReleaseProfileSession();
            OnProfilesChanged();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Could not delete the profile {Slug}", slug);
            ToastService?.ShowError("Could not delete the profile: " + exception.Message);
        }
    }

    private async Task ImportProfileAsync()
    {
        if (!ProfileLibrary.CanCustomize || !await ConfirmLeaveAsync())
        {
            return;
        }

        var path = await InteractionService.PromptForOpenFile(null, new[]
        {
            ("DCTAP CSV", new[] { "*.csv" }),
            ("All files", new[] { "*.*" })
        });
        if (path is null)
        {
            return;
        }

        try
        {
            var profile = ProfileLibrary.Import(path);

            OnProfilesChanged();
            ActiveLibraryTab = "Profiles";
            OpenProfile(profile, builtIn: false);

            ToastService?.ShowSuccess("Imported " + FileSettingsDisplay.ProfileLabel(profile), ProfileShapes.Summary(profile));
        }
        catch (Exception exception)
        {
            Log.Warning(exception, "Could not import the profile {FileName}", path);
            ToastService?.ShowError("Could not import " + Path.GetFileName(path) + ": " + exception.Message);
        }
    }

    private async Task ExportProfileAsync()
    {
        if (ProfileSession is null)
        {
            return;
        }

        // Uses the draft's slug, so an unsaved rename is reflected in the suggested file name; a
        // missing slug falls back to "profile".
        var suggestedName = (ProfileSession.Draft.Slug ?? "profile") + ".csv";
        var path = await InteractionService.PromptForSaveFile(suggestedName, "csv", new[] { ("DCTAP CSV", new[] { "*.csv" }) });
        if (path is null)
        {
            return;
        }

        try
        {
            // Exports the draft, including unsaved edits, rather than the stored copy.
            await File.WriteAllTextAsync(path, DcTap.ExportToCsv(ProfileSession.Draft));
            ToastService?.ShowSuccess("Exported " + Path.GetFileName(path));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            Log.Warning(exception, "Could not export the profile to {FileName}", path);
            ToastService?.ShowError("Could not export the profile: " + exception.Message);
        }
    }
    #endregion
}
