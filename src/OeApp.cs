using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Hosting.Exceptions;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Hosting.Lifecycle;
using TorroZo.Common.Hosting.Lifecycle.Phases;
using TorroZo.Common.Infrastructure;
using Serilog;
using Serilog.Events;
using Serilog.Extensions.Logging;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace TorroZo.Common.Hosting;

/// <summary>
///     Abstract base class for TorroZo applications with unified lifecycle management.
///     Provides Template Method pattern for all application types.
///     Framework clients should use concrete implementations: OeConsoleApp, OeMinimalWebApp, etc.
/// </summary>
public abstract class OeApp
{
    private readonly CancellationTokenSource _applicationCts = new();

    /// <summary>
    ///     Logger for application host events.
    /// </summary>
    protected ILogger Logger { get; private set; } = null!;

    /// <summary>
    ///     Lifecycle executor for managing startup and shutdown phases.
    ///     Assigned in RunAsync before phase execution.
    /// </summary>
    protected LifecycleExecutor LifecycleExecutor { get; private set; } = null!;

    /// <summary>
    ///     Lifecycle context containing application state.
    ///     Created in RunAsync via CreateLifecycleContext.
    /// </summary>
    protected LifecycleContext LifecycleContext { get; private set; } = null!;

    /// <summary>
    ///     Main entry point for running the TorroZo application.
    ///     Implements Template Method pattern defining the lifecycle flow.
    /// </summary>
    /// <typeparam name="T">Application configuration type.</typeparam>
    /// <param name="args">Command-line arguments.</param>
    /// <param name="options">Lifecycle options to configure phases.</param>
    /// <param name="applicationName">Name of the application.</param>
    protected async Task RunAsync<T>(
        string[] args,
        string applicationName,
        LifecycleOptions options)
        where T : class, IAppConfig
    {
        // Must run first: it assigns Logger, which every later step, the catch blocks and
        // ShutdownAsync use; an exception thrown here escapes before the try and skips
        // ShutdownAsync and the log flush.
        ConfigureEarlyLogging(applicationName, options);

        // Both catch blocks log, call their hook and rethrow, so the caller still sees the
        // failure; the finally block runs shutdown and flush on success, failure and rethrow
        // alike.
        try
        {
            var appType = OeAppTypeDetection.GetAppType<T>();
            Logger.LogInformation("🚀 Starting {ApplicationName} ({AppType}) - {HostType}",
                applicationName, appType, GetType().Name);

            // Created before CreateLifecycleContextAsync because derived ConfigureLifecyclePhases
            // and ApplyPhaseCustomizations both add phases to this executor.
            LifecycleExecutor = new LifecycleExecutor(Logger);

            // Template Method Step 1: Create context (implemented by derived classes)
            LifecycleContext = await CreateLifecycleContextAsync<T>(args, applicationName);

            // Store lifecycle options in context for phases to access
            LifecycleContext.Data["LifecycleOptions"] = options;
            // Reads ConfigurePipeline by reflection, so options types without that property log
            // false here instead of failing.
            Logger.LogInformation(
                "📦 Stored LifecycleOptions in context (Type: {OptionsType}, ConfigurePipeline: {HasPipeline})",
                options.GetType().Name, options.GetType().GetProperty("ConfigurePipeline")?.GetValue(options) != null);

            // Template Method Step 2: Configure lifecycle phases (implemented by derived classes)
            ConfigureLifecyclePhases(options);

            // Template Method Step 3: Apply phase customizations (shared logic)
            ApplyPhaseCustomizations(options);

            // Set after phases are configured and before startup runs, so every phase sees the
            // token that ShutdownAsync cancels.
            LifecycleContext.CancellationToken = _applicationCts.Token;

            Logger.LogInformation("📋 Executing {PhaseCount} lifecycle phases",
                LifecycleExecutor.GetOrderedPhases().Count);

            await LifecycleExecutor.ExecuteStartupAsync(LifecycleContext, _applicationCts.Token);

            // Template Method Step 4: Run application event loop (implemented by derived classes)
            // Context is fully initialized with Application available
            await RunApplicationAsync(LifecycleContext);
        }
        catch (TorroZoLifecycleException lifecycleEx)
        {
            // Matched before the general Exception catch; reversing the order would route
            // lifecycle failures to the unexpected-exception path and lose the phase name.
            Logger.LogCritical(lifecycleEx, "❌ Lifecycle phase '{PhaseName}' failed: {Message}",
                lifecycleEx.PhaseName, lifecycleEx.Message);
            await HandleLifecycleExceptionAsync(lifecycleEx);
            throw;
        }
        catch (Exception ex)
        {
            Logger.LogCritical(ex, "💥 Application terminated unexpectedly");
            await HandleUnexpectedExceptionAsync(ex);
            throw;
        }
        finally
        {
            // Runs even when startup failed early, so LifecycleExecutor or LifecycleContext may
            // still be null here; ShutdownAsync then ends in its own catch and logs an error
            // instead of throwing.
            await ShutdownAsync();
            // Comes after ShutdownAsync so the shutdown log lines are still written before Serilog
            // is flushed and closed.
            Log.CloseAndFlush();
        }
    }

