namespace TorroZo.Common.Hosting.Configuration;

/// <summary>
/// Configuration options specific to console applications
/// </summary>
public class ConsoleLifecycleOptions : LifecycleOptions
{
    /// <summary>
    /// Gets or sets whether to enable console logging
    /// </summary>
    public bool EnableConsoleLogging { get; set; } = true;
    
    /// <summary>
    /// Gets or sets the minimum log level for console logging
    /// </summary>
    public Microsoft.Extensions.Logging.LogLevel MinimumLogLevel { get; set; } = 
        Microsoft.Extensions.Logging.LogLevel.Information;
    
    /// <summary>
    /// Gets or sets whether to enable structured logging
    /// </summary>
    public bool EnableStructuredLogging { get; set; } = true;
    
    /// <summary>
    /// Gets or sets whether to enable file logging
    /// </summary>
    public bool EnableFileLogging { get; set; } = true;
    
    /// <summary>
    /// Gets or sets the log file path pattern
    /// </summary>
    public string LogFilePathPattern { get; set; }
    
    /// <summary>
    /// Gets or sets whether to enable event log logging (Windows only)
    /// </summary>
    public bool EnableEventLog { get; set; } = false;
    
    /// <summary>
    /// Gets or sets the event log source name (Windows only)
    /// </summary>
    public string EventLogSource { get; set; } = "TorroZo";
}
