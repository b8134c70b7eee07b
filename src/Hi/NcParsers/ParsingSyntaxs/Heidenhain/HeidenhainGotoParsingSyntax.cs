/*
 * Parses jump and call statements matched by GotoSyntaxRegex into the CommandSyntax section of the
 * block's nested object. The named Control group picks the control kind, and the Body, ArgTarget,
 * Arg0 and dynamic-argument groups fill the remaining fields. On a match the whole unparsed text
 * is cleared, not just the matched part. When nothing matches, the block is untouched.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.Messages.MessageItemUtil;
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

public class HeidenhainGotoParsingSyntax : ISituNcSyntax
    , IMakeXmlSource
{
    #region 저장 및 복원

    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }

        factory.Generators.TryAdd(
            XName,
            (d, e, f, g, h) => new HeidenhainGotoParsingSyntax());
    }

    public static string XName { get; } = HeiParsingSyntaxsStaticHelper.GotoSyntax;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public HeidenhainGotoParsingSyntax()
    {
    }

    public HeidenhainGotoParsingSyntax(XElement src)
    {

    }

    #endregion

    #region 정규표현식

    private static readonly Regex regGoto =
        new(HeiParsingSyntaxsStaticHelper.GotoSyntaxRegex, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    #endregion

    public string Name
    {
        get
        {
            return HeiParsingSyntaxsStaticHelper.GotoSyntax;
        }
    }

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;

        var unparsedText = jo[JsonNames.UnparsedText]?.GetValue<string>();
        // Unlike the other syntaxes here, a blank or whitespace-only text also ends the method
        // early.
        if (string.IsNullOrWhiteSpace(unparsedText))
        {
            return;
        }


        var match = regGoto.Match(unparsedText);
        if (match.Success == false)
        {
            return;
        }

        

        string control;

        // The value is compared upper-cased, so "call" and "Call" both map to CallCad. Any other
        // value, including the empty string of an absent group, falls back to
        // CommandControlKind.Goto.
        switch (match.Groups[@"Control"].Value.ToUpperInvariant())
        {
            case "CALL":
                control = HeiParsingSyntaxsStaticHelper.CallCad;
                break;

            case "GOTO":
                control = "GOTO";
                break;

            case "REP":
                control = "REP";
                break;

            default:
                control = CommandControlKind.Goto;
                break;
        }


        var controlJo = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(jo), [CommandParsingStaticHelper.CommandSyntax]);


        // Body is stored as matched, without trimming, behind the HpaNames.Control prefix.
        controlJo[JsonNames.ParamsAdapter] = HpaNames.Control + match.Groups[@"Body"].Value;

        controlJo[CommandParsingStaticHelper.ControlKind] = control;
        // Target and Arg0 are trimmed before FloatTagValueSyntax.ToFloat converts them.
        controlJo[CommandParsingStaticHelper.Target] = FloatTagValueSyntax.ToFloat(match.Groups[@"ArgTarget"].Value.Trim());

        controlJo[CommandParsingStaticHelper.Arg0] = FloatTagValueSyntax.ToFloat(match.Groups[@"Arg0"].Value.Trim());

        // The dynamic-argument group is named by HeiParsingSyntaxsStaticHelper.UseDynArg, and its
        // value is stored with quotes removed by HeidenhainCallSyntax.Unquote.
        controlJo[CommandParsingStaticHelper.UseDynArg] = HeidenhainCallSyntax.Unquote(match.Groups[HeiParsingSyntaxsStaticHelper.UseDynArg].Value);


        // Everything is cleared, so text outside the match is dropped as well.
        SoftNcUtil.SetAndTrimUnparsedText(jo, DnjNames.EmptyString);
    }
}
