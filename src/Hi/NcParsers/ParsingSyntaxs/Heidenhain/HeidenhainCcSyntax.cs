/*
 * Recognises a circle-centre block and records its coordinates under a CoordinateSetWord object in
 * the piece's JSON. After the CSysDefinition match is cut out, absolute axis values are grabbed as
 * floats, then incremental axis words for the centre tags, both into the same object. When neither
 * grab yields a value and nothing is left on the line, the object is marked to ignore the
 * coordinate. The remaining text is trimmed and written back.
 */
using Hi.Common;
using Hi.Common.Collections;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Hi.NcParsers.ParsingSyntaxs.Heidenhain;

public class HeidenhainCcSyntax : ISituNcSyntax
{
    public const string KeyConst = "CC";
    public const string BareKey = "Bare";

    static public readonly string[] CenterTags =
    [
        Constants.BlkFormXIMin,
        Constants.BlkFormXIMax,
        Constants.BlkFormXJMin,
    ];

    public static void Reg(XFactory factory = null!)
    {
        if (factory == null)
        {
            factory = XFactory.Default;
        }

        factory.Generators.TryAdd(XName, (d, e, f, g, h) => new HeidenhainCcSyntax());
    }
    public static string XName => "HeidenhainCc";

    public HeidenhainCcSyntax()
    {
    }
    public HeidenhainCcSyntax(XElement src)
    {
    }

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public string Name => XName;
    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode, List<INcDependency> ncDependencyList, NcDiagnosticProgress ncDiagnosticProgress)
    {
        JsonObject syntaxNode = syntaxPieceNode.Value.JsonObject;
        string? unparsedText = syntaxNode[AbstractSyntaxWord.Constants.UnparsedTextConstant]?.GetValue<string>();
        if (unparsedText == null)
        {
            return;
        }

        // This match is given no options, unlike the others in these syntaxes, so it is case
        // sensitive.
        Match vCMatch = Regex.Match(unparsedText, Constants.CSysDefinition);
        if (!vCMatch.Success)
        {
            return;
        }

        // Only the matched span is removed before the axis words are grabbed from what remains.
        unparsedText = unparsedText.Remove(vCMatch.Index, vCMatch.Length);

        JsonObject vJsonObj = SoftNcUtil.GetOrCreateNestedObject(syntaxNode);

        NcSyntaxUtil.SetGrabbedTagValues(vJsonObj,
            [App.Localization.StringTable.dA()],
            ref unparsedText, NcSyntaxUtil.AxisTagList,
            NcSyntaxUtil.CrossTagValueSeperateRegex,
            FloatTagValueSyntax.ToFloat, false);

        // Runs on the text left by the absolute grab and writes into the same CoordinateSetWord
        // path.
        HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(
            syntaxNode, vJsonObj, [App.Localization.StringTable.dA()],
            ref unparsedText, CenterTags);

        JsonObject? vCoordSet = vJsonObj[App.Localization.StringTable.dA()] as JsonObject;
        // Covers both a missing object and one that both grabs left empty.
        if (vCoordSet == null || vCoordSet.Count == 0)
        {
            JsonObject vMoveWord = JsonUtil.CallJsonObjectByPath(vJsonObj, [App.Localization.StringTable.dA()]);
            if (string.IsNullOrWhiteSpace(unparsedText))
            {
                // A centre block with no axis words and no leftover text is flagged so its
                // coordinate is ignored. If text remains, the object stays empty and unflagged.
                vMoveWord[App.Localization.StringTable.aed()] = true;
            }
        }

        SoftNcUtil.SetAndTrimUnparsedText(syntaxNode, unparsedText);
    }
}
