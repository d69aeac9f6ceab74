namespace TorroZo.Common.Hosting.Configuration;

using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Lifecycle;

/// <summary>
/// Background service that fetches configuration from Orion server during platform initialization
/// </summary>
public class OrionConfigurationService : TorroZoBackgroundService
{
    private readonly IConfiguration _configuration;
    private readonly OrionConfigurationOptions _options;
    
    // JWT configuration caching
    private string _cachedJwtIssuer;
    /// <summary>
    /// The secret and issuer are cached together and share one timestamp, so both are served from
    /// cache or both are refetched.
    /// </summary>
    private string _cachedJwtSecret;
    private IConfiguration _mergedConfiguration;
    private DateTime _lastJwtFetch = DateTime.MinValue;
    private readonly TimeSpan _jwtCacheTimeout = TimeSpan.FromMinutes(5);

    /// <summary>
    /// Gets a value indicating whether configuration has been loaded from Orion
    /// </summary>
    public bool IsConfigurationLoaded { get; private set; }
    
    /// <summary>
    /// Gets the last successful configuration fetch time (UTC)
    /// </summary>
    public DateTime LastSuccessfulFetch { get; private set; } = DateTime.MinValue;
    
    /// <summary>
    /// Gets the number of consecutive failures
    /// </summary>
    public int ConsecutiveFailures { get; private set; } = 0;

    public OrionConfigurationService(
        IServiceProvider serviceProvider,
        ILogger<OrionConfigurationService> logger,
        IConfiguration configuration,
        OrionConfigurationOptions options = null) 
        : base(logger)
    {
        _configuration = configuration;
        // With no options registered, defaults apply: 3 attempts, 5s base delay, 60s cap, 30s
        // timeout, 300s refresh.
        _options = options ?? new OrionConfigurationOptions();
    }

    /// <summary>
    /// Gets the update configuration instance
    /// </summary>
    /// <returns>The current configuration, updated with Orion data if available</returns>
    public IConfiguration GetConfiguration()
    {
        //don't return _configuration directly, as it may not include overwritten orion values
        return _mergedConfiguration ?? _configuration;
    }
    
    /// <summary>
    /// Gets the configuration loading status and health information
    /// </summary>
    public OrionConfigurationStatus GetStatus()
    {
        // Before any success LastSuccessfulFetch is DateTime.MinValue, so NextRefreshIn is a large
        // negative span.
        return new OrionConfigurationStatus
        {
            IsLoaded = IsConfigurationLoaded,
            LastSuccessfulFetch = LastSuccessfulFetch,
            ConsecutiveFailures = ConsecutiveFailures,
            IsHealthy = ConsecutiveFailures < _options.MaxConsecutiveFailures,
            NextRefreshIn = LastSuccessfulFetch.AddSeconds(_options.RefreshIntervalSeconds) - DateTime.UtcNow
        };
    }
    
    /// <summary>
    /// Fetch JWT signing key from Orion server
    /// </summary>
    public async Task<string> GetJwtSigningKeyAsync()
    {
        // The cache is used only while both values are non-empty and the last fetch is under 5
        // minutes old.
        if (ShouldUseJwtCachedValue())
            return _cachedJwtSecret;

        try
        {
            await FetchJwtConfigurationAsync();
            // A response without jwtSecret lands here and goes to the local fallback through the
            // catch below.
            return _cachedJwtSecret ?? throw new InvalidOperationException("Failed to fetch JWT signing key from Orion");
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to fetch JWT configuration from Orion");
            
            // Fallback to local configuration if available
            var fallbackSecret = _configuration["Authentication:JwtSecret"] 
                              ?? _configuration["torrozo:authentication:jwtSecret"];
                              
            // An empty fallback value counts as missing, and the method then throws with the fetch
            // error as inner exception.
            if (!string.IsNullOrEmpty(fallbackSecret))
            {
                Logger.LogWarning("Using fallback JWT secret from local configuration");
                return fallbackSecret;
            }
            
            // Unlike the issuer, a signing key has no built-in default; callers must handle this
            // exception.
            throw new InvalidOperationException("Unable to retrieve JWT signing key from Orion or local configuration", e);
        }
    }

