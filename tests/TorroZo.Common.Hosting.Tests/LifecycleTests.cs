/*
 * Checks that custom phases run in ascending order, that DisablePhase matches names without regard
 * to case, and that ReplacePhase swaps a built-in phase. A phase failing at startup raises a
 * lifecycle exception naming it. Every started phase, the failing one included, is then stopped in
 * reverse order, even when one of them fails to stop.
 */
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Hosting.Exceptions;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

[Collection("Process")]
public class LifecycleTests
{
    [Fact]
    public async Task Phases_run_by_order_with_customisations_and_a_failing_phase_ends_startup()
    {
        using var workspace = new TempWorkspace();
        var log = new List<string>();

        var error = await Assert.ThrowsAsync<TorroZoLifecycleException>(() =>
            OeConsoleApp.RunAsync<TestConsoleAppConfig>([], "LifecycleTest", configureOptions: options =>
            {
                options.EnableFileLogging = false;
                options.AddPhase(new RecordingPhase("Boom", 260, log, failStart: true));
                options.AddPhase(new RecordingPhase("Custom", 250, log, failStop: true));
                options.AddPhase(new RecordingPhase("Skipped", 120, log));
                options.AddPhase(new RecordingPhase("Early", 150, log));
                options.DisablePhase("skipped");
                options.ReplacePhase("DependencyInjection", new RecordingPhase("Injected", 200, log));
            }));

        Assert.Equal("Boom", error.PhaseName);
        Assert.Equal(LifecycleStage.Startup, error.Stage);
        Assert.Equal("Boom failed", error.InnerException?.Message);
        // Skipped never appears, and Custom failing to stop does not keep Injected and Early from
        // stopping.
        Assert.Equal(
            ["Early:start", "Injected:start", "Custom:start", "Boom:start",
             "Boom:stop", "Custom:stop", "Injected:stop", "Early:stop"],
            log);
    }
}
