using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Hosting.Lifecycle;

namespace TorroZo.Common.Hosting.Configuration;

/// <summary>
/// Background service that fetches configuration from Kortex during startup and periodically refreshes it.
/// </summary>
public class KortexConfigurationService : TorroZoBackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly KortexConfigurationOptions _options;
    private IConfiguration? _mergedConfiguration;
    private bool _isConfigurationLoaded;
    private int _consecutiveFailures;
    private string? _cachedJwtSecret;
    private string? _cachedJwtIssuer;
    private DateTime _lastSuccessfulFetch = DateTime.MinValue;
    private DateTime _lastJwtFetch = DateTime.MinValue;
    private readonly TimeSpan _jwtCacheTimeout = TimeSpan.FromMinutes(5);
    
    public KortexConfigurationService(
        IServiceProvider serviceProvider,
        ILogger<KortexConfigurationService> logger,
        IConfiguration configuration,
        KortexConfigurationOptions? options = null)
        : base(logger)
    {
        _configuration = configuration;
        _options = options ?? new KortexConfigurationOptions();
    }
    
    /// <summary>
    /// Gets the merged configuration (local + remote)
    /// </summary>
    /// <returns>The configuration instance</returns>
    public IConfiguration GetConfiguration()
    {
        // Until the first successful merge this returns the local configuration.
        return _mergedConfiguration ?? _configuration;
    }
    
    /// <summary>
    /// Indicates whether the configuration has been successfully loaded
    /// </summary>
    public bool IsConfigurationLoaded => _isConfigurationLoaded;
    
    /// <summary>
    /// Gets the last successful configuration fetch time
    /// </summary>
    public DateTime LastSuccessfulFetch => _lastSuccessfulFetch;
    
    /// <summary>
    /// Gets the number of consecutive fetch failures
    /// </summary>
    public int ConsecutiveFailures => _consecutiveFailures;
    
    /// <summary>
    /// Gets configuration status information
    /// </summary>
    /// <returns>Configuration status information</returns>
    public KortexConfigurationStatus GetStatus()
    {
        return new KortexConfigurationStatus
        {
            IsLoaded = _isConfigurationLoaded,
            LastSuccessfulFetch = _lastSuccessfulFetch,
            ConsecutiveFailures = _consecutiveFailures,
            IsHealthy = _consecutiveFailures < _options.MaxConsecutiveFailures,
            NextRefreshIn = _lastSuccessfulFetch.AddSeconds(_options.RefreshIntervalSeconds) - DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// Gets the JWT signing key from Kortex
    /// </summary>
    /// <returns>The JWT signing key</returns>
    /// <exception cref="InvalidOperationException">Thrown when unable to retrieve the JWT key from Kortex</exception>
    public async Task<string> GetJwtSigningKeyAsync()
    {
        // Return cached value if still valid
        if (ShouldUseJwtCachedValue())
        {
            // The cache is used only while both the secret and the issuer are non-empty and under
            // five minutes old. If either is missing, every call goes back to the server.
            return _cachedJwtSecret!;
        }
        
        try
        {
            await FetchJwtConfigurationAsync();
            // A fetch can succeed without returning a secret. The throw here is caught below, so
            // that case also falls back to the local keys.
            return _cachedJwtSecret ?? throw new InvalidOperationException("Failed to fetch JWT signing key from Kortex");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to fetch JWT configuration from Kortex");
            
            // Try to fallback to local configuration if available
            var fallbackSecret = _configuration["Authentication:JwtSecret"] 
                              ?? _configuration["torrozo:authentication:jwtSecret"];
                              
            // An empty local value counts as absent. The search does not move on to the second key
            // when the first key holds an empty string.
            if (!string.IsNullOrEmpty(fallbackSecret))
            {
                Logger.LogWarning("Using fallback JWT secret from local configuration");
                return fallbackSecret;
            }
            
            // Unlike the issuer, the signing key has no built-in default. With no remote or local
            // value, callers get an exception.
            throw new InvalidOperationException("Unable to retrieve JWT signing key from Kortex or local configuration", ex);
        }
    }
    
    /// <summary>
    /// Gets the JWT issuer from Kortex
    /// </summary>
    /// <returns>The JWT issuer</returns>
    public async Task<string> GetJwtIssuerAsync()
    {
        // Return cached value if still valid
        if (ShouldUseJwtCachedValue())
        {
            return _cachedJwtIssuer!;
        }
        
        try
        {
            // Fetch configuration if cache is invalid
            await FetchJwtConfigurationAsync();
            return _cachedJwtIssuer ?? throw new InvalidOperationException("Failed to fetch JWT issuer from Kortex");
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "Failed to fetch JWT configuration from Kortex");
            
            // Try to fallback to local configuration if available
            var fallbackIssuer = _configuration["Authentication:Issuer"] 
                              ?? _configuration["torrozo:authentication:issuer"];
                              
            if (!string.IsNullOrEmpty(fallbackIssuer))
            {
                Logger.LogWarning("Using fallback JWT issuer from local configuration");
                return fallbackIssuer;
            }
            
            // This path never throws. A failed fetch with no local issuer always yields this fixed
            // value.
            return "torrozo-platform"; // Default fallback
        }
    }
    
    /// <summary>
    /// Checks if the cached JWT values are still valid
    /// </summary>
    private bool ShouldUseJwtCachedValue()
    {
        // Both values must be present for a cache hit. If the server never returns "issuer", each
        // call refetches even when the secret is fresh.
        return !string.IsNullOrEmpty(_cachedJwtSecret) 
            && !string.IsNullOrEmpty(_cachedJwtIssuer) 
            && DateTime.UtcNow - _lastJwtFetch < _jwtCacheTimeout;
    }
    
    /// <summary>
    /// Fetches JWT configuration from Kortex and caches it
    /// </summary>
    private async Task FetchJwtConfigurationAsync()
    {
        var kortexEndpoint = GetKortexEndpoint();
        if (string.IsNullOrEmpty(kortexEndpoint))
        {
            throw new InvalidOperationException("Kortex endpoint not configured");
        }
        
        // Use bootstrap credentials to authenticate with Kortex first
        var clientId = _configuration["kortex:bootstrap:clientId"] ?? "oe-internal-service";
        var clientSecret = _configuration["kortex:bootstrap:clientSecret"];
        
        if (string.IsNullOrEmpty(clientSecret))
        {
            throw new InvalidOperationException("Kortex client secret not configured in kortex:bootstrap:clientSecret");
        }
        
        using var httpClient = new System.Net.Http.HttpClient();
        httpClient.Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds);
        
        // Determine the correct protocol and URL structure
        string baseUrl;
        // Endpoints that include a scheme are used as given, minus trailing slashes. Without a
        // scheme, any endpoint containing "localhost" gets http and all others get https. No slash
        // trimming happens in that case.
        if (kortexEndpoint.StartsWith("http://") || kortexEndpoint.StartsWith("https://"))
        {
            baseUrl = kortexEndpoint.TrimEnd('/');
        }
        else
        {
            var protocol = kortexEndpoint.Contains("localhost") ? "http" : "https";
            baseUrl = $"{protocol}://{kortexEndpoint}";
        }
        
        // First, authenticate with Kortex using client credentials
        var authRequest = new
        {
            client_id = clientId,
            client_secret = clientSecret,
            grant_type = "client_credentials"
        };
        
        var authResponse = await httpClient.PostAsJsonAsync(
            $"{baseUrl}/auth/token", 
            authRequest);
        
        if (!authResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Failed to authenticate with Kortex: {authResponse.StatusCode}");
        }
        
        var authContent = await authResponse.Content.ReadAsStringAsync();
        using var authDoc = JsonDocument.Parse(authContent);
        
        if (!authDoc.RootElement.TryGetProperty("access_token", out var accessTokenElement))
        {
            throw new InvalidOperationException("Authentication response did not contain access_token");
        }
        
        var accessToken = accessTokenElement.GetString();
        
        // Now use the access token to fetch JWT configuration
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);
        var jwtResponse = await httpClient.GetAsync($"{baseUrl}/api/config/jwt");
        
        if (!jwtResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Failed to fetch JWT configuration from Kortex: {jwtResponse.StatusCode}");
        }
        
        var jwtContent = await jwtResponse.Content.ReadAsStringAsync();
        using var jwtDoc = JsonDocument.Parse(jwtContent);
        
        if (jwtDoc.RootElement.TryGetProperty("jwtSecret", out var secretElement))
        {
            _cachedJwtSecret = secretElement.GetString();
        }
        
        if (jwtDoc.RootElement.TryGetProperty("issuer", out var issuerElement))
        {
            _cachedJwtIssuer = issuerElement.GetString();
        }
        
        // The timestamp is stamped even when "jwtSecret" or "issuer" is absent from the response.
        // Any field that was not returned keeps its earlier cached value.
        _lastJwtFetch = DateTime.UtcNow;
        Logger.LogInformation("Successfully fetched JWT configuration from Kortex");
    }
    
    protected override async Task ExecuteServiceAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("🚀 Starting Kortex Configuration Service...");
        
        // The first fetch runs before the loop without waiting. It never throws, because
        // TryFetchConfigurationAsync catches per attempt.
        await TryFetchConfigurationAsync();
        
        // Start periodic refresh loop
        var refreshInterval = TimeSpan.FromSeconds(_options.RefreshIntervalSeconds);
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // The delay comes before each refresh. With the default of 300, the next fetch
                // starts five minutes after the previous retry cycle ends, not on a fixed
                // schedule.
                await Task.Delay(refreshInterval, cancellationToken);
                
                if (!cancellationToken.IsCancellationRequested)
                {
                    await TryFetchConfigurationAsync(); // Use the timeout-protected version
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested
                break;
            }
            catch (Exception ex)
            {
                Logger.LogError(ex, "❌ Unexpected error in configuration refresh loop");
                // Unexpected loop errors count toward the same failure counter that GetStatus uses
                // for health.
                _consecutiveFailures++;
                
                // Wait a bit longer before retrying after unexpected errors; cancellation ends the wait
                // without throwing, and the loop then ends
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }
        
        Logger.LogInformation("🛑 Kortex Configuration Service stopped");
    }
    
    private async Task TryFetchConfigurationAsync()
    {
        var maxRetries = _options.MaxRetryAttempts;
        var baseDelay = TimeSpan.FromSeconds(_options.BaseRetryDelaySeconds);
        
        // If MaxRetryAttempts is 0 or less, no attempt is made. Each call then just adds one
        // failure.
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                Logger.LogDebug("🔄 Configuration fetch attempt {Attempt}/{MaxRetries}", attempt, maxRetries);
                
                bool success = await FetchConfigurationWithTimeoutAsync();
                
                if (success)
                {
                    // Any single successful attempt clears the failure streak.
                    _consecutiveFailures = 0;
                    _lastSuccessfulFetch = DateTime.UtcNow;
                    _isConfigurationLoaded = true;
                    
                    Logger.LogInformation("✅ Configuration successfully fetched from Kortex");
                    return;
                }
                
                Logger.LogWarning("⚠️ Configuration fetch attempt {Attempt} failed", attempt);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(ex, "⚠️ Configuration fetch attempt {Attempt} failed with exception", attempt);
            }
            
            // Calculate exponential backoff with jitter
            if (attempt < maxRetries)
            {
                // With defaults (base 5s, cap 60s), attempt 1 waits 5–5.5s and attempt 2 waits
                // 10–11s. With 3 attempts there are only two waits, since no wait follows the last
                // attempt.
                var delay = CalculateRetryDelay(attempt, baseDelay);
                Logger.LogDebug("⏳ Waiting {Delay}s before retry attempt {NextAttempt}", delay.TotalSeconds, attempt + 1);
                
                await Task.Delay(delay);
            }
        }
        
        // This counts once per exhausted retry cycle, not once per attempt.
        _consecutiveFailures++;
        Logger.LogError("❌ Failed to fetch configuration after {MaxRetries} attempts", maxRetries);
        
        // Report when the consecutive failure threshold has been reached
        if (_consecutiveFailures >= _options.MaxConsecutiveFailures)
        {
            Logger.LogCritical("🚨 Configuration service has failed {ConsecutiveFailures} times consecutively. Server will continue with local configuration only.", _consecutiveFailures);
        }
    }

    private async Task<bool> FetchConfigurationWithTimeoutAsync()
    {
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_options.RequestTimeoutSeconds));
        
        try
        {
            // Check if Kortex is enabled and should be used
            if (!ShouldFetchFromKortex())
            {
                Logger.LogDebug("ℹ️ Configuration fetching from Kortex is disabled");
                // Disabled or unconfigured fetching returns false, the same as a failure. It still
                // goes through retries, backoff and the failure count.
                return false;
            }

            var kortexEndpoint = GetKortexEndpoint();
            if (string.IsNullOrEmpty(kortexEndpoint))
            {
                Logger.LogWarning("⚠️ Kortex endpoint not configured");
                return false;
            }

            using var httpClient = new System.Net.Http.HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds);

            // Attempt to fetch configuration from Kortex server
            var kortexConfig = await FetchConfigurationFromKortexAsync(httpClient, kortexEndpoint);
            
            // A response with Success false is treated like no response. Its ErrorMessage is not
            // used.
            if (kortexConfig != null && kortexConfig.Success)
            {
                // Merge the fetched configuration with local configuration
                _mergedConfiguration = MergeConfiguration(kortexConfig.Configuration);
                Logger.LogDebug("✅ Configuration successfully merged from Kortex");
                return true;
            }
            
            Logger.LogWarning("⚠️ Configuration fetch returned null or failed");
            return false;
        }
        catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
        {
            Logger.LogWarning("⏰ Configuration fetch timed out after {Timeout}s", _options.RequestTimeoutSeconds);
            return false;
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "⚠️ Configuration fetch failed with exception");
            return false;
        }
    }

    private bool ShouldFetchFromKortex()
    {
        // Check if Kortex is explicitly disabled
        var kortexEnabled = _configuration["kortex:bootstrap:enabled"];
        // Only these two exact spellings disable fetching. Any other value, or no value, leaves it
        // enabled.
        if (kortexEnabled == "false" || kortexEnabled == "False")
        {
            return false;
        }

        // Check environment-based configuration
        var environment = _configuration["ASPNETCORE_ENVIRONMENT"] ?? "Production";
        if (environment == "Development")
        {
            // In development, check if we should use Kortex
            var kortexEndpoint = GetKortexEndpoint();
            if (string.IsNullOrEmpty(kortexEndpoint) || 
                kortexEndpoint.Contains("localhost"))
            {
                // In Development, an empty or localhost endpoint defers to EnableDevelopmentMode,
                // which defaults to true. A remote endpoint is always used.
                return _options.EnableDevelopmentMode;
            }
        }

        return true;
    }

    private string? GetKortexEndpoint()
    {
        // Try multiple configuration sources
        return _configuration["kortex:bootstrap:endpoint"]
            ?? _configuration["torrozo:platform:kortexServer"];
    }

    private TimeSpan CalculateRetryDelay(int attempt, TimeSpan baseDelay)
    {
        // Exponential backoff: 5s, 10s, 20s, 40s, etc.
        var exponentialDelay = TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1));
        
        // Add jitter to prevent thundering herd (up to +10% random variation)
        var jitterFactor = Random.Shared.NextDouble() * 0.1; // 0% to +10%
        // Jitter only lengthens the delay, by 0% to 10%. It never shortens it.
        var delayWithJitter = TimeSpan.FromMilliseconds(exponentialDelay.TotalMilliseconds * (1 + jitterFactor));
        
        // Cap at maximum retry delay
        var maxDelay = TimeSpan.FromSeconds(_options.MaxRetryDelaySeconds);
        // The cap is applied after jitter, so every delay that reaches 60s is exactly 60s with no
        // variation.
        return TimeSpan.FromMilliseconds(Math.Min(delayWithJitter.TotalMilliseconds, maxDelay.TotalMilliseconds));
    }
    
    private async Task<KortexConfigurationResponse?> FetchConfigurationFromKortexAsync(System.Net.Http.HttpClient httpClient, string kortexEndpoint)
    {
        try
        {
            // Prepare the request payload
            var request = new KortexConfigurationRequest
            {
                NeuronId = Environment.GetEnvironmentVariable("NEURON_ID") ?? _configuration["torrozo:application:neuronId"] ?? "oe-api",
                Environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") ?? "Production",
                ClientId = _configuration["kortex:bootstrap:clientId"] ?? "oe-api",
                ClientSecret = _configuration["kortex:bootstrap:clientSecret"] ?? "",
                RequestedSections = new System.Collections.Generic.List<string> { "torrozo" } // Request all TorroZo configuration
            };
            
            var json = JsonSerializer.Serialize(request);
            var content = new System.Net.Http.StringContent(json, Encoding.UTF8, "application/json");
            
            // Determine the correct protocol and URL structure
            string baseUrl;
            if (kortexEndpoint.StartsWith("http://") || kortexEndpoint.StartsWith("https://"))
            {
                // If it already has protocol, use it as is
                baseUrl = kortexEndpoint.TrimEnd('/');
            }
            else
            {
                // Add protocol based on whether it's localhost or not
                var protocol = kortexEndpoint.Contains("localhost") ? "http" : "https";
                baseUrl = $"{protocol}://{kortexEndpoint}";
            }
            
            // Make the HTTP request to Kortex configuration endpoint
            var response = await httpClient.PostAsync($"{baseUrl}/api/configuration/get", content);
            
            if (!response.IsSuccessStatusCode)
            {
                Logger.LogWarning("⚠️ Kortex configuration request failed with status {StatusCode}", response.StatusCode);
                // Returning null keeps the previous merged configuration in place. It is replaced
                // only on a successful response.
                return null;
            }
            
            var responseContent = await response.Content.ReadAsStringAsync();
            // Property names are matched case-insensitively. Because Configuration is typed as
            // object, the deserializer produces a JsonElement for it, which is then flattened by
            // FlattenJsonElement.
            return JsonSerializer.Deserialize<KortexConfigurationResponse>(responseContent, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });
        }
        catch (Exception ex)
        {
            Logger.LogDebug(ex, "⚠️ Error fetching configuration from Kortex");
            return null;
        }
    }
    
    private IConfiguration MergeConfiguration(object? kortexConfig)
    {
        try
        {
            // Every remote key gets the "torrozo" prefix. For example, a remote
            // {"db":{"host":"x"}} becomes "torrozo:db:host" = "x".
            var kortexDict = new System.Collections.Generic.Dictionary<string, string>();
            
            // Flatten the Kortex configuration and add with "torrozo" prefix
            // This ensures configuration is properly namespaced
            FlattenConfiguration(kortexConfig, kortexDict, "torrozo");
            
            // Build a new configuration that merges local configuration with Kortex configuration
            var configBuilder = new ConfigurationBuilder();
            
            // First add the original configuration (which preserves all settings)
            configBuilder.AddConfiguration(_configuration);
            
            // Then overlay with Kortex configuration
            configBuilder.AddInMemoryCollection(kortexDict!);
            
            // Each successful refresh replaces the whole merged view. Keys the server stops
            // sending disappear from the remote overlay.
            return configBuilder.Build();
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "❌ Error merging configuration");
            // Return the original configuration if merging fails
            return _configuration;
        }
    }
    
    private void FlattenConfiguration(object? config, System.Collections.Generic.Dictionary<string, string> result, string? prefix)
    {
        if (config is JsonElement jsonElement)
        {
            FlattenJsonElement(jsonElement, result, prefix);
            return;
        }

        // Case: object/dictionary -> recurse over properties
        if (config is System.Collections.Generic.Dictionary<string, object> dictObj)
        {
            foreach (var kvp in dictObj)
            {
                // An empty prefix yields bare keys. Otherwise segments are joined with ':', the
                // configuration path separator.
                var childKey = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}:{kvp.Key}";
                FlattenConfiguration(kvp.Value, result, childKey);
            }
            return;
        }

        // Case: sequence of objects -> index-based keys
        if (config is System.Collections.Generic.IEnumerable<object> enumerable)
        {
            int index = 0;
            foreach (var item in enumerable)
            {
                // Sequence items are keyed by position, for example "torrozo:hosts:0" and
                // "torrozo:hosts:1", which is how configuration binding reads arrays.
                var childKey = $"{prefix}:{index}";
                FlattenConfiguration(item, result, childKey);
                index++;
            }
            return;
        }

        // Fallback: leaf value
        result[prefix!] = config?.ToString() ?? string.Empty;
    }
    
    private void FlattenJsonElement(JsonElement element, System.Collections.Generic.Dictionary<string, string> result, string? prefix)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var childKey = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}:{property.Name}";
                    FlattenJsonElement(property.Value, result, childKey);
                }
                break;
            case JsonValueKind.Array:
                int index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var childKey = $"{prefix}:{index}";
                    FlattenJsonElement(item, result, childKey);
                    index++;
                }
                break;
            case JsonValueKind.String:
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                // Numbers keep their raw JSON text. Strings are stored unquoted.
                result[prefix!] = element.ToString();
                break;
            case JsonValueKind.Null:
                // JSON null becomes an empty string, which overrides any local value at that key.
                result[prefix!] = string.Empty;
                break;
            default:
                // Undefined values are ignored
                break;
        }
    }
    
}

