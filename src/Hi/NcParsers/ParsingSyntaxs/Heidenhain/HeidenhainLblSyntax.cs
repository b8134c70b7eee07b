/*
 * Parses a label statement into the LabelSyntax section of the block's nested object.
 * LbsSyntaxRegex is tried first, and LblSet only when it fails. Whichever one matches must carry
 * the label in group 1, which is unquoted and stored as TargetLabel. Only the matched span is
 * removed, and the remaining text is written back.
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
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Hi.Common.IONamingUtils;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainLblSyntax : ISituNcSyntax
    , IMakeXmlSource
{
    #region 저장 및 복원

    /// <summary>
    /// Registers a generator under XName, falling back to XFactory.Default. The generator ignores
    /// its arguments and the XElement constructor stores nothing, so the empty element from
    /// MakeXmlSource is all that is saved.
    /// </summary>
    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }

        factory.Generators.TryAdd(
            XName,
            (d, e, f, g, h) => new HeidenhainLblSyntax());
    }

    public static string XName { get; } = HeiParsingSyntaxsStaticHelper.LbsSyntax;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public HeidenhainLblSyntax()
    {
    }

    public HeidenhainLblSyntax(XElement src)
    {

    }

    #endregion

    public string Name
    {
        get
        {
            return HeiParsingSyntaxsStaticHelper.LbsSyntax;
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

        var match = Regex.Match(unparsedText,
            HeiParsingSyntaxsStaticHelper.LbsSyntaxRegex,
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        if (match.Success == false)
        {
            match = Regex.Match(unparsedText,
                HeiParsingSyntaxsStaticHelper.LblSet,
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        }

        if (match.Success == false)
        {
            return;
        }

        var node = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(jo), [LabelParsingStaticHelper.LabelSyntax]);

        node[LabelParsingStaticHelper.TargetLabel] = HeidenhainCallSyntax.Unquote(match.Groups[1].Value);


        // Text on either side of the matched span stays in the unparsed remainder.
        unparsedText = unparsedText.Remove(match.Index, match.Length);


        SoftNcUtil.SetAndTrimUnparsedText(jo, unparsedText);
    }
}