    /// <summary>
    /// Fetch JWT issuer from Orion server
    /// </summary>
    public async Task<string> GetJwtIssuerAsync()
    {
        if (ShouldUseJwtCachedValue())
            return _cachedJwtIssuer;

        try
        {
            await FetchJwtConfigurationAsync();
            // A missing issuer in the response throws, is caught below, and falls back to local
            // settings or the default.
            return _cachedJwtIssuer ?? throw new InvalidOperationException("Failed to fetch JWT issuer from Orion");
        }
        catch (Exception e)
        {
            Logger.LogError(e, "Failed to fetch JWT configuration from Orion");
            
            // Fallback to local configuration if available
            var fallbackIssuer = _configuration["Authentication:Issuer"] 
                              ?? _configuration["torrozo:authentication:issuer"];
                               
            if (!string.IsNullOrEmpty(fallbackIssuer))
            {
                Logger.LogWarning("Using fallback JWT issuer from local configuration");
                return fallbackIssuer;
            }
            
            // Unlike the signing key, issuer lookup never throws; the last resort is this
            // constant.
            return "torrozo-platform"; // Default issuer
        }
    }

    private bool ShouldUseJwtCachedValue()
    {
        return !string.IsNullOrEmpty(_cachedJwtSecret) && 
               !string.IsNullOrEmpty(_cachedJwtIssuer) &&
               DateTime.UtcNow - _lastJwtFetch < _jwtCacheTimeout;
    }

    /// <summary>
    /// Fetch JWT configuration from Orion server
    /// </summary>
    private async Task FetchJwtConfigurationAsync()
    {
        // The fetch throws on every failure; callers turn the exception into the fallback path.
        var orionEndpoint = GetOrionEndpoint();
        
        if (string.IsNullOrEmpty(orionEndpoint))
        {
            throw new InvalidOperationException("Orion endpoint not configured");
        }

        // The client id defaults differ here ("oe-internal-service") and in the configuration
        // request ("oe-api").
        var clientId = _configuration["orion:bootstrap:clientId"] ?? "oe-internal-service";
        var clientSecret = _configuration["orion:bootstrap:clientSecret"];
        
        // A missing secret throws before any network call.
        if (string.IsNullOrEmpty(clientSecret))
        {
            throw new InvalidOperationException("Orion client secret not configured in orion:bootstrap:clientSecret");
        }

        using var httpClient = new HttpClient();
        httpClient.Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds);

        // Ensure endpoint has protocol for authentication
        string baseUrl;
        if (orionEndpoint.StartsWith("http://") || orionEndpoint.StartsWith("https://"))
        {
            baseUrl = orionEndpoint.TrimEnd('/');
        }
        else
        {
            // Default to http for localhost, https for others
            var protocol = orionEndpoint.Contains("localhost") ? "http" : "https";
            // Without a scheme the value is used as is, so a trailing slash gives a double slash
            // before the path.
            baseUrl = $"{protocol}://{orionEndpoint}";
        }

        // First authenticate to Orion
        var authRequest = new 
        {
            clientId = clientId,
            clientSecret = clientSecret,
            grantType = "client_credentials"
        };

        // Two calls follow: a client-credentials token request, then the JWT settings request with
        // that token.
        var authResponse = await httpClient.PostAsJsonAsync($"{baseUrl}/auth/token", authRequest);
        
        if (!authResponse.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Failed to authenticate with Orion: {authResponse.StatusCode}");
        }

        var authContent = await authResponse.Content.ReadAsStringAsync();
        using var authDoc = JsonDocument.Parse(authContent);
        
        // The token field is expected in snake_case as "access_token", unlike the camelCase
        // request body.
        if (!authDoc.RootElement.TryGetProperty("access_token", out var tokenElement))
        {
            throw new InvalidOperationException("Authentication response did not contain access_token");
        }

        var accessToken = tokenElement.GetString();
        // The header is set on this short-lived client only and is discarded when it is disposed.
        httpClient.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", accessToken);

        // Now fetch JWT configuration
        var jwtEndpoint = $"{baseUrl}/api/config/jwt";
        
