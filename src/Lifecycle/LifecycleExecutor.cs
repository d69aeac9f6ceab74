using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Exceptions;
using TorroZo.Common.Hosting.Lifecycle.Phases;

namespace TorroZo.Common.Hosting.Lifecycle;


/// <summary>
/// Core orchestrator for the TorroZo lifecycle management system.
/// Executes lifecycle phases in proper order and handles both startup and shutdown sequences.
/// </summary>
public class LifecycleExecutor
{
    private readonly ILogger _logger;
    private readonly List<ILifecyclePhase> _phases = [];

    /// <summary>
    /// Initializes a new instance of the LifecycleExecutor class.
    /// </summary>
    /// <param name="logger">Logger instance for diagnostic information.</param>
    public LifecycleExecutor(ILogger logger)
    {
        // Unlike the discovery service, a null logger is rejected up front.
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
    }

    /// <summary>
    /// Adds a lifecycle phase to be executed by the executor.
    /// Phases will be executed in order based on their Order property.
    /// </summary>
    /// <param name="phase">The lifecycle phase to add.</param>
    public void AddPhase(ILifecyclePhase phase)
    {
        if (phase == null)
            throw new ArgumentNullException(nameof(phase));

        _phases.Add(phase);
        _logger.LogDebug("📝 Added lifecycle phase: {PhaseName} (Order: {Order})", phase.Name, phase.Order);
    }

    /// <summary>
    /// Removes a lifecycle phase by name.
    /// </summary>
    /// <param name="phaseName">The name of the phase to remove.</param>
    /// <returns>The number of phases that were removed.</returns>
    public int RemovePhase(string phaseName)
    {
        // Matching ignores case and removes every phase with that name, not just the first.
        var removedCount = _phases.RemoveAll(p => 
            p.Name.Equals(phaseName, StringComparison.OrdinalIgnoreCase));
        
        if (removedCount > 0)
        {
            _logger.LogDebug("🗑️ Removed lifecycle phase: {PhaseName} ({Count} instance(s))", phaseName, removedCount);
        }
        
        return removedCount;
    }

    /// <summary>
    /// Replaces an existing lifecycle phase with a new one.
    /// </summary>
    /// <param name="phaseName">The name of the phase to replace.</param>
    /// <param name="newPhase">The new phase to use.</param>
    /// <returns>True if the phase was found and replaced; otherwise, false.</returns>
    public bool ReplacePhase(string phaseName, ILifecyclePhase newPhase)
    {
        if (newPhase == null)
            throw new ArgumentNullException(nameof(newPhase));

        // Only the first case-insensitive match is replaced; later phases with the same name stay.
        var existingIndex = _phases.FindIndex(p => 
            p.Name.Equals(phaseName, StringComparison.OrdinalIgnoreCase));
        
        if (existingIndex >= 0)
        {
            // The new phase may carry a different name and Order, which moves its position in
            // later runs.
            _phases[existingIndex] = newPhase;
            _logger.LogDebug("🔄 Replaced lifecycle phase: {PhaseName} with {NewPhaseName}", phaseName, newPhase.Name);
            return true;
        }
        
        _logger.LogWarning("⚠️ Phase '{PhaseName}' not found for replacement", phaseName);
        return false;
    }

    /// <summary>
    /// Gets all registered phases ordered by their execution sequence.
    /// </summary>
    /// <returns>A list of phases ordered by execution sequence.</returns>
    public List<ILifecyclePhase> GetOrderedPhases()
    {
        // OrderBy is stable, so phases with equal Order keep the order in which they were added.
        return _phases.OrderBy(p => p.Order).ToList();
    }

