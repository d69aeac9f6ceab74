/*
 * Works out, for each peer in a YAML registry file, which integration profile applies and which
 * endpoint that profile selects. The profiles come from app configuration and from a separate
 * environment configuration. LoadAndValidate validates every profile value first. It then either
 * returns an empty instance or loads the registry and resolves each peer. Precedence runs:
 * per-peer environment override, then per-peer config override, then TORROZO_PROFILE, then
 * integration defaultProfile, then local-peers. Any bad value, duplicate, unmatched override or
 * disallowed endpoint throws TorroZoConfigurationException naming the offending key.
 */
using System.Collections.Frozen;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using YamlDotNet.Core;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;
using TorroZo.Common.Hosting.Exceptions;

namespace TorroZo.Common.Hosting.Configuration;

public sealed class PeerIntegrationProfiles
{
    private const string IntegrationKey = "torrozo:integration";
    private const string PlatformDefault = "local-peers";
    private const string MockProfile = "mock-peers";
    private const string UatProfile = "uat-peers";

    private static readonly Regex AllowedEndpoint = new(
        @"\Ahttps?://(?:localhost|127\.0\.0\.1|\[::1\]|[a-z0-9-]+\.uat\.peers\.example)(?::[0-9]+)?\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.NonBacktracking);

    private readonly FrozenDictionary<string, ResolvedPeer> _peers;

    private PeerIntegrationProfiles(string defaultProfile,
        Dictionary<string, ResolvedPeer> peers)
    {
        DefaultProfile = defaultProfile;
        _peers = peers.ToFrozenDictionary(StringComparer.OrdinalIgnoreCase);
    }

    public string DefaultProfile { get; }

    public IReadOnlyDictionary<string, ResolvedPeer> Peers => _peers;

    /// <summary>
    /// Normalizes the name first, so "billing-api" and "BillingApi" find the same entry; an unknown
    /// name throws KeyNotFoundException, as does every name when loading returned with no peers.
    /// </summary>
    public ResolvedPeer GetPeer(string peerName)
        => _peers[PeerKey(peerName)];

    public static PeerIntegrationProfiles LoadAndValidate(
        IConfiguration configuration,
        IConfiguration environment,
        string registryPath)
    {
        var integration = configuration.GetSection(IntegrationKey);
        var peers = integration.GetSection("peers");
        var integrationProfile = ReadProfile(
            integration,
            "defaultProfile",
            $"{IntegrationKey}:defaultProfile");
        // Both global sources are validated even if per-peer overrides make them irrelevant, so a
        // bad TORROZO_PROFILE always fails loading.
        var envProfile = ReadProfile(environment, "PROFILE", "TORROZO_PROFILE");
        var defaultProfile = envProfile ?? integrationProfile ?? PlatformDefault;
        var resolved = new Dictionary<string, ResolvedPeer>(StringComparer.OrdinalIgnoreCase);
        var perPeerOverrides = new Dictionary<string, (string Profile, string Key)>(
            StringComparer.OrdinalIgnoreCase);
        var environmentOverrides = new Dictionary<string, (string Profile, string Key)>(
            StringComparer.OrdinalIgnoreCase);

        // These override loops run before the enabled check below, so an invalid per-peer profile
        // throws even when peers are disabled.
        foreach (var child in peers.GetChildren())
        {
            var key = $"{child.Path}:profile";
            var profile = ReadProfile(child, "profile", key);
            if (profile is not null)
                AddOverride(perPeerOverrides, child.Key, profile, key);
        }

        foreach (var override_ in environment.GetSection("PEERS").GetChildren())
        {
            var key = $"TORROZO_PEERS__{override_.Key}";
            // A bare TORROZO_PEERS__X=value has a value and no children; only the nested
            // __PROFILE form is accepted, so a bare one fails instead of being silently ignored.
            if (override_.Value is not null || !override_.GetChildren().Any())
                throw Error(key,
                    $"Invalid bare peer override '{key}' with value '{override_.Value ?? "<null>"}'. Use '{key}__PROFILE'.");

            var profileKey = $"{key}__PROFILE";
            var profile = ReadProfile(override_, "PROFILE", profileKey);
            if (profile is not null)
                AddOverride(environmentOverrides, override_.Key, profile, profileKey);
        }

        // && binds tighter than ||: the registry is skipped when there is no integration section,
        // no environment profile and no environment override, or whenever peers:enabled is
        // "false".
        if (!integration.Exists() && envProfile is null && environmentOverrides.Count == 0 ||
            string.Equals(peers["enabled"], "false", StringComparison.OrdinalIgnoreCase))
            return new PeerIntegrationProfiles(defaultProfile, resolved);

        var registry = ReadRegistry(registryPath);
        foreach (var peer in registry.Peers)
        {
            if (string.IsNullOrWhiteSpace(peer.Name))
                throw Error(registryPath, $"Registry peer has no name.");

            var key = PeerKey(peer.Name);
            // A missing peer yields a default tuple whose Profile is null, so the ?? chain falls
            // through; an environment uat-peers beats a config mock-peers for the same peer.
            var profile = environmentOverrides.GetValueOrDefault(key).Profile ??
                perPeerOverrides.GetValueOrDefault(key).Profile ?? defaultProfile;
            // Both fields must be non-empty for every peer, even a mock one that uses neither.
            var (local, uat) = ReadEndpointFields(registryPath, peer.Name, peer.Endpoints);
            // ReadProfile admits only three values, so the discard arm is local-peers; mock-peers
            // gives a null endpoint and skips URL checks.
            var endpoint = profile switch
            {
                MockProfile => null,
                UatProfile => ValidateSelectedEndpoint(registryPath, peer.Name, uat, isUat: true),
                _ => ValidateSelectedEndpoint(registryPath, peer.Name, local, isUat: false)
            };
            if (!resolved.TryAdd(key, new ResolvedPeer(profile, endpoint)))
                throw Error(registryPath, $"Duplicate peer '{peer.Name}' in the registry.");
        }

        // Config overrides are checked before environment ones; any whose normalized name matches
        // no registry peer throws with its own key.
        foreach (var (peer, (_, overrideKey)) in perPeerOverrides.Concat(environmentOverrides))
            if (!resolved.ContainsKey(peer))
                throw Error(overrideKey, $"Peer override '{overrideKey}' has no matching registry peer.");

        return new PeerIntegrationProfiles(defaultProfile, resolved);
    }

    /// <summary>
    /// Hyphens are dropped so that a registry name like "billing-api" matches an environment key
    /// like TORROZO_PEERS__billingapi; with the case-insensitive comparers, names differing only
    /// in hyphens or case collide and are reported as duplicates.
    /// </summary>
    private static string PeerKey(string name) => name.Replace("-", string.Empty, StringComparison.Ordinal);

    /// <summary>
    /// Keying by PeerKey makes overrides for "billing-api" and "billingapi" in one source collide,
    /// and the second throws.
    /// </summary>
    private static void AddOverride(Dictionary<string, (string Profile, string Key)> overrides,
        string peer, string profile, string key)
    {
        if (!overrides.TryAdd(PeerKey(peer), (profile, key)))
            throw Error(key, $"Duplicate profile override for peer '{peer}' at '{key}'.");
    }

    /// <summary>
    /// Returns null only when the child is absent; the name matches ignoring case but the value
    /// must equal a profile name exactly, so "UAT-PEERS", an empty value or a section with children
    /// throws.
    /// </summary>
    private static string? ReadProfile(IConfiguration parent, string name, string key)
    {
        var child = parent.GetChildren()
            .FirstOrDefault(child => child.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (child is null)
            return null;
        var value = child.Value;
        if (!child.GetChildren().Any() && value is MockProfile or PlatformDefault or UatProfile)
            return value;
        throw Error(key, $"Unknown peer integration profile '{value ?? "<null>"}' at '{key}'. " +
            "Allowed values: mock-peers | local-peers | uat-peers. Check TORROZO_PEERS__* / TORROZO_PROFILE / appsettings.init.json.");
    }

    /// <summary>
    /// The null-conditional makes a missing endpoints block fail as a missing local.
    /// </summary>
    private static (string Local, string Uat) ReadEndpointFields(string path,
        string peer, RegistryEndpoints? endpoints)
    {
        if (string.IsNullOrWhiteSpace(endpoints?.Local))
            throw Error(path, $"Registry endpoints.local for peer '{peer}' must be a non-empty string.");
        if (string.IsNullOrWhiteSpace(endpoints.Uat))
            throw Error(path, $"Registry endpoints.uat for peer '{peer}' must be a non-empty string.");
        return (endpoints.Local, endpoints.Uat);
    }

    /// <summary>
    /// isUat only picks the field name for the message; both fields face the same allow-list and
    /// must also parse as an absolute Uri with a known host type.
    /// </summary>
    private static Uri ValidateSelectedEndpoint(string path, string peer,
        string value, bool isUat)
    {
        if (AllowedEndpoint.IsMatch(value) &&
            Uri.TryCreate(value, UriKind.Absolute, out var endpoint) &&
            endpoint.HostNameType != UriHostNameType.Unknown)
            return endpoint;
        var field = isUat ? "uat" : "local";
        throw Error(path, $"Selected registry endpoints.{field} '{value}' for peer '{peer}' is not an allowed " +
            "peer endpoint. Allowed: HTTP(S) on localhost, 127.0.0.1, [::1] or *.uat.peers.example (BR-DEV-003).");
    }

    private static Registry ReadRegistry(string path)
    {
        Registry? registry;
        try
        {
            using var reader = File.OpenText(path);
            // camelCase maps YAML keys such as schemaVersion onto the classes below; a repeated
            // mapping key is rejected as a YamlException, reported with line and column.
            registry = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .WithDuplicateKeyChecking()
                .WithEnforceNullability()
                .Build()
                .Deserialize<Registry>(reader);
        }
        catch (YamlException ex)
        {
            throw new TorroZoConfigurationException(
                $"CONFIGURATION ERROR: Invalid peer registry '{path}' at line {ex.Start.Line}, column {ex.Start.Column}: {ex.Message}",
                path, ex);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new TorroZoConfigurationException(
                $"CONFIGURATION ERROR: Cannot load peer registry '{path}'.",
                path, ex);
        }

        // The property pattern also fails for a null result or a null peers list, and null list
        // entries are rejected before names are read.
        if (registry is not { SchemaVersion: 1, Peers.Count: > 0 } ||
            registry.Peers.Any(peer => peer is null))
            throw Error(path, $"Registry '{path}' must have schemaVersion 1 and a non-empty peers list.");
        // An empty profiles map passes; a null map, a null definition or any other key throws.
        if (registry.Profiles is null ||
            registry.Profiles.Any(entry => entry.Value is null ||
                entry.Key is not (MockProfile or PlatformDefault or UatProfile)))
            throw Error(path, "Registry profiles must map supported profile names to definitions.");

        return registry;
    }

    /// <summary>
    /// Carries the configuration key or registry path at fault, with no inner exception.
    /// </summary>
    private static TorroZoConfigurationException Error(string key, string message)
        => new("CONFIGURATION ERROR: " + message, key, null);

    /// <summary>
    /// Shape of the registry YAML; schemaVersion, profiles and peers are checked in ReadRegistry,
    /// and each peer's name and endpoints drive resolution.
    /// </summary>
    private sealed class Registry
    {
        public int SchemaVersion { get; set; }
        public int RegistryVersion { get; set; }
        public Dictionary<string, RegistryProfile> Profiles { get; set; } = new();
        public List<RegistryPeer> Peers { get; set; } = new();
    }

    private sealed class RegistryProfile
    {
        public string? Description { get; set; }
        public string? EndpointPattern { get; set; }
        public bool AllowedInCi { get; set; }
    }

    private sealed class RegistryPeer
    {
        public string? Name { get; set; }
        public string? DisplayName { get; set; }
        public string? Description { get; set; }
        public string? Repository { get; set; }
        public RegistryEndpoints? Endpoints { get; set; }
        public string? ContractUrl { get; set; }
        public string? ContractVersion { get; set; }
        public string? MinVersion { get; set; }
        public string? Channel { get; set; }
        public bool Critical { get; set; }
        public string? Mutability { get; set; }
        public string? TestTenantId { get; set; }
        public string? ResetPolicy { get; set; }
        public RegistryCredentials? Credentials { get; set; }
        public string? HealthEndpoint { get; set; }
        public string? VersionEndpoint { get; set; }
    }

    private sealed class RegistryCredentials
    {
        public string? Mode { get; set; }
        public string? Source { get; set; }
        public string? KeychainService { get; set; }
        public List<string>? Scopes { get; set; }
    }

    private sealed class RegistryEndpoints
    {
        public string? Local { get; set; }
        public string? Uat { get; set; }
    }
}

/// <summary>
/// Endpoint is null exactly when Profile is mock-peers.
/// </summary>
public sealed record ResolvedPeer(string Profile, Uri? Endpoint);
