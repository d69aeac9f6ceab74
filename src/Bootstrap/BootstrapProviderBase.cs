/*
 * Gives bootstrap providers a shared way to load typed JSON settings from a configs folder, while
 * each subclass supplies the file name, the priority and the check-then-initialize steps.
 * LoadConfigurationAsync reads the base file. When a same-named file exists under .dev and the
 * host environment name, it deserializes that file and uses it in place of the base result. A
 * missing base file, or any read or parse failure, is logged and yields null.
 */
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Hosting.Bootstrap;

public abstract class BootstrapProviderBase : IBootstrapProvider
{
  protected readonly ILogger Logger;
  protected readonly IHostEnvironment HostEnvironment;
  protected readonly string ConfigsPath;

  protected BootstrapProviderBase(ILogger logger, IHostEnvironment hostEnvironment, string configsPath)
  {
    Logger = logger;
    HostEnvironment = hostEnvironment;
    ConfigsPath = configsPath;
  }

  public abstract string ConfigurationFileName { get; }
  public abstract int Priority { get; }
  
  public abstract Task<bool> ShouldInitializeAsync();
  public abstract Task InitializeAsync();

  protected async Task<T?> LoadConfigurationAsync<T>() where T : class
  {
    var baseConfigPath = Path.Combine(ConfigsPath, ConfigurationFileName);
    // With ConfigsPath "configs", environment "Development" and file "app.json", this gives
    // configs/.dev/Development/app.json.
    var envConfigPath = Path.Combine(ConfigsPath, ".dev", HostEnvironment.EnvironmentName, ConfigurationFileName);

    if (!File.Exists(baseConfigPath))
    {
      Logger.LogWarning("⚠️  Configuration file not found: {File}", baseConfigPath);
      return null;
    }

    try
    {
      // Load base configuration
      var baseJson = await File.ReadAllTextAsync(baseConfigPath);
      var options = new JsonSerializerOptions
      {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
      };
      
      var config = JsonSerializer.Deserialize<T>(baseJson, options);
      
      // Apply environment overrides if present
      if (File.Exists(envConfigPath))
      {
        Logger.LogDebug("📂 Applying environment overrides from {File}", envConfigPath);
        var envJson = await File.ReadAllTextAsync(envConfigPath);
        var envConfig = JsonSerializer.Deserialize<T>(envJson, options);
        
        if (envConfig != null)
        {
          // The override replaces the whole object, so settings it lacks take type defaults rather
          // than base values.
          config = envConfig; // Environment config takes precedence
        }
      }

      Logger.LogDebug("📂 Loaded configuration from {File}", baseConfigPath);
      return config;
    }
    catch (Exception ex)
    {
      // This also catches override failures, so a bad override file discards an already valid base
      // result.
      Logger.LogError(ex, "❌ Error loading configuration from {File}", baseConfigPath);
      return null;
    }
  }
}
