using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Hosting.Infrastructure;
using TorroZo.Restme.Abstractions;

namespace TorroZo.Common.Infrastructure;

/// <summary>
/// Base of an application's AppConfig, built from the whole configuration as JSON. A derived
/// config sets AppType and, when it has one, DbCentreFullClassName.
/// </summary>
public abstract class BaseAppConfig : IAppConfig
{
    /// <summary>
    /// The application's type, read by AppConfigExtensions.GetAppType.
    /// </summary>
    protected OeAppType AppType = OeAppType.Platform;

    /// <summary>
    /// Reads torrozo:data:redis, torrozo:messages:queue and torrozo:storage from the JSON; each
    /// provider setting stays null when its key is absent.
    /// </summary>
    protected BaseAppConfig(string json, ILogger logger, TorroZoPathResolver pathResolver)
    {
        Logger = logger;
        Configuration = new ConfigurationBuilder()
            .AddJsonStream(new MemoryStream(Encoding.UTF8.GetBytes(json)))
            .Build();

        var redis = Configuration["torrozo:data:redis"];
        DataConfig = new DataConfig { RedisConnectionString = redis };
        Cache = redis is null ? null : new ProviderConfig(new RedisCacheProvider(redis));
        var queue = ReadSetting("torrozo:messages:queue");
        Queue = queue is null ? null : new ProviderConfig(new MemoryQueueProvider(queue));
        var storage = ReadSetting("torrozo:storage");
        Storage = storage is null ? null : new ProviderConfig(new FileStorageProvider(storage));
    }

    /// <summary>The configuration this AppConfig was built from.</summary>
    protected IConfiguration Configuration { get; }

    public ILogger? Logger { get; }
    public ProviderConfig? Cache { get; }
    public ProviderConfig? Queue { get; }
    public ProviderConfig? Storage { get; }
    public virtual string? DbCentreFullClassName => null;
    public DataConfig? DataConfig { get; }

    /// <summary>
    /// A plain value as it is; a section as its JSON.
    /// </summary>
    private string? ReadSetting(string key)
    {
        var section = Configuration.GetSection(key);
        return section.Value ?? (section.Exists() ? Configuration.ToJson(key) : null);
    }
}
