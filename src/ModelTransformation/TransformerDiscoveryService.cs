using System.Reflection;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.ModelTransformation;
using TorroZo.Common.ModelTransformation;
using TorroZo.Services.ModelTransformation;

namespace TorroZo.Common.Hosting.ModelTransformation;

/// <summary>
/// Service for automatically discovering and registering IModelTransformer implementations
/// </summary>
public class TransformerDiscoveryService : ITransformerDiscoveryService, ISingletonService, IOEliteService
{
    private readonly ILogger<TransformerDiscoveryService> _logger;

    public TransformerDiscoveryService(ILogger<TransformerDiscoveryService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public async Task DiscoverAndRegisterTransformersAsync(
        IModelTransformationService transformationService,
        TransformerDiscoveryOptions? options = null)
    {
        // A null options argument falls back to the shared default options object, so callers may
        // omit it entirely.
        options ??= TransformerDiscoveryOptions.Default;

        var transformerTypes = await DiscoverTransformerTypesAsync(options);
        var registeredCount = 0;

        foreach (var transformerType in transformerTypes)
        {
            try
            {
                // Construction failures reach the handler below, which logs them and throws only
                // when ThrowOnInstantiationErrors is set.
                var transformerInstance = CreateTransformerInstance(transformerType);
                if (transformerInstance != null)
                {
                    transformationService.RegisterTransformer(transformerInstance);
                    registeredCount++;
                    
                    _logger.LogDebug(
                        "Registered transformer: {TransformerType}",
                        transformerType.FullName);
                }
            }
            catch (Exception ex)
            {
                var message = "Failed to instantiate transformer: " + transformerType.FullName;
                _logger.LogError(
                    ex,
                    message);

                if ( options.ThrowOnInstantiationErrors)
                {
                    throw new InvalidOperationException(message, ex);
                }
            }
        }
      
        _logger.LogInformation(
            "Discovered and registered {Count} transformers",
            registeredCount);
    }

    /// <inheritdoc />
    public async Task<IEnumerable<Type>> DiscoverTransformerTypesAsync(
        TransformerDiscoveryOptions? options = null)
    {
        options ??= TransformerDiscoveryOptions.Default;

        // Explicit AssembliesToScan bypass every assembly pattern filter; the type filters still
        // apply to their contents.
        var assemblies = await GetAssembliesToScanAsync(options);
        var transformerTypes = new List<Type>();

        foreach (var assembly in assemblies)
        {
            try
            {
                // GetTypes can throw ReflectionTypeLoadException when a dependency is missing; the
                // catch below then skips the whole assembly instead of aborting discovery.
                var typesInAssembly = GetTransformerTypesFromAssembly(assembly, options);
                transformerTypes.AddRange(typesInAssembly);
                
                // The type query is lazy, so Count re-runs the filters, including any
                // CustomFilter, a second time for this log entry.
                _logger.LogDebug(
                    "Found {Count} transformers in assembly: {AssemblyName}",
                    typesInAssembly.Count(),
                    assembly.GetName().Name);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(
                    ex,
                    "Failed to scan assembly for transformers: {AssemblyName}",
                    assembly.GetName().Name);
            }
        }

        _logger.LogInformation(
            "Discovered {Count} transformer types across {AssemblyCount} assemblies",
            transformerTypes.Count,
            assemblies.Count());

        return transformerTypes;
    }

    /// <summary>
    /// Get the list of assemblies to scan for transformers
    /// </summary>
    private async Task<IEnumerable<Assembly>> GetAssembliesToScanAsync(TransformerDiscoveryOptions options)
    {
        // If specific assemblies are provided, use those
        if (options.AssembliesToScan.Any())
        {
            return options.AssembliesToScan;
        }

        // Specific transformer types override pattern-based discovery: scan their assemblies
        if (options.IncludeTransformerTypes.Any())
        {
            return options.IncludeTransformerTypes.Select(type => type.Assembly).Distinct();
        }

        // If auto-discovery is disabled, return empty
        if (!options.AutoDiscoverAssemblies)
        {
            return Enumerable.Empty<Assembly>();
        }

        // Get currently loaded assemblies
        var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies().ToList();

        // If include patterns are specified, also load matching assemblies
        if (options.IncludeAssemblyPatterns.Any())
        {
            // Assemblies with no simple name map to an empty string, which only matches patterns
            // such as "*".
            var loadedAssemblyNames = loadedAssemblies.Select(a => a.GetName().Name ?? "").ToHashSet();
            
            // Scan for DLL files that match patterns
            try
            {
                // Only the top level of the base directory is searched; DLLs in subfolders such as
                // runtime-specific folders are never loaded.
                var dllFiles = Directory.GetFiles(
                    AppDomain.CurrentDomain.BaseDirectory, 
                    "*.dll", 
                    SearchOption.TopDirectoryOnly);

                foreach (var dllFile in dllFiles)
                {
                    // The file name is assumed to equal the assembly simple name; a renamed DLL
                    // slips past the already-loaded check and is compared under its file name.
                    var assemblyName = Path.GetFileNameWithoutExtension(dllFile);
                    
                    // Skip if already loaded
                    if (loadedAssemblyNames.Contains(assemblyName))
                        continue;

                    // Check if matches include patterns
                    if (!MatchesAnyPattern(assemblyName, options.IncludeAssemblyPatterns))
                        continue;

                    try
                    {
                        // LoadFrom loads into the default context and cannot be unloaded, so every
                        // matching DLL stays in the process after discovery.
                        var assembly = Assembly.LoadFrom(dllFile);
                        loadedAssemblies.Add(assembly);
                        
                        _logger.LogDebug(
                            "Loaded assembly for scanning: {AssemblyName}",
                            assemblyName);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogDebug(
                            ex,
                            "Could not load assembly: {AssemblyFile}",
                            dllFile);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.LogDebug(
                    ex,
                    "Error during assembly auto-discovery");
            }
        }

        // Apply filtering based on options
        var filteredAssemblies = loadedAssemblies.Where(assembly =>
        {
            // The include patterns are applied again here, so assemblies that were already loaded
            // are filtered by the same rule as the newly loaded files.
            var name = assembly.GetName().Name ?? "";

            // Check include patterns
            if (options.IncludeAssemblyPatterns.Any() && 
                !MatchesAnyPattern(name, options.IncludeAssemblyPatterns))
            {
                return false;
            }

            // Check exclude patterns
            if (options.ExcludeAssemblyPatterns.Any() &&
                MatchesAnyPattern(name, options.ExcludeAssemblyPatterns))
            {
                return false;
            }

            return true;
        });

        return await Task.FromResult(filteredAssemblies);
    }

    /// <summary>
    /// Get transformer types from a specific assembly
    /// </summary>
    private IEnumerable<Type> GetTransformerTypesFromAssembly(Assembly assembly, TransformerDiscoveryOptions options)
    {
        // This returns a deferred query; GetTypes is only called, and can only throw, when the
        // caller enumerates it inside the try block.
        return assembly.GetTypes()
            .Where(type => IsTransformerType(type))
            .Where(type => PassesTypeFilters(type, options));
    }

    /// <summary>
    /// Check if a type is a valid transformer type
    /// </summary>
    private bool IsTransformerType(Type type)
    {
        // Must implement IModelTransformer
        if (!typeof(IModelTransformer).IsAssignableFrom(type))
            return false;

        // Must not be an interface
        if (type.IsInterface)
            return false;

        // Generic type definitions and types without a parameterless constructor also pass here;
        // they fail later in Activator.CreateInstance.
        return true;
    }

    /// <summary>
    /// Check if a type passes the configured filters
    /// </summary>
    private bool PassesTypeFilters(Type type, TransformerDiscoveryOptions options)
    {
        // Check if abstract types are allowed
        if (type.IsAbstract && !options.IncludeAbstractTypes)
            return false;

        // Check if internal types are allowed
        if (!type.IsVisible && !options.IncludeInternalTypes)
            return false;

        // Check include/exclude type filters
        if (options.IncludeTransformerTypes.Any() && 
            !options.IncludeTransformerTypes.Contains(type))
        {
            return false;
        }

        if (options.ExcludeTransformerTypes.Any() && 
            options.ExcludeTransformerTypes.Contains(type))
        {
            return false;
        }

        // Check namespace filters
        var typeNamespace = type.Namespace ?? "";

        // Namespace patterns must match the full namespace, so "Foo.*" matches "Foo.Bar" but not
        // "Foo" itself; types with no namespace are tested as an empty string.
        if (options.IncludeNamespacePatterns.Any() && 
            !MatchesAnyPattern(typeNamespace, options.IncludeNamespacePatterns))
        {
            return false;
        }

        if (options.ExcludeNamespacePatterns.Any() &&
            MatchesAnyPattern(typeNamespace, options.ExcludeNamespacePatterns))
        {
            return false;
        }

        // Apply custom filter if provided
        if (options.CustomFilter != null && !options.CustomFilter(type))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Check if a string matches any of the provided patterns
    /// </summary>
    private bool MatchesAnyPattern(string value, IEnumerable<string> patterns)
    {
        return patterns.Any(pattern => MatchesPattern(value, pattern));
    }

    /// <summary>
    /// Simple pattern matching with support for wildcards (* and ?)
    /// </summary>
    private bool MatchesPattern(string value, string pattern)
    {
        // Convert wildcard pattern to regex
        var regexPattern = "^" + System.Text.RegularExpressions.Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$";

        return System.Text.RegularExpressions.Regex.IsMatch(
            value, 
            regexPattern, 
            System.Text.RegularExpressions.RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// Create an instance of the transformer type
    /// </summary>
    private IModelTransformer? CreateTransformerInstance(Type transformerType)
    {
        // Requires a public parameterless constructor; constructor exceptions surface wrapped
        // in TargetInvocationException.
        var instance = Activator.CreateInstance(transformerType);
        // A non-null result is expected here, since IsTransformerType already checked
        // assignability.
        return instance as IModelTransformer;
    }
}
