namespace FendaVia.Em2s;

using System.Globalization;

/// <summary>
/// Formats strings with an explicit culture.
/// </summary>
public static class StringHelper
{
    /// <summary>Formats <paramref name="format"/> with the current culture.</summary>
    public static string FormatCurrentCulture(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentCulture, format, args);

    /// <summary>Formats <paramref name="format"/> with the current UI culture.</summary>
    public static string FormatCurrentUICulture(string format, params object?[] args) =>
        string.Format(CultureInfo.CurrentUICulture, format, args);

    /// <summary>Formats <paramref name="format"/> with the invariant culture.</summary>
    public static string FormatInvariantCulture(string format, params object?[] args) =>
        string.Format(CultureInfo.InvariantCulture, format, args);
}
