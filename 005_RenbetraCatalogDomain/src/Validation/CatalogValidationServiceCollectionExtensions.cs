using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Validation;

namespace Renbetra.Catalog.Domain.Validation;

/// <summary>Registers the model-validation services.</summary>
public static class CatalogValidationServiceCollectionExtensions
{
    public static IServiceCollection AddCatalogDomainValidation(this IServiceCollection services)
    {
        services.AddLocalization();
        services.AddValidation(options =>
        {
            // Every validation message is looked up through the RequestValidationMessages
            // localizer, whatever type is being validated.
            options.LocalizerProvider = static (_, factory) =>
                factory.Create(typeof(RequestValidationMessages));
        });
        // TryAdd keeps any validator already registered, so calling this twice is harmless.
        services.TryAddScoped<CatalogRequestValidator>();
        return services;
    }
}
