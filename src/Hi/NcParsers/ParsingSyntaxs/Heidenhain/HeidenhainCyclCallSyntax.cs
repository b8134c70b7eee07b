/*
 * Parses a cycle-call statement and tags it as one of three kinds under the BlockCallCycl section
 * of the block's nested object. One compiled regex finds the head, and whichever named group
 * matched picks the kind. Only the POS kind also consumes axis words into that same section, both
 * absolute values and I-prefixed incremental ones. The matched head is cut out and the remainder
 * is written back; text without a head is left as it was.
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

public class HeidenhainCyclCallSyntax : ISituNcSyntax
    , IMakeXmlSource
{
    #region Regex

    public const string CyclCallKey = "CYCL CALL";
    public const string BareKey = "Bare";
    public const string PosKey = "Pos";
    public const string PatKey = "Pat";

    private static readonly string[] s_dynIncTags =
        [JsonNames.XInc, JsonNames.YInc, JsonNames.ZInc];

    /// <summary>
    /// Matching ignores case, and the alternatives exclude each other, so exactly one of the Pos,
    /// Pat or Bare groups succeeds on a match.
    /// </summary>
    private static readonly Regex regStmtHead =
        new(SoftNcUtil.RegexFlagPrefix + Regex.Escape(CyclCallKey) + @"(?:" +
            @"\s+(?<Pos>POS)|" +
            @"\s+(?<Pat>PAT)|" +
            @"(?<Bare>)" +
            @")",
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
            (d, e, f, g, h) => new HeidenhainCyclCallSyntax());
    }

    public static string XName { get; } = HeiParsingSyntaxsStaticHelper.CyclCallSyntax;

    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
    {
        return new XElement(XName);
    }

    public HeidenhainCyclCallSyntax()
    {
    }

    public HeidenhainCyclCallSyntax(XElement src)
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
        if (unparsedText is null)
        {
            return;
        }

        var headM = regStmtHead.Match(unparsedText);

        if (headM.Success == false)
        {
            return;
        }


        var bPos = headM.Groups[PosKey].Success;


        // Only the first head match is removed, and the words after it stay in place for the POS
        // branch to grab.
        unparsedText = unparsedText.Remove(headM.Index, headM.Length);


        var node = JsonUtil.CallJsonObjectByPath(SoftNcUtil.GetOrCreateNestedObject(jo), [HeiParsingSyntaxsStaticHelper.BlockCallCycl]);

        // Bare is checked first, then POS; anything else must be the PAT alternative, because one
        // group always succeeds.
        if (headM.Groups[BareKey].Success)
        {
            node[JsonNames.CycloBare] = true;
        }
        else if (bPos)
        {
            node[JsonNames.CycloPOS] = true;

            var posJo = SoftNcUtil.GetOrCreateNestedObject(jo);


            NcSyntaxUtil.SetGrabbedTagValues(posJo, [HeiParsingSyntaxsStaticHelper.BlockCallCycl],
                ref unparsedText, NcSyntaxUtil.AxisTagList, NcSyntaxUtil.CrossTagValueSeperateRegex,
                FloatTagValueSyntax.ToFloat, false);


            // Incremental values land under the same BlockCallCycl path, while the dynamic-axis
            // marks go to the block object jo itself.
            HeidenhainIncrementalAxisWordUtil.GrabIncrementalAxisWords(jo, posJo, [HeiParsingSyntaxsStaticHelper.BlockCallCycl],
                ref unparsedText, s_dynIncTags);
        }
        else
        {
            node[JsonNames.CycloPAT] = true;
        }

        SoftNcUtil.SetAndTrimUnparsedText(jo, unparsedText);
    }
}
