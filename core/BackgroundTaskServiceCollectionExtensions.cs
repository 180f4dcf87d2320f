/*
 * Registers the options and the background-task manager as a singleton.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Ixvidor.BackgroundTasks;

/// <summary>
/// Dependency-injection helpers for background tasks.
/// </summary>
public static class BackgroundTaskServiceCollectionExtensions
{
    /// <summary>
    /// Adds the options and <see cref="BackgroundTaskManager"/> as <see cref="IBackgroundTaskManager"/>.
    /// </summary>
    /// <param name="services">Service collection to update.</param>
    /// <param name="configure">Optional options callback.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection AddBackgroundTasks(
        this IServiceCollection services,
        Action<BackgroundTaskOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        var options = new BackgroundTaskOptions();
        configure?.Invoke(options);
        services.TryAddSingleton(options);
        services.TryAddSingleton<IBackgroundTaskManager, BackgroundTaskManager>();
        return services;
    }
}
