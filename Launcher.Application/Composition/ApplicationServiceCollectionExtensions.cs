/*
 * Registers the launcher workflow as the single implementation of ILauncherWorkflow in the
 * container.
 */
using Launcher.Application.Features.Launcher;
using Microsoft.Extensions.DependencyInjection;

namespace Launcher.Application.Composition;

/// <summary>
/// Registers application-layer services.
/// </summary>
public static class ApplicationServiceCollectionExtensions
{
    /// <summary>
    /// Adds launcher application services to the dependency injection container.
    /// </summary>
    /// <param name="services">Service collection.</param>
    /// <returns>Same service collection.</returns>
    public static IServiceCollection AddApplication(this IServiceCollection services)
    {
        // As a singleton, one workflow instance serves every resolver for the container's
        // lifetime.
        services.AddSingleton<ILauncherWorkflow, LauncherWorkflow>();

        // Returning the same collection allows registration calls to be chained.
        return services;
    }
}