/// <summary>
/// Configuration options for Kortex Configuration Service
/// </summary>
public class KortexConfigurationOptions
{
    /// <summary>
    /// Together with the default base delay and cap, these values give at most two retry waits per
    /// cycle, about 15–16.5s in total.
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;
    public int BaseRetryDelaySeconds { get; set; } = 5;
    public int MaxRetryDelaySeconds { get; set; } = 60;
    public int RequestTimeoutSeconds { get; set; } = 30;
    public int RefreshIntervalSeconds { get; set; } = 300; // 5 minutes
    public int MaxConsecutiveFailures { get; set; } = 5;
    public bool EnableDevelopmentMode { get; set; } = true;
}

/// <summary>
/// Request object for fetching configuration from Kortex
/// </summary>
public class KortexConfigurationRequest
{
    public string NeuronId { get; set; } = string.Empty;
    public string Environment { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public System.Collections.Generic.List<string> RequestedSections { get; set; } = new();
}

/// <summary>
/// Response object for configuration fetched from Kortex
/// </summary>
public class KortexConfigurationResponse
{
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    public object? Configuration { get; set; }
}

/// <summary>
/// Configuration status information
/// </summary>
public class KortexConfigurationStatus
{
    public bool IsLoaded { get; set; }
    public DateTime LastSuccessfulFetch { get; set; }
    public int ConsecutiveFailures { get; set; }
    public bool IsHealthy { get; set; }
    public TimeSpan NextRefreshIn { get; set; }
}
