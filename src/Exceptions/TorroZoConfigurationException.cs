using System;
using System.Runtime.Serialization;

namespace TorroZo.Common.Hosting.Exceptions;

/// <summary>
/// Configuration-related exception for missing or invalid configuration
/// </summary>
[Serializable]
public class TorroZoConfigurationException : TorroZoLifecycleException
{
    /// <summary>
    /// Initializes a new instance of TorroZoConfigurationException
    /// </summary>
    /// <param name="message">Error message</param>
    /// <param name="configurationKey">Configuration key that caused the error</param>
    /// <param name="innerException">Inner exception that caused this exception</param>
    public TorroZoConfigurationException(string message, string configurationKey, Exception? innerException = null)
        : base(message, innerException, "Configuration", LifecycleStage.Startup)
    {
        // The phase is always "Configuration" and the stage is always Startup for this type.
        ConfigurationKey = configurationKey;
    }

    /// <summary>
    /// Initializes a new instance from serialization
    /// </summary>
    protected TorroZoConfigurationException(SerializationInfo info, StreamingContext context) 
        : base(info, context)
    {
        // A missing key after deserialization becomes "Unknown" instead of null.
        ConfigurationKey = info.GetString(nameof(ConfigurationKey)) ?? "Unknown";
    }

    /// <summary>
    /// The configuration key that caused the error
    /// </summary>
    public string ConfigurationKey { get; }

    /// <summary>
    /// Implements ISerializable
    /// </summary>
    public override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
        base.GetObjectData(info, context);
        // The key is stored under the property name, and the serialization constructor reads it
        // back under that same name. Renaming the property keeps the two in step.
        info.AddValue(nameof(ConfigurationKey), ConfigurationKey);
    }
}
