using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Validation;

namespace Renbetra.Catalog.Domain.Validation;

/// <summary>Registers the model-validation services.</summary>
public static class CatalogValidationServiceCollectionExtensions
{
    public static IServiceCollection AddCatalogDomainValidation(this IServiceCollection services)
    {
        // Microsoft.Extensions.Validation 10.0 has no localizer hook, so each message is the
        // validation attribute's own.
        services.AddValidation();
        // TryAdd keeps any validator already registered, so calling this twice is harmless.
        services.TryAddScoped<CatalogRequestValidator>();
        return services;
    }
}
