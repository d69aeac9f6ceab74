using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Lifecycle;

/// <summary>
/// State of an application that its lifecycle phases share.
/// </summary>
public class LifecycleContext
{
    public IConfiguration? Configuration { get; set; }
    public ILogger? Logger { get; set; }
    public OeAppType AppType { get; set; }
    public string ApplicationName { get; set; } = string.Empty;
    public string[] Args { get; set; } = [];

    /// <summary>
    /// The host's services, once the host is built.
    /// </summary>
    public IServiceProvider? ServiceProvider { get; set; }

    /// <summary>
    /// Token that is cancelled when the application shuts down.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Application-specific objects, such as the host builder under "Builder".
    /// </summary>
    public Dictionary<string, object> Data { get; } = new();

    /// <summary>
    /// Returns the object stored under the key; throws KeyNotFoundException when there is none.
    /// </summary>
    public T GetData<T>(string key) => (T)Data[key];
}
