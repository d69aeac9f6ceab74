using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Lifecycle;

/// <summary>
/// Master application lifetime coordinator that integrates with TorroZo's phase-based lifecycle management.
/// Provides centralized shutdown coordination and background service orchestration.
/// </summary>
public class TorroZoApplicationLifetime : IHostedService, IOEliteService
{
    private readonly ILogger<TorroZoApplicationLifetime> _logger;
    private readonly IServiceProvider _serviceProvider;
    private readonly IHostApplicationLifetime _hostLifetime;
    
    private readonly List<IHostedService> _hostedServices = new();
    private readonly CancellationTokenSource _masterCancellationSource = new();
    private readonly List<IOEliteShutdownAware> _shutdownAwareServices = new();
    
    public TorroZoApplicationLifetime(
        ILogger<TorroZoApplicationLifetime> logger,
        IServiceProvider serviceProvider,
        IHostApplicationLifetime hostLifetime)
    {
        _logger = logger;
        _serviceProvider = serviceProvider;
        _hostLifetime = hostLifetime;
    }

    /// <summary>
    /// Starts the application lifetime coordination.
    /// This service doesn't start itself but coordinates with the phase-based lifecycle.
    /// </summary>
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("🚀 TorroZoApplicationLifetime starting...");
        
        // Register for host application stopping events
        _hostLifetime.ApplicationStopping.Register(() =>
        {
            _logger.LogInformation("🛑 Application stopping - initiating graceful shutdown...");
            // The master token is cancelled when the host begins stopping, before StopAsync runs,
            // so holders of GetApplicationCancellationToken see cancellation first.
            SafeCancelToken();
        });
        
        // Discover shutdown-aware services
        await DiscoverShutdownAwareServices();
        
