using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Bootstrap;

/// <summary>
/// Runs the registered bootstrap providers by ascending Priority.
/// </summary>
public class BootstrapOrchestrator
{
    private readonly ILogger<BootstrapOrchestrator> _logger;
    private readonly List<IBootstrapProvider> _providers;

    public BootstrapOrchestrator(IEnumerable<IBootstrapProvider> providers, ILogger<BootstrapOrchestrator> logger)
    {
        _providers = providers.OrderBy(p => p.Priority).ToList();
        _logger = logger;
    }

    /// <summary>
    /// Runs each provider whose ShouldInitializeAsync says so; an exception stops the run.
    /// </summary>
    public async Task InitializeAsync()
    {
        _logger.LogInformation("🚀 Running {Count} bootstrap provider(s)", _providers.Count);
        foreach (var provider in _providers)
        {
            if (!await provider.ShouldInitializeAsync())
            {
                _logger.LogDebug("⏭️ Bootstrap provider {Provider} skipped", provider.GetType().Name);
                continue;
            }

            _logger.LogInformation("🔧 Running bootstrap provider {Provider} (Priority: {Priority})",
                provider.GetType().Name, provider.Priority);
            await provider.InitializeAsync();
        }

        _logger.LogInformation("✅ Bootstrap providers completed");
    }

    /// <summary>
    /// The registered providers in the order they run.
    /// </summary>
    public List<BootstrapProviderInfo> GetProviderInformation()
        => _providers.Select(p => new BootstrapProviderInfo(p.GetType().Name, p.Priority, p.ConfigurationFileName)).ToList();
}
