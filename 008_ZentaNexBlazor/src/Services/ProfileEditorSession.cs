/*
 * Holds one profile edit: a saved copy with its JSON serialization, plus a separate Draft clone
 * that the UI edits. NotifyChanged re-runs issue detection, sets IsDirty by comparing the draft's
 * JSON with the saved JSON, and raises Changed. Slug edits go through a small EditContext whose
 * model reads Draft.Slug live; in writable sessions MetadataProfileSlugValidation checks that slug
 * with the store's lookup. SaveAsync checks for blocking issues, awaits slug validation and calls
 * the store, and on success makes the submitted clone the new saved baseline.
 */
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.ProfileEditing;
using Microsoft.AspNetCore.Components.Forms;
using System.Text.Json;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// A route-independent draft/save state machine.
/// </summary>
public sealed class ProfileEditorSession : IDisposable
{
    private const string SaveFallback = "Could not save the profile. Your draft is preserved; please retry.";

    private readonly IMetadataProfileStore store;
    private DcTap saved;
    /// <summary>
    /// Baseline for IsDirty, rewritten only in the constructor and after a successful save.
    /// </summary>
    private string savedJson;
    private readonly CancellationTokenSource lifetime = new();
    private readonly SlugField slugField;
    private readonly MetadataProfileSlugValidation? slugValidation;
    private bool disposed;

    public ProfileEditorSession(
        IMetadataProfileStore store,
        DcTap profile,
        string? originalSlug,
        bool isReadOnly,
        IReadOnlyList<string> defaultLanguages,
        IEnumerable<DcTap> referenceProfiles)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(defaultLanguages);
        ArgumentNullException.ThrowIfNull(referenceProfiles);

