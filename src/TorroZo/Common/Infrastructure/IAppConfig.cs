using Microsoft.Extensions.Logging;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Common.Infrastructure;

/// <summary>
/// An application's settings as the hosting library reads them.
/// </summary>
public interface IAppConfig
{
    /// <summary>Logger the configuration was built with.</summary>
    ILogger? Logger { get; }

    /// <summary>Cache provider setting (torrozo:data:redis), or null when none is configured.</summary>
    ProviderConfig? Cache { get; }

    /// <summary>Queue provider setting (torrozo:messages:queue), or null when none is configured.</summary>
    ProviderConfig? Queue { get; }

    /// <summary>Storage provider setting (torrozo:storage), or null when none is configured.</summary>
    ProviderConfig? Storage { get; }

    /// <summary>Type name of the application's DbCentre, or null when it has none.</summary>
    string? DbCentreFullClassName { get; }

    /// <summary>Data settings.</summary>
    DataConfig? DataConfig { get; }
}

/// <summary>
/// Data settings of an application.
/// </summary>
public class DataConfig
{
    /// <summary>Redis connection string (torrozo:data:redis), or null when Redis is not configured.</summary>
    public string? RedisConnectionString { get; init; }
}
