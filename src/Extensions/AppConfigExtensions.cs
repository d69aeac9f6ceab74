using TorroZo.Common.Infrastructure;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// Extension methods for IAppConfig to provide common utility operations
/// </summary>
public static class AppConfigExtensions
{
    /// <summary>
    /// Determines the application type enum from an IAppConfig instance
    /// </summary>
    /// <param name="appConfig">The application configuration instance</param>
    /// <returns>The corresponding OeAppType enum value</returns>
    public static OeAppType GetAppType(this IAppConfig appConfig)
    {
        // Uses the runtime type, so a subclass of a known config type is seen as that subclass,
        // not as the declared static type.
        var type = appConfig.GetType();
        var baseType = type.BaseType;
        
        // walk up the chain if baseType is not the BaseAppConfig (eg. for Derived types of known app types like KortexAppConfig). 
        while (baseType != null && baseType != typeof(BaseAppConfig))
        {
            baseType = baseType.BaseType;
        }
        
        // The walk ends either on BaseAppConfig or on null; only the first case reads the field,
        // so configs outside that hierarchy fall through to name matching.
        if (baseType == typeof(BaseAppConfig))
        {
            // check if the base type has a non-public instance field of type OeAppType, and get the value if so
            var appTypeField = baseType.GetFields(System.Reflection.BindingFlags.Instance |
                                                  System.Reflection.BindingFlags.NonPublic).FirstOrDefault(f =>
                f.FieldType == typeof(OeAppType));
            // The field is found by its type, not its name, so a second non-public OeAppType field
            // on BaseAppConfig would make the pick depend on reflection order. A null value maps
            // to Platform.
            if (appTypeField != null)
                return (OeAppType?)appTypeField.GetValue(appConfig) ?? OeAppType.Platform;
        }
        
        // If not found, try to determine by type name
        var typeName = type.Name;
        // Exact names are checked before the Contains tests, so "KortexAppConfig" never reaches
        // the substring rules. Any name matching none of them, including an empty one, falls back
        // to WebApi.
        return typeName switch
        {
            "PlatformAppConfig" => OeAppType.Platform,
            "KortexAppConfig" => OeAppType.Kortex,
            "ObeliskAppConfig" => OeAppType.Obelisk,
            "OeSterlingAppConfig" => OeAppType.OeSterling,
            "OrionAppConfig" => OeAppType.Orion,
            "OriginAppConfig" => OeAppType.Origin,
            "ApexAppConfig" => OeAppType.ExpressUi,
            _ when typeName.Contains("WebApi") => OeAppType.WebApi,
            _ when typeName.Contains("WebApp") => OeAppType.WebApp,
            _ when typeName.Contains("Console") => OeAppType.Console,
            _ when typeName.Contains("Mobile") => OeAppType.MobileApp,
            _ => OeAppType.WebApi
        };
    }
    
    /// <summary>
    /// Gets the application type identifier for health checks using the AppConfig type
    /// </summary>
    /// <typeparam name="T">The application configuration type</typeparam>
    /// <param name="appConfig">The application configuration instance</param>
    /// <returns>Lowercase application type identifier</returns>
    public static string GetAppTypeIdentifier<T>(this IAppConfig appConfig) where T : IAppConfig
    {
        // T is not used; the result depends only on the runtime type of appConfig.
        var appType = appConfig.GetAppType();
        return appConfig.GetAppTypeIdentifier(appType);
    }
    
    /// <summary>
    /// Gets the application type identifier for health checks from OeAppType enum
    /// </summary>
    /// <param name="appConfig"></param>
    /// <param name="type">The application type enum</param>
    /// <returns>Lowercase application type identifier</returns>
    public static string GetAppTypeIdentifier(this IAppConfig appConfig,OeAppType type)
    {
        // The generic app types and any unlisted enum value all share the label "app". Origin maps
        // to "originauth" and ExpressUi to "apex", so labels are not always the lowercased enum
        // name.
        return type switch
        {
            OeAppType.Platform => "platform",
            OeAppType.Kortex => "kortex",
            OeAppType.Obelisk => "obelisk",
            OeAppType.OeSterling => "oesterling",
            OeAppType.Orion => "orion",
            OeAppType.Origin => "originauth",
            OeAppType.ExpressUi => "apex",
            OeAppType.WebApi or OeAppType.WebApp or OeAppType.Console or OeAppType.MobileApp => "app",
            _ => "app"
        };
    }
}
