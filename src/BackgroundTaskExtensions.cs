/*
 * Registers the background-task services and then the task list view model with a
 * dependency-injection container, returning the same collection so calls can be chained.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Ixvidor.BackgroundTasks;

namespace Ixvidor.Avalonia.BackgroundTasks;

/// <summary>
/// Dependency-injection helpers for Avalonia background-task UI integration.
/// </summary>
public static class BackgroundTaskExtensions
{
    /// <summary>
    /// Adds the core background-task manager and its Avalonia list surface.
    /// </summary>
    /// <param name="services">Service collection to update.</param>
    /// <param name="configure">Optional background-task options.</param>
    /// <returns>The same service collection.</returns>
    public static IServiceCollection AddAvaloniaBackgroundTasks(
        this IServiceCollection services,
        Action<BackgroundTaskOptions>? configure = null)
    {
        ArgumentNullException.ThrowIfNull(services);
        services.AddBackgroundTasks(configure);
        // TryAddScoped leaves an existing BackgroundTaskList registration untouched and gives one
        // list per scope; the list constructor checks UI-thread access, so it must be resolved on
        // the Avalonia UI thread.
        services.TryAddScoped<BackgroundTaskList>();
        return services;
    }
}
