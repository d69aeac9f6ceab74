/*
 * Checks that ConfigureOeApp assembles configuration in layers: a base JSON file under configs, an
 * override file under configs/.dev/<environment>, and then environment variables. String values
 * may use ${VAR} and ${VAR:-default} expansion. The resulting config object, and the peer
 * profiles, are registered as service instances. Each test builds a disposable TempWorkspace of
 * files and process environment variables. The "Process" collection keeps these tests from running
 * in parallel with others in that collection, which matters because they change process-wide
 * variables.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Configuration;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

[Collection("Process")]
public class SettingsTests
{
    private const string BaseSettings = """
        {"AllowedHosts": "*", "tzt": {"layer": "base", "fromDev": "base", "fromEnv": "base",
                 "expanded": "${TZT_VALUE}", "defaulted": "${TZT_MISSING:-fallback}", "hook": "${TZT_UNSET}"}}
        """;

    /// <summary>
    /// Takes the last descriptor for T, so a later registration wins, and reads
    /// ImplementationInstance, so it only suits services registered as ready-made instances.
    /// </summary>
    private static T Registered<T>(IHostApplicationBuilder builder)
        => (T)builder.Services.Last(d => d.ServiceType == typeof(T)).ImplementationInstance!;

    [Fact]
    public void ConfigureOeApp_layers_base_environment_file_and_variables_with_expansion()
    {
        // Precedence is traced per key: fromDev is overridden by the Staging file, while fromEnv
        // is overridden again by TZT__FROMENV, whose double underscore maps to the "tzt:fromEnv"
        // section path.
        using var workspace = new TempWorkspace()
            .Write("configs/appsettings.init.json", BaseSettings)
            .Write("configs/.dev/Staging/appsettings.init.json", """{"tzt": {"fromDev": "dev", "fromEnv": "dev"}}""")
            .Set("DOTNET_ENVIRONMENT", "Staging")
            .Set("TZT__FROMENV", "env")
            .Set("TZT_VALUE", "from variable");
        var builder = Host.CreateApplicationBuilder();

        builder.ConfigureOeApp<TestConsoleAppConfig>();

        var config = Registered<TestConsoleAppConfig>(builder);
        Assert.Equal("base", config["tzt:layer"]);
        Assert.Equal("*", config["AllowedHosts"]);
        Assert.Equal("dev", config["tzt:fromDev"]);
        Assert.Equal("env", config["tzt:fromEnv"]);
        Assert.Equal("from variable", config["tzt:expanded"]);
        Assert.Equal("fallback", config["tzt:defaulted"]);
        // A placeholder with no value and no default resolves to null and produces exactly one
        // warning that quotes the placeholder.
        Assert.Null(config["tzt:hook"]);
        var warning = Assert.Single(config.Warnings);
        Assert.Contains("${TZT_UNSET}", warning);
    }

    [Fact]
    public void ConfigureOeApp_fails_without_the_base_file()
    {
        using var workspace = new TempWorkspace();
        // With an empty workspace the base appsettings.init.json is absent, and that is a hard
        // failure rather than an empty configuration.
        Assert.Throws<FileNotFoundException>(() => Host.CreateApplicationBuilder().ConfigureOeApp<TestConsoleAppConfig>());
    }

    [Fact]
    public void ConfigureOeAppWithConfig_reads_the_content_root_and_registers_config_and_peers()
    {
        using var workspace = new TempWorkspace().Set("TORROZO_PROFILE", "mock-peers");
        // The files sit under app/, and only that folder is passed as ContentRootPath, so finding
        // them shows lookup is relative to the content root.
        var contentRoot = Path.Combine(workspace.Root, "app");
        workspace.Write("app/configs/appsettings.init.json", BaseSettings)
            .Write("app/configs/peer-registry.yml", PeerProfilesTests.Registry);
        var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = contentRoot });

        var config = builder.ConfigureOeAppWithConfig<TestConsoleAppConfig>();

        Assert.Equal("base", config["tzt:layer"]);
        Assert.Same(config, Registered<TestConsoleAppConfig>(builder));
        var peers = Registered<PeerIntegrationProfiles>(builder);
        // TORROZO_PROFILE selects the profile reported for the "ledger" peer defined in the
        // registry file.
        Assert.Equal("mock-peers", peers.GetPeer("ledger").Profile);
    }
}
