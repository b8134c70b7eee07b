/*
 * Parses a PLANE block by peeling flags off the front of the sentence in a fixed order and
 * recording them under a PLANE object in a copy. RESET ends parsing at once. SPATIAL or PROJECTED
 * each read their three angle tags and then the optional proxy, sequence and mirror flags. Text
 * that is not consumed is written back as the sentence, and VectorType stays unset if no known
 * type follows PLANE.
 */
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Hi.Common;
using DrameLio.SoftParsers.Syntaxs;

namespace DrameLio.SoftParsers.SyntaxBased.HeidenhainSyntaxs;

public class HeidenhainPlaneSyntax : INcSyntax
{
    private const string Keyword = "PLANE";

    /// <summary>
    /// Tag names read for SPATIAL and PROJECTED planes respectively, passed to AddFloatTagValue
    /// under the PLANE path.
    /// </summary>
    public static readonly string[] SpatialTagList = { "SpaceAngleA", "SpaceAngleB", "SpaceAngleC" };
    public static readonly string[] ProjectedTagList = { "ProjAngle", "RotAngle", "ProgPointAt" };

    public string Name => "HeidenhainPlaneSyntax";

    public JsonObject ToArranged(JsonObject src)
    {
        string? text = src["Sentence"]?.GetValue<string>();
        if (text == null)
        {
            return src;
        }

        if (!SoftNcUtil.GrabFlag(ref text, "PLANE"))
        {
            return src;
        }

        JsonObject dst = src.DeepClone() as JsonObject;
        JsonObject planeProps = dst.CallJsonObjectByPath(new[] { "PLANE" });
        if (SoftNcUtil.GrabFlag(ref text, "RESET"))
        {
            planeProps["VectorType"] = "RESET";
            SoftNcUtil.UpdateSentence(dst, text);
            return dst;
        }

        if (SoftNcUtil.GrabFlag(ref text, "SPATIAL"))
        {
            planeProps["VectorType"] = "SPATIAL";
            NcSyntaxUtil.AddFloatTagValue(dst, new[] { "PLANE" }, ref text, SpatialTagList);
            ReadWhiteSpaceSeqLink(ref text, planeProps);
        }
        else if (SoftNcUtil.GrabFlag(ref text, "PROJECTED"))
        {
            planeProps["VectorType"] = "PROJECTED";
            NcSyntaxUtil.AddFloatTagValue(dst, new[] { "PLANE" }, ref text, ProjectedTagList);
            ReadWhiteSpaceSeqLink(ref text, planeProps);
        }

        SoftNcUtil.UpdateSentence(dst, text);
        return dst;
    }

    private static void ReadWhiteSpaceSeqLink(ref string text, JsonObject planeProps)
    {
        ReadProxyType(ref text, planeProps);
        if (SoftNcUtil.GrabFlag(ref text, "MSP"))
        {
            planeProps["SequenceType"] = "MSP";
        }
        else if (SoftNcUtil.GrabFlag(ref text, "FSP"))
        {
            planeProps["SequenceType"] = "FSP";
        }

        // The signed forms are tried before bare SYM, because a bare SYM check would also fit
        // their start; the escapes keep the parentheses and plus sign literal.
        if (SoftNcUtil.GrabFlag(ref text, Regex.Escape("SYM (+)")))
        {
            planeProps["Mirror"] = "SYM (+)";
        }
        else if (SoftNcUtil.GrabFlag(ref text, Regex.Escape("SYM (-)")))
        {
            planeProps["Mirror"] = "SYM (-)";
        }
        else if (SoftNcUtil.GrabFlag(ref text, "SYM"))
        {
            planeProps["Mirror"] = "SYM";
        }
    }

    private static void ReadProxyType(ref string text, JsonObject planeProps)
    {
        // Anchored at the start and requiring whitespace after the Q parameter; example "PROXY
        // PAGMA E=Q12 " sets ProxyType to "E" and removes the match.
        Match match = Regex.Match(text, @"^\s*PROXY\s+PAGMA\s+(D|E|B|L|P)\s*\=\s*Q\d+\s+", RegexOptions.IgnoreCase);
        if (!match.Success)
        {
            return;
        }

        text = text.Replace(match.Value, string.Empty);
        planeProps["ProxyType"] = match.Groups[1].Value;
    }
}
