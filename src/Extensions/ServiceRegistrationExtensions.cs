using System.Reflection;
using TorroZo.Services;
using TorroZo.Common.Hosting.Bootstrap;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Core service registration extensions providing hierarchical interface discovery.
/// TorroZo follows an "include-all" philosophy - by default, ALL compatible services are registered,
/// excluding only framework-managed interfaces (Microsoft.Extensions.*, System.*).
/// </summary>
/// <remarks>
/// The service registration engine performs hierarchical interface discovery:
/// - Finds interfaces through direct inheritance (IApiService)
/// - Discovers services through base class chains (BaseService → IApiService)  
/// - Recognizes nested interface hierarchies (IBaseService → IBackgroundProcess → IOEliteService)
/// - Maintains framework separation while ensuring comprehensive service coverage
/// </remarks>
public static class ServiceRegistrationExtensions
{
    /// <summary>
    /// Discovers and registers all types that implement the specified interface hierarchically.
    /// Searches both direct interface implementations and inherited interfaces from base classes.
    /// </summary>
    /// <param name="interfaceType">The interface to search for hierarchical implementations</param>
    /// <param name="options">Discovery filtering options</param>
    /// <param name="isService">Whether these are service types (affects exclusion logic)</param>
    /// <returns>Enumerable of discovered and filtered types</returns>
    private static IEnumerable<Type> DiscoverTypes(Type interfaceType, TorroZoDependencyInjectionOptions options,
        bool isService)
    {
        // Assemblies are found again on every call, and that includes the file loading. Callers
        // that enumerate more than once repeat the scan.
        return GetApplicationAssemblies(options)
            .SelectMany(a =>
            {
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException ex)
                {
                    // A partial load still yields the types that did load. The null entries for
                    // failed types are dropped so the filter never sees them.
                    return ex.Types.Where(t => t != null)!;
                }
            })
            .Where(t => t != null && ShouldIncludeType(t!, interfaceType, options, isService))
            .Cast<Type>();
    }



    /// <summary>
    /// Gets application assemblies for TorroZo service discovery.
    /// Dynamically discovers all loaded assemblies that could contain TorroZo services,
    /// including plugin assemblies, TorroZo packages, and test assemblies.
    /// </summary>
    internal static IEnumerable<Assembly> GetApplicationAssemblies(TorroZoDependencyInjectionOptions options)
    {
        // Dedup is by simple name, so two assemblies with the same name but different versions or
        // paths only count once. The first one seen wins.
        var seenAssemblyNames = new HashSet<string>(); // Track by assembly name to avoid duplicates
        var assemblies = new List<Assembly>();
        
        // Always start with the entry assembly
        var entryAssembly = Assembly.GetEntryAssembly();
        string? applicationRootNamespace = null;
        
        if (entryAssembly is not null)
        {
            var entryAssemblyName = entryAssembly.GetName().Name;
            if (!string.IsNullOrEmpty(entryAssemblyName))
            {
                // The root is the text before the first dot. For example, "Acme.Api.Host" gives
                // "Acme". A name with no dot, or one starting with a dot, is used whole.
                applicationRootNamespace = entryAssemblyName.IndexOf('.') > 0 
                    ? entryAssemblyName[..entryAssemblyName.IndexOf('.')] 
                    : entryAssemblyName;
                    
                // The entry assembly is added before any filter is applied. ApplyAssemblyFilters
                // can still drop it later.
                assemblies.Add(entryAssembly);
                seenAssemblyNames.Add(entryAssemblyName);
            }
        }

        // Dynamically discover all relevant loaded assemblies (plugins, tests, etc.)
        var allLoadedAssemblies = AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => !a.IsDynamic && a.GetName().Name is not null)
            .Where(a =>
            {
                var name = a.GetName().Name!;
                // The root prefix has no trailing dot. A root of "Acme" therefore also matches an
                // unrelated "AcmeTools" assembly.
                return name.StartsWith("TorroZo.", StringComparison.OrdinalIgnoreCase) ||
                       (applicationRootNamespace != null && 
                        name.StartsWith(applicationRootNamespace, StringComparison.OrdinalIgnoreCase)) ||
                       IsTestAssembly(name, applicationRootNamespace);
            });

        foreach (var assembly in allLoadedAssemblies)
        {
            var assemblyName = assembly.GetName().Name;
            if (assemblyName is not null && !seenAssemblyNames.Contains(assemblyName))
            {
                assemblies.Add(assembly);
                seenAssemblyNames.Add(assemblyName);
            }
        }
        
        // Also attempt to load TorroZo assemblies that might not be loaded yet
        var baseDirectory = AppContext.BaseDirectory;
        // Files are only probed in the base directory, not in subfolders. A file whose name is
        // already in the set is never loaded, so loaded copies take priority.
        var discoveryPatterns = new List<string>
        {
            "TorroZo.*.dll"
        };
        
        // Add pattern for application-specific assemblies if we determined the root namespace
        if (applicationRootNamespace != null)
        {
            discoveryPatterns.Add($"{applicationRootNamespace}.*.dll");
            // These two patterns are already covered by the "*.dll" pattern above. The name set
            // stops the same file from being added twice.
            discoveryPatterns.Add($"{applicationRootNamespace}.Tests.*.dll");
            discoveryPatterns.Add($"{applicationRootNamespace}.*.Tests.dll");
        }
        
        foreach (var pattern in discoveryPatterns)
        {
            try
            {
                var assemblyFiles = Directory.GetFiles(baseDirectory, pattern, SearchOption.TopDirectoryOnly);
                foreach (var assemblyFile in assemblyFiles)
                {
                    try
                    {
                        var assemblyName = AssemblyName.GetAssemblyName(assemblyFile).Name;
                        if (assemblyName is not null && !seenAssemblyNames.Contains(assemblyName))
                        {
                            // LoadFrom runs only after GetAssemblyName succeeds. That reads the
                            // file's metadata without loading it, so non-.NET or broken files are
                            // skipped cheaply.
                            var assembly = Assembly.LoadFrom(assemblyFile);
                            assemblies.Add(assembly);
                            seenAssemblyNames.Add(assemblyName);
                        }
                    }
                    catch
                    {
                        // Ignore assemblies that can't be loaded
                    }
                }
            }
            catch
            {
                // Ignore pattern matching failures
            }
        }

        // Filters are applied last and lazily, so exclusions also remove the entry assembly and
        // any assemblies loaded by the file scan. Those assemblies still stay loaded in the
        // process.
        return ApplyAssemblyFilters(assemblies, options);
    }

    /// <summary>
    /// Determines if an assembly is a test assembly based on common naming patterns
    /// </summary>
    private static bool IsTestAssembly(string assemblyName, string? applicationRootNamespace)
    {
        // The ".test" check also matches names like "x.testing" or "x.testdata", since it is a
        // plain substring test.
        var lowerName = assemblyName.ToLowerInvariant();
        
        // Check common test assembly patterns
        if (lowerName.Contains(".test") || 
            lowerName.Contains(".tests") ||
            lowerName.EndsWith(".test") ||
            lowerName.EndsWith(".tests"))
        {
            return true;
        }
        
        // Check if it's likely the application's test assembly
        if (applicationRootNamespace != null)
        {
            var lowerRoot = applicationRootNamespace.ToLowerInvariant();
            return lowerName.StartsWith($"{lowerRoot}.test") ||
                   lowerName.StartsWith($"{lowerRoot}.tests");
        }
        
        return false;
    }

    /// <summary>
    /// Applies configured filters to assembly list
    /// </summary>
    /// <param name="assemblies">Original assembly list</param>
    /// <param name="options">Configuration options</param>
    /// <returns>Filtered assembly list</returns>
    private static IEnumerable<Assembly> ApplyAssemblyFilters(
        IEnumerable<Assembly> assemblies, 
        TorroZoDependencyInjectionOptions options)
    {
        // Exclusion beats inclusion. An empty include list accepts every assembly that is not
        // excluded. A null name is treated as the empty string, which then matches only an empty
        // prefix.
        return assemblies.Where(a =>
        {
            var assemblyName = a.GetName().Name ?? "";
            
            // Apply exclusion filters
            if (options.ExcludeAssemblyPrefixes.Any(prefix => 
                assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
            {
                return false;
            }

            // Apply inclusion filters (if any are specified, at least one must match)
            return options.IncludeAssemblyPrefixes.Length == 0 || 
                   options.IncludeAssemblyPrefixes.Any(prefix => 
                       assemblyName.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
        });
    }

    /// <summary>
    /// Determines if a type should be included in service registration.
    /// CORE DESIGN: Include ALL compatible types by default, exclude only framework-managed ones.
    /// Now supports hierarchical interface discovery with proper exclusion logic.
    /// </summary>
    /// <param name="type">The type to evaluate</param>
    /// <param name="interfaceType">The target interface (passed for context)</param>
    /// <param name="options">Configuration options for filtering</param>
    /// <param name="isService">Whether this is a service type (affects exclusion logic)</param>
    /// <returns>True if the type should be included for registration</returns>
    private static bool ShouldIncludeType(Type type, Type interfaceType, TorroZoDependencyInjectionOptions options, bool isService)
    {
        // Basic type validation
        if (type is null || !type.IsClass || type.IsAbstract)
            return false;

        // Check if type implements the target interface hierarchically
        if (!ImplementsInterfaceHierarchically(type, interfaceType))
            return false;

        // SPECIAL EXCLUSION: IDisableAssemblyLoad interface
        if (type.GetInterfaces().Contains(typeof(IDisableAssemblyLoad)))
            return false;

        // Check namespace/assembly filters
        if (!ShouldIncludeTypeByFilters(type, options))
            return false;

        // Check service/repository type exclusions
        if (isService)
        {
            // Type lists and predicates are checked only after the cheaper structural and
            // namespace checks. A filter returning null-equivalent is impossible here; only an
            // explicit false rejects.
            if (options.ExcludeServiceTypes.Contains(type))
                return false;
            if (options.ServiceTypeFilter?.Invoke(type) == false)
                return false;
        }
        else
        {
            if (options.ExcludeRepositoryTypes.Contains(type))
                return false;
            if (options.RepositoryTypeFilter?.Invoke(type) == false)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Evaluates namespace/assembly filters for a type independently of interface checking
    /// </summary>
    /// <param name="type">The type to evaluate</param>
    /// <param name="options">Configuration options</param>
    /// <returns>True if type passes namespace/assembly filters</returns>
    internal static bool ShouldIncludeTypeByFilters(Type type, TorroZoDependencyInjectionOptions options)
    {
        // Global-namespace types are treated as "" here. They pass when no include prefixes are
        // set, and fail any non-empty include prefix.
        var typeNamespace = type.Namespace ?? "";

        // Check namespace exclusions
        if (options.ExcludeNamespacePrefixes.Any(prefix => 
            typeNamespace.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            return false;
        }

        // Check namespace inclusions (if specified, type must match at least one)
        return options.IncludeNamespacePrefixes.Length == 0 || 
               options.IncludeNamespacePrefixes.Any(prefix => 
                   typeNamespace.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Registers a service type with appropriate DI lifetime based on TorroZo scoping interfaces.
    /// Registers all compatible business interfaces while maintaining scoping metadata.
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="serviceType">The service type to register</param>
    /// <param name="isService">Whether this is a service (vs repository)</param>
    /// <param name="options">Discovery options for configurable lifetimes</param>
    internal static void RegisterService(IServiceCollection services, Type serviceType, bool isService,
        TorroZoDependencyInjectionOptions? options = null)
    {
        // Avoid duplicate registrations
        if (services.Any(s => s.ServiceType == serviceType))
            return;

        // Determine lifetime based on TorroZo scoping interfaces (checking hierarchically)
        ServiceLifetime lifetime;
        
        // Scoped takes priority over Transient, and Transient over Singleton, when a type carries
        // more than one marker interface.
        if (ImplementsInterfaceHierarchically(serviceType, typeof(IScopedService)))
        {
            lifetime = ServiceLifetime.Scoped;
        }
        else if (ImplementsInterfaceHierarchically(serviceType, typeof(ITransientService)))
        {
            lifetime = ServiceLifetime.Transient;
        }
        else if (ImplementsInterfaceHierarchically(serviceType, typeof(ISingletonService)))
        {
            lifetime = ServiceLifetime.Singleton;
        }
        else
        {
            // No TorroZo scoping interface - use configurable lifetime based on service type
            lifetime = isService 
                ? options?.ServiceLifetime ?? ServiceLifetime.Scoped
                : options?.RepositoryLifetime ?? ServiceLifetime.Scoped;
        }

        // STEP 1: Register hosted services separately (always Singleton for hosted services)
        var isHostedService = typeof(IHostedService).IsAssignableFrom(serviceType);
        // Hosted services get a forced Singleton lifetime whatever their marker interface says.
        // That same lifetime is then used for their interface forwards.
        var isBackgroundService = typeof(BackgroundService).IsAssignableFrom(serviceType);
        
        if (isHostedService || isBackgroundService)
        {
            // Override lifetime for hosted services - they MUST be singletons
            lifetime = ServiceLifetime.Singleton;
            
            // CRITICAL: Register the concrete BackgroundService FIRST
            services.AddSingleton(serviceType);
            
            // CRITICAL: Register IHostedService as a forward to the concrete singleton, so the host
            // starts the same instance that consumers get injected
            var addHostedServiceMethod = typeof(ServiceRegistrationExtensions)
                .GetMethod(nameof(AddHostedServiceForward), BindingFlags.NonPublic | BindingFlags.Static)
                ?.MakeGenericMethod(serviceType);
            
            // Reflection failures are only written to the console, not rethrown. The concrete
            // singleton is already registered, so the type can resolve even if it never starts as
            // a hosted service.
            try
            {
                // A null method silently skips the IHostedService registration.
                addHostedServiceMethod?.Invoke(null, [services]);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Failed to register hosted service {serviceType.Name}: {ex.Message}");
            }
        }
        else
        {
            // STEP 2: Register regular services (non-hosted)
            switch (lifetime)
            {
                // Any lifetime value outside these three would register only the interfaces, not
                // the concrete type.
                case ServiceLifetime.Singleton:
                    services.AddSingleton(serviceType);
                    break;
                case ServiceLifetime.Scoped:
                    services.AddScoped(serviceType);
                    break;
                case ServiceLifetime.Transient:
                    services.AddTransient(serviceType);
                    break;
            }
        }

        // STEP 3: Register all compatible interfaces implementing the service
        // Uses framework detection logic to exclude only framework-managed interfaces
        foreach (var interfaceType in serviceType.GetInterfaces()
                     .Where(i => !IsFrameworkInterface(i) && !IsTorroZoScopingInterface(i))
                     .ToList())
        {
            // Each interface forwards to the concrete registration, so all interfaces share one
            // instance within the lifetime. These registrations are added without the duplicate
            // check, so an interface implemented by several types resolves to the last one
            // registered.
            switch (lifetime)
            {
                case ServiceLifetime.Singleton:
                    // For singletons the forward resolves from the root provider, so every
                    // interface gets the same single instance.
                    services.AddSingleton(interfaceType, provider =>
                        provider.GetRequiredService(serviceType));
                    break;
                case ServiceLifetime.Scoped:
                    services.AddScoped(interfaceType, provider =>
                        provider.GetRequiredService(serviceType));
                    break;
                case ServiceLifetime.Transient:
                    services.AddTransient(interfaceType, provider =>
                        provider.GetRequiredService(serviceType));
                    break;
            }
        }
    }

    /// <summary>
    /// AddHostedService with a factory that resolves the concrete singleton; a later forward for the
    /// same type is skipped as a duplicate.
    /// </summary>
    private static void AddHostedServiceForward<T>(IServiceCollection services) where T : class, IHostedService
        => services.AddHostedService(provider => provider.GetRequiredService<T>());

    /// <summary>
    /// Checks if a type implements a given interface hierarchically.
    /// This searches both direct interface implementations and inherited interface hierarchies.
    /// Example: BaseService → PaperboyProcessor → InteractiveEventProcessor → IBaseService → IBackgroundProcess → IOEliteService
    /// This method also supports generic interface definitions like IDataRepository when type is IDataRepository&lt;T&gt;.
    /// </summary>
    /// <param name="type">The type to check</param>
    /// <param name="interfaceType">The interface to look for (can be a generic type definition)</param>
    /// <returns>True if the type implements the interface at any level</returns>
    internal static bool ImplementsInterfaceHierarchically(Type type, Type interfaceType)
    {
        // Handle generic interface definition checks (e.g., IDataRepository matching IDataRepository<User>)
        if (interfaceType.IsGenericTypeDefinition)
        {
            // Check all direct and inherited interfaces for generic type match
            if (type.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType))
                return true;

            // Check interface hierarchy for generic types
            var currentType = type.BaseType;
            // GetInterfaces already includes interfaces inherited from base classes. The base walk
            // repeats those checks and never changes the result.
            while (currentType != null && currentType != typeof(object))
            {
                if (currentType.GetInterfaces().Any(i => i.IsGenericType && i.GetGenericTypeDefinition() == interfaceType))
                    return true;
                currentType = currentType.BaseType;
            }
            
            return false;
        }

        // Check direct interface implementations
        if (type.GetInterfaces().Any(i => i == interfaceType))
            return true;

        // Check interface inheritance hierarchy
        // Walk through base classes and their interface implementations
        var currentBaseType = type.BaseType;
        // The walk stops before object, which implements no interfaces anyway.
        while (currentBaseType != null && currentBaseType != typeof(object))
        {
            if (currentBaseType.GetInterfaces().Any(i => i == interfaceType))
                return true;
            currentBaseType = currentBaseType.BaseType;
        }

        // Check interface inheritance hierarchy
        // Some interfaces inherit from other interfaces (e.g., IBackgroundProcess → IOEliteService)
        return type.GetInterfaces().Any(i => interfaceType.IsAssignableFrom(i));
    }

    /// <summary>
    /// Identifies TorroZo scoping interfaces that should be used for lifetime management
    /// but NOT registered as service contracts themselves.
    /// </summary>
    /// <param name="interfaceType">The interface type to check</param>
    /// <returns>True if it's an TorroZo scoping interface</returns>
    internal static bool IsTorroZoScopingInterface(Type interfaceType)
    {
        // The marker interfaces only choose a lifetime. They are never exposed as contracts,
        // otherwise resolving one would return an arbitrary service.
        return interfaceType == typeof(ISingletonService) ||
               interfaceType == typeof(IScopedService) ||
               interfaceType == typeof(ITransientService);
    }

    /// <summary>
    /// Identifies framework-managed interfaces that should NOT be registered as service contracts.
    /// </summary>
    /// <param name="interfaceType">The interface type to check</param>
    /// <returns>True if it's a framework interface that should be excluded</returns>
    internal static bool IsFrameworkInterface(Type? interfaceType)
    {
        // Null counts as framework so that callers skip it instead of registering it.
        if (interfaceType == null)
            return true;

        // Direct framework interface exclusions
        if (interfaceType == typeof(IDisposable) || 
            interfaceType == typeof(IAsyncDisposable) ||
            interfaceType == typeof(IHostedService) ||
            interfaceType.IsGenericTypeDefinition)
        {
            return true;
        }

        // Check assembly-based framework detection
        var assembly = interfaceType.Assembly;
        var assemblyName = assembly.GetName().Name;
        
        // System namespaces and Microsoft platform assemblies
        var systemAssemblies = new[]
        {
            "mscorlib", "System", "System.Core", "System.Runtime", "netstandard",
            "Microsoft.Extensions.DependencyInjection.Abstractions",
            "Microsoft.Extensions.Hosting.Abstractions", 
            "Microsoft.Extensions.Logging.Abstractions",
            "Microsoft.Extensions.Configuration.Abstractions",
            "Microsoft.Extensions.Options",
            "Microsoft.AspNetCore.Http.Abstractions",
            "Microsoft.AspNetCore.Hosting.Abstractions",
            "Microsoft.AspNetCore.Mvc.Abstractions"
        };
        
        // Prefix matching on "System" covers every System.* assembly, including
        // System.Private.CoreLib.
        if (assemblyName != null && systemAssemblies.Any(fa => assemblyName.StartsWith(fa, StringComparison.OrdinalIgnoreCase)))
            return true;
        
        // Exclude collection interfaces and common .NET framework interfaces
        var interfaceName = interfaceType.Name.Split('`')[0];
        var frameworkNames = new[]
        {
            "IAsyncEnumerable", "IEnumerable", "ICollection", "IList", "IDictionary",
            "IReadOnlyCollection", "IReadOnlyList", "IReadOnlyDictionary", "IReadOnlySet",
            "IComparable", "IEquatable", "ICloneable"
        };
        
        // Whole names without the generic arity, so user interfaces that only start with one of
        // them, such as "IListProvider", are kept.
        if (frameworkNames.Contains(interfaceName, StringComparer.Ordinal))
            return true;
            
        // Exclude interfaces from specific framework namespaces
        var interfaceNamespace = interfaceType.Namespace;
        // Case-sensitive prefix match, so a namespace such as "SystemTools" is excluded too.
        if (!string.IsNullOrEmpty(interfaceNamespace))
        {
            // System namespaces (but not TorroZo.System or plugin system namespaces)
            if (interfaceNamespace.StartsWith("System", StringComparison.Ordinal) ||
                interfaceNamespace.StartsWith("Microsoft.Extensions", StringComparison.Ordinal) ||
                interfaceNamespace.StartsWith("Microsoft.AspNetCore", StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
