using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Lifecycle.Phases;

/// <summary>
/// First standard phase; the settings themselves are layered when the host is built.
/// </summary>
public class ConfigurationPhase : ILifecyclePhase
{
    public string Name => "Configuration";
    public int Order => 100;

    public Task ExecuteAsync(LifecycleContext context, CancellationToken cancellationToken)
    {
        context.Logger?.LogDebug("🔧 Configuration for {ApplicationName} is layered when the host is built",
            context.ApplicationName);
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(LifecycleContext context, CancellationToken cancellationToken) => Task.CompletedTask;
}