    #region Template Method Hooks - Implemented by concrete classes

    /// <summary>
    ///     Creates the lifecycle context with application-specific initialization.
    ///     Called by template method before configuring phases.
    ///     Each concrete implementation should:
    ///     - Create/configure host builder (IHostBuilder, WebApplicationBuilder, etc.)
    ///     - Create LifecycleContext with appropriate type and properties
    ///     - Populate context.Data with application-specific objects (Builder, Host, EventLoop, etc.)
    /// </summary>
    protected abstract Task<LifecycleContext> CreateLifecycleContextAsync<T>(string[] args, string applicationName)
        where T : class, IAppConfig;

    /// <summary>
    ///     Configures lifecycle phases with application-specific options.
    ///     Called by template method after context creation but before custom phase additions.
    ///     Standard implementations:
    ///     - OeConsoleApp: ConfigurationPhase, DependencyInjectionPhase, InitializationPhase
    ///     - OeWebApp: ConfigurationPhase, DependencyInjectionPhase, InitializationPhase, RunPhase (with web server)
    /// </summary>
    protected abstract void ConfigureLifecyclePhases(LifecycleOptions options);

    /// <summary>
    ///     Runs the application after all lifecycle phases complete successfully.
    ///     This is the main event loop for the application.
    ///     Called after LifecycleExecutor.ExecuteStartupAsync() completes with fully initialized context.
    ///     Context.Data should contain application-specific objects set by lifecycle phases
    ///     (e.g., "Application", "ConfiguredApp" for web apps).
    ///     For console apps: typically host.RunAsync() or similar blocking operation.
    ///     For web apps: app.Run() or similar to start accepting requests.
    /// </summary>
    protected abstract Task RunApplicationAsync(LifecycleContext context);

    #endregion

    #region Shared Implementation - Common to all application types

    /// <summary>
    ///     Configures basic Serilog logging early in the application lifecycle.
    ///     This logger will be used until application-specific configuration is loaded.
    /// </summary>
    protected virtual void ConfigureEarlyLogging(string applicationName, LifecycleOptions options)
    {
        // Debug is the floor for the whole pipeline; each sink's own level, such as
        // MinimumLogLevel or Information, then decides what it actually writes.
        var loggerConfig = new LoggerConfiguration()
            .MinimumLevel.Debug()
            .Enrich.FromLogContext();

        // Configure console logging if enabled
        if (options is ConsoleLifecycleOptions consoleOptions)
        {
            if (consoleOptions.EnableConsoleLogging)
            {
                loggerConfig.WriteTo.Console(LevelConvert.ToSerilogLevel(consoleOptions.MinimumLogLevel));
            }

            if (consoleOptions.EnableFileLogging)
            {
                // The pattern is a composite format string whose {0} receives the lower-cased
                // application name, for example "logs/{0}-.txt" with "MyApp" gives
                // "logs/myapp-.txt"; other placeholder indexes make string.Format throw.
                var logFilePath = !string.IsNullOrWhiteSpace(consoleOptions.LogFilePathPattern)
                    ? string.Format(consoleOptions.LogFilePathPattern, applicationName.ToLowerInvariant())
                    : $"logs/{applicationName.ToLowerInvariant()}-.txt";

                // With daily rolling the file sink inserts the date before the extension, giving
                // one file per day; at most 31 files are kept and each is capped at 1 GB (1024 *
                // 1024 * 1024 bytes).
                loggerConfig.WriteTo.File(
                    logFilePath,
                    LevelConvert.ToSerilogLevel(consoleOptions.MinimumLogLevel),
                    outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024, // 1 GB
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31);
            }
        }
        else
        {
            // Default logging configuration for non-console apps
            loggerConfig
                .WriteTo.Console(LogEventLevel.Information,
                    "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}")
                .WriteTo.File($"logs/{applicationName.ToLowerInvariant()}-.txt",
                    LogEventLevel.Information,
                    "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                    fileSizeLimitBytes: 1024 * 1024 * 1024,
                    rollingInterval: RollingInterval.Day,
                    retainedFileCountLimit: 31);
        }

        // Replaces the global static Serilog logger, and later code flushes that global one via
        // Log.CloseAndFlush.
        Log.Logger = loggerConfig.CreateLogger();

        var loggerFactory = new SerilogLoggerFactory(Log.Logger);
        // Bridges Serilog into Microsoft.Extensions.Logging so that host code can take a plain
        // ILogger.
        Logger = loggerFactory.CreateLogger<OeApp>();
    }

