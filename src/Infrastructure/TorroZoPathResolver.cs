using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Infrastructure;

/// <summary>
/// Resolves an application's paths against its host environment; handed to AppConfig
/// constructors.
/// </summary>
public class TorroZoPathResolver
{
    private readonly IHostEnvironment _environment;
    private readonly ILogger _logger;
    private readonly string _appIdentifier;

    /// <summary>
    /// A null identifier falls back to the environment's application name.
    /// </summary>
    public TorroZoPathResolver(IHostEnvironment environment, ILogger logger, string? appIdentifier)
    {
        _environment = environment;
        _logger = logger;
        _appIdentifier = appIdentifier ?? environment.ApplicationName;
    }
}
