// Stand-in for BlazorDatasheet (spreadsheet component): its registration. The stand-in grid needs
// no services, so nothing is added.
using Microsoft.Extensions.DependencyInjection;

namespace BlazorDatasheet.Extensions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddBlazorDatasheet(this IServiceCollection services) => services;
}
