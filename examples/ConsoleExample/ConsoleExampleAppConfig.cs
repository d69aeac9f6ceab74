/*
 * Sets up the console example's configuration. The base class reads the JSON, then the constructor
 * marks the app as a console app and logs the example:greeting value.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Hosting.Infrastructure;
using TorroZo.Common.Infrastructure;

namespace ConsoleExample;

/// <summary>
/// The example's settings, built by ConfigureOeApp from configs/appsettings.init.json.
/// </summary>
public class ConsoleExampleAppConfig : BaseAppConfig
{
    public ConsoleExampleAppConfig(string json, ILogger logger, TorroZoPathResolver pathResolver)
        : base(json, logger, pathResolver)
    {
        AppType = OeAppType.Console;
        logger.LogInformation("👋 Greeting: {Greeting}", Configuration["example:greeting"]);
    }
}