        var response = await httpClient.GetAsync(jwtEndpoint);
        
        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"Failed to fetch JWT configuration from Orion: {response.StatusCode}");
        }

        var jsonContent = await response.Content.ReadAsStringAsync();
        using var doc = JsonDocument.Parse(jsonContent);
        
        if (doc.RootElement.TryGetProperty("jwtSecret", out var secretElement))
        {
            // Fields missing from the response leave any earlier cached value untouched.
            _cachedJwtSecret = secretElement.GetString();
        }
        
        if (doc.RootElement.TryGetProperty("issuer", out var issuerElement))
        {
            _cachedJwtIssuer = issuerElement.GetString();
        }

        // The timestamp is refreshed even when neither field was present, so the cache age resets
        // anyway.
        _lastJwtFetch = DateTime.UtcNow;
        Logger.LogInformation("Successfully fetched JWT configuration from Orion");
    }

    /// <summary>
    /// Main execution loop for the configuration service
    /// </summary>
    protected override async Task ExecuteServiceAsync(CancellationToken cancellationToken)
    {
        Logger.LogInformation("🚀 Starting Orion Configuration Service...");
        
        // Initial configuration fetch
        await TryFetchConfigurationAsync();
        
        // Continuous refresh loop
        var refreshInterval = TimeSpan.FromSeconds(_options.RefreshIntervalSeconds);
        
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Cancellation during the wait throws OperationCanceledException and ends the loop
                // through the catch below.
                await Task.Delay(refreshInterval, cancellationToken);
                
                if (!cancellationToken.IsCancellationRequested)
                {
                    await TryFetchConfigurationAsync();
                }
            }
            catch (OperationCanceledException)
            {
                // Expected when cancellation is requested
                break;
            }
            catch (Exception e)
            {
                Logger.LogError(e, "❌ Unexpected error in configuration refresh loop");
                // Errors here add to the same failure counter that retry exhaustion uses.
                ConsecutiveFailures++;
                
                // Continue the loop after a short delay to avoid tight error loops; cancellation ends the wait
                // without throwing, and the loop then ends
                await Task.Delay(TimeSpan.FromMinutes(1), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            }
        }
        
        Logger.LogInformation("🛑 Orion Configuration Service stopped");
    }

    /// <summary>
    /// Attempts to fetch configuration with retry logic
    /// </summary>
    private async Task TryFetchConfigurationAsync()
    {
        // With MaxRetryAttempts at zero or below the loop never runs and the call counts as one
        // failure.
        var maxRetries = _options.MaxRetryAttempts;
        var baseDelay = TimeSpan.FromSeconds(_options.BaseRetryDelaySeconds);
        
        for (int attempt = 1; attempt <= maxRetries; attempt++)
        {
            try
            {
                Logger.LogDebug("🔄 Configuration fetch attempt {Attempt}/{MaxRetries}", attempt, maxRetries);
                
                if (await FetchConfigurationWithTimeoutAsync())
                {
                    // Any single successful attempt clears the consecutive failure count.
                    ConsecutiveFailures = 0;
                    LastSuccessfulFetch = DateTime.UtcNow;
                    IsConfigurationLoaded = true;
                    Logger.LogInformation("✅ Configuration successfully fetched from Orion");
                    return;
                }
                
                Logger.LogWarning("⚠\uFE0F Configuration fetch attempt {Attempt} failed", attempt);
            }
            catch (Exception e)
            {
                Logger.LogWarning(e, "⚠\uFE0F Configuration fetch attempt {Attempt} failed with exception", attempt);
            }
            
            // No delay follows the last attempt; with defaults the waits are about 5s then 10s,
            // plus jitter.
            if (attempt < maxRetries)
            {
                var delay = CalculateRetryDelay(attempt, baseDelay);
                Logger.LogDebug("⏳ Waiting {Delay}s before retry attempt {NextAttempt}", delay.TotalSeconds, attempt + 1);
                // This wait takes no token, so a shutdown during a retry waits for the delay to
                // finish.
                await Task.Delay(delay);
            }
        }
        
        ConsecutiveFailures++;
        Logger.LogError("❌ Failed to fetch configuration after {MaxRetries} attempts", maxRetries);
        
        // Reaching the limit only logs; fetching continues on every later refresh.
        if (ConsecutiveFailures >= _options.MaxConsecutiveFailures)
        {
            Logger.LogCritical("🚨 Configuration service has failed {ConsecutiveFailures} times consecutively. " +
                             "Server will continue with local configuration only.", ConsecutiveFailures);
        }
    }

    /// <summary>
    /// Fetches configuration with timeout handling
    /// </summary>
    private async Task<bool> FetchConfigurationWithTimeoutAsync()
    {
        // This token is never passed to any call, so the timeout actually comes from
        // HttpClient.Timeout.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(_options.RequestTimeoutSeconds));
        
        try
        {
            // Check if we should attempt to fetch from Orion
            if (!ShouldFetchFromOrion())
            {
                Logger.LogDebug("ℹ\uFE0F Configuration fetching from Orion is disabled");
                return false;
            }

            var orionEndpoint = GetOrionEndpoint();
            if (string.IsNullOrEmpty(orionEndpoint))
            {
                Logger.LogWarning("⚠\uFE0F Orion endpoint not configured");
                return false;
            }

            // Attempt to fetch configuration from Orion
            using var httpClient = new HttpClient();
            httpClient.Timeout = TimeSpan.FromSeconds(_options.RequestTimeoutSeconds);
            
            var orionConfig = await FetchConfigurationFromOrionAsync(httpClient, orionEndpoint);
            
            // A reply with Success false counts as a failed attempt and keeps the previous merged
            // configuration.
            if (orionConfig != null && orionConfig.Success)
            {
                _mergedConfiguration = MergeConfiguration(orionConfig.Configuration);
                Logger.LogDebug("✅ Configuration successfully merged from Orion");
                return true;
            }
            
            Logger.LogWarning("⚠\uFE0F Configuration fetch returned null or failed");
            return false;
        }
        catch (OperationCanceledException) when (cts.Token.IsCancellationRequested)
        {
            Logger.LogWarning("⏰ Configuration fetch timed out after {Timeout}s", _options.RequestTimeoutSeconds);
            return false;
        }
        catch (Exception e)
        {
            Logger.LogDebug(e, "⚠\uFE0F Configuration fetch failed with exception");
            return false;
        }
    }
    
    /// <summary>
    /// Determines whether configuration should be fetched from Orion based on environment and settings
    /// </summary>
    private bool ShouldFetchFromOrion()
    {
        // Check if explicitly disabled
        var bootstrapEnabled = _configuration["orion:bootstrap:enabled"];
        // Only "false" and "False" disable the fetch; other spellings such as "FALSE" leave it
        // enabled.
        if (bootstrapEnabled == "false" || bootstrapEnabled == "False")
        {
            return false;
        }
        
        // In Development mode, be more flexible
        var environment = _configuration["ASPNETCORE_ENVIRONMENT"] ?? "Production";
        if (environment == "Development")
        {
            // If no Orion endpoint is configured, skip fetch silently in development
            var orionEndpoint = GetOrionEndpoint();
            // In Development a missing or localhost endpoint depends on EnableDevelopmentMode;
            // remote endpoints are always fetched.
            if (string.IsNullOrEmpty(orionEndpoint) || orionEndpoint.Contains("localhost"))
            {
                return _options.EnableDevelopmentMode;
            }
        }
        
        // Outside Development the fetch is always attempted; a missing endpoint is reported by the
        // caller.
        return true;
    }
    
    /// <summary>
    /// Gets the configured Orion endpoint
    /// </summary>
    private string GetOrionEndpoint()
    {
        // The first key wins when both are set.
        return _configuration["orion:bootstrap:endpoint"] 
               ?? _configuration["torrozo:platform:orionServer"];
    }
    
    /// <summary>
    /// Calculates retry delay with exponential backoff and jitter
    /// </summary>
    private TimeSpan CalculateRetryDelay(int attempt, TimeSpan baseDelay)
    {
        // Exponential backoff: BaseDelay * 2^(attempt-1)
        var exponentialDelay = TimeSpan.FromMilliseconds(baseDelay.TotalMilliseconds * Math.Pow(2, attempt - 1));
        
        // Add jitter (0-10%) to prevent thundering herd effect
        var jitter = Random.Shared.NextDouble() * 0.1; // 0-10%
        // Example with 5s base: attempt 3 gives 20s, times 1.0 to 1.1, so 20 to 22s, capped at
        // MaxRetryDelaySeconds.
        var delayWithJitter = TimeSpan.FromMilliseconds(
            Math.Min(exponentialDelay.TotalMilliseconds * (1 + jitter), 
                    TimeSpan.FromSeconds(_options.MaxRetryDelaySeconds).TotalMilliseconds));
        
        return delayWithJitter;
    }

    /// <summary>
    /// Fetches configuration from the Orion service using HTTP
    /// </summary>
    private async Task<OrionConfigurationResponse> FetchConfigurationFromOrionAsync(HttpClient httpClient, string orionEndpoint)
    {
        try
        {
            // NEURON_ID and ASPNETCORE_ENVIRONMENT come from process environment variables, not
            // from IConfiguration.
            var request = new OrionConfigurationRequest
            {
                NeuronId = Environment.GetEnvironmentVariable("NEURON_ID") 
                          ?? _configuration["torrozo:application:neuronId"] 
                          ?? "oe-api",
                Environment = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT") 
                             ?? "Production",
                ClientId = _configuration["orion:bootstrap:clientId"] ?? "oe-api",
                ClientSecret = _configuration["orion:bootstrap:clientSecret"] ?? "",
                RequestedSections = new List<string> { "torrozo" } // Focus on torrozo configuration
            };

            var jsonContent = new StringContent(
                JsonSerializer.Serialize(request),
                Encoding.UTF8,
                "application/json");

            // Ensure endpoint has proper protocol
            string url;
            if (orionEndpoint.StartsWith("http://") || orionEndpoint.StartsWith("https://"))
            {
                url = orionEndpoint.TrimEnd('/');
            }
            else
            {
                // Default to https for remote endpoints, http for localhost
                var protocol = orionEndpoint.Contains("localhost") ? "http" : "https";
                url = $"{protocol}://{orionEndpoint}";
            }

            // Any non-success status returns null and the caller counts it as a failed attempt.
            var response = await httpClient.PostAsync($"{url}/api/configuration/get", jsonContent);
            
            if (!response.IsSuccessStatusCode)
            {
                Logger.LogWarning("⚠\uFE0F Orion configuration request failed with status {StatusCode}", response.StatusCode);
                return null;
            }

            var responseContent = await response.Content.ReadAsStringAsync();
            // Configuration is typed object, so System.Text.Json fills it with a JsonElement,
            // which FlattenConfiguration handles.
            return JsonSerializer.Deserialize<OrionConfigurationResponse>(responseContent, 
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch (Exception e)
        {
            Logger.LogDebug(e, "⚠\uFE0F Error fetching configuration from Orion");
            return null;
        }
    }

    /// <summary>
    /// Merges Orion configuration with existing local configuration
    /// </summary>
    private IConfiguration MergeConfiguration(object orionConfiguration)
    {
        // Each merge rebuilds from the local configuration, so keys dropped by Orion disappear
        // from the new result.
        try
        {
            // Flatten the dynamic configuration object
            var configDict = new Dictionary<string, string>();
            // Every Orion key is placed under "torrozo", so a top-level "x" becomes "torrozo:x".
            FlattenConfiguration(orionConfiguration, configDict, "torrozo");

            // Local configuration first (lowest priority), Orion configuration as highest priority
            return new ConfigurationBuilder()
                .AddConfiguration(_configuration)
                .AddInMemoryCollection(configDict)
                .Build();
        }
        catch (Exception e)
        {
            Logger.LogError(e, "❌ Error merging configuration");
            // A merge error returns local settings, yet the caller still counts the fetch as a
            // success.
            return _configuration; // Return original configuration on error
        }
    }

    /// <summary>
    /// Flattens nested configuration object into key-value pairs for configuration provider
    /// </summary>
    private void FlattenConfiguration(object config, Dictionary<string, string> result, string prefix)
    {
        if (config is JsonElement element)
        {
            FlattenJsonElement(element, result, prefix);
        }
        else if (config is Dictionary<string, object> dict)
        {
            foreach (var kvp in dict)
            {
                // Keys use ":" as the configuration separator, so nested keys "a" then "b" become
                // "torrozo:a:b".
                var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}:{kvp.Key}";
                FlattenConfiguration(kvp.Value, result, key);
            }
        }
        else if (config is IEnumerable<object> enumerable)
        {
            var index = 0;
            foreach (var item in enumerable)
            {
                // List items get index keys like "torrozo:list:0", the form configuration binding
                // reads as arrays.
                var key = $"{prefix}:{index}";
                FlattenConfiguration(item, result, key);
                index++;
            }
        }
        else
        {
            // Primitive value
            result[prefix] = config?.ToString() ?? string.Empty;
        }
    }

    /// <summary>
    /// Flattens JsonElement recursively
    /// </summary>
    private void FlattenJsonElement(JsonElement element, Dictionary<string, string> result, string prefix)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    var key = string.IsNullOrEmpty(prefix) ? property.Name : $"{prefix}:{property.Name}";
                    FlattenJsonElement(property.Value, result, key);
                }
                break;
                
            case JsonValueKind.Array:
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    var key = $"{prefix}:{index}";
                    FlattenJsonElement(item, result, key);
                    index++;
                }
                break;
                
            case JsonValueKind.String:
            case JsonValueKind.Number:
            case JsonValueKind.True:
            case JsonValueKind.False:
                // Numbers and booleans keep their raw JSON text, for example "true" or "1.5".
                result[prefix] = element.ToString();
                break;
                
            case JsonValueKind.Null:
                // Null JSON values keep the key with an empty value; undefined kinds add nothing.
                result[prefix] = string.Empty;
                break;
        }
    }
}

