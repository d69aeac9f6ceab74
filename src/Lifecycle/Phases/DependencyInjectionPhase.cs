using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Bootstrap;

namespace TorroZo.Common.Hosting.Lifecycle.Phases;

/// <summary>
/// Second standard phase; carries the DI options that the host build hands to
/// AddTorroZoDependencyInjections.
/// </summary>
public class DependencyInjectionPhase : ILifecyclePhase
{
    public string Name => "DependencyInjection";
    public int Order => 200;

    /// <summary>
    /// Options for the automatic DI registration.
    /// </summary>
    public Action<TorroZoDependencyInjectionOptions>? DependencyInjectionOptions { get; set; }

    public Task ExecuteAsync(LifecycleContext context, CancellationToken cancellationToken)
    {
        context.Logger?.LogDebug("🔧 Dependency injection options {State}",
            DependencyInjectionOptions is null ? "default" : "customised");
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(LifecycleContext context, CancellationToken cancellationToken) => Task.CompletedTask;
}
