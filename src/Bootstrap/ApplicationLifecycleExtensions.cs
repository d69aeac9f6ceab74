/*
 * Builds the host configuration for an app config type T, constructs T from it and hands it to
 * AddOeApp for service registration. Two JSON layers under a "configs" folder are read as text,
 * have their ${VAR} hooks expanded and are added as streams, with environment variables added
 * after them so they win. The merged configuration is serialized to JSON and passed to T's
 * constructor by reflection, together with a console logger and a path resolver. Hooks that
 * expanded to nothing are gathered while loading but only logged once the instance exists, through
 * its own logger. InitOeApp is the later step, run against the built host to execute the bootstrap
 * orchestrator.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Configuration.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Hosting.Infrastructure;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.Bootstrap;

public static class ApplicationLifecycleExtensions
{
    /// <summary>
    /// Later configuration sources override earlier ones, so the order is: required base file,
    /// optional per-environment file, then environment variables. Returns the same builder for
    /// chaining. The instance itself is registered only through AddOeApp.
    /// </summary>
    public static IHostApplicationBuilder ConfigureOeApp<T>(this IHostApplicationBuilder builder,
        Func<IHostApplicationBuilder>? additionalAction = null,
        string environmentVariableName = "DOTNET_ENVIRONMENT",
        Action<TorroZoDependencyInjectionOptions>? dependencyInjectionOptions = null,
        string appIdentifier = "torrozo-app")
        where T : class, IAppConfig
    {
        // An unset variable falls back to "Production". For example, DOTNET_ENVIRONMENT=Staging
        // selects configs/.dev/Staging/appsettings.init.json as the optional override layer.
        var environment = Environment.GetEnvironmentVariable(environmentVariableName) ?? "Production";
        // Filled by AddConfigJsonFile and drained by LogConfigExpansionDiagnostics after
        // construction, because the logger that reports it belongs to the instance built below.
        var expansionDiagnostics = new List<(string Path, IReadOnlyCollection<string> UnresolvedVariables)>();

        // Paths here resolve against the process working directory, not ContentRootPath as in
        // ConfigureOeAppWithConfig, so the result depends on where the process is started.
        AddConfigJsonFile(
            builder,
            Path.Combine(Directory.GetCurrentDirectory(), "configs", "appsettings.init.json"),
            optional: false,
            expansionDiagnostics: expansionDiagnostics);

        AddConfigJsonFile(builder,
            Path.Combine(Directory.GetCurrentDirectory(), "configs", ".dev", environment, "appsettings.init.json"), optional: true, expansionDiagnostics: expansionDiagnostics);

        // Added after both JSON layers so any environment variable overrides a key with the same
        // name from either file.
        builder.Configuration.AddEnvironmentVariables();

        // Log before AppConfig instantiation so structural failures are visible in container logs.
        builder.Services.AddLogging((config) => { config.AddConsole(); });
        // A standalone factory is used because the service container is not built yet, so nothing
        // can be resolved from DI at this point.
        var loadingLogger = LoggerFactory.Create(t => t.AddConsole())
            .CreateLogger(typeof(T).FullName!);
        
        T? instance;
        try
        {
            loadingLogger.LogInformation("🔧 Creating AppConfig instance for {AppConfigType}...", typeof(T).Name);
            // Relies on T having a constructor of (string json, ILogger, TorroZoPathResolver);
            // any other shape fails with MissingMethodException, caught below.
            instance = (T?)Activator.CreateInstance(typeof(T),
                builder.Configuration.ToJson(),
                loadingLogger,
                new TorroZoPathResolver(builder.Environment, loadingLogger, appIdentifier));
            loadingLogger.LogInformation("✅ AppConfig instance created successfully for {AppConfigType}", typeof(T).Name);
        }
        catch (Exception ex)
        {
            // Activator wraps constructor exceptions in TargetInvocationException, which is why
            // the inner exception is logged separately; it usually carries the real cause.
            loadingLogger.LogCritical(ex, 
                "❌ Failed to create AppConfig instance for {AppConfigType}. " +
                "Constructor threw: {ExceptionType}: {Message}", 
                typeof(T).Name, ex.GetType().Name, ex.Message);
            if (ex.InnerException != null)
            {
                loadingLogger.LogCritical(ex.InnerException, 
                    "📍 Inner exception: {ExceptionType}: {Message}", 
                    ex.InnerException.GetType().Name, ex.InnerException.Message);
            }
            // Rethrown wrapped so the host fails to start; the original exception stays reachable
            // as the inner exception.
            throw new InvalidOperationException(
                $"Failed to create AppConfig instance for {typeof(T).Name}. " +
                "See inner exception for details.", ex);
        }
        
        if (instance is null)
        {
            loadingLogger.LogCritical("❌ AppConfig instance is null after Activator.CreateInstance for {AppConfigType}", 
                typeof(T).Name);
            throw new InvalidOperationException($"AppConfig instance is null for {typeof(T).Name}");
        }

        // instance.Logger may be null, and the helper then skips logging silently.
        LogConfigExpansionDiagnostics(instance.Logger, expansionDiagnostics);

        builder.Services.AddOeApp(builder.Configuration, instance, dependencyInjectionOptions);
        return builder;
    }

    /// <summary>
    /// Unlike ConfigureOeApp, this rebuilds the source order so the JSON files sit beneath any
    /// sources the builder already had. It also loads the peer registry, registers the instance as
    /// T and returns it instead of the builder.
    /// </summary>
    public static T ConfigureOeAppWithConfig<T>(this IHostApplicationBuilder builder,
        string appIdentifier = "torrozo-app",
        Func<IHostApplicationBuilder>? additionalAction = null,
        string environmentVariableName = "DOTNET_ENVIRONMENT",
        Action<TorroZoDependencyInjectionOptions>? dependencyInjectionOptions = null)
        where T : class, IAppConfig
    {
        var environment = Environment.GetEnvironmentVariable(environmentVariableName) ?? "Production";

        // Existing sources are snapshotted and removed so the JSON files can be inserted first;
        // re-adding them afterwards lets them override the file values.
        var existingSources = builder.Configuration.Sources.ToList();
        builder.Configuration.Sources.Clear();

        var basePath = builder.Environment.ContentRootPath;
        builder.Configuration.SetBasePath(basePath);

        var expansionDiagnostics = new List<(string Path, IReadOnlyCollection<string> UnresolvedVariables)>();

        // The diagnostics list is passed positionally here, filling the same optional parameter
        // that ConfigureOeApp names.
        AddConfigJsonFile(builder,
            Path.Combine(basePath, "configs", "appsettings.init.json"), optional: false, expansionDiagnostics);

        AddConfigJsonFile(builder,
            Path.Combine(basePath, "configs", ".dev", environment, "appsettings.init.json"), optional: true, expansionDiagnostics);

        // Re-added in their original order, which keeps their relative precedence.
        foreach (var source in existingSources)
        {
            builder.Configuration.Add(source);
        }

        // Environment variables go last again so they override the JSON files and every re-added
        // source.
        builder.Configuration.AddEnvironmentVariables();

        // Short-lived manager holding only TORROZO_-prefixed variables for the peer registry; it
        // is disposed in the finally block once the method returns or throws.
        var loadingConfigs = new ConfigurationManager();
        try
        {
            // Only variables carrying this prefix are loaded, and the prefix is removed from the
            // resulting keys.
            loadingConfigs.AddEnvironmentVariables(prefix: "TORROZO_");
            var peerRegistryPath = Path.Combine(builder.Environment.ContentRootPath, "configs", "peer-registry.yml");
            // LoadAndValidate gets the full configuration, the prefixed-only view and the YAML
            // path; if it throws, the exception propagates and the finally block still disposes
            // the temporary manager.
            builder.Services.AddSingleton(
                PeerIntegrationProfiles.LoadAndValidate(builder.Configuration, loadingConfigs, peerRegistryPath));
            builder.Services.AddLogging((config) => { config.AddConsole(); });
            var loadingLogger = LoggerFactory.Create(t => t.AddConsole())
                .CreateLogger(typeof(T).FullName!);

            T? instance;
            try
            {
                loadingLogger.LogInformation("🔧 Creating AppConfig instance for {AppConfigType}...", typeof(T).Name);
                instance = (T?)Activator.CreateInstance(typeof(T), builder.Configuration.ToJson(),
                    loadingLogger, new TorroZoPathResolver(builder.Environment, loadingLogger, appIdentifier));
                loadingLogger.LogInformation("✅ AppConfig instance created successfully for {AppConfigType}", typeof(T).Name);
            }
            catch (Exception ex)
            {
                loadingLogger.LogCritical(ex, 
                    "❌ Failed to create AppConfig instance for {AppConfigType}. " +
                    "Constructor threw: {ExceptionType}: {Message}", 
                    typeof(T).Name, ex.GetType().Name, ex.Message);
                if (ex.InnerException != null)
                {
                    loadingLogger.LogCritical(ex.InnerException, 
                        "📍 Inner exception: {ExceptionType}: {Message}", 
                        ex.InnerException.GetType().Name, ex.InnerException.Message);
                }
                throw new InvalidOperationException(
                    $"Failed to create AppConfig instance for {typeof(T).Name}. " +
                    "See inner exception for details.", ex);
            }
            
            if (instance is null)
            {
                loadingLogger.LogCritical("❌ AppConfig instance is null after Activator.CreateInstance for {AppConfigType}", 
                    typeof(T).Name);
                throw new InvalidOperationException($"AppConfig instance is null for {typeof(T).Name}");
            }

            // Registered under T here, while AddOeApp below adds it again as IAppConfig and under
            // its runtime type.
            builder.Services.AddSingleton(instance);

            LogConfigExpansionDiagnostics(instance.Logger, expansionDiagnostics);

            builder.Services.AddOeApp(builder.Configuration, instance, dependencyInjectionOptions);
            // The finally block runs after this return value is computed, so the temporary manager
            // is disposed before the caller sees the instance.
            return instance;
        }
        finally
        {
            loadingConfigs.Dispose();
        }
    }

    /// <summary>
    /// A missing required file is still handed to AddJsonFile with optional false, so the
    /// configuration system raises the missing-file error. A missing optional file is skipped. An
    /// existing file is expanded and added as an in-memory JSON stream.
    /// </summary>
    private static void AddConfigJsonFile(
        IHostApplicationBuilder builder,
        string path,
        bool optional,
        List<(string Path, IReadOnlyCollection<string> UnresolvedVariables)>? expansionDiagnostics = null)
    {
        if (!File.Exists(path))
        {
            if (!optional)
            {
                builder.Configuration.AddJsonFile(path, optional: false);
            }

            return;
        }

        // Expand ${VAR} hooks against env BEFORE parsing — env values may contain JSON metachars.
        var unresolvedVariables = new List<string>();
        var content = File.ReadAllText(path);
        // Expand fills unresolvedVariables with the hook names it could not resolve; as the later
        // warning states, those hooks become empty values in the text.
        content = EnvironmentVariableExpander.Expand(content, unresolvedVariables);
        // Only files with at least one unresolved hook are recorded, and only when the caller
        // supplied a list.
        if (unresolvedVariables.Count > 0 && expansionDiagnostics is not null)
        {
            expansionDiagnostics.Add((path, unresolvedVariables));
        }

        // Whitespace-only content counts as empty. A required file that expands to nothing fails
        // here, while an optional one is dropped as if absent.
        if (string.IsNullOrWhiteSpace(content))
        {
            if (!optional)
            {
                throw new InvalidOperationException(
                    $"Configuration file {path} is empty after environment expansion");
            }

            return;
        }

        // The expanded text, not the file on disk, is what gets parsed, which is why the expansion
        // had to run first.
        var stream = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(content));
        builder.Configuration.AddJsonStream(stream);
    }

    /// <summary>
    /// Writes one warning per file. A null logger or an empty list turns it into a no-op.
    /// </summary>
    private static void LogConfigExpansionDiagnostics(
        ILogger? logger,
        IReadOnlyCollection<(string Path, IReadOnlyCollection<string> UnresolvedVariables)> diagnostics)
    {
        if (logger is null || diagnostics.Count == 0)
        {
            return;
        }

        foreach (var (path, unresolvedVariables) in diagnostics)
        {
            // Hooks are re-wrapped for display. For example, names DB_HOST and API_KEY are logged
            // as "${DB_HOST}, ${API_KEY}".
            logger.LogWarning(
                "Configuration file {ConfigFile} expanded env-var hook(s) {Variables} " +
                    "to an empty value. Keys bound to these values are empty; required keys fail fast at startup.",
                path,
                string.Join(", ", unresolvedVariables.Select(hook => "${" + hook + "}")));
        }
    }

    /// <summary>
    /// Call this after the host is built. Services come from a scope disposed at the end, and any
    /// exception is logged rather than rethrown, so a failing bootstrap does not stop the caller.
    /// </summary>
    public static async Task InitOeApp<T>(this IHost app) where T : class, IAppConfig
    {
        using var scope = app.Services.CreateScope();
        try
        {
            // The detected app type is used here only for the log line.
            var appType = OeAppTypeDetection.GetAppType<T>();

            var logger = scope.ServiceProvider.GetService<ILogger<BootstrapOrchestrator>>();
            if (logger is not null)
            {
                logger.LogInformation("🔍 Detected app type: {AppType} for config type {ConfigType}", appType,
                    typeof(T).Name);
            }

            await scope.ServiceProvider.ExecuteBootstrapProviderAsync();
        }
        catch (Exception ex)
        {
            // Resolved again because the first logger variable is out of scope; if no logger is
            // registered, the error is dropped without output.
            var logger = scope.ServiceProvider.GetService<ILogger<BootstrapOrchestrator>>();
            logger?.LogError(ex, "❌ Error during TorroZo lifecycle initialization");
        }
    }
}
