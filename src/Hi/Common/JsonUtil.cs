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
        if (v.TryGetValue(out double d)) return d;
        if (v.TryGetValue(out int i)) return i;
        if (v.TryGetValue(out long l)) return l;
        if (v.TryGetValue(out decimal m)) return (double)m;
        if (v.TryGetValue(out float f)) return f;
        if (v.TryGetValue(out string? s) && double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out d)) return d;
        return null;
    }

    /// <summary>The integer of a whole numeric value or numeric string; null otherwise.</summary>
    public static int? GetInt(this JsonNode? node)
        => node.GetDouble() is double d && d == Math.Round(d) && d >= int.MinValue && d <= int.MaxValue ? (int)d : null;
}
