namespace TorroZo.Common.Hosting.Lifecycle.Phases;

/// <summary>
/// One step of application startup and shutdown; phases start by ascending Order and shut down in
/// reverse.
/// </summary>
public interface ILifecyclePhase
{
    /// <summary>Name that DisablePhase and ReplacePhase match.</summary>
    string Name { get; }

    /// <summary>Position in the startup sequence.</summary>
    int Order { get; }

    /// <summary>Runs the phase at startup.</summary>
    Task ExecuteAsync(LifecycleContext context, CancellationToken cancellationToken);

    /// <summary>Runs the phase at shutdown.</summary>
    Task ShutdownAsync(LifecycleContext context, CancellationToken cancellationToken);
}
