using System;
using System.Linq;
using System.Reflection;
using Microsoft.Extensions.Logging.Abstractions;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Exact names are matched before substrings, and the substring arms run in order, so a name
/// containing both "WebApi" and "Console" resolves to WebApi.
/// </summary>
public static class OeAppTypeDetection
{
    /// <summary>
    /// Get AppType from AppConfig class type (static method)
    /// </summary>
    public static OeAppType GetAppType<T>() where T : IAppConfig
    {
        var type = typeof(T);
        
        // Look for a non-public instance field of type OeAppType
        var appTypeField = type.GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
            .FirstOrDefault(f => f.FieldType == typeof(OeAppType));
            
        if (appTypeField != null)
        {
            // Create instance the way ConfigureOeApp does, from an empty JSON object, to read the field value
            try
            {
                // Needs the AppConfig constructor (string json, ILogger, TorroZoPathResolver); if no
                // such constructor matches or it throws, the catch sends control to the attribute
                // check instead of failing.
                var instance = Activator.CreateInstance(type, "{}", NullLogger.Instance, null);
                if (instance != null)
                {
                    // The null-forgiving operator does not stop a throw: if the field holds null
                    // on this boxed read, the unbox cast throws, but the catch below turns that
                    // into the attribute and name fallback.
                    return (OeAppType)appTypeField.GetValue(instance)!;
                }
            }
            catch
            {
                // If instantiation fails, fall through to attribute check
            }
        }
        
        // Check for OeAppTypeAttribute
        var appTypeAttribute = type.GetCustomAttribute<OeAppTypeAttribute>();
        if (appTypeAttribute != null)
        {
            return appTypeAttribute.AppType;
        }
        
        // Default fallback based on class name patterns
        return type.Name switch
        {
            "PlatformAppConfig" => OeAppType.Platform,
            "KortexAppConfig" => OeAppType.Kortex,
            "ObeliskAppConfig" => OeAppType.Obelisk,
            "OeSterlingAppConfig" => OeAppType.OeSterling,
            var name when name.Contains("WebApi") => OeAppType.WebApi,
            var name when name.Contains("WebApp") => OeAppType.WebApp,
            var name when name.Contains("Console") => OeAppType.Console,
            var name when name.Contains("Mobile") => OeAppType.MobileApp,
            _ => OeAppType.WebApi // Default fallback
        };
    }
    
    /// <summary>
    /// Get AppType from IAppConfig interface
    /// </summary>
    public static OeAppType GetAppType(IAppConfig appConfig)
    {
        var configType = appConfig.GetType();
        
        // Check inheritance chain for BaseAppConfig
        var currentType = configType.BaseType;
        // Walks up from the base type, so a config that is itself BaseAppConfig never reads its
        // field and goes straight to name matching.
        while (currentType != null && currentType != typeof(BaseAppConfig))
        {
            currentType = currentType.BaseType;
        }
        
        if (currentType == typeof(BaseAppConfig))
        {
            var appTypeField = currentType.GetFields(BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(f => f.FieldType == typeof(OeAppType));
                
            if (appTypeField != null)
            {
                // The field is read through BaseAppConfig's own declaration, so private fields
                // declared there are found even though GetFields on the derived type would miss
                // them.
                return (OeAppType)appTypeField.GetValue(appConfig)!;
            }
        }
        
        // Fallback to name-based detection
        return configType.Name switch
        {
            "PlatformAppConfig" => OeAppType.Platform,
            "KortexAppConfig" => OeAppType.Kortex,
            "ObeliskAppConfig" => OeAppType.Obelisk,
            "OeSterlingAppConfig" => OeAppType.OeSterling,
            var name when name.Contains("WebApi") => OeAppType.WebApi,
            var name when name.Contains("WebApp") => OeAppType.WebApp,
            var name when name.Contains("Console") => OeAppType.Console,
            var name when name.Contains("Mobile") => OeAppType.MobileApp,
            _ => OeAppType.WebApi
        };
    }
}
