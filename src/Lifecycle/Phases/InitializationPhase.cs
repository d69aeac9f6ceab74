using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Lifecycle.Phases;

/// <summary>
/// Last standard phase; bootstrap providers run through InitOeApp once the host is built.
/// </summary>
public class InitializationPhase : ILifecyclePhase
{
    public string Name => "Initialization";
    public int Order => 300;

    public Task ExecuteAsync(LifecycleContext context, CancellationToken cancellationToken)
    {
        context.Logger?.LogDebug("🔧 Initialization of {ApplicationName} runs its bootstrap providers after the host build",
            context.ApplicationName);
        return Task.CompletedTask;
    }

    public Task ShutdownAsync(LifecycleContext context, CancellationToken cancellationToken) => Task.CompletedTask;
}
