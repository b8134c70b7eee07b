using System.Text.Json.Nodes;
using System.Xml.Linq;
using App.Localization;

namespace Hi.NcParsers.LogicSyntaxs
{
    /// <summary>Flag lookups and code-list XML shared by the modal logic syntaxes.</summary>
    internal static class FlagTakeUtil
    {
        /// <summary>The parsing section of a piece (words and flags of the block).</summary>
        internal static JsonObject Parsing(JsonObject json) => json[StringTable.CachedText293()] as JsonObject;

        /// <summary>
        /// Returns the last flag of the block's parsing section that is one of <paramref name="codes"/>
        /// (in the spelling of the list) and removes every flag of the list; null when none is present.
        /// </summary>
        internal static string TakeLast(JsonObject json, IEnumerable<string> codes)
        {
            var parsing = Parsing(json);
            if (parsing?[StringTable.CachedText306()] is not JsonArray flags) return null;
            string found = null;
            foreach (var node in flags)
                if (node is JsonValue v && v.TryGetValue(out string flag))
                    found = codes.FirstOrDefault(c => c.Equals(flag, StringComparison.OrdinalIgnoreCase)) ?? found;
            if (found == null) return null;
            foreach (var code in codes) SoftNcUtil.RemoveFlagFromArray(parsing, code);
            SoftNcUtil.PruneEmptyEntries(json);
            return found;
        }

        /// <summary>A G code as the numbered-flag syntax records it: the G word letter and the number (90, 12.1).</summary>
        internal static string G(string number) => StringTable.CachedText314() + number;

        /// <summary>An M code as the numbered-flag syntax records it.</summary>
        internal static string M(string number) => StringTable.CachedText315() + number;

        internal static XElement CodesXml(string name, IEnumerable<string> codes) => new(name, codes.Select(c => new XElement(CodeName, c)));

        internal static List<string> ReadCodes(XElement src, string name, IEnumerable<string> fallback)
            => src?.Element(name)?.Elements(CodeName).Select(e => e.Value).ToList() ?? [.. fallback];

        const string CodeName = "Code";
    }
}
