using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.ModelTransformation;
using TorroZo.Services.ModelTransformation;

namespace TorroZo.Common.Hosting.ModelTransformation;

/// <summary>
/// Extension methods for registering transformation services in dependency injection.
/// </summary>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds model transformation services with automatic transformer discovery.
    /// This is the recommended approach for most applications.
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="discoveryOptions">Options to configure transformer discovery behavior</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddModelTransformationWithAutoDiscovery(
        this IServiceCollection services,
        TransformerDiscoveryOptions? discoveryOptions = null)
    {
        // Register core transformation service
        services.AddSingleton<IModelTransformationService, ModelTransformationService>();
        
        // Register discovery service
        services.AddSingleton<ITransformerDiscoveryService, TransformerDiscoveryService>();
        
        // Register auto-registration hosted service
        services.AddHostedService<TransformerAutoRegistrationService>(provider => 
            new TransformerAutoRegistrationService(
                provider.GetRequiredService<IModelTransformationService>(),
                provider.GetRequiredService<ITransformerDiscoveryService>(),
                discoveryOptions ?? TransformerDiscoveryOptions.Default,
                provider.GetRequiredService<ILogger<TransformerAutoRegistrationService>>()));
        
        // Options fall back to Default when null; the closure captures this instance, so every
        // resolution uses the same options object.
        return services;
    }

    /// <summary>
    /// Adds model transformation services without automatic discovery.
    /// You must manually register transformers using ModelTransformationService.RegisterTransformer().
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddModelTransformation(this IServiceCollection services)
    {
        // Register core transformation service
        services.AddSingleton<IModelTransformationService, ModelTransformationService>();
        
        // Register discovery service (can be used manually if needed)
        services.AddSingleton<ITransformerDiscoveryService, TransformerDiscoveryService>();
        
        // No hosted service is registered here, so discovery only happens when
        // DiscoverAndRegisterTransformersAsync is called.
        return services;
    }

    /// <summary>
    /// Registers a transformer type with the dependency injection container.
    /// The transformer should have a parameterless constructor or a Reset() method.
    /// </summary>
    /// <typeparam name="TTransformer">Type of the transformer</typeparam>
    /// <param name="services">The service collection</param>
    /// <returns>The service collection for chaining</returns>
    public static IServiceCollection AddModelTransformer<TTransformer>(this IServiceCollection services)
        where TTransformer : class, IModelTransformer, new()
    {
        // Register the transformer type
        services.AddScoped<TTransformer>();
        
        // Optionally auto-register with the transformation service
        services.AddScoped<TTransformer>(provider =>
        {
            // This second scoped registration is the one that wins for TTransformer resolution;
            // each scope resolution creates a new instance and registers it again with the
            // singleton service.
            var transformationService = provider.GetRequiredService<IModelTransformationService>();
            var transformer = new TTransformer();
            transformationService.RegisterTransformer(transformer);
            return transformer;
        });
        
        return services;
    }

    /// <summary>
    /// Manually triggers transformer discovery and registration.
    /// Useful if you want to control when discovery happens or for testing.
    /// </summary>
    /// <param name="serviceProvider">The service provider</param>
    /// <param name="discoveryOptions">Options to configure discovery behavior</param>
    /// <returns>A task representing the async operation</returns>
    public static async Task DiscoverAndRegisterTransformersAsync(
        this IServiceProvider serviceProvider,
        TransformerDiscoveryOptions? discoveryOptions = null)
    {
        // Both services must be registered, for example by AddModelTransformation;
        // GetRequiredService throws otherwise.
        var transformationService = serviceProvider.GetRequiredService<IModelTransformationService>();
        var discoveryService = serviceProvider.GetRequiredService<ITransformerDiscoveryService>();
        
        await discoveryService.DiscoverAndRegisterTransformersAsync(
            transformationService,
            discoveryOptions ?? TransformerDiscoveryOptions.Default);
    }
}
