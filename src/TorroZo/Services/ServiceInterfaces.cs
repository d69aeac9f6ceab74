namespace TorroZo.Services;

/// <summary>
/// Marks a service that the automatic DI registration picks up (Scoped unless a scoping
/// interface says otherwise).
/// </summary>
public interface IOEliteService
{
}

/// <summary>
/// Registers the implementing service as a singleton.
/// </summary>
public interface ISingletonService
{
}

/// <summary>
/// Registers the implementing service as scoped.
/// </summary>
public interface IScopedService
{
}

/// <summary>
/// Registers the implementing service as transient.
/// </summary>
public interface ITransientService
{
}

/// <summary>
/// Keeps the implementing type out of the automatic DI registration.
/// </summary>
public interface IDisableAssemblyLoad
{
}

/// <summary>
/// A service that TorroZoApplicationLifetime asks to prepare when the application stops.
/// </summary>
public interface IOEliteShutdownAware
{
    /// <summary>
    /// Called once when shutdown begins.
    /// </summary>
    Task PrepareForShutdownAsync(CancellationToken cancellationToken);
}
