/*
 * Tests AddOeApp, which registers an IAppConfig and the services it configures into a service
 * collection. A plain IAppConfig with a recording logger drives each case. Configured providers
 * are registered as given, and a queue config with a null provider is skipped with a warning. A
 * Redis connection string selects the Redis distributed cache; without one, the memory cache
 * serves as both caches. A named DbCentre class resolves both as itself and as DbCentre. A null
 * cache provider, a provider of the wrong kind, an unknown class or a centre whose constructor
 * throws must make AddOeApp throw.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Caching.StackExchangeRedis;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Infrastructure;
using TorroZo.Restme.Abstractions;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.Management;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

public class PlainAppConfig : IAppConfig
{
    /// <summary>
    /// A RecordingLogger, so a test can cast it back and read the warnings AddOeApp wrote.
    /// </summary>
    public ILogger? Logger { get; } = new RecordingLogger();
    public ProviderConfig? Cache { get; init; }
    public ProviderConfig? Queue { get; init; }
    public ProviderConfig? Storage { get; init; }
    public string? DbCentreFullClassName { get; init; }
    public DataConfig? DataConfig { get; init; }
}

public class TestDbCentre : MongoDbCentre
{
    public TestDbCentre(IAppConfig config)
    {
        // The connection string "broken" makes construction throw, which lets the Unusable data
        // check that a failing DbCentre constructor stops AddOeApp.
        if (config.DataConfig?.RedisConnectionString == "broken") throw new ArgumentException("broken");
    }
}

public class AppServicesTests
{
    /// <summary>
    /// The configuration is empty, so everything registered comes from the IAppConfig alone.
    /// </summary>
    private static ServiceProvider AddOeApp(IAppConfig config)
        => new ServiceCollection().AddOeApp(new ConfigurationBuilder().Build(), config).BuildServiceProvider();

    [Fact]
    public void AddOeApp_registers_the_configured_providers_caches_and_db_centre()
    {
        var config = new PlainAppConfig
        {
            Cache = new ProviderConfig(new RedisCacheProvider("localhost:6379")),
            Storage = new ProviderConfig(new FileStorageProvider("/data")),
            Queue = new ProviderConfig(null),
            DbCentreFullClassName = typeof(TestDbCentre).AssemblyQualifiedName,
            DataConfig = new DataConfig { RedisConnectionString = "localhost:6379" }
        };

        using var services = AddOeApp(config);

        Assert.Same(config, services.GetRequiredService<IAppConfig>());
        // Fresh provider instances are compared, so this passes only if the providers compare by
        // value.
        Assert.Equal(new RedisCacheProvider("localhost:6379"), services.GetRequiredService<ICacheProvider>());
        Assert.Equal(new FileStorageProvider("/data"), services.GetRequiredService<IStorageProvider>());
        Assert.Null(services.GetService<IQueueProvider>());
        Assert.Contains(((RecordingLogger)config.Logger!).Warnings, w => w.StartsWith("Queue provider is not available"));
        Assert.IsAssignableFrom<RedisCache>(services.GetRequiredService<IDistributedCache>());
        Assert.NotNull(services.GetService<IMemoryCache>());
        // The same instance under both types shows DbCentre is served from the concrete
        // registration rather than built a second time.
        Assert.Same(services.GetRequiredService<TestDbCentre>(), services.GetRequiredService<TorroZo.Data.DbCentre>());
        Assert.NotNull(services.GetService<DbBootstrapService>());
    }

    [Fact]
    public void AddOeApp_uses_the_memory_cache_for_both_caches_without_redis()
    {
        using var services = AddOeApp(new PlainAppConfig());

        Assert.IsType<MemoryDistributedCache>(services.GetRequiredService<IDistributedCache>());
        Assert.NotNull(services.GetService<IMemoryCache>());
    }

    /// <summary>
    /// Each config must yield nothing usable. The cases are a null cache provider, a cache provider
    /// given as storage, a class name that does not resolve, and a centre whose constructor throws.
    /// </summary>
    public static TheoryData<PlainAppConfig> Unusable => new()
    {
        new PlainAppConfig { Cache = new ProviderConfig(null) },
        new PlainAppConfig { Storage = new ProviderConfig(new RedisCacheProvider("x")) },
        new PlainAppConfig { DbCentreFullClassName = "No.Such.DbCentre" },
        new PlainAppConfig
        {
            DbCentreFullClassName = typeof(TestDbCentre).AssemblyQualifiedName,
            DataConfig = new DataConfig { RedisConnectionString = "broken" }
        }
    };

    [Theory]
    [MemberData(nameof(Unusable))]
    public void AddOeApp_fails_for_a_configured_provider_or_db_centre_that_yields_none(PlainAppConfig config)
    {
        Assert.Throws<InvalidOperationException>(() => AddOeApp(config));
    }
}