    /// <summary>
    ///     Applies framework-agnostic phase customizations to lifecycle executor.
    ///     Handles custom phases, disabled phases, and phase replacements.
    /// </summary>
    protected virtual void ApplyPhaseCustomizations(LifecycleOptions options)
    {
        // Add custom phases
        foreach (var customPhase in options.CustomPhases)
        {
            // Custom phases are added before removals and replacements, so a disabled or replaced
            // name can also match a custom phase.
            LifecycleExecutor.AddPhase(customPhase);
            Logger.LogDebug("➕ Added custom phase: {PhaseName} (Order: {Order})",
                customPhase.Name, customPhase.Order);
        }

        // Remove disabled phases
        foreach (var phaseName in options.DisabledPhases)
        {
            // A name with no matching phase is silently skipped; only real removals are logged.
            if (LifecycleExecutor.RemovePhase(phaseName) > 0)
            {
                Logger.LogDebug("➖ Disabled phase: {PhaseName}", phaseName);
            }
        }

        // Apply phase replacements
        foreach (var (phaseName, replacement) in options.PhaseReplacements)
        {
            if (LifecycleExecutor.ReplacePhase(phaseName, replacement))
            {
                Logger.LogDebug("🔄 Replaced phase: {PhaseName} with {NewPhaseName}",
                    phaseName, replacement.Name);
            }
        }
    }

    /// <summary>
    ///     Gracefully shuts down the application with timeout protection.
    ///     Can be overridden by subclasses for framework-specific cleanup.
    /// </summary>
    protected virtual async Task ShutdownAsync()
    {
        Logger.LogInformation("🛑 Shutting down application...");

        try
        {
            // Skipped if cancellation was already requested, so a second cancel is never
            // attempted.
            if (!_applicationCts.IsCancellationRequested)
            {
                _applicationCts.Cancel();
                Logger.LogDebug("🔔 Application cancellation signaled");
            }

            // The 10-second limit applies only to ExecuteShutdownAsync; it is independent of the
            // already cancelled application token.
            using var shutdownCts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
            await LifecycleExecutor.ExecuteShutdownAsync(LifecycleContext, shutdownCts.Token);

            Logger.LogInformation("✅ Shutdown completed successfully");
        }
        catch (OperationCanceledException)
        {
            // Any OperationCanceledException lands here, including ones thrown by a shutdown phase
            // itself, not only the 10-second timeout.
            Logger.LogWarning("⚠️ Shutdown timeout (10 seconds) - forcing termination");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "❌ Error during shutdown");
        }
        finally
        {
            try
            {
                // Disposed even after a failed or timed-out shutdown; RunAsync is therefore
                // single-use per instance, because the source cannot be used again.
                _applicationCts?.Dispose();
                Logger.LogDebug("🧹 Application cancellation token disposed");
            }
            catch (ObjectDisposedException)
            {
                // Already disposed, ignore
            }
        }
    }

    /// <summary>
    ///     Handles TorroZo-specific lifecycle exceptions with context information.
    ///     Can be overridden by subclasses for framework-specific error handling.
    /// </summary>
    protected virtual async Task HandleLifecycleExceptionAsync(TorroZoLifecycleException ex)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    ///     Handles unexpected exceptions with graceful degradation.
    ///     Can be overridden by subclasses for framework-specific exception handling.
    /// </summary>
    protected virtual async Task HandleUnexpectedExceptionAsync(Exception ex)
    {
        await Task.CompletedTask;
    }

    #endregion
}
