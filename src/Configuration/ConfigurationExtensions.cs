namespace TorroZo.Common.Hosting.Configuration;

using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

/// <summary>
/// Extension methods for IConfiguration to serialize configuration to JSON
/// </summary>
public static class ConfigurationExtensions
{
    /// <summary>
    /// Converts a configuration section to JSON string
    /// </summary>
    /// <param name="configuration">Configuration instance</param>
    /// <param name="sectionName">Section name to convert</param>
    /// <returns>JSON string representation of the configuration section</returns>
    public static string ToJson(
        this IConfiguration configuration,
        string sectionName)
    {
        // Get the specified configuration section
        var section = configuration.GetSection(sectionName);

        // A missing section serializes as an empty object, without the section key.
        if (!section.Exists())
        {
            return "{}";
        }

        // Build nested dictionary starting with the section key at the root
        var rootDictionary = new Dictionary<string, object>();
        // A section that only holds a value comes back keyed by its own key; the value is written
        // once under the section name.
        var sectionData = BuildNestedDictionary(section);

        // Wrap the section data with the section key when it has content
        if (sectionData.Any())
        {
            // A section whose children are all empty or null leaves the root empty, and "{}" is
            // returned.
            rootDictionary[sectionName] = section.GetChildren().Any() ? sectionData : sectionData[section.Key];
        }

        return JsonSerializer.Serialize(rootDictionary);
    }

    /// <summary>
    /// Converts the entire IConfiguration to JSON string
    /// </summary>
    /// <param name="configuration">Configuration instance to convert</param>
    /// <returns>JSON string representation of the entire configuration</returns>
    public static string ToJson(this IConfiguration configuration)
    {
        // Build nested dictionary from all root-level configuration sections
        var rootDictionary = new Dictionary<string, object>();

        // Only root-level children with content appear, so empty top-level sections are dropped.
        foreach (var child in configuration.GetChildren())
        {
            var childData = BuildNestedDictionary(child);
            if (childData.Any())
            {
                rootDictionary[child.Key] = child.GetChildren().Any() ? childData : childData[child.Key];
            }
        }

        return JsonSerializer.Serialize(rootDictionary);
    }

    /// <summary>
    /// Recursively builds a nested dictionary structure from configuration sections
    /// </summary>
    private static Dictionary<string, object> BuildNestedDictionary(IConfigurationSection section)
    {
        var dictionary = new Dictionary<string, object>();
        // Configuration arrays show up as children keyed "0", "1", ..., so they serialize as JSON
        // objects with numeric keys, not as arrays.
        var children = section.GetChildren().ToList();

        if (children.Any())
        {
            foreach (var child in children)
            {
                // If child also has children, recurse
                if (child.GetChildren().ToList().Any())
                {
                    var childDict = BuildNestedDictionary(child);
                    if (childDict.Any())
                    {
                        dictionary[child.Key] = childDict;
                    }
                }
                else if (!string.IsNullOrEmpty(child.Value))
                {
                    // Leaf node with value
                    dictionary[child.Key] = ParseValue(child.Value);
                }
            }
        }
        else
        {
            // Section itself is a leaf node
            var sectionValue = section.Value;
            // Empty and null values are left out entirely rather than written as empty strings or
            // null.
            if (!string.IsNullOrEmpty(sectionValue))
            {
                dictionary[section.Key] = ParseValue(sectionValue);
            }
        }

        return dictionary;
    }

    /// <summary>
    /// Parses a configuration value and converts it to appropriate type
    /// </summary>
    private static object ParseValue(string value)
    {
        // Try to parse as boolean
        if (bool.TryParse(value, out var boolValue))
            return boolValue;

        // Try to parse as integer
        if (int.TryParse(value, out var intValue))
            return intValue;

        // Try to parse as double, the same on every machine; a non-finite result stays a string
        if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var doubleValue)
            && double.IsFinite(doubleValue))
            return doubleValue;

        // Return as string
        return value;
    }
}
