/*
 * Resolves a volatile variable key such as "#150" to a number by reading the section stored under
 * ProgramOptimResultKey and then VolatileKey, first on the current syntax piece and then on the
 * previous one. Keys outside the accepted form or range resolve to null, so other lookups in a
 * chain can answer them. It carries no settings, so its XML source is a bare element.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Evaluation;

/// <summary>
/// Volatile common variables #100..#499: read from the volatile section that
/// <see cref="VolatileVariableReadingSyntax"/> carries from piece to piece, falling back to the
/// previous piece's section.
/// </summary>
public class VolatileVariableLookup : IRuntimeVariableLookup
{
    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, static (x, _, _, _, _) => new VolatileVariableLookup(x));
    }

    public static string XName => nameof(VolatileVariableLookup);

    public VolatileVariableLookup() { }
    public VolatileVariableLookup(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

    public double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies)
    {
        // The key must be '#' followed by an integer that parses under the invariant culture and
        // lies within VolatileMin..VolatileMax inclusive. "#1", "x5" and "#" all give null here.
        if (string.IsNullOrEmpty(key) || key[0] != '#'
            || !int.TryParse(key.AsSpan(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            || n < VolatileVariableReadingSyntax.VolatileMin || n > VolatileVariableReadingSyntax.VolatileMax)
            return null;
        // The current piece is tried before the previous one. A null node makes both entries null,
        // and the method then returns null.
        foreach (var piece in new[] { node, node?.Previous })
        {
            // The first piece whose section contains the key decides. A key present with a JSON
            // null value returns null without falling back to the previous piece.
            if (piece?.Value.JsonObject[XmlNames.ProgramOptimResultKey]?[XmlNames.VolatileKey] is JsonObject section && section.ContainsKey(key))
                return section[key] is { } v ? JsonUtil.GetDouble(v) : null;
        }
        return null;
    }
}
