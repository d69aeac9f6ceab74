/*
 * Registers application services from an already built app config and discovers bootstrap
 * providers by reflection. AddOeApp registers the config, its cache, queue and storage providers,
 * an optional DbCentre, memory or Redis caching and extra DI registrations, and finally calls
 * RegisterBootstrapProviders. That adds the orchestrator singleton and every concrete provider
 * type found. ExecuteBootstrapProviderAsync and GetBootstrapProviders later read that orchestrator
 * back from a built provider, and both do nothing when it is absent.
 */
using System.Reflection;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Hosting.ModelTransformation;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.Abstractions;
using TorroZo.Restme.Hosting.Memory;
using TorroZo.Restme.Hosting.Redis;
using TorroZo.Restme.MongoDb.Management;

namespace TorroZo.Common.Hosting.Bootstrap;

public static class BootstrapExtensions
{
    /// <summary>
    /// Does nothing when no orchestrator is registered, so it is safe to call before
    /// RegisterBootstrapProviders has run.
    /// </summary>
    public static async Task ExecuteBootstrapProviderAsync(this IServiceProvider serviceProvider)
    {
        // Execute bootstrap provider as part of startup
        var orchestrator = serviceProvider.GetService<BootstrapOrchestrator>();
        if (orchestrator != null)
        {
            await orchestrator.InitializeAsync();
        }
    }

    public static List<BootstrapProviderInfo> GetBootstrapProviders(this IServiceProvider serviceProvider)
    {
        var orchestrator = serviceProvider.GetService<BootstrapOrchestrator>();
        // Returns an empty list rather than null when the orchestrator is missing.
        return orchestrator?.GetProviderInformation() ?? new List<BootstrapProviderInfo>();
    }

    /// <summary>
    /// Only assemblies already loaded when this runs are scanned; the set deduplicates the entry
    /// assembly when it also matches a prefix.
    /// </summary>
    public static IServiceCollection RegisterBootstrapProviders(this IServiceCollection services)
    {
        services.AddSingleton<BootstrapOrchestrator>();
        // Discover bootstrap providers from known assemblies (entry + loaded TorroZo/Origin/Orion assemblies)
        var assemblies = new HashSet<Assembly>();
        var entryAssembly = Assembly.GetEntryAssembly();
        if (entryAssembly != null)
        {
            assemblies.Add(entryAssembly);
        }

        // The match is a case-insensitive prefix on the assembly name, so an assembly named
        // "orion.Billing" is included.
        string[] appPrefixes = ["TorroZo", "Origin", "Orion"];
        foreach (var a in AppDomain.CurrentDomain.GetAssemblies()
                     .Where(a => appPrefixes.Any(prefix => a.GetName().Name?.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) == true)))
        {
            assemblies.Add(a);
        }

        var providerTypes = assemblies
            .SelectMany(a =>
            {
                try
                {
                    // GetTypes can throw when some types fail to load, and the whole assembly is
                    // then skipped rather than partially scanned.
                    return a.GetTypes();
                }
                catch
                {
                    return Array.Empty<Type>();
                }
            })
            .Where(t => !t.IsInterface && !t.IsAbstract && (typeof(IBootstrapProvider).IsAssignableFrom(t) || typeof(BootstrapProviderBase).IsAssignableFrom(t)))
            .Distinct()
            .ToList();

        // Each type is added as an IBootstrapProvider singleton, so resolving
        // IEnumerable<IBootstrapProvider> yields one instance per discovered type.
        foreach (var providerType in providerTypes)
        {
            // register concrete provider as the service implementation for IBootstrapProvider
            services.AddSingleton(typeof(IBootstrapProvider), providerType);
        }

