using Microsoft.Extensions.Options;
using Microsoft.Extensions.Validation;

namespace Renbetra.Catalog.Domain.Validation;

/// <summary>Evaluates a validation model outside an MVC action binding pipeline.</summary>
public sealed class CatalogRequestValidator(
    IOptions<ValidationOptions> options,
    IServiceProvider services)
{
    private readonly IOptions<ValidationOptions> _options = options;
    private readonly IServiceProvider _services = services;

    /// <summary>
    /// Validates a supported catalog request model and returns field-name keyed
    /// messages. Empty means the model was accepted.
    /// </summary>
    public IReadOnlyDictionary<string, string[]> Validate<T>(T model) where T : class
    {
        // A null model throws before any lookup.
        ArgumentNullException.ThrowIfNull(model);

        // Only types whose validation metadata was registered can be checked; an unregistered type
        // throws instead of silently passing as valid.
        if (!_options.Value.TryGetValidatableTypeInfo(typeof(T), out var typeInfo))
        {
            throw new InvalidOperationException(
                $"Validation metadata for {typeof(T).Name} is not registered.");
        }

        var context = new ValidateContext
        {
            ValidationOptions = _options.Value,
            ValidationContext = new System.ComponentModel.DataAnnotations.ValidationContext(model, _services, null)
        };

        typeInfo.ValidateAsync(model, context, CancellationToken.None).GetAwaiter().GetResult();

        // ValidationErrors stays null when nothing failed, so null maps to an empty dictionary,
        // which callers read as acceptance.
        return context.ValidationErrors?
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value)
            ?? new Dictionary<string, string[]>();
    }
}
