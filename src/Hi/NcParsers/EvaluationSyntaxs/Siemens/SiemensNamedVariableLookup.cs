using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Siemens user variables (DEF REAL NAME, NAME[2]) by upper-case name: read from the piece's
/// named-variable section, falling back to the previous piece's. R parameters and $ system
/// variables are left to their own lookups.
/// </summary>
public class SiemensNamedVariableLookup : IRuntimeVariableLookup
{
    /// <summary>Section of the piece JSON that carries the user variables.</summary>
    public const string NamedVariablesKey = nameof(NamedVariablesKey);

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, static (x, _, _, _, _) => new SiemensNamedVariableLookup(x));
    }

    public static string XName => nameof(SiemensNamedVariableLookup);

    public SiemensNamedVariableLookup() { }
    public SiemensNamedVariableLookup(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

    public double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies)
    {
        if (string.IsNullOrEmpty(key) || key.StartsWith(NcStdNameKeyWords.SiemensVariablePositionKeyWord)
            || key.StartsWith(NcStdNameKeyWords.SiemensVariableExt))
            return null;
        var name = key.ToUpperInvariant();
        foreach (var piece in new[] { node, node?.Previous })
        {
            if (piece?.Value.JsonObject[NamedVariablesKey] is JsonObject section && section.ContainsKey(name))
                return section[name] is { } v ? JsonUtil.GetDouble(v) : null;
        }
        return null;
    }
}
