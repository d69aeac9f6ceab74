namespace TorroZo.Common.Infrastructure;

/// <summary>
/// Kinds of TorroZo applications; OeSterling/Sterling and Console/ConsoleApp each name one value.
/// </summary>
public enum OeAppType
{
    Platform,
    Kortex,
    Obelisk,
    OeSterling,
    Sterling = OeSterling,
    Orion,
    Origin,
    ExpressUi,
    WebApi,
    WebApp,
    Console,
    ConsoleApp = Console,
    MobileApp
}
