/*
 * Registers the infrastructure adapters against the application's ports and binds LauncherOptions
 * from the configuration's Launcher section.
 */
using Launcher.Application.Features.Launcher;
using Launcher.Application.Features.Launcher.Ports;
using Launcher.Infrastructure.Game;
using Launcher.Infrastructure.Manifests;
using Launcher.Infrastructure.Packages;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.Infrastructure;

/// <summary>
/// Registers infrastructure services.
/// </summary>
public static class InfrastructureServiceCollectionExtensions
{
    /// <summary>
    /// Adds launcher infrastructure services to the dependency injection container.
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <param name="configuration">Configuration holding the Launcher section.</param>
    /// <returns>Same service collection.</returns>
    public static IServiceCollection AddInfrastructure(this IServiceCollection services, IConfiguration configuration)
    {
        services.Configure<LauncherOptions>(configuration.GetSection(LauncherOptions.SectionName));

        // Each HTTP adapter gets its own HttpClient from the factory.
        services.AddHttpClient<IManifestClient, CymelorManifestClient>();
        services.AddHttpClient<IPackageDownloader, HttpPackageDownloader>();
        services.AddHttpClient<IBannerImageClient, HttpBannerImageClient>();

        services.AddSingleton<IGameInstallationStore, FileSystemGameInstallationStore>();
        services.AddSingleton<IGameProcessLauncher, GameProcessLauncher>();
        services.AddSingleton<IFullPackageUpdater, ExternalFullPackageUpdater>();

        return services;
    }
}
