using Hi.Common.XmlUtils;
using Hi.NcParsers.Syntaxs;
using System.Text.Json.Nodes;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens
{
    /// <summary>
    /// Detection of Siemens inline-jump context (units inserted
    /// by <see cref="SiemensGotoSyntax"/>, <see cref="SiemensIfSyntax"/>).
    /// Inlined units must not be re-anchored by further jumps.
    /// </summary>
    public static class SiemensInlineContextUtil
    {
        public static bool IsInlinedContext(JsonObject? hostJson)
        {
            if (hostJson is null) return false;
            if (hostJson[DynamicXml.Siemens]?[DynamicXml.Siemens] is JsonArray arr && arr.Count > 0)
                return true;
            else if (hostJson[nameof(DynamicXml.Neut)]?[nameof(DynamicXml.ItemIndex)]?.GetValue<int>() is > 0)
                return true;
            return false;
        }
    }
}
