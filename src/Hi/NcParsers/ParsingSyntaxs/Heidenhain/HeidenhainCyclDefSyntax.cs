/*
 * Parses a cycle-definition head with its number, then takes the rest of the head line as the
 * cycle's label. The number is stored as an int under the CycleDefine key of the block's nested
 * object and the label under CycleLabel. The remaining lines go back as unparsed text. When
 * nothing matches, the block is untouched.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.NamedTagValueUtils.MatchDelegatorImpls;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.IONamingUtils;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainCyclDefSyntax : ISituNcSyntax
    , IMakeXmlSource
{
    #region Regex

    public const string CyclDefConst = "CYCL DEF";

    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }

        factory.Generators.TryAdd(
            XName,
            (d, e, f, g, h) => new HeidenhainCyclDefSyntax());
    }
    #endregion
    #region 저장 및 복원

    public static string XName { get; } = HeiParsingSyntaxsStaticHelper.CycleDefSyntax;
    /// <summary>Element name of the tolerance cycle (CYCL DEF 32).</summary>
    public static string CyclDefSyntax => nameof(CyclDefSyntax);

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public HeidenhainCyclDefSyntax()
    {
    }

    public HeidenhainCyclDefSyntax(XElement src)
    {

    }

    #endregion

    public string Name
    {
        get
        {
            return HeiParsingSyntaxsStaticHelper.CycleDefSyntax;
        }
    }

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;


        var unparsedText = jo[JsonNames.UnparsedText]?.GetValue<string>();
        if (unparsedText is null)
        {
            return;
        }

        // The number group allows a sign, and match.Value takes the whole match, head text
        // included.
        var match = Regex.Match(unparsedText, SoftNcUtil.RegexFlagPrefix + Regex.Escape(HeiParsingSyntaxsStaticHelper.CycleDefine) + @"\s*([-+]?\d+)",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        if (match.Success == false)
        {
            return;
        }

        // Only the head and its number are cut out; the rest of the head line is the label.
        string numStr = match.Value;
       

        // 본문
        unparsedText = unparsedText.Remove(match.Index, match.Length);

        // Removing the head text leaves the signed number, and int.Parse accepts surrounding
        // whitespace and a sign, so " 200" gives 200.
        var cleanNumStr = numStr.Replace(HeiParsingSyntaxsStaticHelper.CycleDefine, string.Empty);


        var jc = SoftNcUtil.GetOrCreateNestedObject(jo);

        jc[HeiParsingSyntaxsStaticHelper.CycleDefine] = int.Parse(cleanNumStr);

        // Split always yields at least one element, so uts[0] exists even for empty text. For
        // "Drill", a newline and "Q200=2", the label is "Drill" and "Q200=2" remains.
        var uts = unparsedText.Split(Environment.NewLine).ToList();

        var str = uts[0];

        jc[JsonNames.CycleLabel] = str.Trim();

        uts.RemoveAt(0);

        unparsedText = string.Join(Environment.NewLine, uts);

        SoftNcUtil.SetAndTrimUnparsedText(jo, unparsedText);
    }
}
