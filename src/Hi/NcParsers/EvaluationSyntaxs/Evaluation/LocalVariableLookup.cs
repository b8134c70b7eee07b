/*
 * Resolves Fanuc local variables #1 to #33 for the current syntax piece in three tiers: the
 * piece's own local frame, then the immediately preceding piece when both share the same macro
 * frame, then the call-stack argument bindings named r1 to r33. Any key that is malformed, out of
 * range or unbound yields null.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Keywords;
using Hi.NcParsers.Syntaxs;
using static Hi.NcParsers.EvaluationSyntaxs.Fanuc.FanucLocalVariableReadingSyntax;

namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation;

/// <summary>
/// NC-local runtime variable tier: #1..#33。
/// 未定義（未代入）の場合は null を返す → 呼び出し側で宣言値にフォールバック。
/// </summary>
public class LocalVariableLookup : IRuntimeVariableLookup
{
    /// <summary>
    /// Inclusive bounds, so #0 and #34 return null even though they parse.
    /// </summary>
    public const int LocalMin = 1;
    public const int LocalMax = 33;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, static (X, _, _, _, _) => new LocalVariableLookup(X));
    }

    public static string XName => LocalXml;

    public LocalVariableLookup() { }
    public LocalVariableLookup(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

    public double? Get(
        string key,
        LazyLinkedListNode<SyntaxPiece> node,
        IReadOnlyList<INcDependency> dependencies)
    {
        if (string.IsNullOrEmpty(key) || key[0] != '#') return null;

        // NumberStyles.Integer allows a leading sign, so '#-1' parses to -1 and is then rejected
        // by the range check.
        if (!int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var idx))
            return null;
        if (idx < LocalMin || idx > LocalMax) return null;

        // A key present here ends the search even when its value is JSON null, so an explicit null
        // hides the later tiers.
        if (node?.Value.JsonObject[LocalVariablesKey]?[LocalKey] is JsonObject frame &&
            frame.ContainsKey(key))
        {
            var valueNode = frame[key];
            return valueNode is null ? null : JsonUtil.GetDouble(valueNode);
        }

        // 同一 MacroFrame の直前ピースのローカルを参照。
        var prev = node?.Previous;
        // Only one step back is checked; older pieces of the same macro frame are not visited.
        if (prev is not null &&
            MacroFrame.Get(prev.Value.JsonObject) == MacroFrame.Get(node!.Value.JsonObject))
        {
            if (prev.Value.JsonObject[LocalVariablesKey]?[LocalKey] is JsonObject prevFrame &&
                prevFrame.ContainsKey(key))
            {
                var valueNode = prevFrame[key];
                return valueNode is null ? null : JsonUtil.GetDouble(valueNode);
            }
        }

        // マクロ本体の先頭ピース：呼び出しの引数束縛（r1..r33）を参照。
        if (node?.Value.JsonObject[NcKeywords.CallStk]?[Hi.NcParsers.Dependencys.SystemWired.BgCtrl.LocalScopePatch]?["r" + idx] is JsonNode bound)
            return JsonUtil.GetDouble(bound);

        return null;
    }
}