    /// <summary>
    /// Executes all registered lifecycle phases in startup sequence order.
    /// Each phase is executed with proper error handling and logging.
    /// </summary>
    /// <param name="context">The lifecycle context to pass to each phase.</param>
    /// <param name="cancellationToken">Cancellation token for timeout protection.</param>
    /// <returns>A task that represents the asynchronous startup operation.</returns>
    /// <exception cref="TorroZoLifecycleException">Thrown when a phase fails to execute.</exception>
    public async Task ExecuteStartupAsync(LifecycleContext context, CancellationToken cancellationToken)
    {
        var orderedPhases = GetOrderedPhases();
        
        _logger.LogInformation("🚀 Starting lifecycle - executing {PhaseCount} phases", orderedPhases.Count);

        foreach (var phase in orderedPhases)
        {
            // Cancellation is checked before each phase, so a phase already running is only
            // stopped if it observes the token itself.
            cancellationToken.ThrowIfCancellationRequested();

            _logger.LogInformation("🔧 Executing phase: {PhaseName} (Order: {Order})", phase.Name, phase.Order);

            try
            {
                await phase.ExecuteAsync(context, cancellationToken);
                _logger.LogDebug("✅ Phase {PhaseName} completed successfully", phase.Name);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("⚠️ Phase {PhaseName} cancelled", phase.Name);
                throw;
            }
            catch (TorroZoLifecycleException)
            {
                // Re-throw lifecycle exceptions as-is
                throw;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "❌ Phase {PhaseName} failed: {Message}", phase.Name, ex.Message);
                // Failures are wrapped with the phase name and stage, so callers get one exception
                // type for every phase; startup stops at the first failure.
                throw new TorroZoLifecycleException(
                    $"Lifecycle phase '{phase.Name}' failed during startup: {ex.Message}", 
                    ex, 
                    phase.Name, 
                    LifecycleStage.Startup);
            }
        }

        _logger.LogInformation("✅ All lifecycle phases completed successfully");
    }

    /// <summary>
    /// Executes all registered lifecycle phases in shutdown sequence order (reverse order).
    /// Shutdown execution is resilient - failures in individual phases are logged but don't stop the sequence.
    /// </summary>
    /// <param name="context">The lifecycle context to pass to each phase.</param>
    /// <param name="cancellationToken">Cancellation token for timeout protection.</param>
    /// <returns>A task that represents the asynchronous shutdown operation.</returns>
    public async Task ExecuteShutdownAsync(LifecycleContext context, CancellationToken cancellationToken)
    {
        // OrderByDescending is also stable, so equal-Order phases shut down in the same order as
        // they started, not reversed.
        var orderedPhases = _phases.OrderByDescending(p => p.Order).ToList();
        var failedPhases = new List<string>();
        
        _logger.LogInformation("🛑 Starting shutdown - executing {PhaseCount} phases in reverse order", orderedPhases.Count);

        foreach (var phase in orderedPhases)
        {
            // Once cancelled, the remaining phases are skipped without being recorded in
            // failedPhases.
            if (cancellationToken.IsCancellationRequested)
            {
                _logger.LogWarning("⚠️ Shutdown timeout reached - remaining phases skipped");
                break;
            }

            _logger.LogInformation("🧹 Shutting down phase: {PhaseName}", phase.Name);

            try
            {
                await phase.ShutdownAsync(context, cancellationToken);
                _logger.LogDebug("✅ Phase {PhaseName} shutdown completed", phase.Name);
            }
            catch (OperationCanceledException)
            {
                _logger.LogWarning("⚠️ Phase {PhaseName} shutdown timeout", phase.Name);
                failedPhases.Add(phase.Name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "⚠️ Phase {PhaseName} shutdown failed (non-fatal): {Message}", phase.Name, ex.Message);
                failedPhases.Add(phase.Name);
                // Continue with other phases during shutdown even if one fails
            }
        }

        if (failedPhases.Any())
        {
            _logger.LogWarning("⚠️ {FailedCount} phase(s) failed to shut down cleanly: {FailedPhases}", 
                failedPhases.Count, string.Join(", ", failedPhases));
        }
        else
        {
            _logger.LogInformation("✅ All lifecycle phases shut down successfully");
        }
    }
}
