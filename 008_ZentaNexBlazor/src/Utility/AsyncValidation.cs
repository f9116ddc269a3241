namespace ZentaNex.Blazor;

/// <summary>
/// Asynchronous validators on an <see cref="EditContext"/>, which ASP.NET Core 10 does not have: a
/// validator joins a whole-form <see cref="ValidateAsync"/> from its OnValidationRequested handler, or
/// runs at once for one field.
/// </summary>
public static class AsyncValidation
{
    // The validators that handlers add while ValidateAsync raises OnValidationRequested (synchronously).
    [ThreadStatic]
    private static List<Func<CancellationToken, Task>>? _joining;

    /// <summary>Makes the whole-form validation that raised this event wait for the validator.</summary>
    public static void AddAsyncValidator(this ValidationRequestedEventArgs args, Func<CancellationToken, Task> validator) =>
        _joining?.Add(validator);

    /// <summary>Runs every validator (those that join asynchronously awaited) and tells whether the
    /// form is then free of validation messages.</summary>
    public static async Task<bool> ValidateAsync(this EditContext context, CancellationToken cancellationToken = default)
    {
        var validators = new List<Func<CancellationToken, Task>>();
        var outer = _joining;
        _joining = validators;
        try
        {
            context.Validate();
        }
        finally
        {
            _joining = outer;
        }
        await Task.WhenAll(validators.Select(validator => validator(cancellationToken)));
        return !context.GetValidationMessages().Any();
    }

    /// <summary>Runs a field's validator now and shows its messages when it is done.</summary>
    public static void RegisterAsyncFieldValidator(this EditContext context, FieldIdentifier field, Func<CancellationToken, Task> validator)
    {
        _ = RunAsync();

        async Task RunAsync()
        {
            await validator(CancellationToken.None);
            context.NotifyValidationStateChanged();
        }
    }
}
