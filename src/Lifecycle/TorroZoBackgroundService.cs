using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Lifecycle;

/// <summary>
/// Background service of the TorroZo hosting library: runs ExecuteServiceAsync until the host
/// stops.
/// </summary>
public abstract class TorroZoBackgroundService : BackgroundService
{
    protected TorroZoBackgroundService(ILogger logger)
    {
        Logger = logger;
    }

    /// <summary>
    /// Logger of the service.
    /// </summary>
    protected ILogger Logger { get; }

    /// <summary>
    /// The service's work; the token is cancelled when the host stops.
    /// </summary>
    protected abstract Task ExecuteServiceAsync(CancellationToken cancellationToken);

    /// <inheritdoc />
    protected override Task ExecuteAsync(CancellationToken stoppingToken) => ExecuteServiceAsync(stoppingToken);
}
