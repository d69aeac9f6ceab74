using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.ModelTransformation;

/// <summary>
/// Configuration options for transformer discovery behavior.
/// Controls how and which transformer types are automatically discovered and registered.
/// </summary>
public class TransformerDiscoveryOptions : IOEliteOptions
{
    /// <summary>
    /// Assemblies to scan for transformer implementations.
    /// </summary>
    public IEnumerable<Assembly> AssembliesToScan { get; set; } = Enumerable.Empty<Assembly>();

    /// <summary>
    /// Whether to automatically discover and scan referenced TorroZo assemblies.
    /// Default is true for convenience.
    /// </summary>
    public bool AutoDiscoverAssemblies { get; set; } = true;

    /// <summary>
    /// Assembly name patterns to include during automatic discovery.
    /// Supports wildcards (* and ?). Default includes TorroZo framework assemblies.
    /// </summary>
    public IEnumerable<string> IncludeAssemblyPatterns { get; set; } = new[]
    {
        "TorroZo.*"
    };

    /// <summary>
    /// Assembly name patterns to exclude during automatic discovery.
    /// Supports wildcards (* and ?). Useful for excluding test assemblies, etc.
    /// </summary>
    public IEnumerable<string> ExcludeAssemblyPatterns { get; set; } = Enumerable.Empty<string>();

    /// <summary>
    /// Specific transformer types to include. If specified, only these types will be registered.
    /// This overrides pattern-based discovery when not empty.
    /// </summary>
    public IEnumerable<Type> IncludeTransformerTypes { get; set; } = Enumerable.Empty<Type>();

    /// <summary>
    /// Transformer types to exclude from automatic discovery.
    /// </summary>
    public IEnumerable<Type> ExcludeTransformerTypes { get; set; } = Enumerable.Empty<Type>();

    /// <summary>
    /// Namespace patterns to include during discovery.
    /// Supports wildcards (* and ?).
    /// </summary>
    public IEnumerable<string> IncludeNamespacePatterns { get; set; } = Enumerable.Empty<string>();

    /// <summary>
    /// Namespace patterns to exclude during discovery.
    /// Used to filter out unwanted transformer types (tests, development only classes, etc.).
    /// </summary>
    public IEnumerable<string> ExcludeNamespacePatterns { get; set; } = Enumerable.Empty<string>();

    /// <summary>
    /// Whether to include internal (non-public) transformer types.
    /// Default is true for maximum discoverability.
    /// </summary>
    public bool IncludeInternalTypes { get; set; } = true;

    /// <summary>
    /// Whether to include abstract transformer types that have concrete implementations.
    /// Default is false to focus on concrete implementations.
    /// </summary>
    public bool IncludeAbstractTypes { get; set; } = false;

    /// <summary>
    /// Custom filter function to determine if a type should be included.
    /// Applied in addition to other filtering criteria.
    /// </summary>
    public Func<Type, bool>? CustomFilter { get; set; }

    /// <summary>
    /// Whether to throw exceptions if specific transformer types cannot be instantiated during discovery.
    /// Default is false - will log errors but continue discovery of other types.
    /// </summary>
    public bool ThrowOnInstantiationErrors { get; set; } = false;

    /// <summary>
    /// Default discovery options suitable for most applications.
    /// </summary>
    public static TransformerDiscoveryOptions Default => new();

    /// <summary>
    /// Creates discovery options that only scan specific assemblies.
    /// </summary>
    /// <param name="assemblies">Assemblies to scan</param>
    /// <returns>Configured discovery options</returns>
    public static TransformerDiscoveryOptions ForAssemblies(params Assembly[] assemblies)
    {
        // Turns off automatic assembly discovery so only the given assemblies are scanned; with no
        // arguments the list is empty.
        return new TransformerDiscoveryOptions
        {
            AssembliesToScan = assemblies,
            AutoDiscoverAssemblies = false
        };
    }

    /// <summary>
    /// Creates discovery options that only include specific transformer types.
    /// </summary>
    /// <param name="types">Transformer types to include</param>
    /// <returns>Configured discovery options</returns>
    public static TransformerDiscoveryOptions ForTypes(params Type[] types)
    {
        // Automatic assembly discovery is turned off; per the property's summary, a non-empty type
        // list overrides pattern-based discovery.
        return new TransformerDiscoveryOptions
        {
            IncludeTransformerTypes = types,
            AutoDiscoverAssemblies = false
        };
    }
}
