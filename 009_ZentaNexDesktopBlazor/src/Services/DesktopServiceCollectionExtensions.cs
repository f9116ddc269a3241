/*
 * Registers the desktop app's UI, metadata, curation, storage and licensing services with the
 * dependency injection container. Most services are scoped, so each DI scope gets its own
 * instance. The vocabulary and profile libraries, the spelling check, the curation run tracker and
 * the licence service are singletons shared across scopes. The vocabulary registry and the licence
 * context are resolved from singletons that are already registered, so they share those single
 * instances.
 */
using Hardware.Info;
using BlazorDatasheet.Extensions;
using Renbetra.CurationChecks.Compute;
using Renbetra.Data.CommandContracts.Curation;
using Renbetra.Data.CommandContracts.Services;
using Renbetra.Data.Metadata;
using Renbetra.Data.Metadata.Vocabularies;
using ZentaNex.Blazor.Edits;
using ZentaNex.Blazor.Services;
using ZentaNex.DesktopBlazor.Services.Licensing;
using Renbetra.Catalog.Domain;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.FluentUI.AspNetCore.Components;

namespace ZentaNex.DesktopBlazor.Services;

public static class DesktopServiceCollectionExtensions
{
    /// <summary>
    /// Returns the same collection it was given, so calls can be chained.
    /// </summary>
    public static IServiceCollection AddDatasetsDesktopServices(this IServiceCollection services)
    {
        services.AddFluentUIComponents(configuration => { configuration.UseGlobalOverlay = false; });
        services.AddScoped<ITooltipService, Microsoft.FluentUI.AspNetCore.Components.TooltipService>();
        services.AddScoped<ZentaNex.Blazor.Services.IToastService, ZentaNex.Blazor.Services.ToastService>();
        services.AddBlazorDatasheet();
        services.AddScoped<Renbetra.Data.CommandContracts.Services.IPreferencesService, LocalSettingsService>();
        services.AddScoped<MetadataContext>();
        services.AddSingleton<VocabularyLibraryService>();
        // The factory runs on first request and hands out the Registry object of the one
        // VocabularyLibraryService, so every consumer sees the same registry rather than a
        // separate copy.
        services.AddSingleton(provider => provider.GetRequiredService<VocabularyLibraryService>().Registry);
        services.AddSingleton<ProfileLibraryService>();
        services.AddScoped<ProgressService>();
        // Each ICurationCheck line adds a registration rather than replacing one. Resolving
        // IEnumerable<ICurationCheck> yields all fourteen checks in this order. Resolving a single
        // ICurationCheck yields only the last one, DataPresence.
        services.AddScoped<ICurationCheck, VariableLabelPresence>();
        services.AddScoped<ICurationCheck, VariableLabelRedundancy>();
        services.AddScoped<ICurationCheck, UniqueVariableLabels>();
        services.AddScoped<ICurationCheck, ValueLabelPresence>();
        services.AddScoped<ICurationCheck, ValueLabelRedundancy>();
        services.AddScoped<ICurationCheck, IncompleteValueLabeling>();
        services.AddScoped<ICurationCheck, MissingValueDefinition>();
        // SpellingCheck is the only singleton check, so one instance is reused across scopes.
        // Anything it depends on must not be scoped.
        services.AddSingleton<ICurationCheck, SpellingCheck>();
        services.AddScoped<ICurationCheck, TypographicalCharacterStandards>();
        services.AddScoped<ICurationCheck, VariableSequenceOrder>();
        services.AddScoped<ICurationCheck, KeyVariableDetection>();
        services.AddScoped<ICurationCheck, CategoricalVariableDetection>();
        services.AddScoped<ICurationCheck, NumericDataInTextVariables>();
        services.AddScoped<ICurationCheck, DataPresence>();
        services.AddScoped<CurationStateStore>();
        services.AddScoped<FileSettingsStore>();
        services.AddScoped<CurationFixApplier>();
        services.AddScoped<CurationViewService>();
        // As a singleton, the run tracker's state is shared by all scopes, unlike the scoped
        // curation stores around it.
        services.AddSingleton<CurationRunTracker>();
        services.AddScoped<ViewNavigationService>();
        services.AddScoped<EditService>();
        services.AddScoped<IEditMetadataPropertyService, LocalEditMetadataPropertyService>();
        services.AddScoped<IValueLabelSetHost, DesktopValueLabelSetHost>();
        services.AddScoped<ICatalogClient, LocalCatalogClient>();
        services.AddScoped<IFigureDataService, LocalFigureDataService>();
        services.AddScoped<ActiveEditorRegistry>();
        services.AddScoped<AnalysisStateStore>();
        services.AddScoped<GeoJsonFileStore>();
        services.AddScoped<LocalEntityStore>();
        services.AddScoped<LibraryService>();
        services.AddScoped<ValueLabelCache>();
        services.AddScoped<DataFileService>();
        services.AddScoped<ExportService>();
        services.AddScoped<IDataGetterService, ParquetDataGetterService>();
        services.AddScoped<IGazetteerTsvSource, EmbeddedGazetteerTsvSource>();
        services.AddScoped<IGazetteerService, GazetteerService>();
        services.AddScoped<ShellMenuCoordinator>();
        services.AddScoped<ThemeApplicationService>();
        // The licence sits beside settings.json; the store's address is the DatasetsStoreUrl setting.
        services.AddSingleton(provider => new DatasetsLicenseService(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Renbetra", "Datasets", "DatasetsLicense.xml"),
            new HttpClient { BaseAddress = new Uri(provider.GetService<IConfiguration>()?["DatasetsStoreUrl"] ?? "https://store.example/") },
            new DatasetsLicenseVerifier(DatasetsLicenseVerifier.StorePublicKey, TimeProvider.System),
            cancellationToken => DatasetsRegistration.ReadAsync(
                System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(1, 0), cancellationToken)));
        // The factory returns the existing DatasetsLicenseService singleton, so the interface and
        // the concrete type resolve to one object. A type-mapped registration would create a
        // second service with its own state.
        services.AddSingleton<IDatasetsLicenseContext>(provider => provider.GetRequiredService<DatasetsLicenseService>());
        return services;
    }
}
