using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Infrastructure;
using TorroZo.Common.Hosting.Lifecycle;
using TorroZo.Common.Hosting.Lifecycle.Phases;
using TorroZo.Common.Infrastructure;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

/// <summary>
/// Tests that change the current directory, environment variables or Serilog's static logger.
/// </summary>
[CollectionDefinition("Process", DisableParallelization = true)]
public class ProcessCollection
{
}

/// <summary>
/// A temporary folder that is the current directory until disposed; the environment variables
/// set through it are cleared again.
/// </summary>
public sealed class TempWorkspace : IDisposable
{
    private readonly string _previous = Directory.GetCurrentDirectory();
    private readonly List<string> _variables = [];

    public TempWorkspace()
    {
        Directory.CreateDirectory(Root);
        Directory.SetCurrentDirectory(Root);
    }

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "torrozo-tests-" + Guid.NewGuid().ToString("N"));

    public TempWorkspace Write(string relativePath, string content)
    {
        var path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return this;
    }

    public TempWorkspace Set(string name, string? value)
    {
        _variables.Add(name);
        Environment.SetEnvironmentVariable(name, value);
        return this;
    }

    public void Dispose()
    {
        Directory.SetCurrentDirectory(_previous);
        _variables.ForEach(name => Environment.SetEnvironmentVariable(name, null));
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// A phase that writes "name:start" and "name:stop" into a shared log, and fails where told to.
/// </summary>
public class RecordingPhase(string name, int order, List<string> log, bool failStart = false, bool failStop = false)
    : ILifecyclePhase
{
    public string Name => name;
    public int Order => order;

    public Task ExecuteAsync(LifecycleContext context, CancellationToken cancellationToken)
    {
        log.Add(name + ":start");
        return failStart ? throw new InvalidOperationException(name + " failed") : Task.CompletedTask;
    }

    public Task ShutdownAsync(LifecycleContext context, CancellationToken cancellationToken)
    {
        log.Add(name + ":stop");
        return failStop ? throw new InvalidOperationException(name + " stop failed") : Task.CompletedTask;
    }
}

/// <summary>
/// Keeps the warnings logged through it.
/// </summary>
public sealed class RecordingLogger : ILogger
{
    public List<string> Warnings { get; } = [];

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;
    public bool IsEnabled(LogLevel logLevel) => true;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
        Func<TState, Exception?, string> formatter)
    {
        if (logLevel == LogLevel.Warning) Warnings.Add(formatter(state, exception));
    }
}

/// <summary>
/// The tests' AppConfig; its Logger records warnings.
/// </summary>
public class TestConsoleAppConfig : BaseAppConfig
{
    public TestConsoleAppConfig(string json, ILogger logger, TorroZoPathResolver pathResolver)
        : base(json, new RecordingLogger(), pathResolver)
    {
        AppType = OeAppType.Console;
    }

    public string? this[string key] => Configuration[key];
    public List<string> Warnings => ((RecordingLogger)Logger!).Warnings;
}
