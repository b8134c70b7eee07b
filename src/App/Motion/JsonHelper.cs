/*
 * Extension methods that read typed values from a JsonObject and return null, false or 0 instead
 * of throwing when the object is null or a key is missing. TryGetDouble accepts either a JSON
 * number or a numeric string parsed with invariant culture. TryGetInt is built on TryGetDouble,
 * and GetString falls back to the node's JSON text.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using DrameLio.CsvParsers;

namespace App.Motion;

/// <summary>
/// JsonNode 解析輔助方法。
/// </summary>
internal static class JsonHelper
{
    /// <summary>
    /// 取得 RowInformation 子物件。
    /// </summary>
    public static JsonObject GetNestedObject(this JsonObject obj)
    {
        // A null object or an absent key gives null; otherwise the node under the key is taken as
        // an object.
        return obj?[App.Localization.StringTable.CachedText208()]?.AsObject();
    }

    /// <summary>
    /// 嘗試從 JsonObject 取得雙精度浮點數。
    /// </summary>
    public static bool TryGetDouble(
        this JsonObject obj, string key, out double result)
    {
        result = 0;
        // A missing key, a JSON null, or a non-value node such as an array gives false with result
        // 0.
        var value = obj?[key] as JsonValue;
        if (value == null) return false;

        // 優先嘗試直接取 double
        if (value.TryGetValue<double>(out result))
            return true;

        // 備援：嘗試從 string 解析
        if (value.TryGetValue<string>(out var txt)
            && double.TryParse(txt, NumberStyles.Float,
                CultureInfo.InvariantCulture, out result))
            return true;

        return false;
    }

    /// <summary>
    /// 嘗試從 JsonObject 取得整數。
    /// </summary>
    public static bool TryGetInt(
        this JsonObject obj, string key, out int result)
    {
        if (TryGetDouble(obj, key, out var d))
        {
            // The cast truncates toward zero, so 3.9 or "3.9" gives 3 and -3.9 gives -3.
            result = (int)d;
            return true;
        }
        result = 0;
        return false;
    }

    /// <summary>
    /// 取得字串值。
    /// </summary>
    public static string GetString(
        this JsonObject obj, string key)
    {
        var value = obj?[key] as JsonValue;
        if (value == null) return null;
        // Non-string values come back as their JSON text, for example the number 12 gives "12".
        return value.TryGetValue<string>(out var s) ? s : value.ToString();
    }
}
