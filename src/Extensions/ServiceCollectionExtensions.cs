using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Extensions;
using System.Reflection;
using TorroZo.Common.Infrastructure;
using TorroZo.Data;
using TorroZo.Services;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Extension methods for IServiceCollection to provide comprehensive TorroZo service registration
/// and dependency injection configuration. Implements an "include-all" philosophy where ALL
/// compatible services are registered by default, with exclusions applied only for framework-managed
/// interfaces and explicit configuration options.
/// </summary>
/// <remarks>
/// This class provides the core service registration functionality for TorroZo applications,
/// implementing reflection-based discovery of services, repositories, and hosted services.
/// The service registration engine supports:
/// 
/// - Hierarchical interface discovery (searches inheritance chains for implementations)
/// - Automatic lifetime management based on TorroZo scoping interfaces (ISingletonService, IScopedService, ITransientService)
/// - Comprehensive interface detection (registers ALL compatible interfaces, not just direct ones)
/// - Hosted service support with proper dual registration (see class-level notes below)
/// - Assembly filtering for targeted service discovery
/// - Assembly exclusion to prevent loading of specific assemblies
/// - Type-level filtering with namespace prefix support
/// - Repository pattern support with generic type definitions
/// 
/// Discovery Process:
/// 1. Search application assemblies for classes implementing target interfaces
/// 2. Filter types based on configured exclusions and inclusions
/// 3. Determine appropriate DI lifetime (Singleton/Scoped/Transient)
/// 4. Register types with all compatible interfaces (including inherited ones)
/// 5. Automatically handle hosted services (IHostedService/BackgroundService)
/// 
/// Service Discovery Philosophy:
/// - INCLUDE-ALL BY DEFAULT: Every compatible service interface is registered
/// - EXCLUDE FRAMEWORK ONLY: Only Microsoft.Extensions.*, System.*, and framework utilities are excluded
/// 
/// Default Lifetimes (when no TorroZo scoping interfaces are found):
/// - IOEliteService implementations: Scoped (consistent instances per request)
/// - IDataRepository&lt;T&gt; implementations: Scoped (data context-bound)
/// 
/// TorroZo Scoping Interface Lifetimes:
/// - ISingletonService: Singleton (one instance for application lifetime)
/// - IScopedService: Scoped (one instance per request/scope)
/// - ITransientService: Transient (new instance every time)
/// 
/// Generic Interface Support:
/// The service registration engine properly handles generic interface definitions like
/// IDataRepository&lt;T&gt; by detecting implementations with concrete type arguments
/// (e.g., UserRepository : IDataRepository&lt;User&gt;), ensuring proper generic type
/// constraint satisfaction during dependency injection resolution.
/// </remarks>
public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Adds and configures TorroZo dependency injections with comprehensive service discovery,
    /// registration, and automatic lifecycle management.
    /// 
    /// This method provides the primary entry point for TorroZo service registration,
    /// implementing intelligent discovery and registration of all TorroZo services,
    /// repositories, and hosted services with proper dependency injection lifetime management.
    /// </summary>
    /// <param name="services">The service collection to configure</param>
    /// <param name="configureOptions">
    /// Configuration action for customizing service discovery behavior.
    /// Allows specification of assembly filters, namespace exclusions, and lifetime overrides.
    /// </param>
    /// <returns>The configured service collection for method chaining</returns>
    /// <remarks>
    /// Service Discovery Process:
    /// 
    /// 1. Assembly Scanning:
    ///    - Scans all application assemblies for compatible service types
    ///    - Applies configured assembly filters for targeted discovery
    ///    - Skips system and framework assemblies for performance
    /// 
    /// 2. Service Type Discovery:
    ///    - Identifies classes implementing target service interfaces
    ///    - Applies type-level filters (namespaces, explicit exclusions)
    ///    - Validates that types are concrete classes (not abstract/interfaces)
    /// 
    /// 3. Lifetime Determination:
    ///    - Analyzes TorroZo scoping interfaces (ISingletonService/IScopedService/ITransientService)
    ///    - Applies default lifetimes based on service type
    ///    - Respects configured lifetime overrides
    /// 
    /// 4. Registration Process:
    ///    - Registers concrete types with determined lifetimes
    ///    - Registers all implemented interfaces that serve as service contracts
    ///    - Handles hosted services with proper background service registration
    /// 
    /// Supported Service Categories:
    /// 
    /// 1. Options/Configuration Services:
    ///    - Interface: IOEliteOptions and derived interfaces (IBackendApiOptions, etc.)
    ///    - Registration: Registered with all implemented interfaces
    /// 
    /// 2. Data Repositories:
    ///    - Interface: IDataRepository&lt;T&gt; and specialized variants
    ///    - Default Lifetime: Scoped
    ///    - Purpose: Data access patterns tied to request scope
    ///    - Registration: Supports generic type definition matching for proper DI resolution
    /// 
    /// 3. General Services:
    ///    - Interface: IOEliteService and specialized service interfaces
    ///    - Default Lifetime: Scoped
    ///    - Purpose: Business logic services with request-scoped lifecycle
    ///    - Registration: Automatic registration of all compatible interfaces
    /// 
    /// 4. Hosted Services:
    ///    - Interface: IHostedService and BackgroundService
    ///    - Default Lifetime: Singleton (required for background processing)
    ///    - Purpose: Long-running background processing tasks
    ///    - Registration: Dual registration (concrete + IHostedService)
    /// 
    /// Hosted Service Registration Pattern:
    /// Hosted services require special registration handling because background service
    /// execution is separate from dependency injection and must be managed externally.
    /// 
    /// Required Hosted Service Pattern:
    /// 1. Register concrete service type as Singleton:
    ///    services.AddSingleton&lt;YourService&gt;();
    /// 
    /// 2. CRITICAL: Register IHostedService explicitly:
    ///    services.AddSingleton&lt;IHostedService&gt;(provider =>
    ///        provider.GetRequiredService&lt;YourService&gt;());
    /// 
    /// This dual registration is mandatory because:
    /// - Background services execute outside the DI request scope
    /// - IHostedService pattern gives the hosting framework access to execute lifecycle methods
    /// - Singleton lifetime ensures consistent service start/stop behavior
    /// - Same pattern used by ASP.NET Core HostedService extensions system-wide
    /// 
    /// TorroZo Scoping Interface Benefits:
    /// 
    /// ISingletonService: Perfect for configuration services, caches, and shared state
    /// - Request: services.AddSingleton&lt;T&gt;() (detected via interface)
    /// - Instance Lifetime: One instance for entire application
    /// - Thread Safety: Must be thread-safe as it's shared across all requests
    /// 
    /// IScopedService: Ideal for business services and request-bound dependencies
    /// - Request: services.AddScoped&lt;T&gt;() (detected via interface)
    /// - Instance Lifetime: One instance per HTTP request or service scope
    /// - Thread Safety: Required only within single scope/request context
    /// 
    /// ITransientService: Perfect for lightweight, stateless services and utilities
    /// - Request: services.AddTransient&lt;T&gt;() (detected via interface)
    /// - Instance Lifetime: New instance every time service is injected
    /// - Thread Safety: Safe as each consumer gets its own dedicated instance
    /// 
    /// Usage Examples:
    /// 
    /// Basic Service Registration (recommended):
    /// <code>
    /// // Inject ONLY service interfaces in constructors
    /// public class UserController
    /// {
    ///     public UserController(IUserService userService, ILoggerService logger) { }
    /// }
    /// 
    /// // Implement TorroZo interfaces for automatic registration
    /// public class UserService : IUserService
    /// {
    ///     private readonly IUserRepository _userRepository;
    ///     private readonly IDbContext _dbContext; // Framework-injected database service
    ///     
    ///     public UserService(IUserRepository userRepository, IDbContext dbContext)
    ///     {
    ///         _userRepository = userRepository;
    ///         _dbContext = dbContext;
    ///     }
    /// }
    /// 
    /// // Registration with configuration
    /// services.AddTorroZoDependencyInjections();
    /// </code>
    /// 
    /// Advanced Configuration with Options:
    /// <code>
    /// services.AddTorroZoDependencyInjections(options =>
    /// {
    ///     // Service lifetime configuration
    ///     options.ServiceLifetime = ServiceLifetime.Scoped;
    ///     options.RepositoryLifetime = ServiceLifetime.Scoped;
    ///     
    ///     // Assembly discovery control (prefix matching)
    ///     options.IncludeAssemblyPrefixes = ["MyApp.", "MyCompany."];
    ///     options.ExcludeAssemblyPrefixes = ["MyApp.Tests"];
    /// });
    /// </code>
    /// 
    /// TorroZo Scoping Interface Usage:
    /// <code>
    /// // Singleton service - one instance for application lifetime
    /// public class CacheService : ISingletonService
    /// {
    ///     private readonly ConcurrentDictionary&lt;string, object&gt; _cache;
    ///     
    ///     public CacheService()
    ///     {
    ///         _cache = new ConcurrentDictionary&lt;string, object&gt;();
    ///     }
    ///     // Thread-safe cache operations
    /// }
    /// 
    /// // Scoped service - one instance per request/scope  
    /// public class UserService : IScopedService
    /// {
    ///     private readonly IUserRepository _repository; // Automatically injected
    ///     
    ///     public UserService(IUserRepository repository)
    ///     {
    ///         _repository = repository;
    ///     }
    ///     
    ///     // Service operations for single request
    /// }
    /// 
    /// // Transient service - new instance every time
    /// public class ValidationService : ITransientService
    /// {
    ///     public ValidationService() { }
    ///     
    ///     // Lightweight, stateless operations
    /// }
    /// </code>
    /// 
    /// Hosted Service Examples:
    /// <code>
    /// // Background service that routes to interface implementations
    /// public class OrderProcessingService : BackgroundService, ISingletonService
    /// {
    ///     private readonly IServiceProvider _serviceProvider;
    ///     
    ///     public OrderProcessingService(IServiceProvider serviceProvider)
    ///     {
    ///         _serviceProvider = serviceProvider;
    ///     }
    ///     
    ///     protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    ///     {
    ///         using var scope = _serviceProvider.CreateScope();
    ///         var processors = scope.ServiceProvider.GetServices&lt;IOrderProcessor&gt;();
    ///         
    ///         foreach (var processor in processors)
    ///         {
    ///             // Route each order to specific interface implementation
    ///             var route = processor.GetRouteKeys().FirstOrDefault();
    ///             if (processor.QueueHandlerKeys.Contains(route))
    ///             {
    ///                 await processor.ProcessOrderAsync(GetNextOrder(), stoppingToken);
    ///             }
    ///         }
    ///     }
    /// }
    /// 
    /// // Specialized interface implementations
    /// public class PremiumOrderProcessor : OrderProcessorBase, IOrderProcessor
    /// {
    ///     public override string[] QueueHandlerKeys => [PremiumHandlerKeys.PremiumOrders];
    ///     
    ///     public override async Task ProcessOrderAsync(object order, CancellationToken ct)
    ///     {
    ///         // Premium processing logic
    ///     }
    /// }
    /// </code>
    /// </remarks>
    public static IServiceCollection AddTorroZoDependencyInjections(
        this IServiceCollection services,
        Action<TorroZoDependencyInjectionOptions>? configureOptions = null)
    {
        // A fresh options instance per call, so settings never carry over between calls.
        var options = new TorroZoDependencyInjectionOptions();
        configureOptions?.Invoke(options);
        
        return AddTorroZoDependencyInjections(services, options);
    }
    
    /// <summary>
    /// Adds and configures TorroZo dependency injections using pre-configured options.
    /// This method implements the comprehensive service registration engine with
    /// automatic discovery, filtering, and intelligent lifetime determination.
    /// 
    /// Service Registration Process:
    /// 1. Discovery: Scans configured assemblies for compatible service types
    /// 2. Filtering: Applies type/namespace/assembly exclusion rules  
    /// 3. Lifetime Analysis: Determines DI lifetime from TorroZo scoping interfaces
    /// 4. Registration: Registers concrete types and all compatible interfaces
    /// 
    /// Key Features:
    /// - Intelligent lifetime detection from TorroZo scoping interfaces
    /// - Generic type definition support for repositories
    /// - Hosted service handling with proper registration patterns
    /// - Framework separation prevents over-registration of framework types
    /// </summary>
    /// <param name="services">The service collection to configure</param>
    /// <param name="options">Pre-configured options for service discovery and registration</param>
    /// <returns>The configured service collection for method chaining</returns>
    static IServiceCollection AddTorroZoDependencyInjections(
        this IServiceCollection services,
        TorroZoDependencyInjectionOptions options)
    {
        // STEP 1: Discover ALL types that implement IOEliteOptions hierarchically
        var optionsTypes = DiscoverTypesHierarchically(typeof(IOEliteOptions), options, isService: true);
        
        // STEP 2: Register each options type with ALL compatible interfaces (including derived ones)
        foreach (var optionsType in optionsTypes)
        {
            // Options types go through the same lifetime rules as services, since isService is
            // true. They are registered first, so later passes skip them through the duplicate
            // check.
            ServiceRegistrationExtensions.RegisterService(services, optionsType, isService: true, options: options);
        }
        
        // STEP 3: Discover ALL types that implement IDataRepository<T> hierarchically
        var repositoryTypes = DiscoverTypesHierarchically(typeof(IDataRepository<>), options, isService: false);
        
        // STEP 4: Register each repository type with all repository-related interfaces
        // Repositories get Scoped lifetime by default for data context consistency
        foreach (var repositoryType in repositoryTypes)
        {
            // Matching uses the open generic definition, so any closed IDataRepository<T>
            // implementation qualifies. Repository filters and RepositoryLifetime apply here, not
            // the service ones.
            ServiceRegistrationExtensions.RegisterService(services, repositoryType, isService: false, options: options);
        }
        
        // STEP 5: Discover ALL types that implement IOEliteService hierarchically
        var serviceTypes = DiscoverTypesHierarchically(typeof(IOEliteService), options, isService: true);
        
        // STEP 6: Register each service type with ALL service interfaces they implement
        // This ensures comprehensive DI coverage for business logic services
        foreach (var serviceType in serviceTypes)
        {
            // A type that is both an options type and a service, or both a repository and a
            // service, was already registered by an earlier step and is skipped here. Its first
            // classification therefore decides its default lifetime.
            ServiceRegistrationExtensions.RegisterService(services, serviceType, isService: true, options: options);
        }

        // STEP 7: Discover ALL types that implement IHostedService hierarchically (optional)
        if (options.RegisterHostedServices)
        {
            // Runs last, so a hosted service that also implements IOEliteService has already gone
            // through RegisterService and been skipped here. The hosted path inside
            // RegisterService still handled it.
            var hostedServiceTypes = DiscoverTypesHierarchically(typeof(IHostedService), options, isService: true);
            foreach (var hostedServiceType in hostedServiceTypes)
                ServiceRegistrationExtensions.RegisterService(services, hostedServiceType, isService: true, options: options);
        }

        return services;
    }

    /// <summary>
    /// Hierarchically discovers all types that implement the specified interface across all assemblies.
    /// This method searches through interface hierarchies and finds all classes that implement the target interface
    /// either directly or through inheritance (base class or interface inheritance).
    /// </summary>
    /// <param name="interfaceType">The interface or base type to search for hierarchically</param>
    /// <param name="options">Discovery configuration options</param>
    /// <param name="isService">Whether this is a service type (affects exclusion logic)</param>
    /// <returns>Enumerable of all types that implement the interface hierarchically</returns>
    private static IEnumerable<Type> DiscoverTypesHierarchically(Type interfaceType, TorroZoDependencyInjectionOptions options, bool isService)
    {
        // Each discovery step repeats the full assembly scan, including the file probing, so one
        // registration call scans four times.
        return ServiceRegistrationExtensions.GetApplicationAssemblies(options)
            .SelectMany(a =>
            {
                // Types that fail to load are dropped rather than aborting the whole assembly.
                try { return a.GetTypes(); }
                catch (ReflectionTypeLoadException ex) 
                {
                    return ex.Types.Where(t => t != null)!;
                }
            })
            .Where(t => t != null && ShouldIncludeTypeHierarchically(t!, interfaceType, options, isService))
            .Cast<Type>();
    }

    /// <summary>
    /// Determines if a type should be included based on hierarchical interface implementation checking.
    /// Supports both direct interface implementations and inherited interface implementations.
    /// </summary>
    /// <param name="type">The type to evaluate</param>
    /// <param name="interfaceType">The target interface to check for hierarchically</param>
    /// <param name="options">Configuration options for filtering</param>
    /// <param name="isService">Whether this is a service type (affects exclusion logic)</param>
    /// <returns>True if the type should be included for registration</returns>
    private static bool ShouldIncludeTypeHierarchically(Type type, Type interfaceType, TorroZoDependencyInjectionOptions options, bool isService)
    {
        // Basic type validation
        if (type is null || !type.IsClass || type.IsAbstract)
            return false;

        // Check if type implements the target interface hierarchically
        if (!ServiceRegistrationExtensions.ImplementsInterfaceHierarchically(type, interfaceType))
            return false;

        // SPECIAL EXCLUSION: IDisableAssemblyLoad interface
        if (type.GetInterfaces().Contains(typeof(IDisableAssemblyLoad)))
            return false;

        // Check namespace/assembly filters
        if (!ServiceRegistrationExtensions.ShouldIncludeTypeByFilters(type, options))
            return false;

        // Check service/repository type exclusions
        if (isService)
        {
            // ExcludeServiceTypes also applies to options and hosted types, because those passes
            // use isService true as well.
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
    /// Adds TorroZo singleton dependencies to the service collection
    /// </summary>
    /// <param name="services">The service collection</param>
    /// <param name="configureOptions">Optional configuration for dependency injection options</param>
    /// <returns>The service collection for chaining</returns>
    [Obsolete("Use AddTorroZoDependencyInjections instead. This method will be removed in future versions.")]
    public static IServiceCollection AddTorroZoSingletons(
        this IServiceCollection services,
        Action<TorroZoDependencyInjectionOptions>? configureOptions = null)
    {
        // Forwards to the public overload, so options get the same defaults.
        return AddTorroZoDependencyInjections(services, configureOptions);
    }
}
