using Microsoft.Extensions.DependencyInjection;

namespace TorroZo.Common.Hosting.Bootstrap;

/// <summary>
/// Options of the automatic DI registration (AddTorroZoDependencyInjections).
/// </summary>
public class TorroZoDependencyInjectionOptions
{
    /// <summary>Lifetime of services without a scoping interface.</summary>
    public ServiceLifetime ServiceLifetime { get; set; } = ServiceLifetime.Scoped;

    /// <summary>Lifetime of repositories without a scoping interface.</summary>
    public ServiceLifetime RepositoryLifetime { get; set; } = ServiceLifetime.Scoped;

    /// <summary>Assembly name prefixes to scan; empty scans every discovered assembly.</summary>
    public string[] IncludeAssemblyPrefixes { get; set; } = [];

    /// <summary>Assembly name prefixes never scanned.</summary>
    public string[] ExcludeAssemblyPrefixes { get; set; } = [];

    /// <summary>Namespace prefixes to register; empty registers every namespace.</summary>
    public string[] IncludeNamespacePrefixes { get; set; } = [];

    /// <summary>Namespace prefixes never registered.</summary>
    public string[] ExcludeNamespacePrefixes { get; set; } = [];

    /// <summary>Service, options and hosted service types never registered.</summary>
    public HashSet<Type> ExcludeServiceTypes { get; set; } = [];

    /// <summary>Repository types never registered.</summary>
    public HashSet<Type> ExcludeRepositoryTypes { get; set; } = [];

    /// <summary>A service type is registered only when this returns true.</summary>
    public Func<Type, bool>? ServiceTypeFilter { get; set; }

    /// <summary>A repository type is registered only when this returns true.</summary>
    public Func<Type, bool>? RepositoryTypeFilter { get; set; }

    /// <summary>Whether every discovered IHostedService is registered; off by default.</summary>
    public bool RegisterHostedServices { get; set; }
}
