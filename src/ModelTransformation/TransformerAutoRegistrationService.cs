using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Services.ModelTransformation;

namespace TorroZo.Common.Hosting.ModelTransformation;

/// <summary>
/// Hosted service that automatically discovers and registers model transformers on application startup.
/// This ensures transformers are available immediately when the application is ready to handle requests.
/// </summary>
public class TransformerAutoRegistrationService : IHostedService, IOEliteService
{
    private readonly TransformerDiscoveryOptions _discoveryOptions;
    private readonly ITransformerDiscoveryService _discoveryService;
    private readonly ILogger<TransformerAutoRegistrationService> _logger;
    private readonly IModelTransformationService _transformationService;

    /// <summary>
    /// Initializes a new instance of the TransformerAutoRegistrationService.
    /// </summary>
    /// <param name="transformationService">The model transformation service</param>
    /// <param name="discoveryService">The transformer discovery service</param>
    /// <param name="discoveryOptions">Options to configure discovery behavior</param>
    /// <param name="logger">Logger for registration activities</param>
    public TransformerAutoRegistrationService(
        IModelTransformationService transformationService,
        ITransformerDiscoveryService discoveryService,
        TransformerDiscoveryOptions discoveryOptions,
        ILogger<TransformerAutoRegistrationService> logger)
    {
        _transformationService = transformationService;
        _discoveryService = discoveryService;
        _discoveryOptions = discoveryOptions;
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("Starting automatic transformer discovery and registration...");

        try
        {
            // Measured with wall-clock UtcNow, so the logged duration can be skewed if the system
            // clock changes during discovery.
            var startTime = DateTime.UtcNow;
            // Discover and register all transformer types
            await _discoveryService.DiscoverAndRegisterTransformersAsync(_transformationService, _discoveryOptions);

            var elapsed = DateTime.UtcNow - startTime;
            // cancellationToken is not passed to discovery, so host startup cancellation does not
            // stop it.
            _logger.LogInformation("Transformer auto-registration completed in {ElapsedMs}ms",
                elapsed.TotalMilliseconds);
        }
        catch (Exception ex)
        {
            // Swallowed on purpose: StartAsync completes normally, so host startup continues even
            // when discovery fails.
            _logger.LogError(ex, "Failed to auto-register transformers during startup");
            // Don't throw here - we want the application to continue even if transformer discovery fails
            // The transformation service will still work, just without auto-discovered transformers
        }
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogDebug("Stopping transformer auto-registration service");
        return Task.CompletedTask;
    }
}
