using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Hosting.Lifecycle;
using TorroZo.Common.Hosting.Lifecycle.Phases;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting;

/// <summary>
///     Entry point for building and running TorroZo console applications.
///     Handles host building, service registration, and lifecycle execution.
/// </summary>
public class OeConsoleApp : OeApp
{
    /// <summary>
    ///     Configuration type for this application.
    /// </summary>
    private Type? _appConfigType;

    /// <summary>
    ///     Service configuration action to be applied during host building.
    /// </summary>
    private Action<HostApplicationBuilder>? _configureServices;

    /// <summary>
    ///     The constructed host instance.
    /// </summary>
    private IHost? _host;

    /// <summary>
    ///     Runs an TorroZo console application with the specified configuration.
    /// </summary>
    /// <typeparam name="T">Application configuration type implementing IAppConfig.</typeparam>
    /// <param name="args">Command-line arguments.</param>
    /// <param name="applicationName">Name of the application.</param>
    /// <param name="configureServices">Optional service configuration callback.</param>
    /// <param name="configureOptions">Optional lifecycle configuration callback.</param>
    public static async Task RunAsync<T>(string[] args,
                                         string applicationName,
                                         Action<HostApplicationBuilder>? configureServices = null,
                                         Action<ConsoleLifecycleOptions>? configureOptions = null)
        where T : class, IAppConfig
    {
        // Options are fully configured by the callback before the app is created, so
        // ConfigureEarlyLogging sees the final logging settings.
        var options = new ConsoleLifecycleOptions();
        configureOptions?.Invoke(options);

        // Static factory: these private fields are only set here, and RunApplicationAsync throws
        // if _appConfigType is missing.
        var app = new OeConsoleApp
        {
            _configureServices = configureServices,
            _appConfigType = typeof(T)
        };

        await app.RunAsync<T>(args, applicationName, options);
    }

    /// <summary>
    ///     Creates lifecycle context with host builder.
    ///     Template Method Step 1: Context creation with host builder setup.
    /// </summary>
    protected override async Task<LifecycleContext> CreateLifecycleContextAsync<T>(string[] args,
        string applicationName)
    {
        var builder = Host.CreateApplicationBuilder(args);
        var appType = OeAppTypeDetection.GetAppType<T>();

        return await Task.FromResult(new LifecycleContext
        {
            Configuration = builder.Configuration,
            Logger = Logger,
            AppType = appType,
            ApplicationName = applicationName,
            Args = args,
            Data = { ["Builder"] = builder }
        });
    }

    /// <summary>
    ///     Configures standard console application lifecycle phases.
    ///     Template Method Step 2: Standard console application phase configuration.
    /// </summary>
    protected override void ConfigureLifecyclePhases(LifecycleOptions options)
    {
        LifecycleExecutor.AddPhase(new ConfigurationPhase());
        LifecycleExecutor.AddPhase(new DependencyInjectionPhase
        {
            DependencyInjectionOptions = options.DependencyInjectionOptions
        });
        LifecycleExecutor.AddPhase(new InitializationPhase());
    }

    /// <summary>
    ///     Runs the console application after all lifecycle phases complete successfully.
    ///     This is the main event loop that keeps the console app running until shutdown.
    /// </summary>
    /// <param name="context">Lifecycle context with fully initialized application and services.</param>
    protected override async Task RunApplicationAsync(LifecycleContext context)
    {
        if (_appConfigType == null)
        {
            throw new InvalidOperationException(
                "Application configuration type not set. Use RunAsync<T>() to create the application.");
        }

        // Host building is deferred to this step, after all startup phases, so the builder stored
        // in Data by CreateLifecycleContextAsync is still unbuilt here.
        var builder = context.GetData<HostApplicationBuilder>("Builder");

        // Get dependency injection options from phase
        var dependencyInjectionOptions = LifecycleExecutor.GetOrderedPhases()
            .OfType<DependencyInjectionPhase>()
            .FirstOrDefault()?.DependencyInjectionOptions;

        // Configure service collection using reflection to call with dynamic type
        var configureOeAppMethod = typeof(ApplicationLifecycleExtensions)
            .GetMethod("ConfigureOeApp")
            ?.MakeGenericMethod(_appConfigType);

        // If ConfigureOeApp is not found, GetMethod returns null and the call is skipped without
        // any error; the arguments are passed in the order of that method's parameters.
        configureOeAppMethod?.Invoke(null, [
            builder,
            null, // args
            "DOTNET_ENVIRONMENT",
            dependencyInjectionOptions,
            null // customModuleDiscovery
        ]);

        // Register TorroZoApplicationLifetime as both singleton and hosted service
        builder.Services.AddSingleton<TorroZoApplicationLifetime>();
        // The factory resolves the singleton, so the hosted service and injected consumers share
        // one TorroZoApplicationLifetime instance rather than two.
        builder.Services
               .AddHostedService(provider => provider.GetRequiredService<TorroZoApplicationLifetime>());

        // Configure additional services
        _configureServices?.Invoke(builder);

        // Build host
        _host = builder.Build();

        // IMPORTANT: Assign host.Services to context immediately for proper DI scoping
        // This ensures actions and other components receive the host's service provider
        context.ServiceProvider = _host.Services;

        // Execute application initialization using reflection to call with dynamic type
        var initMethod = typeof(ApplicationLifecycleExtensions)
            .GetMethod("InitOeApp")
            ?.MakeGenericMethod(_appConfigType);

        // Initialization must finish before RunAsync starts the host; a non-Task result or a
        // missing method skips it.
        if (initMethod?.Invoke(null, [_host]) is Task initTask) await initTask;

        // Start console hosting (blocking call)
        await _host.RunAsync();
    }
}