        return services;
    }

    /// <summary>
    /// Adds all TorroZo DI registrations including HttpClients with logging
    /// </summary>
    public static IServiceCollection AddOeApp(this IServiceCollection services, IConfiguration configuration,
        IAppConfig appConfig,
        Action<TorroZoDependencyInjectionOptions>? configureOptions = null)
    {
        // Register AppConfig
        services.AddSingleton<IAppConfig>((_) => appConfig);
        // Also registered under its runtime type so consumers can inject the concrete config
        // class.
        services.AddSingleton(appConfig.GetType(), appConfig);
        services.AddLogging(config => { config.AddConsole(); });
        // Cache and storage are strict, and a configured section with no provider stops startup.
        // Queue is lenient, so a missing provider or a thrown error only logs a warning and leaves
        // IQueueProvider unregistered.
        if (appConfig.Cache is not null)
        {
            var cacheProvider = appConfig.Cache.GetProvider<ICacheProvider>();
            if (cacheProvider is null)
            {
                throw new InvalidOperationException(
                    "Cache provider is null. Check torrozo:data:redis configuration.");
            }
            services.AddSingleton(cacheProvider);
        }

        if (appConfig.Queue is not null)
        {
            try
            {
                var queueProvider = appConfig.Queue.GetProvider<IQueueProvider>();
                if (queueProvider is null)
                {
                    appConfig.Logger?.LogWarning(
                        "Queue provider is not available — message queuing will be disabled. " +
                        "Check torrozo:messages:queue configuration.");
                }
                else
                {
                    services.AddSingleton(queueProvider);
                }
            }
            catch (Exception ex)
            {
                appConfig.Logger?.LogWarning(ex,
                    "Queue provider initialization failed — message queuing will be disabled. " +
                    "Check torrozo:messages:queue configuration.");
            }
        }

        if (appConfig.Storage is not null)
        {
            var storageProvider = appConfig.Storage.GetProvider<IStorageProvider>();
            if (storageProvider is null)
            {
                throw new InvalidOperationException(
                    "Storage provider is null. Check torrozo:storage configuration.");
            }
            services.AddSingleton(storageProvider);
        }

        var dbCentre = GetAppSpecificDbCentre(appConfig);
        if (dbCentre is not null)
        {
            // The factory builds a fresh instance from the container's IAppConfig on first
            // resolution, falling back to the already built dbCentre.
            services.AddSingleton(dbCentre.GetType(), sp =>
            {
                var config = sp.GetRequiredService<IAppConfig>();
                return Activator.CreateInstance(dbCentre.GetType(), config) ?? dbCentre;
            });
            // The base DbCentre type forwards to the same singleton, so both service types return
            // one object.
            services.AddSingleton(typeof(TorroZo.Data.DbCentre), sp => sp.GetRequiredService(dbCentre.GetType()));
        }
        else if (!string.IsNullOrEmpty(appConfig.DbCentreFullClassName))
        {
            // Reached when a type name is configured but GetAppSpecificDbCentre returned null,
            // whether it was not found, not a DbCentre, or its constructor failed with a logged
            // error.
            throw new InvalidOperationException(
                $"DbCentre type '{appConfig.DbCentreFullClassName}' could not be constructed for {appConfig.GetType().Name}. " +
                $"Verify the type name/assembly and that required configuration keys (for example 'torrozo:data:mongodb') resolve to non-empty values.");
        }

        // The cast yields null when there is no DbCentre or it is not the MongoDB kind, and the
        // service receives that null.
        services.AddSingleton(new DbBootstrapService(dbCentre as TorroZo.Restme.MongoDb.MongoDbCentre));

        // Detect app type for logging and caching configuration
        var appType = appConfig.GetAppType();
        var appTypeIdentifier = appConfig.GetAppTypeIdentifier(appType);

        // Add proper caching based on configuration
        var logger = appConfig.Logger;
        logger?.LogDebug("🔧 Adding TorroZo.Restme memory and distributed cache for {AppType}", appType);

        // Check if Redis is configured
        var redisConnectionString = appConfig.DataConfig?.RedisConnectionString;
        // Only the first 30 characters are logged. A 50-character string shows its first 30 plus
        // "...", and a 10-character string shows in full plus "...".
        if (redisConnectionString.IsNotNullOrEmpty())
        {
            logger?.LogDebug("🔧 Adding TorroZo.Restme Redis cache with connection: {RedisConnection}",
                redisConnectionString.Substring(0, Math.Min(30, redisConnectionString.Length)) + "...");

            // Add Redis as both memory and distributed cache implementation
            services.AddRestmeMemoryCache("torrozo:");
            // The Redis distributed cache is added only when no IDistributedCache is registered
            // yet, so an earlier registration takes precedence.
            if (services.All(x => x.ServiceType != typeof(IDistributedCache)))
            {
                services.AddRestmeRedisCache(redisConnectionString, instanceName: "torrozo:");
            }
        }
        else
        {
            logger?.LogDebug(
                "🔧 Adding TorroZo.Restme memory cache for both IMemoryCache and IDistributedCache (Redis not configured)");
            // Add memory cache as both memory and distributed cache
            services.AddRestmeMemoryCacheWithDistributed("torrozo:");
        }

        // Register model transformer discovery options
        services.AddSingleton(TransformerDiscoveryOptions.Default);

        // Register DI with optional configuration
        services.AddTorroZoDependencyInjections(configureOptions);

        // Register bootstrap provider infrastructure (provider discovery and orchestrator)
        services.RegisterBootstrapProviders();

        return services;
    }

    /// <summary>
    /// Gets the app-specific DbCentre implementation if configured
    /// </summary>
    private static TorroZo.Common.Infrastructure.IDbCentre? GetAppSpecificDbCentre<T>(T appConfig) where T : class, IAppConfig
    {
        // First check if the app config has a specific DbCentre type configured
        if (!string.IsNullOrEmpty(appConfig.DbCentreFullClassName))
        {
            // The type name is resolved with Type.GetType, which needs an assembly-qualified name
            // for types outside the calling and core assemblies. It must derive from DbCentre and
            // have a constructor taking the app config.
            try
            {
                var dbCentreType = Type.GetType(appConfig.DbCentreFullClassName);
                if (dbCentreType != null && typeof(TorroZo.Data.DbCentre).IsAssignableFrom(dbCentreType))
                {
                    appConfig.Logger?.LogInformation(
                        "✅ Using app-specific DbCentre: {DbCentreType} for app type: {AppType}",
                        dbCentreType.Name, appConfig.GetAppType());
                    return (TorroZo.Common.Infrastructure.IDbCentre)Activator.CreateInstance(dbCentreType, appConfig)!;
                }

                appConfig.Logger?.LogWarning(
                    "⚠️ DbCentre type not found or invalid: {TypeName}.",
                    appConfig.DbCentreFullClassName);
            }
            catch (Exception ex)
            {
                // Constructor failures arrive wrapped in TargetInvocationException; unwrapping
                // exposes the real error.
                Exception actualException = ex is TargetInvocationException tie && ex.InnerException is not null
                    ? tie.InnerException
                    : ex;

                // InvalidOperationException from the constructor is rethrown so its message
                // reaches startup; any other error is logged, and the method then returns null.
                if (actualException is InvalidOperationException)
                {
                    throw new InvalidOperationException(actualException.Message, actualException);
                }

                appConfig.Logger?.LogError(ex,
                    "❌ Failed to instantiate custom DbCentre: {TypeName}.",
                    appConfig.DbCentreFullClassName);
            }
        }

        return null;
    }
}
