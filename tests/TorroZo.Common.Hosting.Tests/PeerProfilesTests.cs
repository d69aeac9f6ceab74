/*
 * Tests PeerIntegrationProfiles.LoadAndValidate, which reads a YAML peer registry from a file and
 * picks a profile for each peer from app configuration and environment. The default profile comes
 * from PROFILE in the environment, then torrozo:integration:defaultProfile, then local-peers. A
 * peer's own profile comes from PEERS:<name without hyphens>:PROFILE, then its configuration
 * entry, then the default. Local and UAT profiles resolve to the registry endpoint, and the mock
 * profile to none.
 */
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Hosting.Configuration;
using TorroZo.Common.Hosting.Exceptions;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

public sealed class PeerProfilesTests : IDisposable
{
    /// <summary>
    /// Each peer has a local and a uat endpoint. local-peers selects the local one, uat-peers the
    /// uat one, and mock-peers neither.
    /// </summary>
    public const string Registry = """
        schemaVersion: 1
        registryVersion: 1
        profiles:
          local-peers: {description: local}
          mock-peers: {description: mock}
          uat-peers: {description: uat}
        peers:
          - name: billing-api
            endpoints: {local: "http://localhost:5001", uat: "https://billing.uat.peers.example"}
          - name: ledger
            endpoints: {local: "http://127.0.0.1:5002", uat: "https://ledger.uat.peers.example"}
        """;

    private readonly string _registryPath = Path.GetTempFileName();

    public void Dispose() => File.Delete(_registryPath);

    /// <summary>
    /// Drops pairs with a null value, so a theory can leave a key unset by passing null.
    /// </summary>
    private static Dictionary<string, string?> Values(params (string Key, string? Value)[] values)
        => values.Where(v => v.Value is not null).ToDictionary(v => v.Key, v => v.Value);

    private PeerIntegrationProfiles Load(Dictionary<string, string?> settings,
        Dictionary<string, string?>? environment = null, string registry = Registry)
    {
        // Rewritten on every load so each case can supply its own registry text.
        File.WriteAllText(_registryPath, registry);
        static IConfiguration Build(Dictionary<string, string?>? values)
            => new ConfigurationBuilder().AddInMemoryCollection(values ?? []).Build();
        return PeerIntegrationProfiles.LoadAndValidate(Build(settings), Build(environment), _registryPath);
    }

    [Fact]
    public void Peers_take_the_default_profile_unless_configuration_or_environment_overrides_them()
    {
        var profiles = Load(
            Values(("torrozo:integration:defaultProfile", "uat-peers"), ("torrozo:integration:peers:ledger:profile", "mock-peers")),
            Values(("PEERS:billingapi:PROFILE", "local-peers")));

        Assert.Equal("uat-peers", profiles.DefaultProfile);
        Assert.Equal(new ResolvedPeer("local-peers", new Uri("http://localhost:5001")), profiles.GetPeer("billing-api"));
        Assert.Equal(new ResolvedPeer("mock-peers", null), profiles.GetPeer("ledger"));
    }

    [Theory]
    [InlineData(null, null, "local-peers", "http://127.0.0.1:5002/")]
    [InlineData(null, "uat-peers", "uat-peers", "https://ledger.uat.peers.example/")]
    [InlineData("mock-peers", "uat-peers", "mock-peers", null)]
    public void The_environment_profile_wins_over_the_configured_default_which_wins_over_local_peers(
        string? environmentProfile, string? configuredProfile, string expected, string? endpoint)
    {
        var profiles = Load(
            Values(("torrozo:integration:defaultProfile", configuredProfile), ("torrozo:integration:owner", "tests")),
            Values(("PROFILE", environmentProfile)));

        Assert.Equal(expected, profiles.DefaultProfile);
        // Uri.ToString adds the trailing slash seen in the expected endpoints.
        Assert.Equal(endpoint, profiles.GetPeer("ledger").Endpoint?.ToString());
    }

    /// <summary>
    /// The rows, in order, cover an unknown profile, a local endpoint off the loopback address with
    /// local-peers chosen, an override for a peer not in the registry, a bare PEERS:ledger
    /// environment key, a duplicated ledger peer, and schema version 2.
    /// </summary>
    [Theory]
    [InlineData("torrozo:integration:defaultProfile", "prod-peers", null, "", "")]
    [InlineData("torrozo:integration:defaultProfile", "local-peers", null, "localhost:5001", "10.1.2.3:5001")]
    [InlineData("torrozo:integration:peers:nobody:profile", "uat-peers", null, "", "")]
    [InlineData("torrozo:integration:owner", "tests", "PEERS:ledger", "", "")]
    [InlineData("torrozo:integration:owner", "tests", null, "peers:\n",
        "peers:\n  - name: ledger\n    endpoints: {local: \"http://localhost:1\", uat: \"https://x.uat.peers.example\"}\n")]
    [InlineData("torrozo:integration:owner", "tests", null, "schemaVersion: 1", "schemaVersion: 2")]
    public void Invalid_profiles_overrides_and_registries_fail(string key, string value,
        string? bareEnvironmentOverride, string registryText, string replacement)
    {
        var registry = registryText == "" ? Registry : Registry.Replace(registryText, replacement);

        // When bareEnvironmentOverride is null, Values drops the single pair, leaving no
        // environment entries.
        Assert.Throws<TorroZoConfigurationException>(() =>
            Load(Values((key, value)), Values((bareEnvironmentOverride ?? "", bareEnvironmentOverride is null ? null : "uat-peers")), registry));
    }

    [Fact]
    public void Disabled_peers_resolve_nothing()
    {
        // With peers disabled, no peers are resolved, and asking for one throws
        // KeyNotFoundException.
        var profiles = Load(Values(("torrozo:integration:peers:enabled", "false")));

        Assert.Empty(profiles.Peers);
        Assert.Throws<KeyNotFoundException>(() => profiles.GetPeer("ledger"));
    }
}
