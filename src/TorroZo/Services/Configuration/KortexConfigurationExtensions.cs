/*
 * Builds options through an optional callback and registers them as a singleton, with
 * KortexConfigurationService as a hosted service. The running instance can later be found among
 * the registered hosted services.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Hosting.Configuration;

namespace TorroZo.Services.Configuration;

public static class KortexConfigurationExtensions
{
  public static IServiceCollection AddKortexConfiguration(
    this IServiceCollection services, 
    Action<KortexConfigurationOptions>? configureOptions = null)
  {
    var options = new KortexConfigurationOptions();
    configureOptions?.Invoke(options);

    services.AddSingleton(options);
    services.AddHostedService<KortexConfigurationService>();
    
    return services;
  }

  public static KortexConfigurationService? GetKortexConfigurationService(this IServiceProvider serviceProvider)
  {
    // Yields null when AddKortexConfiguration was never called, since then no hosted service of
    // that type exists.
    return serviceProvider.GetServices<IHostedService>()
      .OfType<KortexConfigurationService>()
      .FirstOrDefault();
  }
}
