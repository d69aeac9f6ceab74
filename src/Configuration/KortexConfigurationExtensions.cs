/*
 * Registers a caller-configured options singleton and a hosted background service, then finds that
 * same service again among all registered hosted services.
 */
using System;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace TorroZo.Common.Hosting.Configuration;

public static class KortexConfigurationExtensions
{
    public static IServiceCollection AddKortexConfiguration(
        this IServiceCollection services,
        Action<KortexConfigurationOptions>? configureOptions = null)
    {
        var options = new KortexConfigurationOptions();
        // With no callback, the default options are registered unchanged.
        configureOptions?.Invoke(options);

        services.AddSingleton(options);
        services.AddHostedService<KortexConfigurationService>();

        return services;
    }

    public static KortexConfigurationService? GetKortexConfigurationService(
        this IServiceProvider serviceProvider)
    {
        // AddHostedService registers the service only as IHostedService, so it is found by
        // filtering that list; this returns null if it was never added.
        return serviceProvider
            .GetServices<IHostedService>()
            .OfType<KortexConfigurationService>()
            .FirstOrDefault();
    }
}
