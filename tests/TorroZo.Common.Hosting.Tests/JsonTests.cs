/*
 * Tests the conversion of configuration to JSON and the expansion of environment variables. ToJson
 * nests the flat colon-separated keys into objects and writes numbers and booleans as JSON values
 * under any culture. Other text, including "80,443" and "NaN", stays a string, blank values are
 * dropped, and index keys stay as object properties. Expand replaces ${NAME} and ${NAME:-default}
 * placeholders and reports unresolved names.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using TorroZo.Common.Hosting.Bootstrap;
using TorroZo.Common.Hosting.Configuration;
using Xunit;

namespace TorroZo.Common.Hosting.Tests;

[Collection("Process")]
public class JsonTests
{
    private static readonly IConfiguration Configuration = new ConfigurationBuilder()
        .AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["app:count"] = "5", ["app:ratio"] = "0.25", ["app:on"] = "true", ["app:name"] = "x",
            ["app:blank"] = "", ["app:hosts:0"] = "a", ["app:ports"] = "80,443", ["app:nan"] = "NaN", ["other"] = "y"
        })
        .Build();

    [Fact]
    public void ToJson_writes_the_whole_configuration_with_typed_values()
    {
        var culture = CultureInfo.CurrentCulture;
        // German uses a comma as the decimal separator, so this checks that "0.25" is read without
        // regard to culture. The finally block restores the culture for later tests.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        string text;
        try
        {
            text = Configuration.ToJson();
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
        var json = JsonDocument.Parse(text).RootElement;

        var app = json.GetProperty("app");
        Assert.Equal(5, app.GetProperty("count").GetInt32());
        Assert.Equal(0.25, app.GetProperty("ratio").GetDouble());
        Assert.Equal("80,443", app.GetProperty("ports").GetString());
        Assert.Equal("NaN", app.GetProperty("nan").GetString());
        Assert.True(app.GetProperty("on").GetBoolean());
        Assert.Equal("x", app.GetProperty("name").GetString());
        Assert.False(app.TryGetProperty("blank", out _));
        Assert.Equal("a", app.GetProperty("hosts").GetProperty("0").GetString());
        Assert.Equal("y", json.GetProperty("other").GetString());
    }

    [Fact]
    public void ToJson_of_a_section_is_keyed_by_its_name_and_empty_when_missing()
    {
        var json = JsonDocument.Parse(Configuration.ToJson("app")).RootElement;

        Assert.Equal(5, json.GetProperty("app").GetProperty("count").GetInt32());
        Assert.False(json.TryGetProperty("other", out _));
        Assert.Equal("{}", Configuration.ToJson("missing"));
        // A leaf section gives an object holding just its own key and value.
        Assert.Equal("""{"other":"y"}""", Configuration.ToJson("other"));
    }

    [Fact]
    public void Expand_uses_variables_then_defaults_and_reports_blank_hooks_once()
    {
        Environment.SetEnvironmentVariable("TZT_SET", "value");
        Environment.SetEnvironmentVariable("TZT_BLANK", "");
        var blank = new List<string>();
        try
        {
            var expanded = EnvironmentVariableExpander.Expand(
                "${TZT_SET}|${TZT_BLANK:-d1}|${TZT_NONE:-}|${TZT_NONE}|${TZT_NONE}|${TZT_BLANK}", blank);

            // TZT_BLANK is empty, so its default d1 is used. ${TZT_NONE:-} has an empty default,
            // and bare TZT_NONE or blank TZT_BLANK give empty text.
            Assert.Equal("value|d1||||", expanded);
            // Only placeholders without a default are reported, in order of first appearance.
            // TZT_NONE is listed once despite two uses.
            Assert.Equal(["TZT_NONE", "TZT_BLANK"], blank);
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZT_SET", null);
        }
    }
}
