using System.Diagnostics.CodeAnalysis;

namespace TorroZo.Common.Hosting.Extensions;

/// <summary>
/// String helpers.
/// </summary>
public static class StringExtensions
{
    /// <summary>
    /// True when the string has at least one character.
    /// </summary>
    public static bool IsNotNullOrEmpty([NotNullWhen(true)] this string? value) => !string.IsNullOrEmpty(value);
}
