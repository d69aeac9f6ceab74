/*
 * Runs OeConsoleApp.RunAsync end to end in a temporary workspace. StopWhenStarted, a hosted
 * service added through the builder callback, captures what the app injected and stops the host
 * once it has started, so RunAsync returns. The test then checks the custom phase's start and
 * stop, the bootstrap journal, the DI exclusion, the loaded config, the cancelled application
 * token and that the shutdown-aware singleton was prepared. A second test makes a phase fail at
 * startup and checks that the named log file is written only when file logging is on.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Hosting.Exceptions;
using TorroZo.Common.Hosting.Lifecycle;
using TorroZo.Services;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

/// <summary>
/// Found by the automatic DI registration of every app the tests build.
/// </summary>
public sealed class ShutdownRecorder : IOEliteShutdownAware, IOEliteService, ISingletonService
{
    public bool Prepared { get; private set; }

    public Task PrepareForShutdownAsync(CancellationToken cancellationToken)
    {
        Prepared = true;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Keeps what it was injected with and stops the app once it has started.
/// </summary>
public sealed class StopWhenStarted(
    TestConsoleAppConfig config,
    TorroZoApplicationLifetime lifetime,
    ShutdownRecorder recorder,
    IHostApplicationLifetime host,
    IServiceProvider services) : IHostedService
{
    public TestConsoleAppConfig Config => config;
    public ShutdownRecorder Recorder => recorder;
    public CancellationToken ApplicationToken { get; private set; }
    public bool HasGreeter { get; private set; }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        ApplicationToken = lifetime.GetApplicationCancellationToken();
        // Looks in a scope because Greeter would be registered as scoped. The exclusion option
        // should leave it out entirely.
        HasGreeter = services.CreateScope().ServiceProvider.GetService<Di.Greeter>() is not null;
        // Stopping on ApplicationStarted ends the host right after startup completes, which is
        // what lets RunAsync return.
        host.ApplicationStarted.Register(host.StopApplication);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}

/// <summary>
/// Tests in the "Process" collection run one at a time because they touch process-wide state.
/// </summary>
[Collection("Process")]
public class ConsoleAppTests
{
    [Fact]
    public async Task RunAsync_runs_the_phases_and_the_host_until_it_stops()
    {
        using var workspace = new TempWorkspace()
            .Write("configs/appsettings.init.json", """{"torrozo": {"application": {"name": "demo"}}}""");
        var log = new List<string>();
        StopWhenStarted? stopper = null;
        var journal = new BootstrapJournal();

        // The factory stores the instance it creates, so the test can read it after RunAsync
        // returns.
        await OeConsoleApp.RunAsync<TestConsoleAppConfig>([], "ConsoleTest",
            builder => builder.Services.AddSingleton(journal).AddHostedService(
                provider => stopper = ActivatorUtilities.CreateInstance<StopWhenStarted>(provider)),
            options =>
            {
                options.EnableFileLogging = false;
                options.DependencyInjectionOptions = di => di.ExcludeServiceTypes.Add(typeof(Di.Greeter));
                options.AddPhase(new RecordingPhase("Probe", 400, log));
            });

        Assert.Equal(["Probe:start", "Probe:stop"], log);
        // Both journal providers run because a journal is registered, but this workspace has no
        // early.json, so both record none.
        Assert.Equal(["early.json:none", "late.json:none"], journal.Runs);
        Assert.False(stopper!.HasGreeter);
        Assert.Equal("demo", stopper!.Config["torrozo:application:name"]);
        // The application token is cancelled once the host stops.
        Assert.True(stopper.ApplicationToken.IsCancellationRequested);
        Assert.True(stopper.Recorder.Prepared);
    }

    [Fact]
    public async Task Early_logging_writes_the_named_file_only_when_file_logging_is_on()
    {
        using var workspace = new TempWorkspace();
        // Each run must throw because the phase named "Stop", at order 1, fails to start. That
        // failure is what the log file should record.
        Task Run(bool fileLogging) => Assert.ThrowsAsync<TorroZoLifecycleException>(() =>
            OeConsoleApp.RunAsync<TestConsoleAppConfig>([], "LogTest", configureOptions: options =>
            {
                options.EnableFileLogging = fileLogging;
                options.LogFilePathPattern = "out/{0}-run.txt";
                options.AddPhase(new RecordingPhase("Stop", 1, [], failStart: true));
            }));

        await Run(fileLogging: false);
        // Relative paths resolve against the current directory.
        Assert.False(Directory.Exists("out"));

        await Run(fileLogging: true);
        var file = Assert.Single(Directory.GetFiles("out"));
        // The app name "LogTest" appears lower-cased in the {0} slot of the pattern.
        Assert.StartsWith("logtest-run", Path.GetFileName(file));
        Assert.Contains("Lifecycle phase 'Stop' failed", File.ReadAllText(file));
    }
}
