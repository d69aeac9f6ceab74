namespace TorroZo.Common.Infrastructure;

/// <summary>
/// Kinds of TorroZo applications.
/// </summary>
public enum OeAppType
{
    Platform,
    Kortex,
    Obelisk,
    OeSterling,
    Orion,
    Origin,
    ExpressUi,
    WebApi,
    WebApp,
    Console,
    MobileApp
}
