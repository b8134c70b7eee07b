/*
 * Reports numbered FN functions as unsupported and strips them from the block. A compiled regex
 * finds FN and its number, and some numbers are passed over untouched. Every other number raises a
 * warning that quotes the function text, and the text from FN onward is dropped while anything
 * before it stays.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.Messages.MessageItemUtil;
using Hi.Common.TextSentenceUtils;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainFnFeatureSyntax : ISituNcSyntax
    , IMakeXmlSource
{
    #region 정규표현식

    private static readonly Regex regFnFeature = new(
    SoftNcUtil.RegexFlagPrefix + @"FN\s*(\d+)",
    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    #endregion

    #region 저장 및 복원

    public static void Reg(XFactory factory = null)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }

        factory.Generators.TryAdd(
            XName,
            (d, e, f, g, h) => new HeidenhainFnFeatureSyntax(d));
    }

    public static string XName { get; } = HeiParsingSyntaxsStaticHelper.FunctionFeatureSyntax;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public HeidenhainFnFeatureSyntax()
    {
    }

    public HeidenhainFnFeatureSyntax(XElement src)
    {

    }

    #endregion

    public string Name
    {
        get
        {
            return XName;
        }
    }

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        var jo = syntaxPieceNode.Value.JsonObject;

        var unparsedText = jo[JsonNames.UnparsedText]?.GetValue<string>();

        if (unparsedText == null)
        {
            return;
        }


        var match = regFnFeature.Match(unparsedText);
        if (match.Success == false)
        {
            return;
        }


        int number = int.Parse(match.Groups[1].Value);


        // FN0 to FN5 and FN9 to FN12 return with the text unchanged. For example, FN 3 returns
        // here, while FN 7 or FN 14 goes on to a warning.
        if (number <= 5 || (number >= 9 && number <= 12))
        {
            return;
        }

        // This runs from FN to the end of the text, so anything after the function is quoted as
        // well.
        var functionText = unparsedText.Substring(match.Index).Trim();

        // FN18 uses the CyclePcBBase message name, and every other number uses FunctionBase.
        if (number == 18)
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, nameof(MessageNames.CyclePcBBase),
                $@"FN18 """"{functionText}"""" function of the heidenhain control system is not supported.");
        }
        else
        {
            ncDiagnosticProgress?.UnsupportedWarningFmt(syntaxPieceNode.Value, nameof(MessageNames.FunctionBase),
                $@"FN{number} """"{functionText}"""" function of the heidenhain control system is not supported.");
        }

        // Remove(match.Index) keeps only the text before FN. This happens even when
        // ncDiagnosticProgress is null and no warning is sent.
        SoftNcUtil.SetAndTrimUnparsedText(jo, unparsedText.Remove(match.Index));
    }
}
