/*
 * Runs an asynchronous availability check for a profile slug inside an EditContext and reports the
 * outcome through a ValidationMessageStore and the Availability and Error properties. A change to
 * the slug field and a whole-form validation request both hand ValidateAsync to the context, so
 * the check runs while typing and again on submit. Each run bumps a generation counter and
 * publishes only if it is still the latest, uncancelled and undisposed run and both slug readers
 * still return the values it started with. RejectTaken lets a save that found a conflict show the
 * same Taken state the check produces.
 */
using Renbetra.Data.Metadata;
using Microsoft.AspNetCore.Components.Forms;
using System.Text.RegularExpressions;

namespace ZentaNex.Blazor.Services;

/// <summary>
/// Cancellable advisory validation for the Slug field on the metadata profile
/// create/edit form. Membership in <see cref="EditContext"/> validation
/// keeps the eventual Save honest.
/// </summary>
public sealed class MetadataProfileSlugValidation : IDisposable
{
    private readonly EditContext context;
    private readonly FieldIdentifier field;
    private readonly Func<string> getSlug;
    private readonly Func<string> getOriginalSlug;
    private readonly Func<string, CancellationToken, Task<DcTap?>> lookup;
    private readonly Func<Exception, string, string> describeError;
    private readonly ValidationMessageStore messages;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Incremented at the start of each ValidateAsync; a run whose captured value no longer matches
    /// has been superseded.
    /// </summary>
    private int generation;
    private bool disposed;

    public MetadataProfileSlugValidation(
        EditContext context,
        FieldIdentifier field,
        Func<string> getSlug,
        Func<string> getOriginalSlug,
        Func<string, CancellationToken, Task<DcTap?>> lookup,
        Func<Exception, string, string>? describeError = null)
    {
        this.context = context;
        this.field = field;
        this.getSlug = getSlug;
        this.getOriginalSlug = getOriginalSlug;
        this.lookup = lookup;
        // Without a describer, the fallback text passed at the call site is shown unchanged.
        this.describeError = describeError ?? ((_, fallback) => fallback);
        messages = new ValidationMessageStore(context);
        context.OnFieldChanged += OnFieldChanged;
        context.OnValidationRequested += OnValidationRequested;
    }

    public ProfileSlugAvailability Availability { get; private set; }

    public string? Error { get; private set; }

    private void OnFieldChanged(object? sender, FieldChangedEventArgs args)
    {
        if (args.FieldIdentifier.Equals(field))
        {
            Retry();
        }
    }

    private void OnValidationRequested(object? sender, ValidationRequestedEventArgs args)
    {
        args.AddAsyncValidator(ValidateAsync);
    }

    /// <summary>
    /// Starts a new advisory check for the current draft Slug. The generation
    /// and lifetime cancellation make old requests stale, including on dispose.
    /// </summary>
    public void Retry()
    {
        if (!disposed)
        {
            // Skipped after Dispose, so a late field change cannot start a run that links to the
            // disposed lifetime source.
            context.RegisterAsyncFieldValidator(field, ValidateAsync);
        }
    }

    /// <summary>
    /// Keeps the draft and displays the authoritative save conflict until the
    /// operator changes the field and the next advisory check supersedes it.
    /// </summary>
    public void RejectTaken()
    {
        messages.Clear(field);
        Availability = ProfileSlugAvailability.Taken;
        Error = "A profile with this slug already exists. Choose another slug; your draft is preserved.";
        messages.Add(field, Error);
        context.NotifyValidationStateChanged();
    }

    private async Task ValidateAsync(CancellationToken cancellationToken)
    {
        var current = ++generation;
        var slug = getSlug();
        var originalSlug = getOriginalSlug();
        // Linking lets either the caller's token or Dispose cancel the lookup; the outer finally
        // disposes the linked source whatever the outcome.
        var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, lifetime.Token);
        try
        {
            var token = linked.Token;
            // Clearing first removes an earlier Taken or error message as soon as a new run
            // starts.
            messages.Clear(field);
            Error = null;
            Availability = ProfileSlugAvailability.Unchecked;
            try
            {
                // Empty, whitespace or non-alphanumeric slugs such as "my-slug" stop here with
                // Unchecked and no message, though the finally still notifies.
                if (string.IsNullOrWhiteSpace(slug) || !Regex.IsMatch(slug, "^[A-Za-z0-9]+$"))
                {
                    return;
                }
                // An unchanged slug on an existing profile needs no lookup.
                if (string.Equals(slug, originalSlug, StringComparison.Ordinal))
                {
                    Availability = ProfileSlugAvailability.Available;
                    return;
                }
                Availability = ProfileSlugAvailability.Checking;
                // Notifying before the await lets the form show Checking while the lookup runs.
                context.NotifyValidationStateChanged();

                var conflict = await lookup(slug, token);
                // Example: a lookup started for "abc" after which the user typed "abcd" fails the
                // slug comparison here, so its stale answer is dropped.
                if (!IsCurrent(current, token, slug, originalSlug))
                {
                    return;
                }
                // A hit whose slug equals the non-empty original is the profile being edited, so
                // it counts as available rather than as a conflict.
                if (conflict is null || (!string.IsNullOrEmpty(originalSlug)
                    && string.Equals(conflict.Slug, originalSlug, StringComparison.Ordinal)))
                {
                    Availability = ProfileSlugAvailability.Available;
                }
                else
                {
                    RejectTaken();
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
            catch (Exception exception)
            {
                // Only cancellation of this run's own token is swallowed silently. Any other
                // exception, including an unrelated cancellation, lands here and sets Unavailable
                // with a message if the run is still current.
                if (IsCurrent(current, token, slug, originalSlug))
                {
                    Availability = ProfileSlugAvailability.Unavailable;
                    Error = describeError(exception,
                        "Could not check slug availability. Your draft is preserved; retry the check.");
                    messages.Add(field, Error);
                }
            }
            finally
            {
                if (IsCurrent(current, token, slug, originalSlug))
                {
                    context.NotifyValidationStateChanged();
                }
            }
        }
        finally
        {
            linked.Dispose();
        }
    }

    private bool IsCurrent(int current, CancellationToken token, string slug, string originalSlug) =>
        !disposed && !token.IsCancellationRequested && current == generation
        && string.Equals(slug, getSlug(), StringComparison.Ordinal)
        && string.Equals(originalSlug, getOriginalSlug(), StringComparison.Ordinal);

    /// <summary>
    /// Idempotent. Setting disposed and cancelling lifetime make every pending run fail IsCurrent,
    /// so none of them publishes afterwards.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        context.OnFieldChanged -= OnFieldChanged;
        context.OnValidationRequested -= OnValidationRequested;
        lifetime.Cancel();
        lifetime.Dispose();
    }
}
