/*
 * Tests AddTorroZoDependencyInjections, which scans types and registers those marked by TorroZo
 * marker interfaces. Register limits the scan to the Di test namespace and then applies each
 * case's options. Lifetime reads the lifetime of the first registration for a type. Services and
 * repositories default to scoped; ISingletonService, ITransientService or the options override
 * that. A service also resolves through its own interfaces as the same scoped instance. Types
 * marked IDisableAssemblyLoad are skipped, hosted services are skipped unless asked for, and each
 * include or exclude filter leaves its target out.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Hosting.Tests.Di;
using TorroZo.Common.Infrastructure;
using TorroZo.Data;
using TorroZo.Services;
using Xunit;

namespace TorroZo.Common.Hosting.Tests.Di
{
    public interface IGreeter;
    public interface IListingService;
    /// <summary>
    /// Has two plain interfaces so the test can check that both resolve to the same scoped Greeter.
    /// </summary>
    public class Greeter : IGreeter, IListingService, IOEliteService;
    public class SingletonThing : ISingletonService, IOEliteService;
    public class TransientThing : ITransientService, IOEliteService;
    public class Order;
    public class OrderRepository : IDataRepository<Order>;
    public class SampleOptions : IOEliteOptions;
    /// <summary>
    /// IDisableAssemblyLoad keeps this type out even though it is a service.
    /// </summary>
    public class HiddenService : IOEliteService, IDisableAssemblyLoad;

    /// <summary>
    /// Carries no marker interface, and is registered only when RegisterHostedServices is on.
    /// </summary>
    public class PlainHostedService : BackgroundService
    {
        protected override Task ExecuteAsync(CancellationToken stoppingToken) => Task.CompletedTask;
    }
}

namespace TorroZo.Common.Hosting.Tests
{
    public class DiRegistrationTests
    {
        private static IServiceCollection Register(Action<TorroZoDependencyInjectionOptions>? configure = null)
            => new ServiceCollection().AddTorroZoDependencyInjections(options =>
            {
                // Without this prefix the scan would also reach the other test types.
                options.IncludeNamespacePrefixes = ["TorroZo.Common.Hosting.Tests.Di"];
                configure?.Invoke(options);
            });

        private static ServiceLifetime? Lifetime<T>(IServiceCollection services)
            => services.FirstOrDefault(d => d.ServiceType == typeof(T))?.Lifetime;

        [Fact]
        public void Discovered_types_get_lifetimes_from_their_scoping_interfaces_and_the_defaults()
        {
            var services = Register();

            Assert.Equal(ServiceLifetime.Scoped, Lifetime<Greeter>(services));
            Assert.Equal(ServiceLifetime.Singleton, Lifetime<SingletonThing>(services));
            Assert.Equal(ServiceLifetime.Transient, Lifetime<TransientThing>(services));
            Assert.Equal(ServiceLifetime.Scoped, Lifetime<OrderRepository>(services));
            // Options types are registered, but their lifetime is not fixed by this test.
            Assert.NotNull(Lifetime<SampleOptions>(services));
            Assert.Null(Lifetime<HiddenService>(services));
            Assert.Null(Lifetime<PlainHostedService>(services));
            using var provider = services.BuildServiceProvider();
            using var scope = provider.CreateScope();
            Assert.Same(scope.ServiceProvider.GetRequiredService<Greeter>(), scope.ServiceProvider.GetRequiredService<IGreeter>());
            Assert.Same(scope.ServiceProvider.GetRequiredService<Greeter>(), scope.ServiceProvider.GetRequiredService<IListingService>());
        }

        [Fact]
        public void Options_set_default_lifetimes_and_register_hosted_services_as_one_singleton()
        {
            var services = Register(options =>
            {
                options.ServiceLifetime = ServiceLifetime.Singleton;
                options.RepositoryLifetime = ServiceLifetime.Transient;
                options.RegisterHostedServices = true;
            });

            Assert.Equal(ServiceLifetime.Singleton, Lifetime<Greeter>(services));
            Assert.Equal(ServiceLifetime.Transient, Lifetime<OrderRepository>(services));
            using var provider = services.BuildServiceProvider();
            // Exactly one IHostedService is registered, and it is the same instance as the
            // concrete singleton, so the host does not start a second copy.
            Assert.Same(provider.GetRequiredService<PlainHostedService>(), Assert.Single(provider.GetServices<IHostedService>()));
        }

        /// <summary>
        /// Each row pairs an option with the type it must leave out. An include list that names
        /// only other assemblies drops Greeter too.
        /// </summary>
        public static TheoryData<Action<TorroZoDependencyInjectionOptions>, Type> Filters => new()
        {
            { o => o.ExcludeNamespacePrefixes = ["TorroZo.Common.Hosting.Tests.Di"], typeof(Greeter) },
            { o => o.ExcludeAssemblyPrefixes = ["TorroZo.Common.Hosting.Tests"], typeof(Greeter) },
            { o => o.IncludeAssemblyPrefixes = ["TorroZo.Restme"], typeof(Greeter) },
            { o => o.ExcludeServiceTypes.Add(typeof(Greeter)), typeof(Greeter) },
            { o => o.ServiceTypeFilter = t => t != typeof(Greeter), typeof(Greeter) },
            { o => o.ExcludeRepositoryTypes.Add(typeof(OrderRepository)), typeof(OrderRepository) },
            { o => o.RepositoryTypeFilter = _ => false, typeof(OrderRepository) }
        };

        [Theory]
        [MemberData(nameof(Filters))]
        public void Filters_leave_out_the_types_they_name(Action<TorroZoDependencyInjectionOptions> filter, Type leftOut)
        {
            var services = Register(filter);

            Assert.DoesNotContain(services, d => d.ServiceType == leftOut);
        }
    }
}