        this.store = store;
        // Cloning leaves the caller's profile untouched. Languages are resolved and written into
        // the saved copy before it is serialized, so the draft starts from the same list and is
        // not dirty.
        saved = profile.Clone();
        var languages = ProfileLanguages.Resolve(saved, defaultLanguages);
        saved.Languages.Clear();
        saved.Languages.AddRange(languages);
        savedJson = JsonSerializer.Serialize(saved);
        Draft = saved.Clone();
        OriginalSlug = originalSlug;
        IsReadOnly = isReadOnly;
        Terms = new(referenceProfiles);
        slugField = new SlugField(this);
        SlugContext = new EditContext(slugField);
        SlugFieldIdentifier = SlugContext.Field(nameof(SlugField.Slug));
        // Read-only sessions get no validator, so SlugAvailability stays Unchecked and
        // RetrySlugCheck does nothing.
        if (!isReadOnly)
        {
            slugValidation = new MetadataProfileSlugValidation(
                SlugContext,
                SlugFieldIdentifier,
                () => Draft.Slug ?? string.Empty,
                () => OriginalSlug ?? string.Empty,
                store.FindAsync,
                store.DescribeError);
            // Forwards validation state changes as Changed so views re-read SlugAvailability.
            SlugContext.OnValidationStateChanged += OnSlugValidationChanged;
        }
        Issues = ProfileIssues.Find(Draft, Draft.Languages);
    }

    /// <summary>Raised when the draft or save state changes.</summary>
    public event Action? Changed;

    public DcTap Draft { get; private set; }

    /// <summary>Null while the profile has not been saved yet.</summary>
    public string? OriginalSlug { get; private set; }

    public bool IsNew => OriginalSlug is null;
    public bool IsReadOnly { get; }
    public IReadOnlyList<string> Languages => Draft.Languages;
    public string PrimaryLanguage => Languages[0];
    public ProfileTermCatalog Terms { get; }
    public IReadOnlyList<ProfileIssue> Issues { get; private set; }
    public int BlockingIssueCount => Issues.Count(issue => issue.Severity == ProfileIssueSeverity.Blocking);
    public bool IsDirty { get; private set; }
    public bool IsSaving { get; private set; }
    public string? SaveError { get; private set; }
    public EditContext SlugContext { get; }
    public FieldIdentifier SlugFieldIdentifier { get; }
    public ProfileSlugAvailability SlugAvailability =>
        slugValidation?.Availability ?? ProfileSlugAvailability.Unchecked;

    public void NotifyChanged()
    {
        if (disposed)
        {
            return;
        }
        Issues = ProfileIssues.Find(Draft, Draft.Languages);
        // Dirtiness is judged by content, not by edit history: changing the slug from "a" to "b"
        // and back makes the JSON match savedJson again, so IsDirty turns false.
        IsDirty = !string.Equals(JsonSerializer.Serialize(Draft), savedJson, StringComparison.Ordinal);
        Changed?.Invoke();
    }

    /// <summary>
    /// Removes the text held for a language that is no longer in the draft.
    /// </summary>
    public void ForgetLanguage(string language)
    {
        // Only drops text for a language already removed from the draft; the check ignores case,
        // so with "en" still listed a call for "EN" does nothing.
        if (IsReadOnly || disposed
            || Draft.Languages.Contains(language, StringComparer.OrdinalIgnoreCase))
        {
            return;
        }
        ProfileLanguages.RemoveText(Draft, language);
        NotifyChanged();
    }

    public int LanguageTextCount(string language) => ProfileLanguages.TextCount(Draft, language);

    public void SetSlug(string slug)
    {
        if (IsReadOnly || disposed)
        {
            return;
        }
        // The slug is set before NotifyFieldChanged so the validator's getter reads the trimmed
        // value when the check restarts.
        Draft.Slug = slug.Trim();
        SlugContext.NotifyFieldChanged(SlugFieldIdentifier);
        NotifyChanged();
    }

    /// <summary>Retries only the advisory slug check, preserving the draft.</summary>
    public void RetrySlugCheck() => slugValidation?.Retry();

    public async Task<bool> SaveAsync()
    {
        if (IsSaving || IsReadOnly || disposed)
        {
            return false;
        }
        // Setting IsSaving and raising Changed before any await shows the saving state and makes a
        // second concurrent SaveAsync return false.
        IsSaving = true;
        SaveError = null;
        var token = lifetime.Token;
        Changed?.Invoke();
        try
        {
            Issues = ProfileIssues.Find(Draft, Draft.Languages);
            // Issues are recomputed rather than trusted. Example: 3 blocking issues give "Fix the
            // 3 issues marked…", while 1 gives the singular text.
            var blocking = BlockingIssueCount;
            if (blocking > 0)
            {
                SaveError = blocking == 1
                    ? "Fix the issue marked in the profile before saving."
                    : $"Fix the {blocking} issues marked in the profile before saving.";
                return false;
            }
            // Awaits the slug validator registered on the context; a false result or a Dispose
            // during the wait stops the save without setting SaveError.
            if (!await SlugContext.ValidateAsync(token) || token.IsCancellationRequested)
            {
                return false;
            }
            // The store gets a clone, so edits to Draft during the save do not change what becomes
            // the saved baseline.
            var submitted = Draft.Clone();
            var result = await store.SaveAsync(OriginalSlug, submitted, token);
            if (token.IsCancellationRequested)
            {
                return false;
            }
            if (result == MetadataProfileSaveResult.SlugTaken)
            {
                // The store's conflict is shown through the validator as Taken, and the draft is
                // kept.
                slugValidation?.RejectTaken();
                return false;
            }
            saved = submitted;
            savedJson = JsonSerializer.Serialize(saved);
            // Setting OriginalSlug turns IsNew false, and later saves and slug checks then treat
            // this slug as the profile's own.
            OriginalSlug = submitted.Slug;
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception exception)
        {
            // Errors that arrive after Dispose cancelled the token are not reported.
            if (!token.IsCancellationRequested)
            {
                SaveError = store.DescribeError(exception, SaveFallback);
            }
            return false;
        }
        finally
        {
            // Every exit, including the blocking-issue return, clears IsSaving and recomputes
            // Issues and IsDirty unless the session was disposed.
            if (!disposed)
            {
                IsSaving = false;
                NotifyChanged();
            }
        }
    }

    public void Discard()
    {
        if (IsReadOnly || IsSaving || disposed)
        {
            return;
        }
        Draft = saved.Clone();
        SaveError = null;
        // Restarts the slug check for the restored slug.
        SlugContext.NotifyFieldChanged(SlugFieldIdentifier);
        NotifyChanged();
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        // Cancelling lifetime makes an in-flight SaveAsync return false, and its finally then
        // skips the state updates.
        lifetime.Cancel();
        lifetime.Dispose();
        if (slugValidation is not null)
        {
            SlugContext.OnValidationStateChanged -= OnSlugValidationChanged;
            slugValidation.Dispose();
        }
    }

    private void OnSlugValidationChanged(object? sender, ValidationStateChangedEventArgs args)
    {
        if (!disposed)
        {
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// Model for SlugContext. It reads through the session, so it follows Draft even after Discard
    /// replaces it.
    /// </summary>
    private sealed class SlugField(ProfileEditorSession session)
    {
        public string Slug => session.Draft.Slug ?? string.Empty;
    }
}
