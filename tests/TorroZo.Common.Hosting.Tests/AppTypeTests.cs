/*
 * Tests how an app type is found for a config and turned into an identifier. For BaseAppConfig
 * subclasses, the AppType set in the constructor wins. Otherwise GetAppType<T> checks the
 * OeAppType attribute and then the class name, while an instance outside BaseAppConfig is typed by
 * name alone. Several types share the identifier "app", and some have identifiers unlike their
 * type names.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using TorroZo.Common.Hosting.Extensions;
using TorroZo.Common.Hosting.Infrastructure;
using TorroZo.Common.Infrastructure;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

public class AppTypeTests
{
    /// <summary>
    /// The attribute says Kortex but the name says WebApp. Type detection follows the attribute,
    /// while instance detection gives WebApp.
    /// </summary>
    [OeAppType(OeAppType.Kortex)]
    public class AttributedWebAppConfig : PlainAppConfig;

    public class OrionAppConfig : PlainAppConfig;
    public class MobileAppConfig : PlainAppConfig;
    public class ServiceSettings : PlainAppConfig;

    public class BillingServiceConfig : BaseAppConfig
    {
        public BillingServiceConfig(string json, ILogger logger, TorroZoPathResolver pathResolver)
            : base(json, logger, pathResolver) => AppType = OeAppType.Kortex;
    }

    [Fact]
    public void The_app_type_comes_from_the_BaseAppConfig_field_and_gives_the_identifier()
    {
        IAppConfig config = new TestConsoleAppConfig("{}", NullLogger.Instance, null!);

        Assert.Equal(OeAppType.Console, config.GetAppType());
        Assert.Equal("app", config.GetAppTypeIdentifier<TestConsoleAppConfig>());
    }

    [Fact]
    public void Detection_by_type_uses_the_field_then_the_attribute_then_the_name()
    {
        // The constructor's AppType is found from the type alone, without an instance.
        Assert.Equal(OeAppType.Kortex, OeAppTypeDetection.GetAppType<BillingServiceConfig>());
        Assert.Equal(OeAppType.Kortex, OeAppTypeDetection.GetAppType<AttributedWebAppConfig>());
        // MobileAppConfig has no field or attribute, so its name decides. ServiceSettings has none
        // of these either, and it still comes out as WebApi.
        Assert.Equal(OeAppType.MobileApp, OeAppTypeDetection.GetAppType<MobileAppConfig>());
        Assert.Equal(OeAppType.WebApi, OeAppTypeDetection.GetAppType<ServiceSettings>());
    }

    /// <summary>
    /// Unlike detection by type, the attribute on AttributedWebAppConfig is ignored here.
    /// </summary>
    [Theory]
    [InlineData(typeof(OrionAppConfig), OeAppType.Orion, "orion")]
    [InlineData(typeof(AttributedWebAppConfig), OeAppType.WebApp, "app")]
    [InlineData(typeof(ServiceSettings), OeAppType.WebApi, "app")]
    public void Instances_outside_BaseAppConfig_are_typed_by_name(Type configType, OeAppType expected, string identifier)
    {
        var config = (IAppConfig)Activator.CreateInstance(configType)!;

        Assert.Equal(expected, config.GetAppType());
        Assert.Equal(identifier, config.GetAppTypeIdentifier(config.GetAppType()));
    }

    [Theory]
    [InlineData(OeAppType.Origin, "originauth")]
    [InlineData(OeAppType.ExpressUi, "apex")]
    [InlineData(OeAppType.OeSterling, "oesterling")]
    public void Identifiers_differ_from_the_type_names_where_the_platform_says_so(OeAppType type, string identifier)
    {
        Assert.Equal(identifier, new PlainAppConfig().GetAppTypeIdentifier(type));
    }
}
