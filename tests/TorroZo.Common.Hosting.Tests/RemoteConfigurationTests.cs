/*
 * Tests the Kortex and Orion remote configuration services against a ConfigServer run in-process
 * on a free loopback port. ConfigServerFixture starts one server per test class with a settings
 * file, a client secret and JWT settings. BuildHost makes a host without defaults from in-memory
 * settings and a service registration callback. Each service fetches once at start, with one
 * attempt and no retry delay. On success it merges the remote values under torrozo:, and on
 * failure it keeps the local configuration and counts the failure. The JWT key and issuer come
 * from the server and are cached. Otherwise they fall back to local settings, and for the issuer
 * to a fixed default.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Stubs.ConfigServer;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

/// <summary>
/// The stand-in configuration server on a free loopback port.
/// </summary>
public sealed class ConfigServerFixture : IAsyncLifetime
{
    private readonly string _settingsFile = Path.GetTempFileName();

    public WebApplication Server { get; private set; } = null!;
    /// <summary>
    /// Valid only after InitializeAsync has started the server. The tests rely on it giving the
    /// address actually bound for port 0.
    /// </summary>
    public string Url => Server.Urls.First();

    public async Task InitializeAsync()
    {
        await File.WriteAllTextAsync(_settingsFile, """{"feature": {"name": "remote", "hosts": ["a", "b"]}}""");
        // Clients must send clientSecret "right". jwtSecret and issuer are the values the JWT
        // tests expect back.
        Server = ConfigServer.Build(["--urls", "http://127.0.0.1:0", "--clientSecret", "right",
            "--configFile", _settingsFile, "--jwtSecret", "server-key", "--issuer", "server-issuer"]);
        await Server.StartAsync();
    }

    public async Task DisposeAsync()
    {
        await Server.DisposeAsync();
        File.Delete(_settingsFile);
    }
}

public class RemoteConfigurationTests(ConfigServerFixture server) : IClassFixture<ConfigServerFixture>
{
    /// <summary>
    /// Binds port 0 to get a free port and then releases it, so connections to the returned URL are
    /// refused unless something else takes the port meanwhile.
    /// </summary>
    private static string ClosedEndpoint()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    private static IHost BuildHost(Dictionary<string, string?> settings, Action<IServiceCollection> register)
    {
        var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
        builder.Configuration.AddInMemoryCollection(settings);
        register(builder.Services);
        return builder.Build();
    }

    private static IHost BuildKortexHost(string endpoint, string secret, params (string Key, string Value)[] more)
    {
        var settings = new Dictionary<string, string?>
        {
            ["kortex:bootstrap:endpoint"] = endpoint,
            ["kortex:bootstrap:clientSecret"] = secret,
            ["torrozo:local"] = "kept"
        };
        foreach (var (key, value) in more) settings[key] = value;
        return BuildHost(settings, services => services.AddKortexConfiguration(options =>
        {
            // A single attempt with no delay means a failed fetch is counted once and quickly.
            options.MaxRetryAttempts = 1;
            options.BaseRetryDelaySeconds = 0;
        }));
    }

    private static async Task WaitForFirstFetch(Func<bool> done)
    {
        // Polls every 50 ms up to 200 times, about 10 seconds. On timeout it returns quietly and
        // lets the asserts report the failure.
        for (var i = 0; i < 200 && !done(); i++) await Task.Delay(50);
    }

    [Fact]
    public async Task Kortex_fetches_at_start_and_merges_the_remote_values_under_torrozo()
    {
        using var host = BuildKortexHost(server.Url, "right");
        await host.StartAsync();
        var kortex = host.Services.GetKortexConfigurationService()!;
        await WaitForFirstFetch(() => kortex.IsConfigurationLoaded || kortex.ConsecutiveFailures > 0);

        var configuration = kortex.GetConfiguration();
        // Remote feature:name and feature:hosts:1 land under the torrozo: prefix, while the local
        // torrozo:local stays.
        Assert.Equal("remote", configuration["torrozo:feature:name"]);
        Assert.Equal("b", configuration["torrozo:feature:hosts:1"]);
        Assert.Equal("kept", configuration["torrozo:local"]);
        var status = kortex.GetStatus();
        Assert.True(status.IsLoaded && status.IsHealthy);
        Assert.Equal(0, status.ConsecutiveFailures);
        Assert.True(kortex.LastSuccessfulFetch > DateTime.UtcNow.AddMinutes(-1));
        await host.StopAsync();
    }

    /// <summary>
    /// Each row causes one failed fetch: a wrong client secret, a closed port, or bootstrap
    /// disabled. The disabled case also counts as one failure.
    /// </summary>
    [Theory]
    [InlineData(false, "kortex:bootstrap:clientSecret", "wrong")]
    [InlineData(true, "kortex:bootstrap:clientSecret", "right")]
    [InlineData(false, "kortex:bootstrap:enabled", "false")]
    public async Task Kortex_keeps_the_local_configuration_and_counts_a_failed_fetch(
        bool serverDown, string key, string value)
    {
        using var host = BuildKortexHost(serverDown ? ClosedEndpoint() : server.Url, "right", (key, value));
        await host.StartAsync();
        var kortex = host.Services.GetKortexConfigurationService()!;
        await WaitForFirstFetch(() => kortex.IsConfigurationLoaded || kortex.ConsecutiveFailures > 0);

        Assert.False(kortex.IsConfigurationLoaded);
        Assert.Equal(1, kortex.ConsecutiveFailures);
        Assert.Equal("kept", kortex.GetConfiguration()["torrozo:local"]);
        Assert.Null(kortex.GetConfiguration()["torrozo:feature:name"]);
        await host.StopAsync();
    }

    [Fact]
    public async Task Kortex_gets_the_jwt_key_and_issuer_from_the_server_and_caches_them()
    {
        using var host = BuildKortexHost(server.Url, "right");
        // The host is not started; the JWT settings are fetched on demand.
        var kortex = host.Services.GetKortexConfigurationService()!;

        Assert.Equal("server-key", await kortex.GetJwtSigningKeyAsync());
        // Changing the server's secret after the first call shows the second call uses the cached
        // key. The finally block restores it because every test in the class shares the fixture.
        server.Server.Configuration["jwtSecret"] = "rotated-key";
        try
        {
            Assert.Equal("server-key", await kortex.GetJwtSigningKeyAsync());
            Assert.Equal("server-issuer", await kortex.GetJwtIssuerAsync());
        }
        finally
        {
            server.Server.Configuration["jwtSecret"] = "server-key";
        }
    }

    [Fact]
    public async Task Kortex_jwt_falls_back_to_local_keys_when_the_server_cannot_give_them()
    {
        // The server cannot be reached, so both values come from the local keys.
        using var withLocal = BuildKortexHost(ClosedEndpoint(), "right",
            ("torrozo:authentication:jwtSecret", "local-key"), ("Authentication:Issuer", "local-issuer"));
        var kortex = withLocal.Services.GetKortexConfigurationService()!;
        Assert.Equal("local-key", await kortex.GetJwtSigningKeyAsync());
        Assert.Equal("local-issuer", await kortex.GetJwtIssuerAsync());

        // A wrong secret with no local key makes the key fail, while the issuer falls back to
        // torrozo-platform.
        using var withoutLocal = BuildKortexHost(server.Url, "wrong");
        var refused = withoutLocal.Services.GetKortexConfigurationService()!;
        await Assert.ThrowsAsync<InvalidOperationException>(refused.GetJwtSigningKeyAsync);
        Assert.Equal("torrozo-platform", await refused.GetJwtIssuerAsync());
    }

    /// <summary>
    /// Orion reads its server from torrozo:platform:orionServer and its secret from
    /// orion:bootstrap:clientSecret. Its options are a singleton, and it is registered only as a
    /// hosted service.
    /// </summary>
    private IHost BuildOrionHost(string secret) => BuildHost(new Dictionary<string, string?>
    {
        ["torrozo:platform:orionServer"] = server.Url,
        ["orion:bootstrap:clientSecret"] = secret
    }, services => services
        .AddSingleton(new OrionConfigurationOptions { MaxRetryAttempts = 1, BaseRetryDelaySeconds = 0 })
        .AddHostedService<OrionConfigurationService>());

    [Fact]
    public async Task Orion_fetches_merges_and_gets_the_jwt_settings_with_its_own_keys()
    {
        using var host = BuildOrionHost("right");
        await host.StartAsync();
        // Found among the hosted services because that is its only registration.
        var orion = host.Services.GetServices<IHostedService>().OfType<OrionConfigurationService>().Single();
        await WaitForFirstFetch(() => orion.IsConfigurationLoaded || orion.ConsecutiveFailures > 0);

        Assert.True(orion.GetStatus().IsLoaded);
        Assert.Equal("remote", orion.GetConfiguration()["torrozo:feature:name"]);
        Assert.Equal("server-key", await orion.GetJwtSigningKeyAsync());
        Assert.Equal("server-issuer", await orion.GetJwtIssuerAsync());
        await host.StopAsync();
    }
}
