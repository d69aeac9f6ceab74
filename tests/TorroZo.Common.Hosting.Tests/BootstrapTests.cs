/*
 * Tests that InitOeApp finds bootstrap providers, lists them by ascending priority and runs those
 * whose ShouldInitializeAsync returns true. The three providers share JournalProvider, which
 * records its file name and the loaded Value in a BootstrapJournal, and runs only when a journal
 * is injected. Run builds a host on a temporary content root that has a base early.json and a
 * Staging override under configs/.dev, so the environment name chooses which file loads.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Bootstrap;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

/// <summary>
/// What the tests' bootstrap providers did; registered only by the bootstrap tests.
/// </summary>
public class BootstrapJournal
{
    public List<string> Runs { get; } = [];
}

public record ProviderSettings(string Value);

/// <summary>
/// Runs only where a journal is registered, writing the settings it loaded.
/// </summary>
public abstract class JournalProvider(ILogger logger, IHostEnvironment environment, BootstrapJournal? journal, string file, int priority)
    : BootstrapProviderBase(logger, environment, Path.Combine(environment.ContentRootPath, "configs"))
{
    public override string ConfigurationFileName => file;
    public override int Priority => priority;
    /// <summary>
    /// A null journal means the container had none registered, so the provider declines to run.
    /// </summary>
    public override Task<bool> ShouldInitializeAsync() => Task.FromResult(journal is not null);

    /// <summary>
    /// Records "file:value", with "none" when nothing or no Value loads. For example, late.json has
    /// no file, giving "late.json:none".
    /// </summary>
    public override async Task InitializeAsync()
        => journal!.Runs.Add($"{file}:{(await LoadConfigurationAsync<ProviderSettings>())?.Value ?? "none"}");
}

public class LateProvider(ILogger<LateProvider> logger, IHostEnvironment environment, BootstrapJournal? journal = null)
    : JournalProvider(logger, environment, journal, "late.json", 20);

public class EarlyProvider(ILogger<EarlyProvider> logger, IHostEnvironment environment, BootstrapJournal? journal = null)
    : JournalProvider(logger, environment, journal, "early.json", 10);

/// <summary>
/// Always passes a null journal, so it is discovered but never runs.
/// </summary>
public class SkippedProvider(ILogger<SkippedProvider> logger, IHostEnvironment environment)
    : JournalProvider(logger, environment, null, "skipped.json", 5);

public class BootstrapTests
{
    private static async Task<(BootstrapJournal Journal, IHost Host)> Run(string environmentName)
    {
        var root = Path.Combine(Path.GetTempPath(), "torrozo-bootstrap-" + Guid.NewGuid().ToString("N"));
        // Only the Staging override folder exists, so any other environment falls back to the base
        // file.
        Directory.CreateDirectory(Path.Combine(root, "configs", ".dev", "Staging"));
        File.WriteAllText(Path.Combine(root, "configs", "early.json"), """{"value": "base"}""");
        File.WriteAllText(Path.Combine(root, "configs", ".dev", "Staging", "early.json"), """{"value": "staging"}""");
        var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings
        {
            DisableDefaults = true, ContentRootPath = root, EnvironmentName = environmentName
        });
        var journal = new BootstrapJournal();
        // Registering the journal is what makes EarlyProvider and LateProvider run.
        builder.Services.AddOeApp(builder.Configuration, new PlainAppConfig()).AddSingleton(journal);
        var host = builder.Build();
        await host.InitOeApp<TestConsoleAppConfig>();
        // The files are read only during InitOeApp, so the workspace can go before the asserts.
        Directory.Delete(root, recursive: true);
        return (journal, host);
    }

    [Fact]
    public async Task InitOeApp_runs_the_discovered_providers_by_priority_when_they_ask_to()
    {
        var (journal, host) = await Run("Staging");
        using (host)
        {
            Assert.Equal(["early.json:staging", "late.json:none"], journal.Runs);
            // Discovery lists every provider, including the skipped one, by priority 5, 10, 20.
            Assert.Equal(["SkippedProvider", "EarlyProvider", "LateProvider"],
                host.Services.GetBootstrapProviders().Select(p => p.Name));
        }
    }

    [Fact]
    public async Task A_provider_loads_its_base_settings_without_an_environment_override()
    {
        var (journal, host) = await Run("Production");
        host.Dispose();

        Assert.Equal("early.json:base", journal.Runs[0]);
    }
}
