using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Hi.Common;

/// <summary>
/// JSON helpers: access by key path and lenient numbers.
/// </summary>
public static class JsonUtil
{
    /// <summary>Compact output that writes NaN and infinities as named literals.</summary>
    public static JsonSerializerOptions CompactNanOptions { get; } = new()
    {
        WriteIndented = false,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    /// <summary>The object at <paramref name="path"/> below <paramref name="src"/>, made where missing.</summary>
    public static JsonObject CallJsonObjectByPath(this JsonObject src, IEnumerable<string> path)
    {
        var node = src;
        foreach (var key in path)
        {
            if (node[key] is not JsonObject next)
                node[key] = next = new JsonObject();
            node = next;
        }
        return node;
    }

    /// <summary>The array at <paramref name="path"/> below <paramref name="src"/>; the objects on the way and the array are made where missing.</summary>
    public static JsonArray CallJsonArrayByPath(this JsonObject src, IEnumerable<string> path)
    {
        var keys = path.ToList();
        var parent = src.CallJsonObjectByPath(keys.Take(keys.Count - 1));
        if (parent[keys[^1]] is not JsonArray array)
            parent[keys[^1]] = array = new JsonArray();
        return array;
    }

    /// <summary>The node at <paramref name="path"/> below <paramref name="src"/>, or null.</summary>
    public static JsonNode? GetJsonNodeByPath(this JsonNode? src, IEnumerable<string> path)
    {
        foreach (var key in path)
            src = (src as JsonObject)?[key];
        return src;
    }

    /// <summary>The number of a numeric value or a numeric string; null otherwise.</summary>
    public static double? GetDouble(this JsonNode? node)
    {
        if (node is not JsonValue v) return null;
        return v.GetValueKind() switch
        {
            JsonValueKind.Number => v.GetValue<double>(),
            JsonValueKind.String => double.TryParse(v.GetValue<string>().Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : null,
            _ => null,
        };
    }

    /// <summary>The integer of a whole numeric value or numeric string; null otherwise.</summary>
    public static int? GetInt(this JsonNode? node)
        => node.GetDouble() is double d && d == Math.Round(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;
}
