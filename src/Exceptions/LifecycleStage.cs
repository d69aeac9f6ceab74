namespace TorroZo.Common.Hosting.Exceptions;

/// <summary>
/// Stage of the application lifecycle in which an error occurred.
/// </summary>
public enum LifecycleStage
{
    Startup,
    Shutdown
}