        _logger.LogInformation("✅ TorroZoApplicationLifetime started successfully");
    }

    /// <summary>
    /// Performs master application shutdown coordination.
    /// Called automatically by Host.StopAsync() with timeout protection.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("🧹 TorroZoApplicationLifetime stopping - coordinating shutdown...");
        
        try
        {
            // Create timeout cancellation
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // The 10-second cap applies even when the host gives a longer stop timeout; the linked
            // token still ends early if the host cancels first.
            timeoutCts.CancelAfter(TimeSpan.FromSeconds(10)); // 10 second timeout

            // Phase 1: Notify shutdown-aware services
            await NotifyShutdownAwareServices(timeoutCts.Token);

            // Phase 2: Wait for registered hosted services
            await WaitForHostedServicesToComplete(timeoutCts.Token);

            _logger.LogInformation("✅ Graceful shutdown completed successfully");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("⚠️ Shutdown timeout reached - forcing termination");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "❌ Error during graceful shutdown");
        }
        finally
        {
            // Clean up resources
            SafeDisposeCancellationSource();
        }
    }

    /// <summary>
    /// Gets the master cancellation token for application-wide shutdown coordination.
    /// </summary>
    public CancellationToken GetApplicationCancellationToken()
    {
        return _masterCancellationSource.Token;
    }

    /// <summary>
    /// Discovers services that implement IOEliteShutdownAware for coordinated shutdown.
    /// </summary>
    private async Task DiscoverShutdownAwareServices()
    {
        // Discover shutdown-aware services
        var shutdownAwareServices = _serviceProvider.GetServices<IOEliteShutdownAware>();
        // Services are resolved once at start; later registrations are never notified.
        _shutdownAwareServices.AddRange(shutdownAwareServices);

        // Discover registered hosted services (excluding this one)
        var hostedServices = _serviceProvider.GetServices<IHostedService>()
            .Where(s => s != this);
        _hostedServices.AddRange(hostedServices);

        _logger.LogInformation(
            "📋 Discovered {ShutdownAwareCount} shutdown-aware services and {HostedServiceCount} hosted services",
            _shutdownAwareServices.Count, _hostedServices.Count);
    }

    /// <summary>
    /// Notifies all shutdown-aware services that shutdown is beginning.
    /// Provides them with time to prepare for graceful termination.
    /// </summary>
    private async Task NotifyShutdownAwareServices(CancellationToken cancellationToken)
    {
        if (!_shutdownAwareServices.Any())
        {
            return;
        }

        _logger.LogInformation("📢 Notifying {Count} shutdown-aware services...", _shutdownAwareServices.Count);

        // Select is lazy; WhenAll starts every preparation at once, and each one's errors are
        // logged and swallowed inside its own task.
        var preparationTasks = _shutdownAwareServices.Select(async service =>
        {
            try
            {
                await service.PrepareForShutdownAsync(cancellationToken);
                _logger.LogDebug("✅ {ServiceType} prepared for shutdown", service.GetType().Name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ {ServiceType} failed to prepare for shutdown", service.GetType().Name);
            }
        });

        // Wait for all services to prepare with timeout
        try
        {
            // The 2-second wait is an overall cap on top of the 10-second token; if the token
            // fires first, OperationCanceledException propagates to StopAsync instead of being
            // caught here.
            await Task.WhenAll(preparationTasks).WaitAsync(TimeSpan.FromSeconds(2), cancellationToken);
        }
        catch (TimeoutException)
        {
            _logger.LogWarning("⚠️ Some services did not complete shutdown preparation within timeout");
        }
    }

    /// <summary>
    /// Waits for registered hosted services to complete their shutdown.
    /// </summary>
    private async Task WaitForHostedServicesToComplete(CancellationToken cancellationToken)
    {
        if (!_hostedServices.Any())
        {
            return;
        }

        _logger.LogInformation("⏳ Waiting for {Count} hosted services to complete...", _hostedServices.Count);

        // Give hosted services time to complete their shutdown
        // This is more of a grace period since IHostedService.StopAsync is already being called by the host
        try
        {
            // This delay is a fixed wait with no real link to the other services; it takes the
            // full 6 seconds unless the token cancels first, so it adds up to 6 seconds to every
            // stop.
            await Task.Delay(TimeSpan.FromSeconds(6), cancellationToken);
            _logger.LogInformation("✅ Hosted services shutdown grace period completed");
        }
        catch (OperationCanceledException)
        {
            _logger.LogWarning("⚠️ Hosted services shutdown timeout reached");
        }
    }

    /// <summary>
    /// Manual initialization for scenarios where this service is registered but not auto-started.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogDebug("🔧 TorroZoApplicationLifetime initialized via bootstrap");
    }

    /// <summary>
    /// Safely cancels the master cancellation token, handling cases where it's already disposed.
    /// </summary>
    private void SafeCancelToken()
    {
        try
        {
            // The check avoids cancelling twice when the stopping callback fires more than once.
            if (!_masterCancellationSource.IsCancellationRequested)
            {
                _masterCancellationSource.Cancel();
                _logger.LogDebug("✅ Master cancellation token cancelled safely");
            }
        }
        catch (ObjectDisposedException)
        {
            _logger.LogDebug("⚠️ Attempted to cancel already disposed cancellation token source - ignoring");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ Error during safe token cancellation");
        }
    }

    /// <summary>
    /// Safely disposes the master cancellation token source, handling cases where it's already disposed.
    /// </summary>
    private void SafeDisposeCancellationSource()
    {
        try
        {
            // After disposal, GetApplicationCancellationToken throws ObjectDisposedException, and
            // a late stopping callback takes the disposed path in SafeCancelToken.
            _masterCancellationSource?.Dispose();
            _logger.LogDebug("✅ Master cancellation token source disposed safely");
        }
        catch (ObjectDisposedException)
        {
            _logger.LogDebug("⚠️ Attempted to dispose already disposed cancellation token source - ignoring");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "⚠️ Error during safe cancellation source disposal");
        }
    }
}
