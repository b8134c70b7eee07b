/*
 * Turns rapid or automatic feed indications in a sentence's Functions object into one FMAX or
 * FAUTO flag appended to its Deco array. It triggers on a true boolean Fmax, an AUTO object, or an
 * MC object with an FAUTO member. FMAX is chosen when the boolean Fmax is true or an FMAX flag is
 * already present; otherwise FAUTO is chosen. Existing FMAX/FAUTO flags are removed before the
 * chosen one is appended.
 */
using Hi.Common.Collections;
using Hi.Common.Messages;
using Hi.Common.XmlUtils;
using Hi.NcParsers.Dependencys;
using Hi.NcParsers.Syntaxs;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace Hi.NcParsers.LogicSyntaxs.Heidenhain;

/// <summary>
/// 海德汉运动模式句法：句中含 FMAX 或相关运动功能时，
/// 向 Decorations 写入 FMAX / FAUTO 标记。
/// </summary>
public class HeidenhainMotionModeSyntax : ISituNcSyntax
{
    public const string FmaxFlag = "FMAX";
    public const string FautoFlag = "FAUTO";

    public static void Reg(XFactory factory = null)
    {
        factory ??= XFactory.Default;
        factory.Generators.TryAdd(XName, (xe, baseDirectory, cultureName, progress, args)
            => new HeidenhainMotionModeSyntax());
    }
    public static string XName => NcSaxNames.HeidenhainMotionModeSyntax;
    public HeidenhainMotionModeSyntax() { }
    public HeidenhainMotionModeSyntax(XElement src) { }
    public XElement MakeXmlSource(string baseDirectory, string relFile, bool exhibitionOnly)
        => new XElement(XName);
    public string Name => XName;

    public void Build(LazyLinkedListNode<SyntaxPiece> syntaxPieceNode,
        List<INcDependency> ncDependencyList,
        NcDiagnosticProgress ncDiagnosticProgress)
    {
        // Here jo is the Functions object itself, not the whole sentence, so Deco is read and
        // written inside Functions.
        var jo = syntaxPieceNode.Value.JsonObject[NcSaxNames.Functions]?.AsObject();
        if (jo is null) return;

        // Fmax counts only as a boolean true, and only then is it removed; a false or non-boolean
        // Fmax stays in place.
        var hasFmax = (jo[NcSaxNames.Fmax] as JsonValue)?.TryGetValue<bool>(out var fmaxVal) == true && fmaxVal;
        var hasFmin = jo[NcSaxNames.Auto] is JsonObject;
        var hasFautoAxis = jo[SyntaxXn.Heidenhain.Mc] is JsonObject { } mcObj
                           && mcObj[NcSaxNames.FAUTO] is not null;
        if (!hasFmax && !hasFmin && !hasFautoAxis) return;

        if (hasFmax)
            jo.Remove(NcSaxNames.Fmax);

        var flag = hasFmax ? NcSaxNames.HeidenhainMotionModeSyntax_FMAX : NcSaxNames.HeidenhainMotionModeSyntax_FAUTO;
        // An existing FMAX flag overrides the FAUTO choice. Example: an AUTO entry plus an FMAX
        // flag still yields FMAX.
        if (SoftNcUtil.HasFlagInArray(jo, NcSaxNames.HeidenhainMotionModeSyntax_FMAX))
        {
            flag = NcSaxNames.HeidenhainMotionModeSyntax_FMAX;
            SoftNcUtil.RemoveFlagFromArray(jo, NcSaxNames.HeidenhainMotionModeSyntax_FMAX);
        }
        if (SoftNcUtil.HasFlagInArray(jo, NcSaxNames.HeidenhainMotionModeSyntax_FAUTO))
            SoftNcUtil.RemoveFlagFromArray(jo, NcSaxNames.HeidenhainMotionModeSyntax_FAUTO);

        // Deco is created when it is missing, and it also replaces an existing Deco value that is
        // not an array.
        var decoArray = jo[NcSaxNames.Deco] as JsonArray;
        if (decoArray is null)
        {
            decoArray = new JsonArray();
            jo[NcSaxNames.Deco] = decoArray;
        }
        decoArray.Add(flag);
    }
}
