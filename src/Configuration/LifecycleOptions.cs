namespace TorroZo.Common.Hosting.Configuration;

using System;
using System.Collections.Generic;
using Lifecycle.Phases;

/// <summary>
/// Configuration options for lifecycle management
/// </summary>
public class LifecycleOptions
{
    /// <summary>
    /// Additional custom phases to add to the default lifecycle
    /// </summary>
    public List<ILifecyclePhase> CustomPhases { get; } = new();
    
    /// <summary>
    /// Phases to disable from the default lifecycle
    /// </summary>
    public List<string> DisabledPhases { get; } = new();
    
    /// <summary>
    /// Custom dependency injection configuration options
    /// </summary>
    public Action<Bootstrap.TorroZoDependencyInjectionOptions> DependencyInjectionOptions { get; set; }
    
    /// <summary>
    /// Phase replacement mappings (phase name -> replacement phase)
    /// </summary>
    public Dictionary<string, ILifecyclePhase> PhaseReplacements { get; } = new();
    
    /// <summary>
    /// Adds a custom phase to the lifecycle
    /// </summary>
    /// <param name="phase">The phase to add</param>
    public void AddPhase(ILifecyclePhase phase)
    {
        // Phases are kept in insertion order, and adding the same instance twice adds it twice.
        if (phase == null) throw new ArgumentNullException(nameof(phase));
        CustomPhases.Add(phase);
    }
    
    /// <summary>
    /// Disables a phase from the default lifecycle
    /// </summary>
    /// <param name="phaseName">Name of the phase to disable</param>
    public void DisablePhase(string phaseName)
    {
        if (string.IsNullOrWhiteSpace(phaseName))
            throw new ArgumentException("Phase name cannot be null or empty", nameof(phaseName));
            
        // Duplicates are not filtered, so disabling one name twice leaves two entries in the list.
        DisabledPhases.Add(phaseName);
    }
    
    /// <summary>
    /// Replaces a phase with a custom implementation
    /// </summary>
    /// <param name="phaseName">Name of the phase to replace</param>
    /// <param name="newPhase">The replacement phase</param>
    public void ReplacePhase(string phaseName, ILifecyclePhase newPhase)
    {
        if (string.IsNullOrWhiteSpace(phaseName))
            throw new ArgumentException("Phase name cannot be null or empty", nameof(phaseName));
        if (newPhase == null) throw new ArgumentNullException(nameof(newPhase));
        
        // Indexer assignment lets a later call for the same name overwrite the earlier replacement
        // instead of throwing.
        PhaseReplacements[phaseName] = newPhase;
    }
}
