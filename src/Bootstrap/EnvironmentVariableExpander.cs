/*
 * Replaces ${NAME} and ${NAME:-default} placeholders with environment variable values, using the
 * default (or an empty string) when the variable is unset or empty.
 */
using System.Text.RegularExpressions;

namespace TorroZo.Common.Hosting.Bootstrap;

public static class EnvironmentVariableExpander
{
    private static readonly Regex PlaceholderRegex = new(
        @"\$\{([^:}]+)(?::-([^}]*))?\}",
        RegexOptions.Compiled);

    public static string Expand(string json)
    {
        return Expand(json, null);
    }

    public static string Expand(string json, ICollection<string>? emptyHooks)
    {
        return PlaceholderRegex.Replace(json, match =>
        {
            var varName = match.Groups[1].Value;
            var hasDefault = match.Groups[2].Success;
            var defaultValue = hasDefault ? match.Groups[2].Value : string.Empty;

            var envValue = Environment.GetEnvironmentVariable(varName);
            var value = string.IsNullOrEmpty(envValue) ? defaultValue : envValue;

            // Only placeholders without a default are recorded, once per name; e.g. ${API_KEY}
            // with API_KEY set to " " stays " " but is still recorded.
            if (!hasDefault && string.IsNullOrWhiteSpace(value) && emptyHooks != null
                && !emptyHooks.Contains(varName))
                emptyHooks.Add(varName);

            return value;
        });
    }
}
