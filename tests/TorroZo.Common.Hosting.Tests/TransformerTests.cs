/*
 * Tests transformer discovery, which scans assemblies for IModelTransformer types, filters them by
 * type, namespace and assembly options, creates instances and hands them to
 * IModelTransformationService. The fixture types sit in two nested namespaces and vary in access,
 * abstractness and constructor, so each filter has something to keep or drop.
 * RecordingTransformationService records the runtime type of each transformer it receives, letting
 * tests compare sets of types. Discovery alone returns every matching type, while registration
 * only yields the ones that could be constructed.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;
using TorroZo.Common.Hosting.ModelTransformation;
using TorroZo.Common.Hosting.Tests.Transformers;
using TorroZo.Common.Hosting.Tests.Transformers.Other;
using TorroZo.Common.ModelTransformation;
using TorroZo.Services.ModelTransformation;
using Xunit;

namespace TorroZo.Common.Hosting.Tests.Transformers
{
    public class OrderTransformer : IModelTransformer;
    /// <summary>
    /// Internal, so it is dropped when IncludeInternalTypes is false.
    /// </summary>
    internal class InternalTransformer : IModelTransformer;
    /// <summary>
    /// Abstract, so it is listed only when IncludeAbstractTypes is true.
    /// </summary>
    public abstract class AbstractTransformer : IModelTransformer;
    /// <summary>
    /// Has no parameterless constructor: discovery still lists it, but registration cannot create
    /// it, so it never appears among registered types and triggers the error in the
    /// ThrowOnInstantiationErrors test.
    /// </summary>
    public class NeedsArgumentTransformer(string name) : IModelTransformer;
}

namespace TorroZo.Common.Hosting.Tests.Transformers.Other
{
    public class OtherTransformer : IModelTransformer;
}

namespace TorroZo.Common.Hosting.Tests
{
    public class RecordingTransformationService : IModelTransformationService
    {
        public List<Type> Registered { get; } = [];
        /// <summary>
        /// Duplicates are kept, so a type registered twice shows up twice, which the last test
        /// counts.
        /// </summary>
        public void RegisterTransformer(IModelTransformer transformer) => Registered.Add(transformer.GetType());
    }

    public class TransformerTests
    {
        /// <summary>
        /// Lives in TorroZo.Common.Hosting.Tests, outside the default "Transformers*" pattern, so
        /// only a pattern naming that namespace finds it.
        /// </summary>
        public class NestedTransformer : IModelTransformer;

        /// <summary>
        /// The types the default test options both discover and can construct, i.e. the expected
        /// set of successful registrations.
        /// </summary>
        private static readonly Type[] Concrete = [typeof(OrderTransformer), typeof(InternalTransformer), typeof(OtherTransformer)];

        /// <summary>
        /// Scans only this test assembly and namespaces starting with the Transformers prefix,
        /// which the trailing * extends to the Other sub-namespace, then applies the per-case
        /// change.
        /// </summary>
        private static TransformerDiscoveryOptions TestOptions(Action<TransformerDiscoveryOptions>? configure = null)
        {
            var options = TransformerDiscoveryOptions.ForAssemblies(typeof(TransformerTests).Assembly);
            options.IncludeNamespacePatterns = ["TorroZo.Common.Hosting.Tests.Transformers*"];
            configure?.Invoke(options);
            return options;
        }

        [Fact]
        public async Task Auto_discovery_registers_the_found_transformers_when_the_host_starts()
        {
            var recorder = new RecordingTransformationService();
            var builder = new HostApplicationBuilder(new HostApplicationBuilderSettings { DisableDefaults = true });
            // The recorder is added after the discovery setup, so as the last
            // IModelTransformationService registration it is the one resolved.
            builder.Services.AddLogging().AddModelTransformationWithAutoDiscovery(TestOptions())
                .AddSingleton<IModelTransformationService>(recorder);
            using var host = builder.Build();

            await host.StartAsync();

            Assert.Equal(Concrete.ToHashSet(), recorder.Registered.ToHashSet());
            await host.StopAsync();
        }

        /// <summary>
        /// Each row pairs an options change with the discovered types. The ExcludeAssemblyPatterns
        /// "*.Tests" rows show exclusion only affecting auto-discovered assemblies: the explicit
        /// AssembliesToScan list still yields everything, while an auto-discovered scan with the
        /// same exclusion yields nothing.
        /// </summary>
        public static TheoryData<Action<TransformerDiscoveryOptions>, Type[]> Filters => new()
        {
            { _ => { }, [.. Concrete, typeof(NeedsArgumentTransformer)] },
            { o => o.IncludeInternalTypes = false, [typeof(OrderTransformer), typeof(OtherTransformer), typeof(NeedsArgumentTransformer)] },
            { o => { o.IncludeInternalTypes = false; o.IncludeNamespacePatterns = ["TorroZo.Common.Hosting.Tests"]; }, [typeof(NestedTransformer)] },
            { o => o.IncludeAbstractTypes = true, [.. Concrete, typeof(NeedsArgumentTransformer), typeof(AbstractTransformer)] },
            { o => o.IncludeNamespacePatterns = ["*.Other"], [typeof(OtherTransformer)] },
            { o => o.ExcludeNamespacePatterns = ["*.Other"], [typeof(OrderTransformer), typeof(InternalTransformer), typeof(NeedsArgumentTransformer)] },
            { o => o.IncludeTransformerTypes = [typeof(OrderTransformer)], [typeof(OrderTransformer)] },
            { o => o.ExcludeTransformerTypes = [typeof(OrderTransformer), typeof(NeedsArgumentTransformer)], [typeof(InternalTransformer), typeof(OtherTransformer)] },
            { o => o.CustomFilter = t => t.Name.StartsWith("Other"), [typeof(OtherTransformer)] },
            {
                o =>
                {
                    // Clearing the explicit list forces auto discovery, and the ? wildcard stands
                    // for one character, so "Test?" still matches this test assembly.
                    o.AssembliesToScan = [];
                    o.AutoDiscoverAssemblies = true;
                    o.IncludeAssemblyPatterns = ["TorroZo.Common.Hosting.Test?"];
                },
                [.. Concrete, typeof(NeedsArgumentTransformer)]
            },
            { o => o.ExcludeAssemblyPatterns = ["*.Tests"], [.. Concrete, typeof(NeedsArgumentTransformer)] },
            { o => { o.AssembliesToScan = []; o.AutoDiscoverAssemblies = true; o.ExcludeAssemblyPatterns = ["*.Tests"]; }, [] }
        };

        [Theory]
        [MemberData(nameof(Filters))]
        public async Task Discovery_applies_its_type_namespace_and_assembly_filters(Action<TransformerDiscoveryOptions> filter, Type[] expected)
        {
            var discovery = new TransformerDiscoveryService(NullLogger<TransformerDiscoveryService>.Instance);

            var found = await discovery.DiscoverTransformerTypesAsync(TestOptions(filter));

            Assert.Equal(expected.ToHashSet(), found.ToHashSet());
        }

        [Fact]
        public async Task ForTypes_registers_the_named_types_and_instantiation_errors_throw_when_asked()
        {
            var discovery = new TransformerDiscoveryService(NullLogger<TransformerDiscoveryService>.Instance);
            var recorder = new RecordingTransformationService();

            // ForTypes registers exactly the named types without scanning.
            await discovery.DiscoverAndRegisterTransformersAsync(recorder, TransformerDiscoveryOptions.ForTypes(typeof(OrderTransformer), typeof(OtherTransformer)));
            Assert.Equal([typeof(OrderTransformer), typeof(OtherTransformer)], recorder.Registered.ToHashSet());

            var options = TransformerDiscoveryOptions.ForTypes(typeof(NeedsArgumentTransformer));
            // Without this flag NeedsArgumentTransformer is skipped quietly; with it the failed
            // creation surfaces as InvalidOperationException.
            options.ThrowOnInstantiationErrors = true;
            await Assert.ThrowsAsync<InvalidOperationException>(() => discovery.DiscoverAndRegisterTransformersAsync(recorder, options));
        }

        [Fact]
        public async Task Manual_discovery_and_AddModelTransformer_register_into_the_transformation_service()
        {
            var recorder = new RecordingTransformationService();
            using var services = new ServiceCollection().AddLogging().AddModelTransformation()
                .AddSingleton<IModelTransformationService>(recorder)
                .AddModelTransformer<OrderTransformer>()
                .BuildServiceProvider();

            // Discovery here runs from the built provider rather than at host start, and fills the
            // recorder with the same set.
            await services.DiscoverAndRegisterTransformersAsync(TestOptions());
            Assert.Equal(Concrete.ToHashSet(), recorder.Registered.ToHashSet());

            using var scope = services.CreateScope();
            scope.ServiceProvider.GetRequiredService<OrderTransformer>();
            // One registration comes from discovery, and resolving OrderTransformer through the
            // service added by AddModelTransformer registers it a second time.
            Assert.Equal(2, recorder.Registered.Count(t => t == typeof(OrderTransformer)));
        }
    }
}
