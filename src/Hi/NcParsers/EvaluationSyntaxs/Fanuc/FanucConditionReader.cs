using Hi.Common;
using System.Globalization;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.EvaluationSyntaxs.Fanuc
{
    /// <summary>
    /// Reads the condition value of a conditional jump.
    /// </summary>
    public static class FanucConditionReader
    {
        /// <summary>
        /// Returns the value text (numbers in invariant culture, strings as they are) and whether the
        /// value is truthy (non-zero); the truthy value is null for strings and non-finite numbers,
        /// and both are null when the node is not a value.
        /// </summary>
        public static (string valueText, bool? truthy) ReadCondition(JsonNode node)
        {
            if (node is not JsonValue v)
                return (null, null);

            if (v.TryGetValue(out int i))
                return (i.ToString(CultureInfo.InvariantCulture), i != 0);

            if (v.TryGetValue(out long l))
                return (l.ToString(CultureInfo.InvariantCulture), l != 0);

            if (v.TryGetValue(out double d))
                return (d.ToString(CultureInfo.InvariantCulture), double.IsFinite(d) ? d != 0d : null);

            if (v.TryGetValue(out string s))
                return (s, null);

            return (null, null);
        }
    }
}