/// <summary>
/// Configuration options for Orion configuration service
/// </summary>
public class OrionConfigurationOptions
{
    /// <summary>
    /// Maximum number of retry attempts for configuration fetch
    /// </summary>
    public int MaxRetryAttempts { get; set; } = 3;
    
    /// <summary>
    /// Base delay in seconds for retry attempts (with exponential backoff)
    /// </summary>
    public int BaseRetryDelaySeconds { get; set; } = 5;
    
    /// <summary>
    /// Maximum delay in seconds for retry attempts
    /// </summary>
    public int MaxRetryDelaySeconds { get; set; } = 60;
    
    /// <summary>
    /// Request timeout in seconds for configuration fetch
    /// </summary>
    public int RequestTimeoutSeconds { get; set; } = 30;
    
    /// <summary>
    /// Configuration refresh interval in seconds (for periodic updates)
    /// </summary>
    public int RefreshIntervalSeconds { get; set; } = 300; // 5 minutes
    
    /// <summary>
    /// Maximum number of consecutive failures before giving up
    /// </summary>
    public int MaxConsecutiveFailures { get; set; } = 5;
    
    /// <summary>
    /// Whether to enable configuration fetching in Development mode
    /// </summary>
    public bool EnableDevelopmentMode { get; set; } = true;
}

