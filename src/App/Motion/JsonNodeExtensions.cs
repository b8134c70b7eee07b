/*
 * Reads values from JSON nodes and arrays without throwing when something is absent: object
 * lookups use keys taken from StringTable, and array lookups go by index. A null node, a missing
 * key or an out-of-range index gives null, false, an empty array or -1. GetChildObject and
 * RemoveChild use the same key. IndexOfValue compares elements through GetStringAt.
 */
namespace App.Motion
{
    using System.Text.Json.Nodes;
    using App.Localization;

    internal static class JsonNodeExtensions
    {
        public static JsonObject GetChildObject(JsonObject node)
        {
            return node?[StringTable.CachedText209()]?.AsObject();
        }

        public static string GetString(JsonObject node)
        {
            return node?[StringTable.CachedText210()]?.GetValue<string>();
        }

        public static JsonArray GetOrCreateArray(JsonObject node)
        {
            // With a null node or a missing key, this returns a new array that is not attached to
            // the node, so anything added to it is not stored in the node.
            return node?[StringTable.CachedText211()]?.AsArray() ?? new JsonArray();
        }

        public static bool TryGetDouble(JsonArray array, int index, out double result)
        {
            result = 0d;
            if (index < 0 || index >= array.Count)
            {
                return false;
            }

            if (array[index] is not JsonValue value)
            {
                return false;
            }

            if (value.TryGetValue<double>(out result))
            {
                return true;
            }

            // This runs only when the value is not numeric. Text is parsed with the invariant
            // culture, so "1.5" gives 1.5 and "abc" leaves result at 0.
            return value.TryGetValue<string>(out string text) && double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out result);
        }

        public static string GetStringAt(JsonArray array, int index)
        {
            if (index < 0 || index >= array.Count)
            {
                return null;
            }

            if (array[index] is not JsonValue value)
            {
                return null;
            }

            // Values that are not strings fall back to their JSON text, so the number 3 gives "3".
            return value.TryGetValue<string>(out string text)
                ? text
                : value.ToString();
        }

        public static int IndexOfValue(JsonArray array, string text)
        {
            for (int index = 0; index < array.Count; index++)
            {
                // The match ignores case, and the first match wins. A null text matches the first
                // element that is null or is not a plain value, because GetStringAt returns null
                // for both.
                if (string.Equals(GetStringAt(array, index), text, System.StringComparison.OrdinalIgnoreCase))
                {
                    return index;
                }
            }

            return -1;
        }

        public static void RemoveChild(JsonObject node)
        {
            node?.Remove(StringTable.CachedText209());
        }
    }
}
