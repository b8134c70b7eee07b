/*
 * Answers $P_UIFR[frame, axis, component] keys during expression evaluation by reading the first
 * SiemensFrameTable in the dependencies. Keys without the prefix, or not of that shape, return
 * null so that other lookups can answer them. When a table exists, a component it does not hold
 * reads as 0.
 */
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Dependencys.Siemens;
using Hi.NcParsers.EvaluationSyntaxs.Evaluation;
using Hi.NcParsers.Syntaxs;

namespace Hi.NcParsers.EvaluationSyntaxs.Siemens;

/// <summary>
/// Settable frame components $P_UIFR[n, axis, component] from the <see cref="SiemensFrameTable"/>
/// in the dependency list; an unset component of a frame reads 0.
/// </summary>
public class SiemensUifrVariableLookup : IRuntimeVariableLookup
{
    /// <summary>Key prefix the Siemens expression parser gives $P_UIFR[...].</summary>
    public static string KeyPrefix => NcStdNameKeyWords.SiemensVariablePositionKeyWord + "P_UIFR" + NcStdNameKeyWords.SiemensIndexBegin;

    public static void Reg(XFactory? factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, static (x, _, _, _, _) => new SiemensUifrVariableLookup(x));
    }

    public static string XName => nameof(SiemensUifrVariableLookup);

    public SiemensUifrVariableLookup() { }
    public SiemensUifrVariableLookup(XElement? src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly) => new(XName);

    public double? Get(string key, LazyLinkedListNode<SyntaxPiece> node, IReadOnlyList<INcDependency> dependencies)
    {
        // Example: prefix + "2,X,c]" is cut to "2,X,c" and split into frame 2, axis "X" and
        // component "c".
        if (key is null || !key.StartsWith(KeyPrefix) || !key.EndsWith(']')) return null;
        var parts = key[KeyPrefix.Length..^1].Split(',');
        // NumberStyles.None rejects signs and spaces, so "-1" or " 2" return null. The axis and
        // component parts are passed on untrimmed.
        if (parts.Length != 3 || !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int frame)) return null;
        var table = dependencies?.OfType<SiemensFrameTable>().FirstOrDefault();
        // A null result means no table was found. A table without the value gives 0.
        return table?.GetValue(frame, parts[1], parts[2]) ?? (table is null ? null : 0d);
    }
}
