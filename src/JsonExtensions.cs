/*
 * Reads fields from loosely shaped JSON, returning fallbacks instead of throwing when a node or
 * key is missing.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fendator;

/// <summary>Small tolerant JSON accessors that fall back to defaults for missing or malformed values.</summary>
internal static class JsonExtensions
{
    public static string GetString(this JsonNode? n, string key, string fallback = "") => n?[key]?.ToString() ?? fallback;
    public static double GetNumber(this JsonNode? n, string key, double fallback = 0) => double.TryParse(n.GetString(key), NumberStyles.Any, CultureInfo.InvariantCulture, out var value) ? value : fallback;
    /// <summary>
    /// True only when the value's text is "true" in any case, so JSON true and the string "True"
    /// count but 1 does not.
    /// </summary>
    public static bool GetBool(this JsonNode? n, string key) => n?[key]?.ToString().Equals("true", StringComparison.OrdinalIgnoreCase) is true;
    public static JsonArray Rows(this JsonNode? n) => n as JsonArray ?? [];
}