/// <summary>
/// Represents a request to Orion server for configuration
/// </summary>
public class OrionConfigurationRequest
{
    /// <summary>
    /// The neuron ID requesting configuration
    /// </summary>
    public string NeuronId { get; set; } = string.Empty;
    
    /// <summary>
    /// Environment context
    /// </summary>
    public string Environment { get; set; } = string.Empty;
    
    /// <summary>
    /// Client ID for authentication
    /// </summary>
    public string ClientId { get; set; } = string.Empty;
    
    /// <summary>
    /// Client secret for authentication
    /// </summary>
    public string ClientSecret { get; set; } = string.Empty;
    
    /// <summary>
    /// List of configuration sections being requested
    /// </summary>
    public List<string> RequestedSections { get; set; } = new();
}

/// <summary>
/// Represents a response from Orion server containing configuration
/// </summary>
public class OrionConfigurationResponse
{
    /// <summary>
    /// Whether the configuration was found
    /// </summary>
    public bool Success { get; set; }
    
    /// <summary>
    /// Error message if configuration fetch failed
    /// </summary>
    public string ErrorMessage { get; set; }
    
    /// <summary>
    /// The configuration data as a dynamic object (can be converted to IConfigurationSection)
    /// </summary>
    public object Configuration { get; set; }
}

/// <summary>
/// Represents the current status of the Orion configuration service
/// </summary>
public class OrionConfigurationStatus
{
    /// <summary>
    /// Whether configuration has been successfully loaded at least once
    /// </summary>
    public bool IsLoaded { get; set; }
    
    /// <summary>
    /// Time of last successful configuration fetch (UTC)
    /// </summary>
    public DateTime LastSuccessfulFetch { get; set; }
    
    /// <summary>
    /// Number of consecutive configuration fetch failures
    /// </summary>
    public int ConsecutiveFailures { get; set; }
    
    /// <summary>
    /// Whether the service is in a healthy state
    /// </summary>
    public bool IsHealthy { get; set; }
    
    /// <summary>
    /// Time until next scheduled configuration refresh
    /// </summary>
    public TimeSpan NextRefreshIn { get; set; }
}
